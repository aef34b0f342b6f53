/*
 * Holds one download task as a row of the DownloadFile table, with change-notifying properties for
 * binding and [Ignore] members that exist only at run time. Messages for a task flow through
 * MessageAction. By default OnMessageAction buffers them in Message until SetUIMessageAction
 * installs a UI callback, after which new messages are normally sent to the UI thread instead of
 * stored. OnMessageAction and the UI-side part of SetUIMessageAction lock the same object, so
 * buffering and handing the buffer to the UI do not interleave. IsTrascodeFps has no column of its
 * own and is kept as text in Ext1.
 */
using Newtonsoft.Json;

using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;

using RenmeNo.Helpers;
using static RenmeNo.Models.Enums;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

using Path = System.IO.Path;

namespace RenmeNo.Models
{
    /// <summary>
    /// 下载文件信息
    /// </summary>
    [Table(Name = "DownloadFile")]
    public class DownloadFile : ObservableObject
    {
        /// <summary>
        /// 编号
        /// </summary>
        /// <remarks>注：创建时必须赋值为0</remarks>
        [Id(CheckAutoId = true)]
        public int Id { get; set; }

        /// <summary>
        /// 下载的Url
        /// </summary>
        public string Url { get; set; }

        private string m_Name = null;
        /// <summary>
        /// 名称
        /// </summary>
        public string Name
        {
            get => m_Name;
            set => Set(ref m_Name, value);
        }

        private Status m_State;
        /// <summary>
        /// 状态
        /// </summary>
        public Status State
        {
            get => m_State;
            set => Set(ref m_State, value);
        }

        private int m_Progress = 0;
        /// <summary>
        /// 已完成几个块
        /// </summary>
        public int Progress
        {
            get => m_Progress;
            set => Set(ref m_Progress, value);
        }

        private bool m_IsAutoToMp4;
        /// <summary>
        /// 是否自动合并转成MP4
        /// </summary>
        public bool IsAutoToMp4
        {
            get => m_IsAutoToMp4;
            set => Set(ref m_IsAutoToMp4, value);
        }

        private string m_SaveDirectory = null;
        /// <summary>
        /// 保存目录
        /// </summary>
        public string SaveDirectory
        {
            get => m_SaveDirectory;
            set => Set(ref m_SaveDirectory, value);
        }

        private string m_TempFilePath = null;
        /// <summary>
        /// 临时文件路径
        /// </summary>
        public string TempFilePath
        {
            get => m_TempFilePath;
            set => Set(ref m_TempFilePath, value);
        }

        private long? m_FinishLength = null;
        /// <summary>
        /// 完成大小（单位：字节）
        /// </summary>
        public long? FinishLength
        {
            get => m_FinishLength;
            set => Set(ref m_FinishLength, value);
        }

        private long? m_TotalLength = null;
        /// <summary>
        /// 总大小（单位：字节）
        /// </summary>
        public long? TotalLength
        {
            get => m_TotalLength;
            set => Set(ref m_TotalLength, value);
        }

        private DateTime m_CreateTime;
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime
        {
            get => m_CreateTime;
            set => Set(ref m_CreateTime, value);
        }

        /// <summary>
        /// 记录下载的ts文件路径信息
        /// </summary>
        public string TsFilePath { get; set; } = null;

        /// <summary>
        /// 记录合并后的目标mp4路径
        /// </summary>
        public string Mp4FilePath { get; set; } = null;

        private string m_Error = null;
        /// <summary>
        /// 失败原因
        /// </summary>
        public string Error
        {
            get => m_Error;
            set => Set(ref m_Error, value);
        }

        private string m_TsFileMd5 = null;
        /// <summary>
        /// ts文件的md5值
        /// </summary>
        public string TsFileMd5
        {
            get => m_TsFileMd5;
            set => Set(ref m_TsFileMd5, value);
        }

        /// <summary>
        /// Reads and writes Ext1 as bool text. Setting true stores "True", and a null or empty Ext1
        /// reads as false. Any text that Convert.ToBoolean cannot parse throws FormatException on
        /// read.
        /// </summary>
        [Ignore]
        public bool IsTrascodeFps
        {
            get => string.IsNullOrEmpty(Ext1) ? false : Convert.ToBoolean(Ext1);
            internal set => Ext1 = value.ToString();
        }

        private VideoType m_VideoType;
        /// <summary>
        /// 视频类型
        /// </summary>
        public VideoType VideoType
        {
            get => m_VideoType;
            set => Set(ref m_VideoType, value);
        }

        private string m_Cover = null;
        /// <summary>
        /// 直播视频封面
        /// </summary>
        public string Cover
        {
            get => m_Cover;
            set => Set(ref m_Cover, value);
        }

        /// <summary>
        /// 扩展字段一
        /// </summary>
        public string Ext1 { get; set; }

        #region 运行时使用的属性
        /// <summary>
        /// Worked out on each read. For example, a TempFilePath of C:\tmp\a\part.ts gives C:\tmp\a,
        /// and a null TempFilePath gives null.
        /// </summary>
        [Ignore]
        public string TempDirectory => Path.GetDirectoryName(TempFilePath);

        private double m_Speed = 0;
        [Ignore]
        public double Speed
        {
            get => m_Speed;
            internal set => Set(ref m_Speed, value);
        }

