using RenmeNo.NortaRixVideoDownloader.ViewModels;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// 退出程序选项设置-ViewModel
    /// </summary>
    public class VMQuitSetting : VMSetting
    {
    }
}
