/*
 * View model for the new-download dialog: it turns a multi-line link text box into a list of
 * VideoLinkEditInfo entries and turns the selected entries into download tasks. The constructor
 * loads defaults from VMConfig, chooses the download directory and starts a free-space lookup.
 * Each text change goes through LinksTextChangedCommand, which splits the text on
 * Environment.NewLine, cuts it at the configured maximum line count and passes lines with their
 * character offsets to UpdateVideoLinks. UpdateVideoLinks reconciles VideoLinks in place by URL.
 * SaveCommand runs ValidSave, builds DownloadFile objects and hands them to DownloadTaskManager;
 * selecting an entry highlights its line in the text box remembered by the text handler.
 */
using NortaRix.Lib.WPF.Messaging;
using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using NortaRix.Lib.WPF.Helpers;
using System.IO;
using System.Windows.Threading;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// 新建下载任务 - ViewModel
    /// </summary>
    public class VMDownloadInput : NortaRix.Lib.WPF.ViewModels.VMWinBase
    {
        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public VMDownloadInput()
        {
            // The same VMConfig.MaxDownloadQueueCount that is shown here limits the line count in
            // LinksTextChangedCommand and the total task count in ValidSave.
            Watermark = $"添加多个下载链接时，请确保每行只有一个链接\n最多可输入 {VMConfig.MaxDownloadQueueCount} 行链接";
            IsAutoChangeToMp4 = VMConfig.IsAutoChangeToMp4;
            IsTrascodeFps = VMConfig.IsTrascodeFps;
            TrancodeType = VMConfig.TrancodeType;
            if (VMConfig.IsForDefaultDownloadDirectory)
            {
                string userDir = VMConfig.DefaultDownloadDirectory;
                // A configured directory that is blank or no longer exists falls back to the
                // user's Videos folder.
                if (string.IsNullOrWhiteSpace(userDir) || !System.IO.Directory.Exists(userDir))
                    DownloadDirectoryName = System.Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
                else
                    DownloadDirectoryName = userDir;
            }
            else
            {
                // SpecialFolderOption.Create makes the Videos folder if it is missing.
                DownloadDirectoryName = System.Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
            }
            // GetFolderPath can return an empty string, in which case ValidSave refuses to save
            // until a directory is chosen.
            IsShowDownloadDirectoryNameTip = string.IsNullOrEmpty(DownloadDirectoryName);
            // This is an async void call, so the constructor does not wait for SpaceTip to be
            // filled.
            GetHardDiskFreeSpaceInfo();
            // Unsubscribed again in OnFormClosed.
            VideoLinks.CollectionChanged += VideoLinks_CollectionChanged;
        }

        /// <summary>
        /// Shared by all instances; UpdateVideoLinks uses it to accept or reject each trimmed line.
        /// </summary>
        private static HttpUriValidationAttribute m_HttpUriValidation = new HttpUriValidationAttribute(".m3u8");

        /// <summary>
        /// 链接输入框
        /// </summary>
        private TextBox m_TextBox;

        /// <summary>
        /// 是否正在由代码修改输入框文本
        /// </summary>
        private bool m_IsTextBoxChanged;

        #endregion 构造函数

        #region 公开属性

        /// <summary>
        /// 输入框的说明文字
        /// </summary>
        public string Watermark { get; private set; }

        /// <summary>
        /// 下载存储路径
        /// </summary>
        private string m_DownloadDirectoryName;
        /// <summary>
        /// Only the constructor and DownloadDirectoryNameCommand assign this, each followed by a
        /// refresh of the tip flag and free space.
        /// </summary>
        public string DownloadDirectoryName
        {
            get { return m_DownloadDirectoryName; }
            private set { Set(ref m_DownloadDirectoryName, value); }
        }

        /// <summary>
        /// 链接信息列表
        /// </summary>
        public ObservableCollection<VideoLinkEditInfo> VideoLinks { get; } = new ObservableCollection<VideoLinkEditInfo>();

        /// <summary>
        /// 当前选中的文件
        /// </summary>
        private VideoLinkEditInfo m_SelectedVideoLink;
        public VideoLinkEditInfo SelectedVideoLink
        {
            get { return m_SelectedVideoLink; }
            set
            {
                // Set returns true only when the value actually changed, so re-selecting the same
                // entry does not move the caret.
                if (Set(ref m_SelectedVideoLink, value))
                {
                    if (m_TextBox != null && value != null)
                    {
                        // Runs later on the UI thread, so it uses null-conditional calls because
                        // OnFormClosed may have cleared m_TextBox by then.
                        UIHelper.BeginInvokeOnUI(() =>
                        {
                            m_TextBox?.Focus();
                            // StartIndex and Length come from UpdateVideoLinks and cover the whole
                            // untrimmed line of this link.
                            m_TextBox?.Select(value.StartIndex, value.Length);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// 下载存储文件使用说明
        /// </summary>
        private string m_SpaceTip;
        public string SpaceTip
        {
            get { return m_SpaceTip; }
            private set { Set(ref m_SpaceTip, value); }
        }

        /// <summary>
        /// 显示下载存储路径的说明文字
        /// </summary>
        private bool m_IsShowDownloadDirectoryNameTip;
        public bool IsShowDownloadDirectoryNameTip
        {
            get { return m_IsShowDownloadDirectoryNameTip; }
            private set { Set(ref m_IsShowDownloadDirectoryNameTip, value); }
        }

        /// <summary>
        /// 下载mp4文件的设置
        /// </summary>
        private bool m_IsAutoChangeToMp4 = false;
        public bool IsAutoChangeToMp4
        {
            get { return m_IsAutoChangeToMp4; }
            set { Set(ref m_IsAutoChangeToMp4, value); }
        }

        /// <summary>
        /// 是否显示其他内容
        /// </summary>
        private bool m_IsShowExtContent = false;
        /// <summary>
        /// Driven only by VideoLinks_CollectionChanged: true while at least one link entry exists.
        /// </summary>
        public bool IsShowExtContent
        {
            get { return m_IsShowExtContent; }
            private set { Set(ref m_IsShowExtContent, value); }
        }

        /// <summary>
        /// 是否转码60帧
        /// </summary>
        private bool m_IsTrascodeFps = false;
        public bool IsTrascodeFps
        {
            get { return m_IsTrascodeFps; }
            set { Set(ref m_IsTrascodeFps, value); }
        }

        /// <summary>
        /// 转码方式
        /// </summary>
        private TrancodeType m_TrancodeType;

        public TrancodeType TrancodeType
        {
            get { return m_TrancodeType; }
            set { Set(ref m_TrancodeType, value); }
        }

        /// <summary>
        /// 是否显示文本框上方提示文字
        /// </summary>
        private bool m_IsShowTxtTip;
        /// <summary>
        /// Shows TxtTip above the link box; ValidSave uses it for link and selection errors.
        /// </summary>
        public bool IsShowTxtTip
        {
            get { return m_IsShowTxtTip; }
            private set { Set(ref m_IsShowTxtTip, value); }
        }

        /// <summary>
        /// 是否显示下载存储路径下方的提示文字
        /// </summary>
        private bool m_IsShowTxtTip2;
        /// <summary>
        /// Shows TxtTip below the directory field; ValidSave uses it when no directory is set.
        /// </summary>
        public bool IsShowTxtTip2
        {
            get { return m_IsShowTxtTip2; }
            private set { Set(ref m_IsShowTxtTip2, value); }
        }

        /// <summary>
        /// One message string, shared by both tip locations.
        /// </summary>
        private string m_TxtTip;
        public string TxtTip
        {
            get { return m_TxtTip; }
            private set { Set(ref m_TxtTip, value); }
        }

        #endregion 公开属性

        #region 命令

        /// <summary>
        /// 选择文件
        /// </summary>
        private RelayCommand<VideoLinkEditInfo> m_SelectedCommand;
        public RelayCommand<VideoLinkEditInfo> SelectedCommand
        {
            get
            {
                return m_SelectedCommand ?? (m_SelectedCommand = new RelayCommand<VideoLinkEditInfo>(args =>
                {
                    // Goes through the property setter so the text box highlighting is triggered.
                    SelectedVideoLink = args;
                }));
            }
        }

        /// <summary>
        /// 打开选择文件夹窗口
        /// </summary>
        private RelayCommand m_DownloadDirectoryNameCommand;
        public RelayCommand DownloadDirectoryNameCommand
        {
            get
            {
                return m_DownloadDirectoryNameCommand ?? (m_DownloadDirectoryNameCommand = new RelayCommand(() =>
                {
                    string selectedDir = DownloadDirectoryName;
                    // A path that no longer exists opens the dialog at the Videos folder, while a
                    // blank path is passed through as is.
                    if (!string.IsNullOrWhiteSpace(DownloadDirectoryName) && !Directory.Exists(DownloadDirectoryName))
                        selectedDir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
                    using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()
                    {
                        Description = "选择下载存储路径",
                        SelectedPath = selectedDir
                    })
                    {
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                            return;
                        // A path rejected by Common.CheckDirectoryNameLength leaves the previous
                        // directory unchanged.
                        if (!Common.CheckDirectoryNameLength(dialog.SelectedPath))
                            return;
                        DownloadDirectoryName = dialog.SelectedPath;
                        IsShowDownloadDirectoryNameTip = string.IsNullOrEmpty(DownloadDirectoryName);
                        // Refreshes the free-space tip for the newly chosen location.
                        GetHardDiskFreeSpaceInfo();
                    }
                }));
            }
        }

        /// <summary>
        /// 文本改动
        /// </summary>
        private RelayCommand<TextChangedEventArgs> m_LinksTextChangedCommand;
        public RelayCommand<TextChangedEventArgs> LinksTextChangedCommand
        {
            get
            {
                return m_LinksTextChangedCommand ?? (m_LinksTextChangedCommand = new RelayCommand<TextChangedEventArgs>(e =>
                {
                    // m_IsTextBoxChanged is true only while this handler rewrites the text itself,
                    // so the TextChanged raised by that rewrite is ignored here.
                    if (m_IsTextBoxChanged || IsDisposed)
                        return;
                    TextBox t = e.Source as TextBox;
                    // Remembered for ValidSave, for clearing the text and for selection
                    // highlighting.
                    m_TextBox = t;
                    //------------------
                    string split = Environment.NewLine;
                    // Here the value is the maximum number of lines, not a character count.
                    int maxLength = VMConfig.MaxDownloadQueueCount;
                    int lineCount = 0;
                    int i = 0, start = 0, changedIndex = -1, tempstart = 0;
                    var str = t.Text;
                    int strLength = str.Length;
                    bool isEquals = false;
                    List<string> sublines = new List<string>(Math.Max(1, maxLength / 2));
                    List<int> starts = new List<int>(Math.Max(1, maxLength / 2));
                    for (; i < strLength; i++)
                    {
                        var c = str[i];
                        isEquals = false;
                        // Tests whether the separator starts at i; the bounds check makes sure all
                        // of its characters fit before the end of the text.
                        if (c == split[0] && i + split.Length - 1 < str.Length)
                        {
                            isEquals = true;
                            for (int splitIndex = 1; splitIndex < split.Length; splitIndex++)
                            {
                                if (str[i + splitIndex] != split[splitIndex])
                                {
                                    isEquals = false;
                                    break;
                                }
                            }
                        }
                        if (isEquals)
                        {
                            // Example with text "a\r\nbb\r\nc": a match at i=1 gives start=3 and
                            // line Substring(0,1)="a" at offset 0; a match at i=5 gives start=7
                            // and Substring(3,2)="bb" at offset 3; "c" at offset 7 is added after
                            // the loop.
                            start = i + split.Length;
                            var line = str.Substring(tempstart, start - tempstart - split.Length);
                            sublines.Add(line);
                            starts.Add(tempstart);
                            tempstart = start;
                            lineCount++;
                            // With a maximum of 3, scanning stops at the third separator, and
                            // changedIndex marks where the text will be cut so that exactly three
                            // lines remain.
                            if (lineCount >= maxLength)
                            {
                                changedIndex = i;
                                e.Handled = true;
                                break;
                            }
                        }
                    }
                    // When the limiting separator is at index 0, changedIndex is 0 and this branch
                    // is skipped.
                    if (changedIndex > 0 && lineCount >= maxLength)
                    {
                        m_IsTextBoxChanged = true;
                        t.Text = str.Substring(0, changedIndex);
                        t.Select(t.Text.Length, 0);
                        // The caret goes to the end of the shortened text and the guard is
                        // released, so later user edits are handled again.
                        m_IsTextBoxChanged = false;
                    }
                    else if (str.Length > 0 && tempstart < str.Length)
                    {
                        // Text after the last separator becomes the final line; text ending in a
                        // separator adds no empty line.
                        sublines.Add(str.Substring(tempstart, str.Length - tempstart));
                        starts.Add(tempstart);
                    }
                    //------------------
                    UpdateVideoLinks(sublines, starts);
                    sublines.Clear();
                    starts.Clear();
                }));
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        private RelayCommand m_SaveCommand;
        public RelayCommand SaveCommand
        {
            get
            {
                return m_SaveCommand ?? (m_SaveCommand = new RelayCommand(async () =>
                {
                    IEnumerable<DownloadFile> newTasks = null;
                    try
                    {
                        // ValidSave can also remove links that already exist as tasks, so
                        // GetNewDownloadFiles sees only the remaining ones.
                        if (!ValidSave())
                            return;
                        IsBusy = true;
                        // Only the transcode type is copied back to VMConfig before saving.
                        VMConfig.TrancodeType = TrancodeType;
                        await VMConfig.Save();
                        // Being an iterator, it runs again on each enumeration, so the catch
                        // block's loop builds fresh DownloadFile objects to find the save
                        // directories.
                        newTasks = GetNewDownloadFiles();
                        await DownloadTaskManager.AddDownloadFiles(newTasks);
                        await System.Threading.Tasks.Task.Delay(100);
                        // Other listeners learn of the new tasks through this messenger token.
                        Messenger.Default.Send(string.Empty, MessengerTokens.AddNewDownloadTask);
                        DialogResult = true;
                    }
                    catch (Exception ex)
                    {
                        // Still null when the failure happened before the tasks were built, and
                        // then no directories are removed.
                        if (newTasks != null)
                        {
                            foreach (var item in newTasks)
                                LibHelper.DeleteDirectory(item.SaveDirectory);
                        }
                        ExceptionHandler.Handle(ex, "VMDownloadConfirm::OnSave", true);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }));
            }
        }

        /// <summary>
        /// 获取要添加的下载任务
        /// </summary>
        /// <returns></returns>
        private IEnumerable<DownloadFile> GetNewDownloadFiles()
        {
            // Tasks follow the order of VideoLinks, and only selected entries become tasks.
            foreach (var link in VideoLinks)
            {
                if (link.IsSelected)
                    yield return Common.NewDownloadFile(link, this.DownloadDirectoryName, this.IsAutoChangeToMp4, this.IsTrascodeFps);
            }
        }

        #endregion 命令

        #region 辅助函数

        /// <summary>
        /// 验证提交内容
        /// </summary>
        /// <returns></returns>
        private bool ValidSave()
        {
            // Both tips are hidden first; the checks run in order and the first failure sets its
            // message and returns false.
            IsShowTxtTip = false;
            IsShowTxtTip2 = false;
            TextBox t = m_TextBox;
            if (VideoLinks.Count < 1)
            {
                TxtTip = "请输入m3u8地址";
                IsShowTxtTip = true;
                return false;
            }
            if (!VideoLinks.Any(a => a.IsSelected))
            {
                TxtTip = "未选择下载任务";
                IsShowTxtTip = true;
                return false;
            }
            if (IsShowDownloadDirectoryNameTip)
            {
                TxtTip = "请选择下载存储路径";
                IsShowTxtTip2 = true;
                return false;
            }
            // Without a text box captured by a text change there is nothing to save, and no
            // message is shown.
            if (t == null)
                return false;
            int existsCount = DownloadTaskManager.DownloadFileList.Count;
            int willCreatNewTasks = VideoLinks.Where(w => w.IsSelected).Count();
            // Example: 8 existing tasks plus 3 selected links with a maximum of 10 gives 11, so
            // saving is refused.
            if (willCreatNewTasks + existsCount > VMConfig.MaxDownloadQueueCount)
            {
                IsBusy = false;
                // 添加的下载项将超过最大可处理的任务数
                Common.ShowOverFlowDownloadTaskTip(existsCount, willCreatNewTasks);
                return false;
            }
            List<VideoLinkEditInfo> sameTasks = new List<VideoLinkEditInfo>();
            foreach (var link in VideoLinks)
            {
                if (link.IsSelected && DownloadTaskManager.ExistsDownloadTask(link.Url))
                    sameTasks.Add(link);
            }
            // Since at least one link is selected at this point, equality means every selected
            // link is already a task.
            if (sameTasks.Count == VideoLinks.Where(w => w.IsSelected).Count())
            {
                IsBusy = false;
                // 已存在相同的下载任务....
                Common.ShowExistsDownloadTaskTip();
                VideoLinks.Clear();
                // Clearing the text raises TextChanged, which re-parses the now empty box.
                t.Text = string.Empty;
                return false;
            }
            else if (sameTasks.Count > 0)
            {
                // Only the duplicate entries are dropped and saving continues; the text box still
                // shows their lines.
                foreach (var item in sameTasks)
                    VideoLinks.Remove(item);
            }
            return true;
        }

        /// <summary>
        /// 链接信息列表改变事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VideoLinks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Move and Replace leave the count unchanged, so only these three actions can change
            // visibility.
            if (e.Action == NotifyCollectionChangedAction.Add
                || e.Action == NotifyCollectionChangedAction.Remove
                || e.Action == NotifyCollectionChangedAction.Reset)
                IsShowExtContent = VideoLinks.Count > 0;
        }

        protected override void OnFormClosed()
        {
            // Unhooked before Clear so that clearing does not update IsShowExtContent on a closed
            // form.
            VideoLinks.CollectionChanged -= VideoLinks_CollectionChanged;
            VideoLinks.Clear();
            m_TextBox = null;
        }

        /// <summary>
        /// 获取硬盘剩余空间
        /// </summary>
        private async void GetHardDiskFreeSpaceInfo()
        {
            // The result is assigned whenever the lookup finishes, and the call is not awaited by
            // its callers.
            SpaceTip = await Common.GetHardDiskFreeSpaceInfo(this.DownloadDirectoryName, "剩余:{1}");
        }

        /// <summary>
        /// 添加或更新视频
        /// </summary>
        /// <param name="lines"></param>
        /// <param name="indexs"></param>
        private void UpdateVideoLinks(List<string> lines, List<int> indexs)
        {
            // The first pass keeps each line that is non-empty after trimming, passes the
            // validator, is not a repeat of an earlier line and has a file name; validIndexs
            // stores line numbers, not character offsets.
            string url = null;
            List<int> validIndexs = new List<int>(indexs.Count);
            List<string> validUrls = new List<string>(lines.Count);
            for (int i = 0; i < lines.Count; i++)
            {
                url = lines[i].Trim();
                if (url.Length == 0 || !m_HttpUriValidation.Valid(url, false))
                    continue;
                if (validUrls.Any(a => string.Equals(a, url)))
                    continue;
                if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(url)))
                    continue;
                validIndexs.Add(i);
                validUrls.Add(url);
            }

            // With no usable line, the whole list is emptied.
            if (validIndexs.Count < 1)
            {
                validUrls.Clear();
                validIndexs.Clear();
                VideoLinks.Clear();
                return;
            }
            VideoLinkEditInfo item;
            int validIndex = -1;
            int realIndex = -1;
            // The second pass makes VideoLinks[i] hold the i-th valid URL, reusing existing
            // entries so that their selection state is kept.
            for (int i = 0; i < validIndexs.Count; i++)
            {
                realIndex = validIndexs[i];
                url = validUrls[i];
                item = VideoLinks.FirstOrDefault(a => string.Equals(a.Url, url));
                if (item != null)//有重复值
                {
                    validIndex = VideoLinks.IndexOf(item);
                    // Already in place: only the offsets are refreshed, and an edited name is
                    // kept.
                    if (validIndex == i)
                    {
                        item.StartIndex = indexs[realIndex];
                        // Uses the untrimmed line length so the highlight covers the whole line,
                        // spaces included.
                        item.Length = lines[realIndex].Length;
                        continue;
                    }
                    // Example: VideoLinks [A,B] with new order [B,A]: at i=0, B is found at 1 and
                    // moved to 0, and its name is reset; at i=1, A is already in place.
                    VideoLinks.Swap(validIndex, i);
                    item.EditingName = LibHelper.LimitFileName(Path.GetFileNameWithoutExtension(url), 80);
                    item.StartIndex = indexs[realIndex];
                    item.Length = lines[realIndex].Length;
                    continue;
                }
                // New entries start selected, named after the URL's file name cut to 80
                // characters.
                item = new VideoLinkEditInfo();
                item.IsSelected = true;
                item.Url = url;
                item.EditingName = LibHelper.LimitFileName(Path.GetFileNameWithoutExtension(url), 80);
                item.StartIndex = indexs[realIndex];
                item.Length = lines[realIndex].Length;
                // Appends when i is past the end, otherwise inserts so later entries shift down.
                if (i >= VideoLinks.Count)
                {
                    VideoLinks.Add(item);
                    continue;
                }
                VideoLinks.Insert(i, item);
            }
            validUrls.Clear();
            // Positions 0 to n-1 now hold the valid URLs, so any entries beyond them are stale and
            // are removed from the end.
            if (VideoLinks.Count > validIndexs.Count)
            {
                int count = VideoLinks.Count - validIndexs.Count;
                for (int i = 0; i < count; i++)
                    VideoLinks.RemoveAt(VideoLinks.Count - 1);
            }
        }

        #endregion 辅助函数
    }
}