        private string m_SpeedUnit = "KB/s";
        [Ignore]
        public string SpeedUnit
        {
            get => m_SpeedUnit;
            internal set => Set(ref m_SpeedUnit, value);
        }

        private bool m_IsCanChangeState = true;
        /// <summary>
        /// 是否可改变状态
        /// </summary>
        [Ignore]
        public bool IsCanChangeState
        {
            get => m_IsCanChangeState;
            internal set => Set(ref m_IsCanChangeState, value);
        }

        private Action<string, bool> m_MessageAction = null;
        /// <summary>
        /// 消息回调动作
        /// </summary>
        [Ignore]
        internal Action<string, bool> MessageAction
        {
            // If no action is set, reading installs OnMessageAction through the setter, which also
            // creates the Message buffer. So after the action is set to null, the next read
            // restores buffering with an empty list.
            get
            {
                if (m_MessageAction == null)
                    MessageAction = OnMessageAction;

                return m_MessageAction;
            }
            set
            {
                // Assigning the delegate already in place does nothing, so the buffer and the full
                // flag are kept.
                if (m_MessageAction != value)
                {
                    m_MessageAction = value;
                    if (value == null)
                    {
                        // Clearing the action also drops the UI callback and releases the buffer.
                        uiMessageAction = null;

                        Message?.Clear();
                        Message = null;
                        m_MessageCachedIsFull = false;
                    }
                    else
                    {
                        // Any new action detaches the UI callback, so SetUIMessageAction must be
                        // called again. An existing buffer is kept; otherwise a new one is made
                        // with room for MessageCapacity + 2 = 502 entries.
                        uiMessageAction = null;

                        if (Message == null)
                            Message = new List<string>(MessageCapacity + 2);

                        m_MessageCachedIsFull = false;
                    }
                }
            }
        }

        /// <summary>
        /// 消息
        /// </summary>
        [Ignore]
        internal List<string> Message { get; private set; } = null;

        /// <summary>ui上显示的消息最大数量</summary>
        const int MessageMaxCount = 400;
        /// <summary>Message的最大数量</summary>
        const int MessageCapacity = 500;
        /// <summary>错误消息的前缀标记</summary>
        const string Bells = "\b";

        /// <summary>
        /// 消息缓存是否已满
        /// </summary>
        private bool m_MessageCachedIsFull = false;

        /// <summary>
        /// Synchronized locks on this, the same monitor SetUIMessageAction takes. Before the full
        /// flag is set, a message is sent to the UI when a callback exists and stored otherwise.
        /// The first time more than 400 are stored (count 401), that message is stored too, and the
        /// flag is set. On the storing path, entries from index 500 on are removed before each add:
        /// at 501 entries, one is cut and the new one appended, so the first 500 stay. Stored error
        /// messages get the Bells prefix, while the UI gets the raw text plus the flag. Any
        /// exception is swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnMessageAction(string msg, bool isErrorMsg)
        {
            try
            {
                var Message = this.Message;

                if (null == Message) return;

                if (!m_MessageCachedIsFull && Message.Count > MessageMaxCount)
                {
                    m_MessageCachedIsFull = true;

                    Message.Add(isErrorMsg ? Bells + msg : msg);
                    // The lambda reads uiMessageAction again on the UI thread, so a callback
                    // cleared in the meantime receives nothing.
                    UIHelper.BeginInvokeOnUI(() => uiMessageAction?.Invoke(msg, isErrorMsg), DispatcherPriority.Normal);
                }
                else if (null != uiMessageAction)
                {
                    UIHelper.BeginInvokeOnUI(() => uiMessageAction?.Invoke(msg, isErrorMsg), DispatcherPriority.Normal);
                }
                else
                {
                    if (Message.Count > MessageCapacity)
                    {
                        var rawCount = Message.Count - MessageCapacity;
                        Message.RemoveRange(MessageCapacity, rawCount);
                    }

                    Message.Add(isErrorMsg ? Bells + msg : msg);
                }
            }
            catch (Exception) { }
        }

        private Action<string, bool> uiMessageAction = null;
        /// <summary>
        /// Runs on the UI thread while holding the lock on this. It first hands initAction up to
        /// MessageMaxCount + 2 = 402 of the oldest buffered entries, with error entries still
        /// carrying the Bells prefix. It then installs action, so later messages are normally sent
        /// to the UI rather than stored. Holding the lock keeps OnMessageAction from adding entries
        /// between the snapshot and the install.
        /// </summary>
        internal void SetUIMessageAction(Action<string, bool> action, Action<string[]> initAction)
        {
            var Message = this.Message;
            UIHelper.BeginInvokeOnUI(() =>
            {
                // 与下载线程的 OnMessageAction 同一把锁（MethodImplOptions.Synchronized 锁的是 this）
                lock (this)
                {
                    if (initAction != null && Message != null)
                        initAction.Invoke(Message.Take(Math.Min(Message.Count, MessageMaxCount + 2)).ToArray());

                    uiMessageAction = action;
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 通讯任务Id
        /// </summary>
        [Ignore]
        internal int TaskId { get; set; } = -1;

        /// <summary>
        /// Runtime-only link to the source video; it is not written to the table.
        /// </summary>
        [Ignore]
        internal VideoInfo VideoInfo { get; set; }
        #endregion
    }
}
