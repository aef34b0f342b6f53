/*
 * Two WPF attached properties. ScrollToEndCommand listens for ScrollChanged events that bubble up
 * from any ScrollViewer inside the element, and runs the command when that viewer reaches the
 * bottom. MarkupText rebuilds a TextBlock's inlines from a string, colouring the text inside each
 * [font color=#hex]…[/font] tag and keeping the rest as plain runs.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RenmeNo.Controls
{
    /// <summary>
    /// 附加属性：列表滚动到底时执行命令（分页加载）；显示带 [font color=#..]…[/font] 标记的文字（搜索关键词高亮、提示框内容）
    /// </summary>
    public static class VideoListHelper
    {
        public static readonly DependencyProperty ScrollToEndCommandProperty = DependencyProperty.RegisterAttached("ScrollToEndCommand", typeof(ICommand), typeof(VideoListHelper),
            new PropertyMetadata(null, (d, e) =>
            {
                // The handler is attached only when the value goes from null to non-null, and
                // detached only when it goes back to null. Swapping one command for another
                // therefore never adds a second handler.
                if (e.NewValue == null)
                    ((UIElement)d).RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
                else if (e.OldValue == null)
                    ((UIElement)d).AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            }));

        public static ICommand GetScrollToEndCommand(DependencyObject obj) => (ICommand)obj.GetValue(ScrollToEndCommandProperty);

        public static void SetScrollToEndCommand(DependencyObject obj, ICommand value) => obj.SetValue(ScrollToEndCommandProperty, value);

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // 向下滚动或内容增加后仍在底部（内容不满一屏）时加载下一页
            if (e.OriginalSource is ScrollViewer sv && (e.VerticalChange > 0 || e.ExtentHeightChange > 0) && sv.VerticalOffset >= sv.ScrollableHeight)
            {
                // The handler is registered on the element that carries the property, so sender is
                // that element and its command is the one run. The command always receives null as
                // its parameter.
                GetScrollToEndCommand((DependencyObject)sender)?.Execute(null);
            }
        }

        public static readonly DependencyProperty MarkupTextProperty = DependencyProperty.RegisterAttached("MarkupText", typeof(string), typeof(VideoListHelper),
            new PropertyMetadata(null, OnMarkupTextChanged));

        public static string GetMarkupText(DependencyObject obj) => (string)obj.GetValue(MarkupTextProperty);

        public static void SetMarkupText(DependencyObject obj, string value) => obj.SetValue(MarkupTextProperty, value);

        private static void OnMarkupTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property only works on a TextBlock; setting it on any other element throws
            // InvalidCastException.
            var textBlock = (TextBlock)d;
            string text = e.NewValue as string ?? string.Empty;
            textBlock.Inlines.Clear();
            int pos = 0;
            // The match is non-greedy and tags do not nest. A tag with no # or with non-hex digits
            // stays as literal text, and so does one spanning a line break, because . does not
            // match newlines.
            foreach (Match m in Regex.Matches(text, @"\[font color=#([0-9a-fA-F]+)\](.*?)\[/font\]"))
            {
                // Example: #FF8000 gives 0xFF8000, so R=255, G=128, B=0. The alpha is always 255,
                // and more than eight hex digits throw OverflowException.
                int rgb = Convert.ToInt32(m.Groups[1].Value, 16);
                textBlock.Inlines.Add(new Run(text.Substring(pos, m.Index - pos)));
                textBlock.Inlines.Add(new Run(m.Groups[2].Value) { Foreground = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)) });
                pos = m.Index + m.Length;
            }
            // Adds the text after the last tag. With no tags, or with null, this is the only run.
            textBlock.Inlines.Add(new Run(text.Substring(pos)));
        }
    }
}
