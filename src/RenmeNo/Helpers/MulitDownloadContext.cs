/*
 * Download context for tasks run by DownloadTaskManager. Progress is written to the database at
 * most once per second on the UI thread, and Save removes the task from the manager once progress
 * reaches 100. On error the context allows state changes again and removes itself as a failed
 * task. DeleteData deletes nothing and reports success.
 */
using System;

namespace RenmeNo.Helpers
{
    public class MulitDownloadContext : BaseDownloadContext
    {
        private DateTime m_LastedSaveProgressTime = DateTime.Now;

        public MulitDownloadContext(int taskId, Models.DownloadFile file)
            : base(taskId, file)
        {
        }

        protected override void OnError()
        {
            this.IsCanChangeState = true;
            DownloadTaskManager.RemoveErrorTask(this);
        }

        protected override bool DeleteData()
        {
            return true;
        }

        protected override void SaveProgress()
        {
            // With the last save at 0.0 s, calls at 0.4 s and 1.2 s save only at 1.2 s. The
            // timestamp advances even when the file is not running. Database errors are ignored.
            if ((DateTime.Now - m_LastedSaveProgressTime).TotalSeconds < 1)
            {
                return;
            }
            m_LastedSaveProgressTime = DateTime.Now;

            var file = this.DownloadFile;
            if (file != null && file.State == Status.Running)
            {
                NortaRix.Lib.WPF.Helpers.UIHelper.InvokeOnUI(() =>
                {
                    try
                    {
                        using (var dal = NortaRix.Lib.SQLite.DALFactory.GetDAL<RenmeNo.DALs.DownloadDAL>())
                        {
                            dal.UpdateDownloadFileProgress(file.Id, file.Progress);
                        }
                    }
                    catch
                    {
                    }
                });
            }
        }

        internal override void Save()
        {
            if (this.Progress >= 100)
            {
                DownloadTaskManager.RemoveDownloadFIle(this.DownloadFile, true);
            }
        }
    }
}
