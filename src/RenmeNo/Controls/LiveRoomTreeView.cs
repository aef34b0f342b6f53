namespace RenmeNo.Controls { public class LiveRoomTreeView : System.Windows.Controls.TreeView { public void ScrollToCenterOfView(RenmeNo.Models.LiveRoomInfo item) { } } }
