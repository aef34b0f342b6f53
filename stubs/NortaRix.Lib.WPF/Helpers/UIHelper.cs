// 厂商库 NortaRix.Lib.WPF 的替代实现：界面辅助 UIHelper（程序名、当前窗口、UI 线程调用、渲染层级等）
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace NortaRix.Lib.WPF.Helpers
{
    public static class UIHelper
    {
        private static readonly Assembly s_EntryAssembly = Assembly.GetEntryAssembly() ?? typeof(UIHelper).Assembly;

        /// <summary>
        /// 程序显示名：入口程序集的 Product，没有则用程序集名
        /// </summary>
        public static string AppName { get; } =
            s_EntryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? s_EntryAssembly.GetName().Name;

        /// <summary>
        /// 程序唯一标识（可用作命名管道名前缀和目录名）
        /// </summary>
        public static string AppSingletonMutexName { get; } = "NortaRix_" + s_EntryAssembly.GetName().Name;

        /// <summary>
        /// 当前激活的窗口（没有则用主窗口），再沿着它显示中的子窗口找到最上层的一个
        /// </summary>
        public static Window LastActivatedWindow
        {
            get
            {
                var app = Application.Current;
                if (app == null)
                {
                    return null;
                }
                var window = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
                while (window != null)
                {
                    var owned = window.OwnedWindows.OfType<Window>().LastOrDefault(w => w.IsVisible);
                    if (owned == null)
                    {
                        break;
                    }
                    window = owned;
                }
                return window;
            }
        }

        public static bool IsInDesignMode =>
            (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;

        /// <summary>
        /// 主屏高度（设备无关单位）
        /// </summary>
        public static double ScreenHeight => SystemParameters.PrimaryScreenHeight;

        /// <summary>
        /// 渲染层级：0 为软件渲染（含远程桌面）
        /// </summary>
        public static int Tier => RenderCapability.Tier >> 16;

        // 不带优先级的重载签名中没有 WPF 类型，调用它的方法在未加载 WPF 时也能编译执行
        public static void BeginInvokeOnUI(Action action) => BeginInvokeOnUI(action, DispatcherPriority.Normal);

        /// <summary>
        /// 总是异步投递到 UI 线程（即使当前就在 UI 线程）；没有 Application 时直接执行
        /// </summary>
        public static void BeginInvokeOnUI(Action action, DispatcherPriority priority)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                action();
            else
                dispatcher.BeginInvoke(action, priority);
        }

        public static void InvokeOnUI(Action action) => InvokeOnUI(action, DispatcherPriority.Normal);

        /// <summary>
        /// 同步在 UI 线程执行，返回时已执行完；已在 UI 线程或没有 Application 时直接执行
        /// </summary>
        public static void InvokeOnUI(Action action, DispatcherPriority priority)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action, priority);
        }

        public static void Shutdown()
        {
            Application.Current?.Shutdown();
        }

        /// <summary>
        /// 取窗口的 ViewModel（DataContext）
        /// </summary>
        public static T GetWindowViewModel<T>(this Window window) where T : class => window.DataContext as T;
    }
}
