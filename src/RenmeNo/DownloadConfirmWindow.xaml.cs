using System.Windows;

namespace RenmeNo
{
    /// <summary>
    /// 下载确认窗口（DataContext 为 VMDownloadConfirm，在 XAML 中创建）
    /// </summary>
    public partial class DownloadConfirmWindow : Window
    {
        public DownloadConfirmWindow()
        {
            InitializeComponent();
        }
    }
}
