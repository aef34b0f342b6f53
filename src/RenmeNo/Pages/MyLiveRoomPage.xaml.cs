/*
 * Page that pairs a live room tree with the page shown for the selected room. Selecting a room
 * builds its page URI. Setting a URI records history and selects the room it resolves to, and
 * m_IsSelectedLiveRoomEnabled stops that selection from triggering navigation again. A null URI
 * clears history and selection and shows the create-room tip. Messenger tokens let other code
 * switch the page or toggle the tip.
 */
using RenmeNo.Helpers;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace RenmeNo.Pages
{
    /// <summary>
    /// 我的直播间页面
    /// </summary>
    public partial class MyLiveRoomPage : NortaRix.Lib.WPF.Toolkits.BasePage
    {
        public MyLiveRoomPage()
        {
            InitializeComponent();

            RegisterMessenger<Uri>(MessengerTokens.LiveRoomPageChanged, OnContentPageChanged);
            RegisterMessenger<bool>(MessengerTokens.ShowCreateLiveRoomTipChanged, OnShowCreateLiveRoomTipChanged);
        }

        private void OnShowCreateLiveRoomTipChanged(bool isShow)
        {
            this.IsShowCreateLiveRoomTip = isShow;
        }

        private void OnContentPageChanged(Uri uri)
        {
            this.ContentPage = uri;
            // Scrolls after the setter runs, so the tree centers on the room that setter may have
            // just selected.
            treeView.ScrollToCenterOfView(SelectedLiveRoom);
        }

        private Uri m_ContentPage = null;
        public Uri ContentPage
        {
            get => m_ContentPage;
            internal set
            {
                // History and selection update only when Set reports a change.
                if (Set(ref m_ContentPage, value))
                {
                    if (value == null)
                    {
                        this.IsShowCreateLiveRoomTip = true;
                        ViewModels.VMDataProvider.LiveRoomPageHistoryManager.Clear();
                        SelectedLiveRoom = null;
                    }
                    else
                    {
                        this.IsShowCreateLiveRoomTip = false;
                        ViewModels.VMDataProvider.LiveRoomPageHistoryManager.Add(Common.CreateHistoryItem(value, out LiveRoomInfo liveRoom));
                        if (liveRoom != null)
                        {
                            // Turning the flag off lets SelectedLiveRoom store the room without
                            // building a URI and re-entering this setter.
                            m_IsSelectedLiveRoomEnabled = false;
                            SelectedLiveRoom = liveRoom;
                            liveRoom.IsSelected = true;
                            m_IsSelectedLiveRoomEnabled = true;
                        }
                    }
                }
            }
        }

        private LiveRoomInfo m_SelectedLiveRoom = null;
        private bool m_IsSelectedLiveRoomEnabled = true;
        public LiveRoomInfo SelectedLiveRoom
        {
            get => m_SelectedLiveRoom;
            set
            {
                // Only nodes with a grandparent are pages. Groups and their direct children are
                // ignored, and the previous selection stays.
                if (value != null && (value.Parent == null || value.Parent.Parent == null))
                    return;

                if (Set(ref m_SelectedLiveRoom, value) && m_IsSelectedLiveRoomEnabled)
                {
                    if (value == null)
                        ContentPage = null;
                    else
                    {
                        // The URI is built from the page type, the grandparent's Id and the room's
                        // Id.
                        ContentPage = Common.GetLiveRoomPageUri(value.PageType,
                            value.Parent.Parent.Id,
                            value.Id);
                    }
                }
            }
        }


        private bool m_IsShowCreateLiveRoomTip;
        public bool IsShowCreateLiveRoomTip
        {
            get => m_IsShowCreateLiveRoomTip;
            private set => Set(ref m_IsShowCreateLiveRoomTip, value);
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops the click from bubbling up. UseShellExecute has the
            // shell open the configured URL with its default handler.
            e.Handled = true;
            Process.Start(new System.Diagnostics.ProcessStartInfo(ViewModels.VMConfig.CreateLiveRoomUrl) { UseShellExecute = true });
        }
    }
}
