/*
 * ApiException carries a fatal flag fixed at construction, plus an optional code and payload.
 * ApiResult<T> maps the JSON envelope fields isok, Msg, code and dataObj onto typed properties.
 */
using Newtonsoft.Json;

using NortaRix.Lib.WPF.Models;

using System;

namespace RenmeNo.Models
{
    /// <summary>
    /// API相关异常
    /// </summary>
    public class ApiException : Exception
    {
        public bool IsFatal { get; private set; } = false;
        public ApiException(string message, bool isFatal) : base(message)
        {
            IsFatal = isFatal;
        }

        public string Code { get; set; }
        public object Object { get; set; }
    }

    /// <summary>
    /// Generic over the payload, so each call can read its own result type into Result.
    /// </summary>
    public class ApiResult<T>
    {
        /// <summary>
        /// 是否调用成功
        /// </summary>
        [JsonProperty("isok")]
        public bool IsOk { get; set; }

        /// <summary>
        /// API调用时返回的消息
        /// </summary>
        [JsonProperty("Msg")]
        public string Message { get; set; }


        /// <summary>
        /// API调用时返回的代码
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// 结果
        /// </summary>
        [JsonProperty("dataObj")]
        public T Result { get; set; }
    }
}
