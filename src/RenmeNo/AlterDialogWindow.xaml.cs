/*
 * Shows an alert dialog: the title is set on the window, while the type and content go to a
 * VMAlterDialog that becomes the data context.
 */
using RenmeNo.ViewModels;
using System.Windows;

namespace RenmeNo
{
    /// <summary>
    /// 提示对话框：内容中的 [font color=#xxxxxx]…[/font] 显示为彩色文字
    /// </summary>
    public partial class AlterDialogWindow : Window
    {
        public AlterDialogWindow(VMAlterDialog.AlertDialogType dialogType, string content, string title)
        {
            InitializeComponent();
            Title = title;
            DataContext = new VMAlterDialog(dialogType, content);
        }
    }
}
