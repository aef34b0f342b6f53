/*
 * Bindable main menu entries. Each has a notifying Text, and the download list variant also
 * exposes a collection of DownloadFile items.
 */
using NortaRix.Lib.WPF.Models;

using System.Collections.ObjectModel;

namespace RenmeNo.Models
{
    /// <summary>
    /// 主菜单项
    /// </summary>
    public class MainMenuItemInfo : ObservableObject
    {
        private string m_Text = null;
        public string Text
        {
            get => m_Text;
            set => Set(ref m_Text, value);
        }
    }

    /// <summary>
    /// 下载列表菜单项
    /// </summary>
    public class DownloadListMenuItemInfo : MainMenuItemInfo
    {
        /// <summary>
        /// Replacing the collection notifies once; changes inside it are reported by the
        /// collection's own events.
        /// </summary>
        private ObservableCollection<DownloadFile> m_DownloadFileList = null;
        public ObservableCollection<DownloadFile> DownloadFileList
        {
            get => m_DownloadFileList;
            internal set => Set(ref m_DownloadFileList, value);
        }
    }
}
