/*
 * A VideoInfo that also carries a failure reason and a code. Both are set only inside this
 * assembly and go through Set like the inherited properties.
 */
namespace RenmeNo.Models
{
    /// <summary>
    /// 失败结果的视频信息
    /// </summary>
    public class FailResultVideoInfo : VideoInfo
    {
        private string m_FailReason = null;
        /// <summary>
        /// 失败原因
        /// </summary>
        public string FailReason
        {
            get => m_FailReason;
            internal set => Set(ref m_FailReason, value);
        }

        private string m_Code = null;
        /// <summary>
        /// 代码
        /// </summary>
        public string Code
        {
            get => m_Code;
            internal set => Set(ref m_Code, value);
        }
    }
}
