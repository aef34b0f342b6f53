/*
 * Log-window view model that only exposes the DownloadFile it shows, assigned from within the
 * assembly with change notification through Set.
 */
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.Models;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// 下载日志窗口ViewModel
    /// </summary>
    public class VMDownloadLog : VMWinBase
    {
        private DownloadFile m_DownloadFile;
        public DownloadFile DownloadFile
        {
            get { return m_DownloadFile; }
            internal set { Set(ref m_DownloadFile, value); }
        }

        protected override void OnLoaded()
        {
        }
    }
}
