/*
 * Backs one row of the download list. Each command takes the DownloadFile it acts on and either
 * hands it to DownloadTaskManager, opens its folder, or shows its log window. The commands are
 * created lazily on first access. Begin, cancel, retry and pause each check and toggle their own
 * IsXEnabled flag to drop repeated requests while their work runs. The context menu handlers reuse
 * the same commands and pass the control's DataContext as the file.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Toolkits;
using RenmeNo.Helpers;
using RenmeNo.Models;
using RenmeNo.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace RenmeNo.Controls
{
    /// <summary>
    /// UIDownloadFile.xaml 的交互逻辑
    /// </summary>
    public partial class UIDownloadFile : BaseUserControl
    {
        #region 命令

        #region BeginCommand

        private bool m_IsBeginEnabled = true;
        public bool IsBeginEnabled { get => m_IsBeginEnabled; private set => Set(ref m_IsBeginEnabled, value); }

        private RelayCommand<DownloadFile> m_BeginCommand;
        public RelayCommand<DownloadFile> BeginCommand => m_BeginCommand ?? (m_BeginCommand = new RelayCommand<DownloadFile>(arg =>
        {
            if (IsBeginEnabled is false)
            {
                return;
            }
            // BeginDownloadTask is called synchronously, so the flag is false only for the
            // duration of that call and is restored before the handler returns.
            IsBeginEnabled = false;
            DownloadTaskManager.BeginDownloadTask(arg, true);
            IsBeginEnabled = true;
        }, false));
        #endregion

        #region CancelCommand

        private bool m_IsCancelEnabled = true;
        public bool IsCancelEnabled { get => m_IsCancelEnabled; private set => Set(ref m_IsCancelEnabled, value); }

        private RelayCommand<DownloadFile> m_CancelCommand;
        public RelayCommand<DownloadFile> CancelCommand => m_CancelCommand ?? (m_CancelCommand = new RelayCommand<DownloadFile>(arg =>
        {
            if (IsCancelEnabled is false)
            {
                return;
            }
            // Proceeds only when the dialog returns true; any other result leaves both the task
            // and the flag unchanged.
            if (Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "取消后将删除已下载的临时文件\n确定需要继续吗？", "温馨提示") is true)
            {
                IsCancelEnabled = false;
                DownloadTaskManager.RemoveDownloadFIle(arg, false);
                IsCancelEnabled = true;
            }
        }, false));
        #endregion

        #region RetryCommand

        private bool m_IsRetryEnabled = true;
        public bool IsRetryEnabled { get => m_IsRetryEnabled; private set => Set(ref m_IsRetryEnabled, value); }

        private RelayCommand<DownloadFile> m_RetryCommand;
        /// <summary>
        /// 重试下载
        /// </summary>
        public RelayCommand<DownloadFile> RetryCommand => m_RetryCommand ?? (m_RetryCommand = new RelayCommand<DownloadFile>(arg =>
        {
            if (IsRetryEnabled is false)
            {
                return;
            }
            IsRetryEnabled = false;
            // Retry starts the task exactly as Begin does, with the same true argument.
            DownloadTaskManager.BeginDownloadTask(arg, true);
            IsRetryEnabled = true;
        }, false));
        #endregion

        #region PauseCommand

        private bool m_IsPauseEnabled = true;
        public bool IsPauseEnabled { get => m_IsPauseEnabled; private set => Set(ref m_IsPauseEnabled, value); }

        private RelayCommand<DownloadFile> m_PauseCommand;
        /// <summary>
        /// 暂停下载
        /// </summary>
        public RelayCommand<DownloadFile> PauseCommand => m_PauseCommand ?? (m_PauseCommand = new RelayCommand<DownloadFile>(async arg =>
        {
            if (IsPauseEnabled is false)
            {
                return;
            }
            // Unlike the other commands, this handler is async. The flag stays false until
            // PauseDownloadTask completes, so any pause request arriving in the meantime is
            // ignored.
            IsPauseEnabled = false;
            await DownloadTaskManager.PauseDownloadTask(arg);
            IsPauseEnabled = true;
        }, false));
        #endregion

        #region BrowseDirectoryCommand

        private RelayCommand<DownloadFile> m_BrowseDirectoryCommand;
        /// <summary>
        /// 浏览文件所在目录
        /// </summary>
        public RelayCommand<DownloadFile> BrowseDirectoryCommand => m_BrowseDirectoryCommand ?? (m_BrowseDirectoryCommand = new RelayCommand<DownloadFile>(arg =>
        {
            string directory = arg.SaveDirectory;
            // Stops when the file has no save directory or the directory cannot be created, so
            // Explorer is never opened on a missing path.
            if (string.IsNullOrWhiteSpace(directory) || Common.CreateDirectory(directory) is false)
            {
                return;
            }
            // The path is wrapped in quotes so that a directory containing spaces reaches Explorer
            // as a single argument.
            Process.Start("explorer.exe", $"\"{directory}\"");
        }, false));
        #endregion

        #region ShowLogCommand

        private RelayCommand<DownloadFile> m_ShowLogCommand;
        public RelayCommand<DownloadFile> ShowLogCommand => m_ShowLogCommand ?? (m_ShowLogCommand = new RelayCommand<DownloadFile>(arg =>
        {
            var window = new DownloadLogWindow();
            // The file is handed to the log view model before ShowDialog, which blocks until the
            // window closes. Setting the owner to the last activated window keeps the log window
            // above it.
            window.GetWindowViewModel<VMDownloadLog>().DownloadFile = arg;
            window.Owner = UIHelper.LastActivatedWindow;
            window.ShowDialog();
        }, false));
        #endregion

        #endregion

        #region 构造函数

        public UIDownloadFile()
        {
            InitializeComponent();
        }
        #endregion

        #region 事件

        private void MenuShowLog_Click(object sender, RoutedEventArgs e)
        {
            ShowLogCommand.Execute(DataContext as DownloadFile);
        }

        private void MenuBrowseDirectory_Click(object sender, RoutedEventArgs e)
        {
            BrowseDirectoryCommand.Execute(DataContext as DownloadFile);
        }

        private void MenuCopyDownloadUrl_Click(object sender, RoutedEventArgs e)
        {
            // Because of the null-conditional, a DataContext that is not a DownloadFile passes a
            // null URL to CopyUrl instead of throwing here.
            Common.CopyUrl((DataContext as DownloadFile)?.Url, false);
        }
        #endregion
    }
}
