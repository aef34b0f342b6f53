/*
 * Small-video entry with one download variant. IsHasVideo requires a state other than nopush,
 * record and mergeing, plus a non-empty OriginalDownloadUrl.
 */
using static RenmeNo.Models.Enums;

namespace RenmeNo.Models
{
    /// <summary>
    /// 小视频信息类
    /// </summary>
    public class LittleVideoInfo : VideoInfo
    {
        public bool IsHasVideo
        {
            get
            {
                return VideoState != VideoStatus.nopush &&
                    VideoState != VideoStatus.record &&
                    !IsMergeVideo &&
                    !string.IsNullOrEmpty(OriginalDownloadUrl);
            }
        }

        public bool IsMergeVideo => VideoState == VideoStatus.mergeing;
    }
}
