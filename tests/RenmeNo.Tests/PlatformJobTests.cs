using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NortaRix.Lib.WPF.Messaging;
using NortaRix.Lib.WPF.Models;
using RenmeNo.Helpers;
using RenmeNo.Interfaces;
using RenmeNo.Models;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using RenmeNo.ViewModels;
using Xunit;
using static RenmeNo.Models.Enums;

namespace RenmeNo.Tests
{
    /// <summary>
    /// The jobs that talk to the platform (API stand-in): update check, login, live rooms and videos, log out.
    /// They share the signed-in user (VMLocator.VMUserInfo) and the room tree (VMDataProvider), so they run one at a time.
    /// </summary>
    [Collection("Platform session")]
    public class PlatformJobTests
    {
        private static IDownloadAPICaller Api => APICallerFactory.DownloadAPICaller;

        // ---------- update check ----------

        [Fact]
        public async Task CheckUpdate_FindsTheNewerVersionOnTheServer()
        {
            var context = LVMLocator.AppVersionContext;

            // null means success. On failure CheckUpdate returns the message instead, as below.
            Assert.Null(await context.CheckUpdate());

            Assert.False(context.IsHasError);
            // Code 1: the server has a newer version, but the update is not compulsory.
            Assert.Equal(1, context.Code);
            Assert.Equal("1.1.0.0", context.NewestVersion);
            Assert.Equal(TestEnvironment.ApiUrl + "/download", context.RenewAddress);
        }

        /// <summary>
        /// The version sent and compared is the app assembly's own, so these run against a second stand-in with other version data.
        /// </summary>
        [Theory]
        [InlineData("", "0.9.0.0", 0)]        // the server's newest is the app's own version: no update
        [InlineData("1.1.0.0", "1.1.0.0", 2)] // the app is below the server's minimum: compulsory update
        public async Task CheckUpdate_TakesTheServersAnswerForTheAppsVersion(string newest, string minimum, int code)
        {
            // An empty value stands for the app's own assembly version, read at run time.
            newest = newest == "" ? typeof(AppVersionContext).Assembly.GetName().Version.ToString() : newest;
            var context = WithVersionApi(StartStandIn(newest, minimum) + "/version");

            Assert.Null(await context.CheckUpdate());

            Assert.False(context.IsHasError);
            Assert.Equal(code, context.Code);
            Assert.Equal(newest, context.NewestVersion);
        }

        [Fact]
        public async Task CheckUpdate_ReportsFailureWhenTheServerAnswersWithAnError()
        {
            var context = WithVersionApi(TestEnvironment.ApiUrl + "/no-such-version-api");

            Assert.Equal("获取更新信息失败", await context.CheckUpdate());

            Assert.True(context.IsHasError);
        }

        // ---------- login ----------

        [Fact]
        public async Task Login_FillsTheUserFromTheSignInAnswer_AndTheSavedCodeLogsInAgain()
        {
            var user = VMLocator.VMUserInfo;
            var answer = await Session.SignIn("demo", "demo123");

            // The sign-in answer is passed to AutoLogin unchanged.
            user.AutoLogin(answer, true);

            Assert.Equal("10001", user.UID);
            Assert.Equal("演示用户", user.NickName);
            Assert.Equal(JObject.Parse(answer).Value<string>("sign"), user.Sign);
            Assert.EndsWith(";component/Images/default-userface.png", user.UserFace); // no head image: the default one

            var firstSign = user.Sign;
            // Waits for the code that AutoLogin saves in the background. Without it, the
            // code-based login would have nothing to send.
            var again = await Api.AutoLogin(await Session.SavedCode("10001"), VMConfig.MacId);
            user.AutoLogin(again, true);

            Assert.Equal("10001", user.UID);
            // Logging in by code gives a new sign.
            Assert.NotEqual(firstSign, user.Sign);
            Assert.NotEmpty((await Api.GetMyManageLiveList())[LiveRoomGroupType.MyCreateLiveRoom]); // the new sign is accepted
        }

