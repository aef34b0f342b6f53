/*
 * Starts the application as a single instance. It first installs the global exception handlers,
 * then uses a named mutex to detect a second launch. A second launch forwards an .m3u8 address
 * from its command line over a named pipe and shuts down. The first instance listens on that pipe,
 * and each address it receives is queued to ReceiveUrl on the UI thread. ReceiveUrl then copies
 * the address or fills it in, and brings the main window forward. OnExit releases the mutex and
 * the pipe only in the owning instance, and it can launch a fresh copy of the process afterwards.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using RenmeNo.ViewModels;

namespace RenmeNo
{
    /// <summary>
    /// 程序入口
    /// </summary>
    public partial class App : Application
    {
        private Mutex m_Mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Marking the exception handled keeps the dispatcher running after the handler reports
            // it.
            DispatcherUnhandledException += (s, args) =>
            {
                args.Handled = true;
                ExceptionHandler.Handle(args.Exception, "DispatcherUnhandledException");
            };
            // Exceptions from other threads are only logged here, because this event cannot
            // prevent the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (s, args) => LibHelper.LogFatal(args.ExceptionObject as Exception, "UnhandledException");
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                // SetObserved stops the unobserved task exception from being escalated.
                args.SetObserved();
                ExceptionHandler.Handle(args.Exception.GetBaseException(), "UnobservedTaskException");
            };
            LibHelper.Logger = LoggerHelper.Instance;
            // 页面切换由 ViewModel 控制，不让 Frame 响应后退、前进键
            NavigationCommands.BrowseBack.InputGestures.Clear();
            NavigationCommands.BrowseForward.InputGestures.Clear();

            // 只运行一个实例：再次启动时把 m3u8 地址交给已运行的实例后退出
            m_Mutex = new Mutex(true, UIHelper.AppSingletonMutexName, out bool isFirst);
            // isFirst is false when another process already owns the mutex.
            if (!isFirst)
            {
                var validation = new HttpUriValidationAttribute(".m3u8");
                // This takes the first argument that still passes the .m3u8 address check after
                // URL decoding. If none passes, url is null and an empty string is sent instead.
                var url = e.Args.Select(HttpUtility.UrlDecode).FirstOrDefault(a => validation.IsValid(a));
                try
                {
                    NamedPipeServer.Send(url ?? "");
                }
                catch (Exception ex)
                {
                    LibHelper.LogFatal(ex);
                }
                // Clearing the field makes OnExit skip releasing a mutex that this instance never
                // acquired.
                m_Mutex = null;
                Shutdown();
                return;
            }
            NamedPipeServer.Init(url => UIHelper.BeginInvokeOnUI(() => ReceiveUrl(url)));
            // 友情链接等超链接用系统浏览器打开，而不是在 Frame 中导航
            EventManager.RegisterClassHandler(typeof(Hyperlink), Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler((s, args) =>
            {
                args.Handled = true;
                Process.Start(new ProcessStartInfo(args.Uri.OriginalString) { UseShellExecute = true });
            }));

            M3U8Wrapper.Init();
            // The value is discarded; reading it just evaluates the property once during startup.
            _ = VMConfig.MacId;
            LVMLocator.SettingContext.Load();

            // The window shown is the NortaRixVideoDownloader window, not RenmeNo.MainWindow.
            MainWindow = new NortaRixVideoDownloader.MainWindow { DataContext = LVMLocator.VMMain };
            MainWindow.Show();
            JumpListManager.Init();
        }

        /// <summary>
        /// 收到再次启动时传来的 m3u8 地址
        /// </summary>
        private void ReceiveUrl(string url)
        {
            if (VMConfig.IsNewVersion)
            {
                Common.CopyUrl(url);
                return;
            }
            // 在首页（显示登录按钮）时才填入地址，不打断正在进行的下载
            if (LVMLocator.VMMain.IsShowLoginButton)
            {
                LVMLocator.DownloadContext.DownloadUri = url;
            }
            LVMLocator.VMMain.IsShowInTaskbar = true;
            LVMLocator.VMMain.WindowState = WindowState.Normal;
            LVMLocator.VMMain.Show();
            MainWindow?.Activate();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (m_Mutex != null)
            {
                SysTrayHelper.Instance.Dispose();
                NamedPipeServer.Dispose();
                // The mutex is released before the restart below, so the new process finds itself
                // first instead of forwarding to this one and exiting.
                m_Mutex.ReleaseMutex();
                m_Mutex.Dispose();
                if (Common.IsRestartApp)
                {
                    Process.Start(Environment.ProcessPath);
                }
            }
            base.OnExit(e);
        }
    }
}
