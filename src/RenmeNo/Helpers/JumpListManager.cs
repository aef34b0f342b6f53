/*
 * Builds the application's Windows taskbar jump list from three sources: a fixed help task, friend
 * links fetched from a download API, and up to ten recently finished downloads. The recent
 * downloads are kept one JSON object per line in a text file under the common documents folder.
 * The static constructor attaches an empty list to the application. Init, run once, fills that
 * list on the UI thread and applies it, and AddRecentDownload later inserts new downloads at the
 * top and writes them to the file. Tasks the user removes from the taskbar are collected by an
 * event handler, so InitRecentDownload can skip them and rewrite the file without them.
 */
using Newtonsoft.Json.Linq;
using RenmeNo.Models;
using RenmeNo.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml.Linq;
using NortaRix.Lib.WPF.Helpers;

#nullable enable

namespace RenmeNo.Helpers
{
    /// <summary>
    /// JumpList管理类
    /// </summary>
    internal static class JumpListManager
    {
        /// <summary>
        /// Common Tasks使用的属性
        /// </summary>
        private static readonly JumpList m_JumpList;

        /// <summary>
        /// 是否初始化过
        /// </summary>
        private static bool m_IsInited;

        /// <summary>
        /// 当被移动时接收的数据
        /// </summary>
        private static List<JumpTask> m_RmovedJumpTask = new List<JumpTask>(20);

        /// <summary>
        /// 最近下载的文件
        /// </summary>
        private static string? m_RecentDownloadPath;

        /// <summary>
        /// 静态构造函数
        /// </summary>
        static JumpListManager()
        {
            m_JumpList = new JumpList();

            // Setup runs between BeginInit and EndInit, so the list is fully configured before it
            // takes effect.
            m_JumpList.BeginInit();

            // Only custom categories and tasks appear; the shell's own frequent and recent
            // categories are hidden.
            m_JumpList.ShowFrequentCategory = false;
            m_JumpList.ShowRecentCategory = false;

            JumpList.SetJumpList(Application.Current, m_JumpList);

            m_JumpList.JumpItemsRemovedByUser += M_JumpList_JumpItemsRemovedByUser;

            m_JumpList.EndInit();

            // Icon library shared by all tasks: index 0 is used for help, 1 for recent downloads
            // and 2 for friend links.
            m_IconsPath = Path.Combine(LibHelper.BaseDirectory, "res", "icons.icl");
        }

        /// <summary>
        /// 当有JumpItem被移除时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void M_JumpList_JumpItemsRemovedByUser(object? sender, JumpItemsRemovedEventArgs e)
        {
            // Items that are not JumpTask are ignored. As soon as a non-null batch arrives the
            // handler unsubscribes itself, so only the first reported batch is recorded.
            if (e.RemovedItems != null)
            {
                foreach (var item in e.RemovedItems)
                {
                    if (item is JumpTask jumpTask)
                    {
                        m_RmovedJumpTask.Add(jumpTask);
                    }
                }

                if (m_JumpList != null)
                {
                    m_JumpList.JumpItemsRemovedByUser -= M_JumpList_JumpItemsRemovedByUser;
                }
            }
        }

        /// <summary>
        /// 图标文件路径
        /// </summary>
        private static string m_IconsPath;

        /// <summary>
        /// 初始化 应该放到加载完 API 后
        /// </summary>
        internal static void Init()
        {
            // The flag is set before the queued work runs, so any later call, even one made before
            // the callback finishes, returns here.
            if (m_IsInited)
            {
                return;
            }

            m_IsInited = true;

            UIHelper.BeginInvokeOnUI(async () =>
            {
                // Clearing first rebuilds the items in a fixed order (help task, then friend
                // links, then recent downloads), and Apply publishes them once at the end.
                m_JumpList.JumpItems.Clear();

                m_JumpList.JumpItems.Add(new JumpTask
                {
                    Title = "帮助中心",
                    IconResourcePath = m_IconsPath,
                    IconResourceIndex = 0,
                    ApplicationPath = VMConfig.HelpPageUrl
                });

                // Awaited so friend links are added before recent downloads; each helper logs its
                // own exceptions, so a failure in one still lets the other items be applied.
                await InitFriendLink();
                InitRecentDownload();

                m_JumpList.Apply();
            });
        }

        /// <summary>
        /// 初始化友情链接
        /// </summary>
        private async static Task InitFriendLink()
        {
            try
            {
                var friendLinkJObjs = await APICallerFactory.DownloadAPICaller.GetFriendLinkList();

                // A null list from the API leaves the friend-link category empty; a thrown
                // exception is logged and keeps only the links added so far.
                if (friendLinkJObjs == null)
                {
                    return;
                }

                foreach (var item in friendLinkJObjs)
                {
                    m_JumpList.JumpItems.Add(new JumpTask
                    {
                        Title = item.Name,
                        CustomCategory = "友情链接",
                        IconResourcePath = m_IconsPath,
                        IconResourceIndex = 2,
                        ApplicationPath = item.Url
                    });
                }
            }
            catch (Exception ex)
            {
                LibHelper.LogFatal(ex, $"{nameof(JumpListManager)}::{nameof(InitFriendLink)}");
            }
        }

