/*
 * Tests the download-job side of the program: turning selected videos or typed links into download
 * tasks, cleaning typed task names, keeping queued tasks and completed-download history in the
 * database through DownloadDAL, saving app and close-choice settings, and handing temp folders to
 * the cleaner. Each database test first calls UseNewDatabase so it starts on its own empty
 * database. Tests that write files get a fresh folder under TestEnvironment.Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Models;
using RenmeNo.DALs;
using RenmeNo.Helpers;
using RenmeNo.Models;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using RenmeNo.ViewModels;
using Xunit;
using static RenmeNo.Models.Enums;

namespace RenmeNo.Tests
{
    /// <summary>
    /// These tests share DbBase's current database folder, VMConfig's settings, the settings file and the
    /// temp-folder cleaner threads, so they run one at a time, after the tests that run in parallel.
    /// </summary>
    [CollectionDefinition(nameof(DownloadJobTests), DisableParallelization = true)]
    public class DownloadJobsCollection
    {
    }

    [Collection(nameof(DownloadJobTests))]
    public class DownloadJobTests
    {
        /// <summary>
        /// A new Guid in the name gives a new database each call, so rows from earlier tests are
        /// never seen. Wait blocks until the files are ready before the DAL is used.
        /// </summary>
        private static void UseNewDatabase() => DbBase.InitDbFiles("download-jobs-" + Guid.NewGuid().ToString("N")).Wait();

        private static string NewFolder()
        {
            // A Guid-named folder, so no two tests share task paths or files.
            var folder = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Reads a fresh SettingContext from the settings file, so asserts check what Save wrote
        /// rather than the shared instance in memory.
        /// </summary>
        private static SettingContext LoadSettings()
        {
            var loaded = new SettingContext();
            loaded.Load();
            return loaded;
        }

        /// <summary>
        /// In the first row only shutdown is chosen, and it loads as given. In the second row both
        /// are chosen, and the loaded settings keep hide only. Save also turns IsRemember on.
        /// </summary>
        [Theory]
        [InlineData(false, true, false, true)]
        [InlineData(true, true, true, false)] // both equal: hide to the tray
        public void CloseChoiceIsRememberedUntilCleared(bool hide, bool shutdown, bool loadedHide, bool loadedShutdown)
        {
            var setting = LVMLocator.SettingContext;
            setting.IsHideToSysTray = hide;
            setting.IsShutdown = shutdown;
            setting.Save();
            var loaded = LoadSettings();
            Assert.Equal((true, loadedHide, loadedShutdown), (loaded.IsRemember, loaded.IsHideToSysTray, loaded.IsShutdown));

            // Clear must reset both the shared instance and the saved file, which is why the
            // second assert reloads.
            setting.Clear();
            Assert.False(setting.IsRemember);
            Assert.False(LoadSettings().IsRemember);
        }

        [Fact]
        public void SelectedTopicVideosBecomeOriginalAndCutTasks()
        {
            var folder = NewFolder();
            // The first video has both links and type All, so it gives two tasks. The second has
            // All but no cut link, so it gives only the original. The third has no link type set,
            // so it gives none.
            var videos = new VideoInfo[]
            {
                new GambitVideoInfo { Name = "话题一", OriginalDownloadUrl = "http://v/1.m3u8?token=a", CutDownloadUrl = "http://v/1c.m3u8?token=b", DownloadLinkType = DownloadLinkType.All },
                new GambitVideoInfo { Name = "话题二", OriginalDownloadUrl = "http://v/2.m3u8", DownloadLinkType = DownloadLinkType.All },
                new GambitVideoInfo { Name = "话题三", OriginalDownloadUrl = "http://v/3.m3u8", CutDownloadUrl = "http://v/3c.m3u8" },
            };

            // Arguments are single false, no chosen type, the folder, auto-to-mp4 true and
            // transcode-fps false, as the asserts on IsAutoToMp4 and later IsTrascodeFps show.
            var files = Common.GetNewDownloadFiles(false, null, folder, true, false, videos).ToList();

            // Query strings are dropped from the URLs (the "?token=a" part is gone), and names get
            // the original or cut suffix.
            Assert.Equal(new[]
            {
                ("话题一（原始回放）", "http://v/1.m3u8", VideoType.OriginalReplay),
                ("话题一（剪辑回放）", "http://v/1c.m3u8", VideoType.CutReplay),
                ("话题二（原始回放）", "http://v/2.m3u8", VideoType.OriginalReplay),
            }, files.Select(f => (f.Name, f.Url, f.VideoType)));
            // Every task's ts path is the folder plus the task name plus ".ts".
            Assert.All(files, f => Assert.Equal((Path.Combine(folder, f.Name + ".ts"), true), (f.TsFilePath, f.IsAutoToMp4)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SelectedLittleVideoBecomesLittleVideoTask(bool isSingle)
        {
            var folder = NewFolder();
            // Only the first video has a link type, so exactly one task comes back whether
            // isSingle is true or false. Little videos get no name suffix.
            var videos = new VideoInfo[]
            {
                new LittleVideoInfo { Name = "小视频一", OriginalDownloadUrl = "http://v/a.m3u8?x=1", DownloadLinkType = DownloadLinkType.OriginalReplay },
                new LittleVideoInfo { Name = "小视频二", OriginalDownloadUrl = "http://v/b.m3u8" },
            };

            var file = Assert.Single(Common.GetNewDownloadFiles(isSingle, null, folder, false, false, videos));

            Assert.Equal(("小视频一", "http://v/a.m3u8", VideoType.LittleVideo, Path.Combine(folder, "小视频一.ts")),
                (file.Name, file.Url, file.VideoType, file.TsFilePath));
        }

        [Fact]
        public void ChosenTypeOfOneVideoGoesToVideosFolderWhenFolderIsGone()
        {
            var video = new GambitVideoInfo { Name = "v", OriginalDownloadUrl = "http://v/1.m3u8", CutDownloadUrl = "http://v/1c.m3u8?t=1" };

            // With single true and CutReplay chosen, the cut task is made even though the video
            // has no link type. The folder "gone" does not exist, so the path falls back to the
            // user's Videos folder.
            var file = Assert.Single(Common.GetNewDownloadFiles(true, VideoType.CutReplay, Path.Combine(TestEnvironment.Root, "gone"), false, true, new[] { video }));

            var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            Assert.Equal(("v（剪辑回放）", "http://v/1c.m3u8", Path.Combine(videos, "v（剪辑回放）.ts"), true),
                (file.Name, file.Url, file.TsFilePath, file.IsTrascodeFps));
        }

        /// <summary>
        /// For example " 直播 回放/第1场 " is trimmed, its inner space becomes "_" and its "/" is
        /// removed, giving "直播_回放第1场".
        /// </summary>
        [Theory]
        [InlineData(" 直播 回放/第1场 ", "直播_回放第1场")]
        [InlineData("   ", "first")] // blank keeps the name
        [InlineData("/", "first")] // nothing left after cleaning keeps the name
        public void TypedTaskNameIsCleaned(string typed, string expected)
        {
            // The name is set to "first" first, so the blank and all-removed cases have an earlier
            // name to keep. Name follows EditingName.
            var link = new VideoLinkEditInfo { Url = "http://v/first.m3u8", EditingName = "first" };

            link.EditingName = typed;

            Assert.Equal((expected, expected), (link.EditingName, link.Name));
        }

        [Fact]
        public async Task QueuedTaskStateAndProgressComeBackNewestFirst()
        {
            UseNewDatabase();
            var folder = NewFolder();
            // as the new-task window makes them from typed links
            var first = Common.NewDownloadFile(new VideoLinkEditInfo { Url = "http://v/1.m3u8", EditingName = "一" }, folder, true, false);
            // Flags opposite to the first task's show that each row stores its own values.
            var second = Common.NewDownloadFile(new VideoLinkEditInfo { Url = "http://v/2.m3u8", EditingName = "二" }, folder, false, true);

            using (var dal = DALFactory.GetDAL<DownloadDAL>())
            {
                // DownloadTaskManager: AddDownloadFiles inserts, BeginDownloadTask sets Wait, PauseDownloadTask saves state and progress
                first.Id = await dal.InsertAndGetIdAsync(first);
                second.Id = await dal.InsertAndGetIdAsync(second);
                // Set outside any transaction, so it stands on its own.
                Assert.True(await dal.UpdateDownloadFileState(first.Id, Status.Wait));
                // State and progress of the second task are saved together and committed as one.
                using (var trans = dal.DbTransaction)
                {
                    Assert.True(await dal.UpdateDownloadFileState(second.Id, Status.Pause));
                    Assert.True(await dal.UpdateDownloadFileProgress(second.Id, 42));
                    trans.Commit();
                }
                // An id past the last row updates nothing, so the update reports false.
                Assert.False(await dal.UpdateDownloadFileProgress(second.Id + 1, 1));
            }

            // A new DAL reads back only what was committed.
            using (var dal = DALFactory.GetDAL<DownloadDAL>())
            {
                var files = (await dal.GetAllDownloadFile()).ToList();
                // Newest first: the second task comes before the first, and the first keeps
                // progress 0 because it was never updated.
                Assert.Equal(new[]
                {
                    (second.Id, "http://v/2.m3u8", "二", Status.Pause, 42, false, true, Path.Combine(folder, "二.ts")),
                    (first.Id, "http://v/1.m3u8", "一", Status.Wait, 0, true, false, Path.Combine(folder, "一.ts")),
                }, files.Select(f => (f.Id, f.Url, f.Name, f.State, f.Progress, f.IsAutoToMp4, f.IsTrascodeFps, f.TsFilePath)));
            }
        }

        /// <summary>
        /// Inserts the rows in the order given and returns their ids in that same order. Each URL
        /// is built from the name.
        /// </summary>
        private static async Task<List<int>> AddHistories(DownloadDAL dal, params string[] names)
        {
            var ids = new List<int>();
            foreach (var name in names)
            {
                ids.Add(await dal.InsertAndGetIdAsync(new DownloadHistory { Name = name, Url = "http://v/" + name + ".m3u8", CreateTime = DateTime.Now }));
            }
            return ids;
        }

        [Fact]
        public async Task CompletedDownloadsPageNewestFirstWithTotal()
        {
            UseNewDatabase();
            using var dal = DALFactory.GetDAL<DownloadDAL>();
            await AddHistories(dal, "a", "b", "c");
            // PageIndex starts at 1. With 3 rows and size 2, page 1 holds c and b, and PageCount
            // is 2 (3 divided by 2, rounded up).
            var pager = new PagerInfo { PageIndex = 1, PageSize = 2 };

            Assert.Equal(new[] { "c", "b" }, (await dal.PageDownloadHistory(pager)).Select(h => h.Name));
            Assert.Equal((3, 2), (pager.TotalRecordCount, pager.PageCount));
            pager.PageIndex = 2;
            Assert.Equal(new[] { "a" }, (await dal.PageDownloadHistory(pager)).Select(h => h.Name));
        }

        [Fact]
        public async Task CompletedDownloadDeletedOneThenAllResetsIds()
        {
            UseNewDatabase();
            using var dal = DALFactory.GetDAL<DownloadDAL>();
            var ids = await AddHistories(dal, "a", "b", "c");

            // VMDownloadHistoryDelete.Delete
            using (var trans = dal.DbTransaction)
            {
                // The middle row is deleted, and the count inside the open transaction already
                // shows 2.
                Assert.True(await dal.DeleteDownloadHistory(ids[1]));
                Assert.Equal(2, await dal.CountAsync<DownloadHistory>());
                trans.Commit();
            }
            // The row is already gone, so deleting it again reports false.
            Assert.False(await dal.DeleteDownloadHistory(ids[1]));

            // VMDownloadHistoryDelete.DeleteAll: page count from a 1-row page 0, then 50 a page
            var pager = new PagerInfo { PageIndex = 0, PageSize = 1 };
            // This call only fills PageCount. With 2 rows left and size 1 it is 2.
            await dal.PageDownloadHistory(pager);
            pager.PageSize = 50;
            var all = new List<DownloadHistory>();
            // The loop rereads PageCount on each pass, and each call sets it again. At size 50
            // page 1 sets it to 1, so both rows come from one page.
            for (int p = 1; p <= pager.PageCount; p++)
            {
                pager.PageIndex = p;
                all.AddRange(await dal.PageDownloadHistory(pager));
            }
            // Newest first: c, then a.
            Assert.Equal(new[] { ids[2], ids[0] }, all.Select(h => h.Id));
            using (var trans = dal.DbTransaction)
            {
                foreach (var history in all)
                {
                    await dal.DeleteDownloadHistory(history.Id);
                }
                Assert.Equal(0, await dal.CountAsync<DownloadHistory>());
                // Runs after every row is deleted. The insert at the end then gets id 1, which
                // shows the id sequence was reset.
                await dal.ClearDownloadHistory();
                trans.Commit();
            }

            Assert.Equal(new[] { 1 }, await AddHistories(dal, "d"));
        }

        [Fact]
        public async Task AppSettingsSavedComeBackFromDatabase()
        {
            UseNewDatabase();
            try
            {
                await VMConfig.InitFromDatabase();
                // The defaults on a fresh database.
                Assert.Equal((3, 5, true, true, true, false, false, ""),
                    (VMConfig.ParallelTaskCount, VMConfig.MaxRetryCount, VMConfig.IsAutoRetry, VMConfig.IsDeleteTempFile, VMConfig.IsAutoChangeToMp4,
                     VMConfig.IsTrascodeFps, VMConfig.IsForDefaultDownloadDirectory, VMConfig.DefaultDownloadDirectory));

                var folder = NewFolder();
                VMConfig.ParallelTaskCount = 5;
                VMConfig.MaxRetryCount = 2;
                VMConfig.IsAutoRetry = false;
                VMConfig.IsDeleteTempFile = false;
                VMConfig.IsAutoChangeToMp4 = false;
                VMConfig.IsTrascodeFps = true;
                VMConfig.IsForDefaultDownloadDirectory = true;
                VMConfig.DefaultDownloadDirectory = folder;
                await VMConfig.Save();
                // Changed after Save, so the reload proves the values come from the database.
                VMConfig.ParallelTaskCount = 1; // not saved
                await VMConfig.InitFromDatabase();

                Assert.Equal((5, 2, false, false, false, true, true, folder),
                    (VMConfig.ParallelTaskCount, VMConfig.MaxRetryCount, VMConfig.IsAutoRetry, VMConfig.IsDeleteTempFile, VMConfig.IsAutoChangeToMp4,
                     VMConfig.IsTrascodeFps, VMConfig.IsForDefaultDownloadDirectory, VMConfig.DefaultDownloadDirectory));

                // a saved download folder that is gone since is dropped
                Directory.Delete(folder);
                // The saved folder no longer exists, so loading clears it and turns the
                // default-folder choice off.
                await VMConfig.InitFromDatabase();
                Assert.Equal(("", false), (VMConfig.DefaultDownloadDirectory, VMConfig.IsForDefaultDownloadDirectory));
            }
            finally
            {
                // VMConfig is shared, so later tests get a fresh database and its defaults back.
                UseNewDatabase();
                await VMConfig.InitFromDatabase();
            }
        }

        [Fact]
        public async Task FolderHandedToCleanerIsRemoved()
        {
            UseNewDatabase();
            var folder = NewFolder();
            // The folder is not empty, so the cleaner must remove its contents as well.
            File.WriteAllText(Path.Combine(folder, "temp.ts"), "ts");

            // A folder that does not exist is refused.
            Assert.False(UnholdTempDirectoryManager.Enqueue(folder + "-gone"));
            Assert.True(UnholdTempDirectoryManager.Enqueue(folder));
            // Started after the folder is queued.
            UnholdTempDirectoryManager.Start();

            // Polls for up to 200 × 100 ms = 20 s before the final check.
            for (int i = 0; i < 200 && Directory.Exists(folder); i++)
            {
                await Task.Delay(100);
            }
            Assert.False(Directory.Exists(folder));
        }
    }
}
