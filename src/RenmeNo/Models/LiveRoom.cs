/*
 * Tree node for the live room list, read from JSON with LogoImg mapped to Logo. Name, Logo,
 * IsSelected and IsExpanded notify for binding; Id, group type, page type and Parent are plain.
 * Parent links form a tree whose depth MyLiveRoomPage checks before it accepts a node as a
 * selection.
 */
using Newtonsoft.Json;

using NortaRix.Lib.WPF.Models;

using static RenmeNo.Models.Enums;

namespace RenmeNo.Models
{
    /// <summary>
    /// 直播间信息
    /// </summary>
    public class LiveRoomInfo : ObservableObject
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        private string m_Name = null;
        [JsonProperty("Name")]
        public string Name
        {
            get => m_Name;
            set => Set(ref m_Name, value);
        }

        private string m_Logo = null;
        [JsonProperty("LogoImg")]
        public string Logo
        {
            get => m_Logo;
            set => Set(ref m_Logo, value);
        }

        public LiveRoomGroupType LiveRoomGroupType { get; set; }


        /// <summary>
        /// MyLiveRoomPage sets this to true when a content URI resolves to a room, so the tree
        /// highlight stays in step with the page shown.
        /// </summary>
        private bool m_IsSelected = false;
        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected
        {
            get => m_IsSelected;
            set => Set(ref m_IsSelected, value);
        }

        private bool m_IsExpanded = false;
        /// <summary>
        /// 是否展开子级
        /// </summary>
        public bool IsExpanded
        {
            get => m_IsExpanded;
            set => Set(ref m_IsExpanded, value);
        }

        /// <summary>
        /// 页面类型
        /// </summary>
        public LiveRoomVideoPageType PageType { get; set; }

        /// <summary>
        /// 父对象
        /// </summary>
        public LiveRoomInfo Parent { get; set; }
    }
}
