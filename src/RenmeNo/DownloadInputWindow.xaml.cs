/*
 * A window for entering download links. Every text change, whether typed or set through
 * SetInitUrl, is passed to the view model's LinksTextChangedCommand.
 */
using RenmeNo.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace RenmeNo
{
    /// <summary>
    /// 新建下载任务窗口（DataContext 为 VMDownloadInput，在 XAML 中创建）
    /// </summary>
    public partial class DownloadInputWindow : Window
    {
        public DownloadInputWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 把链接填入输入框，由 TextChanged 解析
        /// </summary>
        public void SetInitUrl(string url)
        {
            txtLinks.Text = url;
        }

        /// <summary>
        /// The cast throws if the DataContext is not a VMDownloadInput.
        /// </summary>
        private void TxtLinks_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((VMDownloadInput)DataContext).LinksTextChangedCommand.Execute(e);
        }
    }
}
