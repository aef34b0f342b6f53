/*
 * Hands out shared view-model and context instances, each created on first access and then kept in
 * a static field for the rest of the process. VMSetting is the exception.
 */
using RenmeNo.ViewModels;

namespace RenmeNo.NortaRixVideoDownloader.ViewModels
{
    public static class LVMLocator
    {
        private static VMMain _vmMain;
        private static DownloadContext _downLoadContext;
        private static SettingContext _settingContext;
        public static AppVersionContext _appVersionContext;

        public static VMMain VMMain
        {
            get
            {
                // Reading with null-coalescing and writing back creates the instance once and
                // returns the cached one afterwards; the getters below repeat this pattern.
                var vm = _vmMain ?? (new VMMain());
                _vmMain = vm;
                return vm;
            }
        }
        public static VMSetting VMSetting
        {
            // Returns a new instance on every access, and each construction marks SettingContext
            // as showing.
            get { return new VMSetting(); }
        }
        public static DownloadContext DownloadContext
        {
            get
            {
                var vm = _downLoadContext ?? (new DownloadContext());
                _downLoadContext = vm;
                return vm;
            }
        }
        public static SettingContext SettingContext
        {
            get
            {
                var vm = _settingContext ?? (new SettingContext());
                _settingContext = vm;
                return vm;
            }
        }
        public static AppVersionContext AppVersionContext
        {
            get
            {
                var vm = _appVersionContext ?? (new AppVersionContext());
                _appVersionContext = vm;
                return vm;
            }
        }
    }
}
