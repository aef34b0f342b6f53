// 厂商库 NortaRix.Lib.WPF 的替代实现：UI 线程调度 DispatcherHelper（取当前 Application 的 Dispatcher）
using System;
using System.Windows;
using System.Windows.Threading;

namespace NortaRix.Lib.WPF.Helpers
{
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher => Application.Current?.Dispatcher;

        /// <summary>
        /// 在 UI 线程（或没有 Application 时）直接执行，否则异步投递到 UI 线程
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
