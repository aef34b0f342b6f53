/*
 * An editable list item for a video link: a text box covered by a mask. Focusing the text box, or
 * a single click on the mask, runs SelectedCommand with the bound VideoLinkEditInfo. A double
 * click, or the rename button, hides the mask, makes the text box editable and selects its text.
 * m_SelectedCommandEnabled suppresses the selection command while rename moves focus into the text
 * box. Losing focus shows the mask again.
 */
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RenmeNo.Controls
{
    public partial class VideoLinkEditItem : UserControl
    {
        public RelayCommand<VideoLinkEditInfo> SelectedCommand
        {
            get { return (RelayCommand<VideoLinkEditInfo>)GetValue(SelectedCommandProperty); }
            set { SetValue(SelectedCommandProperty, value); }
        }
        /// <summary>
        /// A dependency property, so a parent can bind the selection command through XAML.
        /// </summary>
        public static readonly DependencyProperty SelectedCommandProperty =
            DependencyProperty.Register("SelectedCommand", typeof(RelayCommand<VideoLinkEditInfo>), typeof(VideoLinkEditItem));


        private bool m_SelectedCommandEnabled = true;

        public VideoLinkEditItem()
        {
            InitializeComponent();

            this.txt.LostFocus += Txt_LostFocus;
            this.txt.GotFocus += Txt_GotFocus;

        }

        private void Txt_GotFocus(object sender, RoutedEventArgs e)
        {
            if (m_SelectedCommandEnabled)
            {
                SelectedCommand?.Execute(this.DataContext as VideoLinkEditInfo);
            }
        }

        private void Txt_LostFocus(object sender, RoutedEventArgs e)
        {
            mask.Visibility = Visibility.Visible;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Background priority defers this work until higher-priority dispatcher work, such as
            // input and layout, has run.
            UIHelper.BeginInvokeOnUI(() =>
            {
                // The flag is cleared around the programmatic focus so Txt_GotFocus does not also
                // run SelectedCommand.
                m_SelectedCommandEnabled = false;

                mask.Visibility = Visibility.Collapsed;
                txt.IsReadOnly = false;
                txt.Focus();

                Keyboard.Focus(txt);
                txt.SelectAll();

                m_SelectedCommandEnabled = true;
            }, DispatcherPriority.Background);
        }

        private void Mask_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the press from reaching the text box underneath, so
            // the mask alone chooses between select and rename.
            e.Handled = true;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (e.ClickCount > 1)
                {
                    // A double click raises Click on btnRename, which reuses the Button_Click
                    // rename path.
                    btnRename.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
                else
                {
                    if (m_SelectedCommandEnabled)
                    {
                        SelectedCommand?.Execute(this.DataContext as VideoLinkEditInfo);
                    }
                }
            }
        }

    }
}
