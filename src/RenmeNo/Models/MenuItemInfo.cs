/*
 * Plain text and URI menu entries without change notification. The two empty subclasses let queue
 * entries and completed entries be told apart by type alone.
 */
using NortaRix.Lib.WPF.Models;

using System;

namespace RenmeNo.Models
{
    /// <summary>
    /// 菜单项
    /// </summary>
    public class MenuItemInfo : ObservableObject
    {
        public string Text { get; set; }

        public Uri Uri { get; set; }
    }

    /// <summary>
    /// 下载队列菜单项
    /// </summary>
    public class DownloadQueueMenuItemInfo : MenuItemInfo
    {
    }

    /// <summary>
    /// 下载完成菜单项
    /// </summary>
    public class DownloadCompletedMenuItemInfo : MenuItemInfo
    {
    }
}
