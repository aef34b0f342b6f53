/*
 * A TreeView with three levels: groups, live rooms and video pages. It mirrors the read-only
 * SelectedItem into SelectedLiveRoom, which binds two-way by default, and can scroll a video-page
 * node to the middle of the viewport.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenmeNo.Models;

namespace RenmeNo.Controls
{
    /// <summary>
    /// 直播间树：分组 / 直播间 / 视频页三级
    /// </summary>
    public partial class LiveRoomTreeView : TreeView
    {
        /// <summary>
        /// 选中的节点（TreeView.SelectedItem 只读，用它双向绑定）
        /// </summary>
        public static readonly DependencyProperty SelectedLiveRoomProperty = DependencyProperty.Register(nameof(SelectedLiveRoom), typeof(LiveRoomInfo), typeof(LiveRoomTreeView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public LiveRoomInfo SelectedLiveRoom
        {
            get { return (LiveRoomInfo)GetValue(SelectedLiveRoomProperty); }
            set { SetValue(SelectedLiveRoomProperty, value); }
        }

        public LiveRoomTreeView()
        {
            InitializeComponent();
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            // SetCurrentValue keeps any binding on the property in place. A selected item that is
            // not a LiveRoomInfo yields null.
            SetCurrentValue(SelectedLiveRoomProperty, e.NewValue as LiveRoomInfo);
        }

        /// <summary>
        /// 把视频页节点滚动到可见区域的中间
        /// </summary>
        public void ScrollToCenterOfView(LiveRoomInfo item)
        {
            // Only third-level nodes, which have both a parent and a grandparent, are scrolled.
            if (item?.Parent?.Parent == null)
                return;

            // 等节点容器生成、布局完成后再滚动
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // Containers are looked up one level at a time. If a group or room is collapsed,
                // the child container is missing, and the method returns without scrolling.
                var group = ItemContainerGenerator.ContainerFromItem(item.Parent.Parent) as TreeViewItem;
                var room = group?.ItemContainerGenerator.ContainerFromItem(item.Parent) as TreeViewItem;
                var container = room?.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                // This relies on the control template naming its ScrollViewer "_tv_scrollviewer_".
                var scrollViewer = Template?.FindName("_tv_scrollviewer_", this) as ScrollViewer;
                if (container == null || scrollViewer == null || !container.IsVisible)
                    return;

                double top = container.TransformToAncestor(scrollViewer).Transform(new Point()).Y;
                // The node's top is moved to (viewport − node height) / 2. For example, with top
                // 300, viewport 200 and height 20, the offset grows by 300 − 90 = 210, leaving the
                // node at 90, which is centred.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + top - (scrollViewer.ViewportHeight - container.ActualHeight) / 2);
            }));
        }
    }
}
