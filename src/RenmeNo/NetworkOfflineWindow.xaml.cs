/*
 * A network-offline notice that can be given an owner window. IsDiposed records that it has
 * closed, since a closed WPF window cannot be shown again.
 */
using System;
using System.Windows;

namespace RenmeNo
{
    /// <summary>
    /// 网络断开提示窗口（非模态，显示在主窗口之上）
    /// </summary>
    public partial class NetworkOfflineWindow : Window
    {
        /// <summary>
        /// 窗口已关闭
        /// </summary>
        public bool IsDiposed { get; private set; }

        public NetworkOfflineWindow()
        {
            InitializeComponent();
        }

        public void SetOwner(Window owner)
        {
            Owner = owner;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsDiposed = true;
        }
    }
}
