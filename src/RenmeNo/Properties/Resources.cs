/*
 * Supplies the tray icon from an embedded manifest resource, building a new Icon on every read.
 */
using System.Drawing;

namespace RenmeNo.Properties
{
    /// <summary>
    /// 程序内嵌资源
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// 托盘图标（空白占位图标）
        /// </summary>
        internal static Icon _32x32
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("RenmeNo.Properties.32x32.ico")); }
        }
    }
}
