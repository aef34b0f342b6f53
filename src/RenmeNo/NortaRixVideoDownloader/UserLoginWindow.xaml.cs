/*
 * A login window that forwards the browser control's loaded and document-ready events, with their
 * args as parameter, to commands on its own VMUserLogin.
 */
using RenmeNo.ViewModels;
using System.Windows;

namespace RenmeNo.NortaRixVideoDownloader
{
    /// <summary>
    /// UserLoginWindow.xaml 的交互逻辑：登录网页，登录成功后 VMUserLogin 以 DialogResult = true 关闭窗口
    /// </summary>
    public partial class UserLoginWindow : Window
    {
        /// <summary>
        /// Each window creates its own view model, so login state does not carry over between
        /// windows.
        /// </summary>
        private readonly VMUserLogin m_VM = new VMUserLogin();

        public UserLoginWindow()
        {
            InitializeComponent();
            DataContext = m_VM;
        }

        private void Browser_BrowserLoaded(object sender, RoutedEventArgs e)
        {
            m_VM.BrowserLoadedCommand.Execute(e);
        }

        private void Browser_DocumentReady(object sender, RoutedEventArgs e)
        {
            m_VM.DocumentReadyCommand.Execute(e);
        }
    }
}
