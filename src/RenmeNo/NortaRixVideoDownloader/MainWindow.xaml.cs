/*
 * Code-behind for the main window: after its XAML loads, it applies the main window style from
 * resources and sets up the system tray icon through SysTrayHelper.
 */
using RenmeNo.NortaRixVideoDownloader.Helpers;
using System.Windows;

namespace RenmeNo.NortaRixVideoDownloader
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Style = Resources["LMainWindowStyle"] as Style;
            SysTrayHelper.Instance.InitialTray();
        }
    }
}
