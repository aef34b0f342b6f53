using NortaRix.Lib.WPF.ViewModels;

namespace RenmeNo.ViewModels
{
    /// <summary>
    /// 新建下载任务 - ViewModel
    /// </summary>
    public class VMNewTask : VMWinBase
    {
    }
}
