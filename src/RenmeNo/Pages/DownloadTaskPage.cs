/*
 * Hosts the downloads area as a two-entry menu, in-progress queue first and completed history
 * second, each pointing at its page through a pack URI in this assembly. When a new download task
 * is announced over the messenger, the menu switches back to the queue entry. On first load it
 * selects the queue entry and fills the friend-link list from the download API; any failure there
 * is swallowed and leaves that list empty.
 */
using RenmeNo.Helpers;
using RenmeNo.Models;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Toolkits;

namespace RenmeNo.Pages
{
    /// <summary>
    ///     DownloadTaskPage.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadTaskPage : BasePage
    {
        public DownloadTaskPage()
        {
            InitializeComponent();

            var menus = new List<MenuItemInfo>
            {
                new DownloadQueueMenuItemInfo
                {
                    Text = "正在下载",
                    Uri = LibHelper.MakePackUri(@"Pages/DownloadQueuePage.xaml",
                        Common.AssemblyName)
                },
                new DownloadCompletedMenuItemInfo
                {
                    Text = "下载完成",
                    Uri = LibHelper.MakePackUri(@"Pages/DownloadCompletedPage.xaml",
                        Common.AssemblyName)
                }
            };
            menu.ItemsSource = menus;

            RegisterMessenger<string>(MessengerTokens.AddNewDownloadTask,
                OnAddNewDownloadTask);
        }

        private void OnAddNewDownloadTask(string args)
        {
            try
            {
                // Index 0 is the in-progress queue entry.
                menu.SelectedIndex = 0;
            }
            catch
            {
                // ignored
            }
        }

        protected override async void OnFirstLoaded()
        {
            menu.SelectedIndex = 0;
            try
            {
                lsbFriendLink.ItemsSource =
                    await APICallerFactory.DownloadAPICaller.GetFriendLinkList();
            }
            catch
            {
            }
        }
    }
}
