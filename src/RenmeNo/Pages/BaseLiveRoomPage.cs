/*
 * Loads a paged list of videos for one live-room view and lets the user select, search, sort,
 * refresh and batch-download them. Subclasses supply the rows through OnLoadItemsSource and decide
 * which rows can be picked through CheckSelectable. OnFirstLoaded reads the request parameters and
 * starts the first load. InnerLoadItemsSource then replaces the list for page indexes below 2 and
 * appends later pages, while RefreshItemsSource reloads what is already shown. IsBusy acts as a
 * gate: a new load is ignored while it is set, and clearing it stops the select-all page loop. The
 * m_IsAllSelectable flag keeps the bulk select-all setter and the per-item check commands from
 * triggering each other.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Messaging;
using NortaRix.Lib.WPF.Models;
using NortaRix.Lib.WPF.Toolkits;
using RenmeNo.Converters;
using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using RenmeNo.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

namespace RenmeNo.Pages
{
    /// <summary>
    /// ContentProperty maps child XAML content to Content, as on a normal page.
    /// </summary>
    [ContentProperty("Content")]
    [DefaultProperty("Content")]
    [Localizability(LocalizationCategory.None, Readability = Readability.Unreadable)]
    public class BaseLiveRoomPage : NortaRix.Lib.WPF.Toolkits.BasePage
    {
        /// <summary>
        /// Set only by the protected constructor, and only outside design mode; it is passed to
        /// FindLiveRoom and used to build page URIs.
        /// </summary>
        public LiveRoomVideoPageType PageType { get; private set; }

        /// <summary>
        /// Becomes true at the end of OnFirstLoaded. OnOrder ignores calls before then, so an order
        /// command raised while the page is binding does not start a second load.
        /// </summary>
        private bool m_IsReady = false;
        /// <summary>
        /// PageIndex is the last page loaded into ItemsSource. Loads use a temporary pager and copy
        /// only TotalRecordCount back into this one.
        /// </summary>
        public PagerInfo PagerInfo { get; } = new PagerInfo();

        /// <summary>
        /// One instance is shared by every page. Its Code and FailReason are overwritten each time
        /// a load throws.
        /// </summary>
        private static readonly FailResultVideoInfo m_ErrorInfo = new FailResultVideoInfo();
        /// <summary>
        /// Looked up once, when the type is first used; `as` gives null if the resource is not a
        /// Style.
        /// </summary>
        private static Style m_PageStyle = Application.Current.Resources["BaseLiveRoomPageStyle"] as Style;

        private ObservableCollection<VideoInfo> m_ItemsSource = new ObservableCollection<VideoInfo>();
        private LiveRoomInfo m_LiveRoom;
        private int m_ValidViedoCount;
        private FailResultVideoInfo m_FailResultVideoInfo;
        private PageHistoryManager<PageHistoryItem> m_HistoryManager;
        /// <summary>
        /// Registered in the page Resources by the constructor, so bindings can use it for
        /// highlighting. SearchKey is stored on this converter.
        /// </summary>
        public SearchKeyHighlightConverter m_SearchKeyHighlightConverter;

        public LiveRoomInfo LiveRoom
        {
            get => m_LiveRoom;
            private set => Set(ref m_LiveRoom, value);
        }

        /// <summary>
        /// 可下载视频个数
        /// </summary>
        public int ValidViedoCount
        {
            get => m_ValidViedoCount;
            // Recomputed after every InnerLoadItemsSource as the number of selectable items, and
            // raised by SelectedAll. CheckCommand compares the selected count with it.
            protected set => Set(ref m_ValidViedoCount, value);
        }

        /// <summary>
        /// 获取视频错误信息,如果加载的数据集合中第一个对象是FailResultVideoInfo则返回此对象，否则返回null
        /// </summary>
        public FailResultVideoInfo FailResultVideoInfo
        {
            get => m_FailResultVideoInfo;
            private set => Set(ref m_FailResultVideoInfo, value);
        }

        /// <summary>
        /// 视频搜索关键词
        /// </summary>
        public string SearchKey
        {
            // Reads and writes go through the converter, so changing the key also changes the
            // highlighting. With no converter, get returns null and set does nothing.
            get => m_SearchKeyHighlightConverter?.SearchKey;
            private set
            {
                if (m_SearchKeyHighlightConverter != null)
                {
                    m_SearchKeyHighlightConverter.SearchKey = value;
                }
            }
        }

        public PageHistoryManager<PageHistoryItem> HistoryManager
        {
            get => m_HistoryManager;
            private set => Set(ref m_HistoryManager, value);
        }

        public ObservableCollection<VideoInfo> ItemsSource
        {
            get => m_ItemsSource;
            private set => Set(ref m_ItemsSource, value);
        }
        private RelayCommand m_BatchDownloadCommand;
        /// <summary>
        /// Each command is created on first access and then reused.
        /// </summary>
        public RelayCommand BatchDownloadCommand => m_BatchDownloadCommand ?? (m_BatchDownloadCommand = new RelayCommand(OnBatchDownload));

        private RelayCommand m_OnRefreshSearchCommand;
        public RelayCommand RefreshSearchCommand => m_OnRefreshSearchCommand ?? (m_OnRefreshSearchCommand = new RelayCommand(OnRefresh));

        private RelayCommand m_OnSearchCommand;
        public RelayCommand SearchCommand => m_OnSearchCommand ?? (m_OnSearchCommand = new RelayCommand(OnSearch));

        private RelayCommand<OrderByType> m_OrderCommand;
        public RelayCommand<OrderByType> OrderCommand => m_OrderCommand ?? (m_OrderCommand = new RelayCommand<OrderByType>(OnOrder));

        private RelayCommand m_ScrollToEndCommand;
        public RelayCommand ScrollToEndCommand => m_ScrollToEndCommand ?? (m_ScrollToEndCommand = new RelayCommand(OnScrollToEnd));

        private string m_TempSearchKey;
        /// <summary>
        /// 获取或设置临时搜索关键词
        /// </summary>
        public string TempSearchKey
        {
            get => m_TempSearchKey;
            // Trimmed on set, and null becomes an empty string, so OnSearch compares keys without
            // surrounding spaces.
            set => Set(ref m_TempSearchKey, value?.Trim() ?? string.Empty);
        }

        private string m_Zbid;
        /// <summary>
        /// 视频组Zbid
        /// </summary>
        public string Zbid
        {
            get => m_Zbid;
            private set => Set(ref m_Zbid, value);
        }
        /// <summary>
        /// 视频组类型
        /// </summary>
        public LiveRoomGroupType GroupType { get; private set; }
        /// <summary>
        /// 视频组Zbid
        /// </summary>
        public string GroupZbid { get; private set; }

        private OrderByType m_OrderBy;
        /// <summary>
        /// 获取当前排序类型
        /// </summary>
        public OrderByType OrderBy
        {
            get => m_OrderBy;
            protected set => Set(ref m_OrderBy, value);
        }

        private string m_OrderFiled;
        /// <summary>
        /// 获取当前排序字段
        /// </summary>
        public string OrderFiled
        {
            get => m_OrderFiled;
            set => Set(ref m_OrderFiled, value);
        }

        private bool m_IsAllSelected;
        private bool m_IsAllSelectable = true;
        /// <summary>
        /// 获取或设置是否选择了所有视频
        /// </summary>
        public bool IsAllSelected
        {
            // Acts only when the value actually changes and no other selection code is running. It
            // pushes the value to every loaded item with m_IsAllSelectable held false, so the
            // check commands skip their per-item work. Then, for true, SelectedAll loads and
            // selects the remaining pages.
            get => m_IsAllSelected;
            set
            {
                if (Set(ref m_IsAllSelected, value))
                {
                    if (m_IsAllSelectable)
                    {
                        m_IsAllSelectable = false;
                        foreach (VideoInfo video in ItemsSource)
                        {
                            video.IsSelected = value;
                        }
                        m_IsAllSelectable = true;
                        SelectedAll(value);
                    }
                }
            }
        }

        private RelayCommand<VideoInfo> m_UnCheckCommand;
        /// <summary>
        /// 反选视频命令
        /// </summary>
        public RelayCommand<VideoInfo> UnCheckCommand => m_UnCheckCommand ?? (m_UnCheckCommand = new RelayCommand<VideoInfo>(arg =>
        {
            arg.IsSelected = false;
            if (m_IsAllSelectable)
            {
                SetSelectedChanged(arg);
            }
            m_IsAllSelectable = false;
            IsAllSelected = false;
            m_IsAllSelectable = true;
        }));

        private RelayCommand<VideoInfo> m_CheckCommand;
        /// <summary>
        /// 选中视频命令
        /// </summary>
        public RelayCommand<VideoInfo> CheckCommand => m_CheckCommand ?? (m_CheckCommand = new RelayCommand<VideoInfo>(arg =>
        {
            arg.IsSelected = true;
            if (m_IsAllSelectable)
            {
                SetSelectedChanged(arg);
            }
            if (ItemsSource.Where(i => i.IsSelectable && i.IsSelected).Count() == ValidViedoCount)
            {
                m_IsAllSelectable = false;
                IsAllSelected = true;
                m_IsAllSelectable = true;
            }
        }));

        private RelayCommand<string> m_CopyDownloadUrlCommand;
        public RelayCommand<string> CopyDownloadUrlCommand => m_CopyDownloadUrlCommand ?? (m_CopyDownloadUrlCommand = new RelayCommand<string>(url => { Common.CopyUrl(url); }));
        
        private RelayCommand m_CancelLoadCommand;
        /// <summary>
        /// Clearing IsBusy ends the SelectedAll loop at its next page check. It also lets a new
        /// load start.
        /// </summary>
        public RelayCommand CancelLoadCommand => m_CancelLoadCommand ?? (m_CancelLoadCommand = new RelayCommand(() => { IsBusy = false; }));
        /// <summary>
        /// Opens a modal confirm dialog, sorted by SelectedTime, unless a default download
        /// directory is enabled, non-empty and exists; the dialog result is returned. In that case
        /// the files are queued on the UI thread instead, and true is returned at once, before the
        /// queuing finishes.
        /// </summary>
        protected virtual bool ShowDownloadConfirmWindow(IEnumerable<VideoInfo> videoCollection, VideoType? videoType)
        {
            if (!VMConfig.IsForDefaultDownloadDirectory || string.IsNullOrEmpty(VMConfig.DefaultDownloadDirectory) || !System.IO.Directory.Exists(VMConfig.DefaultDownloadDirectory))
            {
                DownloadConfirmWindow window = new DownloadConfirmWindow();
                VMDownloadConfirm vm = window.GetWindowViewModel<VMDownloadConfirm>();
                vm.VideoType = videoType;
                vm.VideoCollection = videoCollection.OrderBy(o => o.SelectedTime).ToArray();
                window.Owner = UIHelper.LastActivatedWindow;
                return window.ShowDialog() == true;
            }
            else
            {
                UIHelper.BeginInvokeOnUI(async() =>
                {
                    VMLocator.VMMain.IsBusy = true;
                    try
                    {
                        // The download-type window is only asked for when there is one video, no
                        // videoType was given, and either the original or the cut URL is blank.
                        // Several videos never ask.
                        bool isShowDownloadTypeWindow = true;
                        if (videoCollection.Count() == 1)
                        {
                            VideoInfo video = videoCollection.First();
                            if (!videoType.HasValue)
                            {
                                isShowDownloadTypeWindow = string.IsNullOrWhiteSpace(video.OriginalDownloadUrl) || string.IsNullOrWhiteSpace(video.CutDownloadUrl);
                            }
                        }
                        else
                        {
                            isShowDownloadTypeWindow = false;
                        }

                        DownloadFile[] files = Common.GetNewDownloadFiles(isShowDownloadTypeWindow, videoType, VMConfig.DefaultDownloadDirectory, VMConfig.IsAutoChangeToMp4, VMConfig.IsTrascodeFps, videoCollection.OrderBy(o => o.SelectedTime))
                            .ToArray();
                        // The new-task message is sent only when at least one file was produced,
                        // after the files have been added to the manager.
                        if (files.Length >0)
                        {
                            await DownloadTaskManager.AddDownloadFiles(files);
                            await Task.Delay(100);
                            Messenger.Default.Send(string.Empty, MessengerTokens.AddNewDownloadTask);
                        }
                    }
                    catch(Exception ex)
                    {
                        // Errors are reported with a class::method context. The finally block
                        // always clears the main busy flag.
                        ExceptionHandler.Handle(ex, $"{nameof(BaseLiveRoomPage)}::{nameof(ShowDownloadConfirmWindow)}");
                    }
                    finally
                    {
                        VMLocator.VMMain.IsBusy = false;
                    }
                });
            }
            return true;
        }
        /// <summary>
        /// 选择或取消所有视频,
        /// </summary>
        /// <param name="isSelected"></param>
        private async void SelectedAll(bool isSelected)
        {
            if (!isSelected)
            {
                return;
            }
            IsBusy = true;
            try
            {
                for (int i = PagerInfo.PageIndex+1; i < PagerInfo.PageCount + 1; i++)
                {
                    if (IsDisposed || !IsBusy)
                    {
                        break;
                    }
                    BusyText = $"正在加载全部视频：{Math.Round((double)i / PagerInfo.PageCount * 100, 2)}%";
                    PagerInfo.PageIndex = i;
                    var collection = await OnLoadItemsSource(PagerInfo);
                    foreach (VideoInfo item in collection)
                    {
                        if (!ItemsSource.Any(v => v.Id == item.Id))
                        {
                            CheckSelectable(item);
                            item.IsSelected = item.IsSelectable;
                            ItemsSource.Add(item);
                            if (item.IsSelectable)
                            {
                                ValidViedoCount++;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            IsBusy = false;
        }

        /// <summary>
        /// Applies the shared style and registers the highlight converter under the key the page
        /// template uses.
        /// </summary>
        public BaseLiveRoomPage()
        {
            Style = m_PageStyle;
            Resources.Add("SearchKeyHighlightConverter", m_SearchKeyHighlightConverter = new SearchKeyHighlightConverter());
        }

        /// <summary>
        /// KeepAlive false means the page is not kept by navigation. Design mode skips the history
        /// and paging setup. Pages hold 8 items.
        /// </summary>
        protected BaseLiveRoomPage(LiveRoomVideoPageType pageType) : this()
        {
            KeepAlive = false;
            if (!UIHelper.IsInDesignMode)
            {
                PageType = pageType;
                HistoryManager = VMDataProvider.LiveRoomPageHistoryManager;
                PagerInfo.PageSize = 8;
            }
        }

        private void SetSelectedChanged(VideoInfo video)
        {
        }
        /// <summary>
        /// 页面首次加载后初始化数据
        /// </summary>
        protected override void OnFirstLoaded()
        {
            string searchKey = string.Empty;
            string zbid = string.Empty;
            string groupZbid = string.Empty;
            string orderBy = string.Empty;
            string orderFiled = string.Empty;

            var properties = this.GetRequestsProperty();
            if (properties != null)
            {
                properties.TryGetValue(nameof(searchKey).ToLower(), out searchKey);
                properties.TryGetValue(nameof(groupZbid).ToLower(), out groupZbid);
                properties.TryGetValue(nameof(zbid).ToLower(), out zbid);
                properties.TryGetValue(nameof(orderBy).ToLower(), out orderBy);
                properties.TryGetValue(nameof(orderFiled).ToLower(), out orderFiled);
            }            
            // Both are set to the same value, so the search box shows the active key and OnSearch
            // sees them as equal.
            SearchKey = (TempSearchKey = searchKey ?? string.Empty);

            GroupZbid = groupZbid ?? string.Empty;
            // The first character is dropped and the rest is parsed as the group type number. For
            // example, "x2" gives 2. A non-numeric rest makes int.Parse throw.
            if (GroupZbid.Length > 1)
            {
                GroupType = (LiveRoomGroupType)int.Parse(GroupZbid.Remove(0, 1));
            }

            Zbid = zbid ?? string.Empty;

            // A blank value means no ordering. Anything else must be the enum's integer value.
            // With no ordering, the order field is cleared as well.
            if (string.IsNullOrWhiteSpace(orderBy))
            {
                OrderBy = OrderByType.None;
            }
            else
            {
                OrderBy = (OrderByType)int.Parse(orderBy);
            }
            if (OrderBy == OrderByType.None)
            {
                orderFiled = string.Empty;
            }
            OrderFiled = orderFiled;
            
            // The live room is resolved before the first load, so it is available to
            // OnLoadItemsSource overrides.
            LiveRoom = VMDataProvider.FindLiveRoom(PageType, GroupZbid, Zbid);

            InnerLoadItemsSource();
            m_IsReady = true;
        }
        
        /// <summary>
        /// 判断列表中第一个对象是否为错误信息对象
        /// </summary>
        /// <param name="list">需要判断的列表</param>
        /// <returns></returns>
        private bool CheckFailResultVideoInfo(IEnumerable<VideoInfo> list)
        {
            if (IsDisposed)
            {
                return false;
            }

            if (list == null)
            {
                return false;
            }
            FailResultVideoInfo = list.FirstOrDefault() as FailResultVideoInfo;
            if (FailResultVideoInfo != null)
            {
                IsBusy = false;
                foreach (VideoInfo video in ItemsSource)
                {
                    video.ClearReference();
                }
                ItemsSource.Clear();
                return true;
            }
            return false;
        }
        /// <summary>
        /// 加载视频列表
        /// </summary>
        private async void InnerLoadItemsSource(bool isRefresh = false)
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            BusyText = "正在加载，请稍候...";
            int index = PagerInfo.PageIndex;
            try
            {
                if (isRefresh)
                {
                    await RefreshItemsSource();                    
                }
                else
                {
                    PagerInfo pager = new PagerInfo();
                    pager.PageSize = PagerInfo.PageSize;
                    pager.PageIndex = index;

                    IEnumerable<VideoInfo> list = await OnLoadItemsSource(pager);
                    if (CheckFailResultVideoInfo(list))
                    {
                        return;
                    }
                    if (list == null)
                    {
                        return;
                    }
                    PagerInfo.TotalRecordCount = pager.TotalRecordCount;
                    // Index 0 or 1 means a fresh first page. The whole collection is replaced,
                    // with ids de-duplicated within the page. Later pages are appended, skipping
                    // ids already shown.
                    if (index < 2)
                    {
                        var videos = new List<VideoInfo>(list.Count());
                        foreach (VideoInfo video in ItemsSource)
                        {
                            video.ClearReference();
                        }
                        int noPushCount = 0;
                        foreach (VideoInfo item in list)
                        {
                            if (!videos.Any(a => a.Id == item.Id))
                            {
                                CheckSelectable(item);
                                // New items follow the current select-all state, but only if they
                                // are selectable.
                                item.IsSelected = item.IsSelectable && IsAllSelected;
                                if (item.VideoState == VideoStatus.nopush)
                                {
                                    // Items in the nopush state lose their cover. They are counted
                                    // so that a single page made only of them shows as empty.
                                    item.Cover = string.Empty;
                                    noPushCount++;
                                }
                                videos.Add(item);
                            }
                        }
                        if (PagerInfo.PageCount == 1 && noPushCount > 0 && videos.Count == noPushCount)
                        {
                            ItemsSource.Clear();
                        }
                        else
                        {
                            ItemsSource = new ObservableCollection<VideoInfo>(videos);
                        }
                    }
                    else
                    {
                        foreach (VideoInfo item in list)
                        {
                            if (!ItemsSource.Any(a => a.Id == item.Id))
                            {
                                CheckSelectable(item);
                                item.IsSelected = item.IsSelectable && IsAllSelected;
                                if (item.VideoState == VideoStatus.nopush)
                                {
                                    item.Cover = string.Empty;
                                }
                                ItemsSource.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // For a normal load the page index is stepped back. For example, if OnScrollToEnd
                // raised it to 3 and loading page 3 fails, it returns to 2, and never goes below
                // 1.
                if (!isRefresh)
                {
                    PagerInfo.PageIndex = Math.Max(1, --index);
                }
                if (!IsDisposed)
                {
                    m_ErrorInfo.Code = string.Empty;
                    m_ErrorInfo.FailReason = ex.Message;
                    FailResultVideoInfo = m_ErrorInfo;
                }
            }
            finally
            {
                IsBusy = false;
                // Runs on every exit path, including the early returns.
                ValidViedoCount = ItemsSource.Where(i => i.IsSelectable).Count();
            }
        }

        /// <summary>
        /// Hook for subclasses to set IsSelectable. The base leaves the item unchanged.
        /// </summary>
        protected virtual void CheckSelectable(VideoInfo videoInfo)
        {

        }

        /// <summary>
        /// Reloads what is already shown. When more than 80 rows are loaded (PageIndex × PageSize,
        /// for example 11 × 8 = 88), only page 1 is fetched, it replaces the list, and PageIndex
        /// resets to 1. Otherwise pages 1 through PageIndex are fetched again and written over the
        /// existing positions; at 10 × 8 = 80 this is the path taken.
        /// </summary>
        private async Task RefreshItemsSource()
        {
            PagerInfo pager = new PagerInfo();
            pager.PageSize = PagerInfo.PageSize;
            if (PagerInfo.PageIndex * PagerInfo.PageSize>80)
            {
                pager.PageIndex = 1;
                var list = await OnLoadItemsSource(pager);
                if (CheckFailResultVideoInfo(list)) return;
                if (list == null) return;
                PagerInfo.TotalRecordCount = pager.TotalRecordCount;

                var videos = new List<VideoInfo>(list.Count());

                foreach (VideoInfo video in ItemsSource)
                {
                    video.ClearReference();
                }
                int noPushCount = 0;
                foreach (VideoInfo item in list)
                {
                    if (!videos.Any(a => a.Id == item.Id))
                    {
                        CheckSelectable(item);
                        item.IsSelected = IsAllSelected;
                        if (item.VideoState == VideoStatus.nopush)
                        {
                            item.Cover = string.Empty;
                            noPushCount++;
                        }
                        videos.Add(item);
                    }
                }
                if (PagerInfo.PageCount == 1 && noPushCount > 0 && videos.Count == noPushCount)
                {
                    ItemsSource.Clear();
                }
                else
                {
                    ItemsSource = new ObservableCollection<VideoInfo>(videos);
                }
                PagerInfo.PageIndex = 1;
            }
            else
            {
                VideoInfo item;
                List<int> selectedVideos;
                int newCount = 0;
                int noPushCount = 0;
                for (int i= 0; i < PagerInfo.PageIndex; i++)
                {
                    if (IsDisposed) return;

                    pager.PageIndex = i + 1;                    
                    var list = await OnLoadItemsSource(pager);
                    if (CheckFailResultVideoInfo(list)) return;
                    if (list != null)
                    {
                        // Selected ids are captured before each page. Remove returns true once per
                        // id, so each previously selected video is selected again.
                        selectedVideos = await ItemsSource.Where(w => w.IsSelected).Select(s => s.Id).ToListAsync();
                        PagerInfo.TotalRecordCount = pager.TotalRecordCount;
                        foreach (VideoInfo video in list)
                        {
                            CheckSelectable(video);
                            video.IsSelected = IsAllSelected || selectedVideos.Remove(video.Id);
                            if (video.VideoState == VideoStatus.nopush)
                            {
                                video.Cover = string.Empty;
                                noPushCount++;
                            }
                            // Positions are overwritten rather than the list being cleared, so the
                            // same collection instance stays bound. The old item is released
                            // before it is replaced.
                            if (newCount < ItemsSource.Count)
                            {
                                item = ItemsSource[newCount];
                                item.ClearReference();
                                ItemsSource[newCount] = video;
                            }
                            else
                            {
                                ItemsSource.Add(video);
                            }
                            newCount++;
                        }
                    }
                    // Waits 100 ms between page requests.
                    await Task.Delay(100);
                }
                // Drops the rows left over past the reloaded count, from the end. For example, 20
                // shown and 16 reloaded removes 4.
                for (int i = ItemsSource.Count - newCount; i > 0; i--)
                {
                    if (ItemsSource.Count > 0)
                    {
                        item = ItemsSource[ItemsSource.Count - 1];
                        item.ClearReference();
                        ItemsSource.Remove(item);
                    }
                }
                if (PagerInfo.PageCount == 1 && noPushCount>0 && ItemsSource.Count == noPushCount)
                {
                    ItemsSource.Clear();
                }
            }
        }

        /// <summary>
        /// The default returns null, which callers treat as nothing loaded and leave the list
        /// unchanged. Overrides are expected to fill pager.TotalRecordCount, which callers copy
        /// back.
        /// </summary>
        protected virtual Task<IEnumerable<VideoInfo>> OnLoadItemsSource(PagerInfo pager)
        {
            return Task.FromResult<IEnumerable<VideoInfo>>(null);
        }

        protected virtual void OnScrollToEnd()
        {
            // Advances only while pages remain. The load itself returns early if one is already
            // running.
            if (PagerInfo.PageIndex<PagerInfo.PageCount)
            {
                PagerInfo.PageIndex++;
                InnerLoadItemsSource();
            }            
        }

        /// <summary>
        /// Stops silently if an error is shown or nothing selectable is selected.
        /// CheckBatchDownloadTask sets isExistsDownloadTask; when it is true nothing further
        /// happens here. When it is false and no tasks come back, an info dialog says the tasks are
        /// already in the list.
        /// </summary>
        protected virtual void OnBatchDownload()
        {
            ObservableCollection<VideoInfo> videoCollection = ItemsSource;
            if (videoCollection == null) return;
            if (FailResultVideoInfo != null) return;
            IEnumerable<VideoInfo> source = videoCollection.Where(s => s.IsSelectable && s.IsSelected);
            if (source.Count() < 1) return;
            bool isExistsDownloadTask = false;
            var tasks = Common.CheckBatchDownloadTask(source, DownloadLinkType.All, ref isExistsDownloadTask);
            if (!isExistsDownloadTask)
            {
                if (tasks.Count <1)
                {
                    Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "下载任务已经存在于列表中！", "温馨提示");
                    return;
                }
                ShowDownloadConfirmWindow(tasks, null);
            }            
        }

        /// <summary>
        /// Refresh mode keeps the current page depth instead of moving the index.
        /// </summary>
        protected virtual void OnRefresh()
        {
            InnerLoadItemsSource(true);
        }

        protected virtual void OnSearch()
        {
            // A blank key clears the search and reloads from page 1 on this page.
            if (string.IsNullOrWhiteSpace(TempSearchKey))
            {                
                SearchKey = TempSearchKey;
                PagerInfo.PageIndex = 1;
                InnerLoadItemsSource();
                return;
            }

            // A changed key navigates to a new page URI through the messenger instead of reloading
            // here. An unchanged key reloads page 1.
            if (SearchKey != TempSearchKey)
            {
                SearchKey = TempSearchKey;                
                Messenger.Default.Send(Common.GetLiveRoomPageUri(PageType, GroupZbid, Zbid, SearchKey, OrderBy, OrderFiled), MessengerTokens.LiveRoomPageChanged);
            }
            else
            {
                PagerInfo.PageIndex = 1;
                InnerLoadItemsSource();
            }
        }

        protected virtual void OnOrder(OrderByType orderByType)
        {
            if (!m_IsReady)
            {
                return;
            }
            // The current history entry's URI is rewritten so that going back or forward restores
            // this order. OrderFiled is left as it is.
            OrderBy = orderByType;
            var manager = VMDataProvider.LiveRoomPageHistoryManager;
            if (manager.CurrentPage !=null)
            {
                manager.CurrentPage.Uri = Common.GetLiveRoomPageUri(PageType, GroupZbid, Zbid, SearchKey, OrderBy, OrderFiled);
            }
            
            PagerInfo.PageIndex = 1;
            InnerLoadItemsSource();
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated calls do nothing. Running loads check IsDisposed and stop. With disposing
            // set, the pager resets to page 1 and every item is released before the list is
            // cleared.
            if (IsDisposed)
            {
                return;
            }
            base.Dispose(disposing);
            if (disposing)
            {
                PagerInfo.PageIndex = 1;
                foreach (VideoInfo video in ItemsSource)
                {
                    video.ClearReference();
                }
                ItemsSource.Clear();               
            }
        }

    }
}