        [Theory]
        [InlineData("")]              // no saved code: no request
        [InlineData("not-the-code")]  // the server refuses the code (not 1004): no exception, nothing to log in with
        public async Task AutoLoginByCode_GivesNothingWithoutTheRightSavedCode(string code)
        {
            // Makes sure VMConfig.MacId is set and a user is signed in before the code is tried.
            await Session.LogIn();

            // Both cases give an empty answer instead of an exception.
            Assert.Equal("", await Api.AutoLogin(code, VMConfig.MacId));
        }

        // ---------- live rooms and videos ----------

        [Fact]
        public async Task RoomTree_SortsMyRoomsIntoCreatedManagedAndChannels()
        {
            // The tree is loaded once per run, so this may reuse the result of an earlier test.
            var firstPage = await Session.LoadRoomTree();

            var groups = VMDataProvider.LiveRoomTreeViewItemsSource;
            Assert.Equal(new[] { "G0", "G1", "G2" }, groups.Select(g => g.Id));
            Assert.Equal(new[] { "我创建的直播间", "我管理的直播间", "我管理的频道" }, groups.Select(g => g.Name));
            Assert.Equal(new[] { "1001", "1002" }, groups[0].Children.Select(r => r.Id));
            Assert.Equal(new[] { "2001" }, groups[1].Children.Select(r => r.Id));
            Assert.Equal(new[] { "201" }, groups[2].Children.Select(r => r.Id));
            // Every room has exactly two pages, topics first and little videos second.
            Assert.All(groups.SelectMany(g => g.Children).Cast<GroupLiveRoomInfo>(), room =>
                Assert.Equal(new[] { LiveRoomVideoPageType.Gambit, LiveRoomVideoPageType.LittleVideo }, room.Children.Select(p => p.PageType)));
            // 4 rooms × 2 pages = 8 entries.
            Assert.Equal(8, VMDataProvider.LiveRoomList.Count);
            // the first room's topics page is opened
            Assert.Equal(Common.GetLiveRoomPageUri(LiveRoomVideoPageType.Gambit, "G0", "1001"), firstPage);
        }

        [Fact]
        public async Task RoomTree_DropsTheRoomsThatAreNoLongerTheUsers()
        {
            // The tree is loaded as the demo user first, so there are rooms to drop.
            await Session.LoadRoomTree();
            try
            {
                VMLocator.VMUserInfo.AutoLogin(await Session.SignIn("partner", "partner123"), true);
                await VMDataProvider.RefreshLiveRoomTreeView();

                var groups = VMDataProvider.LiveRoomTreeViewItemsSource;
                Assert.Equal(new[] { "2001" }, groups[0].Children.Select(r => r.Id));
                Assert.Equal(new[] { "1001" }, groups[1].Children.Select(r => r.Id));
                Assert.Equal(new[] { "102" }, groups[2].Children.Select(r => r.Id));
                // The flat list holds exactly the pages of the new tree, so pages of dropped rooms
                // go too.
                Assert.Equal(groups.SelectMany(g => g.Children).Cast<GroupLiveRoomInfo>().SelectMany(r => r.Children), VMDataProvider.LiveRoomList);
            }
            finally
            {
                // Back to the demo user's tree. The cached result of LoadRoomTree stays valid for
                // later tests only because of this.
                await Session.LogIn();
                await VMDataProvider.RefreshLiveRoomTreeView();
            }
        }

