/*
 * Lists Gambit-type live-room videos for the current Zbid, filtered by a channel picker whose
 * first entry is always a synthetic "all channels" item. The base page loads rows through
 * OnLoadItemsSource, passing the selected channel's Id with the grouping, sorting, search and
 * paging values. Two commands queue an original or a cut replay download. Each command skips rows
 * that CheckSelectable has disabled, stops when CheckBatchDownloadTask reports a batch, warns when
 * a task for the same URL already exists, and otherwise opens the confirmation window.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RenmeNo.Pages
{
    /// <summary>
    ///     GambitVideoPage.xaml 的交互逻辑
    /// </summary>
    public partial class GambitVideoPage : BaseLiveRoomPage
    {
        private ObservableCollection<ChannelInfo> m_ChannelList =
            new ObservableCollection<ChannelInfo>();

        /// <summary>
        /// One shared instance, with Id "0", used as the "all channels" choice on every page
        /// instance.
        /// </summary>
        public static readonly ChannelInfo AllChannel =
            new ChannelInfo {Id = @"0", Name = "全部频道"};

        public GambitVideoPage()
            : base(LiveRoomVideoPageType.Gambit)
        {
            InitializeComponent();
        }

        private RelayCommand<VideoInfo> m_OriginalDownloadCommand;

        public RelayCommand<VideoInfo> OriginalDownloadCommand
        {
            get
            {
                return m_OriginalDownloadCommand ?? (m_OriginalDownloadCommand =
                    new RelayCommand<VideoInfo>(
                        arg =>
                        {
                            if (arg.IsSelectable == false)
                            {
                                return;
                            }

                            var isBatch = false;
                            // CheckBatchDownloadTask reports through isBatch; when it comes back
                            // true, this command does nothing more.
                            Common.CheckBatchDownloadTask(new[] {arg},
                                DownloadLinkType.OriginalReplay, ref isBatch);
                            if (isBatch)
                            {
                                return;
                            }

                            // Duplicate detection is keyed on the original-replay URL, so the same
                            // video can still be queued as a cut replay.
                            if (DownloadTaskManager.ExistsDownloadTask(arg
                                .OriginalDownloadUrl))
                            {
                                Common.ShowExistsDownloadTaskTip();
                                return;
                            }

                            ShowDownloadConfirmWindow(new[] {arg},
                                VideoType.OriginalReplay);
                        }));
            }
        }

        private RelayCommand<VideoInfo> m_CutDownloadCommand;

        public RelayCommand<VideoInfo> CutDownloadCommand
        {
            get
            {
                return m_CutDownloadCommand ?? (m_CutDownloadCommand =
                    new RelayCommand<VideoInfo>(
                        arg =>
                        {
                            if (arg.IsSelectable == false)
                            {
                                return;
                            }

                            var isBatch = false;
                            Common.CheckBatchDownloadTask(new[] {arg},
                                DownloadLinkType.CutReplay, ref isBatch);
                            if (isBatch)
                            {
                                return;
                            }

                            // Keyed on the cut-replay URL, independent of any original-replay task
                            // for the same video.
                            if (DownloadTaskManager.ExistsDownloadTask(arg
                                .CutDownloadUrl))
                            {
                                Common.ShowExistsDownloadTaskTip();
                                return;
                            }

                            ShowDownloadConfirmWindow(new[] {arg},
                                VideoType.CutReplay);
                        }));
            }
        }

        /// <summary>
        /// The getter inserts AllChannel at index 0 whenever it is absent, so a list replaced with
        /// API results gets it back on the next read; when the backing list is null nothing is
        /// inserted and null is returned.
        /// </summary>
        public ObservableCollection<ChannelInfo> ChannelList
        {
            get
            {
                if (m_ChannelList?.Contains(AllChannel) == false)
                {
                    m_ChannelList.Insert(0, AllChannel);
                }

                return m_ChannelList;
            }
            set => Set(ref m_ChannelList, value);
        }

        private ChannelInfo m_SelectedChannel;

        public ChannelInfo SelectedChannel
        {
            // With nothing chosen, this falls back to the first channel, which the ChannelList
            // getter makes AllChannel.
            get => m_SelectedChannel ?? ChannelList.First();
            set
            {
                Set(ref m_SelectedChannel, value);

                // Changing the channel clears the select-all state and re-runs the search
                // immediately, so the list reflects the new filter.
                IsAllSelected = false;
                SearchCommand.Execute(null);
            }
        }

        protected override async void OnFirstLoaded()
        {
            base.OnFirstLoaded();

            // A null API result keeps the current list, which holds only AllChannel unless it was
            // set elsewhere.
            var channelInfoList =
                await APICallerFactory.DownloadAPICaller.GetChannellist(Zbid);
            if (channelInfoList != null)
            {
                ChannelList = new ObservableCollection<ChannelInfo>(channelInfoList);
            }
        }

        protected override Task<IEnumerable<VideoInfo>> OnLoadItemsSource(
            PagerInfo pager)
        {
            // For the all-channels choice the channel Id passed to the API is "0".
            return APICallerFactory.DownloadAPICaller.GetDownloaderTopicList(Zbid,
                SelectedChannel.Id, GroupType, OrderBy, OrderFiled, SearchKey,
                pager);
        }

        /// <summary>
        /// Can only disable a row, never enable it: a Gambit item with no video or with a merged
        /// video becomes unselectable, and both download commands then ignore it.
        /// </summary>
        protected override void CheckSelectable(VideoInfo videoInfo)
        {
            if (videoInfo is GambitVideoInfo gambitVideoInfo)
            {
                if (gambitVideoInfo.IsHasVideo == false || gambitVideoInfo.IsMergeVideo)
                {
                    gambitVideoInfo.IsSelectable = false;
                }
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var contextMenu = sender as ContextMenu;
            var borderContainer = contextMenu?.PlacementTarget as Border;
            var videoInfo = borderContainer.DataContext;
        }
    }
}
