/*
 * This page drives the single shared DownloadContext. Loading it resets the run flags, hooks up
 * log and property notifications, and starts the download; unloading unhooks them. While a
 * download is running or paused below 100 percent, the context is saved on each progress change,
 * whenever a state change completes, and on leaving. The buttons pause or restart, cancel, open
 * the output, and return to MainPage by setting FrameSource on the main view model.
 */
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RenmeNo.NortaRixVideoDownloader.Pages
{
    /// <summary>
    /// DownloadPage.xaml 的交互逻辑：单个视频的下载进度页（任务 0）
    /// </summary>
    public partial class DownloadPage : Page
    {
        /// <summary>
        /// The context comes from LVMLocator and is shared, so its state outlives this page.
        /// </summary>
        private readonly DownloadContext m_Context = LVMLocator.DownloadContext;

        public DownloadPage()
        {
            InitializeComponent();
            Loaded += DownloadPage_Loaded;
            Unloaded += DownloadPage_Unloaded;
        }

        /// <summary>
        /// 未完成的下载（继续下载时可从 datacontext.json 恢复）
        /// </summary>
        private bool IsUnfinished => (m_Context.State == Status.Running || m_Context.State == Status.Pause) && m_Context.Progress < 100;

        private void DownloadPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching the handler stops a later Loaded event from starting the download again.
            Loaded -= DownloadPage_Loaded;
            // 新的下载（没有可续传的临时文件）从 0 开始
            if (string.IsNullOrEmpty(m_Context.TempFilePath))
                m_Context.Progress = 0;
            m_Context.IsSuccessful = false;
            m_Context.SetMessageAction(AppendMessage);
            m_Context.PropertyChanged += Context_PropertyChanged;
            // Handlers are attached before Start, so notifications raised while starting are
            // already logged and saved.
            m_Context.Start();
        }

        private void DownloadPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= DownloadPage_Unloaded;
            // Unhooking keeps the shared context from holding on to this page and writing to its
            // TextBox.
            m_Context.PropertyChanged -= Context_PropertyChanged;
            m_Context.SetMessageAction(null);
            if (IsUnfinished)
                m_Context.Save();
        }

        /// <summary>
        /// Example: a Running download at 40 percent that reaches 41 is saved. When
        /// IsCanChangeState turns false, nothing is saved until it turns true again.
        /// </summary>
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 开始/暂停完成（IsCanChangeState 变为 true）和进度变化时保存
            if ((e.PropertyName == nameof(DownloadContext.Progress) || (e.PropertyName == nameof(DownloadContext.IsCanChangeState) && m_Context.IsCanChangeState)) && IsUnfinished)
                m_Context.Save();
        }

        // 下载引擎的消息来自后台线程
        private void AppendMessage(string msg, bool isError)
        {
            // The message is queued to the dispatcher, so the TextBox is only touched on the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtLog.AppendText(msg);
                txtLog.ScrollToEnd();
            }));
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            // Running pauses, and Pause, Stop or Fail start again. Any other state makes the click
            // do nothing.
            if (m_Context.State == Status.Running)
                m_Context.Pause();
            else if (m_Context.State == Status.Pause || m_Context.State == Status.Stop || m_Context.State == Status.Fail)
                m_Context.Start(); // 合并、转码中不能再次开始
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling happens before navigation, while this page's handlers are still attached.
            m_Context.Cancel();
            GoBack();
        }

        private void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            m_Context.OpenSaveFile();
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            m_Context.ExplorerSaveFile();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // 离开时暂停，同一任务号不能同时下载两个视频
            if (m_Context.State == Status.Running)
                m_Context.Pause();
            GoBack();
        }

        private void GoBack()
        {
            LVMLocator.VMMain.FrameSource = LibHelper.MakePackUri("NortaRixVideoDownloader/Pages/MainPage.xaml", GetType().Assembly.ToString());
        }
    }
}
