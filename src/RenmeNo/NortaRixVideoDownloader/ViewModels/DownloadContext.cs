/*
 * Download view model that restores its earlier state from datacontext.json at startup and writes
 * it back in the background. Init runs at most once per instance. It reads and deserializes the
 * saved file and discards it when it is unreadable or its save or temp directory is gone.
 * Otherwise it copies every readable, writable public property without JsonIgnore onto this
 * existing instance.
 */
using Newtonsoft.Json;
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Helpers;
using RenmeNo.NortaRixVideoDownloader.Helpers;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xml = System.Xml;

namespace RenmeNo.NortaRixVideoDownloader.ViewModels
{
    public class DownloadContext : BaseDownloadContext
    {
        private bool isInited = false;

        public DownloadContext()
            : base(0)
        {
        }

        /// <summary>
        /// After an error, the user may change the download state again.
        /// </summary>
        protected override void OnError()
        {
            IsCanChangeState = true;
        }

        protected override void SaveProgress()
        {
        }


        /// <summary>
        /// Returns before the file is written, and a failed write is only logged.
        /// </summary>
        internal override void Save()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var dataContextFile = Helper.GetApplicaionDataPath("datacontext.json");
                    File.WriteAllText(dataContextFile, JsonConvert.SerializeObject(this));
                }
                catch (Exception e)
                {
                    LibHelper.LogFatal(e);
                }
            });
        }

        protected override bool DeleteData()
        {
            return LibHelper.DeleteFile(Helper.GetApplicaionDataPath("datacontext.json"));
        }

        public void Clear()
        {
            State = Status.Stop;
            Error = string.Empty;
            Speed = 0;
            SpeedUnit = "M/s";
        }

        /// <summary>
        /// Reports false instead of throwing, for example when dir is null or empty, so Init treats
        /// the directory as unusable.
        /// </summary>
        private bool CreateDirectory(string dir)
        {
            try
            {
                return Directory.CreateDirectory(dir)?.Exists ?? false;
            }
            catch
            {
                return false;
            }
        }

        // 仅初始化过一次
        public Task<bool> Init()
        {
            if (isInited)
                return Task.FromResult(false);
            isInited = true;
            // This is set before the restore below. If the saved data copies a writable,
            // non-ignored property of this name, that value replaces it.
            IsAutoChangeToMp4 = true;
            return Task.Factory.StartNew(() =>
            {
                var dataContextFile = Helper.GetApplicaionDataPath("datacontext.json");
                if (!File.Exists(dataContextFile))
                    return false;

                DownloadContext dataContext;
                try
                {
                    var json = File.ReadAllText(dataContextFile);
                    dataContext = JsonConvert.DeserializeObject<DownloadContext>(json);
                }
                catch
                {
                    // A corrupt file is deleted so the next start does not fail the same way.
                    DeleteData();
                    return false;
                }
                if (dataContext == null)
                    return false;
                if (!Directory.Exists(dataContext.SaveDirectoryName))
                {
                    if (!CreateDirectory(dataContext.SaveDirectoryName))
                    {
                        DeleteData();
                        return false;
                    }
                }

                if (!string.IsNullOrWhiteSpace(dataContext.TempFilePath) &&
                    !Directory.Exists(Path.GetDirectoryName(dataContext.TempFilePath)))
                {
                    DeleteData();
                    return false;
                }

                // Values are copied onto this instance rather than replacing it, so anything
                // already bound to it sees the restored state. GetType() takes the properties of
                // the runtime type.
                foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!p.CanRead || !p.CanWrite)
                        continue;
                    if (p.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                        continue;
                    p.SetValue(this, p.GetValue(dataContext));
                }

                return true;
            });
        }
    }
}
