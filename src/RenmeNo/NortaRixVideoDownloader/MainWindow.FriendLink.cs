using System.Diagnostics;
using System.Windows.Navigation;

namespace RenmeNo.NortaRixVideoDownloader
{
    public partial class MainWindow
    {
        /// <summary>
        /// 友情链接用系统浏览器打开
        /// </summary>
        private void FriendLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            Process.Start(new ProcessStartInfo(e.Uri.OriginalString) { UseShellExecute = true });
        }
    }
}
