/*
 * View model for a modal alert dialog. The constructor fixes the dialog type and the message text.
 * The two commands report the user's choice by setting DialogResult: true for yes, false for no.
 * Only the Ask type turns on the cancel button. All properties have private setters, so code
 * outside this class cannot change them.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.ViewModels;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// 通知对话框
    /// </summary>
    public class VMAlterDialog : VMWinBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dialogType">对话框类型</param>
        /// <param name="content">内容</param>
        public VMAlterDialog(AlertDialogType dialogType, string content)
        {
            this.DialogType = dialogType;
            this.Content = content;
            // Info, Warning and Fatal leave IsCanelButtonVisible at its default of false.
            if (dialogType == AlertDialogType.Ask)
            {
                this.IsCanelButtonVisible = true;
            }
        }

        /// <summary>
        /// 对话框类型
        /// </summary>
        public enum AlertDialogType
        {
            /// <summary>
            /// 信息提示框
            /// </summary>
            Info = 0,
            /// <summary>
            /// 操作确认框
            /// </summary>
            Ask = 1,
            /// <summary>
            /// 警告框
            /// </summary>
            Warning = 2,
            /// <summary>
            /// 严重错误框
            /// </summary>
            Fatal = 3,

        }

        #region 属性

        private AlertDialogType _dialogType;
        /// <summary>
        /// 对话框类型
        /// </summary>
        public AlertDialogType DialogType
        {
            get { return _dialogType; }
            private set { Set(ref _dialogType, value); }
        }

        private string _content;
        /// <summary>
        /// 内容
        /// </summary>
        public string Content
        {
            get { return _content; }
            private set { Set(ref _content, value); }
        }

        private bool _isCanelButtonVisible;
        /// <summary>
        /// 是否能显示取消按钮
        /// </summary>
        public bool IsCanelButtonVisible
        {
            get { return _isCanelButtonVisible; }
            private set { Set(ref _isCanelButtonVisible, value); }
        }

        private string _iconSource;
        /// <summary>
        /// 对话框图标
        /// </summary>
        public string IconSource
        {
            get { return _iconSource; }
            private set { Set(ref _iconSource, value); }
        }

        #endregion

        #region 命令

        /// <summary>
        /// YesCommand creates this command on its first read and returns the same instance
        /// afterwards, so every binding shares one command.
        /// </summary>
        private RelayCommand _yesCommand;
        /// <summary>
        /// 是按钮命令
        /// </summary>
        public RelayCommand YesCommand => _yesCommand ?? (_yesCommand = new RelayCommand(() => { this.DialogResult = true; }));

        /// <summary>
        /// Created lazily and cached like the yes command; it sets DialogResult to false.
        /// </summary>
        private RelayCommand _noCommand;
        /// <summary>
        /// 否按钮命令
        /// </summary>
        public RelayCommand NoCommand => _noCommand ?? (_noCommand = new RelayCommand(() => { this.DialogResult = false; }));

        #endregion
    }
}
