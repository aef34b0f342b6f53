/*
 * Gives app-wide access to a single VMUserInfo and VMMain, each built on first read and then kept
 * in a static field.
 */
using System.Threading;

namespace RenmeNo.ViewModels
{
    public static class VMLocator
    {
        // 首次访问可能来自后台线程，用 LazyInitializer 保证只发布一个实例
        private static VMUserInfo _vmUserInfo;
        private static VMMain _vmMain;

        public static VMUserInfo VMUserInfo
        {
            get { return LazyInitializer.EnsureInitialized(ref _vmUserInfo, () => new VMUserInfo()); }
        }
        public static VMMain VMMain
        {
            get { return LazyInitializer.EnsureInitialized(ref _vmMain, () => new VMMain()); }
        }
    }
}
