/*
 * A page describing a new version. Its update button opens RenewAddress through the shell, and
 * clicks on the grid are marked handled so they do not bubble further.
 */
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenmeNo.NortaRixVideoDownloader.Pages
{
    /// <summary>
    /// UpdateExplainPage.xaml 的交互逻辑：新版本说明与更新链接
    /// </summary>
    public partial class UpdateExplainPage : Page
    {
        public UpdateExplainPage()
        {
            InitializeComponent();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(LVMLocator.AppVersionContext.RenewAddress) { UseShellExecute = true });
        }
    }
}
