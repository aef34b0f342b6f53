/*
 * Names the download engine's status notifications. Each member takes its number from a
 * M3U8Wrapper.DOWNLOADSTATUS value, so a raw status code can be cast straight to EventType.
 */
namespace RenmeNo.Helpers
{
    /// <summary>
    /// 下载模块通知类型，取值与 M3U8Wrapper.DOWNLOADSTATUS 一致
    /// </summary>
    internal enum EventType
    {
        Message = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_INFO,
        Failed = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_ERROR,
        Speed = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_AVG_SPEED,
        Progress = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_PROGRESS,
        Start = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_DOWNLOAD_TASKID,
        BeginCompose = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_COMBINE_TRANSCODE,
        BeginTransCode = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_SYNC_TRANSCODE,
        Debug = (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_404_JUMP
    }
}
