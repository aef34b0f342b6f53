/*
 * View model for the web-based login window. When the embedded browser loads, it binds the
 * JavaScript functions setUserAccountInfo and showProtocolWin to handlers in this class. When the
 * document is ready, it rewires the terms links and pre-fills the remembered user name. The page
 * calls setUserAccountInfo with the server's login JSON; the handler reads the login name and
 * type, then passes the JSON to VMUserInfo.AutoLogin, whose callback closes this window after the
 * main window is shown. m_JsHandler is the shared handle to the page and is dropped when the
 * window closes.
 */
using Newtonsoft.Json.Linq;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using NortaRix.Lib.WPF.Toolkits;
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.Models;
using System;
using System.Diagnostics;
using System.Web;
using System.Windows.Threading;

namespace RenmeNo.ViewModels
{
    public class VMUserLogin : VMWinBase
    {
        private IJsHandler m_JsHandler = null;

        private RelayCommand<BrowserLoadedRoutedEventArgs> m_BrowserLoadedCommand;
        public RelayCommand<BrowserLoadedRoutedEventArgs> BrowserLoadedCommand
        {
            get => m_BrowserLoadedCommand ??
                    (m_BrowserLoadedCommand = new RelayCommand<BrowserLoadedRoutedEventArgs>(
                       (arg) =>
                       {
                           m_JsHandler = arg.JsHandler;
                           // Bound at browser load so page script can later call
                           // window.setUserAccountInfo and window.showProtocolWin.
                           JsValue.BindFunction("setUserAccountInfo", this.OnSetUserAccountInfo, 1);
                           JsValue.BindFunction("showProtocolWin", this.OnShowProtocolWin, 1);
                       }));
        }

        private RelayCommand<DocumentReadyRoutedEventArgs> m_DocumentReadyCommand;
        public RelayCommand<DocumentReadyRoutedEventArgs> DocumentReadyCommand
        {
            get =>
                m_DocumentReadyCommand ??
                    (m_DocumentReadyCommand = new RelayCommand<DocumentReadyRoutedEventArgs>(
                       (arg) =>
                       {
                           // Replaced with the ready event's handler before any script is run.
                           m_JsHandler = arg.JsHandler;
                           //自定义链接
                           m_JsHandler?.RunJS(@"$('p.rule a[href]').unbind('click').click(function(){window.showProtocolWin($(this).attr('href')); return false});");

                           // Only when a name is remembered. Queued at background priority, it
                           // sets the page's app._data.uname, escaped with JavaScriptStringEncode,
                           // and for LoginType 1 also clicks the first user-login tab.
                           if (!string.IsNullOrWhiteSpace(VMLocator.VMUserInfo.LoginUserName))
                           {
                               UIHelper.BeginInvokeOnUI(() =>
                               {
                                   //在网站上自动填写登录账户
                                   m_JsHandler?.RunJS(@"if(app&&app._data)app._data.uname = '" + HttpUtility.JavaScriptStringEncode(VMLocator.VMUserInfo.LoginUserName) + @"';");
                                   if (VMLocator.VMUserInfo.LoginType == 1)
                                   {
                                       m_JsHandler?.RunJS(@"$('div.login-method>.user-login:first').click();");
                                   }
                               }, DispatcherPriority.Background);
                           }
                       }));
        }
        private bool m_IsLogining = false;

        /// <summary>
        /// Opens the link's href externally only when LibHelper.IsUrl accepts it; any error is
        /// swallowed so the page always gets undefined back.
        /// </summary>
        private long OnShowProtocolWin(IntPtr es, IntPtr param)
        {
            try
            {
                JsValue arg0 = JsValue.Arg(es, 0);
                string url = arg0.ToString(es);

                if (LibHelper.IsUrl(url))
                {
                    Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            catch { }

            return JsValue.UndefinedValue();
        }
        /// <summary>
        /// Re-entry guard: the flag is set once an argument is present and is reset only if
        /// AutoLogin throws, so after a successful hand-off later calls are ignored.
        /// </summary>
        private long OnSetUserAccountInfo(IntPtr es, IntPtr param)
        {
            //防止连续调用
            if (m_IsLogining) return JsValue.UndefinedValue();

            if (JsValue.ArgCount(es) < 1) return JsValue.UndefinedValue();
            m_IsLogining = true;

            JsValue arg0 = JsValue.Arg(es, 0);
            string jsonStr = arg0.ToString(es);

            //账户类型(芯象账户/手机账户)
            if (m_JsHandler != null)
            {
                //手机账户直接填入服务器返回的登录账户
                if (!string.IsNullOrWhiteSpace(VMLocator.VMUserInfo.Phone))
                {
                    // Phone here is whatever VMUserInfo already holds, since AutoLogin has not yet
                    // parsed jsonStr; without one, the trimmed uname from the page is used.
                    VMLocator.VMUserInfo.LoginUserName = VMLocator.VMUserInfo.Phone.Trim();
                }
                else//芯象账户 取JS中的登录账户
                {
                    JsValue username = m_JsHandler.RunJS(@"return $.trim(app._data.uname);");
                    VMLocator.VMUserInfo.LoginUserName = username.ToString(username.JsExecState)?.Trim();
                }

                JsValue accountResult = m_JsHandler.RunJS(@"return $('div.login-method>.user-login:first').length;");
                // Example: a count of exactly 1 for the first user-login element gives type 0; a
                // count of 0 gives type 1.
                VMLocator.VMUserInfo.LoginType = accountResult.ToInt32(accountResult.JsExecState) == 1 ? 0 : 1;
            }

            try
            {
                VMLocator.VMUserInfo.AutoLogin(jsonStr, false, () =>
                {
                    //关掉窗口
                    DialogResult = true;
                });
            }
            catch
            {
                // Clears the guard so the page can try again, then rethrows to the caller.
                m_IsLogining = false;
                throw;
            }
            return JsValue.UndefinedValue();
        }

        protected override void OnFormClosed()
        {
            base.OnFormClosed();
            // Drops the page handle, so the null-conditional RunJS calls above do nothing after
            // close.
            m_JsHandler = null;
        }
    }
}
