/*
 * Validates a download link entered in a form. The value is trimmed and checked in order:
 * non-empty, single-line, an http or https URL accepted by LibHelper.IsUrl, and, when
 * FilterExtensions is set, ending in a listed extension. IsValid calls Valid with message
 * generation on, so ErrorMessage holds the text for the first rule that failed. Internal callers
 * can use Valid alone and leave the message untouched.
 */
using NortaRix.Lib.WPF.Helpers;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace RenmeNo.Helpers
{
    public class HttpUriValidationAttribute : ValidationAttribute
    {
        /// <summary>
        /// 过滤拓展名（如：".m3u8;.mp4"）
        /// </summary>
        public string FilterExtensions { get; set; }

        /// <param name="filterExtensions">过滤拓展名（如：".m3u8;.mp4"）</param>
        public HttpUriValidationAttribute(string filterExtensions)
        {
            this.FilterExtensions = filterExtensions;
        }

        /// <summary>
        /// 是否有效
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool IsValid(object value)
        {
            var temp = value?.ToString()?.Trim();
            return this.Valid(temp, true);
        }

        /// <summary>
        /// 是否有效
        /// </summary>
        /// <param name="url">地址字符串</param>
        /// <param name="createMsg">为false时，不生成提示信息，默认生成</param>
        /// <returns></returns>
        internal bool Valid(string url, bool createMsg = false)
        {
            if (string.IsNullOrEmpty(url))
            {
                if (createMsg)
                {
                    this.ErrorMessage = "请输入视频的下载地址！";
                }
                return false;
            }

            // Text containing line breaks, such as several pasted links, is rejected with the same
            // message as empty input.
            if (url.Contains("\n") || url.Contains("\r"))/* 换行 */
            {
                if (createMsg)
                {
                    this.ErrorMessage = "请输入视频的下载地址！";
                }
                return false;
            }

            if (!(url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)) || !LibHelper.IsUrl(url))
            {
                if (createMsg)
                {
                    this.ErrorMessage = "不是有效http/https开头的链接地址！";
                }
                return false;
            }

            if (!string.IsNullOrEmpty(this.FilterExtensions))
            {
                var fileUrl = LibHelper.GetHost(url);
                string extension = Path.GetExtension(fileUrl);
                // Extensions are compared with the dot and ignoring case, so the filter
                // ".m3u8;.mp4" accepts a link whose GetHost result ends in .MP4. Empty entries
                // from doubled semicolons are dropped.
                var allowExt = this.FilterExtensions.Split(new string[] { ";" }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (var exten in allowExt)
                {
                    if (string.Equals(extension, exten, System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (createMsg)
                        {
                            this.ErrorMessage = string.Empty;
                        }
                        return true;
                    }
                }

                if (createMsg)
                {
                    // The message lists the extensions joined by the Chinese enumeration comma and
                    // ends with a sample link using the first extension.
                    this.ErrorMessage = "仅支持" + this.FilterExtensions.Replace(";", "、") + "地址，如：http://vzan/xxx" + allowExt[0];
                }
                return false;
            }
            else
            {
                // With no filter the message is cleared, even when createMsg is false.
                this.ErrorMessage = string.Empty;
                return true;
            }
        }
    }
}
