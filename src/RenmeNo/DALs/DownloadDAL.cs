/*
 * Async data access over the SQLite file download.db, covering three tables: DownloadFile,
 * DownloadHistory and Config. Most write methods turn the affected-row count into a bool through
 * ContinueWith. The clear methods also reset sqlite_sequence, so new ids start again at 1. URLs
 * are lowercased before the Exists and Last lookups, so those matches only hit rows whose stored
 * Url is lowercase.
 */
using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Models;
using RenmeNo.Helpers;
using RenmeNo.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace RenmeNo.DALs
{
    public class DownloadDAL : DbBase
    {
        public DownloadDAL() : base("download.db")
        {
        }

        //下载文件
        public Task<IEnumerable<DownloadFile>> GetAllDownloadFile()
            => QueryAsync<DownloadFile>(@"SELECT * FROM DownloadFile ORDER BY Id DESC");

        /// <summary>
        /// A blank or whitespace URL short-circuits to false without touching the database.
        /// </summary>
        public Task<bool> ExistsDownloadFile(string url)
        {
            if(string.IsNullOrWhiteSpace(url))
                return Task.FromResult(false);

            // ExecuteScalarAsync gives null when no row matches, so the continuation maps a
            // non-null scalar to true.
            return ExecuteScalarAsync("SELECT 1 FROM DownloadFile WHERE Url=@Url LIMIT 1", new
            {
                Url = url.ToLower()
            }).ContinueWith(a => a.IsCompleted ? a.Result != null : false, TaskContinuationOptions.AttachedToParent);
        }

        /// <summary>
        /// Both statements run in one call. Resetting seq to 0 for this table makes the next
        /// inserted row get Id 1.
        /// </summary>
        public Task ClearDownloadFile() => ExecuteAsync(@"DELETE FROM DownloadFile;UPDATE sqlite_sequence SET seq=@seq WHERE name=@name", new
        {
            seq  = 0,
            name = "DownloadFile"
        });

        public Task<DownloadFile> FirstDownloadFile(int id) => SingleOrDefaultAsync<DownloadFile>("SELECT * FROM DownloadFile WHERE Id=@Id LIMIT 1", new
        {
            Id = id
        });

        /// <summary>
        /// True when at least one row was deleted, false when no row had that id.
        /// </summary>
        public Task<bool> DeleteDownloadFile(int id)
            => ExecuteAsync("DELETE FROM DownloadFile WHERE Id=@Id", new
            {
                Id = id
            }).ContinueWith(a => a.Result > 0, TaskContinuationOptions.AttachedToParent);

        /// <summary>
        /// Returns false when no row has that id, so nothing was updated.
        /// </summary>
        public Task<bool> UpdateDownloadFileState(int id, Status state)
            => ExecuteAsync("UPDATE DownloadFile SET State=@State WHERE Id=@Id", new
            {
                Id    = id,
                State = state
            }).ContinueWith(a => a.Result > 0, TaskContinuationOptions.AttachedToParent);

        public Task<bool> UpdateDownloadFileProgress(int id, int progress)
            => ExecuteAsync("UPDATE DownloadFile SET Progress=@Progress WHERE Id=@Id", new
            {
                Id       = id,
                Progress = progress
            }).ContinueWith(a => a.Result > 0, TaskContinuationOptions.AttachedToParent);

        //下载历史
        public Task<bool> ExistsDownloadHistory(string url)
        {
            if(string.IsNullOrWhiteSpace(url))
                return Task.FromResult(false);

            return ExecuteScalarAsync("SELECT 1 FROM DownloadHistory WHERE Url=@Url LIMIT 1", new
            {
                Url = url.ToLower()
            }).ContinueWith(a => a.Result != null, TaskContinuationOptions.AttachedToParent);
        }

        /// <summary>
        /// Returns the row with the lowest Id, which is the oldest history entry, or the default
        /// when the table is empty.
        /// </summary>
        public Task<DownloadHistory> FirstDownloadHistory() => SingleOrDefaultAsync<DownloadHistory>("SELECT * FROM DownloadHistory ORDER BY Id ASC LIMIT 1");

        public Task<DownloadHistory> FirstDownloadHistory(int id) => SingleOrDefaultAsync<DownloadHistory>("SELECT * FROM DownloadHistory WHERE Id=@Id LIMIT 1", new
        {
            Id = id
        });

        /// <summary>
        /// Unlike the Exists methods, the URL is also trimmed before it is lowercased.
        /// </summary>
        public Task<DownloadHistory> LastDownloadHistory(string url)
        {
            if(string.IsNullOrWhiteSpace(url))
                return Task.FromResult<DownloadHistory>(null);
            return SingleOrDefaultAsync<DownloadHistory>("SELECT * FROM DownloadHistory WHERE Url=@Url ORDER BY Id DESC LIMIT 1", new
            {
                Url = url.Trim().ToLower()
            });
        }

        public Task ClearDownloadHistory() => ExecuteAsync(@"DELETE FROM DownloadHistory;UPDATE sqlite_sequence SET seq=@seq WHERE name=@name", new
        {
            seq  = 0,
            name = "DownloadHistory"
        });

        /// <summary>
        /// Runs the synchronous Page call on a worker task, newest Id first. It writes the total
        /// record count back into the passed PagerInfo as a side effect, so callers read
        /// TotalRecordCount after awaiting.
        /// </summary>
        public Task<IEnumerable<DownloadHistory>> PageDownloadHistory(PagerInfo pagerInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                var sql  = NewQuery<DownloadHistory>();
                sql.OrderBy(o => o.Id, desc: true);
                var data = Page<DownloadHistory>(pagerInfo.PageIndex, pagerInfo.PageSize, out int recordCount, query: sql);

                pagerInfo.TotalRecordCount = recordCount;
                return data;
            });
        } 

        public Task<bool> DeleteDownloadHistory(int id)
            => ExecuteAsync("DELETE FROM DownloadHistory WHERE Id=@Id", new
            {
                Id = id
            }).ContinueWith(a => a.Result > 0, TaskContinuationOptions.AttachedToParent);

        //Config表
        public Task<IEnumerable<Config>> GetAllConfig()
            => QueryAsync<Config>(@"SELECT * FROM Config");

        /// <summary>
        /// Replaces all Config rows by emptying the table first and then inserting the given
        /// configs. If the insert fails after the delete, the table stays empty.
        /// </summary>
        public async Task<int> SaveConfig(IEnumerable<Config> configs)
        {
            await DeleteAsync<Config>();
            return await InsertBatchAsync(configs);
        }

        /// <summary>
        /// Finds the newest history name for this exact URL that starts with the given name, by
        /// appending % for a LIKE prefix match. Example: name "clip" matches "clip" and "clip(1)".
        /// Returns null when nothing matches.
        /// </summary>
        public Task<string> GetLastDownloadHistoryLikelyName(string url, string name)
        {
            return ExecuteScalarAsync("SELECT Name FROM DownloadHistory WHERE Url = @Url AND Name Like @Name ORDER BY Id DESC LIMIT 1", new
            {
                Url  = url,
                Name = name + "%"
            }).ContinueWith(a => a.Result?.ToString(), TaskContinuationOptions.AttachedToParent);
        }
    }
}
