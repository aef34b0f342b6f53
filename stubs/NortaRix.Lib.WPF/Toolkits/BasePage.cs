// 厂商库 NortaRix.Lib.WPF 的替代实现：页面基类 BasePage（属性通知、忙碌状态、首次加载、消息注册与释放、导航地址参数）
using NortaRix.Lib.WPF.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace NortaRix.Lib.WPF.Toolkits
{
    public class BasePage : Page, INotifyPropertyChanged, IDisposable
    {
        // 忙碌时的遮罩由页面样式（如 BaseLiveRoomPageStyle）绑定 IsBusy/BusyText 显示
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(BasePage), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyTextProperty =
            DependencyProperty.Register(nameof(BusyText), typeof(string), typeof(BasePage), new PropertyMetadata(null));

        private bool m_IsFirstLoaded = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public string BusyText
        {
            get => (string)GetValue(BusyTextProperty);
            set => SetValue(BusyTextProperty, value);
        }

        public bool IsDisposed { get; private set; }

        public BasePage()
        {
            Loaded += BasePage_Loaded;
            Unloaded += BasePage_Unloaded;
        }

        private void BasePage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_IsFirstLoaded) return;
            m_IsFirstLoaded = false;
            OnFirstLoaded();
        }

        private void BasePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // 不保留的页面离开后即释放
            if (!KeepAlive)
            {
                Dispose();
            }
        }

        /// <summary>页面首次加载时调用一次</summary>
        protected virtual void OnFirstLoaded()
        {
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>以本页为接收者注册消息，页面释放时注销</summary>
        protected void RegisterMessenger<T>(object token, Action<T> action)
        {
            Messenger.Default.Register<T>(this, token, action);
        }

        /// <summary>导航地址中的查询参数（已 URL 解码），没有时返回 null</summary>
        public IDictionary<string, string> GetRequestsProperty()
        {
            Uri uri = NavigationService?.CurrentSource ?? NavigationService?.Source;
            if (uri == null) return null;

            string s = uri.OriginalString;
            int q = s.IndexOf('?');
            if (q < 0) return null;
            s = s.Substring(q + 1);
            int hash = s.IndexOf('#');
            if (hash >= 0) s = s.Substring(0, hash);

            var result = new Dictionary<string, string>();
            foreach (string pair in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                result[WebUtility.UrlDecode(key)] = WebUtility.UrlDecode(value);
            }
            return result.Count == 0 ? null : result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
            Messenger.Default.Unregister(this);
        }
    }
}