        // Group and order go as int: xunit drops a theory whose data holds an enum of the app assembly.
        [Theory]
        [InlineData("1001", "102", (int)LiveRoomGroupType.MyCreateLiveRoom, (int)OrderByType.Desc, "sort", "", 2, 3, "11", 4)]
        [InlineData("1001", "0", (int)LiveRoomGroupType.MyCreateLiveRoom, (int)OrderByType.None, "", "技术分享", 1, 10, "4,5,10", 3)]
        [InlineData("201", "0", (int)LiveRoomGroupType.MyManageChannel, (int)OrderByType.None, "", "", 1, 10, "13,14,15", 3)]
        public async Task TopicList_PagesSearchesAndCounts(string zbid, string cid, int group, int orderBy,
            string field, string key, int page, int size, string ids, int total)
        {
            await Session.LogIn();
            // Row 1: page 2 at 3 a page out of 4 topics holds only the fourth topic.
            var pager = new PagerInfo { PageIndex = page, PageSize = size };

            var list = (await Api.GetDownloaderTopicList(zbid, cid, (LiveRoomGroupType)group, (OrderByType)orderBy, field, key, pager)).ToList();

            Assert.Equal(ids, string.Join(",", list.Select(v => v.Id)));
            Assert.All(list, v => Assert.IsType<GambitVideoInfo>(v));
            // The call sets the total on the pager it is given.
            Assert.Equal(total, pager.TotalRecordCount);
        }

        [Theory]
        [InlineData("1001", (int)LiveRoomGroupType.MyCreateLiveRoom, (int)OrderByType.Asc, "sort", "", 1, 2, "105,104", 5)]
        [InlineData("1001", (int)LiveRoomGroupType.MyCreateLiveRoom, (int)OrderByType.None, "", "花絮", 1, 10, "101,102", 2)]
        [InlineData("201", (int)LiveRoomGroupType.MyManageChannel, (int)OrderByType.None, "", "", 1, 10, "106,107", 2)]
        public async Task LittleVideoList_PagesSearchesAndCounts(string zbid, int group, int orderBy,
            string field, string key, int page, int size, string ids, int total)
        {
            await Session.LogIn();
            // Row 1: the first page at 2 a page, ascending by sort, out of 5 little videos.
            var pager = new PagerInfo { PageIndex = page, PageSize = size };

            var list = (await Api.GetDownloaderVodList(zbid, (LiveRoomGroupType)group, (OrderByType)orderBy, field, key, pager)).ToList();

            Assert.Equal(ids, string.Join(",", list.Select(v => v.Id)));
            Assert.All(list, v => Assert.IsType<LittleVideoInfo>(v));
            Assert.Equal(total, pager.TotalRecordCount);
        }

        /// <summary>
        /// A failed answer becomes an ApiException; code 1004 (sign unknown or ended) is fatal even where other failures are not thrown.
        /// </summary>
        [Theory]
        [InlineData("rooms", "1004", true)]
        [InlineData("topics", "1004", true)]
        [InlineData("renew sign", "1004", true)]
        [InlineData("archive check", "403", false)]
        public async Task FailedAnswer_BecomesApiException_FatalForTheSign(string call, string code, bool fatal)
        {
            await Session.LogIn();
            // The server does not know this sign, so every call below is refused.
            VMLocator.VMUserInfo.Sign = "unknown-sign";
            var pager = new PagerInfo();
            Func<Task> run = call switch
            {
                "rooms" => () => Api.GetMyManageLiveList(),
                "topics" => () => Api.GetDownloaderTopicList("1001", "0", LiveRoomGroupType.MyCreateLiveRoom, OrderByType.None, "", "", pager),
                "renew sign" => () => Api.GetDownloaderToken("unknown-sign"),
                _ => () => Api.GetArchiveInterface(TestEnvironment.ApiUrl + "/vod/t5_orig.m3u8"), // topic 5 is archived
            };

            var ex = await Assert.ThrowsAsync<ApiException>(run);

            Assert.Equal(code, ex.Code);
            // Only 1004 is fatal. The 403 of the archive check is still thrown, but it is not
            // fatal.
            Assert.Equal(fatal, ex.IsFatal);
        }

