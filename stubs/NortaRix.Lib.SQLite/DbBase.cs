// 厂商库 NortaRix.Lib.SQLite 的替代实现：DAL 基类。每个实例一个 SQLite 连接，SQL 交给 Microsoft.Data.Sqlite 与 Dapper 执行。
// 调用方会在 UI 线程上 .Result/.Wait()，所以 *Async 方法都同步执行，返回已完成（或已出错）的 Task。
using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace NortaRix.Lib.SQLite
{
    public class DbBase : IDisposable
    {
        // 各数据库文件都放在 LocalApplicationData\<程序目录>\<作用域> 下
        private const string AppFolderName = "NortaRixVideoDownloader";

        // 当前作用域的数据库目录，由 InitDbFiles 设置
        private static string s_DbFolder;

        private readonly SqliteConnection m_Connection;
        private SqliteTransaction m_Transaction;

        protected DbBase(string dbFileName)
        {
            m_Connection = new SqliteConnection(ConnectionString(Path.Combine(s_DbFolder, dbFileName)));
            m_Connection.Open();
        }

        // 多个线程同时使用同一个库文件：遇到锁时最多等待 10 秒
        private static string ConnectionString(string file)
            => new SqliteConnectionStringBuilder { DataSource = file, DefaultTimeout = 10 }.ToString();

        /// <summary>
        /// 选定作用域（登录后为用户 UID，登录前为程序标识）的数据库目录，创建库文件并执行程序提供的建表脚本
        /// </summary>
        public static Task InitDbFiles(string scope)
        {
            try
            {
                var invalid = Path.GetInvalidFileNameChars();
                var name = new string(scope.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName, name);
                Directory.CreateDirectory(folder);
                // 程序目录下每个 <库文件名>.sql 是该库文件的建表脚本（由程序随 DAL 提供）
                foreach (var script in Directory.GetFiles(AppContext.BaseDirectory, "*.db.sql"))
                {
                    using var connection = new SqliteConnection(ConnectionString(Path.Combine(folder, Path.GetFileNameWithoutExtension(script))));
                    connection.Open();
                    connection.Execute("PRAGMA journal_mode=WAL;" + File.ReadAllText(script));
                }
                s_DbFolder = folder;
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// 开启事务：之后本 DAL 上的命令都在其中执行，直到 Commit/Rollback；未 Commit 就 Dispose 则回滚
        /// </summary>
        public IDbTransaction DbTransaction => m_Transaction = m_Connection.BeginTransaction();

        // 仍未结束的事务（Commit/Rollback/Dispose 之后 Connection 为 null）
        private IDbTransaction ActiveTransaction => m_Transaction?.Connection != null ? m_Transaction : null;

        protected Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null)
            => Run(() => m_Connection.Query<T>(sql, param, ActiveTransaction));

        protected Task<int> ExecuteAsync(string sql, object param = null)
            => Run(() => m_Connection.Execute(sql, param, ActiveTransaction));

        protected Task<object> ExecuteScalarAsync(string sql, object param = null)
            => Run(() => m_Connection.ExecuteScalar(sql, param, ActiveTransaction));

        protected Task<T> SingleOrDefaultAsync<T>(string sql, object param = null)
            => Run(() => m_Connection.QueryFirstOrDefault<T>(sql, param, ActiveTransaction));

        public Task<int> CountAsync<T>() => Run(Count<T>);

        /// <summary>删除表中所有行</summary>
        protected Task<int> DeleteAsync<T>()
            => Run(() => m_Connection.Execute("DELETE FROM " + TableName<T>(), null, ActiveTransaction));

        public Task<int> InsertBatchAsync<T>(IEnumerable<T> items) => Run(() => items.Sum(Insert));

        /// <summary>插入并返回新行的 Id</summary>
        public Task<int> InsertAndGetIdAsync<T>(T entity) => Run(() =>
        {
            Insert(entity);
            return (int)m_Connection.ExecuteScalar<long>("SELECT last_insert_rowid()", null, ActiveTransaction);
        });

        protected SqlQuery<T> NewQuery<T>() => new SqlQuery<T>();

        /// <summary>
        /// 分页读取（pageIndex 从 1 开始，小于 1 按 1 处理），recordCount 为总行数；未指定排序时按主键升序
        /// </summary>
        protected IEnumerable<T> Page<T>(int pageIndex, int pageSize, out int recordCount, SqlQuery<T> query = null)
        {
            recordCount = Count<T>();
            var orderBy = query != null && query.OrderByList.Count > 0
                ? string.Join(", ", query.OrderByList)
                : typeof(T).GetProperties().First(p => p.GetCustomAttribute<IdAttribute>() != null).Name;
            return m_Connection.Query<T>($"SELECT * FROM {TableName<T>()} ORDER BY {orderBy} LIMIT @size OFFSET @offset",
                new { size = pageSize, offset = (Math.Max(pageIndex, 1) - 1) * pageSize }, ActiveTransaction);
        }

        public void Dispose() => m_Connection.Dispose();

        private int Count<T>()
            => m_Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM " + TableName<T>(), null, ActiveTransaction);

        // 写入有公共 get/set 且未标 [Ignore] 的属性；自增主键为 0 时不写，由数据库分配
        private int Insert<T>(T entity)
        {
            var columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetGetMethod() != null && p.GetSetMethod() != null && p.GetCustomAttribute<IgnoreAttribute>() == null)
                .Where(p => !(p.GetCustomAttribute<IdAttribute>()?.CheckAutoId == true && Convert.ToInt64(p.GetValue(entity)) == 0))
                .Select(p => p.Name)
                .ToList();
            var sql = $"INSERT INTO {TableName<T>()} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})";
            return m_Connection.Execute(sql, entity, ActiveTransaction);
        }

        private static string TableName<T>() => typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name;

        private static Task<TResult> Run<TResult>(Func<TResult> func)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<TResult>(ex);
            }
        }
    }
}
