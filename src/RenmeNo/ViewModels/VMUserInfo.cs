/*
 * Holds the logged-in user's profile and session sign as bindable properties, and runs the login
 * lifecycle. AutoLogin parses the server's login JSON into the shared VMLocator.VMUserInfo
 * instance and stores a token through AutoLoginHelper. Unless silent, it then calls Login and, on
 * the UI thread, opens the per-user database, loads config, starts the temp-directory manager and
 * shows the main window. Login marks the user logged in, writes an AES-encrypted summary to
 * LoginUserInfo.json in the Personal folder, and starts a 26-minute timer that swaps Sign for a
 * renewed token. Logout stops that timer, blanks every profile field and checks out with the old
 * sign.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using RenmeNo.Helpers;
using RenmeNo.Models;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static RenmeNo.Models.Enums;

namespace RenmeNo.ViewModels
{
    public class VMUserInfo : ObservableObject
    {
        #region 静态 实例属性

        #endregion

        #region 成员

        #region 公开成员

        /// <summary>
        /// Each tuple is (enum value, its description from LibHelper.GetEnumDes, tooltip text or
        /// null); the array is built once in the constructor, with one entry per TrancodeType
        /// value.
        /// </summary>
        public Tuple<TrancodeType, string, string>[] TrancodeTypes { get => m_TrancodeTypes; private set => Set(ref m_TrancodeTypes, value); }
        /// <summary>
        /// 是否开启硬件转码 (全局状态，必须由VMConfig设置)
        /// </summary>
        public bool IsSupportHardwareTranscode { get; internal set; }
        /// <summary>
        /// 显示的登录按钮是否可以点击
        /// </summary>
        public bool IsLoginEnabled
        {
            get { return _isLoginEnabled; }
            internal set
            {
                Set(ref _isLoginEnabled, value);
            }
        }
        /// <summary>
        /// 0芯象账户 1手机账户
        /// </summary>
        public int LoginType { get => _loginType; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._loginType, value); }
        /// <summary>
        /// 用户是否已登录
        /// </summary>
        public bool IsLogined { get => _isLogined; [MethodImpl(MethodImplOptions.Synchronized)] private set => this.Set(ref this._isLogined, value); }
        /// <summary>
        /// 是否处于离线模式
        /// </summary>
        public bool IsNetworkOutline { get => _isNetworkOutline; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._isNetworkOutline, value); }
        /// <summary>
        /// 用户ID(业务系统)
        /// </summary>
        public string UID { get => _uid; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._uid, value); }
        /// <summary>
        /// (业务系统)
        /// </summary>
        public string ID { get => _id; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._id, value); }
        /// <summary>
        /// 登录账号ID(业务系统)
        /// </summary>
        public string LoginID { get => _loginId; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._loginId, value); }
        /// <summary>
        /// 头像URL(业务系统)
        /// </summary>
        public string UserFace { get => _userFace; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._userFace, value); }
        /// <summary>
        /// 是否能使用上一次用户账户登录
        /// </summary>
        public bool IsCanAutoLogin { get => _isCanAutoLogin; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._isCanAutoLogin, value); }
        /// <summary>
        /// 用户昵称(业务系统)
        /// </summary>
        public string NickName { get => _nickname; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._nickname, value); }
        /// <summary>
        /// 微信openId(业务系统)
        /// </summary>
        public string OpenID { get => _openId; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._openId, value); }
        /// <summary>
        /// 手机号(业务系统)
        /// </summary>
        public string Phone { get => _phone; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._phone, value); }
        /// <summary>
        /// 性别(业务系统)
        /// </summary>
        public int Sex { get => _sex; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._sex, value); }
        /// <summary>
        /// 状态(业务系统)
        /// </summary>
        public int State { get => _state; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._state, value); }
        /// <summary>
        /// 微信UnionId(业务系统)
        /// </summary>
        public string UnionID { get => _unionid; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._unionid, value); }
        /// <summary>
        /// (业务系统)
        /// </summary>
        public string Vzuid { get => _vzuid; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._vzuid, value); }
        /// <summary>
        /// (业务系统)
        /// </summary>
        public string Zbid { get => _zbid; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._zbid, value); }
        /// <summary>
        /// 笑秀域名(业务系统)
        /// </summary>
        public string DomainUrl { get => _domainUrl; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._domainUrl, value); }
        /// <summary>
        /// 笑秀服务器地址
        /// </summary>
        public string ServerUrl { get => _serverUrl; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._serverUrl, value); }
        /// <summary>
        /// API登录签名用
        /// </summary>
        internal string Sign { [MethodImpl(MethodImplOptions.Synchronized)] get => _sign; [MethodImpl(MethodImplOptions.Synchronized)] set => _sign = value; }
        /// <summary>
        /// 登录账户用户名 0芯象账户 1手机账户
        /// </summary>
        public string LoginUserName { get => _loginUserName; [MethodImpl(MethodImplOptions.Synchronized)] internal set => this.Set(ref this._loginUserName, value); }

        #endregion

        #region 私有成员
        /// <summary>
        /// Created by Login and torn down by DisposeRenewTimer; null while no renewal is scheduled.
        /// </summary>
        private DispatcherTimer m_RenewTimer = null;
        private Tuple<TrancodeType, string, string>[] m_TrancodeTypes = null;
        private bool _isLoginEnabled = true;
        private int _loginType = 0;
        private bool _isLogined = false;
        private bool _isNetworkOutline = false;
        private string _uid = ""; //(业务系统)
        private string _id = ""; //(业务系统)
        private string _loginId = ""; //(业务系统)
        private string _userFace = ""; //(业务系统)
        private bool _isCanAutoLogin = false;
        private string _nickname = ""; //(业务系统)
        private string _openId = ""; //(业务系统)
        private string _phone = ""; //(业务系统)
        private int _sex = 0; //(业务系统)
        private int _state = 0; //(业务系统)
        private string _unionid = ""; //(业务系统)
        private string _vzuid = ""; //(业务系统)
        private string _zbid = ""; //(业务系统)
        private string _domainUrl = ""; //(业务系统)
        private string _serverUrl = ""; //(业务系统)
        /// <summary>
        /// Replaced by each successful renewal tick and blanked by Logout.
        /// </summary>
        private string _sign = "";
        private string _loginUserName = "";
        /// <summary>
        /// Guards M_RenewTimer_Tick against overlap: a tick can fire again while the previous
        /// renewal request is still being awaited.
        /// </summary>
        private bool m_RenewingToken = false;
        #endregion

        #endregion

        internal VMUserInfo()
        {
            // Default display name until login data overwrites it.
            NickName = "芯象用户";

            #region 初始化可选转码方案

            //以下是为了调用以下代码触发这个类
            LibHelper.GetAllEnumDes(TrancodeType.Hardware);

            //获取可选转码方案数据
            Array aryTrancode = Enum.GetValues(typeof(TrancodeType));
            // Capacity is preset to the number of enum values, since exactly one tuple is added
            // per value.
            List<Tuple<TrancodeType, string, string>> lstTrancodeType = new List<Tuple<TrancodeType, string, string>>(aryTrancode.Length);
            string desc = "";
            foreach (Enum item in aryTrancode)
            {
                // Hardware and Software get a two-line description; any other enum value gets null
                // as the third tuple item.
                switch ((TrancodeType)item)
                {
                    case TrancodeType.Hardware:
                        desc = "利用GPU计算能力转码\n转码速度较快，但兼容性不高";
                        break;
                    case TrancodeType.Software:
                        desc = "仅使用CPU计算能力转码\n兼容性好，但转码速度慢";
                        break;
                    default:
                        desc = null;
                        break;
                }
                lstTrancodeType.Add(new Tuple<TrancodeType, string, string>((TrancodeType)item, LibHelper.GetEnumDes(item), desc));
            }
            TrancodeTypes = lstTrancodeType.ToArray();
            #endregion
        }
        /// <summary>
        /// Fire-and-forget: the file is written on a separate task, the caller is never told
        /// whether it succeeded, and failures are only logged. Property values are read when the
        /// task runs, not when this method is called. The file holds LoginTime, Version, LoginType,
        /// UID, UserFace, NickName and UserName as compact JSON encrypted with Common.AESEncrypt,
        /// and GetLoginUserInfo reads it back.
        /// </summary>
        private void WriteLoginInfo()
        {
            string encrpt = "";
            //登录成功后 保存登录用户账户信息到本地
            Task.Factory.StartNew(() =>
            {
                try
                {
                    JObject accountObj = new JObject();
                    accountObj.Add("LoginTime", DateTime.Now);
                    accountObj.Add("Version", LibHelper.GetAssemblyVersion(GetType().Assembly, false));
                    accountObj.Add("LoginType", LoginType);
                    accountObj.Add("UID", UID);
                    accountObj.Add("UserFace", UserFace);
                    accountObj.Add("NickName", NickName);
                    accountObj.Add("UserName", LoginUserName);

                    string json = accountObj.ToString(Formatting.None);
                    encrpt = Common.AESEncrypt(json);
                    // Overwrites any earlier login file.
                    System.IO.File.WriteAllText(LibHelper.CombineEnvironmentPath(Environment.SpecialFolder.Personal, "LoginUserInfo.json"), encrpt);
                }
                catch (Exception ex)
                {
                    LibHelper.LogFatal(ex);
                }
            });

        }
        /// <summary>
        /// The task's result is null when the file is missing, when it decrypts to an empty string,
        /// or when any step throws (for example, unparsable JSON), so callers must check for null.
        /// </summary>
        internal Task<JObject> GetLoginUserInfo()
        {
            return Task<JObject>.Factory.StartNew(() =>
            {
                try
                {
                    string path = LibHelper.CombineEnvironmentPath(Environment.SpecialFolder.Personal, "LoginUserInfo.json");
                    if (!System.IO.File.Exists(path))
                    {
                        return null;
                    }
                    string json = Common.AESDecrypt(System.IO.File.ReadAllText(path));
                    if (string.IsNullOrEmpty(json))
                    {
                        return null;
                    }
                    return JObject.Parse(json);
                }
                catch (Exception ex)
                {
                    LibHelper.LogFatal(ex);
                    return null;
                }
            });
        }
        /// <summary>
        /// Removes the login file that WriteLoginInfo writes and GetLoginUserInfo reads.
        /// </summary>
        internal void ClearLoginUserInfo()
        {
            LibHelper.DeleteFile(LibHelper.CombineEnvironmentPath(Environment.SpecialFolder.Personal, "LoginUserInfo.json"));
        }

        /// <summary>
        /// 自动登录
        /// </summary>
        /// <param name="json">登录信息的JSON对象</param>
        /// <param name="isCancel">静默登录模式</param>
        /// <param name="callBack">执行完后的回调</param>
        internal void AutoLogin(string json, bool isCancel = false, Action callBack = null)
        {
            // Malformed JSON throws here before any field changes. Each key below is optional and
            // overwrites its property only when present. Keys match case-sensitively as written,
            // for example "Id" but "uid". All values go to VMLocator.VMUserInfo rather than to
            // this instance directly.
            JObject loginResultObj = JObject.Parse(json);
            JToken tmp = null;

            if (loginResultObj.TryGetValue("uid", out tmp))
            {
                VMLocator.VMUserInfo.UID = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("Id", out tmp))
            {
                VMLocator.VMUserInfo.ID = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("loginId", out tmp))
            {
                VMLocator.VMUserInfo.LoginID = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("headimgurl", out tmp))
            {
                string url = tmp.Value<string>();
                // An empty or whitespace avatar URL falls back to the packaged default image's
                // pack URI.
                if (string.IsNullOrWhiteSpace(url))
                {
                    VMLocator.VMUserInfo.UserFace = LibHelper.MakePackUri(
                          @"Images/default-userface.png"
                        , GetType().Assembly.ToString()).ToString();
                }
                else
                {
                    VMLocator.VMUserInfo.UserFace = url;
                }
            }
            if (loginResultObj.TryGetValue("nickname", out tmp))
            {
                VMLocator.VMUserInfo.NickName = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("openid", out tmp))
            {
                VMLocator.VMUserInfo.OpenID = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("phone", out tmp))
            {
                VMLocator.VMUserInfo.Phone = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("sex", out tmp))
            {
                VMLocator.VMUserInfo.Sex = tmp.Value<int>();
            }
            if (loginResultObj.TryGetValue("unionid", out tmp))
            {
                VMLocator.VMUserInfo.UnionID = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("vzuid", out tmp))
            {
                VMLocator.VMUserInfo.Vzuid = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("zbid", out tmp))
            {
                VMLocator.VMUserInfo.Zbid = tmp.Value<string>();
            }

            if (loginResultObj.TryGetValue("DomainUrl", out tmp))
            {
                VMLocator.VMUserInfo.DomainUrl = tmp.Value<string>();
            }

            if (loginResultObj.TryGetValue("ServerUrl", out tmp))
            {
                VMLocator.VMUserInfo.ServerUrl = tmp.Value<string>();
            }

            if (loginResultObj.TryGetValue("sign", out tmp))
            {
                VMLocator.VMUserInfo.Sign = tmp.Value<string>();
            }
            if (loginResultObj.TryGetValue("pwdcode", out tmp))
            {
                // pwdcode is not kept on this object; it goes to AutoLoginHelper together with UID
                // and VMConfig.MacId, so UID must already be parsed above.
                AutoLoginHelper.SetToken(VMLocator.VMUserInfo.UID, tmp.Value<string>(), VMConfig.MacId);
            }
            // Silent mode stops here: fields are filled, but there is no Login, no renewal timer
            // and no main window.
            if (isCancel) return;
            VMLocator.VMUserInfo.Login();

            // Queued onto the UI thread. The database for this UID is opened before configuration
            // is loaded from it, and callBack runs only after the main window is shown.
            UIHelper.BeginInvokeOnUI(async () =>
            {
                await NortaRix.Lib.SQLite.DbBase.InitDbFiles(VMLocator.VMUserInfo.UID);

                //初始化配置
                await VMConfig.InitFromDatabase();

                UnholdTempDirectoryManager.Start();

                //显示主窗口 隐藏登录窗口
                var win = new MainWindow();
                // The new window becomes the application's main window before it is shown.
                Application.Current.MainWindow = win;
                win.Show();
                callBack?.Invoke();
            });
        }
        internal async Task Logout()
        {
            //记录当前状态
            bool isLogind = IsLogined;
            // The flag and sign are captured before clearing, because checkout needs the old sign
            // after every field has been blanked.
            string signTmp = Sign;

            //停止续签
            DisposeRenewTimer();

            //清理资料
            IsLogined = false;
            Sign = "";
            UID = "";
            ID = "";
            LoginID = "";
            UserFace = "";
            NickName = "";
            OpenID = "";
            Phone = "";
            Sex = 0;
            State = 0;
            UnionID = "";
            Vzuid = "";
            Zbid = "";
            DomainUrl = "";
            ServerUrl = "";
            LoginUserName = "";

            // Checkout happens only when a session was active and had a non-blank sign; its
            // failure is logged, not rethrown.
            if (isLogind && !string.IsNullOrWhiteSpace(signTmp))
            {
                try
                {
                    await APICallerFactory.DownloadAPICaller.DownloaderCheckOut(signTmp);
                }
                catch (Exception ex)
                {
                    LibHelper.LogFatal(ex, @"VMUserInfo::Unlogin");
                }
            }
        }
        internal void Login()
        {
            IsLogined = true;

            #region 登录成功后 保存登录用户账户信息到本地
            this.WriteLoginInfo();
            #endregion

            // Disposing first means repeated Login calls never leave two timers renewing the same
            // session.
            DisposeRenewTimer();

            // With a 26-minute interval, the first renewal comes 26 minutes after login and then
            // every 26 minutes while logged in.
            m_RenewTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                //续期时间间隔
                Interval = TimeSpan.FromMinutes(26),
            };
            m_RenewTimer.Tick += this.M_RenewTimer_Tick;
            m_RenewTimer.Start();
        }
        /// <summary>
        /// 释放掉续签计时器
        /// </summary>
        private void DisposeRenewTimer()
        {
            if (m_RenewTimer != null)
            {
                // Unsubscribing before dropping the reference keeps the old timer from calling
                // this handler again.
                m_RenewTimer.Tick -= this.M_RenewTimer_Tick;
                m_RenewTimer?.Stop();
                m_RenewTimer = null;
            }
        }

        /// <summary>
        /// 续签(Token续期)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void M_RenewTimer_Tick(object sender, EventArgs e)
        {
            // Skips this tick if the previous renewal is still running.
            if (m_RenewingToken) return;
            m_RenewingToken = true;

            try
            {
                //登录状态情况下 才会进行续签
                bool isLogind = IsLogined;
                string signTmp = Sign;
                // These early returns still pass through finally, so the guard is reset.
                if (!isLogind || string.IsNullOrWhiteSpace(signTmp)) return;

                string result = await APICallerFactory.DownloadAPICaller.GetDownloaderToken(signTmp);
                // A blank server result keeps the current sign.
                if (string.IsNullOrWhiteSpace(result)) return;

                Sign = result;
            }
            catch (Models.ApiException apiEx)
            {
                // API errors go to the shared ExceptionHandler and anything else is only logged;
                // either way the timer keeps ticking.
                ExceptionHandler.Handle(apiEx, @"VMUserInfo::M_RenewTimer_Tick", true);
            }
            catch (Exception ex)
            {
                LibHelper.LogFatal(ex, @"VMUserInfo::M_RenewTimer_Tick");
            }
            finally
            {
                m_RenewingToken = false;
            }
        }
    }
}
