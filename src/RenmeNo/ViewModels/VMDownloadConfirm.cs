/*
 * Drives a download confirmation window. The constructor copies download options from VMConfig and
 * chooses the folder: the saved default when that option is on and the folder exists, otherwise My
 * Videos. OnLoaded runs on a background task. It reads free disk space and builds the title and
 * video count from VideoCollection and VideoType, so both must be set before the window loads.
 * DownloadDirectoryNameCommand lets the user pick another folder. SaveCommand runs OnSave, which
 * checks the folder, saves the configuration, creates and queues download tasks, announces them
 * and closes the window with a true result, deleting the tasks' folders if a step fails.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Messaging;
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenmeNo.ViewModels
{
    public class VMDownloadConfirm : VMWinBase
    {
        bool m_IsForDefaultDownloadDirectory;
        bool m_IsSingle;
        bool m_IsAutoChangeToMp4;
        string m_Cover;
        int m_VideoCount;
        string m_DownloadDirectoryName;
        string m_SpaceTip;
        string m_VideoTilte;
        bool m_IsDownloadDirectoryNameTip;
        bool m_IsTrascodeFps;
        TrancodeType m_TrancodeType;
        RelayCommand m_DownloadDirectoryNameCommand;
        RelayCommand m_SaveCommand;

        /// <summary>
        /// For a single video this decides the title. A replay type adds its description in
        /// parentheses. A null value makes IsSingle depend on whether both download URLs are
        /// present.
        /// </summary>
        internal VideoType? VideoType { get; set; }

        /// <summary>
        /// Must be non-null before OnLoaded runs, because it is counted and enumerated there. It is
        /// set to null when the window closes.
        /// </summary>
        internal IEnumerable<VideoInfo> VideoCollection { get; set; }

        /// <summary>
        /// 是否设置为下次不再询问并更改为默认设置
        /// </summary>
        public bool IsForDefaultDownloadDirectory
        {
            get => m_IsForDefaultDownloadDirectory;
            set => Set(ref m_IsForDefaultDownloadDirectory, value);
        }

        /// <summary>
        /// Set only by OnLoaded and passed to Common.GetNewDownloadFiles, so its value shapes which
        /// download files are created.
        /// </summary>
        public bool IsSingle
        {
            get => m_IsSingle;
            private set => Set(ref m_IsSingle, value);
        }

        /// <summary>
        /// 是否自动变更为Mp4后缀
        /// </summary>
        public bool IsAutoChangeToMp4
        {
            get => m_IsAutoChangeToMp4;
            set => Set(ref m_IsAutoChangeToMp4, value);
        }

        public string Cover
        {
            get => m_Cover;
            private set => Set(ref m_Cover, value);
        }

        public int VideoCount
        {
            get => m_VideoCount;
            private set => Set(ref m_VideoCount, value);
        }

        public string DownloadDirectoryName
        {
            get => m_DownloadDirectoryName;
            private set => Set(ref m_DownloadDirectoryName, value);
        }

        public string SpaceTip
        {
            get => m_SpaceTip;
            private set => Set(ref m_SpaceTip, value);
        }

        public string VideoTilte
        {
            get => m_VideoTilte;
            private set => Set(ref m_VideoTilte, value);
        }

        public bool IsDownloadDirectoryNameTip
        {
            get => m_IsDownloadDirectoryNameTip;
            private set => Set(ref m_IsDownloadDirectoryNameTip, value);
        }

        /// <summary>
        /// 转码帧率
        /// </summary>
        public bool IsTrascodeFps
        {
            get => m_IsTrascodeFps;
            set => Set(ref m_IsTrascodeFps, value);
        }

        /// <summary>
        /// 转码配置
        /// </summary>
        public TrancodeType TrancodeType
        {
            get => m_TrancodeType;
            set => Set(ref m_TrancodeType, value);
        }

        public RelayCommand DownloadDirectoryNameCommand
        {
            get => m_DownloadDirectoryNameCommand ??= new RelayCommand(() =>
            {
                string defaultFolder = DownloadDirectoryName;
                // When the current folder is non-blank but no longer exists, the dialog starts at
                // My Videos instead, which the Create option makes if it is missing.
                if (!string.IsNullOrWhiteSpace(DownloadDirectoryName) && !System.IO.Directory.Exists(DownloadDirectoryName))
                {
                    defaultFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
                }

                // The using declaration disposes the dialog when the lambda returns, including on
                // the early returns below.
                using var fbd = new FolderBrowserDialog
                {
                    Description = "选择下载存储路径",
                    SelectedPath = defaultFolder
                };
                if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                string selectedPath = fbd.SelectedPath;
                // A path that fails Common.CheckDirectoryNameLength is dropped, and the previous
                // folder and space tip stay as they were.
                if (!Common.CheckDirectoryNameLength(selectedPath))
                {
                    return;
                }
                DownloadDirectoryName = selectedPath;
                // After a valid selection the empty-path tip is recomputed and the free-space text
                // is refreshed for the new drive.
                IsDownloadDirectoryNameTip = string.IsNullOrEmpty(DownloadDirectoryName);
                GetHardDiskFreeSpaceInfo();
            });
        }

        public RelayCommand SaveCommand
        {
            get => m_SaveCommand ??= new RelayCommand(OnSave);
        }

        public VMDownloadConfirm()
        {
            IsAutoChangeToMp4 = VMConfig.IsAutoChangeToMp4;
            IsTrascodeFps = VMConfig.IsTrascodeFps;
            TrancodeType = VMConfig.TrancodeType;
            if (VMConfig.IsForDefaultDownloadDirectory)
            {
                string folder = VMConfig.DefaultDownloadDirectory;
                // The saved default is used only when it is non-blank and still exists on disk.
                DownloadDirectoryName = string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder) ?
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos, System.Environment.SpecialFolderOption.Create) : folder;
            }
            else
            {
                DownloadDirectoryName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos, System.Environment.SpecialFolderOption.Create);
            }
            IsDownloadDirectoryNameTip = string.IsNullOrEmpty(DownloadDirectoryName);
        }

        async void OnSave()
        {
            // In both checks the save stops here. A true answer only reopens the folder picker, so
            // the user has to press save again after choosing.
            if (string.IsNullOrWhiteSpace(DownloadDirectoryName))
            {
                bool? result = Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "请选择下载存储路径！", "温馨提示");
                if (result == true)
                {
                    DownloadDirectoryNameCommand?.Execute(null);
                }
                return;
            }
            if (!System.IO.Directory.Exists(DownloadDirectoryName))
            {
                bool? result = Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "选择的路径已经不存在\n请重新选择！", "温馨提示");
                if (result == true)
                {
                    DownloadDirectoryNameCommand?.Execute(null);
                }
                return;
            }

            // IsBusy stays true for the whole save and is reset in finally, even when a step
            // throws.
            IsBusy = true;

            IEnumerable<DownloadFile>? newTasks = null;
            try
            {
                // The chosen folder becomes the default only when the user ticked the option. Of
                // the other options, only TrancodeType is written back to VMConfig before saving.
                if (IsForDefaultDownloadDirectory)
                {
                    VMConfig.DefaultDownloadDirectory = DownloadDirectoryName;
                    VMConfig.IsForDefaultDownloadDirectory = true;
                }

                VMConfig.TrancodeType = TrancodeType;
                //保存配置
                await VMConfig.Save();

                //任务集合
                newTasks = Common.GetNewDownloadFiles(IsSingle, VideoType, DownloadDirectoryName, IsAutoChangeToMp4, IsTrascodeFps, VideoCollection);

                //添加并启动任务
                await DownloadTaskManager.AddDownloadFiles(newTasks);

                await Task.Delay(100);

                Messenger.Default.Send("", MessengerTokens.AddNewDownloadTask);

                DialogResult = true;
            }
            catch (Exception ex)
            {
                // newTasks is non-null only if Common.GetNewDownloadFiles returned, so folders are
                // deleted only when queuing or a later step failed. Each task's SaveDirectory is
                // removed.
                if (newTasks is not null)
                {
                    foreach (var item in newTasks)
                    {
                        LibHelper.DeleteDirectory(item.SaveDirectory);
                    }
                }
                // The true argument is passed here, while the timer refresh passes false. The
                // window stays open because DialogResult is not set.
                ExceptionHandler.Handle(ex, $"{nameof(VMDownloadConfirm)}::{nameof(OnSave)}", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        protected override void OnFormClosed()
        {
            // Drops the reference to the video collection when the window closes.
            VideoCollection = null;
            //无需在此保存配置
        }

        protected override void OnLoaded()
        {
            // Work runs on a thread-pool task. The continuation runs only when it faults, and it
            // logs the exception, which would otherwise go unobserved.
            Task.Factory.StartNew(() =>
            {
                //容量
                GetHardDiskFreeSpaceInfo();

                bool isSigle = true;
                if (VideoCollection.Count() == 1)
                {
                    //单视频
                    VideoInfo videoInfo = VideoCollection.First();
                    Cover = videoInfo.Cover;

                    //按钮点击过来的
                    if (VideoType is null)
                    {
                        // With no VideoType, a single video counts as single only when at least
                        // one of its two URLs is blank. If both are present it falls through to
                        // the combined title below.
                        isSigle = string.IsNullOrWhiteSpace(videoInfo.OriginalDownloadUrl) || string.IsNullOrWhiteSpace(videoInfo.CutDownloadUrl);
                    }
                }
                else
                {
                    isSigle = false;
                }

                IsSingle = isSigle;
                if (isSigle)
                {
                    VideoCount = 1;
                    //按钮点击过来的
                    if (VideoType is not null)
                    {
                        if (VideoType == Models.Enums.VideoType.OriginalReplay || VideoType == Models.Enums.VideoType.CutReplay)
                        {
                            // The name is cut by LibHelper.LimitString to a limit of 20, then the
                            // replay type's description is appended in full-width parentheses.
                            VideoTilte = LibHelper.LimitString(VideoCollection.First().Name, 20) + "（" + LibHelper.GetEnumDes(VideoType.Value) + "）";
                            return;
                        }
                    }
                    VideoTilte = LibHelper.LimitString(VideoCollection.First().Name, 20) ?? "";
                }
                else
                {
                    //组合
                    var sb = new System.Text.StringBuilder(153);
                    // count tracks every selected download, even after the title stops growing, so
                    // VideoCount can be larger than the number of names shown.
                    int count = 0;
                    bool isFinished = false;
                    foreach (VideoInfo item in VideoCollection)
                    {
                        // Once the title reaches 150 characters, "..." is appended once and no
                        // more names are added. This is why the builder starts with a capacity of
                        // 153.
                        if (!isFinished && sb.Length >= 150)
                        {
                            sb.Append("...");
                            isFinished = true;
                        }
                        // A GambitVideoInfo can add up to two entries, one for each selected
                        // replay link, while any other video adds one. For example, two such items
                        // with both links selected give a count of 4.
                        if (item is GambitVideoInfo info)
                        {
                            if (Common.IsSelectedDownloadUrl(item, DownloadLinkType.OriginalReplay))
                            {
                                if (!isFinished)
                                {
                                    sb.Append('/').Append(LibHelper.LimitString(info.Name, 7) + "（" + LibHelper.GetEnumDes(Models.Enums.VideoType.OriginalReplay) + "）");
                                }
                                count++;
                            }
                            if (Common.IsSelectedDownloadUrl(item, DownloadLinkType.CutReplay))
                            {
                                if (!isFinished)
                                {
                                    sb.Append('/').Append(LibHelper.LimitString(info.Name, 7) + "（" + LibHelper.GetEnumDes(Models.Enums.VideoType.CutReplay) + "）");
                                }
                                count++;
                            }
                        }
                        else
                        {
                            if (!isFinished)
                            {
                                sb.Append('/').Append(LibHelper.LimitString(item.Name, 7));
                            }
                            count++;
                        }
                    }
                    // Every entry starts with '/', so removing the first character strips the
                    // leading separator.
                    VideoTilte = sb.Remove(0, 1).ToString();
                    VideoCount = count;
                }
            }).ContinueWith(t => LibHelper.LogFatal(t.Exception, $"{nameof(VMDownloadConfirm)}::{nameof(OnLoaded)}"), TaskContinuationOptions.OnlyOnFaulted);
        }

        private async void GetHardDiskFreeSpaceInfo()
        {
            // The format string receives the drive and the free space. Because the method is async
            // void, callers do not wait for SpaceTip to update.
            SpaceTip = await Common.GetHardDiskFreeSpaceInfo(DownloadDirectoryName, "{0}盘剩余空间：{1}");
        }
    }
}
