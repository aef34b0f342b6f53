/*
 * Keeps one shared, static model of the live rooms the user manages. The model has two views: a
 * two-level tree of group nodes, then room nodes, where each room holds one leaf per video page
 * type, and a flat list of those leaves. RefreshLiveRoomTreeView downloads the list, builds the
 * group nodes on the first load, merges rooms into them through UpdateGroupLiveRoomInfo and drops
 * rooms the server no longer returns. It then sends messages that show or hide the create-room tip
 * and, once, select the first page. StartTimer repeats the refresh every minute through
 * M_Timer_Tick, and FindLiveRoom looks up a leaf by group id, room id and page type.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Messaging;
using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace RenmeNo.ViewModels
{
    public static class VMDataProvider
    {
        /// <summary>
        /// 定时刷新的Timer
        /// </summary>
        static DispatcherTimer? m_Timer;

        /// <summary>
        /// 标识任务是否正在执行
        /// </summary>
        static bool m_IsTimerRunning = false;

        /// <summary>
        /// 标识是否已经选中了第一个直播间
        /// </summary>
        static bool m_IsFirstSelectedLiveRoom = false;

        /// <summary>
        /// 直播间页面历史记录管理器
        /// </summary>
        public static PageHistoryManager<PageHistoryItem> LiveRoomPageHistoryManager { get; } = new PageHistoryManager<PageHistoryItem>();

        /// <summary>
        /// 直播间树形列表源
        /// </summary>
        public static ObservableCollection<LiveRoomGroupInfo> LiveRoomTreeViewItemsSource { get; } = new ObservableCollection<LiveRoomGroupInfo>();

        /// <summary>
        /// 直播间List<LiveRoomInfo>列表源
        /// </summary>
        public static List<LiveRoomInfo> LiveRoomList { get; } = new List<LiveRoomInfo>();

        /// <summary>
        /// 刷新直播间列表
        /// </summary>
        internal static async Task RefreshLiveRoomTreeView()
        {
            //直播列表
            IDictionary<LiveRoomGroupType, IEnumerable<LiveRoomInfo>> dict;
            try
            {
                // If the download throws, the exception is handled without a prompt (the false
                // argument) and the method returns, so the tree, the flat list and the
                // first-selection flag keep their previous state.
                dict = await APICallerFactory.DownloadAPICaller.GetMyManageLiveList();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, nameof(VMDataProvider) + "::" + nameof(RefreshLiveRoomTreeView), false);
                return;
            }

            //创建一级和二级目录
            if (LiveRoomTreeViewItemsSource.Count < 1 && dict is not null)
            {
                LiveRoomGroupInfo groupData;
                // Group nodes are built only when the tree source is still empty, so later
                // refreshes reuse them. A group type that first shows up in a later result has no
                // node, and the loop below skips its rooms. For example, a key whose integer value
                // is 2 gets the Id "G2".
                foreach (var kv in dict)
                {
                    groupData = new LiveRoomGroupInfo
                    {
                        Id = "G" + (int)kv.Key,
                        Name = LibHelper.GetEnumDes(kv.Key),
                        IsExpanded = true
                    };
                    // The icon path comes from the enum description, so an svg file with exactly
                    // that name must exist among the assembly's resources.
                    groupData.Icon = LibHelper.MakePackUri("Svgs/" + groupData.Name + ".svg", Common.AssemblyName);
                    LiveRoomTreeViewItemsSource.Add(groupData);
                }
            }

            // This branch runs when the result is null or every group's value is null or empty.
            // Room nodes and leaves are cleared, but the group nodes stay. The tip is shown, and
            // the flag is reset so the next non-empty load selects a first page again.
            if (dict is null || dict.Count < 0 || !dict.Values.Any(a => a is not null && a.Count() > 0))
            {
                foreach (var groupData in LiveRoomTreeViewItemsSource)
                {
                    groupData.Children.Clear();
                }
                LiveRoomList.Clear();

                Messenger.Default.Send(true, MessengerTokens.ShowCreateLiveRoomTipChanged);
                m_IsFirstSelectedLiveRoom = false;
                return;
            }
            //各类型视频页面集合
            Array videoPageTypeArr = Enum.GetValues(typeof(LiveRoomVideoPageType));
            foreach (var kv in dict)
            {
                //一级节点
                string gKey = "G" + (int)kv.Key;
                // Groups are matched by the same "G" plus integer id that was assigned when the
                // nodes were created.
                LiveRoomGroupInfo? group1 = LiveRoomTreeViewItemsSource.FirstOrDefault(f => f.Id == gKey);
                if (group1 is null)
                {
                    continue;
                }
                foreach (var item in kv.Value)
                {
                    // An existing room node is found by room Id. If there is no match, or the node
                    // is not a GroupLiveRoomInfo, group2 is null and a new room node is created.
                    var group2 = group1.Children.FirstOrDefault(f => f.Id == item.Id) as GroupLiveRoomInfo;
                    UpdateGroupLiveRoomInfo(group1, group2, item, videoPageTypeArr);
                }
                //删除服务器上已不存在的直播间
                foreach (var group2 in group1.Children.Where(w => !kv.Value.Any(a => a.Id == w.Id)).ToList())
                {
                    // The ToList above takes a snapshot, so removing items from Children does not
                    // change the collection while it is being enumerated.
                    group1.Children.Remove(group2);
                    // Leaves are matched to the removed room by reference through Parent, so all
                    // of that room's page leaves leave the flat list too.
                    LiveRoomList.RemoveAll(r => r.Parent == group2);
                }
            }

            if (!m_IsFirstSelectedLiveRoom)
            {
                // LiveRoomList is filled in creation order, so this is the first page type of the
                // first room that was added.
                var firstLiveRoom = LiveRoomList.FirstOrDefault();
                if (firstLiveRoom is not null)
                {
                    m_IsFirstSelectedLiveRoom = true;
                    // The group id is reached through the chain leaf, then room, then group. This
                    // works because every leaf is created with a room parent and every room with a
                    // group parent.
                    Messenger.Default.Send(Common.GetLiveRoomPageUri(firstLiveRoom.PageType, firstLiveRoom.Parent!.Parent!.Id, firstLiveRoom.Id, "", OrderByType.None), MessengerTokens.LiveRoomPageChanged);
                }
            }
            // Reached only after a non-empty result, so the create-room tip is hidden.
            Messenger.Default.Send(false, MessengerTokens.ShowCreateLiveRoomTipChanged);
        }

        /// <summary>
        /// 开始定时刷新直播间列表
        /// </summary>
        internal static void StartTimer()
        {
            // The ??= means repeated calls create only one timer. It ticks once a minute on the
            // dispatcher of the calling thread, so it should be called from the UI thread.
            m_Timer ??= new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Normal, M_Timer_Tick, Dispatcher.CurrentDispatcher);
        }

        /// <summary>
        /// 定时获取并刷新直播间列表的任务
        /// </summary>
        static async void M_Timer_Tick(object? sender, EventArgs e)
        {
            // A tick is skipped while the app shuts down, while the network is marked offline, or
            // while an earlier refresh is still awaiting. The refresh awaits a download, so ticks
            // could otherwise overlap.
            if (Common.IsShuttingDown || m_IsTimerRunning || VMLocator.VMUserInfo.IsNetworkOutline)
            {
                return;
            }
            try
            {
                m_IsTimerRunning = true;
                await RefreshLiveRoomTreeView();
            }
            catch
            {
            }
            finally
            {
                // The flag is cleared in finally, so a failed refresh does not block later ticks.
                m_IsTimerRunning = false;
            }
        }

        /// <summary>
        /// A room seen for the first time gets one leaf for each LiveRoomVideoPageType value. Every
        /// leaf carries the room's Id and is added both to the room node and to LiveRoomList. A
        /// room that already exists only gets its name and logo refreshed, and its leaves keep
        /// their page-type names.
        /// </summary>
        static void UpdateGroupLiveRoomInfo(LiveRoomGroupInfo group1, GroupLiveRoomInfo? group2, LiveRoomInfo item, Array videoPageTypeArr)
        {
            if (group2 is null)
            {
                //创建
                group2 = new GroupLiveRoomInfo
                {
                    Id = item.Id,
                    Name = item.Name,
                    Logo = item.Logo,
                    Parent = group1,
                    IsExpanded = true
                };
                LiveRoomInfo liveRoomInfo = null;
                foreach (LiveRoomVideoPageType videoPageType in videoPageTypeArr)
                {
                    liveRoomInfo = new LiveRoomInfo()
                    {
                        Id = item.Id,
                        Name = LibHelper.GetEnumDes(videoPageType),
                        Logo = item.Logo,
                        Parent = group2,
                        PageType = videoPageType
                    };
                    group2.Children.Add(liveRoomInfo);
                    LiveRoomList.Add(liveRoomInfo);
                }
                group1.Children.Add(group2);
            }
            else
            {
                //更新
                group2.Name = item.Name;
                group2.Logo = item.Logo;
                foreach (var child in group2.Children)
                {
                    child.Logo = item.Logo;
                }
            }
        }

        /// <summary>
        /// All leaves of a room share the room's Id, so the page type tells them apart. groupzbid
        /// must be the "G"-prefixed group id. The method returns null when no group, room or page
        /// matches.
        /// </summary>
        internal static LiveRoomInfo? FindLiveRoom(LiveRoomVideoPageType pageType, string groupzbid, string zbid)
        {
            foreach (var group in LiveRoomTreeViewItemsSource)
            {
                if (group.Id == groupzbid)
                {
                    var group2 = group.Children.FirstOrDefault(f => f.Id == zbid) as GroupLiveRoomInfo;
                    if (group2 is not null)
                    {
                        return group2.Children.FirstOrDefault(f => f.PageType == pageType && f.Id == zbid);
                    }
                }
            }
            return null;
        }
    }
}