        /// <summary>
        /// 初始化最近下载
        /// </summary>
        private static void InitRecentDownload()
        {
            try
            {
                // On first run the file is created empty, so the reader below has a file to open.
                m_RecentDownloadPath = LibHelper.CombineEnvironmentPath(Environment.SpecialFolder.CommonDocuments, "recentdownload.txt");

                // 检查文件是否存在，若不存在则创建
                if (!File.Exists(m_RecentDownloadPath))
                {
                    File.WriteAllText(m_RecentDownloadPath, "", Encoding.UTF8);
                }

                using (var sr = new StreamReader(m_RecentDownloadPath, Encoding.UTF8))
                {
                    string? line = null;
                    JObject? jObject = null;
                    JToken? jToken = null;
                    string? applicationPath = null;
                    string? title = null;

                    // Each line should hold one JSON object with ApplicationPath and Title. Blank
                    // lines are skipped, as are objects lacking either key, paths rejected by
                    // LibHelper.IsDriveLetterPath, and paths the user removed (compared ignoring
                    // case). A line JObject.Parse cannot read throws; the catch below logs it, and
                    // the loop ends with the entries added so far.
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        jObject = JObject.Parse(line);

                        if (jObject == null)
                        {
                            continue;
                        }

                        if (!jObject.TryGetValue("ApplicationPath", out jToken))
                        {
                            continue;
                        }
                        
                        applicationPath = jToken.Value<string>();

                        if (!LibHelper.IsDriveLetterPath(applicationPath))
                        {
                            continue;
                        }

                        if (m_RmovedJumpTask.Cast<JumpTask>().Any(a => string.Equals( a.ApplicationPath,applicationPath,StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        if (!jObject.TryGetValue("Title", out jToken))
                        {
                            continue;
                        }
                        
                        title = jToken.Value<string>();

                        m_JumpList.JumpItems.Add(new JumpTask
                        {
                            Title = title,
                            CustomCategory = "最近完成的下载",
                            IconResourcePath = m_IconsPath,
                            IconResourceIndex = 1,
                            ApplicationPath = applicationPath
                        });
                    }
                }

                // 刷新那些被移除的，重建列表
                if (m_RmovedJumpTask.Count > 0)
                {
                    // The file is rewritten from the list just built, so removed entries don't
                    // return on the next start. SaveRecentDownload only queues its work, so this
                    // list is cleared before the write runs; the write reads the jump list, not
                    // this list.
                    SaveRecentDownload();
                    m_RmovedJumpTask.Clear();
                }
            }
            catch (Exception ex)
            {
                LibHelper.LogFatal(ex, $"{nameof(JumpListManager)}::{nameof(InitRecentDownload)}");
            }
        }

        /// <summary>
        /// 保存最近下载
        /// </summary>
        private static void SaveRecentDownload()
        {
            UIHelper.BeginInvokeOnUI(async () =>
            {
                try
                {
                    // FileMode.Create truncates the file, so it ends up holding at most ten
                    // recent-download tasks, in the jump list's current order.
                    using (var fs = new FileStream(m_RecentDownloadPath, FileMode.Create, FileAccess.Write, FileShare.None, 2048))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        foreach (var item in m_JumpList.JumpItems.Cast<JumpTask>().Where(a => a.CustomCategory == "最近完成的下载").Take(10))
                        {
                            var jObject = new JObject();
                            jObject.Add("Title", item.Title);
                            jObject.Add("ApplicationPath", item.ApplicationPath);
                            await (sw.WriteLineAsync(jObject.ToString(Newtonsoft.Json.Formatting.None)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LibHelper.LogFatal(ex, $"{nameof(JumpListManager)}::{nameof(SaveRecentDownload)}");
                }
            });
        }

        /// <summary>
        /// 添加最近下载
        /// </summary>
        internal static void AddRecentDownload(DownloadHistory history)
        {
            if (history == null)
            {
                return;
            }

            UIHelper.BeginInvokeOnUI(async () =>
            {
                // Lazy query, so Any, Count and Last below each re-read the current items.
                var lastDownloadTasks = m_JumpList.JumpItems.Cast<JumpTask>().Where(f => f.CustomCategory == "最近完成的下载");

                // A download whose folder is already listed, ignoring case, is not added twice;
                // the stored path is lowercased.
                if (lastDownloadTasks.Any(a =>string.Equals( a.ApplicationPath,history.SaveDirectory,StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                var jumpTask = new JumpTask()
                {
                    Title = Path.GetFileName(history.SaveDirectory),
                    CustomCategory = "最近完成的下载",
                    IconResourcePath = m_IconsPath,
                    IconResourceIndex = 1,
                    ApplicationPath = history.SaveDirectory.ToLower(),
                };

                // 最近完成的数量
                if (lastDownloadTasks.Count() >= 10)
                {
                    var second = lastDownloadTasks.Last();
                    m_JumpList.JumpItems.Remove(second);
                    m_JumpList.JumpItems.Insert(0, jumpTask);

                    m_JumpList.Apply();

                    SaveRecentDownload();

                    return;
                }
                else
                {
                    try
                    {
                        // Append mode adds a single line without rewriting the earlier entries.
                        using (var sw = new StreamWriter(m_RecentDownloadPath, true, Encoding.UTF8, 2048))
                        {
                            var jObject = new JObject();
                            jObject.Add("Title", jumpTask.Title);
                            jObject.Add("ApplicationPath", jumpTask.ApplicationPath);

                            await(sw.WriteLineAsync(jObject.ToString(Newtonsoft.Json.Formatting.None)));

                            m_JumpList.JumpItems.Insert(0, jumpTask);
                            m_JumpList.Apply();
                        }
                    }
                    catch (Exception ex)
                    {
                        LibHelper.LogFatal(ex, $"{nameof(JumpListManager)}::{nameof(AddRecentDownload)}");
                    }
                }

            });
        }
    }
}
