/*
 * Drives the main downloader window: startup, overlay pages, login, and what happens when the user
 * closes it. OnLoaded initializes the database and the version context, then navigates the frame
 * to the main page and fetches friend links without awaiting them. The commands show pages in an
 * overlay through SettingPageSource and IsShowSettingLayer. On close, the window consults the
 * shared SettingContext, or asks through SettingWindow, and either hides to the tray or shuts the
 * application down. VMConfig.IsNewVersion skips both the question and the shutdown.
 */
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.Helpers;
using RenmeNo.Models;
using RenmeNo.NortaRixVideoDownloader.Helpers;
using RenmeNo.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenmeNo.NortaRixVideoDownloader.ViewModels
{
    public class VMMain : VMWinBase
    {
        private IEnumerable<FriendLinkInfo> m_FriendLinks;
        public IEnumerable<FriendLinkInfo> FriendLinks
        {
            get { return m_FriendLinks; }
            private set { Set(ref m_FriendLinks, value); }
        }

        private bool m_IsFriendLinkVisible;
        public bool IsFriendLinkVisible
        {
            get { return m_IsFriendLinkVisible; }
            private set { Set(ref m_IsFriendLinkVisible, value); }
        }


        /// <summary>
        /// Starts true, then is recomputed in the FrameSource setter each time the frame changes.
        /// </summary>
        private bool m_IsShowLoginButton = true;
        public bool IsShowLoginButton
        {
            get { return m_IsShowLoginButton; }
            private set { Set(ref m_IsShowLoginButton, value); }
        }

        private RelayCommand m_LoginCommand;
        public RelayCommand LoginCommand
        {
            get
            {
                return m_LoginCommand ?? (m_LoginCommand = new RelayCommand(() =>
                {
                    // Without an internet connection the command does nothing.
                    if (!M3U8Wrapper.IsConnectedToInternet())
                    {
                        return;
                    }
                    // A known UID with a saved token file opens the auto-login page in the overlay
                    // instead of the login window.
                    if (!string.IsNullOrWhiteSpace(VMLocator.VMUserInfo.UID) && AutoLoginHelper.IsTokenFileExists(VMLocator.VMUserInfo.UID))
                    {
                        this.SettingPageSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/AutoLoginPage.xaml", GetType().Assembly.ToString());
                        this.IsShowSettingLayer = true;
                        return;
                    }
                    ShowLoginWindow();
                }));
            }
        }

        private RelayCommand _helpCommand;
        public RelayCommand HelpCommand
        {
            get
            {
                return _helpCommand ?? (_helpCommand = new RelayCommand(() =>
                 {
                     // Opens the HelpPageUrl app setting through the shell.
                     System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ConfigurationManager.AppSettings["HelpPageUrl"]) { UseShellExecute = true });
                 }));
            }
        }

        private RelayCommand _abountCommand;
        public RelayCommand AbountCommand
        {
            get
            {
                return _abountCommand ?? (_abountCommand = new RelayCommand(() =>
                 {
                     this.SettingPageSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/AboutPage.xaml", GetType().Assembly.ToString());
                     this.IsShowSettingLayer = true;
                 }));
            }
        }

        private RelayCommand _closeSettingLayerCommand;
        public RelayCommand CloseSettingLayerCommand
        {
            get
            {
                return _closeSettingLayerCommand ?? (_closeSettingLayerCommand = new RelayCommand(() =>
                 {
                     // Clearing the source as well means reopening the same page counts as a
                     // changed value.
                     this.IsShowSettingLayer = false;
                     this.SettingPageSource = null;
                 }));
            }
        }

        private bool _isShowSettingLayer;
        public bool IsShowSettingLayer
        {
            get { return _isShowSettingLayer; }
            internal set { Set(ref _isShowSettingLayer, value); }
        }

        private Uri _settingPageSource;
        public Uri SettingPageSource
        {
            get { return _settingPageSource; }
            internal set { Set(ref _settingPageSource, value); }
        }


        private Uri _frameSource;
        public Uri FrameSource
        {
            get { return _frameSource; }
            internal set
            {
                // Runs only when the URI actually changed. The login button shows only when the
                // main page path appears anywhere in the URI, matched case-insensitively.
                if (Set(ref _frameSource, value))
                {
                    var source = value.ToString()?.Trim();
                    this.IsShowLoginButton = source.IndexOf("NortaRixVideoDownloader/Pages/MainPage.xaml", StringComparison.OrdinalIgnoreCase) > -1;
                }
            }
        }

        internal void ShowLoginWindow()
        {
            // No login is offered while a compulsory update is pending.
            if (LVMLocator.AppVersionContext.IsCompulsoryUpdate)
            {
                return;
            }
            // Input stays blocked while the modal login window is open, and also after a
            // successful login, because the window then closes.
            this.IsHitTestVisible = false;
            var result = new UserLoginWindow() { Owner = UIHelper.LastActivatedWindow }.ShowDialog();
            if (result == true)
            {
                GotoNewVersion();
                return;
            }
            this.IsHitTestVisible = true;
        }

        internal void GotoNewVersion()
        {
            // The flag must be set before Close: OnFormClosing then allows the close without
            // asking, and OnFormClosed skips the application shutdown.
            VMConfig.IsNewVersion = true;
            this.Close();
        }


        public VMMain()
        {
            Title = UIHelper.AppName + " " + LibHelper.GetAssemblyVersion(this.GetType().Assembly, true);
        }

        protected override async void OnLoaded()
        {
            base.OnLoaded();

            // Runs in order: the database files are ready before the temp-directory manager and
            // the version context start.
            await DbBase.InitDbFiles(UIHelper.AppSingletonMutexName);
            UnholdTempDirectoryManager.Start();
            LVMLocator.AppVersionContext.Init();
            await Task.Delay(450);
            // Navigating to the main page also turns the login button on through the FrameSource
            // setter.
            this.FrameSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/MainPage.xaml", this.GetType().Assembly.ToString()); ;
            GetFriendLinks();
        }

        private async void GetFriendLinks()
        {
            try
            {
                this.FriendLinks = await APICallerFactory.DownloadAPICaller.GetFriendLinkList();
                // The link bar shows only when the list has at least one entry; errors go to
                // ExceptionHandler.
                this.IsFriendLinkVisible = this.FriendLinks.Count() > 0;
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(e, $"{nameof(VMMain)}::GetFriendLinks", true);
            }
        }

        protected override void OnFormClosing(ref bool isCancel)
        {
            base.OnFormClosing(ref isCancel);
            // A new-version switch or an application-wide shutdown always lets the window close.
            if (VMConfig.IsNewVersion || RenmeNo.Helpers.Common.IsShuttingDown)
            {
                isCancel = false;
                return;
            }
            // With a remembered choice no dialog appears: hide-to-tray hides the window and
            // cancels the close; otherwise the close proceeds.
            if (LVMLocator.SettingContext.IsRemember)
            {
                if (LVMLocator.SettingContext.IsHideToSysTray)
                {
                    HideToSysTray();
                }
                isCancel = LVMLocator.SettingContext.IsHideToSysTray;
            }
            else
            {
                // Without a remembered choice the user is asked. VMSetting's dialog result is true
                // only for the shutdown choice, so Cancel and hide-to-tray both keep the window
                // open.
                var win = new SettingWindow();
                isCancel = win.ShowDialog() == false;
            }
        }

        internal void HideToSysTray()
        {
            // The window is hidden and also removed from the taskbar before the balloon tip
            // appears.
            this.Hide();
            this.IsShowInTaskbar = false;
            SysTrayHelper.Instance.ShowBalloonTip(UIHelper.AppName + "转到后台持续运行", "", 2000);
        }

        protected override void OnFormClosed()
        {
            base.OnFormClosed();
            // Closing this window ends the application unless a new-version switch is under way.
            if (!VMConfig.IsNewVersion)
            {
                UIHelper.Shutdown();
            }
        }

        protected override bool OnBeginCloseStoryboard(Window win)
        {
            if (UIHelper.Tier > 0) //启用WPF动画效果可能会导致一些奇怪问题。添加此条件判断保证远程桌面连接时关闭窗口不带动画。
            {
                win.OpacityMask = win.Resources["ClosedBrush"] as Brush;
                var sb = win.Resources["ClosedStoryboard"] as Storyboard;
                // Removing the handler before adding it keeps a single Completed handler even if
                // closing starts more than once.
                sb.Completed -= Sb_Completed;
                sb.Completed += Sb_Completed;
                sb.Begin(win);
                // True reports that the animated close has started, and Sb_Completed later closes
                // the window through the UI dispatcher; false means no animation runs.
                return true;
            }
            return false;
        }

        private void Sb_Completed(object sender, EventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(this.Close);
        }
    }
}
