// 厂商库 NortaRix.Lib.WPF 的替代实现：窗口 ViewModel 基类 VMWinBase
// 窗口 Loaded 时（Window 类级处理器）若其 DataContext 是 VMWinBase，就与该窗口关联：同步标题等属性，转发 Loaded/Closing/Closed。
// 未关联窗口时构造函数和属性读写都不触碰 WPF 类型（可在未加载 WPF 的进程中使用），WPF 操作都放在只在关联后执行的方法里。
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace NortaRix.Lib.WPF.ViewModels
{
    public class VMWinBase : ViewModelBase
    {
        private static int s_IsHandlerRegistered;

        private object m_Window; // 关联的 System.Windows.Window
        private bool m_IsStoryboardClosing;
        private string m_Title;
        private bool m_IsBusy;
        private bool? m_DialogResult;
        private bool m_IsDisposed;
        private bool m_IsHitTestVisible = true;
        private bool m_IsShowInTaskbar = true;
        private int m_WindowState; // System.Windows.WindowState

        public VMWinBase()
        {
            // 进程已加载 WPF 时才注册窗口 Loaded 的类级处理器（只注册一次）
            if (s_IsHandlerRegistered == 0 && IsWpfLoaded() && Interlocked.Exchange(ref s_IsHandlerRegistered, 1) == 0)
            {
                RegisterClassHandler();
            }
        }

        public string Title
        {
            get => m_Title;
            set
            {
                Set(ref m_Title, value);
                if (m_Window != null) PushTitle();
            }
        }

        public bool IsBusy { get => m_IsBusy; set => Set(ref m_IsBusy, value); }

        /// <summary>
        /// 设置后关闭窗口：模态窗口设置 Window.DialogResult，否则直接 Close
        /// </summary>
        public bool? DialogResult
        {
            get => m_DialogResult;
            protected set
            {
                Set(ref m_DialogResult, value);
                if (m_Window != null) CloseWithResult();
            }
        }

        /// <summary>
        /// 关联的窗口已关闭
        /// </summary>
        public bool IsDisposed { get => m_IsDisposed; private set => Set(ref m_IsDisposed, value); }

        public bool IsHitTestVisible
        {
            get => m_IsHitTestVisible;
            set
            {
                Set(ref m_IsHitTestVisible, value);
                if (m_Window != null) PushIsHitTestVisible();
            }
        }

        public bool IsShowInTaskbar
        {
            get => m_IsShowInTaskbar;
            set
            {
                Set(ref m_IsShowInTaskbar, value);
                if (m_Window != null) PushShowInTaskbar();
            }
        }

        public WindowState WindowState
        {
            get => (WindowState)m_WindowState;
            set
            {
                Set(ref m_WindowState, (int)value);
                if (m_Window != null) PushWindowState();
            }
        }

        public void Show()
        {
            if (m_Window != null) ShowWindow();
        }

        public void Hide()
        {
            if (m_Window != null) HideWindow();
        }

        public void Close()
        {
            if (m_Window != null) CloseWindow();
        }

        /// <summary>
        /// 窗口 Loaded 时调用
        /// </summary>
        protected virtual void OnLoaded()
        {
        }

        /// <summary>
        /// 窗口 Closing 时调用，isCancel 设为 true 取消关闭
        /// </summary>
        protected virtual void OnFormClosing(ref bool isCancel)
        {
        }

        /// <summary>
        /// 窗口 Closed 时调用（此时 IsDisposed 仍为 false）
        /// </summary>
        protected virtual void OnFormClosed()
        {
        }

        /// <summary>
        /// 关闭未被取消时调用：返回 true 表示已开始关闭动画，本次关闭取消，动画结束后由子类再调用 Close()，
        /// 那次关闭直接进行（不再调用 OnFormClosing 和本方法）
        /// </summary>
        protected virtual bool OnBeginCloseStoryboard(Window win)
        {
            return false;
        }

        #region 仅在加载 WPF 或关联窗口后执行的方法

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterClassHandler()
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded), true);
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window && window.DataContext is VMWinBase vm && !ReferenceEquals(vm.m_Window, window))
            {
                vm.Attach(window);
            }
        }

        private void Attach(Window window)
        {
            m_Window = window;
            m_IsStoryboardClosing = false;
            if (m_Title != null) window.Title = m_Title;
            Set(ref m_IsHitTestVisible, window.IsHitTestVisible, nameof(IsHitTestVisible));
            Set(ref m_IsShowInTaskbar, window.ShowInTaskbar, nameof(IsShowInTaskbar));
            Set(ref m_WindowState, (int)window.WindowState, nameof(WindowState));
            window.Closing += OnWindowClosing;
            window.Closed += OnWindowClosed;
            OnLoaded();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (m_IsStoryboardClosing)
            {
                return;
            }
            var isCancel = e.Cancel;
            OnFormClosing(ref isCancel);
            if (!isCancel && OnBeginCloseStoryboard((Window)sender))
            {
                m_IsStoryboardClosing = true;
                isCancel = true;
            }
            e.Cancel = isCancel;
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            var window = (Window)sender;
            window.Closing -= OnWindowClosing;
            window.Closed -= OnWindowClosed;
            OnFormClosed();
            m_Window = null;
            IsDisposed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushTitle() => ((Window)m_Window).Title = m_Title;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushIsHitTestVisible() => ((Window)m_Window).IsHitTestVisible = m_IsHitTestVisible;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushShowInTaskbar() => ((Window)m_Window).ShowInTaskbar = m_IsShowInTaskbar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushWindowState() => ((Window)m_Window).WindowState = (WindowState)m_WindowState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowWindow() => ((Window)m_Window).Show();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideWindow() => ((Window)m_Window).Hide();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseWindow() => ((Window)m_Window).Close();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseWithResult()
        {
            var window = (Window)m_Window;
            try
            {
                window.DialogResult = m_DialogResult;
            }
            catch (InvalidOperationException)
            {
                // 非模态窗口不能设置 DialogResult
                window.Close();
            }
        }

        #endregion
    }
}
