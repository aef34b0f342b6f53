/*
 * An about page that shows the assembly version and saves the auto-update option whenever its
 * checkbox is clicked. A manual check moves the settings area to one of two update pages.
 */
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenmeNo.NortaRixVideoDownloader.Pages
{
    /// <summary>
    /// AboutPage.xaml 的交互逻辑：版本信息与检查更新
    /// </summary>
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
            tbVersion.Text = "当前版本：" + LibHelper.GetAssemblyVersion(GetType().Assembly, false);
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from bubbling to the containing elements.
            e.Handled = true;
        }

        private void CbxIsAutoCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            LVMLocator.AppVersionContext.Save();
        }

        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The button is not re-enabled here, because the page is replaced once the check
            // finishes.
            btnCheckUpdate.IsEnabled = false;
            await LVMLocator.AppVersionContext.CheckUpdate();
            // A Code above 0 leads to the explanation page; otherwise the determination page is
            // shown.
            string page = LVMLocator.AppVersionContext.Code > 0 ? "UpdateExplainPage.xaml" : "UpdateDeterminePage.xaml";
            LVMLocator.VMMain.SettingPageSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/" + page, GetType().Assembly.ToString());
        }
    }
}
