/*
 * Shared helpers for the WPF client. They cover modal alerts run on the UI thread, clipboard and
 * add-download window handling, and building and parsing the relative page URIs that also serve as
 * navigation history entries. They also check a batch download selection against the queue limit,
 * create DownloadFile records with per-task temp paths, produce disk-space and size text, and
 * extract covers with ffmpeg. Selection and creation run in order: CheckBatchDownloadTask sets
 * each video's DownloadLinkType flags, IsSelectedDownloadUrl reads them, and GetNewDownloadFiles
 * turns the flagged links into DownloadFile objects through NewDownloadFile. The static
 * IsShuttingDown flag, set by ExceptionHandler, makes ShowAlterDialog drop every non-fatal alert.
 */
using Newtonsoft.Json;
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.DALs;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using RenmeNo.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;

namespace RenmeNo.Helpers
{
    internal static class Common
    {
        /// <summary>
        /// Full display name of this assembly: the simple name followed by comma-separated version,
        /// culture and key token. GetLiveRoomPageUri keeps only the part before the first comma.
        /// </summary>
        internal static readonly string AssemblyName = typeof(Common).Assembly.ToString();
        /// <summary>
        /// Set by ExceptionHandler just before it closes the main window on a fatal API error, so
        /// code that runs while the window closes can read it.
        /// </summary>
        internal static bool IsRestartApp { get; set; } = false;
        /// <summary>
        /// Once true, ShowAlterDialog returns null for every dialog type except Fatal, and
        /// ExceptionHandler.Handle ignores all exceptions.
        /// </summary>
        internal static bool IsShuttingDown { get; set; } = false;

        /// <summary>
        /// 显示提示
        /// </summary>
        /// <param name="dialogType"></param>
        /// <param name="content"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        internal static bool? ShowAlterDialog(VMAlterDialog.AlertDialogType dialogType, string content, string title = "温馨提示")
        {
            // During shutdown only Fatal alerts are still shown; a suppressed alert returns null.
            if (IsShuttingDown && dialogType != VMAlterDialog.AlertDialogType.Fatal)
            {
                return null;
            }

            bool? ret = null;
            // The window is created and shown on the UI thread. ret is written inside the
            // delegate, so the returned value is the dialog result only when InvokeOnUI has run
            // the delegate before it returns.
            UIHelper.InvokeOnUI(() =>
            {
                var dialog = new AlterDialogWindow(dialogType, content, title);
                // The main window owns the dialog; when there is no current Application the owner
                // stays null.
                dialog.Owner = Application.Current?.MainWindow;
                ret = dialog.ShowDialog();
            });
            return ret;
        }

        /// <summary>
        /// 数据加密
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static string AESEncrypt(string input)
        {
            // Uses the same fixed key string as AESDecrypt, so changing one without the other
            // makes values encrypted earlier unreadable.
            return LibHelper.AESEncrypt(input, "YOUR_AES_KEY");
        }

        /// <summary>
        /// 数据解密
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static string AESDecrypt(string input)
        {
            return LibHelper.AESDecrypt(input, "YOUR_AES_KEY");
        }

        /// <summary>
        /// 复制URL
        /// </summary>
        /// <param name="url"></param>
        /// <param name="isShowAddWindow">是否显示添加窗口</param>
        /// <returns></returns>
        internal static bool CopyUrl(string url, bool isShowAddWindow = true)
        {
            var ret = false;
            try
            {
                // A blank url skips the clipboard but still counts as success. Only an exception
                // from Clipboard.SetText, for example when another process holds the clipboard,
                // leaves ret false.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    Clipboard.SetText(url, TextDataFormat.Text);
                }
                ret = true;
            }
            catch (Exception)
            {
                // The failure alert appears only when no input window follows; with the window,
                // the failure shows only in the false return value.
                if (!isShowAddWindow)
                {
                    Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "复制失败，请尝试关闭迅雷后再重试！");
                }
            }

