/*
 * Backs the dialog that asks what closing the main window should do. IsHideToSysTray and
 * IsShutdown read and write straight through to the shared SettingContext, while IsRemember is a
 * local copy taken at construction. OK saves or deletes settings.json on a worker thread, then
 * either shuts down or hides the main window to the tray. The dialog result tells VMMain whether
 * to let the close go on.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.Helpers;
using RenmeNo.ViewModels;
using System;
using System.Threading.Tasks;

namespace RenmeNo.NortaRixVideoDownloader.ViewModels
{
    public class VMSetting : VMWinBase
    {
        private RelayCommand _canelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                return _canelCommand ?? (_canelCommand = new RelayCommand(() =>
                {
                    // False makes VMMain cancel the pending close.
                    DialogResult = false;
                }));
            }
        }

        private RelayCommand _okCommand;
        public RelayCommand OkCommand
        {
            get
            {
                return _okCommand ?? (_okCommand = new RelayCommand(async () =>
                {
                    IsHitTestVisible = false;
                    await Task.Factory.StartNew(() =>
                    {
                        // File access runs off the UI thread. Not remembering deletes
                        // settings.json, so the next close asks again; the in-memory choice is
                        // kept either way.
                        if (IsRemember)
                        {
                            LVMLocator.SettingContext.Save();
                        }
                        else
                        {
                            LVMLocator.SettingContext.Clear();
                        }
                    });
                    if (IsShutdown)
                    {
                        // During a new-version switch, the shutdown flag is set before the close,
                        // and both run on the UI thread.
                        if (VMConfig.IsNewVersion)
                        {
                            UIHelper.BeginInvokeOnUI(() =>
                            {
                                Common.IsShuttingDown = true;
                                VMLocator.VMMain.Close();
                            });
                        }
                        // True lets the close that opened this dialog proceed.
                        DialogResult = true;
                    }
                    else
                    {
                        // Hides whichever main window matches VMConfig.IsNewVersion; the false
                        // result then keeps the closing window open.
                        if(!VMConfig.IsNewVersion)
                        {
                            LVMLocator.VMMain.HideToSysTray();
                        }
                        else
                        {
                            VMLocator.VMMain.HideToSysTray();
                        }
                        
                        DialogResult = false;
                    }
                }));
            }
        }

        private bool _isHideToSysTray;
        public bool IsHideToSysTray
        {
            // Re-reads the shared context on every get, so the field only mirrors it; the setter
            // updates both the field and the context.
            get { return _isHideToSysTray = LVMLocator.SettingContext.IsHideToSysTray; }
            set
            {
                Set(ref _isHideToSysTray, value);
                LVMLocator.SettingContext.IsHideToSysTray = value;
            }
        }

        private bool _isShutdown;
        public bool IsShutdown
        {
            get { return _isShutdown = LVMLocator.SettingContext.IsShutdown; }
            set
            {
                Set(ref _isShutdown, value);
                LVMLocator.SettingContext.IsShutdown = value;
            }
        }

        private bool _isRemember;
        public bool IsRemember
        {
            // Never written to SettingContext here; it only decides whether OK saves or clears.
            get { return _isRemember; }
            set
            {
                Set(ref _isRemember, value);
            }
        }


        public VMSetting()
        {
            // Cleared again in OnFormClosed, so IsShowing is true only while this window is open.
            LVMLocator.SettingContext.IsShowing = true;
            this.IsRemember = LVMLocator.SettingContext.IsRemember;
        }

        protected override void OnFormClosed()
        {
            base.OnFormClosed();
            LVMLocator.SettingContext.IsShowing = false;
        }
    }
}
