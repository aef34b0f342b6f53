/*
 * Holds a JSON object with a numeric code, msg and requestId strings, and a data value left
 * untyped as object.
 */
using Newtonsoft.Json;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// 存档数据JSON对象
    /// </summary>
    public class ArchiveDataObj
    {
        [JsonProperty("code")]
        public int code { get; set; }

        [JsonProperty("data")]
        public object data { get; set; }

        [JsonProperty("msg")]
        public string msg { get; set; }

        [JsonProperty("requestId")]
        public string requestId { get; set; }
    }
}
