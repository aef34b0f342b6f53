/*
 * A user control that shows one DownloadHistory entry, taken from its DataContext, and offers
 * actions on it: play, open the containing folder, copy the URL and delete. Each context-menu
 * handler casts the DataContext and forwards it to the matching command. Each command is created
 * once and then cached. Play and browse check the file system, trying the ts path before the mp4
 * path. They write the results into the item's IsTsFileNotExists and IsDirectoryNotExists flags.
 * ContextMenu_Opened later reads those flags to enable or disable the play and browse menu items.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Toolkits;
using RenmeNo.Models;
using RenmeNo.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using static RenmeNo.ViewModels.VMAlterDialog;

namespace RenmeNo.Controls
{
    /// <summary>
    /// 下载历史
    /// </summary>
    public partial class UIDownloadHistory : BaseUserControl
    {
        /// <summary>
        /// 播放视频命令
        /// </summary>
        private RelayCommand<DownloadHistory> m_PlayCommand;

        /// <summary>
        /// 播放视频命令
        /// </summary>
        public RelayCommand<DownloadHistory> PlayCommand
        {
            get
            {
                // The command is built on the first get and stored in the field, so every later
                // binding and menu handler uses the same instance.
                return m_PlayCommand ?? (m_PlayCommand = new RelayCommand<DownloadHistory>(arg =>
                {
                    if (arg == null) return;

                    // Hit testing stays off while the attempt runs. The finally block turns it
                    // back on for every exit path, including the early returns and any exception.
                    IsHitTestVisible = false;

                    try
                    {
                        //优先考虑ts文件
                        if (!string.IsNullOrEmpty(arg.TsFilePath) && File.Exists(arg.TsFilePath))
                        {
                            // Clearing the flag means ContextMenu_Opened enables the play item the
                            // next time the menu opens.
                            arg.IsTsFileNotExists = false;

                            // With UseShellExecute set to true, the shell opens the video with its
                            // associated application instead of trying to run the file as a
                            // program.
                            Process.Start(new System.Diagnostics.ProcessStartInfo(arg.TsFilePath) { UseShellExecute = true });
                            return;
                        }
                        else if (!string.IsNullOrEmpty(arg.Mp4FilePath) && File.Exists(arg.Mp4FilePath))
                        {
                            arg.IsTsFileNotExists = false;

                            Process.Start(new System.Diagnostics.ProcessStartInfo(arg.Mp4FilePath) { UseShellExecute = true });
                            return;
                        }

                        // This is reached only when neither the ts nor the mp4 file exists.
                        // Setting the flag makes ContextMenu_Opened disable the play item.
                        arg.IsTsFileNotExists = true;

                        Helpers.Common.ShowAlterDialog(AlertDialogType.Info, "视频不存在，请检查文件夹或重新下载！", "温馨提示");
                    }
                    catch (Exception e)
                    {
                        // Errors from the file checks or Process.Start go to the shared handler,
                        // with the command name as context.
                        Helpers.ExceptionHandler.Handle(e, "UIDownloadHistory::PlayCommand", true);
                    }
                    finally
                    {
                        IsHitTestVisible = true;
                    }
                }, false));
            }
        }

        /// <summary>
        /// 浏览所在文件夹命令
        /// </summary>
        private RelayCommand<DownloadHistory> m_BrowseDirectoryCommand;

        /// <summary>
        /// 浏览所在文件夹命令
        /// </summary>
        public RelayCommand<DownloadHistory> BrowseDirectoryCommand
        {
            get
            {
                return m_BrowseDirectoryCommand ?? (m_BrowseDirectoryCommand = new RelayCommand<DownloadHistory>(arg =>
                {
                    if (arg == null) return;

                    IsHitTestVisible = false;

                    try
                    {
                        // The file checks run only when the directory exists. So with the
                        // directory deleted, tsNotExists keeps its initial true, both flags end up
                        // true, and both menu items are disabled.
                        bool directoryNotExists = !Directory.Exists(arg.SaveDirectory);

                        bool tsNotExists = true;

                        string filePath = "";

                        if (!directoryNotExists)
                        {
                            //优先考虑ts文件
                            if (!string.IsNullOrEmpty(arg.TsFilePath) && File.Exists(arg.TsFilePath))
                            {
                                filePath = arg.TsFilePath;

                                tsNotExists = false;
                            }
                            else if (!string.IsNullOrEmpty(arg.Mp4FilePath) && File.Exists(arg.Mp4FilePath))
                            {
                                filePath = arg.Mp4FilePath;

                                tsNotExists = false;

                            }
                        }

                        // Both flags are written before any dialog or explorer call, so the menu
                        // state reflects this check even if opening explorer throws.
                        arg.IsDirectoryNotExists = directoryNotExists;
                        arg.IsTsFileNotExists = tsNotExists;

                        //文件夹不存在
                        if (directoryNotExists)
                        {
                            Helpers.Common.ShowAlterDialog(AlertDialogType.Info, "视频不存在，请检查文件夹或重新下载！", "温馨提示");
                            return;
                        }

                        // When a file was found, it is shown through LibHelper.ExplorerFile.
                        // Otherwise explorer opens the directory itself, with the path quoted so a
                        // path containing spaces stays one argument.
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            LibHelper.ExplorerFile(filePath);
                        }
                        else
                        {
                            Process.Start("explorer.exe", $"\"{arg.SaveDirectory}\"");
                        }

                    }
                    catch (Exception e)
                    {
                        Helpers.ExceptionHandler.Handle(e, "UIDownloadHistory::BrowseDirectoryCommand", true);
                    }
                    finally
                    {
                        IsHitTestVisible = true;
                    }
                }, false));
            }
        }

        /// <summary>
        /// 删除下载记录命令
        /// </summary>
        private RelayCommand<DownloadHistory> m_DeleteCommand;

        /// <summary>
        /// 删除下载记录命令
        /// </summary>
        public RelayCommand<DownloadHistory> DeleteCommand
        {
            get
            {
                // This command does no null or file check of its own. The item goes straight to
                // DownloadHistoryDeleteWindow, and ShowDialog blocks until that window closes.
                return m_DeleteCommand ?? (m_DeleteCommand = new RelayCommand<DownloadHistory>(arg =>
                {
                    var dlg = new DownloadHistoryDeleteWindow("确定要删除该下载记录吗？", "删除下载记录", arg)
                    {
                        Owner = UIHelper.LastActivatedWindow
                    };

                    dlg.ShowDialog();

                }, false));
            }
        }

        public UIDownloadHistory()
        {
            InitializeComponent();
        }


        /// <summary>
        /// 播放视频
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuPlay_Click(object sender, RoutedEventArgs e)
        {
            // The "as" cast turns any non-DownloadHistory DataContext into null, and the command
            // then returns without doing anything.
            PlayCommand?.Execute(this.DataContext as DownloadHistory);
        }

        /// <summary>
        /// 浏览所在文件夹
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuBrowseDirectory_Click(object sender, RoutedEventArgs e)
        {
            BrowseDirectoryCommand?.Execute(this.DataContext as DownloadHistory);
        }

        /// <summary>
        /// 复制下载地址
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuCopyDownloadUrl_Click(object sender, RoutedEventArgs e)
        {
            var downloadItem = this.DataContext as DownloadHistory;
            // When no DownloadHistory is bound, downloadItem is null and a null URL is passed on.
            Helpers.Common.CopyUrl(downloadItem?.Url, true);
        }

        /// <summary>
        /// 删除记录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteCommand?.Execute(this.DataContext as DownloadHistory);
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The menu state comes from flags set by the last play or browse run, not from a fresh
            // file-system check.
            var downloadHistory = this.DataContext as DownloadHistory;

            if (downloadHistory == null)
                return;

            //下载目录不存在
            menuBrowseDirectory.IsEnabled = !downloadHistory.IsDirectoryNotExists;
            menuPlay.IsEnabled = !downloadHistory.IsTsFileNotExists;

        }
    }
}
