using RenmeNo.Interfaces;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// API调用者工厂
    /// </summary>
    public class APICallerFactory
    {
        private static object SyncObject = new();

        /// <summary>
        /// 使用现有实例或创建新实例
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="instance"></param>
        /// <returns></returns>
        private static T2 CreateInstance<T1, T2>(ref T2 instance) where T1 : T2, new() => instance ??= new T1();

        /// <summary>
        /// 是否是调试模式
        /// </summary>
        internal static bool IsDebugMode { get; } = true;

        /// <summary>
        /// Stays null until DownloadAPICaller is first read; the getter then creates one
        /// DownloadAPICaller through CreateInstance and returns that same instance on every later
        /// read.
        /// </summary>
        private static IDownloadAPICaller m_DownloadAPICaller;
        /// <summary>
        /// 下载API调用者
        /// </summary>
        internal static IDownloadAPICaller DownloadAPICaller => CreateInstance<DownloadAPICaller, IDownloadAPICaller>(ref m_DownloadAPICaller);
    }
}
