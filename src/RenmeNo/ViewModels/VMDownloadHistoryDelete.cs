/*
 * Confirmation dialog view model that deletes one download history record, or every record when it
 * was built with a null record. DeleteCommand picks the branch. DeleteAll first pages through the
 * history table to collect every row. Both branches then delete rows inside one DAL transaction,
 * keep DownloadTaskManager's in-memory list and completed count in step, and finally pass the
 * records to DeleteFiles. DeleteFiles queues each temp directory with UnholdTempDirectoryManager
 * right away. It then removes ts, mp4, cover and an emptied save directory on a background task,
 * but only when file deletion was requested.
 */
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Messaging;
using RenmeNo.DALs;
using RenmeNo.Helpers;
using RenmeNo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// 删除历史纪录 - ViewModel
    /// </summary>
    public class VMDownloadHistoryDelete : VMAlterDialog
    {
        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="content"></param>
        /// <param name="history"></param>
        public VMDownloadHistoryDelete(string content, DownloadHistory history) : base(AlertDialogType.Ask, content)
        {
            // A null record here later selects the delete-all branch of DeleteCommand.
            m_History = history;
        }

        /// <summary>
        /// Drops the held record once the dialog has closed.
        /// </summary>
        protected override void OnFormClosed()
        {
            m_History = null;
        }

        #endregion 构造函数

        #region 命令

        /// <summary>
        /// 要删除的下载历史纪录（为 null 时删除全部）
        /// </summary>
        private DownloadHistory m_History = null;
        private RelayCommand m_DeleteCommand;
        public RelayCommand DeleteCommand
        {
            get
            {
                // Created on first access and cached, so bindings always see the same command
                // instance.
                return m_DeleteCommand ?? (m_DeleteCommand = new RelayCommand(async () =>
                {
                    // Ignores repeated invocations while a deletion is still running.
                    if (IsBusy)
                        return;
                    IsBusy = true;
                    try
                    {
                        // Waits 100 ms before any database work starts.
                        await Task.Delay(100);
                        if (m_History == null)
                            await DeleteAll();
                        else
                            await Delete(m_History);
                        // Setting DialogResult closes the dialog only after a successful run and
                        // only if the view model is not yet disposed; after an exception the
                        // dialog stays open.
                        if (!IsDisposed)
                            DialogResult = true;
                    }
                    catch (Exception ex)
                    {
                        IsBusy = false;
                        // The error is reported through ExceptionHandler and not rethrown, so the
                        // command never faults the caller.
                        ExceptionHandler.Handle(ex, "VMDownloadHistoryDelete::DeleteCommand", true);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }));
            }
        }

        #endregion 命令

        #region 公开属性

        /// <summary>
        /// 是否删除下载的存储文件
        /// </summary>
        public bool IsDeleteFile { get; set; } = true;

        #endregion 公开属性

        #region 辅助函数

        /// <summary>
        /// 删除全部下载项
        /// </summary>
        /// <returns></returns>
        private async Task DeleteAll()
        {
            // The completed count is only a capacity hint; the list still grows if more rows are
            // read.
            List<DownloadHistory> deleteList = new List<DownloadHistory>(DownloadTaskManager.Properties.CompletedCount);
            // Captured before any await, so changing the checkbox during the run cannot change
            // whether files are deleted.
            bool isDeleteFile = IsDeleteFile;
            // 获取所有下载历史纪录，要先获取总页面数
            var pagerInfo = new NortaRix.Lib.WPF.Models.PagerInfo()
            {
                PageIndex = 0,
                PageSize = 1
            };
            using (var dal = DALFactory.GetDAL<DownloadDAL>())
            {
                // This first query, with a page size of 1, is there only to fill pagerInfo with
                // paging data before the loop.
                await dal.PageDownloadHistory(pagerInfo);
                pagerInfo.PageSize = 50;
                IEnumerable<DownloadHistory> items = null;
                // The bound is read from pagerInfo.PageCount on every iteration, so it follows
                // whatever the latest PageDownloadHistory call left there.
                for (int p = 1; p <= pagerInfo.PageCount; p++)
                {
                    pagerInfo.PageIndex = p;
                    try
                    {
                        // ToArray materialises the page before the next query reuses the same DAL;
                        // an empty page adds nothing.
                        items = (await dal.PageDownloadHistory(pagerInfo)).ToArray();
                        if (items == null || items.Count() < 1)
                            continue;
                        deleteList.AddRange(items);
                    }
                    catch
                    {
                        // 不处理异常，继续执行
                    }
                    finally
                    {
                        // Runs after every page, including failed ones, so each page costs at
                        // least 100 ms.
                        await Task.Delay(100);
                    }
                }
            }
            // 批量删除所有下载历史纪录
            using (var dal = DALFactory.GetDAL<DownloadDAL>())
            {
                // All row deletions and the final clear share one transaction, committed only
                // after the remaining-row count has been read.
                using (var trans = dal.DbTransaction)  // 开启事务
                {
                    foreach (DownloadHistory history in deleteList)
                    {
                        await dal.DeleteDownloadHistory(history.Id);  //删除下载历史纪录表中的信息
                        // Matched by Id because the rows read from the database need not be the
                        // same instances held in DownloadHistoryList.
                        var fh = DownloadTaskManager.DownloadHistoryList.FirstOrDefault(f => f.Id == history.Id);
                        if (fh != null)
                            DownloadTaskManager.DownloadHistoryList.Remove(fh);
                    }
                    // Counts what is left; this is nonzero if a page failed to load or rows were
                    // added meanwhile.
                    int count = await dal.CountAsync<DownloadHistory>();
                    if (count == 0)
                    {
                        // The clearing step runs only when the table is empty, and the in-memory
                        // list is then emptied as well.
                        await dal.ClearDownloadHistory();
                        DownloadTaskManager.DownloadHistoryList.Clear();
                    }
                    trans.Commit();
                    // Set only after Commit, so an exception earlier leaves the old count.
                    DownloadTaskManager.Properties.CompletedCount = count;
                }
            }
            // 删除文件
            await DeleteFiles(deleteList, isDeleteFile);
        }

        /// <summary>
        /// 开启单独线程，删除下载的文件
        /// </summary>
        /// <param name="deleteFiles"></param>
        /// <param name="isDeleteFile"></param>
        /// <returns></returns>
        private Task DeleteFiles(IEnumerable<DownloadHistory> deleteFiles, bool isDeleteFile)
        {
            // Every temp directory is queued whether or not files are to be deleted; a failure for
            // one record does not stop the others.
            foreach (DownloadHistory history in deleteFiles)
            {
                try
                {
                    UnholdTempDirectoryManager.Enqueue(history.TempDirectory);
                }
                catch
                {
                    // 不处理异常，继续执行
                }
            }
            // LongRunning asks the scheduler for a dedicated thread, since each record sleeps 150
            // ms; callers await the returned task.
            return Task.Factory.StartNew(() =>
            {
                if (isDeleteFile)
                {
                    foreach (DownloadHistory history in deleteFiles)
                    {
                        try
                        {
                            DeleteFile(history);
                        }
                        catch
                        {
                            // 不处理异常，继续执行
                        }
                        finally
                        {
                            Thread.Sleep(150);
                        }
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// 删除指定的下载历史纪录
        /// </summary>
        /// <param name="history"></param>
        /// <returns></returns>
        private async Task Delete(DownloadHistory history)
        {
            // A null record is a no-op, with no transaction opened.
            if (history == null)
                return;
            using (var dal = DALFactory.GetDAL<DownloadDAL>())
            {
                using (var trans = dal.DbTransaction)  // 开启事务
                {
                    await dal.DeleteDownloadHistory(history.Id);  //删除下载历史纪录表中的信息

                    // Counted inside the same transaction, so it already excludes the row just
                    // deleted.
                    int count = await dal.CountAsync<DownloadHistory>();
                    DownloadTaskManager.Properties.CompletedCount = count;
                    // Removed by the instance itself, unlike DeleteAll, which matches by Id.
                    DownloadTaskManager.DownloadHistoryList.Remove(history);
                    if (count == 0)
                        await dal.ClearDownloadHistory();
                    trans.Commit();
                }
            }
            // IsDeleteFile is read here, after the awaits, not captured up front as in DeleteAll.
            await DeleteFiles(new[] { history }, IsDeleteFile);
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="history"></param>
        private void DeleteFile(DownloadHistory history)
        {
            // The save directory is removed only if all three of these stay true; a path that is
            // empty or already missing counts as success.
            bool isSuccessForDelTsFiles = true;
            bool isSuccessForDelMp4Files = true;
            bool isSuccessForDelCover = true;
            // ts 文件
            if (!string.IsNullOrEmpty(history.TsFilePath) && System.IO.File.Exists(history.TsFilePath) && !LibHelper.DeleteFile(history.TsFilePath))
                isSuccessForDelTsFiles = false;
            // mp4 文件
            if (!string.IsNullOrEmpty(history.Mp4FilePath) && System.IO.File.Exists(history.Mp4FilePath) && !LibHelper.DeleteFile(history.Mp4FilePath))
                isSuccessForDelMp4Files = false;
            //mp4视频封面
            if (LibHelper.IsDriveLetterPath(history.Cover) && !LibHelper.DeleteFile(history.Cover))
                isSuccessForDelCover = false;
            //删除保存目录
            if (isSuccessForDelTsFiles && isSuccessForDelMp4Files && isSuccessForDelCover && !string.IsNullOrEmpty(history.SaveDirectory) && Directory.Exists(history.SaveDirectory))
            {
                // Stays true only if the directory holds neither subdirectories nor files; each
                // loop stops at the first entry instead of listing everything.
                bool flag = true;
                // 判断是否有子目录
                foreach (string dir in Directory.EnumerateDirectories(history.SaveDirectory))
                {
                    flag = false;
                    break;
                }
                // 判断是否有文件
                foreach (string file in Directory.EnumerateFiles(history.SaveDirectory))
                {
                    flag = false;
                    break;
                }
                // A directory that still has content is kept.
                if (flag)
                    LibHelper.DeleteDirectory(history.SaveDirectory);
            }
        }

        #endregion 辅助函数
    }
}
