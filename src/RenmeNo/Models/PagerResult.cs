using Newtonsoft.Json;

using NortaRix.Lib.WPF.Models;

using System.Collections.Generic;

namespace RenmeNo.Models
{
    /// <summary>
    /// 分页结果
    /// </summary>
    public class PagerResult<T>
    {
        /// <summary>
        /// 总记录
        /// </summary>
        [JsonProperty("total")]
        public int TotalRecordCount { get; set; }
         
        /// <summary>
        /// 数据结果
        /// </summary>
        [JsonProperty("data")]
        public IEnumerable<T> Result { get; set; }
    }
}
