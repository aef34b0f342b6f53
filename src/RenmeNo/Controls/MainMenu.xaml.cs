/*
 * A user control that shows the main menu list, slides a background element under the selected
 * entry and tells the main view model which page to show. Loaded and Unloaded each detach
 * themselves and re-attach the other, so the messenger subscription exists only while the control
 * is in the tree. While loaded, an add-new-download-task message moves the selection to the second
 * entry.
 */
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Messaging;
using NortaRix.Lib.WPF.Toolkits;
using RenmeNo.Helpers;
using RenmeNo.ViewModels;
using RenmeNo.Models;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RenmeNo.Controls
{
    public partial class MainMenu : BaseUserControl
    {
        /// <summary>
        /// Registered with no metadata, so the default is null and there is no change callback.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<MainMenuItemInfo>), typeof(MainMenu), null);

        public ObservableCollection<MainMenuItemInfo> ItemsSource
        {
            get { return GetValue(ItemsSourceProperty) as ObservableCollection<MainMenuItemInfo>; }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Kept so the previous slide animation can be removed from bg before a new one starts.
        /// </summary>
        private Storyboard m_Storyboard;

        public MainMenu()
        {
            this.InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainMenu_Loaded);
        }

        private void MainMenu_Loaded(object sender, RoutedEventArgs e)
        {
            // Remove-then-add means repeated load/unload cycles never stack duplicate Unloaded
            // handlers. MainMenu_Unloaded mirrors this for Loaded.
            this.Loaded -= new RoutedEventHandler(MainMenu_Loaded);
            this.Unloaded -= new RoutedEventHandler(MainMenu_Unloaded);
            this.Unloaded += new RoutedEventHandler(MainMenu_Unloaded);

            // The string payload is ignored by the handler. Only the token matters.
            Messenger.Default.Register<string>(this, MessengerTokens.AddNewDownloadTask, OnAddNewDownloadTask, false);
        }

        private void MainMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Unloaded -= new RoutedEventHandler(MainMenu_Unloaded);
            this.Loaded -= new RoutedEventHandler(MainMenu_Loaded);
            this.Loaded += new RoutedEventHandler(MainMenu_Loaded);

            // Drops every messenger registration held by this control, so nothing calls back into
            // it while it is unloaded.
            Messenger.Default.Unregister(this);
        }

        private void OnAddNewDownloadTask(string args)
        {
            // Index 1 is the entry that maps to DownloadTaskPage in BeginStoryboard. Any exception
            // from setting the selection is discarded.
            try { this.lsb.SelectedIndex = 1; } catch { }
        }

        private void BeginStoryboard(int selectedIndex)
        {
            if (m_Storyboard != null)
            {
                // Begin was called with isControllable true, which is what lets Remove act on bg
                // here.
                m_Storyboard.Remove(this.bg); m_Storyboard = null;
            }

            m_Storyboard = new Storyboard();

            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
            // The single key frame animates Canvas.Left from its current value to selectedIndex
            // times bg.Width over 300 ms. For example, index 1 with a width of 120 ends at 120.
            animation.KeyFrames.Add(new EasingDoubleKeyFrame()
            {
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseIn },
                KeyTime = TimeSpan.FromMilliseconds(300),
                Value = selectedIndex * this.bg.Width
            });

            Storyboard.SetTargetProperty(animation, new PropertyPath(Canvas.LeftProperty));
            m_Storyboard.Children.Add(animation);
            m_Storyboard.Begin(this.bg, true);

            Uri uri = null;
            // Only indexes 0 and 1 map to pages. Any other index, including -1 when nothing is
            // selected, leaves uri null, and that null is still assigned to ContentPage.
            switch (selectedIndex)
            {
                case 0:
                    uri = LibHelper.MakePackUri("Pages/MyLiveRoomPage.xaml", Common.AssemblyName);
                    break;
                case 1:
                    uri = LibHelper.MakePackUri("Pages/DownloadTaskPage.xaml", Common.AssemblyName);
                    break;
            }

            VMLocator.VMMain.ContentPage = uri;
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.BeginStoryboard((sender as ListBox).SelectedIndex);
        }
    }
}
