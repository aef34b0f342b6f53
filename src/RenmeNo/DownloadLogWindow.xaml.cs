/*
 * Shows a task's log. On load it gives the view model's DownloadFile two callbacks: one for single
 * messages and one for a batch of earlier messages. On close it removes both callbacks.
 */
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.ViewModels;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenmeNo
{
    /// <summary>
    /// 下载日志窗口：显示任务的消息，错误消息（以 "\b" 开头）标红
    /// </summary>
    public partial class DownloadLogWindow : Window
    {
        public DownloadLogWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.GetWindowViewModel<VMDownloadLog>().DownloadFile?.SetUIMessageAction(AppendMessage, messages =>
            {
                foreach (string msg in messages)
                {
                    // Batched error entries start with a backspace character. For example,
                    // "\bfailed" is shown as "failed" in red.
                    bool isError = msg.StartsWith("\b");
                    AppendMessage(isError ? msg.Substring(1) : msg, isError);
                }
            });
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Passing nulls stops the download from writing into a window that has closed.
            this.GetWindowViewModel<VMDownloadLog>().DownloadFile?.SetUIMessageAction(null, null);
        }

        private void AppendMessage(string msg, bool isError)
        {
            var run = new Run(msg + "\n");
            if (isError)
            {
                run.Foreground = Brushes.Red;
            }
            tbLog.Inlines.Add(run);
            // Scrolling after every append keeps the newest line in view.
            scroll.ScrollToEnd();
        }
    }
}
