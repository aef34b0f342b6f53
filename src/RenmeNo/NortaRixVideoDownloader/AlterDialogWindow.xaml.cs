/*
 * Code-behind for a dialog window that is owned by the last activated window, uses the default
 * window style from its resources, and binds to a VMAlterDialog built from the given type and
 * message.
 */
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using System.Windows;

namespace RenmeNo.NortaRixVideoDownloader
{
    /// <summary>
    /// AlterDialogWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AlterDialogWindow : Window
    {
        public AlterDialogWindow(VMAlterDialog.AlertDialogType dialogType, string content)
        {
            InitializeComponent();
            Owner = UIHelper.LastActivatedWindow;
            Style = Resources["LDefaultWindowStyle"] as Style;
            DataContext = new VMAlterDialog(dialogType, content);
        }
    }
}
