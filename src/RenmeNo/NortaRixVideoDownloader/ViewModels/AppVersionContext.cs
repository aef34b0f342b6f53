/*
 * Holds the update-check state shown to the user and keeps the auto-check setting between runs.
 * Init runs on a worker thread. It first restores IsAutoCheckUpdate from appversioncontext.json,
 * so startup works offline, then calls CheckUpdate, which posts the running version to the
 * configured GetVersionApi URL and fills Code, Title, Content, NewestVersion and RenewAddress from
 * the JSON reply. When Code is positive and either the update is compulsory or auto-check is on,
 * Init switches the main view model to the update page on the UI thread. A compulsory update also
 * opens the download address and closes the main window. Save writes the object back to the same
 * file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using RenmeNo.NortaRixVideoDownloader.Helpers;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using static RenmeNo.NortaRixVideoDownloader.ViewModels.VMAlterDialog;
using Xml = System.Xml;

namespace RenmeNo.NortaRixVideoDownloader.ViewModels
{
    public class AppVersionContext : ObservableObject
    {
        /// <summary>
        /// The API URL is read from app settings once. NewestVersion starts as the running
        /// assembly's version, so the app counts as current until a check succeeds.
        /// </summary>
        public AppVersionContext()
        {
            _apiUrl = ConfigurationManager.AppSettings["GetVersionApi"];
            NewestVersion = LibHelper.GetAssemblyVersion(GetType().Assembly, false);
        }

        private string _apiUrl; // 更新的API
        private string _title; // 弹窗标题
        private string _content; // 弹窗内容
        /// <summary>
        /// Init treats 2 as compulsory and any positive value as an available update. CheckUpdate
        /// sets 0 for an empty reply and raises the value to 1 when the server version is newer and
        /// 2 is not set.
        /// </summary>
        private int _code; // 版本号
        private bool _isHasError; // 是否检查更新失败
        private string _newestVersion; // 最新版本
        private string _renewAddress; // 更新地址
        private bool _isAutoCheckUpdate; // 自动更新

        /// <summary>
        /// Only Init sets this, and only for code 2. The XmlIgnore and JsonIgnore attributes here
        /// and on the following properties keep server-derived state out of the saved file.
        /// </summary>
        [Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public bool IsCompulsoryUpdate
        {
            get => _compulsoryUpdate;
            private set => Set(ref _compulsoryUpdate, value);
        }

        [Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string Title
        {
            get => _title;
            private set => Set(ref _title, value);
        }

        [Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string Content
        {
            get => _content;
            private set => Set(ref _content, value);
        }

        [Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public int Code
        {
            get => _code;
            private set => Set(ref _code, value);
        }

        [Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public bool IsHasError
        {
            get => _isHasError;
            private set => Set(ref _isHasError, value);
        }

        [Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string NewestVersion
        {
            get => _newestVersion;
            private set => Set(ref _newestVersion, value);
        }

        [Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string RenewAddress
        {
            get => _renewAddress;
            private set => Set(ref _renewAddress, value);
        }

        /// <summary>
        /// This is the only property in this class without JsonIgnore, so it is the only one Save
        /// writes from here and the only value Init reads back.
        /// </summary>
        public bool IsAutoCheckUpdate
        {
            get => _isAutoCheckUpdate;
            set => Set(ref _isAutoCheckUpdate, value);
        }

        private bool _compulsoryUpdate; // 强制更新

        internal void Init()
        {
            // This runs on a worker thread, so the blocking .Result below does not hold up the UI.
            // Any exception, including one from a corrupt saved JSON file, is logged and ends the
            // check.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // 不管当前能不能访问网络,至少先把之前保存的数据填到 VM
                    // 这样就算当前无网络连接,也可以正常启动应用
                    var dataContextFile = Helper.GetApplicaionDataPath("appversioncontext.json");
                    if (File.Exists(dataContextFile))
                    {
                        var json = File.ReadAllText(dataContextFile);
                        var jObject = JObject.Parse(json);
                        IsAutoCheckUpdate = jObject.Value<bool>("IsAutoCheckUpdate");
                    }

                    // A non-null result is an error message. On failure nothing is shown, and the
                    // app keeps running with the values already loaded.
                    if (!string.IsNullOrEmpty(CheckUpdate().Result))
                        return;
                    var code = Code;
                    if (code > 0)
                    {
                        // 强制更新 = 2
                        if (code == 2 || IsAutoCheckUpdate)
                        {
                            // The view model and window changes are queued onto the UI thread.
                            // Code was copied into a local first, so a later change to Code does
                            // not alter which branch runs.
                            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                            {
                                LVMLocator.VMMain.IsShowSettingLayer = true;
                                LVMLocator.VMMain.SettingPageSource =
                                    LibHelper.MakePackUri(
                                        "NortaRixVideoDownloader/Pages/UpdateExplainPage.xaml",
                                        GetType().Assembly.ToString());
                                if (code == 2)
                                {
                                    IsCompulsoryUpdate = true;
                                    Helper.ShowAlterDialog(AlertDialogType.Warning,
                                        "当前版本过低\n更新后才可继续使用");
                                    RenmeNo.Helpers.Common.IsShuttingDown = true;
                                    // The address is opened in the default shell handler only if
                                    // it is an absolute http or https URI. An empty or
                                    // other-scheme RenewAddress skips the launch, but the window
                                    // still closes.
                                    if (Uri.TryCreate(RenewAddress, UriKind.Absolute, out var renewUri) &&
                                        (renewUri.Scheme == Uri.UriSchemeHttp || renewUri.Scheme == Uri.UriSchemeHttps))
                                    {
                                        Process.Start(new System.Diagnostics.ProcessStartInfo(renewUri.AbsoluteUri) { UseShellExecute = true });
                                    }
                                    Application.Current?.MainWindow?.Close();
                                }
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    LibHelper.LogFatal(e);
                }
            });
        }

        /// <summary>
        /// Writes this object as JSON to appversioncontext.json synchronously, overwriting any
        /// earlier file. Failures are logged, not thrown.
        /// </summary>
        public void Save()
        {
            try
            {
                // 放在同步方法中
                // 直接保存
                var dataContextFile = Helper.GetApplicaionDataPath("appversioncontext.json");
                File.WriteAllText(dataContextFile, JsonConvert.SerializeObject(this));
            }
            catch (Exception e)
            {
                LibHelper.LogFatal(e);
            }
        }

        /// <summary>
        /// Returns null on success, including when the server reports nothing new, and an error
        /// message on failure, with IsHasError set to match. Exceptions from the request or from
        /// parsing are logged and turned into the failure message.
        /// </summary>
        public async Task<string> CheckUpdate()
        {
            IsHasError = false;
            string errMesg = null;
            using (var client = new HttpClient())
            {
                try
                {
                    var assembly = GetType().Assembly;
                    using (var content = new MultipartFormDataContent())
                    {
                        // The request is a multipart form with a single versionCode field that
                        // holds the running version.
                        content.Add(new StringContent(LibHelper.GetAssemblyVersion(assembly, false)),
                            "versionCode");
                        using (var responese = await client.PostAsync(_apiUrl, content))
                        {
                            responese.EnsureSuccessStatusCode();
                            var str = await responese.Content.ReadAsStringAsync();
                            if (string.IsNullOrEmpty(str))
                            {
                                // 没数据直接认为没有新版本
                                NewestVersion = LibHelper.GetAssemblyVersion(assembly, false);
                                Code = 0;
                                return errMesg;
                            }

                            var root = JObject.Parse(str);
                            // A reply with isok false counts as a failure. Its Msg field is only
                            // logged.
                            if (!root.Value<bool>("isok"))
                            {
                                errMesg = "获取更新信息失败";
                                IsHasError = true;
                                LibHelper.LogInfo(errMesg + " " + root.Value<string>("Msg"));
                                return errMesg;
                            }

                            Code = root.Value<int>("code");
                            var data = root["dataObj"];
                            Title = data.Value<string>("title");
                            Content = data.Value<string>("content");
                            NewestVersion = data.Value<string>("version");
                            if (string.IsNullOrEmpty(NewestVersion))
                            {
                                NewestVersion = LibHelper.GetAssemblyVersion(assembly, false); // 无数据直接认为是最新版
                            }

                            // Both spellings of the address key are accepted. When both are
                            // present, renewAddress wins because it is read last, and a missing
                            // address ends up as an empty string.
                            if (data.Value<string>("renewAdress") != null)
                            {
                                RenewAddress = data.Value<string>("renewAdress");
                            }

                            if (data.Value<string>("renewAddress") != null)
                            {
                                RenewAddress = data.Value<string>("renewAddress");
                            }

                            RenewAddress = RenewAddress ?? string.Empty;
                            Version version = assembly.GetName().Version;
                            Version newestVersion = new Version(NewestVersion);
                            if (Code != 2 && newestVersion > version) // 强制更新(2)不被普通更新覆盖
                            {
                                Code = 1;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LibHelper.LogFatal(e);
                    IsHasError = true;
                    return "获取更新信息失败";
                }
            }

            return errMesg;
        }
    }
}
