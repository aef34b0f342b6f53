/*
 * Provides a search bar for list pages: text entered in tbxSearch is trimmed into SearchKey, and
 * then the host's SearchCommand runs, while the batch download and refresh commands are supplied
 * from outside. SearchKey controls whether spSearchKey is shown, and LiveRoomVideoPageType
 * controls the search watermark. On the first load only, the box is filled from SearchKey and
 * given keyboard focus.
 */
using NortaRix.Lib.WPF.Helpers;
using static RenmeNo.Models.Enums;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RenmeNo.Controls
{
    /// <summary>
    /// PageNavigationBar.xaml 的交互逻辑
    /// </summary>
    public partial class PageNavigationBar : UserControl
    {
        /// <summary>
        /// Shows spSearchKey only when the new key has visible text. The default is empty and
        /// callbacks fire only on a change, so a later empty or whitespace key collapses it again.
        /// </summary>
        public static readonly DependencyProperty SearchKeyProperty = DependencyProperty.Register(nameof(SearchKey), typeof(string), typeof(PageNavigationBar), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.None, (dd, ee) =>
        {
            (dd as PageNavigationBar).spSearchKey.Visibility = string.IsNullOrWhiteSpace((string)ee.NewValue) ? Visibility.Collapsed : Visibility.Visible;
        }));

        public string SearchKey
        {
            get { return (string)GetValue(SearchKeyProperty); }
            // Trimming happens only through this setter. Bindings and direct SetValue calls store
            // the value untrimmed, though the visibility check above still treats a
            // whitespace-only key as empty.
            set { SetValue(SearchKeyProperty, value?.Trim() ?? string.Empty); }
        }

        public static readonly DependencyProperty BatchDownloadCommandProperty = DependencyProperty.Register(nameof(BatchDownloadCommand), typeof(ICommand), typeof(PageNavigationBar));

        /// <summary>
        /// 批量下载命令
        /// </summary>
        public ICommand BatchDownloadCommand
        {
            get { return (ICommand)GetValue(BatchDownloadCommandProperty); }
            set { SetValue(BatchDownloadCommandProperty, value); }
        }

        public static readonly DependencyProperty RefreshSearchCommandProperty = DependencyProperty.Register(nameof(RefreshSearchCommand), typeof(ICommand), typeof(PageNavigationBar));

        /// <summary>
        /// 刷新搜索命令
        /// </summary>
        public ICommand RefreshSearchCommand
        {
            get { return (ICommand)GetValue(RefreshSearchCommandProperty); }
            set { SetValue(RefreshSearchCommandProperty, value); }
        }

        public static readonly DependencyProperty SearchCommandProperty = DependencyProperty.Register(nameof(SearchCommand), typeof(ICommand), typeof(PageNavigationBar));

        /// <summary>
        /// 搜索命令
        /// </summary>
        public ICommand SearchCommand
        {
            get { return (ICommand)GetValue(SearchCommandProperty); }
            set { SetValue(SearchCommandProperty, value); }
        }

        /// <summary>
        /// Rebuilds the watermark from the enum's description text each time the page type changes.
        /// </summary>
        public static readonly DependencyProperty LiveRoomVideoPageTypeProperty = DependencyProperty.Register(nameof(LiveRoomVideoPageType), typeof(LiveRoomVideoPageType), typeof(PageNavigationBar), new PropertyMetadata(LiveRoomVideoPageType.Gambit, (dd, ee) =>
        {
            PageNavigationBar control = dd as PageNavigationBar;
            LiveRoomVideoPageType type = (LiveRoomVideoPageType)ee.NewValue;
            control.tbxSearch.Watermark = $"搜索{type.GetEnumDes()}ID或名称";
        }));

        /// <summary>
        /// 页面类型
        /// </summary>
        public LiveRoomVideoPageType LiveRoomVideoPageType
        {
            get { return (LiveRoomVideoPageType)GetValue(LiveRoomVideoPageTypeProperty); }
            set { SetValue(LiveRoomVideoPageTypeProperty, value); }
        }

        public static readonly DependencyProperty IsRefreshEnabledProperty = DependencyProperty.Register(nameof(IsRefreshEnabled), typeof(bool), typeof(PageNavigationBar), new PropertyMetadata(true));

        public bool IsRefreshEnabled
        {
            get { return (bool)GetValue(IsRefreshEnabledProperty); }
            set { SetValue(IsRefreshEnabledProperty, value); }
        }

        public PageNavigationBar()
        {
            InitializeComponent();

            // The change callback does not run for the default Gambit value, so the watermark for
            // the default is set here.
            tbxSearch.Watermark = "搜索" + LiveRoomVideoPageType.GetEnumDes() + "ID或名称";
            tbxSearch.SearchCommand = new RelayCommand<string>(txt =>
            {
                // The trimmed text is stored before SearchCommand runs with a null parameter, so
                // the command has to read SearchKey to know what to search for.
                SearchKey = txt?.Trim() ?? string.Empty;
                SearchCommand?.Execute(null);
            }, false);

            Loaded += PageNavigationBar_Loaded;
        }

        private void PageNavigationBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the control re-enters the visual tree, so unsubscribing
            // here limits the text restore and focus to the first load.
            Loaded -= PageNavigationBar_Loaded;
            // Deferring to Loaded priority lets layout finish first, so the focus calls take
            // effect.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
            {
                tbxSearch.Text = SearchKey;
                tbxSearch.Focus();
                Keyboard.Focus(tbxSearch);
                InputMethod.SetIsInputMethodEnabled(tbxSearch, true);
                InputMethod.SetPreferredImeState(tbxSearch, InputMethodState.DoNotCare);
                if (tbxSearch.Text.Length > 0)
                {
                    // Puts the caret after the last character with nothing selected; for the text
                    // "abc" the caret lands at index 3.
                    tbxSearch.Select(tbxSearch.Text.Length, 0);
                }
            }));
        }
    }
}
