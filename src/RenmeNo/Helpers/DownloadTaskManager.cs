/*
 * Manages a queue of M3U8 video downloads. It keeps the visible download list and the
 * completed-download history in observable collections, persists both through DownloadDAL, and
 * caps concurrent downloads at VMConfig.ParallelTaskCount. Each running download is a context
 * keyed by a task ID taken from a reusable pool, and a one-second dispatcher timer keeps starting
 * queued files until the cap is reached. Init must run first because it creates the timer and
 * builds the ID pool. Files leave through RemoveDownloadFIle, which cancels or finishes their
 * context, returns the ID and records completed downloads as history. Native progress messages are
 * routed to the owning context by task ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;

using RenmeNo.DALs;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using RenmeNo.ViewModels;

using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// Every method that touches the running dictionary, the wait queue or the task ID pool locks
    /// on the running dictionary itself, so that one object guards all three; Monitor locks are
    /// re-entrant, which lets ContinusDownloadTask call BeginDownloadTask while already holding it.
    /// </summary>
    static class DownloadTaskManager
    {
        #region Fields
        /// <summary>
        /// 是否正在继续中...（防止继续任务时超时导致任务重复继续）
        /// </summary>
        private static bool m_IsContinue = false;

        /// <summary>
        /// 正在下载中的
        /// </summary>
        private static readonly Dictionary<int, BaseDownloadContext> m_RunningDict = new Dictionary<int, BaseDownloadContext>();
        /// <summary>
        /// 等待队列（下载出错的任务，因下载队列已满无法加到下载队列中，则必须加到此列表等待继续）
        /// </summary>
        private static readonly List<DownloadFile> m_WaitQueue = new List<DownloadFile>();
        /// <summary>
        /// 任务ID的列表
        /// </summary>
        private static readonly List<int> m_TaskIdList = new List<int>();

        /// <summary>
        /// Created in Init and ticked on the dispatcher thread; methods that change the queues stop
        /// it first and restart it in finally so a tick cannot start tasks halfway through their
        /// changes.
        /// </summary>
        private static DispatcherTimer m_ContinusLoopTimer;
        /// <summary>
        /// Makes a second call to Init a no-op; it is reset only when Init fails, so a failed start
        /// can be retried.
        /// </summary>
        private static bool m_IsInited = false;
        #endregion

        /// <summary>
        /// 获取当前下载任务列表（当前未完成的任务和，已下载完成的任务[下载列表中已下载完成的任务被移到已完成列表])
        /// </summary>
        public static ObservableCollection<DownloadFile> DownloadFileList { get; } = new ObservableCollection<DownloadFile>();
        /// <summary>
        /// Completed downloads, newest first, because new records are inserted at index 0; the
        /// oldest entry is therefore the last one.
        /// </summary>
        public static ObservableCollection<DownloadHistory> DownloadHistoryList { get; } = new ObservableCollection<DownloadHistory>();
        /// <summary>
        /// Aggregate counters bound by the UI; only this manager can write them because their
        /// setters are internal.
        /// </summary>
        public static ProgressProperties Properties { get; } = new ProgressProperties();

        /// <summary>
        /// 初始化下载文件管理
        /// </summary>
        /// <returns></returns>
        internal async static Task Init()
        {
            // The flag is set before any await, so a second caller arriving while the first Init
            // is still loading returns at once instead of loading twice.
            if (m_IsInited) return;
            m_IsInited = true;

            try
            {
                // Background priority lets the one-second tick yield to input and rendering on the
                // UI dispatcher.
                m_ContinusLoopTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                m_ContinusLoopTimer.Tick += M_CountinusLoopTimer_Tick;
                // Called with isSave false, so it only clears the running, waiting and ID-pool
                // state and rebuilds IDs 1 to 63; the pool is built from the list as it stands
                // here, before the stored files are loaded below.
                await PauseAll(false);
                DownloadHistoryList.Clear();
                // CompletedCount comes from the row count of the history table, not from
                // DownloadHistoryList, which is cleared here and left empty.
                using (DownloadDAL dal = DALFactory.GetDAL<DownloadDAL>())
                {
                    // 下载总数
                    Properties.CompletedCount = await dal.CountAsync<DownloadHistory>();
                    // 加载下载列表
                    DownloadFileList.Clear();
                    m_WaitQueue.Clear();
                    // Files stored in the Wait state are queued again so the timer resumes them;
                    // files in any other state are shown in the list but are not started.
                    foreach (var item in await dal.GetAllDownloadFile())
                    {
                        DownloadFileList.Add(item);
                        if (item.State == Status.Wait)
                        {
                            m_WaitQueue.Add(item);
                        }
                    }
                }
                // 重新计算下载总进度
                RefreshTotalProgress();
            }
            catch (Exception ex)
            {
                // Reset so a later call to Init runs the whole load again instead of returning
                // early.
                m_IsInited = false;
                LibHelper.LogFatal(ex);
            }
            finally
            {
                // The timer is restarted whether loading succeeded or failed, so queued files are
                // still picked up after a partial load.
                if (!m_ContinusLoopTimer.IsEnabled)
                    m_ContinusLoopTimer.Start();
            }
        }

        private static void M_CountinusLoopTimer_Tick(object sender, EventArgs e)
        {
            // While the application shuts down or VMUserInfo reports the network as outlined, no
            // new tasks are started; waiting files stay queued for a later tick.
            if (Common.IsShuttingDown || VMLocator.VMUserInfo.IsNetworkOutline)
                return;
            // Passing null means no particular file needs a slot: the pass only trims the running
            // set down to the limit or starts waiting files.
            ContinusDownloadTask(null);
        }

        /// <summary>
        /// 下载列表中是否存在指定该URL的下载任务
        /// </summary>
        /// <param name="url">视频链接（不包括含?参数的链接）</param>
        /// <returns>true:存在，false:不存在</returns>
        internal static bool ExistsDownloadTask(string url)
        {
            // The search and the UI list are both read under the shared lock, so the answer
            // matches the state other threads see; URLs are compared with Common.M3U8UrlEquals,
            // not plain string equality.
            if (string.IsNullOrWhiteSpace(url)) return false;
            lock (m_RunningDict)
            {
                return DownloadFileList.Any(a => Common.M3U8UrlEquals(a.Url, url));
            }
        }

        /// <summary>
        /// 在下载列表中查找指定url的下载文件
        /// </summary>
        /// <param name="url">需要在下载列表中查找的Url</param>
        /// <returns>下载文件，null表示没有找到</returns>
        internal static DownloadFile FindDownloadFile(string url)
        {
            // Returns the first match only; AddDownloadFiles refuses duplicate URLs, so in
            // practice a URL maps to at most one file.
            if (string.IsNullOrWhiteSpace(url)) return null;
            lock (m_RunningDict)
            {
                return DownloadFileList.FirstOrDefault(a => Common.M3U8UrlEquals(a.Url, url));
            }
        }

        /// <summary>
        /// 删除错误任务（下载错误）
        /// </summary>
        /// <param name="context">下载上下文对象</param>
        internal static void RemoveErrorTask(BaseDownloadContext context)
        {
            // Drops a failed context from the running set so its slot can be reused; the ID goes
            // back into the pool only if it is not already there, which keeps the pool free of
            // duplicates.
            if (context == null)
                return;
            lock (m_RunningDict)
            {
                int taskId = context.TaskId;
                // A context that was already removed (paused, cancelled or reported twice) is
                // ignored, so the ID cannot be handed back twice.
                if (!m_RunningDict.ContainsKey(taskId))
                    return;
                m_RunningDict.Remove(taskId);
                m_WaitQueue.Remove(context.DownloadFile);
                if (!m_TaskIdList.Contains(taskId))
                    m_TaskIdList.Add(taskId);
            }
        }

        /// <summary>
        /// 开始下载任务，只会下载单个文件
        /// </summary>
        /// <param name="downloadFile">需要下载的文件</param>
        /// <param name="isStopTimer">是否停止定时任务</param>
        /// <returns>返回的下载上下文对象</returns>
        internal static BaseDownloadContext BeginDownloadTask(DownloadFile downloadFile, bool isStopTimer = false)
        {
            // A missing or finished file is not started; RemoveDownloadFIle is called with
            // isSuccessful true so a finished file is moved to the history instead of being
            // cancelled, and a null file makes it return at once.
            if (downloadFile == null || downloadFile.Progress >= 100)
            {
                RemoveDownloadFIle(downloadFile, true);
                return null;
            }

            // Callers that pass true hold the timer off so a tick cannot start a second task while
            // this one is being registered.
            if (isStopTimer) m_ContinusLoopTimer.Stop();
            try
            {
                int taskId = 0;
                BaseDownloadContext result = null;
                lock (m_RunningDict)
                {
                    // 当前任务数已超过最大任务数，进行处理清理，并重新排队
                    if (m_RunningDict.Count >= VMConfig.ParallelTaskCount)
                    {
                        // When every slot is taken, ContinusDownloadTask pauses one running task
                        // and puts this file at the front of the wait queue, so the next tick
                        // starts it in the freed slot.
                        ContinusDownloadTask(downloadFile);
                        return null;
                    }
                    if (downloadFile.TaskId > 0)
                    {
                        // A paused file keeps its old ID, removed from the pool, so resuming
                        // reuses the same slot and the native downloader sees the same task
                        // number.
                        taskId = downloadFile.TaskId;       // 继续任务时，以前有任务的直接使用以前的任务ID
                    }
                    else
                    {
                        // With the pool empty, which can happen when all 63 IDs are in use or held
                        // by paused files, the file is not started and stays queued.
                        if (m_TaskIdList.Count < 1) return null;
                        taskId = m_TaskIdList[0];           // 获取一个任务ID（已完成的任务会返回任务ID）
                        m_TaskIdList.Remove(taskId);
                    }
                    // 索引超出范围
                    if (m_RunningDict.ContainsKey(taskId))
                        return null;
                    // 添加开始下载任务
                    m_RunningDict.Add(taskId, result = new MulitDownloadContext(taskId, downloadFile));
                }
                // 数据库中也将状态设置为等待
                using (DownloadDAL dal = DALFactory.GetDAL<DownloadDAL>())
                {
                    // The Wait state is written synchronously before the context starts, so the
                    // database agrees with the queue if the app stops during the download.
                    dal.UpdateDownloadFileState(downloadFile.Id, Status.Wait).Wait();
                }
                // The transcode type is read from the configuration at the moment each task
                // starts, so a configuration change affects only tasks started later.
                result.TrancodeType = VMConfig.TrancodeType;
                result.Start();
                return result;
            }
            catch (Exception ex)
            {
                // Any failure is reported and null is returned; the ID, if one was already
                // registered, stays in the running dictionary.
                ExceptionHandler.Handle(ex, "DownloadTaskManager::BeginDownloadTask", true);
                return null;
            }
            finally
            {
                if (isStopTimer) m_ContinusLoopTimer.Start(); ;
            }
        }

        /// <summary>
        /// 一次性开始所有下载任务，同时只会下载设置的任务数量
        /// </summary>
        internal async static Task BeginAllDownloadTask()
        {
            // Queues all unfinished files in a single transaction; nothing starts here, the next
            // timer tick starts them up to the parallel limit.
            m_ContinusLoopTimer.Stop();
            try
            {
                using (var dal = DALFactory.GetDAL<DownloadDAL>())
                using (var trans = dal.DbTransaction)
                {
                    foreach (var item in DownloadFileList)
                    {
                        // Files already in the Wait state are skipped because they are either
                        // queued or running.
                        if (item.Progress >= 100 || item.State == Status.Wait)
                            continue;
                        lock (m_RunningDict)
                        {
                            // The wait queue is a List, so this check stops the same file being
                            // queued twice when its state says otherwise.
                            if (m_WaitQueue.Contains(item))
                                continue;
                            m_WaitQueue.Add(item);
                        }
                        item.State = Status.Wait;
                        // The state change is written inside the transaction; if any write fails,
                        // the commit below is skipped and the error is reported.
                        await dal.UpdateDownloadFileState(item.Id, Status.Wait);
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, "DownloadTaskManager::BeginAllDownloadTask", true);
            }
            finally
            {
                m_ContinusLoopTimer.Start();
            }
        }

        /// <summary>
        /// 删除一个运行的任务（先暂停某个下载任务，加入等待队列，再将以加入等待队列的任务重新加入到正在下载的队列钟）
        /// </summary>
        private static void RemoveDownloadTask(DownloadFile file)
        {
            // The running contexts are copied and reversed first because the loop removes entries
            // from the dictionary while it walks them.
            BaseDownloadContext[] arrRunningContexts = m_RunningDict.Values.Reverse().ToArray();
            if (file != null)
            {
                // A finished file needs no slot, so nothing is paused for it.
                if (file.Progress >= 100)
                    return;
                m_WaitQueue.Remove(file);
                // Removing the file first and then inserting it at index 0 moves it to the head of
                // the queue without creating a duplicate.
                m_WaitQueue.Insert(0, file);
                file.State = Status.Wait;
            }
            foreach (var item in arrRunningContexts)
            {
                // With no target file, contexts are paused only while the count is above the
                // limit: running 5 with limit 3 pauses two, since 5 becomes 4, then 4 becomes 3,
                // and at 3 the loop returns.
                if (file == null && m_RunningDict.Count <= VMConfig.ParallelTaskCount)
                    return;
                DownloadFile downloadFile = item.DownloadFile;
                if (downloadFile != null)
                {
                    int taskId = item.TaskId;
                    // The paused context's ID is kept on its file and taken out of the pool, so
                    // only that file can reuse it when it is resumed.
                    item.Pause();
                    m_RunningDict.Remove(taskId);
                    m_TaskIdList.Remove(taskId);
                    downloadFile.TaskId = taskId;
                    downloadFile.State = Status.Wait;
                }
                // For a specific target file exactly one running task is displaced, enough to free
                // one slot for it.
                if (file != null)
                    return;
            }
        }

        /// <summary>
        /// Runs one scheduling pass: when the limit is reached it displaces running work, otherwise
        /// it starts waiting files in queue order until the limit is reached.
        /// </summary>
        private static void ContinusDownloadTask(DownloadFile downloadFile)
        {
            lock (m_RunningDict)
            {
                // The flag stops re-entry. BeginDownloadTask calls back into this method when
                // slots are full, and the re-entrant lock would not block that nested call on the
                // same thread, nor a tick that fires while a pass is still running.
                if (m_IsContinue) return;
                m_IsContinue = true;
                try
                {
                    // Reaching the limit means nothing new can start, so the pass only rebalances;
                    // with a null file and a count exactly at the limit it does nothing.
                    if (m_RunningDict.Count >= VMConfig.ParallelTaskCount)
                    {
                        RemoveDownloadTask(downloadFile);
                        return;
                    }
                    foreach (var item in m_WaitQueue)
                    {
                        // Files that are queued but no longer in the Wait state, such as those
                        // started or paused elsewhere, are left alone.
                        if (item.State != Status.Wait) continue;
                        if (Common.IsShuttingDown) return;
                        BeginDownloadTask(item);
                        // Stops as soon as the slots are full; the remaining files stay in the
                        // queue for later ticks.
                        if (m_RunningDict.Count >= VMConfig.ParallelTaskCount)
                            return;
                    }
                }
                catch
                {
                    // Any failure ends this pass silently; the finally block clears the flag so
                    // the next tick can try again.
                    return;
                }
                finally
                {
                    m_IsContinue = false;
                }
            }
        }

        /// <summary>
        /// 增加一个新任务
        /// </summary>
        /// <param name="downloadFiles">指定下载文件的信息</param>
        internal async static Task AddDownloadFiles(IEnumerable<DownloadFile> downloadFiles)
        {
            m_ContinusLoopTimer.Stop();
            try
            {
                using (var dal = DALFactory.GetDAL<DownloadDAL>())
                using (var trans = dal.DbTransaction)
                {
                    // The input is walked in reverse while each file is inserted at index 0: for
                    // input A, B, C the inserts go C, then B, then A, so the list top reads A, B,
                    // C in the caller's order.
                    foreach (var item in downloadFiles.Reverse())
                    {
                        // Empty URLs and URLs that are already in the list are skipped, and their
                        // video info is detached with its link type reset to None.
                        if (string.IsNullOrEmpty(item.Url) || ExistsDownloadTask(item.Url))
                        {
                            if (item.VideoInfo != null)     // 下载失败或是已存在的下载任务，则需要修改下出视频信息的下载类型为无
                            {
                                item.VideoInfo.DownloadLinkType = DownloadLinkType.None;
                                item.VideoInfo = null;
                            }
                            continue;
                        }
                        // A failed insert skips only that file; the other files still go in and
                        // the transaction is still committed.
                        try
                        {
                            // The database ID is assigned before the file is shown, so later state
                            // and progress updates can find its row.
                            item.Id = await dal.InsertAndGetIdAsync<DownloadFile>(item);
                            DownloadFileList.Insert(0, item);
                            item.State = Status.Wait;
                            item.VideoInfo?.RefreshReference();
                            // New files go to the head of the wait queue, so they are started
                            // before files that were queued earlier.
                            if (!m_WaitQueue.Contains(item))
                                m_WaitQueue.Insert(0, item);
                        }
                        catch { }
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, "DownloadTaskManager::AddDownloadFiles", true);
            }
            finally
            {
                // Every input file's video info, added or skipped, ends with link type None once
                // the call is done.
                foreach (var item in downloadFiles)
                {
                    if (item.VideoInfo != null)
                        item.VideoInfo.DownloadLinkType = DownloadLinkType.None;
                }
                RefreshTotalProgress();
                m_ContinusLoopTimer.Start();
            }
        }

        /// <summary>
        /// Removes a file from the list and the database, stops its download if it is still
        /// running, and returns its task ID to the pool. Unfinished removals have their temp folder
        /// scheduled for deletion, while finished ones (isSuccessful, or Progress at 100) become
        /// history records.
        /// </summary>
        internal static void RemoveDownloadFIle(DownloadFile downloadFile, bool isSuccessful = false)
        {
            if (downloadFile == null)
                return;
            // 移除的时候放到UI线程中执行（因为在下载线程刷新进度的时候有添加队列的UI进度刷新，放到UI线程中可避免这种情况下添加队列触发的异常）
            UIHelper.InvokeOnUI(() =>
            {
                // The whole removal runs synchronously on the UI thread inside one transaction, so
                // the collection change and the database change happen together.
                using (DownloadDAL dal = DALFactory.GetDAL<DownloadDAL>())
                using (var trans = dal.DbTransaction)
                {
                    dal.DeleteDownloadFile(downloadFile.Id).Wait();
                    // If the file was not in the list, the method returns before Commit, so the
                    // transaction is disposed without being committed.
                    if (!DownloadFileList.Remove(downloadFile))  // UI不存在
                        return;
                    // An empty list clears the whole download table, removing any rows left
                    // behind.
                    if (DownloadFileList.Count < 1)
                        dal.ClearDownloadFile().Wait();
                    // 取消源
                    int taskId = 0;
                    BaseDownloadContext context = null;
                    var  isCanceled = false;
                    lock (m_RunningDict)
                    {
                        foreach (var item in m_RunningDict)
                        {
                            // The running context is found by URL rather than by the file's
                            // TaskId, using the same comparison as the duplicate check.
                            if (Common.M3U8UrlEquals(item.Value.DownloadUri, downloadFile.Url))
                            {
                                taskId = item.Key;
                                context = item.Value;
                                break;
                            }
                        }
                        m_WaitQueue.Remove(downloadFile);             // 等待中未运行的任务也要移出等待队列
                        if (taskId > 0)
                        {
                            // Only an unfinished, unsuccessful removal cancels the native
                            // download; a finished context is simply dropped.
                            if (!isSuccessful && downloadFile.Progress < 100)
                            {
                                context.Cancel();
                                isCanceled = true;
                            }
                            m_RunningDict.Remove(taskId);                // 将当前列表中也删除
                            if (!m_TaskIdList.Contains(taskId))
                                m_TaskIdList.Add(taskId);               // 保证队列中任务数的数量刚刚好
                            // A TaskId of -1 makes sure this file is never treated as holding an
                            // ID, neither when the pool is rebuilt nor when BeginDownloadTask
                            // checks TaskId > 0.
                            downloadFile.TaskId = -1;               // 修改成无效的TaskId
                            // With nothing left running, the speed display is reset because no
                            // further speed message may arrive to clear it.
                            if (m_RunningDict.Count < 1)
                            {
                                Properties.TotalSpeed = 0;
                                Properties.TotalSpeedUnit = " M/s";
                            }
                        }
                    }
                    // Detaching the message callback and the video info ends the file's links to
                    // the UI once it is gone from the list.
                    downloadFile.MessageAction = null;
                    downloadFile.VideoInfo?.RefreshReference();
                    downloadFile.VideoInfo = null;

                    // 重新计算下载总进度
                    RefreshTotalProgress();

                    // 未完成任务删除，将临时需要删除的目录加入下载管理
                    if (isCanceled || (!isSuccessful && downloadFile.Progress < 100))
                    {
                        // The temp folder is queued with BeginInvoke, so it is handed to
                        // UnholdTempDirectoryManager after the current UI work, not in the middle
                        // of this removal.
                        UIHelper.BeginInvokeOnUI(() =>
                        {
                            UnholdTempDirectoryManager.Enqueue(downloadFile.TempDirectory);
                        });
                    }
                    // 已完成的任务，加入到已完成列表中
                    else
                    {
                        // 1.先加入数据库
                        if (File.Exists(downloadFile.TsFilePath))
                        {
                            // A history record is written only when the TS output file exists; a
                            // finished file without it leaves no history.
                            DownloadHistory history = new DownloadHistory
                            {
                                Cover = downloadFile.Cover,
                                TempDirectory = downloadFile.TempDirectory,
                                VideoType = downloadFile.VideoType,
                                TsFilePath = downloadFile.TsFilePath,
                                IsAutoToMp4 = downloadFile.IsAutoToMp4,
                                Url = downloadFile.Url,
                                Name = downloadFile.Name,
                                SaveDirectory = downloadFile.SaveDirectory,
                                Mp4FilePath = downloadFile.Mp4FilePath,
                                IsTrascodeFps = downloadFile.IsTrascodeFps,
                                CreateTime = DateTime.Now
                            };

                            // The recorded length is the TS file size plus the MP4 size when an
                            // MP4 path is set: a 700-byte TS file and a 300-byte MP4 give 1000.
                            var fileInfo = new FileInfo(downloadFile.TsFilePath);
                            if (fileInfo.Exists)
                                history.Length = fileInfo.Length;
                            if (!string.IsNullOrWhiteSpace(downloadFile.Mp4FilePath))
                            {
                                fileInfo = new FileInfo(downloadFile.Mp4FilePath);
                                if (fileInfo.Exists)
                                    history.Length += fileInfo.Length;
                            }

                            // Must run before the insert so the record is stored with its numbered
                            // name when the same URL was downloaded before.
                            UpdateDownloadHistoryName(dal, history);

                            // The blocking Result is used because this lambda is synchronous and
                            // runs on the UI thread within the open transaction.
                            history.Id = dal.InsertAndGetIdAsync<DownloadHistory>(history).Result;
                            // 2.再加入界面队列中
                            DownloadHistoryList.Insert(0, history);
                            // 3.修改下载总数
                            Properties.CompletedCount = dal.CountAsync<DownloadHistory>().Result;
                            // 4.加入最近下载到任务栏列表中
                            JumpListManager.AddRecentDownload(history);

                            // 检测记录数是否已超(下载线程中)，超过最大数则移除最后一个记录
                            if (Properties.CompletedCount > VMConfig.MaxDownloadHistoryCount)
                            {
                                // The oldest database record is deleted, and the last UI entry,
                                // the oldest because new ones go to index 0, is removed and has
                                // its temp folder queued; the count is then read again.
                                var firstHistory = dal.FirstDownloadHistory().Result;
                                if (firstHistory != null)
                                    dal.DeleteDownloadHistory(firstHistory.Id).Wait();
                                Properties.CompletedCount = dal.CountAsync<DownloadHistory>().Result;
                                DownloadHistory downloadHistory = DownloadHistoryList.LastOrDefault();
                                if (downloadHistory != null)
                                {
                                    DownloadHistoryList.Remove(downloadHistory);
                                    UnholdTempDirectoryManager.Enqueue(downloadHistory.TempDirectory);
                                }
                            }
                        }
                        // 5.确定是否需要删除任务的临时目录（下载完成后需要一次性将TS文件删除[在UI线程中执行一个UI进度没有了，就会移除临时目录]）
                        if (VMConfig.IsDeleteTempFile)
                        {
                            // With IsDeleteTempFile set, a completed download's temp folder of TS
                            // segments is also scheduled for deletion.
                            UIHelper.BeginInvokeOnUI(() =>
                            {
                                UnholdTempDirectoryManager.Enqueue(downloadFile.TempDirectory);
                            });
                        }
                    }
                    // 提交事务
                    trans.Commit();
                }
            });
        }

        /// <summary>
        /// 更新下载历史记录的名称
        /// </summary>
        /// <param name="dal">数据库管理类</param>
        /// <param name="history">下载历史记录</param>
        private static void UpdateDownloadHistoryName(DownloadDAL dal, DownloadHistory history)
        {
            // Gives a repeated download a numbered name. The number sits between the markers \b（
            // and ）\b after the name returned by GetLastDownloadHistoryLikelyName, and when that
            // lookup finds nothing the name stays unchanged.
            string nameBak = history.Name;
            string lastNeedlyName = dal.GetLastDownloadHistoryLikelyName(history.Url, nameBak).Result;
            if (string.IsNullOrEmpty(lastNeedlyName))
                return;
            int startIndex = lastNeedlyName.LastIndexOf("\b（");
            if (startIndex < 0)
            {
                // No marker yet: a last name of Clip gives Clip\b（1）\b, built from the stored name
                // instead of the new one.
                history.Name = lastNeedlyName + "\b（1）\b";
            }
            else
            {
                int endIndex = lastNeedlyName.LastIndexOf("）\b");
                // A missing closing marker, or one that is not after the opening marker, is
                // treated as having no number.
                if (endIndex < 0 || (endIndex - startIndex) < 2)
                {
                    history.Name = lastNeedlyName + "\b（1）\b";
                }
                else
                {
                    int count = 0;
                    // The number starts two characters after startIndex, past the backspace and
                    // the opening parenthesis: for Clip\b（2）\b it reads 2 and the new name becomes
                    // the original name plus \b（3）\b; text that does not parse leaves count at 0,
                    // which gives （1）.
                    int.TryParse(lastNeedlyName.Substring(startIndex + 2, endIndex - startIndex - 2), out count);
                    // At int.MaxValue the name is left unchanged, so count + 1 cannot overflow.
                    if (count < int.MaxValue)
                    {
                        history.Name = string.Format("{0}\b（{1}）\b", nameBak, (count + 1));
                    }
                }
            }
        }

        /// <summary>
        /// 移除所有下载任务
        /// </summary>
        internal static Task RemoveAllDownloadTasks()
        {
            // Runs on a worker task, so the timer, which belongs to the UI dispatcher, is stopped
            // and started through InvokeOnUI.
            return Task.Factory.StartNew(() =>
            {
                UIHelper.InvokeOnUI(() =>
                {
                    m_ContinusLoopTimer.Stop();
                });
                try
                {
                    lock (m_RunningDict)
                    {
                        foreach (var item in m_RunningDict)
                        {
                            // Finished contexts are not cancelled so that their output is kept;
                            // unfinished ones are cancelled before the dictionaries are cleared.
                            if (item.Value.Progress < 100)
                                item.Value.Cancel();
                        }
                        m_RunningDict.Clear();
                        m_WaitQueue.Clear();
                    }
                    // A snapshot is iterated because each RemoveDownloadFIle call removes the file
                    // from DownloadFileList. Since the running dictionary is already empty, no
                    // context is cancelled again there: unfinished files get their temp folders
                    // queued and finished ones go to the history.
                    foreach (var item in DownloadFileList.ToArray())
                    {
                        RemoveDownloadFIle(item);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Handle(ex, "DownloadTaskManager::RemoveAllDownloadTasks", true);
                }
                finally
                {
                    // 重新计算下载总进度
                    RefreshTotalProgress();
                    // The totals are reset in finally, so the display is cleared even when a
                    // removal throws.
                    Properties.TotalSpeed = 0;
                    Properties.TotalSpeedUnit = " M/s";
                    UIHelper.InvokeOnUI(() =>
                    {
                        m_ContinusLoopTimer.Start();
                    });
                }
            });
        }

        /// <summary>
        /// 暂停下载任务
        /// </summary>
        internal async static Task<bool> PauseDownloadTask(DownloadFile downloadFile)
        {
            // Pauses the running task whose URL matches the file. It returns false when no such
            // task is running, when the ID found is 0, or on error, and true once the task is
            // paused.
            if (downloadFile == null) return false;
            m_ContinusLoopTimer.Stop();
            int taskId = 0;
            BaseDownloadContext context = null;
            try
            {
                lock (m_RunningDict)
                {
                    foreach (var item in m_RunningDict)
                    {
                        if (Common.M3U8UrlEquals(item.Value.DownloadUri, downloadFile.Url))
                        {
                            taskId = item.Key;
                            context = item.Value;
                            break;
                        }
                    }
                    if (taskId > 0)
                    {
                        // The ID is taken out of the pool and kept on the file, so a later
                        // BeginDownloadTask resumes in the same slot instead of drawing a new ID.
                        context.Pause();
                        m_RunningDict.Remove(taskId);
                        m_WaitQueue.Remove(downloadFile);
                        m_TaskIdList.Remove(taskId);
                        downloadFile.TaskId = taskId;
                        if (m_RunningDict.Count < 1)
                        {
                            Properties.TotalSpeed = 0;
                            Properties.TotalSpeedUnit = " M/s";
                        }
                    }
                }
                if (taskId < 1)
                    return false;
                // The state and progress are saved only when the file already reads Pause after
                // the context was paused; in any other state nothing is written.
                if (downloadFile.State == Status.Pause)
                {
                    using (DownloadDAL dal = DALFactory.GetDAL<DownloadDAL>())
                    using (var trans = dal.DbTransaction)
                    {
                        downloadFile.State = Status.Pause;
                        await dal.UpdateDownloadFileState(downloadFile.Id, downloadFile.State);
                        await dal.UpdateDownloadFileProgress(downloadFile.Id, downloadFile.Progress);
                        trans.Commit();
                    }
                }
                RefreshTotalProgress();
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, "DownloadTaskManager::PauseDownloadTask", true);
                return false;
            }
            finally
            {
                m_ContinusLoopTimer.Start();
            }
        }

        /// <summary>
        /// 暂停所有下载任务
        /// </summary>
        internal async static Task PauseAll(bool isSave = false)
        {
            // With isSave false, as Init uses it, the method only resets the in-memory scheduling
            // state; with isSave true it also persists every unfinished file as paused.
            m_ContinusLoopTimer.Stop();
            try
            {
                IEnumerable<DownloadFile> currDownList;
                lock (m_RunningDict)
                {
                    foreach (var item in m_RunningDict)
                    {
                        // Each file records its current ID before the dictionary is cleared, so
                        // the rebuilt pool leaves that ID reserved for resuming it.
                        item.Value.DownloadFile.TaskId = item.Key;
                        if (item.Value.Progress < 100)
                            item.Value.Pause();
                    }
                    m_RunningDict.Clear();
                    m_WaitQueue.Clear();
                    m_TaskIdList.Clear();
                    // Rebuilds the pool as 1 to 63 minus the IDs held by files in the list: if
                    // files hold 2 and 5, the pool is 1, 3, 4, 6 and so on up to 63.
                    for (var i = 1; i < 64; ++i)
                    {
                        if ((!DownloadFileList.Any(a => a.TaskId > 0 && a.TaskId == i)) && (!m_TaskIdList.Contains(i)))
                            m_TaskIdList.Add(i);
                    }
                }
                Properties.TotalSpeed = 0;
                Properties.TotalSpeedUnit = " M/s";
                if (!isSave) 
                    return;

                // The list is copied before any await, so the database loop works on a fixed set
                // even if the UI changes the collection in the meantime.
                lock (DownloadFileList)
                {
                    currDownList = DownloadFileList.ToArray();
                }
                using (DownloadDAL dal =  DALFactory.GetDAL<DownloadDAL>())
                using (var trans = dal.DbTransaction)
                {
                    foreach (DownloadFile item in currDownList)
                    {
                        // Finished files keep their state; only unfinished ones are written as
                        // paused, with their current progress.
                        if (item.Progress < 100)
                        {
                            item.State = Status.Pause;
                            await dal.UpdateDownloadFileState(item.Id, item.State);
                            await dal.UpdateDownloadFileProgress(item.Id, item.Progress);
                        }
                    }
                    trans.Commit();
                }
            }
            catch(Exception ex)
            {
                ExceptionHandler.Handle(ex, "DownloadTaskManager::PauseAll", true);
            }
            finally
            {
                // Restarts the timer only when it is not already running, because Init may have
                // started it.
                if (!m_ContinusLoopTimer.IsEnabled)
                    m_ContinusLoopTimer.Start();
            }
        }

        /// <summary>
        /// 刷新总下载进度
        /// </summary>
        internal static void RefreshTotalProgress()
        {
            // Gives a ratio from 0 to 1, not a percentage: files at 50 and 100 sum to 150, which
            // over the maximum of 200 gives 0.75; an empty list gives 0 instead of dividing by
            // zero.
            lock (m_RunningDict)
            {
                var maxProgress = 100 * DownloadFileList.Count;
                if (maxProgress == 0)
                {
                    Properties.TotalProgress = 0;
                    return;
                }
                Properties.TotalProgress = DownloadFileList.Sum(s => s.Progress) * 1.0 / maxProgress;
            }
        }

        /// <summary>
        /// 是否有正在运行中的任务
        /// </summary>
        internal static bool IsHasRunningTask
        {
            get
            {
                lock (m_RunningDict)
                {
                    return m_RunningDict.Count > 0;
                }
            }
        }

        /// <summary>
        /// M3U8文件下载过程中下载消息处理
        /// </summary>
        /// <param name="nDownloadTaskId">当前下载任务ID</param>
        /// <param name="nStatus">返回状态</param>
        /// <param name="nExValue">扩展数据</param>
        /// <param name="szMessage">返回的消息</param>
        internal static void ProcessM3u8DownloadMessage(int nDownloadTaskId, int nStatus, int nExValue, IntPtr szMessage)
        {
            // A task ID of 0 carries no context, so the message goes to the shared DownloadContext
            // from LVMLocator.
            if (nDownloadTaskId == 0)     // 兼容旧版静态库，不存在下载上下文ID
            {
                NortaRixVideoDownloader.ViewModels.LVMLocator.DownloadContext.ProcessM3u8DownloadMessage(nDownloadTaskId, nStatus, nExValue, szMessage);
                return;
            }
            // Total speed arrives as one ANSI string shared by all tasks, a number followed by a
            // space and a unit; it updates the totals instead of any single context.
            if (nStatus == (int)M3U8Wrapper.DOWNLOADSTATUS.STATUS_TOTAL_SPEED)     // 速度
            {
                // With no running tasks the speed is forced to zero and the message text is
                // ignored.
                if (m_RunningDict.Count < 1)
                {
                    Properties.TotalSpeed = 0;
                    Properties.TotalSpeedUnit = " M/s";
                    return;
                }
                string speedMsg = Marshal.PtrToStringAnsi(szMessage);
                if (!string.IsNullOrEmpty(speedMsg))
                {
                    // The split is at the first space, and the unit keeps that space: a message of
                    // 1.5 MB/s gives TotalSpeed 1.5 and unit " MB/s", matching the leading space
                    // in the reset value " M/s".
                    int splitIndex = speedMsg.IndexOf(" ");
                    if (splitIndex > -1)
                    {
                        double speedValue = 0;
                        // A message that does not parse leaves the previous speed shown.
                        if(double.TryParse(speedMsg.Substring(0, splitIndex), out speedValue))
                        {
                            lock (m_RunningDict)
                            {
                                Properties.TotalSpeed = speedValue;
                                Properties.TotalSpeedUnit = speedMsg.Substring(splitIndex);
                            }
                        }
                    }
                }
                return;
            }
            BaseDownloadContext context = null;
            // The context is looked up under the lock but called outside it, so message handling
            // does not block the other queue operations; messages for IDs that are no longer
            // running are dropped.
            lock (m_RunningDict)
            {
                if (!m_RunningDict.TryGetValue(nDownloadTaskId, out context))
                    return;
            }
            if (context == null) return;
            context.ProcessM3u8DownloadMessage(nDownloadTaskId, nStatus, nExValue, szMessage);
        }
        #region 进度属性
        /// <summary>
        /// Observable totals for binding. Set raises change notification for each property, and the
        /// unit text starts with a space so that it can be appended directly after the number.
        /// </summary>
        public class ProgressProperties : ObservableObject
        {
            private int m_CompletedCount;
            private double m_TotalProgress;
            private double m_TotalSpeed;
            private string m_TotalSpeedUnit = " Mb/s";

            public int CompletedCount
            {
                get
                {
                    return m_CompletedCount;
                }
                internal set
                {
                    Set(ref m_CompletedCount, value, nameof(CompletedCount));
                }
            }
            public double TotalProgress
            {
                get
                {
                    return this.m_TotalProgress;
                }
                internal set
                {
                    Set(ref m_TotalProgress, value, nameof(TotalProgress));
                }
            }
            public double TotalSpeed
            {
                get
                {
                    return this.m_TotalSpeed;
                }
                internal set
                {
                    Set(ref m_TotalSpeed, value, nameof(TotalSpeed));
                }
            }
            public string TotalSpeedUnit
            {
                get
                {
                    return this.m_TotalSpeedUnit;
                }
                internal set
                {
                    Set(ref m_TotalSpeedUnit, value, nameof(TotalSpeedUnit));
                }
            }
        }
        #endregion
    }
}
