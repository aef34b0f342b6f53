using NortaRix.Lib.SQLite;
using NortaRix.Lib.WPF.Models;

namespace RenmeNo.Models
{
    /// <summary>
    /// 配置项
    /// </summary>
    [Table(Name = "Config")]
    public class Config : ObservableObject
    {
        /// <summary>
        /// 名称
        /// </summary>
        [Id]
        public string Name { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; }
    }
}
