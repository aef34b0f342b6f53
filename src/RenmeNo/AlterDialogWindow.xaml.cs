using RenmeNo.ViewModels;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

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

            // 拆分结果依次为：普通文字、颜色、彩色文字、普通文字……
            string[] parts = Regex.Split(content ?? "", @"\[font color=(#\w+)\](.*?)\[/font\]", RegexOptions.Singleline);
            for (int i = 0; i < parts.Length; i += 3)
            {
                tbContent.Inlines.Add(new Run(parts[i]));
                if (i + 2 < parts.Length)
                {
                    tbContent.Inlines.Add(new Run(parts[i + 2]) { Foreground = (Brush)new BrushConverter().ConvertFromString(parts[i + 1]) });
                }
            }
        }
    }
}
