// 厂商库 NortaRix.Lib.SQLite 的替代实现：分页查询用的简单查询构造（只有排序）
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace NortaRix.Lib.SQLite
{
    public class SqlQuery<T>
    {
        internal List<string> OrderByList { get; } = new List<string>();

        /// <summary>追加 ORDER BY 列 [DESC]</summary>
        public SqlQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> key, bool desc = false)
        {
            var column = ((MemberExpression)key.Body).Member.Name;
            OrderByList.Add(desc ? column + " DESC" : column);
            return this;
        }
    }
}
