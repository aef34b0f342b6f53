/*
 * Main-window view model: it fills the side menu, initialises downloads and refreshes the
 * live-room tree on load, and decides what closing the window means. OnFormClosing sends a close
 * either to a full shutdown in DoClose (set the shutdown flag, pause all downloads, check the
 * downloader out, wait briefly) or to hiding in the system tray. The choice depends on
 * Common.IsShuttingDown and the remembered quit settings. With no remembered setting it shows the
 * quit-setting dialog and cancels the close. Common.IsShuttingDown is the shared flag that lets a
 * later close go straight to shutdown.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.Helpers;
using RenmeNo.Models;
using RenmeNo.NortaRixVideoDownloader.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;

namespace RenmeNo.ViewModels
{
    public class VMMain : VMWinBase
    {
        #region 成员

        #region 公开成员
        #endregion

        #region 私有成员
        #endregion

        #endregion

        #region 公开事件
        #region 绑定事件
        //新建一个下载任务
        private RelayCommand m_AddDownloadTaskCommand;
        /// <summary>
        /// Created once on first access; each run opens a modal input window owned by the last
        /// activated window, so it stays above whichever window invoked it.
        /// </summary>
        public RelayCommand AddDownloadTaskCommand => m_AddDownloadTaskCommand ?? (m_AddDownloadTaskCommand = new RelayCommand(() =>
        {
            new DownloadInputWindow()
            {
                Owner = UIHelper.LastActivatedWindow,
            }.ShowDialog();
        }));
        #endregion

        #region 推送事件

        #endregion
        #endregion

        #region 静态 实例属性

        #endregion

        #region 实例属性


        /// <summary>
        /// Bound by the view and filled once in Init with a plain entry and a download-list entry.
        /// </summary>
        public ObservableCollection<MainMenuItemInfo> MainMeunList { get; } = new ObservableCollection<MainMenuItemInfo>();

        private Uri m_ContentPage = default(Uri);
        public Uri ContentPage { get => m_ContentPage; internal set => Set(ref m_ContentPage, value); }
        #endregion

        public VMMain()
        {
            // The version shown is that of the assembly containing this view model.
            Title = $@"{UIHelper.AppName} {LibHelper.GetAssemblyVersion(GetType().Assembly, true)}";
            Init();
        }
        private void Init()
        {
            MainMeunList.Add(new MainMenuItemInfo()
            {
                Text = "我的直播间",
            });

            // The download entry is handed DownloadTaskManager.DownloadFileList, so the menu shows
            // the manager's task list.
            MainMeunList.Add(new DownloadListMenuItemInfo()
            {
                Text = "下载列表",
                DownloadFileList = DownloadTaskManager.DownloadFileList,
            });
        }
        protected override async void OnLoaded()
        {
            // Downloads are initialised before the live-room tree is refreshed; IsBusy is cleared
            // only after both awaits finish.
            this.IsBusy = true;
            await DownloadTaskManager.Init();
            await VMDataProvider.RefreshLiveRoomTreeView();
            this.IsBusy = false;
        }
        private void Logout()
        {
            try
            {
                // Failures are logged, not rethrown, so a close continues even if checkout fails.
                APICallerFactory.DownloadAPICaller.DownloaderCheckOut(VMLocator.VMUserInfo.Sign);
            }
            catch (Exception ex)
            {
                LibHelper.LogFatal(ex, @"VMMain::Logout");
            }
        }
        internal void HideToSysTray()
        {
            // Hides the window and removes its taskbar button, leaving only the tray icon; the
            // balloon tip is shown for 2000 ms.
            Hide();
            IsShowInTaskbar = false;
            SysTrayHelper.Instance.ShowBalloonTip(UIHelper.AppName + @"转到后台持续运行", "", 2000);
        }
        private void DoClose(ref bool isCancel)
        {
            // Set first so any later close request takes the shutdown path directly.
            Common.IsShuttingDown = true;
            // Blocks the calling thread until every download has been paused.
            DownloadTaskManager.PauseAll(false).Wait();
            this.Logout();
            // A fixed 200 ms blocking pause after checkout, before the close is allowed.
            Task.Delay(200).Wait();
            isCancel = false;
        }
        protected override void OnFormClosing(ref bool isCancel)
        {
            base.OnFormClosing(ref isCancel);
            // A cancel already decided by the base class wins; nothing else runs.
            if (isCancel)
            {
                return;
            }

            if (Common.IsShuttingDown)
            {
                DoClose(ref isCancel);
                return;
            }
            // With a remembered choice, tray hiding cancels the close; otherwise the app shuts
            // down.
            if (NortaRixVideoDownloader.ViewModels.LVMLocator.SettingContext.IsRemember)
            {
                if (NortaRixVideoDownloader.ViewModels.LVMLocator.SettingContext.IsHideToSysTray)
                {
                    HideToSysTray();
                    isCancel = true;
                }
                else
                {
                    DoClose(ref isCancel);
                }
            }
            else
            {
                // No remembered choice: the quit-setting dialog is shown modally and this close is
                // always cancelled, so any exit must come from a later close request.
                QuitSettingWindow win = new QuitSettingWindow();
                win.ShowDialog();
                isCancel = true;
            }
        }
    }
}
