using System.Windows;

namespace RenmeNo.NortaRixVideoDownloader.UI.Windows
{
    /// <summary>
    /// 软件设置窗口（DataContext 为 VMAppSetting，在 XAML 中创建）
    /// </summary>
    public partial class AppSettingWindow : Window
    {
        /// <summary>
        /// The DataContext comes from XAML, so none is assigned here.
        /// </summary>
        public AppSettingWindow()
        {
            InitializeComponent();
        }
    }
}
