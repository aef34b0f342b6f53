/*
 * Keeps back/forward navigation history for pages as bindable undo and redo collections and
 * commands. Add records a newly shown page: it moves the previous page onto the undo stack and
 * discards redo history. The undo and redo commands move the current page between the two
 * collections and announce the new page's Uri through the messenger. A flag makes Add ignore calls
 * while a command is navigating, and a lock guards the collection updates.
 */
using RenmeNo.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Messaging;
using NortaRix.Lib.WPF.Models;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// 窗口历史记录管理
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class PageHistoryManager<T> : ObservableObject where T : PageHistoryItem
    {
        /// <summary>
        /// 当前显示的窗口
        /// </summary>
        private T? m_CurrentPage;

        /// <summary>
        /// 撤消执行过的命令
        /// </summary>
        public ObservableCollection<T> UndoCollection { get; } = new ObservableCollection<T>();

        /// <summary>
        /// 恢复被撤消的命令
        /// </summary>
        public ObservableCollection<T> RedoCollection { get; } = new ObservableCollection<T>();

        /// <summary>
        /// 当前显示的页面
        /// </summary>
        public T? CurrentPage
        {
            get { return m_CurrentPage; }
            internal set { Set(ref m_CurrentPage, value); }
        }

        /// <summary>
        /// 是否可以添加到集合中
        /// </summary>
        private bool IsCanAdd = true;

        /// <summary>
        /// 撤消
        /// </summary>
        private RelayCommand? m_UndoCommand;

        /// <summary>
        /// 撤消命令
        /// </summary>
        public RelayCommand UndoCommand
        {
            get
            {
                return m_UndoCommand ?? (m_UndoCommand = new RelayCommand(() =>
                {
                    // Lowered before the page changes and restored only after the new page's Uri
                    // has been sent.
                    IsCanAdd = false;
                    Undo();
                    var page = CurrentPage;
                    if (page != null)
                    {
                        // 更改页面
                        Messenger.Default.Send(page.Uri, MessengerTokens.LiveRoomPageChanged);
                    }

                    IsCanAdd = true;
                }, false));
            }
        }

        /// <summary>
        /// 重做
        /// </summary>
        private RelayCommand? m_RedoCommand;

        /// <summary>
        /// 重做命令
        /// </summary>
        public RelayCommand RedoCommand
        {
            get
            {
                return m_RedoCommand ?? (m_RedoCommand = new RelayCommand(() =>
                {
                    IsCanAdd = false;
                    Redo();
                    var page = CurrentPage;
                    if (page != null)
                    {
                        // 更改页面
                        Messenger.Default.Send(page.Uri, MessengerTokens.LiveRoomPageChanged);
                    }

                    IsCanAdd = true;
                }, false));
            }
        }

        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="page">需要显示的页面</param>
        internal void Add(T page)
        {
            if (page == null || !IsCanAdd)
            {
                return;
            }

            var current = CurrentPage;

            // Adding the page already shown (same Uri.OriginalString) changes nothing, not even
            // the redo stack.
            if (current != null && current.Uri.OriginalString == page.Uri.OriginalString)
            {
                return;
            }

            lock (m_Lock)
            {
                // The previous page is pushed only if it isn't already on the undo stack; at 650
                // entries the oldest, at index 0, is dropped first. Any new navigation then clears
                // redo.
                if (current != null && !UndoCollection.Contains(current))
                {
                    // 撤消可以保留 650 个元素
                    if (UndoCollection.Count >= 650)
                    {
                        UndoCollection.RemoveAt(0);
                    }

                    UndoCollection.Add(current);
                }

                RedoCollection.Clear();
            }

            CurrentPage = page;
        }

        /// <summary>
        /// 撤消
        /// </summary>
        private void Undo()
        {
            T? undoItem = default;

            // Example: undo [A,B], current C, redo []. Undo makes B current with undo [A] and redo
            // [C]. A following Redo restores undo [A,B] and current C. With an empty undo stack
            // nothing changes.
            lock (m_Lock)
            {
                if (UndoCollection.Count < 1)
                {
                    return;
                }

                undoItem = UndoCollection.Last();
                UndoCollection.RemoveAt(UndoCollection.Count - 1);

                var current = CurrentPage;
                if (current != null)
                {
                    RedoCollection.Insert(0, current);
                }
            }

            CurrentPage = undoItem;
        }

        /// <summary>
        /// 恢复
        /// </summary>
        private void Redo()
        {
            T? redoItem = default;

            // Takes the front of redo (the page most recently undone) and pushes the current page
            // back onto the end of undo.
            lock (m_Lock)
            {
                if (RedoCollection.Count < 1)
                {
                    return;
                }

                redoItem = RedoCollection.First();
                RedoCollection.RemoveAt(0);

                var current = CurrentPage;

                if (current != null)
                {
                    UndoCollection.Add(current);
                }
            }

            CurrentPage = redoItem;
        }

        /// <summary>
        /// 清除撤消与恢复队列
        /// </summary>
        internal void Clear()
        {
            // Resets both stacks and the current page, without taking the lock.
            UndoCollection.Clear();
            RedoCollection.Clear();
            CurrentPage = default;
        }

        #region 线程锁

        /// <summary>
        /// 线程锁
        /// </summary>
        private object m_Lock = new object();
        #endregion
    }
}
