/*
 * Runs the settings drop-down: a click on one of its link buttons closes the drop-down and, chosen
 * by the button's Tag text, opens the app settings dialog, shows the about page in the main
 * window's setting layer, or logs out. Logout asks for confirmation, with a different message
 * while downloads run. It then blocks input to the main window, clears the login info, awaits
 * logout, sets the shutdown and restart flags and closes the main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.UI.Windows;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using RenmeNo.ViewModels;
using VMAlterDialog = RenmeNo.ViewModels.VMAlterDialog;
using NortaRix.Lib.WPF.Helpers;

namespace RenmeNo.Controls {
    /// <summary>
    /// SettingMenu.xaml 的交互逻辑
    /// </summary>
    public partial class SettingMenu : UserControl {
        public SettingMenu() {
            InitializeComponent();
        }

        /// <summary>
        /// 点击快捷按钮的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HyperlinkButton_Click(object sender, RoutedEventArgs e) {
            //设置不再传播
            e.Handled = true;

            //隐藏弹出菜单
            cbx.IsDropDownOpen = false;

            // The Tag is compared as text, so a Tag of 2 and a Tag of "2" pick the same case; any
            // other value does nothing.
            switch ((sender as FrameworkElement).Tag.ToString()) {
                case "0"://软件设置
                    OnAppSetting();
                    break;
                case "1"://分享
                    break;
                case "2"://关于
                    OnAboutMe();
                    break;
                case "3"://退出登录
                    OnLogout();
                    break;
            }
        }

        /// <summary>
        /// 软件设置
        /// </summary>
        private void OnAppSetting() {
            AppSettingWindow window = new AppSettingWindow();
            // Owning the dialog ties it to the last active window, so ShowDialog blocks that
            // window until the dialog closes.
            window.Owner = NortaRix.Lib.WPF.Helpers.UIHelper.LastActivatedWindow;
            window.ShowDialog();
        }

        /// <summary>
        /// 关于我们
        /// </summary>
        private void OnAboutMe() {
            // The pack URI is built with this assembly's name, so the about page is loaded from
            // the assembly that holds this control.
            LVMLocator.VMMain.SettingPageSource = NortaRix.Lib.WPF.Helpers.LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/AboutPage.xaml", GetType().Assembly.ToString());
            LVMLocator.VMMain.IsShowSettingLayer = true;
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        private async void OnLogout() {
            // Only an explicit true from the dialog counts as confirmation; false or null leaves
            // the user logged in.
            bool showGuideLognPage = false;
            if (DownloadTaskManager.IsHasRunningTask) {
                bool? flag = Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Ask, "退出登录后，下载任务将暂停\n确定退出？", "退出登录");
                if (flag.HasValue && flag.Value == true) {
                    showGuideLognPage = true;
                }
            } else {
                bool? flag = Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Ask, "确定需要退出登录吗？", "退出登录");
                if (flag.HasValue && flag.Value == true) {
                    showGuideLognPage = true;
                }
            }
            
            if (showGuideLognPage) {
                // Input is turned off before the await, so the user cannot act on the main window
                // while logout is still running.
                VMLocator.VMMain.IsHitTestVisible = false;
                VMLocator.VMUserInfo.ClearLoginUserInfo();
                await VMLocator.VMUserInfo.Logout();

                // Both flags are set before Close, so the code that handles the close can read
                // them.
                Common.IsShuttingDown = true;
                Common.IsRestartApp = true;//重启APP
                VMLocator.VMMain.Close();
            }
        }
    }
}
