using System.Windows;

namespace RenmeNo
{
    /// <summary>
    /// 退出程序选项窗口（DataContext 为 VMQuitSetting，在 XAML 中创建）
    /// </summary>
    public partial class QuitSettingWindow : Window
    {
        /// <summary>
        /// Code-behind only loads the XAML and holds no logic.
        /// </summary>
        public QuitSettingWindow()
        {
            InitializeComponent();
        }
    }
}
