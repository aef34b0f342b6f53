/*
 * Runs one lazily created tray icon for the WPF application, with a four-item context menu and
 * balloon tips. InitialTray must run first; until then ShowBalloonTip returns without effect, and
 * after Dispose the nulled fields let InitialTray build everything again. Menu clicks are routed
 * in Item_Click by comparing each item's display text, and MenuStrip_Opening finds its item by the
 * same text. Every path that shows the main window branches on VMConfig.IsNewVersion between the
 * LVMLocator and VMLocator main view models.
 */
using System.Windows.Forms;
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Properties;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using RenmeNo.ViewModels;

namespace RenmeNo.NortaRixVideoDownloader.Helpers
{
    public class SysTrayHelper
    {
        #region === 单件模式 ===
        private static SysTrayHelper _instance;
        private SysTrayHelper() { }
        /// <summary>
        /// The private constructor leaves this property as the only way in; the first access
        /// creates the instance and later accesses reuse it.
        /// </summary>
        public static SysTrayHelper Instance => _instance ?? (_instance = new SysTrayHelper());
        #endregion

        private NotifyIcon notifyIcon;
        private ContextMenuStrip menuStrip;

        /// <summary>
        /// 初始化系统托盘图标
        /// </summary>
        internal void InitialTray()
        {
            // A repeat call returns here, so a second tray icon is not created and the handlers
            // are not attached twice.
            if (notifyIcon != null)
            {
                return;
            }
            notifyIcon = new NotifyIcon
            {
                Text = UIHelper.AppName,
                Icon = Resources._32x32,
                Visible = true,
            };
            notifyIcon.MouseClick += NotifyIcon_MouseClick;
            notifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;

            //初始化菜单
            menuStrip = new ContextMenuStrip();
            // These label strings are compared literally in Item_Click and MenuStrip_Opening; a
            // label changed here but not there makes its item do nothing.
            menuStrip.Items.Add("显示主界面").Click += Item_Click;
            menuStrip.Items.Add("退出设置").Click += Item_Click;
            menuStrip.Items.Add("帮助中心").Click += Item_Click;
            menuStrip.Items.Add("退出程序").Click += Item_Click;
            menuStrip.Opening += MenuStrip_Opening;
            notifyIcon.ContextMenuStrip = menuStrip;
        }

        /// <summary>
        /// 点击气泡后显示主窗口
        /// </summary>
        private void NotifyIcon_BalloonTipClicked(object sender, System.EventArgs e)
        {
            ShowMainWindow();
        }

        /// <summary>
        /// 菜单弹出时动态设置"退出设置"的可用性
        /// </summary>
        private void MenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Returns early if the menu has already been released by Dispose.
            if (menuStrip == null)
            {
                return;
            }
            ToolStripItem target = null;
            foreach (ToolStripItem item in menuStrip.Items)
            {
                if (item.Text== "退出设置")
                {
                    target = item;
                    break;
                }
            }
            if (target==null)
            {
                return;
            }
            // The item is enabled only while the last activated window is the application's main
            // window; if another window was activated last, it is greyed out.
            target.Enabled = UIHelper.LastActivatedWindow == System.Windows.Application.Current.MainWindow;
        }

        /// <summary>
        /// 菜单点击事件
        /// </summary>
        private void Item_Click(object sender, System.EventArgs e)
        {
            ToolStripItem item = sender as ToolStripItem;
            if (item.Text== "显示主界面")
            {
                ShowMainWindow();
            }
            else if (item.Text == "帮助中心")
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(VMConfig.HelpPageUrl) { UseShellExecute = true });
            }
            else if (item.Text == "退出设置")
            {
                // Restores and shows the main window the same way ShowMainWindow does, then opens
                // a modal dialog; ShowDialog blocks this handler until that dialog closes.
                if (!VMConfig.IsNewVersion)
                {
                    LVMLocator.VMMain.IsShowInTaskbar = true;
                    LVMLocator.VMMain.WindowState = System.Windows.WindowState.Normal;
                    LVMLocator.VMMain.Show();

                    SettingWindow window = new SettingWindow();
                    window.ShowDialog();
                }
                else
                {
                    VMLocator.VMMain.IsShowInTaskbar = true;
                    VMLocator.VMMain.WindowState = System.Windows.WindowState.Normal;
                    VMLocator.VMMain.Show();

                    QuitSettingWindow window = new QuitSettingWindow();
                    window.ShowDialog();
                }
            }
            else if (item.Text == "退出程序")
            {
                if (!VMConfig.IsNewVersion)
                {
                    UIHelper.Shutdown();
                }
                else
                {
                    // The flag is set before Close so that it already holds when the main view
                    // model runs its closing logic.
                    RenmeNo.Helpers.Common.IsShuttingDown = true;

                    VMLocator.VMMain.Close();
                }
            }
        }

        /// <summary>
        /// 注销托盘
        /// </summary>
        internal void Dispose()
        {
            if (notifyIcon != null)
            {
                // The menu is detached before the icon is disposed; it is released separately
                // below.
                notifyIcon.ContextMenuStrip = null;
                notifyIcon.MouseClick -= NotifyIcon_MouseClick;
                notifyIcon.Dispose();
                // Nulling the field makes ShowBalloonTip return early and lets InitialTray create
                // a fresh icon.
                notifyIcon = null;
            }
            if (menuStrip != null)
            {
                menuStrip.Opening -= MenuStrip_Opening;
                menuStrip.Dispose();
                menuStrip = null;
            }
        }

        /// <summary>
        /// 托盘图标鼠标左键单击事件
        /// </summary>
        private void NotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Only the left button is handled here, because the right button opens the attached
            // context menu.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            ShowMainWindow();
        }

        /// <summary>
        /// 显示托盘气泡
        /// </summary>
        /// <param name="text">气泡提示文本</param>
        /// <param name="title">气泡提示标题</param>
        /// <param name="timout">气泡提示存留时间(单位毫秒)</param>
        internal void ShowBalloonTip(string text, string title = "", int timout = 2000)
        {
            if (notifyIcon == null)
            {
                return;
            }
            // A null or empty title falls back to the application name, so the default "" always
            // shows AppName.
            if(string.IsNullOrEmpty(title))
            {
                title = UIHelper.AppName;
            }
            // The timeout comes first in this call's parameter order and is given in milliseconds,
            // 2000 by default.
            notifyIcon.ShowBalloonTip(timout,
                title,
                text,
                ToolTipIcon.Info);
        }

        /// <summary>
        /// 显示主窗口
        /// </summary>
        private void ShowMainWindow()
        {
            // Taskbar visibility and Normal state are set before Show, so a minimized or
            // taskbar-hidden window comes back restored and reachable.
            if (!VMConfig.IsNewVersion)
            {
                LVMLocator.VMMain.IsShowInTaskbar = true;
                LVMLocator.VMMain.WindowState = System.Windows.WindowState.Normal;
                LVMLocator.VMMain.Show();
            }
            else
            {
                VMLocator.VMMain.IsShowInTaskbar = true;
                VMLocator.VMMain.WindowState = System.Windows.WindowState.Normal;
                VMLocator.VMMain.Show();
            }
        }
    }
}
