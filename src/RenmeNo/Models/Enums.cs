using System.ComponentModel;

namespace RenmeNo.Models
{
    /// <summary>
    /// Holds the enums shared by the models and IDownloadAPICaller. They are nested, so callers
    /// bring them in with using static RenmeNo.Models.Enums. Where a member carries a Description
    /// attribute, that text, not the member name, is its readable label.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// 视频状态
        /// </summary>
        public enum VideoStatus
        {
            /// <summary>
            /// Names are lowercase and carry no Description; ToString or Enum.Parse work with
            /// exactly these spellings, so renaming one changes that text. Values run 0 to 3 in
            /// declaration order.
            /// </summary>
            endlive,
            mergeing,
            nopush,
            //正在录制
            record
        }

        /// <summary>
        /// 直播转码方式
        /// </summary>
        public enum TrancodeType
        {
            /// <summary>
            /// 硬件转码
            /// </summary>
            [Description("硬件转码")]
            Hardware,

            /// <summary>
            /// 软件转码
            /// </summary>
            [Description("软件转码")]
            Software
        }

        /// <summary>
        /// 下载列表类型
        /// </summary>
        public enum DownloadLinkType
        {
            /// <summary>
            /// 转发列表
            /// </summary>
            None,

            /// <summary>
            /// 原始回放
            /// </summary>
            OriginalReplay,

            /// <summary>
            /// 剪辑回放
            /// </summary>
            CutReplay,

            /// <summary>
            /// 所有
            /// </summary>
            All
        }

        /// <summary>
        /// 视频类型
        /// </summary>
        public enum VideoType
        {
            /// <summary>
            /// 视频
            /// </summary>
            [Description("视频")]
            Default,

            /// <summary>
            /// 小视频
            /// </summary>
            [Description("小视频")]
            LittleVideo,

            /// <summary>
            /// 原始回放
            /// </summary>
            [Description("原始回放")]
            OriginalReplay,

            /// <summary>
            /// 剪辑回放
            /// </summary>
            [Description("剪辑回放")]
            CutReplay
        }


        /// <summary>
        ///直播间分类
        /// </summary>
        public enum LiveRoomGroupType
        {
            /// <summary>
            /// 我创建的直播间
            /// </summary>
            [Description("我创建的直播间")]
            MyCreateLiveRoom,

            /// <summary>
            /// 我管理的直播间
            /// </summary>
            [Description("我管理的直播间")]
            MyManageLiveRoom,

            /// <summary>
            /// 我管理的频道
            /// </summary>
            [Description("我管理的频道")]
            MyManageChannel,
        }

        /// <summary>
        /// 排序字段类型
        /// </summary>
        public enum OrderByType
        {
            /// <summary>
            /// 未知
            /// </summary>
            [Description("未知")]
            None,

            /// <summary>
            /// 升序
            /// </summary>
            [Description("升序")]
            Asc,

            /// <summary>
            /// 降序
            /// </summary>
            [Description("降序")]
            Desc
        }

        /// <summary>
        /// 直播间视频页面类型
        /// </summary>
        public enum LiveRoomVideoPageType
        {
            /// <summary>
            /// 话题
            /// </summary>
            [Description("话题")]
            Gambit,

            /// <summary>
            /// 小视频
            /// </summary>
            [Description("小视频")]
            LittleVideo
        }
    }
}
