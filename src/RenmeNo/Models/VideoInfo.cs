/*
 * Holds one video's data as a bindable object: Newtonsoft.Json fills it from keys such as "title",
 * "cover" and "livestatus", and most setters go through the base class's Set. It also tracks a
 * selection state stamped with the time it was switched on, and a self-reference wrapper that
 * ClearReference can empty to cut outside access.
 */
using Newtonsoft.Json;
using NortaRix.Lib.WPF.Models;
using static RenmeNo.Models.Enums;
using System;

namespace RenmeNo.Models
{
    /// <summary>
    /// 视频信息
    /// </summary>
    public class VideoInfo : ObservableObject
    {
        #region 字段和属性
        /// <summary>
        /// 视频的引用对象，如果不为<see cref="null"/>时，此对象允许外部访问
        /// </summary>
        public ObjectReference<VideoInfo> Ref { get; private set; }
        #endregion

        #region 构造函数
        /// <summary>
        /// 视频信息
        /// </summary>
        public VideoInfo() => Ref = new ObjectReference<VideoInfo>(this);
        #endregion

        /// <summary>
        /// 视频Id
        /// </summary>
        [JsonProperty("Id")]
        public int Id
        {
            get => m_Id;
            set => Set(ref m_Id, value);
        }
        /// <summary>
        /// 视频名称
        /// </summary>
        [JsonProperty("title")]
        public string Name
        {
            get => m_Name;
            set => Set(ref m_Name, value);
        }
        /// <summary>
        /// 视频封面
        /// </summary>
        [JsonProperty("cover")]
        public string Cover
        {
            get => m_Cover;
            set => Set(ref m_Cover, value);
        }
        /// <summary>
        /// 排列序号
        /// </summary>
        [JsonProperty("sort")]
        public int Sort
        {
            get => m_Sort;
            set => Set(ref m_Sort, value);
        }
        /// <summary>
        /// 视频状态
        /// </summary>
        [JsonProperty("livestatus")]
        public VideoStatus VideoState
        {
            get => m_VideoState;
            set => Set(ref m_VideoState, value);
        }
        /// <summary>
        /// 原始下载链接
        /// </summary>
        [JsonProperty("playurl")]
        public string OriginalDownloadUrl { get; set; }
        /// <summary>
        /// 裁剪过的下载链接
        /// </summary>
        [JsonProperty("cururl")]
        public string CutDownloadUrl { get; set; }

        /// <summary>
        /// 选择的时间
        /// </summary>
        public DateTime SelectedTime { get; private set; }
        /// <summary>
        /// SelectedTime is updated only when Set reports a real change and the new value is true;
        /// deselecting keeps the last selection time.
        /// </summary>
        public bool IsSelected
        {
            get => m_IsSelected;
            set
            {
                if (Set(ref m_IsSelected, value))
                {
                    if (value)
                    {
                        SelectedTime = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// 下载链接类型
        /// </summary>
        internal DownloadLinkType DownloadLinkType { get; set; }
        /// <summary>
        /// 是否可以选择
        /// </summary>
        public bool IsSelectable
        {
            // Starts as true through the m_IsSelectable initializer; only code in this assembly
            // can change it.
            get => m_IsSelectable;
            internal set => Set(ref m_IsSelectable, value);
        }

        #region 字段
        /// <summary>
        /// These are the backing fields for the notifying properties; the download URLs and
        /// DownloadLinkType are plain auto-properties and raise no change notification.
        /// </summary>
        private int m_Id;
        private string m_Name;
        private string m_Cover;
        private int m_Sort;

        private VideoStatus m_VideoState;
        private bool m_IsSelected;
        private bool m_IsSelectable = true;
        #endregion

        /// <summary>
        /// 通知<see cref="Ref"/>属性已更改
        /// </summary>
        internal void RefreshReference()
        {
            // Lets bindings on Ref read the wrapper again without replacing it.
            this.RaisePropertyChanged(nameof(Ref));
        }
        /// <summary>
        /// 清空引用
        /// </summary>
        internal void ClearReference()
        {
            // Clears the wrapper's own Ref first, so anyone still holding the ObjectReference sees
            // null, then drops this object's link; a second call finds Ref null and does nothing.
            // Ref's change is not announced here.
            var tmp_Ref = Ref;
            if (tmp_Ref is not null)
            {
                tmp_Ref.Ref = null;
                Ref = null;
            }
        }
    }
}
