// 厂商库 NortaRix.Lib.WPF 的替代实现：ViewModel 基类 ViewModelBase（设计器模式判断；未加载 WPF 时不触碰 WPF 类型）
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;

namespace NortaRix.Lib.WPF.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
        private static bool? s_IsInDesignMode;

        /// <summary>
        /// 是否在 XAML 设计器中运行；进程中没有加载 WPF 时为 false
        /// </summary>
        public static bool IsInDesignModeStatic
        {
            get
            {
                if (s_IsInDesignMode == null)
                {
                    if (!IsWpfLoaded())
                    {
                        return false;
                    }
                    s_IsInDesignMode = ReadDesignMode();
                }
                return s_IsInDesignMode.Value;
            }
        }

        /// <summary>
        /// 进程中是否已加载 WPF（PresentationFramework）
        /// </summary>
        internal static bool IsWpfLoaded() =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a => a.FullName.StartsWith("PresentationFramework,", StringComparison.Ordinal));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadDesignMode() => UIHelper.IsInDesignMode;
    }
}
