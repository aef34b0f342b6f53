/*
 * Row of the DownloadHistory table recording a past download: where its TS file, MP4 file and temp
 * directory are, its size and TS hash, and the video's metadata. Most columns are plain
 * auto-properties that raise no change events. Cover and the two [Ignore] flags do notify; the
 * flags hold runtime results of checking whether the temp directory and the TS file still exist.
 */
using Newtonsoft.Json;

using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Models;

using static RenmeNo.Models.Enums;

using System;

namespace RenmeNo.Models
{
    /// <summary>
    /// 下载历史类
    /// </summary>
    [Table(Name = "DownloadHistory")]
    public class DownloadHistory : ObservableObject
    {
        /// <summary>
        /// 编号
        /// </summary>
        [Id(CheckAutoId = true)]
        public int Id { get; set; }

        /// <summary>
        /// 下载的Url
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 是否自动合并转成MP4
        /// </summary>
        public bool IsAutoToMp4 { get; set; }

        /// <summary>
        /// 大小（单位：字节）
        /// </summary>
        public long Length { get; set; }

        /// <summary>
        /// 保存目录
        /// </summary>
        public string SaveDirectory { get; set; }

        /// <summary>
        /// 视频类型。如：直播回放、直播高光时刻
        /// </summary>
        public VideoType VideoType { get; set; }

        private string m_Cover = null;
        /// <summary>
        /// 封面
        /// </summary>
        public string Cover
        {
            get => m_Cover;
            set => Set(ref m_Cover, value);
        }

        /// <summary>
        /// ts文件路径
        /// </summary>
        public string TsFilePath { get; set; }

        /// <summary>
        /// mp4文件路径
        /// </summary>
        public string Mp4FilePath { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 临时目录
        /// </summary>
        public string TempDirectory { get; set; }

        /// <summary>
        /// ts文件的md5值
        /// </summary>
        public string TsFileMd5 { get; set; }


        /// <summary>
        /// Uses the same encoding as DownloadFile: the value is stored as "True" or "False" text in
        /// Ext1, and a null or empty Ext1 reads as false.
        /// </summary>
        [Ignore]
        public bool IsTrascodeFps
        {
            get => string.IsNullOrEmpty(Ext1) ? false : Convert.ToBoolean(Ext1);
            internal set => Ext1 = value.ToString();
        }

        /// <summary>
        /// 扩展字段一
        /// </summary>
        public string Ext1 { get; set; }


        #region 需要检测的属性
        /// <summary>
        /// Backs IsDirectoryNotExists, which reports on the temp directory. Its internal setter,
        /// like that of IsTsFileNotExists, lets only code in this assembly record check results.
        /// </summary>
        private bool m_IsTempDirectoryNotExists = false;
        /// <summary>
        /// 临时目录是否不存在
        /// </summary>
        [Ignore]
        public bool IsDirectoryNotExists
        {
            get => m_IsTempDirectoryNotExists;
            internal set => Set(ref m_IsTempDirectoryNotExists, value);
        }

        private bool m_IsTsFileNotExists = false;
        /// <summary>
        /// ts文件是否不存在
        /// </summary>
        [Ignore]
        public bool IsTsFileNotExists
        {
            get => m_IsTsFileNotExists;
            internal set => Set(ref m_IsTsFileNotExists, value);
        }
        #endregion
    }
}
