/*
 * Builds paths under the machine-wide application data folder and shows modal alert dialogs on the
 * UI thread. The dialog helper keeps one static flag: once a compulsory update has been seen,
 * later calls return null without showing anything, and calls made during shutdown also return
 * null.
 */
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using System;
using System.IO;

using System.Windows;
using System.Windows.Media.Animation;
using NortaRix.Lib.WPF.Helpers;
using System.Windows.Threading;

namespace RenmeNo.NortaRixVideoDownloader.Helpers
{
    class Helper
    {
        static Helper()
        {
        }

        internal static string GetApplicaionDataPath(string path)
        {
            // Only the parent folder of the result is created, e.g. "logs\a.txt" creates
            // ...\NortaRixVideoDownloader\logs and returns the full file path.
            var sRetPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "NortaRixVideoDownloader", path);
            var sDir = Path.GetDirectoryName(sRetPath);
            if (!Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
            }
            return sRetPath;
        }

        /// <summary>
        /// 弹出提示框
        /// </summary>
        /// <param name="dialogType">框情类型</param>
        /// <param name="content">内容</param>
        /// <returns>对话框结果</returns>
        internal static bool? ShowAlterDialog(VMAlterDialog.AlertDialogType dialogType, string content)
        {
            // The flag is checked before it is set, so the call that first sees a compulsory
            // update still shows its dialog and only later calls are suppressed.
            if (m_IsCompulsoryUpdate)
            {
                return null;
            }
            if (LVMLocator.AppVersionContext.IsCompulsoryUpdate)
            {
                m_IsCompulsoryUpdate = true;
            }
            if (Common.IsShuttingDown)
            {
                return null;
            }
            bool? bIsOk = null;
            // bIsOk is read from the closure after InvokeOnUI returns; the main window, if any,
            // owns the dialog.
            UIHelper.InvokeOnUI(new Action(() =>
            {
                var self = Application.Current?.MainWindow;
                AlterDialogWindow window = new AlterDialogWindow(dialogType, content);
                window.Owner = self;
                bIsOk = window.ShowDialog();
            }), DispatcherPriority.Normal);

            return bIsOk;
        }

        #region 字段
        private static bool m_IsCompulsoryUpdate = false;
        #endregion
    }
}
