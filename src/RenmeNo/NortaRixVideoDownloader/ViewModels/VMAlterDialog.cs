/*
 * View model for a modal alert dialog whose type, text and icon are fixed at construction; its Yes
 * and No commands end the dialog by setting DialogResult to true or false.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.ViewModels;

namespace RenmeNo.NortaRixVideoDownloader.ViewModels
{
    public class VMAlterDialog : VMWinBase
    {
        /// <summary>
        /// Each member name also names an icon file, so adding or renaming a member needs a
        /// matching image under Images.
        /// </summary>
        public enum AlertDialogType
        {
            Info,
            Ask,
            Warning,
        }

        private AlertDialogType _dialogType;
        public AlertDialogType DialogType
        {
            get { return _dialogType; }
            private set
            {
                Set(ref _dialogType, value);
            }
        }

        private string _content;
        public string Content
        {
            get { return _content; }
            private set
            {
                Set(ref _content, value);
            }
        }

        private bool _isCanelButtonVisible;
        public bool IsCanelButtonVisible
        {
            get { return _isCanelButtonVisible; }
            private set
            {
                Set(ref _isCanelButtonVisible, value);
            }
        }

        private string _iconSource;
        public string IconSource
        {
            get { return _iconSource; }
            private set
            {
                Set(ref _iconSource, value);
            }
        }


        private RelayCommand _yesCommand;
        public RelayCommand YesCommand
        {
            get
            {
                // Created on first access and reused afterwards; the same holds for NoCommand
                // below.
                return _yesCommand ?? (_yesCommand = new RelayCommand(() =>
                {
                    DialogResult = true;
                }));
            }
        }

        private RelayCommand _noCommand;
        public RelayCommand NoCommand
        {
            get
            {
                return _noCommand ?? (_noCommand = new RelayCommand(() =>
                {
                    DialogResult = false;
                }));
            }
        }

        public VMAlterDialog(AlertDialogType dialogType, string content)
        {
            this.DialogType = dialogType;
            this.Content = content;
            // Builds a pack URI into this assembly from the enum name; for example, Warning gives
            // Images/Warning.png.
            this.IconSource = LibHelper.MakePackUri("Images/" + dialogType.ToString() + ".png", GetType().Assembly.ToString()).ToString();

            // Only Ask shows the cancel button; for Info and Warning it keeps its default value of
            // false.
            if (dialogType == AlertDialogType.Ask)
                this.IsCanelButtonVisible = true;
        }
    }
}
