/*
 * Lists little videos and starts original-replay downloads for them. Items load from the download
 * API using the base page's filter, sort and search values plus the pager, and entries that have
 * no video become unselectable. A lazily created command runs the batch check for one selectable
 * entry, stops on skip or an existing task for its original URL, and otherwise opens the
 * confirmation window.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;

using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;

namespace RenmeNo.Pages
{
    /// <summary>
    /// <seealso cref="LittleVideoPage"/>
    /// </summary>
    public partial class LittleVideoPage : BaseLiveRoomPage
    {
        public LittleVideoPage() : base(LiveRoomVideoPageType.LittleVideo)
        {
            InitializeComponent();
        }

        protected override Task<System.Collections.Generic.IEnumerable<VideoInfo>> OnLoadItemsSource(PagerInfo pager)
        {
            return APICallerFactory.DownloadAPICaller.GetDownloaderVodList(Zbid, GroupType,
                OrderBy, OrderFiled,
                SearchKey, pager);
        }

        /// <summary>
        /// Only sets the flag to false, and only for LittleVideoInfo entries without video; other
        /// items keep their existing flag.
        /// </summary>
        protected override void CheckSelectable(VideoInfo videoInfo)
        {
            if (videoInfo is LittleVideoInfo littleVideoInfo)
            {
                if (!littleVideoInfo.IsHasVideo)
                {
                    littleVideoInfo.IsSelectable = false;
                    return;
                }
            }
        }


        private RelayCommand<VideoInfo> m_OriginalDownloadCommand = null;
        public RelayCommand<VideoInfo> OriginalDownloadCommand
        {
            // Built on first read and reused afterwards.
            get => m_OriginalDownloadCommand ?? (m_OriginalDownloadCommand = new RelayCommand<VideoInfo>((arg) =>
            {
                // Entries marked unselectable by CheckSelectable do nothing here.
                if (arg.IsSelectable)
                {
                    bool isSkip = false;
                    // isSkip is passed by ref so the check can report that the download should not
                    // proceed.
                    Common.CheckBatchDownloadTask(new[] { arg }, DownloadLinkType.OriginalReplay, ref isSkip);
                    if (!isSkip)
                    {
                        // A task already queued for the same original URL shows a tip instead of a
                        // second confirmation.
                        if (DownloadTaskManager.ExistsDownloadTask(arg.OriginalDownloadUrl))
                        {
                            Common.ShowExistsDownloadTaskTip();
                            return;
                        }

                        // 显示下载确认窗体
                        ShowDownloadConfirmWindow(new[] { arg }, VideoType.LittleVideo);
                    }
                }
            }, false));
        }
    }
}
