/*
 * Messenger tokens are fresh GUID strings made when the type is first used, so their values differ
 * on every run and must not be stored or shared across processes.
 */
using System;

namespace RenmeNo.Helpers
{
    internal static class MessengerTokens
    {

        /// <summary>
        /// 直播间页面跳转token
        /// </summary>
        internal static readonly string LiveRoomPageChanged = Guid.NewGuid().ToString();

        /// <summary>
        /// 显示创建直播间提示token
        /// </summary>
        internal static readonly string ShowCreateLiveRoomTipChanged = Guid.NewGuid().ToString();

        /// <summary>
        /// 添加下载任务
        /// </summary>
        internal static readonly string AddNewDownloadTask = Guid.NewGuid().ToString();

    }
}
