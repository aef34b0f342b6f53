/*
 * Reads and deletes rows of the UnholdDirectory table in unholdtempfiles.db. Every method blocks
 * the caller, and the delete methods wait on the async call through Result.
 */
using System.Linq;
using NortaRix.Lib.SQLite;
using RenmeNo.Models;

namespace RenmeNo.DALs
{
    public class UnholdTempFilesDAL : DbBase
    {
        public UnholdTempFilesDAL() : base("unholdtempfiles.db")
        {
        }

        /// <summary>
        /// Pages with a size of 1, so index selects a single row and dataCount reports the total.
        /// Returns null when that page holds no row.
        /// </summary>
        public UnholdDirectory Read(int index, out int dataCount)
        {
            return Page<UnholdDirectory>(index, 1, out dataCount).FirstOrDefault();
        }

        public int DeleteUnholdDirectory(int id)
        {
            return ExecuteAsync("DELETE FROM UnholdDirectory WHERE Id=@Id", new
            {
                Id = id
            }).Result;
        }

        /// <summary>
        /// Also resets the table's sqlite_sequence entry so ids restart at 1. Returns the affected
        /// count that ExecuteAsync reports.
        /// </summary>
        public int ClearUnholdDirectory()
        {
            return ExecuteAsync(@"DELETE FROM UnholdDirectory;UPDATE sqlite_sequence SET seq=@seq WHERE name=@name", new
            {
                seq  = 0,
                name = "UnholdDirectory"
            }).Result;
        }
    }
}
