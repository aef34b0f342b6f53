/*
 * Page history entry. The URI is internal and plain, while Text and PageType notify for binding.
 * MyLiveRoomPage adds entries built by Common.CreateHistoryItem.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;

using static RenmeNo.Models.Enums;

namespace RenmeNo.Models
{
    /// <summary>
    /// 页面历史项
    /// </summary>
    public class PageHistoryItem : ObservableObject
    {
        internal System.Uri Uri { get; set; }

        private string m_Text = null;
        public string Text
        {
            get => m_Text;
            set => Set(ref m_Text, value);
        }

        private LiveRoomVideoPageType m_PageType;
        public LiveRoomVideoPageType PageType
        {
            get => m_PageType;
            set => Set(ref m_PageType, value);
        }
    }
}
