/*
 * Opens a confirmation window with the caller's title, whose DataContext is a
 * VMDownloadHistoryDelete built from the message text and the optional record.
 */
using RenmeNo.Models;
using RenmeNo.ViewModels;
using System.Windows;

namespace RenmeNo
{
    /// <summary>
    /// 删除下载记录窗口（history 为 null 时删除全部记录）
    /// </summary>
    public partial class DownloadHistoryDeleteWindow : Window
    {
        public DownloadHistoryDeleteWindow(string content, string title, DownloadHistory history = null)
        {
            InitializeComponent();
            Title = title;
            DataContext = new VMDownloadHistoryDelete(content, history);
        }
    }
}
