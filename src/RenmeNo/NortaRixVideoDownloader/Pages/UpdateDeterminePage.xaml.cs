/*
 * Shows the result of an update check and lets one button act on it. The error flag from
 * AppVersionContext is read once in the constructor; it picks the tip text, and later it decides
 * whether the button opens the About page in the settings layer or closes that layer through its
 * command.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;

namespace RenmeNo.NortaRixVideoDownloader.Pages
{
    /// <summary>
    /// UpdateDeterminePage.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateDeterminePage : Page
    {
        public UpdateDeterminePage()
        {
            InitializeComponent();
            _isHasError = LVMLocator.AppVersionContext.IsHasError;
            if (_isHasError)
            {
                tbTip.Text = "获取更新信息失败";
            }
            else
            {
                tbTip.Text = "当前版本已经是最新版本";
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled here so the press does not bubble to elements behind this border.
            e.Handled = true;
        }

        private void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isHasError)
            {
                LVMLocator.VMMain.SettingPageSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/AboutPage.xaml", GetType().Assembly.ToString());
            }
            else
            {
                if (LVMLocator.VMMain.CloseSettingLayerCommand.CanExecute(null))
                {
                    LVMLocator.VMMain.CloseSettingLayerCommand.Execute(null);
                }
            }
        }
        private bool _isHasError = false;
    }
}
