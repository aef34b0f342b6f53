using System.Diagnostics;
using System.Windows.Navigation;

namespace RenmeNo.Pages
{
    public partial class DownloadTaskPage
    {
        /// <summary>
        /// 友情链接用系统浏览器打开（页面在 Frame 中，不处理会让 Frame 自己导航到该网页）
        /// </summary>
        private void FriendLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            Process.Start(new ProcessStartInfo(e.Uri.OriginalString) { UseShellExecute = true });
        }
    }
}
