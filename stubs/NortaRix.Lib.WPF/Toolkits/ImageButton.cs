// 厂商库 NortaRix.Lib.WPF 的替代实现：ImageButton（项目只把它当普通按钮使用）
using System.Windows.Controls;

namespace NortaRix.Lib.WPF.Toolkits
{
    public class ImageButton : Button
    {
    }
}