        [Fact]
        public async Task LiveRoomPageUri_AndHistoryItem_AgreeForEveryRoomOfTheTree()
        {
            await Session.LoadRoomTree();

            foreach (var room in VMDataProvider.LiveRoomList)
            {
                // A page's parent is its room, and the room's parent is its group.
                var uri = Common.GetLiveRoomPageUri(room.PageType, room.Parent.Parent.Id, room.Id, " 发布 会 ", OrderByType.Desc, "sort");
                var item = Common.CreateHistoryItem(uri, out var found);

                // CreateHistoryItem must find the same page object that the tree holds.
                Assert.Same(room, found);
                Assert.Same(uri, item.Uri);
                Assert.Equal(room.PageType, item.PageType);
                // Topic or little-video label, room name, then the search key with its outer
                // spaces trimmed and its inner space kept.
                Assert.Equal($"{(room.PageType == LiveRoomVideoPageType.Gambit ? "话题" : "小视频")}-{room.Parent.Name}（\"发布 会\"）", item.Text);
            }
            // An id that is not in the tree gives no item and no page.
            Assert.Null(Common.CreateHistoryItem(Common.GetLiveRoomPageUri(LiveRoomVideoPageType.Gambit, "G0", "9999"), out var missing));
            Assert.Null(missing);
        }

        [Fact]
        public async Task LiveRoomPageHistory_GoesBackAndForward()
        {
            await Session.LoadRoomTree();
            var manager = VMDataProvider.LiveRoomPageHistoryManager;
            // The manager is shared, so it is cleared to drop pages opened by earlier tests.
            manager.Clear();
            var pages = new[]
            {
                Common.GetLiveRoomPageUri(LiveRoomVideoPageType.Gambit, "G0", "1001"),
                Common.GetLiveRoomPageUri(LiveRoomVideoPageType.LittleVideo, "G0", "1001"),
                Common.GetLiveRoomPageUri(LiveRoomVideoPageType.Gambit, "G1", "2001"),
                Common.GetLiveRoomPageUri(LiveRoomVideoPageType.Gambit, "G2", "201"),
            };
            void Open(Uri uri) => manager.Add(Common.CreateHistoryItem(uri, out _)); // as the live room page does on a page change
            var shown = new List<Uri>();
            var recipient = new object();
            // Collects every page that the manager sends as the one to show.
            Messenger.Default.Register<Uri>(recipient, MessengerTokens.LiveRoomPageChanged, shown.Add);
            try
            {
                Open(pages[0]);
                Open(pages[1]);
                Open(pages[2]);
                Open(pages[2]); // the same page again is not a new step

                manager.UndoCommand.Execute(null);
                manager.UndoCommand.Execute(null);
                Assert.Equal(pages[0], manager.CurrentPage.Uri);
                Assert.Equal(2, manager.RedoCollection.Count);

                manager.RedoCommand.Execute(null);
                Assert.Equal(pages[1], manager.CurrentPage.Uri);

                Open(pages[3]); // a new page drops the way forward
                Assert.Empty(manager.RedoCollection);
                manager.UndoCommand.Execute(null);

                // Only undo and redo send a page (p1, p0, p1, then p1 again from p3). Add sends
                // nothing.
                Assert.Equal(new[] { pages[1], pages[0], pages[1], pages[1] }, shown);
                // After the last undo the current page is p1, with only p0 behind it.
                Assert.Equal(new[] { pages[0] }, manager.UndoCollection.Select(p => p.Uri));
            }
            finally
            {
                // Unregistered so that later page changes do not reach this list.
                Messenger.Default.Unregister(recipient);
            }
        }

        // ---------- log out ----------

        /// <summary>
        /// VMUserInfo.Logout needs DispatcherTimer (WPF) before it does anything; its server part is DownloaderCheckOut.
        /// </summary>
        [Fact]
        public async Task CheckOut_EndsTheSign_SoItIsRefusedAfterwards()
        {
            await Session.LogIn();

            Assert.True(await Api.DownloaderCheckOut(VMLocator.VMUserInfo.Sign));

            // A sign that has been checked out is refused with the fatal code.
            var ex = await Assert.ThrowsAsync<ApiException>(() => Api.GetMyManageLiveList());
            Assert.Equal("1004", ex.Code);
        }