            // The input window opens whether or not copying worked. It is pre-filled with url and
            // owned by the most recently activated window, and CopyUrl returns only after it
            // closes.
            if (isShowAddWindow)
            {
                var ibw = new DownloadInputWindow();
                ibw.SetInitUrl(url);
                ibw.Owner = UIHelper.LastActivatedWindow;
                ibw.ShowDialog();
            }
            return ret;
        }

        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        internal static bool CreateDirectory(string dir)
        {
            try
            {
                // Directory.CreateDirectory also succeeds on an existing directory, so true means
                // the path exists afterwards. Any exception, such as an invalid path or missing
                // permission, gives false.
                var di = Directory.CreateDirectory(dir);
                return di?.Exists == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 判断M3U8链接是否相等
        /// </summary>
        /// <param name="url1"></param>
        /// <param name="url2"></param>
        /// <returns></returns>
        internal static bool M3U8UrlEquals(string url1, string url2)
        {
            int pIndex = url1.IndexOf("?");
            if (pIndex > -1)
            {
                url1 = url1.Substring(0, pIndex);
            }

            pIndex = url2.IndexOf("?");
            if (pIndex > -1)
            {
                url2 = url2.Substring(0, pIndex);
            }
            return string.Equals(url1, url2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取直播间视频页面
        /// </summary>
        /// <param name="pageType"></param>
        /// <param name="groupzbId"></param>
        /// <param name="zbid"></param>
        /// <param name="searchKey"></param>
        /// <param name="orderBy"></param>
        /// <param name="orderFiled"></param>
        /// <returns></returns>
        internal static Uri GetLiveRoomPageUri(LiveRoomVideoPageType pageType,
            string groupzbId, string zbid,
            string searchKey = "",
            OrderByType orderBy = OrderByType.None, string orderFiled = "")
        {
            // zbid and searchKey are trimmed, and null becomes empty. groupzbId and orderFiled are
            // passed as given, and a null from UrlEncode appends nothing.
            zbid = zbid?.Trim() ?? string.Empty;
            searchKey = searchKey?.Trim() ?? string.Empty;

            string fileName = null;
            // Only Gambit and LittleVideo have a page. For any other type fileName stays null and
            // the path ends at ";component/" before the query.
            switch (pageType)
            {
                case LiveRoomVideoPageType.Gambit:
                    fileName = "Pages/GambitVideoPage.xaml";
                    break;

                case LiveRoomVideoPageType.LittleVideo:
                    fileName = "Pages/LittleVideoPage.xaml";
                    break;
            }

            string assName = AssemblyName;
            StringBuilder urlRequests = new StringBuilder();
            // The component path needs only the simple assembly name, which is the text before the
            // first comma of the display name.
            if (assName.Contains(","))
            {
                assName = assName.Split(',')[0];
            }
            // The result looks like
            // "/Asm;component/Pages/GambitVideoPage.xaml?t=1&groupzbid=g&zbid=z&searchkey=&orderby=0&orderfiled="
            // for a type whose value is 1. CreateHistoryItem(Uri, out ...) needs the t, zbid and
            // groupzbid keys to read the page back.
            urlRequests.Append("/").Append(assName).Append(";component/").Append(fileName)
                .Append("?t=").Append((int)pageType);
            urlRequests.Append("&groupzbid=").Append(HttpUtility.UrlEncode(groupzbId))
                .Append("&zbid=").Append(HttpUtility.UrlEncode(zbid))
                .Append("&searchkey=").Append(HttpUtility.UrlEncode(searchKey))
                .Append("&orderby=").Append((int)orderBy)
                .Append("&orderfiled=").Append(HttpUtility.UrlEncode(orderFiled));

            // RelativeOrAbsolute keeps the leading-slash path relative, so OriginalString is
            // exactly this text when it is parsed back.
            return new Uri(urlRequests.ToString(), UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// 新建历史记录项
        /// </summary>
        /// <param name="liveRoom"></param>
        /// <param name="searchKey"></param>
        /// <param name="orderBy"></param>
        /// <param name="orderFiled"></param>
        /// <returns></returns>
        internal static PageHistoryItem CreateHistoryItem(LiveRoomInfo liveRoom,
            string searchKey = "",
            OrderByType orderBy = OrderByType.None, string orderFiled = "")
        {
            // The group id comes from the room's grandparent. The URI is then parsed by the other
            // overload, which looks the room up again and writes the found instance (or null) into
            // the liveRoom parameter.
            var uri = GetLiveRoomPageUri(liveRoom.PageType, liveRoom.Parent.Parent.Id, liveRoom.Id, searchKey, orderBy, orderFiled);
            return CreateHistoryItem(uri, out liveRoom);
        }

        /// <summary>
        /// 新建历史记录项
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="liveRoom"></param>
        /// <returns></returns>
        internal static PageHistoryItem CreateHistoryItem(Uri uri, out LiveRoomInfo liveRoom)
        {
            liveRoom = null;
            // GetUriRequests turns the query of the original string into a key/value lookup; null
            // means nothing could be read, and no item is made.
            var requests = LibHelper.GetUriRequests(uri.OriginalString);
            if (requests == null)
            {
                return null;
            }

            string type = "";
            string zbid = "";
            string groupzbid = "";
            string searchkey = "";
            // t, zbid and groupzbid are required, matching what GetLiveRoomPageUri writes;
            // searchkey may be missing.
            if (!requests.TryGetValue("t", out type))
            {
                return null;
            }
            if (!requests.TryGetValue("zbid", out zbid))
            {
                return null;
            }
            if (!requests.TryGetValue("groupzbid", out groupzbid))
            {
                return null;
            }
            requests.TryGetValue("searchkey", out searchkey);

            // int.Parse throws FormatException if t is not an integer. The room is looked up by
            // page type, group id and room id.
            liveRoom = VMDataProvider.FindLiveRoom(
                (LiveRoomVideoPageType)int.Parse(type),
                groupzbid, zbid);
            if (liveRoom == null)
            {
                return null;
            }

            // Text is the page type's description, a hyphen, then the parent's name. A non-blank
            // search key is appended in full-width brackets with quotes, giving
            // "<description>-Name（"key"）".
            var item = new PageHistoryItem()
            {
                Uri = uri,
                PageType = liveRoom.PageType,
                Text = $"{LibHelper.GetEnumDes(liveRoom.PageType)}-{liveRoom.Parent.Name}"
            };

            if (!string.IsNullOrWhiteSpace(searchkey))
            {
                item.Text += $"（\"{searchkey}\"）";
            }
            return item;
        }

        /// <summary>
        /// 显示已经有有下载任务的提示
        /// </summary>
        internal static void ShowExistsDownloadTaskTip()
        {
            ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "已有下载任务，请勿重复下载！");
        }

        /// <summary>
        /// 显示溢达量下载任务的提示
        /// </summary>
        /// <param name="currCount"></param>
        /// <param name="newCount"></param>
        internal static void ShowOverFlowDownloadTaskTip(int currCount, int newCount)
        {
            // currCount is capped at the limit, so the remaining count shown is never negative.
            // With a limit of 5, currCount 3 and newCount 4 give the second message with 2 addable
            // and 4 selected. currCount 7 becomes 5 and gives the queue-full message.
            currCount = Math.Min(VMConfig.MaxDownloadQueueCount, currCount);
            if (currCount == VMConfig.MaxDownloadQueueCount)
            {
                ShowAlterDialog(VMAlterDialog.AlertDialogType.Info,
                    $"正在下载任务已满[font color=#3ABF45]{VMConfig.MaxDownloadQueueCount}[/font]上限\n" +
                    $"请下载完成后再添加");
            }
            else
            {
                ShowAlterDialog(VMAlterDialog.AlertDialogType.Info,
                    $"下载任务太多啦，目前可添加[font color=#3ABF45]{VMConfig.MaxDownloadQueueCount - currCount}[/font]个\n" +
                    $"任务，请重新选择\n[font color=#a7a7a7]（可添加：{VMConfig.MaxDownloadQueueCount - currCount}  已选：{newCount}）[/font]");
            }
        }

        /// <summary>
        /// 检测批量下载任务是否符合规则
        /// </summary>
        /// <param name="videoCollection"></param>
        /// <param name="linkType"></param>
        /// <param name="isShowError"></param>
        /// <returns></returns>
        internal static List<VideoInfo> CheckBatchDownloadTask(IEnumerable<VideoInfo> videoCollection, DownloadLinkType linkType, ref bool isShowError)
        {
            // isShowError is reset on entry and becomes true only on overflow, in which case the
            // alert has already been shown.
            isShowError = false;

            int selCount = 0;
            List<VideoInfo> itemsSource = new List<VideoInfo>();

            int maxCount = VMConfig.MaxDownloadQueueCount;
            foreach (var videoItem in videoCollection)
            {
                // Flags from any earlier selection are cleared first, so after the loop only links
                // chosen in this call are set. Skipped videos keep None.
                videoItem.DownloadLinkType = DownloadLinkType.None;
                // Videos in the nopush, record or mergeing states are never selected.
                if (videoItem.VideoState == VideoStatus.nopush || videoItem.VideoState == VideoStatus.record || videoItem.VideoState == VideoStatus.mergeing)
                {
                    continue;
                }

                if (linkType == DownloadLinkType.All || linkType == DownloadLinkType.OriginalReplay)
                {
                    // A link counts only when its URL is non-blank and not already queued as a
                    // task. Each counted link adds one to selCount, so under All a video with both
                    // links counts twice but appears once in the list.
                    if (!string.IsNullOrWhiteSpace(videoItem.OriginalDownloadUrl) && !DownloadTaskManager.ExistsDownloadTask(videoItem.OriginalDownloadUrl))
                    {
                        if (!itemsSource.Contains(videoItem))
                        {
                            itemsSource.Add(videoItem);
                        }
                        videoItem.DownloadLinkType |= DownloadLinkType.OriginalReplay;
                        selCount++;
                    }
                }

                if (linkType == DownloadLinkType.All || linkType == DownloadLinkType.CutReplay)
                {
                    if (!string.IsNullOrWhiteSpace(videoItem.CutDownloadUrl) && !DownloadTaskManager.ExistsDownloadTask(videoItem.CutDownloadUrl))
                    {
                        if (!itemsSource.Contains(videoItem))
                        {
                            itemsSource.Add(videoItem);
                        }
                        videoItem.DownloadLinkType |= DownloadLinkType.CutReplay;
                        selCount++;
                    }
                }
            }

            var currCount = DownloadTaskManager.DownloadFileList.Count;
            // With a limit of 5, 4 queued tasks plus 2 selected links give 6 > 5. The alert is
            // shown, every selected video's flags go back to None, and an empty list is returned.
            // Reaching the limit exactly is allowed.
            if (selCount + currCount > maxCount)/* 下载任务溢量 */
            {
                isShowError = true;
                Common.ShowOverFlowDownloadTaskTip(currCount, selCount);
                itemsSource.ForEach(a => a.DownloadLinkType = DownloadLinkType.None);
                itemsSource.Clear();
                return itemsSource;
            }
            return itemsSource;
        }

        /// <summary>
        /// 创建新的下载任务
        /// </summary>
        /// <param name="videoInfo"></param>
        /// <param name="videoType">toke查看、原画、剪辑</param>
        /// <param name="saveDirectory"></param>
        /// <param name="isAutoToMp4"></param>
        /// <param name="totalLength"></param>
        /// <returns></returns>
        internal static DownloadFile NewDownloadFile(VideoInfo videoInfo, VideoType videoType, string saveDirectory, bool isAutoToMp4, bool isTrascodeFps, long? totalLength = null)
        {
            // totalLength defaults to null. Cover and VideoInfo come from the video, and the
            // remaining settings come from the arguments.
            var downloadFile = new DownloadFile()
            {
                VideoType = videoType,
                IsAutoToMp4 = isAutoToMp4,
                SaveDirectory = saveDirectory,
                Cover = videoInfo.Cover,
                TotalLength = totalLength,
                CreateTime = DateTime.Now,
                VideoInfo = videoInfo,
                IsTrascodeFps = isTrascodeFps
            };

            //判断原画、剪辑
            if (videoType == VideoType.OriginalReplay || videoType == VideoType.CutReplay)
            {
                // Replay names are cut to 80 characters, then the type's description is appended
                // in full-width brackets, so the whole name can exceed 80.
                downloadFile.Name = LibHelper.LimitFileName(videoInfo.Name, 80) + $"（{LibHelper.GetEnumDes(videoType)}）";
                if (videoType == VideoType.OriginalReplay)
                {
                    downloadFile.Url = LibHelper.GetHost(videoInfo.OriginalDownloadUrl);
                }
                else if (videoType == VideoType.CutReplay)
                {
                    downloadFile.Url = LibHelper.GetHost(videoInfo.CutDownloadUrl);
                }
            }
            else
            {
                // Other types, such as LittleVideo and Default, take the name without a suffix and
                // use the original download URL.
                downloadFile.Name = LibHelper.LimitFileName(videoInfo.Name, 80) ?? "";
                downloadFile.Url = LibHelper.GetHost(videoInfo.OriginalDownloadUrl);
            }

            //生成临时存放目录
            var crtDir = Path.Combine(saveDirectory.Substring(0, 1) + ":\\~temp", Guid.NewGuid().ToString("N"));
            // The temp directory sits on the same drive as saveDirectory: its first character,
            // then ":\~temp", then a 32-hex-digit GUID. For example, D:\Videos gives
            // D:\~temp\<guid>\temp.ts. Only the path is built here and nothing is created.
            // saveDirectory must be non-empty, or Substring throws.
            downloadFile.TempFilePath = Path.Combine(crtDir, "temp.ts");
            // The final .ts file goes directly in the save directory and is named after
            // downloadFile.Name, including any replay suffix.
            downloadFile.TsFilePath = Path.Combine(downloadFile.SaveDirectory, downloadFile.Name + ".ts");
            return downloadFile;
        }

        /// <summary>
        /// 创建新的下载任务
        /// </summary>
        /// <param name="videoLinkEditInfo"></param>
        /// <param name="saveDirectory"></param>
        /// <param name="isAutoToMp4"></param>
        /// <param name="totalLength"></param>
        /// <returns></returns>
        internal static DownloadFile NewDownloadFile(VideoLinkEditInfo videoLinkEditInfo, string saveDirectory, bool isAutoToMp4, bool isTrascodeFps, long? totalLength = null)
        {
            // Links typed by the user keep their URL as given and get VideoType.Default; no cover
            // or VideoInfo is attached.
            var downloadFile = new DownloadFile()
            {
                Url = videoLinkEditInfo.Url,
                VideoType = VideoType.Default,
                IsAutoToMp4 = isAutoToMp4,
                SaveDirectory = saveDirectory,
                TotalLength = totalLength,
                CreateTime = DateTime.Now,
                IsTrascodeFps = isTrascodeFps
            };

            // Name is kept in full; the 80-character limit applies only to the .ts file name
            // below.
            downloadFile.Name = videoLinkEditInfo.Name;

            //生成临时存放目录
            var crtDir = Path.Combine(saveDirectory.Substring(0, 1) + ":\\~temp", Guid.NewGuid().ToString("N"));
            // The temp path follows the same drive, ~temp and GUID rule as the other overload.
            downloadFile.TempFilePath = Path.Combine(crtDir, "temp.ts");
            downloadFile.TsFilePath = Path.Combine(downloadFile.SaveDirectory, LibHelper.LimitFileName(downloadFile.Name, 80) + ".ts");
            return downloadFile;
        }

        /// <summary>
        /// Shows an alert and returns false when LibHelper rejects the directory length. The limit
        /// shown is MaxFilePathLength minus MaxFileNameLength, which leaves room for the file name.
        /// </summary>
        public static bool CheckDirectoryNameLength(string dir)
        {
            if (LibHelper.CheckDirectoryNameLength(dir) == false)
            {
                Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, $"下载存储路径过长啦，路径长度不能超过{VMConfig.MaxFilePathLength - VMConfig.MaxFileNameLength}个字符", "温馨提示");
                return false;
            }
            return true;
        }

        internal static bool IsSelectedDownloadUrl(VideoInfo videoInfo, DownloadLinkType linkType)
        {
            // Reads the flags set by CheckBatchDownloadTask. Only OriginalReplay or CutReplay can
            // match, so All or None always gives false. A set flag still needs a non-blank URL for
            // its link.
            var vt = videoInfo.DownloadLinkType;
            if (linkType == DownloadLinkType.OriginalReplay)
            {
                if (!string.IsNullOrWhiteSpace(videoInfo.OriginalDownloadUrl) && (vt & linkType) == linkType)
                {
                    return true;
                }
            }
            else if (linkType == DownloadLinkType.CutReplay)
            {
                if (!string.IsNullOrWhiteSpace(videoInfo.CutDownloadUrl) && (vt & linkType) == linkType)
                {
                    return true;
                }
            }
            return false;
        }

        public static IEnumerable<DownloadFile> GetNewDownloadFiles(bool isSingle, VideoType? videoType, string directory,bool isAutoChangeToMp4, bool isTrascodeFps, IEnumerable<VideoInfo> videoCollection)
        {
            // A missing or nonexistent directory falls back to the user's My Videos folder, which
            // is created if absent.
            if (string.IsNullOrEmpty(directory) || Directory.Exists(directory) == false)
            {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
            }

            // As an iterator, nothing here runs until the result is enumerated. Each enumeration
            // builds new DownloadFile objects with fresh temp paths.
            if (isSingle)
            {
                // In single mode First throws on an empty collection.
                var firstItem = videoCollection.First();
                // Without an explicit type, a little video yields one LittleVideo file if its
                // original link is flagged. Any other video yields up to two files, original
                // first, then cut.
                if (videoType == null)
                {
                    if (firstItem is LittleVideoInfo && IsSelectedDownloadUrl(firstItem, DownloadLinkType.OriginalReplay))/* 智能视频 */
                    {
                        yield return Common.NewDownloadFile(firstItem, VideoType.LittleVideo, directory, isAutoChangeToMp4, isTrascodeFps);
                    }
                    else
                    {
                        if (IsSelectedDownloadUrl(firstItem, DownloadLinkType.OriginalReplay))
                        {
                            yield return Common.NewDownloadFile(firstItem, VideoType.OriginalReplay, directory, isAutoChangeToMp4, isTrascodeFps);
                        }

                        if (IsSelectedDownloadUrl(firstItem, DownloadLinkType.CutReplay))
                        {
                            yield return Common.NewDownloadFile(firstItem, VideoType.CutReplay, directory, isAutoChangeToMp4, isTrascodeFps);
                        }
                    }
                }
                else
                {
                    // An explicit type yields exactly one file and ignores the selection flags.
                    yield return Common.NewDownloadFile(firstItem, videoType.Value, directory, isAutoChangeToMp4, isTrascodeFps);
                }
            }
            else
            {
                // In batch mode the first item's type decides the branch for the whole collection.
                // An empty collection reaches the else branch and yields nothing.
                var firstItem = videoCollection.FirstOrDefault();
                if (firstItem is GambitVideoInfo)/* 话题视频 - 有原画与剪辑 */
                {
                    foreach (var item in videoCollection)
                    {
                        if (IsSelectedDownloadUrl(item, DownloadLinkType.OriginalReplay))
                        {
                            yield return Common.NewDownloadFile(item, VideoType.OriginalReplay, directory, isAutoChangeToMp4, isTrascodeFps);
                        }

                        if (IsSelectedDownloadUrl(item, DownloadLinkType.CutReplay))
                        {
                            yield return Common.NewDownloadFile(item, VideoType.CutReplay, directory, isAutoChangeToMp4, isTrascodeFps);
                        }
                    }
                }
                else//智能视频 - 没有原画与剪辑
                {
                    foreach (var item in videoCollection)
                    {
                        if (IsSelectedDownloadUrl(item, DownloadLinkType.OriginalReplay))
                        {
                            // Non-gambit items become LittleVideo files when their original link
                            // is flagged; cut flags are not read here.
                            yield return Common.NewDownloadFile(item, VideoType.LittleVideo, directory, isAutoChangeToMp4, isTrascodeFps);
                        }
                    }
                }
            }
        }

        internal static async Task<string> GetHardDiskFreeSpaceInfo(string dirName, string stringFormat)
        {
            if (string.IsNullOrEmpty(dirName))
            {
                return "";
            }

            // Only the first character is used as the drive letter, upper-cased. The free-space
            // lookup runs on the thread pool so the caller's thread is not blocked. stringFormat
            // receives the drive as {0} and the size text as {1}: "{0}: {1}" with d:\x gives "D:
            // 12.50GB".
            var driveName = dirName.Substring(0, 1).ToUpper();
            var ret = await Task.Factory.StartNew(() =>
            {
                return LibHelper.GetHardDiskFreeSpace(driveName);
            });
            return string.Format(stringFormat, driveName, GetSpaceDesc(ret));
        }

        internal static string GetSpaceDesc(long length)
        {
            string desc;
            // Units are powers of 1024 with two decimals: 1536 gives 1.50KB, 1048576 gives 1.00MB,
            // and 1023 gives 1023B with no decimals.
            if (length >= 1099511627776)/* TB */
            {
                desc = (length * 1.0 / 1099511627776).ToString("0.00") + "TB";
            }
            else if (length >= 1073741824)/* GB */
            {
                desc = (length * 1.0 / 1073741824).ToString("0.00") + "GB";
            }
            else if (length >= 1048576)/* MB */
            {
                desc = (length * 1.0 / 1048576).ToString("0.00") + "MB";
            }
            else if (length >= 1024)/* KB */
            {
                desc = (length * 1.0 / 1024).ToString("0.00") + "KB";
            }
            else
            {
                desc = length + "B";
            }
            return desc;
        }

        /// <summary>
        /// 从视频文件中获取封面图片
        /// </summary>
        /// <param name="videoPath"></param>
        /// <param name="widthAndHeight"></param>
        /// <param name="cutTimeFrame">截取时间的位置点，默认截取第1秒</param>
        internal static string GetPicFromVideo(string videoPath, string widthAndHeight, string cutTimeFrame = "1")
        {
            // Returns empty text when the video is missing, when ffmpeg cannot be started, or when
            // it runs longer than 10 seconds.
            if (string.IsNullOrWhiteSpace(videoPath) || File.Exists(videoPath) == false)
            {
                return "";
            }

            using (var process = new Process())
            {
                try
                {
                    string filePath = Path.Combine(Path.GetDirectoryName(videoPath), Path.GetFileNameWithoutExtension(videoPath) + ".jpg");
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.ErrorDialog = false;
                    process.StartInfo.RedirectStandardError = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = LibHelper.GetFullPath("ffmpeg.exe");
                    process.StartInfo.WorkingDirectory = LibHelper.BaseDirectory;
                    // -ss takes the offset in seconds and -s the size in ffmpeg's WxH form, such
                    // as 320x240. Both are inserted without quotes.
                    process.StartInfo.Arguments = " -i \"" + videoPath + "\" -y -f image2 -ss " + cutTimeFrame + " -t 0.001 -s " + widthAndHeight + " \"" + filePath + "\"";
                    process.Start();
                    // On timeout the process is killed. Otherwise the returned path only means
                    // ffmpeg finished within the limit.
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill();
                        return "";
                    }
                    return filePath;
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
