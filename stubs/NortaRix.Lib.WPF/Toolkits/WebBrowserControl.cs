// 厂商库 NortaRix.Lib.WPF 的替代实现：内嵌浏览器控件 WebBrowserControl，代替浏览器和平台的登录网页。
// 它显示一个简单的账号表单，把 username/password 以表单方式 POST 到 Url（保留其查询参数，如 machineCode），
// 再把服务器返回的 JSON 文本交给页面绑定的 setUserAccountInfo；RunJS 只回答登录窗口用到的几段脚本。
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace NortaRix.Lib.WPF.Toolkits
{
    public class WebBrowserControl : ContentControl, IJsHandler
    {
        private static readonly HttpClient s_Http = new HttpClient();

        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register(nameof(Url), typeof(string), typeof(WebBrowserControl));

        public static readonly RoutedEvent BrowserLoadedEvent =
            EventManager.RegisterRoutedEvent(nameof(BrowserLoaded), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WebBrowserControl));

        public static readonly RoutedEvent DocumentReadyEvent =
            EventManager.RegisterRoutedEvent(nameof(DocumentReady), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WebBrowserControl));

        private readonly TextBox m_UserName = new TextBox { Margin = new Thickness(0, 2, 0, 8) };
        private readonly PasswordBox m_Password = new PasswordBox { Margin = new Thickness(0, 2, 0, 8) };
        private readonly Button m_Login = new Button { Content = "登录", Padding = new Thickness(16, 4, 16, 4) };
        private readonly TextBlock m_Message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private bool m_IsLoaded;

        /// <summary>登录页地址</summary>
        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }

        /// <summary>浏览器就绪（可绑定 JS 函数），参数为 BrowserLoadedRoutedEventArgs</summary>
        public event RoutedEventHandler BrowserLoaded
        {
            add => AddHandler(BrowserLoadedEvent, value);
            remove => RemoveHandler(BrowserLoadedEvent, value);
        }

        /// <summary>页面（登录表单）已建好，参数为 DocumentReadyRoutedEventArgs</summary>
        public event RoutedEventHandler DocumentReady
        {
            add => AddHandler(DocumentReadyEvent, value);
            remove => RemoveHandler(DocumentReadyEvent, value);
        }

        public WebBrowserControl()
        {
            m_Login.Click += Login_Click;
            Loaded += WebBrowserControl_Loaded;
        }

        private void WebBrowserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_IsLoaded) return;
            m_IsLoaded = true;

            RaiseEvent(new BrowserLoadedRoutedEventArgs(BrowserLoadedEvent, this, this));

            var form = new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
            form.Children.Add(new TextBlock { Text = "账号" });
            form.Children.Add(m_UserName);
            form.Children.Add(new TextBlock { Text = "密码" });
            form.Children.Add(m_Password);
            form.Children.Add(m_Login);
            form.Children.Add(m_Message);
            Content = form;

            RaiseEvent(new DocumentReadyRoutedEventArgs(DocumentReadyEvent, this, this));
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            m_Login.IsEnabled = false;
            m_Message.Text = string.Empty;
            try
            {
                var fields = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["username"] = m_UserName.Text.Trim(),
                    ["password"] = m_Password.Password
                });
                using HttpResponseMessage response = await s_Http.PostAsync(Url, fields);
                string text = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    JsValue.Call("setUserAccountInfo", new JsValue(text));
                }
                else
                {
                    m_Message.Text = text;
                }
            }
            catch (Exception ex)
            {
                m_Message.Text = ex.Message;
            }
            finally
            {
                m_Login.IsEnabled = true;
            }
        }

        JsValue IJsHandler.RunJS(string script)
        {
            // 填入登录账户：app._data.uname = '...';
            Match fill = Regex.Match(script, @"app\._data\.uname\s*=\s*'((?:[^'\\]|\\.)*)'");
            if (fill.Success)
            {
                m_UserName.Text = Regex.Unescape(fill.Groups[1].Value);
                return JsValue.Undefined;
            }
            // 读取登录账户
            if (script.Contains("return $.trim(app._data.uname)"))
            {
                return new JsValue(m_UserName.Text.Trim());
            }
            // 表单就是账号登录方式，页面上没有“切换到账号登录”的入口
            if (script.Contains(".user-login:first').length"))
            {
                return new JsValue(0);
            }
            return JsValue.Undefined;
        }
    }
}
