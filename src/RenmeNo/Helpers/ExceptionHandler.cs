/*
 * Reports exceptions to the user. An ordinary exception is logged and shown as an info alert when
 * isLogFatal is set. An ApiException acts only when it is fatal with code "1004": it then marks
 * shutdown, shows a fatal alert and queues closing the main window for restart.
 */
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Models;
using RenmeNo.ViewModels;

namespace RenmeNo.Helpers
{
    class ExceptionHandler
    {
        internal static void Handle(System.Exception ex, string title = "", bool isLogFatal = true)
        {
            if (ex == null || Common.IsShuttingDown)
            {
                return;
            }

            if (ex is ApiException)
            {
                var apiEx = ex as ApiException;
                // Any other ApiException is dropped without logging or alert.
                if (apiEx.IsFatal && apiEx.Code == "1004")
                {
                    // Setting the flag first makes later non-fatal alerts and Handle calls return
                    // at once, while this Fatal alert is still shown.
                    Common.IsShuttingDown = true;
                    Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Fatal, ex.Message);
                    UIHelper.BeginInvokeOnUI(() =>
                    {
                        Common.IsRestartApp = true;
                        VMLocator.VMMain.Close();
                    });/* 关闭程序 */
                }
            }
            else
            {
                if (isLogFatal)
                {
                    LibHelper.LogFatal(ex, title);
                    Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, ex.Message);
                }
            }
        }
    }
}
