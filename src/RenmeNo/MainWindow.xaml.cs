/*
 * The main window binds its totals panel to DownloadTaskManager.Properties and starts
 * VMDataProvider's timer when constructed. After loading, it selects the first menu entry.
 */
using System.Windows;
using RenmeNo.Helpers;
using RenmeNo.ViewModels;

namespace RenmeNo
{
    /// <summary>
    /// 新版主窗口（登录后显示），DataContext 为 VMLocator.VMMain
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            spTotals.DataContext = DownloadTaskManager.Properties;
            // 选中第一个菜单项，由 MainMenu 设置 ContentPage
            Loaded += (s, e) => menu.lsb.SelectedIndex = 0;
            VMDataProvider.StartTimer();
        }
    }
}
