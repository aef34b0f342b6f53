/*
 * Backs the application settings window. The constructor copies the current values from the static
 * VMConfig store into bindable properties, and the user edits them. SaveCommand then writes them
 * back to VMConfig, persists them and sets DialogResult to true. The download folder changes only
 * through DownloadDirectoryNameCommand, which opens a folder picker and checks the chosen path's
 * length. SaveCommand will not save while that folder is missing from disk and offers the picker
 * again instead.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.ViewModels;
using RenmeNo.Helpers;
using static RenmeNo.Models.Enums;
using System;
using System.IO;
using System.Windows.Forms;
using RenmeNo.NortaRixVideoDownloader.ViewModels;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// 应用程序设置窗口VM
    /// </summary>
    public class VMAppSetting : VMWinBase
    {
        #region 属性
        /// <summary>
        /// The setter is private, so only the constructor and the browse command change the folder;
        /// a binding cannot write it directly.
        /// </summary>
        private string m_DownloadDirectoryName;
        /// <summary>
        /// 下载路径
        /// </summary>
        public string DownloadDirectoryName
        {
            get { return m_DownloadDirectoryName; }
            private set { Set(ref m_DownloadDirectoryName, value); }
        }

        private bool m_IsAutoChangeToMp4;
        /// <summary>
        /// 是否自动将自动转为Mp4
        /// </summary>
        public bool IsAutoChangeToMp4
        {
            get { return m_IsAutoChangeToMp4; }
            set { Set(ref m_IsAutoChangeToMp4, value); }
        }

        private bool m_IsForDefaultDownloadDirectory;
        /// <summary>
        /// 是否添加默认下载路径
        /// </summary>
        public bool IsForDefaultDownloadDirectory
        {
            get { return m_IsForDefaultDownloadDirectory; }
            set { Set(ref m_IsForDefaultDownloadDirectory, value); }
        }

        private bool m_IsDeleteTempFile;
        /// <summary>
        /// 合并吗抽材料完成后是否删除临时文件
        /// </summary>
        public bool IsDeleteTempFile
        {
            get { return m_IsDeleteTempFile; }
            set { Set(ref m_IsDeleteTempFile, value); }
        }
        
        private bool m_IsAutoRetry;
        /// <summary>
        /// 是否自动重试
        /// </summary>
        public bool IsAutoRetry
        {
            get { return m_IsAutoRetry; }
            set { Set(ref m_IsAutoRetry, value); }
        }

        /// <summary>
        /// Copied to VMConfig.MaxRetryCount on save; when nothing is stored, VMConfig supplies 5.
        /// </summary>
        private int m_MaxRetryCount;
        /// <summary>
        /// 每条下载任务的最大重试错误
        /// </summary>
        public int MaxRetryCount
        {
            get { return m_MaxRetryCount; }
            set { Set(ref m_MaxRetryCount, value); }
        }

        /// <summary>
        /// When no value is stored, VMConfig supplies a default of 3.
        /// </summary>
        private int m_ParallelTaskCount;
        /// <summary>
        /// 并行下载任务数量
        /// </summary>
        public int ParallelTaskCount
        {
            get { return m_ParallelTaskCount; }
            set { Set(ref m_ParallelTaskCount, value); }
        }

        private bool m_IsTrascodeFps;
        /// <summary>
        /// 是否让帧数保持和原视频一致
        /// </summary>
        public bool IsTrascodeFps
        {
            get { return m_IsTrascodeFps; }
            set { Set(ref m_IsTrascodeFps, value); }
        }

        private TrancodeType m_TrancodeType;
        /// <summary>
        /// 视频转换类型
        /// </summary>
        public TrancodeType TrancodeType
        {
            get { return m_TrancodeType; }
            set { Set(ref m_TrancodeType, value); }
        }

        #endregion

        #region 命令

        private RelayCommand m_DownloadDirectoryNameCommand;
        /// <summary>
        /// 浏览下载存储路径
        /// </summary>
        public RelayCommand DownloadDirectoryNameCommand => m_DownloadDirectoryNameCommand ?? (m_DownloadDirectoryNameCommand = new RelayCommand(
                  () =>
                  {
                      // The picker starts at the current folder; an empty or whitespace value is
                      // passed through unchanged.
                      string defaultPath = this.DownloadDirectoryName;
                      // A stored folder that has been deleted or moved falls back to the user's
                      // Videos folder, created if absent. The default-folder option is switched
                      // off because its target is gone.
                      if (!string.IsNullOrWhiteSpace(this.DownloadDirectoryName) && !Directory.Exists(this.DownloadDirectoryName))
                      {
                          defaultPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
                          this.IsForDefaultDownloadDirectory = false;
                      }

                      // The using block disposes the Windows Forms dialog whether or not a folder
                      // is picked.
                      using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
                      {
                          folderBrowserDialog.Description = "选择下载存储路径";
                          folderBrowserDialog.SelectedPath = defaultPath;
                          // Cancelling the picker leaves DownloadDirectoryName untouched.
                          if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                          {
                              return;
                          }
                          // A path that Common.CheckDirectoryNameLength rejects is also discarded,
                          // so the previous folder is kept.
                          if (!Common.CheckDirectoryNameLength(folderBrowserDialog.SelectedPath))
                          {
                              return;
                          }   
                          this.DownloadDirectoryName = folderBrowserDialog.SelectedPath;
                      }
                  }));

        private RelayCommand m_SaveCommand;
        /// <summary>
        /// 保存命令
        /// </summary>
        public RelayCommand SaveCommand => m_SaveCommand ?? (m_SaveCommand = new RelayCommand(
                  async () =>
                  {
                      // Guards against a folder removed after it was chosen: nothing is written.
                      // If the notice dialog returns true, the picker opens so the user can choose
                      // again and then press save once more.
                      if (!string.IsNullOrWhiteSpace(this.DownloadDirectoryName) && !Directory.Exists(this.DownloadDirectoryName))
                      {
                          bool? result = Common.ShowAlterDialog(VMAlterDialog.AlertDialogType.Info, "选择的路径已经不存在\n请重新选择！", "温馨提示");
                          if (result == true)
                          {
                              this.DownloadDirectoryNameCommand?.Execute(null);
                          }
                          return;
                      }
                      // Marks the window busy while the asynchronous save runs.
                      this.IsBusy = true;
                      // Each assignment goes through VMConfig's dictionary setter, which flags a
                      // change only when the stored text differs, so unchanged values do not by
                      // themselves mark the store as changed.
                      VMConfig.ParallelTaskCount = this.ParallelTaskCount;
                      VMConfig.MaxRetryCount = this.MaxRetryCount;
                      VMConfig.IsDeleteTempFile = this.IsDeleteTempFile;
                      VMConfig.IsAutoChangeToMp4 = this.IsAutoChangeToMp4;
                      VMConfig.IsForDefaultDownloadDirectory = this.IsForDefaultDownloadDirectory;
                      VMConfig.IsAutoRetry = this.IsAutoRetry;
                      VMConfig.IsTrascodeFps = this.IsTrascodeFps;
                      VMConfig.TrancodeType = this.TrancodeType;
                      // A missing folder clears the stored directory and disables the
                      // default-folder option; otherwise the chosen folder, which may be empty, is
                      // stored.
                      if (!string.IsNullOrWhiteSpace(this.DownloadDirectoryName) && !Directory.Exists(this.DownloadDirectoryName))
                      {
                          VMConfig.DefaultDownloadDirectory = "";
                          VMConfig.IsForDefaultDownloadDirectory = false;
                      }
                      else
                      {
                          VMConfig.DefaultDownloadDirectory = this.DownloadDirectoryName;
                      }

                      // VMConfig.Save catches and logs its own database errors, so DialogResult is
                      // set to true even when persisting failed.
                      await VMConfig.Save();
                      this.DialogResult = true;
                  }));

        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public VMAppSetting()
        {
            string defaultDownloadDirectory = VMConfig.DefaultDownloadDirectory;
            // Falls back to the user's Videos folder, creating it if needed, when no folder is
            // stored or the stored one no longer exists. The value stored in VMConfig is left as
            // it is.
            this.DownloadDirectoryName = string.IsNullOrWhiteSpace(defaultDownloadDirectory) || !Directory.Exists(defaultDownloadDirectory) ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create) : defaultDownloadDirectory;
            // The remaining values come straight from VMConfig, whose getters already apply
            // defaults for missing keys, for example 3 parallel tasks and 5 retries.
            this.IsAutoChangeToMp4 = VMConfig.IsAutoChangeToMp4;
            this.IsForDefaultDownloadDirectory = VMConfig.IsForDefaultDownloadDirectory;
            this.IsDeleteTempFile = VMConfig.IsDeleteTempFile;
            this.IsAutoRetry = VMConfig.IsAutoRetry;
            this.MaxRetryCount = VMConfig.MaxRetryCount;
            this.ParallelTaskCount = VMConfig.ParallelTaskCount;
            this.IsTrascodeFps = VMConfig.IsTrascodeFps;
            this.TrancodeType = VMConfig.TrancodeType;
        }

        #endregion
    }
}
