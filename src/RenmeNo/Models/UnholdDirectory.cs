using Newtonsoft.Json;

using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Models;

using System;

namespace RenmeNo.Models
{
    /// <summary>
    /// 未被持有的目录信息
    /// </summary>
    [Table(Name = "UnholdDirectory")]
    public class UnholdDirectory : ObservableObject
    {
        /// <summary>
        /// 编号
        /// </summary>
        [Id(CheckAutoId = true)]
        public int Id { get; set; }

        /// <summary>
        /// 目录路径
        /// </summary>
        public string DirectoryPath { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
    }
}
