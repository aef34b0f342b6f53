// 厂商库 NortaRix.Lib.SQLite 的替代实现：实体类上用到的特性（表名、主键、忽略列）
using System;

namespace NortaRix.Lib.SQLite
{
    /// <summary>实体对应的表名；未设置 Name 时用类名</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>主键；CheckAutoId 为 true 时是自增整数，插入时值为 0 则不写入该列</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IdAttribute : Attribute
    {
        public bool CheckAutoId { get; set; }
    }

    /// <summary>不对应数据库列的属性</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
    }
}
