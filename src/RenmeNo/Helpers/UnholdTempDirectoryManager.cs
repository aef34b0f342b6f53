/*
 * Keeps temp directories that could not be removed and retries their deletion in the background.
 * Enqueue adds existing paths to an in-memory list. A write thread inserts that list into the
 * database in batches, and a read thread steps through stored records every three seconds. For
 * each record it deletes the directory, or just the record when the directory is already gone. The
 * static constructor only creates the threads; Start launches them. A ReaderWriterLockSlim keeps
 * the database pass and the batch insert apart, and lock(m_Queue) guards the list shared with
 * Enqueue. Each read pass also calls M3U8Wrapper.IsConnectedToInternet.
 */
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.DALs;
using RenmeNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RenmeNo.ViewModels;
using System.IO;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// 维护未释放的临时目录，线程安全的
    /// </summary>
    internal static class UnholdTempDirectoryManager
    {
        /// <summary>
        /// Starts with capacity for one download queue's worth of entries; it can still grow beyond
        /// that.
        /// </summary>
        private static List<UnholdDirectory> m_Queue = new List<UnholdDirectory>(VMConfig.MaxDownloadQueueCount);
        private static readonly ReaderWriterLockSlim m_Lock = new ReaderWriterLockSlim();
        private static Thread m_ReadThread;
        private static Thread m_WriteThread;
        /// <summary>
        /// Record count last reported by the database; together with m_Index it forms a 1-based
        /// cursor over stored records.
        /// </summary>
        private static int m_TotalCount = 0;
        private static int m_Index = 1;

        static UnholdTempDirectoryManager()
        {
            m_ReadThread = new Thread(Read);
            m_ReadThread.IsBackground = true;
            m_WriteThread = new Thread(Write);
            m_WriteThread.IsBackground = true;
        }

        /// <summary>
        /// 从数据库读取
        /// </summary>
        private static void Read()
        {
            try
            {
                m_Lock.EnterReadLock();
                using (var dal = DALFactory.GetDAL<UnholdTempFilesDAL>())
                {
                    // On startup an empty count leads to clearing the directory records.
                    m_TotalCount = dal.CountAsync<UnholdDirectory>().Result;

                    if (m_TotalCount < 1)/* 清空未释放的目录记录 */
                    {
                        dal.ClearUnholdDirectory();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                m_Lock.ExitReadLock();
            }

            while (true)
            {
                try
                {
                    if (m_Lock.IsWriteLockHeld == true)/*写入锁*/
                    {
                        continue;
                    }

                    m_Lock.EnterReadLock();

                    if (m_Lock.IsWriteLockHeld == true)/*写入锁*/
                    {
                        continue;
                    }

                    using (var dal = DALFactory.GetDAL<UnholdTempFilesDAL>())
                    {
                        // Read returns the record at m_Index and refreshes the total. When none is
                        // found or the cursor has passed the end, the cursor goes back to 1.
                        var unholdDir = dal.Read(m_Index, out m_TotalCount);
                        if (unholdDir == null || m_Index > m_TotalCount)
                        {
                            m_Index = 1;/* 重置 */
                            continue;
                        }

                        /* 目录不存在则从数据库删除、删除成功则从数据库删除 */
                        if (!Directory.Exists(unholdDir.DirectoryPath) ||
                            LibHelper.DeleteDirectory(unholdDir.DirectoryPath))
                        {
                            /* 从数据库删除 */
                            dal.DeleteUnholdDirectory(unholdDir.Id);
                            // After a deletion the total drops by one. When none remain, m_Index
                            // is set to 0 so the increment below brings it back to 1. With 3
                            // records at index 3, deletion leaves a total of 2 and index 4, so the
                            // next pass resets to 1.
                            m_TotalCount -= 1;
                            if (m_TotalCount < 1)
                            {
                                m_Index = 0;/* 重置 */
                            }
                        }
                        m_Index += 1;/* 下一条 */
                    }
                }
                catch
                {
                }
                finally
                {
                    m_Lock.ExitReadLock();
                    /* 检测网络是否可用 */
                    M3U8Wrapper.IsConnectedToInternet();
                    // finally also runs on continue, so every pass waits three seconds.
                    Thread.Sleep(3000);
                }
            }
        }

        /// <summary>
        /// 写入数据库中
        /// </summary>
        private static void Write()
        {
            // Waits one second before the first batch, then polls the list every 100 ms.
            Thread.Sleep(1000);
            while (true)
            {
                var isLockHeld = false;
                try
                {
                    lock (m_Queue)
                    {
                        if (m_Queue.Count < 1)
                        {
                            continue;
                        }
                    }

                    if (m_Lock.IsReadLockHeld == true)/*读取锁*/
                    {
                        continue;
                    }

                    m_Lock.EnterWriteLock();
                    isLockHeld = true;

                    if (m_Lock.IsReadLockHeld == true)/*读取锁*/
                    {
                        continue;
                    }

                    using (var dal = DALFactory.GetDAL<UnholdTempFilesDAL>())
                    {
                        lock (m_Queue)
                        {
                            // The list is cleared only when the insert reports at least one row,
                            // so after a failed insert the entries stay and are retried on a later
                            // pass.
                            if (dal.InsertBatchAsync(m_Queue).Result > 0)
                            {
                                m_Queue.Clear();
                            }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    if (isLockHeld == true)
                    {
                        m_Lock.ExitWriteLock();
                    }
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 启动读写线程开始工作
        /// </summary>
        internal static void Start()
        {
            // Repeated calls while the threads are alive do nothing.
            if (m_ReadThread.IsAlive == false)
            {
                m_ReadThread.Start();
            }

            if (m_WriteThread.IsAlive == false)
            {
                m_WriteThread.Start();
            }
        }

        /// <summary>
        /// 添加未释放的目录
        /// </summary>
        /// <param name="dirPath"></param>
        /// <returns></returns>
        internal static bool Enqueue(string dirPath)
        {
            if (string.IsNullOrEmpty(dirPath))
            {
                return false;
            }

            // Only existing directories are queued; true means the path was queued, not yet
            // written to the database.
            if (Directory.Exists(dirPath) == false)
            {
                return false;
            }

            lock (m_Queue)
            {
                m_Queue.Add(new UnholdDirectory() { DirectoryPath = dirPath, CreateTime = DateTime.Now });
                return true;
            }
        }
    }
}
