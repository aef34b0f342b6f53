// 厂商库 NortaRix.Lib.WPF 的替代实现：带提示文字的文本框 WatermarkTextBox（无主题，用装饰层在文本为空时画出提示）
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NortaRix.Lib.WPF.Toolkits
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(WatermarkTextBox),
                new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).m_Adorner?.InvalidateVisual()));

        private WatermarkAdorner m_Adorner;

        public string Watermark
        {
            get => (string)GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public WatermarkTextBox()
        {
            Loaded += (s, e) =>
            {
                if (m_Adorner != null) return;
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
                if (layer == null) return;
                m_Adorner = new WatermarkAdorner(this);
                layer.Add(m_Adorner);
            };
            IsVisibleChanged += (s, e) => m_Adorner?.InvalidateVisual();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            m_Adorner?.InvalidateVisual();
        }

        private sealed class WatermarkAdorner : Adorner
        {
            private readonly WatermarkTextBox m_Box;

            public WatermarkAdorner(WatermarkTextBox box) : base(box)
            {
                m_Box = box;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc)
            {
                if (!m_Box.IsVisible || m_Box.Text.Length > 0 || string.IsNullOrEmpty(m_Box.Watermark)) return;

                double left = m_Box.BorderThickness.Left + m_Box.Padding.Left + 2;
                double top = m_Box.BorderThickness.Top + m_Box.Padding.Top;
                double width = m_Box.ActualWidth - left - m_Box.BorderThickness.Right - m_Box.Padding.Right - 2;
                if (width <= 0) return;

                var text = new FormattedText(m_Box.Watermark, CultureInfo.CurrentUICulture, m_Box.FlowDirection,
                    new Typeface(m_Box.FontFamily, m_Box.FontStyle, m_Box.FontWeight, m_Box.FontStretch),
                    m_Box.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = width,
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis
                };
                if (m_Box.VerticalContentAlignment == VerticalAlignment.Center)
                {
                    top = (m_Box.ActualHeight - text.Height) / 2;
                }
                dc.DrawText(text, new Point(left, top));
            }
        }
    }
}
