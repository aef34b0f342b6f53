/*
 * Shows the completed-download history and loads it page by page from the database into the shared
 * DownloadTaskManager.DownloadHistoryList, which the list box is bound to. On load the page works
 * out the page size from the screen height and resumes after the pages already held in memory.
 * ScrollToEndCommand fetches the next page when the user reaches the end of the list. A background
 * DispatcherTimer checks one history entry per tick and flags a missing save directory or a
 * missing output file. LoadDownloadHistory and the delete dialog pause that timer while they run.
 */
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using NortaRix.Lib.WPF.Toolkits;
using RenmeNo.DALs;
using RenmeNo.Helpers;
using RenmeNo.Models;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RenmeNo.Pages
{
    /// <summary>
    ///     DownloadCompletedPage.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadCompletedPage : BasePage
    {
        /// <summary>
        /// Paging state shared by the first load, ScrollToEndCommand and LoadDownloadHistory; it is
        /// rebuilt on every Loaded event.
        /// </summary>
        private PagerInfo m_PagerInfo;

        public PagerInfo PagerInfo
        {
            get => m_PagerInfo;
            private set => Set(ref m_PagerInfo, value);
        }

        private RelayCommand m_ScrollToEndCommand;

        /// <summary>
        /// Loads the next page when the list is scrolled to its end, and does nothing while a load
        /// is already running.
        /// </summary>
        public RelayCommand ScrollToEndCommand => m_ScrollToEndCommand ?? (m_ScrollToEndCommand = new RelayCommand(async () =>
        {
            if (IsBusy)
            {
                return;
            }

            // Works out which page the items in memory reach; e.g. 25 items with PageSize 12 give
            // Ceiling(25/12) = 3, and if PageIndex is already 3 and PageCount is 5 the target
            // becomes page 4.
            var pageCount = (int)Math.Ceiling(1.0 * lsbContent.Items.Count / PagerInfo.PageSize);
            if (pageCount == PagerInfo.PageIndex && pageCount < PagerInfo.PageCount)
            {
                pageCount++;
            }

            // Stops once the target runs past the last page, so scrolling at the true end issues
            // no query.
            if (pageCount > PagerInfo.PageCount)
            {
                return;
            }

            PagerInfo.PageIndex = pageCount;

            await LoadDownloadHistory(PagerInfo.PageIndex);
        }));

        /// <summary>
        ///     是否正在进行目录有效性检查
        /// </summary>
        private bool isPathChecking;

        /// <summary>
        ///     目录有效性检查索引
        /// </summary>
        private int pathCheckIndex = -1;

        /// <summary>
        ///     路径检查定时器
        /// </summary>
        private DispatcherTimer m_PathCheckDispatcherTimer;

        private bool m_IsFirstLoaded;

        /// <summary>
        /// Subscriptions to shared data are made in Loaded rather than here, guarded by
        /// m_IsFirstLoaded, so they are attached only once.
        /// </summary>
        public DownloadCompletedPage()
        {
            InitializeComponent();

            Loaded += DownloadCompletedPage_Loaded;
            Unloaded += DownloadCompletedPage_Unloaded;
        }

        /// <summary>
        /// Runs on every Loaded, including when the page is shown again after navigation; the timer
        /// and the shared-event handlers are created or attached only once.
        /// </summary>
        private async void DownloadCompletedPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_PathCheckDispatcherTimer == null)
            {
                // Background priority lets each path check yield to input and rendering on the UI
                // thread.
                m_PathCheckDispatcherTimer = new DispatcherTimer(DispatcherPriority.Background);
                m_PathCheckDispatcherTimer.Tick += M_PathCheckDispatcherTimer_Tick;
                m_PathCheckDispatcherTimer.Interval = TimeSpan.FromMilliseconds(1000);
            }

            lsbContent.ItemsSource = DownloadTaskManager.DownloadHistoryList;

            // PageSize is the screen height divided by 65, rounded up, e.g. 1080 / 65 = 16.6,
            // giving 17 rows per page.
            PagerInfo = new PagerInfo
            {
                PageIndex = 1,
                PageSize = (int)Math.Ceiling(UIHelper.ScreenHeight / 65.0),
                TotalRecordCount = DownloadTaskManager.Properties.CompletedCount
            };

            // Same resume calculation as ScrollToEndCommand, based on how many history items the
            // shared list already holds.
            var pageCount = (int)Math.Ceiling(1.0 * DownloadTaskManager.DownloadHistoryList.Count / PagerInfo.PageSize);
            if (pageCount == PagerInfo.PageIndex && pageCount < PagerInfo.PageCount)
            {
                pageCount++;
            }

            if (m_IsFirstLoaded == false)
            {
                // Removing before adding keeps the handler from being attached twice.
                DownloadTaskManager.Properties.PropertyChanged -= Properties_PropertyChanged;
                DownloadTaskManager.Properties.PropertyChanged += Properties_PropertyChanged;
            }

            // Loads when at most one page is in memory or more pages remain; otherwise the list
            // already covers everything and no query is made.
            if (pageCount <= 1 || pageCount < PagerInfo.PageCount)
            {
                PagerInfo.PageIndex = pageCount;
                await LoadDownloadHistory(PagerInfo.PageIndex);
                // Runs after pending layout work at background priority, so ScrollIntoView sees
                // the realised items and brings the first one into view.
                await Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (lsbContent.Items.Count > 0)
                    {
                        lsbContent.ScrollIntoView(lsbContent.Items[0]);
                    }
                }));
            }

            if (m_IsFirstLoaded == false)
            {
                DownloadTaskManager.DownloadHistoryList.CollectionChanged -=
                    DownloadHistoryList_CollectionChanged;
                DownloadTaskManager.DownloadHistoryList.CollectionChanged +=
                    DownloadHistoryList_CollectionChanged;
            }

            // Restarts path checking; it stays stopped while the page is unloaded.
            m_PathCheckDispatcherTimer?.Start();

            m_IsFirstLoaded = true;
        }

        /// <summary>
        ///     页面卸载事件
        /// </summary>
        private void DownloadCompletedPage_Unloaded(object sender, RoutedEventArgs e)
        {
            m_PathCheckDispatcherTimer?.Stop();
        }

        /// <summary>
        ///     定时器触发，执行目录有效性检查
        /// </summary>
        private void M_PathCheckDispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick while a previous check is still flagged or the application is
            // shutting down.
            if (isPathChecking || Common.IsShuttingDown)
            {
                return;
            }

            isPathChecking = true;

            DownloadHistory downloadHistory = null;
            try
            {
                // Walks the list one entry per tick; after the last entry the index returns to -1,
                // so that tick checks nothing and the next one starts again at entry 0.
                pathCheckIndex++;
                if (pathCheckIndex >= DownloadTaskManager.DownloadHistoryList.Count)
                {
                    pathCheckIndex = -1;
                    return;
                }

                downloadHistory = DownloadTaskManager.DownloadHistoryList[pathCheckIndex];

                PathCheck(downloadHistory);
            }
            catch
            {
                // ignored
            }
            finally
            {
                isPathChecking = false;
            }
        }

        /// <summary>
        /// Sets the two missing-flags from the file system. A present .ts file or a present .mp4
        /// file clears both flags; an existing directory with neither file marks only the file as
        /// missing; a missing directory marks both; any I/O exception also marks both.
        /// </summary>
        private void PathCheck(DownloadHistory downloadHistory)
        {
            if (downloadHistory == null)
            {
                return;
            }

            try
            {
                downloadHistory.IsDirectoryNotExists =
                    !Directory.Exists(downloadHistory.SaveDirectory);

                if (downloadHistory.IsDirectoryNotExists == false)
                {
                    if (string.IsNullOrEmpty(downloadHistory.TsFilePath) == false &&
                        File.Exists(downloadHistory.TsFilePath))
                    {
                        downloadHistory.IsTsFileNotExists = false;
                        downloadHistory.IsDirectoryNotExists = false;
                    }
                    else if (string.IsNullOrEmpty(downloadHistory.Mp4FilePath) == false &&
                             File.Exists(downloadHistory.Mp4FilePath))
                    {
                        downloadHistory.IsTsFileNotExists = false;
                        downloadHistory.IsDirectoryNotExists = false;
                    }
                    else
                    {
                        downloadHistory.IsTsFileNotExists = true;
                        downloadHistory.IsDirectoryNotExists = false;
                    }
                }
                else
                {
                    downloadHistory.IsTsFileNotExists = true;
                }
            }
            catch
            {
                downloadHistory.IsTsFileNotExists = true;
                downloadHistory.IsDirectoryNotExists = true;
            }
        }

        /// <summary>
        /// Keeps the pager total in step with the shared completed count; when the in-memory list
        /// holds at most one item but records exist, page 1 is reloaded on the UI thread.
        /// </summary>
        private void Properties_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == @"CompletedCount")
            {
                PagerInfo.TotalRecordCount = DownloadTaskManager.Properties.CompletedCount;

                if (DownloadTaskManager.DownloadHistoryList.Count <= 1 && PagerInfo
                        .TotalRecordCount >
                    0)
                {
                    UIHelper.BeginInvokeOnUI(() => LoadDownloadHistory(1));
                }
            }
        }

        /// <summary>
        /// Reacts only to additions and scrolls to the top when the last added item ended up at
        /// index 0, that is, when a newly completed download was inserted at the front.
        /// </summary>
        private void DownloadHistoryList_CollectionChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add ||
                e.NewItems == null || e.NewItems.Count <= 0)
            {
                return;
            }

            if (lsbContent.Items.IndexOf(e.NewItems[e.NewItems.Count - 1]) == 0)
            {
                lsbContent.ScrollIntoView(lsbContent.Items[0]);
            }
        }

        /// <summary>
        /// Fetches one page through DownloadDAL and appends only entries not already in the shared
        /// list, running PathCheck on each before it is shown. IsBusy makes overlapping calls
        /// return at once.
        /// </summary>
        private async Task LoadDownloadHistory(int pageIndex)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            BusyText = @"正在加载，请稍候...";

            try
            {
                // Path checks are paused while the shared list is being added to and restarted in
                // finally.
                m_PathCheckDispatcherTimer?.Stop();
                PagerInfo.PageIndex = pageIndex;

                // 先SKIP掉内存中已有的条目，再重新获取剩余的条目，避免出现重复
                var query = DownloadTaskManager.DownloadHistoryList.Skip(
                    Math.Max(
                        0,
                        pageIndex - 1) *
                    PagerInfo
                        .PageSize);

                using (var downloadDal = DALFactory.GetDAL<DownloadDAL>())
                {
                    foreach (var item in await downloadDal.PageDownloadHistory(PagerInfo))
                    {
                        if (query.Any(a => a.Id == item.Id))
                        {
                            continue;
                        }

                        PathCheck(item);
                        DownloadTaskManager.DownloadHistoryList.Add(item);
                    }

                    // Copies whatever total the pager holds after the query back to the shared
                    // completed count.
                    DownloadTaskManager.Properties.CompletedCount =
                        PagerInfo.TotalRecordCount;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, @"DownloadCompletedPage::LoadDownloadHistory",
                    true);
            }
            finally
            {
                IsBusy = false;

                // The timer is restarted only while the page is still in the visual tree, so a
                // load that finishes after navigation away does not resume checking.
                if (IsLoaded)
                {
                    m_PathCheckDispatcherTimer?.Start();
                }
            }
        }

        private void BtnCancelAll_Click(object sender, RoutedEventArgs e)
        {
            // Path checks stay paused while the modal delete window is open, because ShowDialog
            // blocks until it closes.
            m_PathCheckDispatcherTimer?.Stop();

            new DownloadHistoryDeleteWindow("确定要删除全部下载记录吗？", "删除下载记录")
            {
                Owner = UIHelper.LastActivatedWindow
            }.ShowDialog();

            m_PathCheckDispatcherTimer?.Start();
        }
    }
}
