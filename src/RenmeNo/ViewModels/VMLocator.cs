using System;

namespace RenmeNo.ViewModels
{
    public static class VMLocator
    {
        // 首次访问可能来自后台线程，故用 Lazy 保证单例
        private static readonly Lazy<VMUserInfo> _vmUserInfo = new Lazy<VMUserInfo>(() => new VMUserInfo());
        private static readonly Lazy<VMMain> _vmMain = new Lazy<VMMain>(() => new VMMain());

        public static VMUserInfo VMUserInfo
        {
            get { return _vmUserInfo.Value; }
        }
        public static VMMain VMMain
        {
            get { return _vmMain.Value; }
        }
    }
}
