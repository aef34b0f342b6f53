/*
 * Runs the downloader's start page: it picks a save folder and a download address, shows free disk
 * space, and hands off to the download page. The first Loaded pass sets up state, offers to resume
 * unfinished downloads and then sets _isLoad; later Loaded passes only resubscribe to
 * DownloadContext changes and refresh disk space. The page listens to
 * DownloadContext.PropertyChanged while loaded to keep IsHasError in step with the context's
 * DownloadUri and SaveFilePath indexer results. Both the resume path and the start button run
 * CheckSaveFileExists before navigating, which can delete a file already at the target path.
 */
using NortaRix.Lib.WPF.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenmeNo.ViewModels;
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using RenmeNo.NortaRixVideoDownloader.Helpers;
using VMAlterDialog = RenmeNo.NortaRixVideoDownloader.ViewModels.VMAlterDialog;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using System.Windows.Threading;

namespace RenmeNo.NortaRixVideoDownloader.Pages
{
    /// <summary>
    /// MainPage.xaml 的交互逻辑
    /// </summary>
    public partial class MainPage : Page
    {
        public MainPage()
        {
            InitializeComponent();

            // MainPage_Loaded detaches itself after its first run, while MainPage_Loaded1 stays
            // attached for every later load.
            this.Loaded += MainPage_Loaded;
            this.Loaded += MainPage_Loaded1;
            // Unloaded drops the subscription; MainPage_Loaded1 restores it when the page is shown
            // again.
            this.Unloaded += (s, e) => LVMLocator.DownloadContext.PropertyChanged -= DownloadContext_PropertyChanged;
        }

        private async void MainPage_Loaded1(object sender, RoutedEventArgs e)
        {
            // _isLoad is set only at the end of the first load's work, after its awaits, so this
            // does nothing until that has finished; afterwards each reload resubscribes and
            // refreshes the free-space text.
            if (_isLoad)
            {
                LVMLocator.DownloadContext.PropertyChanged -= DownloadContext_PropertyChanged;
                LVMLocator.DownloadContext.PropertyChanged += DownloadContext_PropertyChanged;
                await GetHardDiskFreeSpaceInfo();
            }
        }

        private async void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= MainPage_Loaded;

            // Removing before adding keeps the handler from being attached twice, whichever load
            // handler ran first.
            LVMLocator.DownloadContext.PropertyChanged -= DownloadContext_PropertyChanged;
            LVMLocator.DownloadContext.PropertyChanged += DownloadContext_PropertyChanged;

            InitSaveDirectoryName(); //初始化存储位置
            bool bIsLoad = false;
            // Init is skipped under a compulsory update, leaving bIsLoad false so no resume prompt
            // appears.
            if (!LVMLocator.AppVersionContext.IsCompulsoryUpdate) //有强制更新话就退出不需要继续检查
            {
                bIsLoad = await LVMLocator.DownloadContext.Init();
            }

            if (bIsLoad)
            {
                // A null result, returned when the dialog is suppressed, falls through to the
                // normal start-up path just like "no".
                var result = Helper.ShowAlterDialog(VMAlterDialog.AlertDialogType.Ask, "上次退出前还有未完成下载的视频\n是否马上继续下载？");
                if (result == true)
                {
                    if (LVMLocator.AppVersionContext.IsCompulsoryUpdate) //有强制更新话就退出不需要继续检查
                    {
                        return;
                    }
                    // Resuming jumps straight to the download page; if the user refuses to
                    // overwrite an existing save file, control falls through to the normal
                    // start-up path instead.
                    if (CheckSaveFileExists())
                    {
                        _isLoad = true;
                        LVMLocator.DownloadContext.Clear();
                        LVMLocator.VMMain.FrameSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/DownloadPage.xaml", GetType().Assembly.ToString());
                        return;
                    }
                }
            }

