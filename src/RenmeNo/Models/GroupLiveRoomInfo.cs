using NortaRix.Lib.WPF.Models;

using static RenmeNo.Models.Enums;

using System;
using System.Collections.ObjectModel;

namespace RenmeNo.Models
{
    /// <summary>
    /// 分组的直播间信息
    /// </summary>
    public class GroupLiveRoomInfo2 : LiveRoomInfo
    {
        public ObservableCollection<LiveRoomInfo> Children { get; } = new ObservableCollection<LiveRoomInfo>();
    }

    /// <summary>
    /// 分组的直播间信息
    /// </summary>
    public class GroupLiveRoomInfo1 : GroupLiveRoomInfo2
    {
        public Uri Icon { get; set; }
    }
}
