/*
 * Tree nodes that hold children. Children is a fixed collection that raises change events as rooms
 * are added or removed, and LiveRoomGroupInfo adds an icon URI.
 */
using NortaRix.Lib.WPF.Models;

using static RenmeNo.Models.Enums;

using System;
using System.Collections.ObjectModel;

namespace RenmeNo.Models
{
    /// <summary>
    /// 分组的直播间信息
    /// </summary>
    public class GroupLiveRoomInfo : LiveRoomInfo
    {
        public ObservableCollection<LiveRoomInfo> Children { get; } = new ObservableCollection<LiveRoomInfo>();
    }

    /// <summary>
    /// 分组的直播间信息
    /// </summary>
    public class LiveRoomGroupInfo : GroupLiveRoomInfo
    {
        public Uri Icon { get; set; }
    }
}
