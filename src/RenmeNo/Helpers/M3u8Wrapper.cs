/*
 * Binds the native peldaroM3u8Download library, relays its status callbacks to
 * DownloadTaskManager, and checks connectivity through wininet to drive an offline notice window.
 * Init must run before downloads start. It initialises the native module, registers the callback
 * delegate held in a static field, and records whether hardware transcoding is supported. Each
 * connectivity result is stored in VMUserInfo.IsNetworkOutline, and the window is updated on the
 * UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Models;
using RenmeNo.ViewModels;
using static RenmeNo.Helpers.M3U8Wrapper;

namespace RenmeNo.Helpers
{
    internal static class M3U8Wrapper
    {
        #region 枚举

        /// <summary>
        /// These are the nStatus values of the native callback. They count up from 0 in the order
        /// listed, so the order must match the native library.
        /// </summary>
        internal enum DOWNLOADSTATUS : int
        {
            STATUS_INFO = 0x00,            //下载模块信息通知
            STATUS_ERROR,                  //下载模块错误通知
            STATUS_AVG_SPEED,              //下载模块平均速度通知
            STATUS_TOTAL_SPEED,            //下载模块总速度通知
            STATUS_PROGRESS,               //下载模块进度通知
            STATUS_DOWNLOAD_TASKID,        //下载模块当前任务下载ID通知
            STATUS_COMBINE_TRANSCODE,      //下载模块合并转码进度通知
            STATUS_SYNC_TRANSCODE,         //下载模块同步转码进度通知
            STATUS_404_JUMP                //下载模块未找到下载地址，并进行地址跳转通知
        }

        #endregion 枚举


        #region 委托

        // 注意用Unicode编码的在传入回调函数的参数是IntPtr，这样委托要想操作这块非托管的内存，就得用Marshal类
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void processM3u8DownloadMessageCallBack(int nDownloadTaskId, int nStatus, int nExValue, nint szMessage);

        #endregion 委托


        #region 属性

        /// <summary>
        /// Guards Init so the native module is set up and the callback registered at most once.
        /// </summary>
        private static bool              _isInitialized;
        /// <summary>
        /// Reused across checks and recreated only when it is missing or IsDiposed is set.
        /// </summary>
        private static NetworkOfflineWindow m_NetworkOfflineWindow;
        //定义委托成员用来存储C/C++中的回调函数
        private static processM3u8DownloadMessageCallBack pmmCallBack;

        #endregion 属性


        #region 方法

        [
            DllImport("wininet.dll")
        ]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        [
            DllImport("peldaroM3u8Download.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)
        ]
        private static extern void initM3u8Download();

        /// <summary>
        /// The URL and file name are passed as nint pointers, so the caller marshals them into
        /// unmanaged memory before the call.
        /// </summary>
        [
            DllImport("peldaroM3u8Download.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)
        ]
        internal static extern int runM3u8Download(
            int nDownloadTaskId,
            nint szM3u8Url,
            nint szSaveFileName,
            bool bDeleteTempTsFile,
            int nM3u8DownloadThread,
            bool bForceCombineResolution,
            bool bTranscodeToMp4,
            bool bTranscodeFpsSync = false,
            bool bForceSoftEncodec = false
        );

        [
            DllImport("peldaroM3u8Download.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)
        ]
        internal static extern void setM3u8DownloadMessageCallBack(processM3u8DownloadMessageCallBack callback);

        [
            DllImport("peldaroM3u8Download.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)
        ]
        internal static extern void pauseM3u8Download(int nDownloadTaskId);

        [
            DllImport("peldaroM3u8Download.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)
        ]
        internal static extern void stopM3u8Download(int nDownloadTaskId);


        [
            DllImport("peldaroM3u8Download.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)
        ]
        internal static extern bool isSupportHardwareTranscode();

        /// <summary>
        /// An exception from the wininet call is treated as connected, so a failure never marks the
        /// app offline. Every successful call updates IsNetworkOutline and queues OnNetworkChanged
        /// on the UI thread, whatever the result.
        /// </summary>
        internal static bool IsConnectedToInternet()
        {
            try
            {
                bool isConnected = InternetGetConnectedState(out int Description, 0);
                VMLocator.VMUserInfo.IsNetworkOutline = !isConnected;
                UIHelper.BeginInvokeOnUI(OnNetworkChanged);
                return isConnected;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Offline with the main window visible and not minimized: the total speed is reset to 0
        /// and the notice is shown if the main window is active. In every other case, including
        /// offline with the main window hidden or minimized, the notice is collapsed.
        /// </summary>
        private static void OnNetworkChanged()
        {
            var mainWindow = Application.Current.MainWindow;
            if(mainWindow==null)
            {
                return;
            }
            if(VMLocator.VMUserInfo.IsNetworkOutline && mainWindow.IsVisible && mainWindow.WindowState != WindowState.Minimized)
            {
                DownloadTaskManager.Properties.TotalSpeed = 0;

                if(m_NetworkOfflineWindow == null || m_NetworkOfflineWindow.IsDiposed)
                {
                    m_NetworkOfflineWindow = new NetworkOfflineWindow();
                    // Setting the owner ties the notice to the main window.
                    m_NetworkOfflineWindow.SetOwner(mainWindow);
                }
                if(!m_NetworkOfflineWindow.IsVisible && mainWindow.IsActive)
                {
                    m_NetworkOfflineWindow.Show();
                    return;
                }
            }
            else if(m_NetworkOfflineWindow != null && m_NetworkOfflineWindow.Visibility != Visibility.Collapsed)
            {
                // Collapsing keeps the window object for reuse instead of closing it.
                m_NetworkOfflineWindow.Visibility = Visibility.Collapsed;
            }
        }


        internal static void Init()
        {
            if(_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            // The native module is initialised before the callback is registered.
            initM3u8Download();

            //注册回调到M3U8
            pmmCallBack = ProcessM3u8DownloadMessage;
            // The native side holds only a function pointer, so the delegate stays in the static
            // pmmCallBack to remain reachable for as long as callbacks may arrive.
            setM3u8DownloadMessageCallBack(pmmCallBack);
            //防止GC把delegate回收
            GC.KeepAlive(pmmCallBack);

            // Queried once during Init and cached in VMUserInfo.
            VMLocator.VMUserInfo.IsSupportHardwareTranscode = isSupportHardwareTranscode();
        }

        /// <summary>
        /// Runs on whatever thread the native library calls from. szMessage is an unmanaged pointer
        /// that is passed through unread.
        /// </summary>
        private static void ProcessM3u8DownloadMessage(int nDownloadTaskId, int nStatus, int nExValue, nint szMessage)
        {
            DownloadTaskManager.ProcessM3u8DownloadMessage(nDownloadTaskId, nStatus, nExValue, szMessage);
        }

        #endregion 方法
    }
}