        // ---------- helpers ----------

        /// <summary>
        /// An update context asking another address (the address is read from App.config when the context is made).
        /// </summary>
        private static AppVersionContext WithVersionApi(string url)
        {
            var context = new AppVersionContext();
            // Writes the private field by name. A renamed field makes GetField return null and
            // this line throw.
            typeof(AppVersionContext).GetField("_apiUrl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(context, url);
            return context;
        }

        private static class Session
        {
            /// <summary>
            /// The Task is cached, so the tree is loaded once. A faulted load would also stay
            /// cached, and every later await would rethrow its error.
            /// </summary>
            private static readonly Lazy<Task<Uri>> s_RoomTree = new Lazy<Task<Uri>>(RefreshRoomTree);

            /// <summary>
            /// The login page's form post, as the browser does it: returns the answer handed to VMUserInfo.AutoLogin.
            /// </summary>
            internal static async Task<string> SignIn(string name, string password)
            {
                // the login window opens after VMConfig has found the machine id
                Assert.True(SpinWait.SpinUntil(() => VMConfig.MacId != "", 5000));
                using var http = new HttpClient();
                using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = name, ["password"] = password });
                using var rsp = await http.PostAsync(VMConfig.LoginPage, form);
                // Any status other than success throws here. The body is returned as is.
                rsp.EnsureSuccessStatusCode();
                return await rsp.Content.ReadAsStringAsync();
            }

            internal static async Task LogIn() => VMLocator.VMUserInfo.AutoLogin(await SignIn("demo", "demo123"), true);

            /// <summary>
            /// The code AutoLogin saves in the background (AutoLoginHelper.SetToken), once it is there.
            /// </summary>
            internal static async Task<string> SavedCode(string uid)
            {
                // Polls for up to 100 × 50 ms = 5 s, then gives "" if nothing was saved.
                for (int i = 0; i < 100; i++)
                {
                    var code = await AutoLoginHelper.GetToken(uid, VMConfig.MacId);
                    if (code != "")
                    {
                        return code;
                    }
                    await Task.Delay(50);
                }
                return "";
            }

            /// <summary>
            /// Logs in and loads the room tree once (VMDataProvider keeps it); returns the page the program opens first.
            /// </summary>
            internal static async Task<Uri> LoadRoomTree()
            {
                // Signs in on every call, even though the tree itself is loaded only once.
                await LogIn();
                return await s_RoomTree.Value;
            }

            private static async Task<Uri> RefreshRoomTree()
            {
                Uri first = null;
                var recipient = new object();
                // Keeps the last page sent during the refresh.
                Messenger.Default.Register<Uri>(recipient, MessengerTokens.LiveRoomPageChanged, uri => first = uri);
                try
                {
                    await VMDataProvider.RefreshLiveRoomTreeView();
                }
                finally
                {
                    // Unregistered in finally, so the handler never outlives the refresh, even if
                    // it fails.
                    Messenger.Default.Unregister(recipient);
                }
                return first;
            }
        }

        /// <summary>
        /// Starts a second API stand-in from a copy whose data names the given newest and minimum app versions; returns its address.
        /// </summary>
        private static string StartStandIn(string newestVersion, string minVersion)
        {
            var dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "standin-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var file in Directory.GetFiles(TestEnvironment.ApiDirectory))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "data.json")));
            // data.json must hold an appVersion object. Otherwise the indexer gives null and this
            // line throws.
            data["appVersion"]["version"] = newestVersion;
            data["appVersion"]["minVersion"] = minVersion;
            File.WriteAllText(Path.Combine(dir, "data.json"), data.ToJsonString());
            return TestEnvironment.StartApi(dir);
        }
    }
}
