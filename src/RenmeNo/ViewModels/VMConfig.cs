/*
 * Central static configuration store with two sources. Server URLs and display switches are
 * read-only values from the App.config appSettings. User settings live in an in-memory string
 * dictionary keyed by property name. InitFromDatabase fills that dictionary from the DownloadDAL
 * config table; until it runs, the typed getters return their defaults. Getters parse the stored
 * strings and supply defaults for missing keys, setters trim the text and raise a dirty flag, and
 * Save writes every entry back in one transaction, but only when the flag is set. The static
 * constructor also starts a background task that computes the machine id and loads the saved login
 * user into VMLocator.VMUserInfo.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Newtonsoft.Json.Linq;
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.DALs;
using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using RenmeNo.NortaRixVideoDownloader.ViewModels;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// app配置
    /// </summary>
    public static class VMConfig
    {
        /// <summary>
        /// 最大文件路径的长度
        /// </summary>
        public static int MaxFilePathLength { get; } = 240;

        /// <summary>
        /// 文件名称最大长度
        /// </summary>
        public static int MaxFileNameLength { get; } = 60;

        /// <summary>
        /// 下载队列最大数量
        /// </summary>
        public static int MaxDownloadQueueCount { get; } = 1500;

        /// <summary>
        /// 下载历史记录最大数量
        /// </summary>
        public static int MaxDownloadHistoryCount { get; } = 500;

        /// <summary>
        /// Runs once, on the first use of any VMConfig member. The work goes onto a task so the
        /// caller is not blocked by fingerprinting or the user-info lookup.
        /// </summary>
        static VMConfig()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // If the fingerprint cannot be read, the app's singleton mutex name is used as
                    // the machine id, so MacId still gets a value.
                    MacId = PCFingerHelper.GetFinger();
                }
                catch
                {
                    MacId = UIHelper.AppSingletonMutexName;
                }

                try
                {
                    // Blocks the background task on the asynchronous lookup through .Result. Any
                    // failure, including the AggregateException that .Result wraps it in, is
                    // swallowed by the catch below.
                    var data = VMLocator.VMUserInfo.GetLoginUserInfo().Result;
                    // Each field is copied only when the returned object has that key, so a
                    // partial record leaves the other user properties unchanged.
                    if (data != null)
                    {
                        if (data.TryGetValue("UID", out var uidJtoken))
                        {
                            VMLocator.VMUserInfo.UID = uidJtoken.Value<string>();

                        }

                        if (data.TryGetValue("UserName", out var userNameJtoken))
                        {
                            VMLocator.VMUserInfo.LoginUserName = userNameJtoken.Value<string>();

                        }

                        if (data.TryGetValue("NickName", out var nickNameJToken))
                        {
                            VMLocator.VMUserInfo.NickName = nickNameJToken.Value<string>();
                        }

                        if (data.TryGetValue("UserFace", out var userFaceJtoken))
                        {
                            VMLocator.VMUserInfo.UserFace = userFaceJtoken.Value<string>();

                        }

                        if (data.TryGetValue("LoginType", out var loginTypeJtoken))
                        {
                            VMLocator.VMUserInfo.LoginType = loginTypeJtoken.Value<int>();

                        }

                    }
                    // Auto login is offered only when UserFace holds text; an empty or missing
                    // UserFace gives false.
                    VMLocator.VMUserInfo.IsCanAutoLogin = !string.IsNullOrEmpty(VMLocator.VMUserInfo.UserFace);
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    // Runs on success and failure alike, so IsLoginEnabled becomes true once the
                    // lookup has finished either way.
                    VMLocator.VMUserInfo.IsLoginEnabled = true;
                }              
            });
        }

        /// <summary>
        /// MacID
        /// </summary>
        internal static string MacId { get; private set; } = "";

        #region 基础配置
        /// <summary>
        /// 从本地配置文件App.config读取配置信息，一旦Apps.config修改，就可以生效
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string GetValueFromConfigFile([CallerMemberName] string key = "")
        {
            // In the designer, no config file is read and an empty string is returned.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                return "";
            }
            // CallerMemberName supplies the calling property's name as the key, so reading
            // DownloadApiUrl looks up the appSettings key "DownloadApiUrl". A missing key yields
            // null.
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 字典是否已经改变
        /// </summary>
        private static bool m_DictIsHasChanged = false;

        /// <summary>
        /// 字典
        /// </summary>
        private static readonly Dictionary<string, string> m_DictConfig = new Dictionary<string, string>();

        /// <summary>
        /// 从本地字典读取配置信息
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string GetValueFromDictionary([CallerMemberName]string key = "")
        {
            if (ViewModelBase.IsInDesignModeStatic)
            {
                return "";
            }
            // Pairs with the lock in SetValueToDictionary, so a read never sees the dictionary
            // partway through an update.
            lock (m_DictConfig)
            {
                if (m_DictConfig.TryGetValue(key, out string value))
                {
                    return value;
                }
            }
            // A missing key reads as an empty string, which the typed getters treat as "use the
            // default".
            return "";
        }

        /// <summary>
        /// 保存到局部字典
        /// </summary>
        /// <param name="value"></param>
        /// <param name="key"></param>
        private static void SetValueToDictionary(string value, [CallerMemberName]string key = "")
        {
            if (ViewModelBase.IsInDesignModeStatic)
            {
                return;
            }
            // Values are stored trimmed; a null value stays null.
            value = value?.Trim();
            lock (m_DictConfig)
            {
                // The dirty flag is raised only for a new key or a changed value; storing "3" over
                // an existing "3" leaves the flag as it was.
                if (!m_DictConfig.TryGetValue(key, out string oldValue))
                {
                    m_DictConfig.Add(key, value);
                    m_DictIsHasChanged = true;
                }
                else
                {
                    if (oldValue != value)
                    {
                        m_DictConfig[key] = value;
                        m_DictIsHasChanged = true;
                    }
                }
            }
        }
        #endregion

        #region 显示不显示配置

        /// <summary>
        /// 转换帧率
        /// </summary>
        public static Visibility TrascodeFpsVisibility
        {
            get
            {
                string value = GetValueFromConfigFile();
                if (string.IsNullOrEmpty(value))
                {
                    return Visibility.Collapsed;
                }

                // Convert.ToBoolean accepts only "True" or "False" in any letter case; any other
                // text throws a FormatException.
                return Convert.ToBoolean(value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 确认是不是新版本
        /// </summary>
        internal static bool IsNewVersion { get; set; }

        #endregion

        #region 服务器API配置

        /// <summary>
        /// 下载视频获取视频URL的API基础地址
        /// </summary>
        public static string DownloadApiUrl => GetValueFromConfigFile();

        /// <summary>
        /// 下载频道获取视频URL的API基础地址
        /// </summary>
        public static string ArchiveApiUrl => GetValueFromConfigFile();

        /// <summary>
        /// 登录界面URL
        /// </summary>
        public static string LoginPage
        {
            get
            {
                var loginPage = GetValueFromConfigFile();
                // Appends the machineCode parameter with '&' if the configured URL already has a
                // query string, otherwise with '?'.
                if (loginPage.IndexOf("?") > -1)
                {
                    // The encrypted code combines the product tag, MacId and a fresh id from
                    // LibHelper.NewId, and the whole URL is rebuilt on every read.
                    loginPage = loginPage + "&machineCode=" + HttpUtility.UrlEncode(AutoLoginHelper.MacCodeUrlEncrypt("renmeno " + MacId + " " + LibHelper.NewId()));
                }
                else
                {
                    loginPage = loginPage + "?machineCode=" + HttpUtility.UrlEncode(AutoLoginHelper.MacCodeUrlEncrypt("renmeno " + MacId + " " + LibHelper.NewId()));
                }

                return loginPage;
            }
        }

        /// <summary>
        /// 帮助界面
        /// </summary>
        public static string HelpPageUrl => GetValueFromConfigFile();

        /// <summary>
        /// 用户协议界面
        /// </summary>
        public static string UserProtocolPageUrl => GetValueFromConfigFile();

        /// <summary>
        /// 创建房间界面
        /// </summary>
        public static string CreateLiveRoomUrl => GetValueFromConfigFile();

        /// <summary>
        /// 推流界面
        /// </summary>
        public static string LiveRoomLiveUpUrl => GetValueFromConfigFile();
        #endregion

        #region 本地配置
        /// <summary>
        /// 合并吗抽材料完成后是否删除临时文件
        /// </summary>
        public static bool IsDeleteTempFile
        {
            get
            {
                string value = GetValueFromDictionary();
                // A missing value means true, so temp-file deletion is on by default. Stored text
                // comes from bool.ToString, which gives "True" or "False", and that parses back
                // here.
                return string.IsNullOrEmpty(value) || Convert.ToBoolean(value);
            }
            set
            {
                SetValueToDictionary(value.ToString());
            }
        }

        /// <summary>
        /// 否自动将自动转为Mp4
        /// </summary>
        public static bool IsAutoChangeToMp4
        {
            get
            {
                string value = GetValueFromDictionary();
                // Also defaults to true when nothing is stored.
                return string.IsNullOrEmpty(value) || Convert.ToBoolean(value);
            }
            set
            {
                SetValueToDictionary(value.ToString());
            }
        }

        /// <summary>
        /// 是否自动重试
        /// </summary>
        public static bool IsAutoRetry
        {
            get
            {
                string value = GetValueFromDictionary();
                // Automatic retry defaults to on when nothing is stored.
                return string.IsNullOrEmpty(value) || Convert.ToBoolean(value);
            }
            set
            {
                SetValueToDictionary(value.ToString());
            }

        }

        /// <summary>
        /// 是否让帧数保持和原视频一致
        /// </summary>
        public static bool IsTrascodeFps
        {
            get
            {
                string value = GetValueFromDictionary();
                // Unlike the settings above, this one defaults to false when nothing is stored.
                return !string.IsNullOrEmpty(value) && Convert.ToBoolean(value);
            }
            set
            {
                SetValueToDictionary(value.ToString());
            }
        }

        /// <summary>
        /// 并行下载任务数量
        /// </summary>
        public static int ParallelTaskCount
        {
            get
            {
                string value = GetValueFromDictionary();
                // Defaults to 3 parallel tasks; stored text that is not a number makes
                // Convert.ToInt32 throw.
                return string.IsNullOrEmpty(value) ? 3 : Convert.ToInt32(value);
            }
            set
            {
                SetValueToDictionary(value.ToString());
            }
        }

        /// <summary>
        /// 每条下载任务的最大重试错误
        /// </summary>
        public static int MaxRetryCount
        {
            get
            {
                string value = GetValueFromDictionary();
                // Defaults to 5 retries per task when nothing is stored.
                return string.IsNullOrEmpty(value) ? 5 : Convert.ToInt32(value);
            }
            set
            {
                SetValueToDictionary(value.ToString());
            }
        }

        /// <summary>
        /// 视频转换类型
        /// </summary>
        public static TrancodeType TrancodeType
        {
            get
            {
                // Without hardware transcode support, the stored choice is ignored and Software is
                // returned, although the setter still accepts other values.
                if (!VMLocator.VMUserInfo.IsSupportHardwareTranscode)
                {
                    return TrancodeType.Software;
                }

                string value = GetValueFromDictionary();
                // The enum is stored as its integer text, so a stored "1" becomes (TrancodeType)1.
                // With no stored value, the default comes from LVMLocator.SettingContext.
                return string.IsNullOrEmpty(value) ? LVMLocator.SettingContext.TrancodeType : (TrancodeType)Convert.ToInt32(value);
            }
            set
            {
                // Stores the numeric value rather than the enum name, matching the Convert.ToInt32
                // parse in the getter.
                SetValueToDictionary(((int)value).ToString());
            }
        }

        /// <summary>
        /// 是否添加默认下载路径
        /// </summary>
        public static bool IsForDefaultDownloadDirectory
        {
            get
            {
                string value = GetValueFromDictionary();
                // Defaults to false, so the default folder is not applied until the user turns it
                // on.
                return !string.IsNullOrEmpty(value) && Convert.ToBoolean(value);
            }
            set
            {
                SetValueToDictionary(value.ToString());
            }
        }

        /// <summary>
        /// 下载路径
        /// </summary>
        public static string DefaultDownloadDirectory
        {
            // Returns the raw dictionary text; an empty string means no folder has been chosen.
            get { return GetValueFromDictionary(); }
            set { SetValueToDictionary(value); }
        }
        #endregion

        #region 加载配置文件

        /// <summary>
        /// 加载数据库中的配置
        /// </summary>
        /// <returns></returns>
        internal static async Task InitFromDatabase()
        {
            using (var dal = DALFactory.GetDAL<DownloadDAL>())
            {
                // Clearing first makes this a full reload. Rows are added with Add, so two rows
                // with the same name throw an ArgumentException.
                m_DictConfig.Clear();
                var configs = await dal.GetAllConfig();
                foreach (var config in configs)
                {
                    m_DictConfig.Add(config.Name, config.Value);
                }
                // The freshly loaded state counts as unchanged.
                m_DictIsHasChanged = false;
                // A stored folder that no longer exists is cleared and the default-folder option
                // switched off. Clearing a non-empty folder raises the dirty flag again, so the
                // next Save writes the correction.
                if (!string.IsNullOrWhiteSpace(DefaultDownloadDirectory) && !Directory.Exists(DefaultDownloadDirectory))
                {
                    DefaultDownloadDirectory = "";
                    IsForDefaultDownloadDirectory = false;
                }
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        /// <returns></returns>
        internal static async Task Save()
        {
            // Returns without writing when no setter has changed a value since the last load or
            // save, or when the dictionary is empty.
            if (!m_DictIsHasChanged || m_DictConfig.Count < 1)
            {
                return;
            }

            using (var dal = DALFactory.GetDAL<DownloadDAL>())
            {
                using (IDbTransaction trans = dal.DbTransaction)
                {
                    try
                    {
                        // Writes every entry, not only the changed ones, inside the DAL's
                        // transaction.
                        await dal.SaveConfig(m_DictConfig.Select(s => new Config { Name = s.Key, Value = s.Value }));
                        trans.Commit();
                        // The flag is cleared only after a successful commit.
                        m_DictIsHasChanged = false;
                    }
                    catch (Exception ex)
                    {
                        // On failure the transaction is rolled back and the error logged but not
                        // rethrown. The dirty flag stays set, so a later Save tries the write
                        // again.
                        trans.Rollback();
                        LibHelper.LogFatal(ex);
                    }
                }
            }
        }
        #endregion
    }
}
