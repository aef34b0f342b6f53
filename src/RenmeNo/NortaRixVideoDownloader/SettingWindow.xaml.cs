/*
 * Code-behind for the settings window, which is owned by the application's main window and uses
 * the default window style from its resources.
 */
using System.Windows;

namespace RenmeNo.NortaRixVideoDownloader
{
    /// <summary>
    /// SettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SettingWindow : Window
    {
        public SettingWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Style = Resources["LDefaultWindowStyle"] as Style;
        }
    }
}
