/*
 * Queue page toolbar: each button marks the page busy, awaits the matching bulk operation on
 * DownloadTaskManager (start all, pause all, or remove all) and sends any exception to
 * ExceptionHandler with the handler's name. Cancelling everything first asks for confirmation. A
 * messenger subscription scrolls the list back to its first item whenever a new download task is
 * announced.
 */
using NortaRix.Lib.WPF.Toolkits;
using RenmeNo.Helpers;
using System;
using System.Windows;
using RenmeNo.ViewModels;

namespace RenmeNo.Pages
{
    /// <summary>
    ///     DownloadQueuePage.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadQueuePage : BasePage
    {
        public DownloadQueuePage()
        {
            InitializeComponent();

            // New tasks appear at the head of the list, so it is scrolled to the top to reveal
            // them.
            RegisterMessenger<string>(MessengerTokens.AddNewDownloadTask, (a) =>
            {
                if (lsbContent.Items.Count > 0)
                {
                    lsbContent.ScrollIntoView(lsbContent.Items[0]);
                }
            });
        }

        private async void BtnBeginAll_Click(object sender, RoutedEventArgs e)
        {
            IsBusy = true;

            try
            {
                await DownloadTaskManager.BeginAllDownloadTask();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, @"DownloadQueuePage::BtnBeginAll_Click", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async void BtnPauseAll_Click(object sender, RoutedEventArgs e)
        {
            IsBusy = true;

            try
            {
                await DownloadTaskManager.PauseAll(true);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, @"DownloadQueuePage::BtnPauseAll_Click", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async void BtnCancelAll_Click(object sender, RoutedEventArgs e)
        {
            // Marks the routed Click as handled so it does not bubble to parent elements.
            e.Handled = true;

            var result = Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info,
                "取消后将删除已下载的临时文件\n确定需要继续吗？", "温馨提示");
            // Anything other than true, including a dialog closed without an answer (null), leaves
            // the tasks untouched.
            if (result != true)
            {
                return;
            }

            IsBusy = true;

            try
            {
                await DownloadTaskManager.RemoveAllDownloadTasks();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, @"DownloadQueuePage::BtnCancelAll_Click", true);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