            InitDownloadUri();
            // True only when the context's indexer yields an empty string for both DownloadUri and
            // SaveFilePath; DownloadContext_PropertyChanged repeats this whenever either property
            // changes.
            IsHasError = string.IsNullOrEmpty(LVMLocator.DownloadContext["DownloadUri"]) &&
                      string.IsNullOrEmpty(LVMLocator.DownloadContext["SaveFilePath"]);
            await GetHardDiskFreeSpaceInfo();
            // Queued at Background priority so focus moves to the hidden text box after pending
            // layout and input work.
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.txtHidden.Focus();
                this.txtHidden.SelectAll();
            }), DispatcherPriority.Background);

            _isLoad = true;
        }

        #region 字段
        /// <summary>
        /// 存储位置是否有问题
        /// </summary>
        public static readonly DependencyProperty IsHasErrorProperty =
            DependencyProperty.Register("IsHasError", typeof(bool), typeof(MainPage), null);

        public bool IsHasError
        {
            get { return (bool)GetValue(IsHasErrorProperty); }
            private set { SetValue(IsHasErrorProperty, value); }
        }
        private bool _isLoad = false; //是否加载成功

        #endregion

        #region 方法
        /// <summary>
        /// 初始化存储位置
        /// </summary>
        private void InitSaveDirectoryName()
        {
            // The Videos folder is created if missing and used as the default only when no save
            // folder is set yet; the watermark shows whichever folder is in effect.
            var videosDir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            if (!Directory.Exists(videosDir))
            {
                Directory.CreateDirectory(videosDir);
            }
            if (string.IsNullOrEmpty(LVMLocator.DownloadContext.SaveDirectoryName))
            {
                LVMLocator.DownloadContext.SaveDirectoryName = videosDir;
            }
            this.txtSaveDirectoryName.Watermark = LVMLocator.DownloadContext.SaveDirectoryName;
        }

        //点击存储位置输入框时
        private void TxtSaveDirectoryName_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var saveFilePath = LVMLocator.DownloadContext.SaveFilePath;
            var saveDirectoryName = LVMLocator.DownloadContext.SaveDirectoryName;
            var uri = LVMLocator.DownloadContext.DownloadUri;
            // Fills in a save path only when none is chosen yet but both a folder and an address
            // exist, e.g. folder D:\v and an address whose file name is "clip" give D:\v\clip.ts,
            // or another unique name from GetUniqueFilePath if that one is taken.
            if (string.IsNullOrEmpty(saveFilePath) && !string.IsNullOrEmpty(saveDirectoryName) && !string.IsNullOrEmpty(uri))
            {
                try
                {
                    var fileName = LibHelper.GetFileNameWithoutExtensionFromUri(uri);
                    if (string.IsNullOrEmpty(fileName))
                    {
                        // An address with no usable file name leaves SaveFilePath empty.
                        return;
                    }
                    LVMLocator.DownloadContext.SaveFilePath = LibHelper.GetUniqueFilePath(Path.Combine(saveDirectoryName, fileName + ".ts"));

                    // Queued so the caret moves after the mouse-down has been processed; it lands
                    // before the last character of the text.
                    txtSaveDirectoryName.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtSaveDirectoryName.Select(txtSaveDirectoryName.Text.Length - 1, 0);
                    }));
                }
                catch (ArgumentException) { }
                catch (Exception e1)
                {
                    LibHelper.LogFatal(e1);
                }
            }
        }

        /// <summary>
        /// 初始化下载地址
        /// </summary>
        private void InitDownloadUri()
        {
            // Reuses the validation attribute declared on DownloadContext.DownloadUri, so only
            // strings that pass that property's validation are taken.
            var attribute = LVMLocator.DownloadContext.GetType().GetProperty("DownloadUri").GetCustomAttribute<HttpUriValidationAttribute>();
            var sUri = "";
            var sCommandLine = Environment.GetCommandLineArgs();
            if (sCommandLine != null && sCommandLine.Length > 0)
            {
                // Arguments are URL-decoded and scanned in order, starting at index 0, which holds
                // the executable path; the first valid one wins.
                for (int i = 0; i < sCommandLine.Length; i++)
                {
                    var s1 = System.Web.HttpUtility.UrlDecode(sCommandLine[i]);
                    if (attribute != null && attribute.IsValid(s1))
                    {
                        sUri = s1;
                        break;
                    }
                }
            }
            // Clipboard text is tried only when no argument matched.
            if (string.IsNullOrEmpty(sUri)) // 尝试读取剪贴板中的字符
            {
                var cb = Clipboard.GetDataObject();
                if (cb.GetDataPresent(DataFormats.Text))
                {
                    var s = cb.GetData(DataFormats.Text) as string;
                    if (attribute != null && attribute.IsValid(s))
                    {
                        sUri = s;
                    }
                }
            }
            // An address already in the context is never overwritten.
            if (!string.IsNullOrEmpty(sUri) && string.IsNullOrEmpty(LVMLocator.DownloadContext.DownloadUri))
            {
                LVMLocator.DownloadContext.DownloadUri = sUri;
            }
        }

        private void DownloadContext_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other properties are ignored; the update is sent to the UI dispatcher because the
            // dependency property can only be set on that thread.
            if (e.PropertyName == "DownloadUri" || e.PropertyName == "SaveFilePath")
            {
                DispatcherHelper.UIDispatcher.Invoke(new Action(() =>
                {
                    IsHasError = string.IsNullOrEmpty(LVMLocator.DownloadContext["DownloadUri"]) &&
                              string.IsNullOrEmpty(LVMLocator.DownloadContext["SaveFilePath"]);
                }));
            }
        }

        /// <summary>
        /// 获取磁盘空闲空间信息
        /// </summary>
        /// <returns></returns>
        private async Task GetHardDiskFreeSpaceInfo()
        {
            // The drive letter is the first character of SaveDirectoryName, so a folder like
            // D:\Videos queries drive "D".
            if (string.IsNullOrEmpty(LVMLocator.DownloadContext.SaveDirectoryName))
            {
                return;
            }

            // The query runs on a worker task; after the await, execution returns to the calling
            // context to update the text block.
            long lFreeSpace = await Task.Factory.StartNew(() =>
             {
                 return LibHelper.GetHardDiskFreeSpace(LVMLocator.DownloadContext.SaveDirectoryName.Substring(0, 1));
             });
            string sFreeSpace;
            // Picks the largest unit the value reaches, e.g. 3,221,225,472 bytes gives "3.00GB"
            // and 5,242,880 gives "5.00MB"; below 1024 the raw byte count is shown.
            if (lFreeSpace >= 1 * 1024 * 1024 * 1024)
            {
                sFreeSpace = (lFreeSpace / (1 * 1024 * 1024 * 1024d)).ToString("0.00") + "GB";
            }
            else if (lFreeSpace >= 1 * 1024 * 1024)
            {
                sFreeSpace = (lFreeSpace / (1 * 1024 * 1024d)).ToString("0.00") + "MB";
            }
            else if (lFreeSpace >= 1024)
            {
                sFreeSpace = (lFreeSpace / 1024d).ToString("0.00") + "KB";
            }
            else
            {
                sFreeSpace = lFreeSpace + "B";
            }
            this.tbHardDiskFreeSpace.Text = LVMLocator.DownloadContext.SaveDirectoryName.Substring(0, 1).ToUpper() + "盘剩余空间：" + sFreeSpace;
            // The limit is 1.5 × 1,073,741,824 = 1,610,612,736 bytes; anything below it shows a
            // warning on every refresh.
            if (lFreeSpace < 1.5 * (1 * 1024 * 1024 * 1024d)) //小于1.5GB
            {
                Helper.ShowAlterDialog(VMAlterDialog.AlertDialogType.Warning, LVMLocator.DownloadContext.SaveDirectoryName.Substring(0, 1).ToUpper() + "盘磁盘空间过低！");
            }
        }

        private async void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            await ChooseSavePath();
        }

        /// <summary>
        /// 选择下载路径
        /// </summary>
        /// <returns></returns>
        private async Task ChooseSavePath()
        {
            try
            {
                // The suggested name comes from the address, or "unknow" when there is none, is
                // made unique in the current folder as a .ts file, and is then shown without its
                // extension.
                var initalFileName = "";
                if (!string.IsNullOrEmpty(LVMLocator.DownloadContext.DownloadUri))
                {
                    initalFileName = LibHelper.GetFileNameWithoutExtensionFromUri(LVMLocator.DownloadContext.DownloadUri);
                }
                if (string.IsNullOrEmpty(initalFileName))
                {
                    initalFileName = "unknow";
                }
                initalFileName = LibHelper.GetUniqueFilePath(Path.Combine(LVMLocator.DownloadContext.SaveDirectoryName, initalFileName + ".ts"));
                initalFileName = Path.GetFileNameWithoutExtension(initalFileName);
                using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
                {
                    dialog.Title = "选择存储位置";
                    dialog.InitialDirectory = LVMLocator.DownloadContext.SaveDirectoryName;
                    dialog.FileName = initalFileName;
                    dialog.Filter = "视频(*.ts)|*.ts";
                    if (!string.IsNullOrEmpty(LVMLocator.DownloadContext.SaveDirectoryName))
                    {
                        dialog.InitialDirectory = LVMLocator.DownloadContext.SaveDirectoryName;
                    }
                    System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        // A path longer than VMConfig.MaxFilePathLength is rejected and nothing in
                        // the context changes.
                        if (dialog.FileName.Length > VMConfig.MaxFilePathLength)
                        {
                            Helper.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, string.Format("存储路径过长啦，路径长度不能超过{0}个字符", VMConfig.MaxFilePathLength));
                            return;
                        }
                        // An existing file keeps its chosen name as is; otherwise ".ts" is
                        // appended when missing, e.g. D:\v\clip becomes D:\v\clip.ts.
                        if (File.Exists(dialog.FileName))
                        {
                            LVMLocator.DownloadContext.SaveFilePath = dialog.FileName;
                        }
                        else if (!dialog.FileName.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                        {
                            LVMLocator.DownloadContext.SaveFilePath = dialog.FileName + ".ts";
                        }
                        else
                        {
                            LVMLocator.DownloadContext.SaveFilePath = dialog.FileName;
                        }
                        // The folder follows the chosen file, so later defaults and the free-space
                        // check use the new drive.
                        LVMLocator.DownloadContext.SaveDirectoryName = Path.GetDirectoryName(LVMLocator.DownloadContext.SaveFilePath);

                        await GetHardDiskFreeSpaceInfo();
                    }
                }
            }
            catch (Exception e)
            {
                LibHelper.LogFatal(e);
            }
        }

        private void ImageButton_Click_1(object sender, RoutedEventArgs e)
        {
            // Starting stops here if the save file exists and is not deleted.
            if (!CheckSaveFileExists())
            {
                return;
            }
            // The transcode question is asked only once; the flag is set before asking, so any
            // answer, including a suppressed dialog, counts as shown, and anything but "yes" turns
            // the option off.
            if (!LVMLocator.SettingContext.IsFirstShowTrascodeFpsWarning)
            {
                LVMLocator.SettingContext.IsFirstShowTrascodeFpsWarning = true;
                var result = Helper.ShowAlterDialog(VMAlterDialog.AlertDialogType.Ask, "是否要开启“音画同步处理”？可解决视频在非编剪辑软件播放时音画不同步问题，但会增加下载耗时与CPU占用");
                if (result == true)
                {
                    LVMLocator.SettingContext.IsTrascodeFps = true;
                }
                else
                {
                    LVMLocator.SettingContext.IsTrascodeFps = false;
                }
            }
            // The transcode settings are copied onto the context after Clear and are saved before
            // the page navigates to the download page.
            LVMLocator.DownloadContext.Clear();
            LVMLocator.DownloadContext.IsTrascodeFps = LVMLocator.SettingContext.IsTrascodeFps;
            LVMLocator.DownloadContext.TrancodeType = LVMLocator.SettingContext.TrancodeType;
            LVMLocator.SettingContext.Save2();
            LVMLocator.VMMain.FrameSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/DownloadPage.xaml", GetType().Assembly.ToString());
        }

        /// <summary>
        /// Returns true when no file exists at SaveFilePath or when the user agreed and it was
        /// deleted; returns false when they declined or deletion threw.
        /// </summary>
        private bool CheckSaveFileExists()
        {
            string fileName = Path.GetFileName(LVMLocator.DownloadContext.SaveFilePath);
            // Names over 20 characters are shortened for the message to their first 9 and last 9
            // characters, e.g. a 25-character name keeps characters 0–8 and 16–24.
            if (fileName.Length > 20)
            {
                fileName = fileName.Substring(0, 9) + "..." + fileName.Substring(fileName.Length - 1 - 8);
            }
            if (File.Exists(LVMLocator.DownloadContext.SaveFilePath))
            {
                var result = Helper.ShowAlterDialog(VMAlterDialog.AlertDialogType.Ask, "存储位置中已经存在名为\"" + fileName + "\"的文件，继续将会删除该文件，\n是否需要继续？");
                if (result == true)
                {
                    try
                    {
                        File.Delete(LVMLocator.DownloadContext.SaveFilePath);
                    }
                    catch (Exception)
                    {
                        Helper.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "无法删除文件：\"" + fileName + "\"，因为该文件正在被占用，不能继续");
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        private void TxtUri_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                (sender as TextBox).SelectAll();
                // Marked handled so the select-all is not followed by further handling of the same
                // double-click.
                e.Handled = true;
            }
        }
        #endregion
    }
}
