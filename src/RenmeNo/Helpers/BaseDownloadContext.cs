/*
 * Wraps one m3u8 download run by the native M3U8Wrapper library and mirrors its status into
 * bindable properties. Start launches a background thread that calls runM3u8Download, and the
 * native side reports events back through ProcessM3u8DownloadMessage, which updates State,
 * Progress, Speed and Error and decides between retrying and failing. When progress reaches 100, a
 * pool task moves the temp file, plus an optional mp4, into a unique save folder and then calls
 * the abstract DeleteData and Save. Most property setters copy their value into the attached
 * DownloadFile when one is set. SyncObject serialises state changes made from callback threads.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using RenmeNo.Models;
using RenmeNo.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// Derived classes supply Save, SaveProgress, DeleteData and OnError. A TaskId of 0 can only
    /// come from the single-argument constructor, which attaches no DownloadFile. Such a task
    /// deletes its temp directory on URI change, cancel and completion, while other tasks keep
    /// theirs.
    /// </summary>
    public abstract class BaseDownloadContext : DataErrorObservableObject
    {
        /// <summary>
        /// Lock taken by ProcessM3u8DownloadMessage around State, Speed, Progress and failure
        /// handling, because native events can arrive on threads other than the UI thread.
        /// </summary>
        public object SyncObject { get; } = new object();
        public DownloadFile DownloadFile { get; private set; }
        /// <summary>
        /// Stays -1 until a constructor assigns it. Pause and the failure path skip every native
        /// pause, stop and cleanup call when it is -1, and 0 is passed to runM3u8Download as a
        /// flag.
        /// </summary>
        public int TaskId { get; private set; } = -1;
        /// <summary>
        /// Buffer for log lines once the immediate-send budget in SendMessageAction is used up. It
        /// is flushed when it reaches 500 characters or on a clearing call.
        /// </summary>
        private StringBuilder m_MsgCached;
        /// <summary>
        /// Running count of characters sent since the last flush. Up to 300 of them go out line by
        /// line before buffering starts.
        /// </summary>
        private int m_CachedLength;
        /// <summary>
        /// Receives log text and a flag that is true for error messages and false for progress
        /// chatter.
        /// </summary>
        private Action<string, bool> m_MessageAction;
        /// <summary>
        /// Guard against handling a progress-100 event twice; separate from m_IsSuccessful, which
        /// backs the public IsSuccessful.
        /// </summary>
        private bool m_isSuccessful;
        /// <summary>
        /// Holds SaveDirectoryName from before the progress-100 handler redirects it to a GUID
        /// subfolder. TempMoveToSaveFilePath reads it and then clears it.
        /// </summary>
        private string m_OriginalSaveDirectoryName;
        /// <summary>
        /// True while Retry is waiting. Start, Pause and Cancel clear it, so a pending retry gives
        /// up after its delay.
        /// </summary>
        private bool m_IsRetring;
        private int m_RetryCount = 0;
        private double m_TaskbarItemProgressValue = 0;
        private string m_Error;
        private TaskbarItemProgressState m_TaskbarItemProgressState;
        private bool m_IsAutoChangeToMp4;
        private bool m_IsTrascodeFps;
        private Models.Enums.TrancodeType m_TrancodeType;

        /// <summary>
        /// Range 0 to 1, derived from Progress in its setter, for example Progress 45 gives 0.45.
        /// </summary>
        public double TaskbarItemProgressValue { get => m_TaskbarItemProgressValue; private set => Set(ref m_TaskbarItemProgressValue, value); }
        /// <summary>
        /// Changes are copied to DownloadFile.Error only when the value actually differs.
        /// </summary>
        public override string Error
        {
            get => m_Error;
            protected set
            {
                if (Set(ref m_Error, value))
                {
                    if (DownloadFile != null) DownloadFile.Error = value;
                }
            }
        }
        /// <summary>
        /// Set only by the State setter: Running gives Normal, Pause gives Paused, Fail gives Error
        /// and Stop gives None.
        /// </summary>
        public TaskbarItemProgressState TaskbarItemProgressState { get => m_TaskbarItemProgressState; private set => Set(ref m_TaskbarItemProgressState, value); }
        public bool IsAutoChangeToMp4 { get => m_IsAutoChangeToMp4; set => Set(ref m_IsAutoChangeToMp4, value); }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsTrascodeFps { get => m_IsTrascodeFps; internal set => Set(ref m_IsTrascodeFps, value); }
        [Newtonsoft.Json.JsonIgnore]
        public Models.Enums.TrancodeType TrancodeType { get => m_TrancodeType; internal set => Set(ref m_TrancodeType, value); }
        /// <summary>
        /// Path of the file the native download writes to. Start builds it under a GUID folder
        /// inside "~temp" on the save drive.
        /// </summary>
        public string TempFilePath { get; set; }
        private string m_DownloadUri;
        private bool m_IsSuccessful;
        private string m_SaveDirectoryName;
        private string m_SaveFilePath;
        private string m_Mp4FilePath;
        private int m_Progress;
        private double m_Speed;
        private string m_SpeedUnit;
        private bool m_IsCanChangeState;
        /// <summary>
        /// Text shown instead of any error message that contains "403".
        /// </summary>
        private string errorStr = "当前直播暂不支持下载回放，请联系示例直播客服";

        [HttpUriValidation(".m3u8")]
        public string DownloadUri
        {
            get => m_DownloadUri;
            set
            {
                // Input is trimmed and then URL-decoded, so a pasted "%3A" becomes ":". Empty or
                // whitespace input stays unchanged apart from trimming.
                value = value?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    value = HttpUtility.UrlDecode(value);
                }
                // Only for TaskId 0, a change to a different URI (ignoring case) discards the old
                // temp folder on a pool thread. The path is copied to a local first because
                // TempFilePath is cleared before the deletion runs, which makes the next Start
                // create a fresh folder.
                if (TaskId == 0 && !string.IsNullOrWhiteSpace(m_DownloadUri) && !string.Equals(m_DownloadUri, value, StringComparison.OrdinalIgnoreCase))
                {
                    var tempFilePath = TempFilePath;
                    Task.Factory.StartNew(() => DeleteTempDirectory(tempFilePath));
                    TempFilePath = "";
                }
                Set(ref m_DownloadUri, value);
            }
        }
        public bool IsSuccessful { get => m_IsSuccessful; set => Set(ref m_IsSuccessful, value); }
        public string SaveDirectoryName
        {
            get => m_SaveDirectoryName;
            set
            {
                if (Set(ref m_SaveDirectoryName, value))
                {
                    if (DownloadFile != null) DownloadFile.SaveDirectory = value;
                }
            }
        }

        [RequireValidation("请选择存储位置！")]
        public string SaveFilePath
        {
            get => m_SaveFilePath;
            set
            {
                if (Set(ref m_SaveFilePath, value))
                {
                    if (DownloadFile != null) DownloadFile.TsFilePath = value;
                }
            }
        }
        public string Mp4FilePath
        {
            get => m_Mp4FilePath;
            set
            {
                if (Set(ref m_Mp4FilePath, value))
                {
                    if (DownloadFile != null) DownloadFile.Mp4FilePath = value;
                }
            }
        }
        /// <summary>
        /// DownloadFile and SaveProgress are updated only while DownloadFile.Progress is below 100.
        /// After a finished file is recorded, values such as Cancel's 0 change just this object and
        /// the taskbar.
        /// </summary>
        public int Progress
        {
            get => m_Progress;
            set
            {
                if (Set(ref m_Progress, value))
                {
                    if (DownloadFile != null)
                    {
                        if (DownloadFile.Progress < 100)
                        {
                            DownloadFile.Progress = value;

                            DownloadTaskManager.RefreshTotalProgress();
                            SaveProgress();
                        }
                    }

                    TaskbarItemProgressValue = value * 0.01;
                }
            }
        }
        public double Speed
        {
            get => m_Speed;
            set
            {
                if (Set(ref m_Speed, value))
                {
                    if (DownloadFile != null) DownloadFile.Speed = value;
                }
            }
        }
        public string SpeedUnit
        {
            get => m_SpeedUnit;
            set
            {
                if (Set(ref m_SpeedUnit, value))
                {
                    if (DownloadFile != null) DownloadFile.SpeedUnit = value;
                }
            }
        }
        private Status m_State = Status.Stop;
        /// <summary>
        /// Compose, TransCode and Successful leave the taskbar state as it was.
        /// </summary>
        public Status State
        {
            get => m_State;
            set
            {
                if (Set(ref m_State, value))
                {
                    if (DownloadFile != null)
                        DownloadFile.State = value;
                    if (value == Status.Running)
                        TaskbarItemProgressState = TaskbarItemProgressState.Normal;
                    else if (value == Status.Pause)
                        TaskbarItemProgressState = TaskbarItemProgressState.Paused;
                    else if (value == Status.Fail)
                        TaskbarItemProgressState = TaskbarItemProgressState.Error;
                    else if (value == Status.Stop)
                        TaskbarItemProgressState = TaskbarItemProgressState.None;
                }
            }
        }
        public bool IsCanChangeState
        {
            get => m_IsCanChangeState;
            set
            {
                if (Set(ref m_IsCanChangeState, value))
                {
                    if (DownloadFile != null)
                        DownloadFile.IsCanChangeState = value;
                }
            }
        }

        /// <summary>
        /// Thread that runs RunM3u8Download. Start and Retry replace it, and DisposeThread only
        /// drops the reference.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Removes the folder that contains the temp file, only for TaskId 0. A folder that exists
        /// but cannot be deleted is handed to UnholdTempDirectoryManager instead.
        /// </summary>
        private void DeleteTempDirectory(string tempFilePath)
        {
            if (!string.IsNullOrWhiteSpace(tempFilePath) && TaskId == 0)
            {
                tempFilePath = Path.GetDirectoryName(tempFilePath);
                if (Directory.Exists(tempFilePath) && !tempFilePath.DeleteDirectory())
                {
                    UnholdTempDirectoryManager.Enqueue(tempFilePath);
                }
            }
        }
        /// <summary>
        /// Returns false on any exception rather than throwing, so callers can turn it into a Fail
        /// state.
        /// </summary>
        private bool CreateDirectory(string dir)
        {
            try
            {
                var di = Directory.CreateDirectory(dir);
                return di?.Exists ?? false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Each failure path sets Fail and an Error text, deletes the temp folder for TaskId 0,
        /// calls OnError and returns false. The temp file and the free space on the target drive
        /// are checked first, then a unique target folder or file name is chosen, then the file is
        /// moved.
        /// </summary>
        private bool TempMoveToSaveFilePath()
        {
            var tempFilePath = TempFilePath; //如果是连续下载的时候，TempFilePath可能会被删除了
            var isAutoToMp4 = IsAutoChangeToMp4; //同上
            var saveFilePath = SaveFilePath;//同上
            if (string.IsNullOrWhiteSpace(tempFilePath) || !File.Exists(tempFilePath))
            {
                State = Status.Fail;
                Error = "下载失败，视频合成失败";
                DeleteTempDirectory(tempFilePath);
                OnError();
                return false;
            }

            // Despite its name, this is the directory of SaveFilePath, the destination rather than
            // the temp location.
            var tempDirectory = Path.GetDirectoryName(SaveFilePath);
            if (!Directory.Exists(tempDirectory))
            {
                if (!CreateDirectory(tempDirectory))
                {
                    State = Status.Fail;
                    Error = "下载失败，保存目录 " + tempDirectory + " 创建失败！";
                    DeleteTempDirectory(tempFilePath);
                    OnError();
                    return false;
                }
            }

            // Sum of the temp file size and, if present, the converted mp4 size, used by the
            // free-space check below.
            long needSpace = 0;
            var fileInfo = new FileInfo(tempFilePath);
            if (!fileInfo.Exists)
            {
                State = Status.Fail;
                Error = "下载失败，视频合成失败";
                DeleteTempDirectory(tempFilePath);
                OnError();
                return false;
            }
            needSpace += fileInfo.Length;
            // The converted file is looked for next to the temp file, for example
            // X:\~temp\abc\temp.ts gives temp.mp4. If it is missing, only an error message is sent
            // and the move continues without it.
            string mp4FilePath = isAutoToMp4 ? Path.ChangeExtension(tempFilePath, ".mp4") : "";
            if (isAutoToMp4)
            {
                fileInfo = new FileInfo(mp4FilePath);
                if (!fileInfo.Exists)
                {
                    SendErrorMessageAction("转换mp4失败");
                    Mp4FilePath = mp4FilePath = "";
                }
                else
                {
                    needSpace += fileInfo.Length;
                }
            }

            // The first character of each path is taken as the drive letter. Free space is checked
            // only when the drives differ, because a same-drive move needs no extra room. The
            // target drive must report more than needSpace plus 1024.
            if (!tempFilePath.Substring(0, 1).Equals(saveFilePath.Substring(0, 1), StringComparison.OrdinalIgnoreCase)
                && saveFilePath.Substring(0, 1).GetHardDiskFreeSpace() <= (needSpace + 1024)
                )
            {
                State = Status.Fail;
                Error = saveFilePath.Substring(0, 1).ToUpper() + "盘的磁盘空间不足";
                DeleteTempDirectory(tempFilePath);
                OnError();
                return false;
            }


            // With a DownloadFile, a new unique folder named after the save file is created under
            // the original directory, falling back to a NewId folder name when the path would
            // exceed MaxFilePathLength minus MaxFileNameLength. The file takes video.Name, limited
            // to 80 characters, with SaveFilePath's extension.
            var video = DownloadFile;
            if (video != null)
            {
                // Falls back to the current SaveDirectoryName when the progress-100 handler did
                // not record an original directory.
                if (string.IsNullOrWhiteSpace(m_OriginalSaveDirectoryName))
                {
                    m_OriginalSaveDirectoryName = SaveDirectoryName;
                }
                var originalSaveDirectoryName = m_OriginalSaveDirectoryName;
                var saveDirectory = LibHelper.GetUniqueDirectoryPath(m_OriginalSaveDirectoryName, Path.GetFileNameWithoutExtension(SaveFilePath));
                // Cleared so that a later run captures a fresh original directory.
                m_OriginalSaveDirectoryName = "";

                try
                {
                    if (saveDirectory.Length > VMConfig.MaxFilePathLength - VMConfig.MaxFileNameLength)
                    {
                        saveDirectory = Path.Combine(originalSaveDirectoryName, LibHelper.NewId());
                    }
                    Directory.CreateDirectory(saveDirectory);
                    SaveDirectoryName = saveDirectory;
                    SaveFilePath = saveFilePath = Path.Combine(saveDirectory, Path.GetFileNameWithoutExtension(video.Name).LimitFileName(80) + Path.GetExtension(SaveFilePath));
                }
                catch
                {
                    State = Status.Fail;
                    Error = "下载失败，保存目录 " + saveDirectory + " 创建失败！";
                    DeleteTempDirectory(tempFilePath);
                    OnError();
                    return false;
                }
            }
            else
            {
                // Without a DownloadFile, only the file name is made unique inside the chosen
                // directory.
                SaveFilePath = saveFilePath = saveFilePath.GetUniqueFilePath();
            }
            if (!MoveFile(tempFilePath, saveFilePath))
            {
                State = Status.Fail;
                Error = "路径：" + tempDirectory + " 访问失败！";
                DeleteTempDirectory(tempFilePath);
                OnError();
                return false;
            }
            // The mp4 goes next to the saved file under a unique .mp4 name. If that move fails,
            // only a message is sent and the download still counts as successful.
            if (!string.IsNullOrEmpty(mp4FilePath))
            {
                if (!MoveFile(mp4FilePath, Mp4FilePath = Path.ChangeExtension(saveFilePath, ".mp4").GetUniqueFilePath()))
                {
                    SendErrorMessageAction("无法生成MP4文件");
                }
            }

            if (video != null)
            {
                // A cover is generated only when none exists, taken from the mp4 if one was
                // produced, otherwise from the saved file.
                if (string.IsNullOrWhiteSpace(video.Cover))
                {
                    video.Cover = Common.GetPicFromVideo(!string.IsNullOrWhiteSpace(Mp4FilePath) ? Mp4FilePath : saveFilePath, "140*80", "1");
                }
            }
            DeleteTempDirectory(tempFilePath);
            return true;
        }

        /// <summary>
        /// Returns false on any exception. File.Move throws when the target exists, which is why
        /// callers make the target names unique first.
        /// </summary>
        private bool MoveFile(string srcFile, string targetFile)
        {
            try
            {
                File.Move(srcFile, targetFile);
                return true;
            }
            catch { return false; }
        }

        private void DisposeThread()
        {
            if (_thread != null)
            {
                // 下载线程由 pauseM3u8Download/stopM3u8Download 结束
                _thread = null;
            }
        }


        /// <summary>
        /// Save runs after a successful move for TaskId above 0, SaveProgress on each mirrored
        /// Progress change, DeleteData on success, cancel and early failure of TaskId 0, and
        /// OnError on every failure path.
        /// </summary>
        internal abstract void Save();
        protected abstract void SaveProgress();
        protected abstract bool DeleteData();
        protected abstract void OnError();
        protected BaseDownloadContext(int taskId)
        {
            TaskId = taskId;
            // Initial capacity 450, just under the 500-character flush threshold in
            // SendMessageAction.
            m_MsgCached = new StringBuilder(450);
        }
        /// <summary>
        /// file must not be null. TaskId is set first by this(taskId), and DownloadFile is assigned
        /// last, so the setters above neither clear the temp file nor write back into the file or
        /// call SaveProgress. The temp folder is recreated so a resumed download has somewhere to
        /// write.
        /// </summary>
        protected BaseDownloadContext(int taskId, DownloadFile file) : this(taskId)
        {
            if (taskId == 0)
            {
                throw new ArgumentException("taskId不可以为0");
            }
            if (!string.IsNullOrWhiteSpace(file.TempFilePath))
                CreateDirectory(Path.GetDirectoryName(file.TempFilePath));
            DownloadUri = file.Url;
            TempFilePath = file.TempFilePath;
            IsAutoChangeToMp4 = file.IsAutoToMp4;
            IsTrascodeFps = file.IsTrascodeFps;
            SaveDirectoryName = file.SaveDirectory;
            SaveFilePath = file.TsFilePath;
            Progress = file.Progress;
            DownloadFile = file;
            m_MessageAction = file.MessageAction;
        }

        /// <summary>
        /// Null or empty text is ignored. Any text containing "403", for example "HTTP 403
        /// Forbidden", sets Fail and is replaced by errorStr. Other text is passed on with the
        /// error flag set.
        /// </summary>
        private void SendErrorMessageAction(string msg)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                if (msg.Contains("403"))
                {
                    Error = errorStr;
                    State = Status.Fail;
                    m_MessageAction?.Invoke(errorStr + "\n", true);
                }
                else
                {
                    m_MessageAction?.Invoke(msg + "\n", true);
                }

            }
        }
        private void SendMessageAction(string msg, bool isClearCached = false)
        {
            try
            {
                if (m_MessageAction == null) return;
                if (isClearCached)
                {
                    if (!string.IsNullOrEmpty(msg)) m_MsgCached.AppendLine(msg);
                    if (m_MsgCached.Length > 0)
                    {
                        m_MessageAction(m_MsgCached.ToString(), false);
                        m_MsgCached.Clear();
                    }
                    m_CachedLength = 0;
                }
                else
                {
                    m_CachedLength += msg.Length;
                    if (m_CachedLength <= 300)
                    {
                        m_MessageAction(msg + "\n", false);
                    }
                    else
                    {
                        m_MsgCached.AppendLine(msg);
                        if (m_MsgCached.Length >= 500)
                        {
                            m_MessageAction(m_MsgCached.ToString(), false);
                            m_MsgCached.Clear();
                            m_CachedLength = 0;
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Runs on _thread. Settings are read once at the start, so changes made during a run are
        /// not seen. FPS transcoding is requested only when its option is visible, and the software
        /// flag only when FPS transcoding is requested. The ANSI copies of both paths are freed
        /// once runM3u8Download returns.
        /// </summary>
        private void RunM3u8Download()
        {
            bool isAutoChangeToMp4 = IsAutoChangeToMp4;
            bool isTrascodeFps = VMConfig.TrascodeFpsVisibility == Visibility.Visible ? IsTrascodeFps : false;

            var downloadUri = Marshal.StringToHGlobalAnsi(DownloadUri);
            var tempFilePath = Marshal.StringToHGlobalAnsi(TempFilePath);
            M3U8Wrapper.runM3u8Download(TaskId, downloadUri, tempFilePath, TaskId == 0, 5, true, isAutoChangeToMp4, isTrascodeFps, isTrascodeFps ? TrancodeType == Models.Enums.TrancodeType.Software : false);
            Marshal.FreeHGlobal(downloadUri);
            Marshal.FreeHGlobal(tempFilePath);

        }

        internal void SetMessageAction(Action<string, bool> action)
        {
            m_MessageAction = action;
        }

        /// <summary>
        /// Opens the saved file with the shell's default application. A missing file is ignored,
        /// and launch errors are logged.
        /// </summary>
        internal void OpenSaveFile()
        {
            string filePath = SaveFilePath;
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }
            try
            {
                Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ex.LogFatal();
            }
        }
        internal void ExplorerSaveFile()
        {
            try
            {
                SaveFilePath.ExplorerFile();

            }
            catch (Exception ex)
            {
                ex.LogFatal();

            }
        }
        /// <summary>
        /// Async void, so callers cannot await it. A running task is left alone. An ApiException
        /// with Code "403" from the archive check reports errorStr and aborts, other ApiException
        /// codes fall through, and other exception types are not caught here. IsCanChangeState
        /// stays false from the retry-state reset until the thread is started.
        /// </summary>
        internal async void Start()
        {
            if (State == Status.Running) return;
            try
            {
                await APICallerFactory.DownloadAPICaller.GetArchiveInterface(DownloadUri);
            }
            catch (Models.ApiException api)
            {
                if (api.Code == "403")
                {
                    SendErrorMessageAction("403");
                    IsCanChangeState = true;
                    return;
                }
            }

            m_IsRetring = false;
            IsCanChangeState = false;
            m_RetryCount = 0;
            // When resuming from Pause, State stays Pause until the native Start event sets
            // Running.
            if (State != Status.Pause)
            {
                State = Status.Running;
                SpeedUnit = " Mb/s";
            }
            m_isSuccessful = false;
            var saveFilePath = SaveFilePath;
            DisposeThread();
            // SaveFilePath must begin with a drive letter. For example, D:\v\a.ts yields
            // D:\~temp\<32 hex chars>\temp.ts.
            if (string.IsNullOrWhiteSpace(TempFilePath))
            {
                var tempDirectory = Path.Combine(saveFilePath.Substring(0, 1) + ":\\~temp", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDirectory);
                TempFilePath = Path.Combine(tempDirectory, "temp" + Path.GetExtension(saveFilePath));
            }
            try
            {
                // Failure to hide the ~temp folder is ignored, because it does not affect the
                // download.
                File.SetAttributes(saveFilePath.Substring(0, 1) + ":\\~temp", FileAttributes.Hidden);
            }
            catch { }
            _thread = new Thread(RunM3u8Download);
            _thread.IsBackground = true;
            _thread.Start();
            IsCanChangeState = true;
        }
        /// <summary>
        /// Scheduled on the UI thread by the Failed handler. If the retry limit is reached, it only
        /// flushes buffered messages. Otherwise it waits 1.5 s and aborts if Start, Pause or Cancel
        /// cleared m_IsRetring meanwhile. It then pauses the native task and starts a new thread on
        /// the same TaskId and temp path.
        /// </summary>
        private async void Retry()
        {
            if (m_RetryCount >= VMConfig.MaxRetryCount)
            {
                SendMessageAction(null, true);
                return;
            }
            m_IsRetring = true;
            await Task.Delay(1500);
            if (!m_IsRetring) return;
            IsCanChangeState = false;
            if (!m_IsRetring) return;
            M3U8Wrapper.pauseM3u8Download(TaskId);
            DisposeThread();
            m_RetryCount++;
            SendMessageAction(string.Format("正在重试第{0}次", m_RetryCount), false);
            _thread = new Thread(RunM3u8Download);
            _thread.IsBackground = true;
            _thread.Start();

            m_IsRetring = false;
            IsCanChangeState = true;
        }

        /// <summary>
        /// The native pause is skipped for TaskId -1. DownloadFile is detached at the end, so later
        /// setter changes are not copied to it, and a later completion takes the no-DownloadFile
        /// branch of TempMoveToSaveFilePath.
        /// </summary>
        internal void Pause()
        {
            m_IsRetring = false;
            IsCanChangeState = false;
            m_RetryCount = 0;
            State = Status.Pause;
            if (TaskId > -1)
            {
                M3U8Wrapper.pauseM3u8Download(TaskId);
                DisposeThread();
            }
            //在下载失败后点击暂停的话就不会设置这两个值
            Speed = 0;
            SpeedUnit = " Mb/s";
            if (m_MsgCached.Length > 0)
            {
                SendMessageAction(null, true);
                m_MsgCached.Clear();
            }
            IsCanChangeState = true;
            DownloadFile = null;
        }
        /// <summary>
        /// The native task is paused at once and stopped 800 ms later on the UI thread, where the
        /// temp folder is deleted. That folder path is captured first because TempFilePath is
        /// cleared right away. Message state is reset both now and after the delay, so output
        /// arriving in between is dropped from the buffer.
        /// </summary>
        internal void Cancel()
        {
            m_IsRetring = false;
            IsCanChangeState = false;
            m_RetryCount = 0;
            State = Status.Stop;
            Progress = 0;
            var taskId = TaskId;
            var tempFilePath = TempFilePath;
            M3U8Wrapper.pauseM3u8Download(taskId);
            UIHelper.BeginInvokeOnUI(async () =>
            {
                await Task.Delay(800);
                M3U8Wrapper.stopM3u8Download(taskId);
                DisposeThread();
                m_MsgCached.Clear();
                m_CachedLength = 0;
                Speed = 0;
                SpeedUnit = " Mb/s";
                DeleteTempDirectory(tempFilePath);
                IsCanChangeState = true;
            });
            m_MsgCached.Clear();
            m_CachedLength = 0;
            Speed = 0;
            SpeedUnit = " Mb/s";
            DeleteData();
            TempFilePath = "";
        }
        /// <summary>
        /// Dispatches native events by nStatus; it may run off the UI thread. Failed either
        /// schedules a Retry or marks the task failed. Progress at 100 starts the move to the save
        /// location, and lower values are capped at 90.
        /// </summary>
        internal void ProcessM3u8DownloadMessage(int nDownloadTaskId, int nStatus, int nExValue, IntPtr szMessage)
        {
            switch (nStatus)
            {
                case (int)EventType.Start:
                    lock (SyncObject)
                    {
                        State = Status.Running;
                    }
                    break;
                case (int)EventType.Message:
                    SendMessageAction(Marshal.PtrToStringAnsi(szMessage));
                    break;
                case (int)EventType.Failed:
                    IsCanChangeState = true;
                    // Later failure events for a task that is already failed are ignored.
                    if (State == Status.Fail)
                    {
                        return;
                    }
                    if (State == Status.TransCode)
                    {
                        TrancodeType = Models.Enums.TrancodeType.Software;
                    }
                    // With auto retry enabled and retries left, the error text is reported. A
                    // Retry is scheduled only when no retry is pending, State is Running and a
                    // connection exists. Otherwise the handler falls through to the failure
                    // handling below.
                    if (VMConfig.IsAutoRetry && m_RetryCount < VMConfig.MaxRetryCount)
                    {
                        SendErrorMessageAction(Marshal.PtrToStringAnsi(szMessage));
                        if (!m_IsRetring && State == Status.Running && M3U8Wrapper.IsConnectedToInternet())
                        {
                            DispatcherHelper.CheckBeginInvokeOnUI(Retry);
                            return;
                        }
                    }
                    lock (SyncObject)
                    {
                        m_RetryCount = 0;
                        SendMessageAction(null, true);
                        int progress = Progress;
                        int tid = TaskId;
                        if (tid > -1)
                        {
                            // A TaskId 0 download with under 1% progress is stopped and all its
                            // data and temp files are dropped. Any other download past 0% is only
                            // paused, keeping its partial data for a later resume.
                            if (progress < 1)
                            {
                                if (tid == 0)
                                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                    {
                                        M3U8Wrapper.stopM3u8Download(tid);
                                        DeleteData();
                                        DeleteTempDirectory(TempFilePath);
                                        TempFilePath = "";
                                    });
                            }
                            else
                            {
                                M3U8Wrapper.pauseM3u8Download(tid);
                            }
                        }
                        State = Status.Fail;
                        Error = Marshal.PtrToStringAnsi(szMessage);
                        Speed = 0;
                        LibHelper.LogInfo(Error);
                        if (tid > -1)
                        {
                            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                            {
                                OnError();
                                // Buffered messages are dropped only for TaskId above 0.
                                if (tid > 0) m_MsgCached?.Clear();
                                DisposeThread();
                            });
                        }
                    }
                    break;
                case (int)EventType.Speed:
                    if (State != Status.Running) return;
                    var speed = Marshal.PtrToStringAnsi(szMessage);
                    if (!string.IsNullOrEmpty(speed))
                    {
                        // Text such as "1.25 Mb/s" splits at the first space into Speed 1.25 and
                        // SpeedUnit " Mb/s". The unit keeps its leading space, matching the
                        // default. Unparsable text is ignored.
                        var index = speed.IndexOf(" ");
                        if (index > -1)
                        {
                            double s = 0;
                            if (double.TryParse(speed.Substring(0, index), out s))
                            {
                                lock (SyncObject)
                                {
                                    Speed = s;
                                    SpeedUnit = speed.Substring(index);
                                }
                            }
                        }
                    }
                    break;
                case (int)EventType.Progress:
                    if (State != Status.Running && State != Status.Compose && State != Status.TransCode) return;
                    lock (SyncObject)
                    {

                        //及时性判断，在主线程backfix后。m3u8内会先发送进度100的消息，然后再发送错误消息，等到进度消息就是错误消息之后，就不用再计算一次进度
                        if (m_isSuccessful) return;
                        // On 100 with a DownloadFile, the save directory is redirected to a GUID
                        // subfolder and the original is kept for TempMoveToSaveFilePath. The move
                        // runs on a pool task after 1 s. On success the data is deleted, then
                        // TaskId 0 clears TempFilePath while higher ids call Save, and the final
                        // message flushes the buffer.
                        if (nExValue >= 100)
                        {
                            m_isSuccessful = true;
                            if (DownloadFile != null)
                            {
                                m_OriginalSaveDirectoryName = SaveDirectoryName;
                                SaveDirectoryName = Path.Combine(m_OriginalSaveDirectoryName, Guid.NewGuid().ToString("N"));
                            }
                            Progress = 100;
                            var tid = TaskId;
                            if (State == Status.Fail) IsCanChangeState = true;
                            else IsCanChangeState = false;
                            Task.Factory.StartNew(() =>
                            {
                                Thread.Sleep(1000);
                                if (TempMoveToSaveFilePath())
                                {
                                    State = Status.Successful;
                                    IsSuccessful = true;
                                    DeleteData();
                                    if (tid == 0)
                                    {
                                        TempFilePath = "";
                                    }
                                    else if (tid > 0)
                                    {
                                        Save();
                                    }
                                    SendMessageAction("视频下载完成，保存路径：" + SaveFilePath, true); ;
                                }
                            });
                            if (tid > -1) DispatcherHelper.CheckBeginInvokeOnUI(DisposeThread);
                        }
                        else if (State == Status.Running && Speed > 0)
                        {
                            // Values below 100 are capped at 90, for example 97 gives 90, so 100
                            // is shown only when the move starts. While Running, progress is
                            // updated only once Speed is above 0.
                            Progress = Math.Min(90, nExValue);
                        }
                        else if (State == Status.Compose || State == Status.TransCode)
                        {
                            //转换时的超高进度需要控制
                            Progress = Math.Min(90, nExValue);
                        }
                    }
                    break;
                case (int)EventType.BeginCompose:
                    // Only an nExValue of 1 changes the state; other values leave it as it is.
                    if (nExValue == 1)
                    {
                        //新线程，需同步状态，防止刚切换成compose时候又弹出错误
                        lock (SyncObject)
                        {
                            State = Status.Compose;
                        }
                    }
                    break;
                case (int)EventType.BeginTransCode:
                    if (nExValue == 1)
                    {
                        //新线程，需同步状态，防止刚切换成compose时候又弹出错误
                        lock (SyncObject)
                        {
                            State = Status.TransCode;
                        }
                    }
                    break;
                case (int)EventType.Debug:
                    // Debug text goes through SendErrorMessageAction, so a debug line containing
                    // "403" also fails the task.
                    SendErrorMessageAction(Marshal.PtrToStringAnsi(szMessage));
                    break;
                default: break;
            }
        }
    }
}
