/*
 * Converts a bound value to text in which every case-insensitive occurrence of SearchKey is
 * wrapped in [font color=#…]…[/font] tags. The colour comes from the application's BaseThemeColor
 * brush. It is read once, in the static constructor, the first time the type is used.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RenmeNo.Converters
{
    public class SearchKeyHighlightConverter : IValueConverter
    {
        private static readonly MatchEvaluator m_MatchEvaluator;

        static SearchKeyHighlightConverter()
        {
            var brush = Application.Current.Resources["BaseThemeColor"] as SolidColorBrush;
            var color = brush.Color;
            // R, G and B are packed into one int and written as lowercase hex with no zero
            // padding. For example, R=0, G=0x80, B=0xFF gives 0x80FF, so the tag reads "80ff".
            string hexColor = "[font color=#" + System.Convert.ToString((color.R << 16) + (color.G << 8) + color.B, 16) + "]";

            m_MatchEvaluator = (arg) =>
            {
                return hexColor + arg.Value + @"[/font]";
            };
        }


        internal string SearchKey { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string source = value == null ? null : value.ToString();

            // Null, empty and whitespace-only values all become an empty string.
            if (string.IsNullOrWhiteSpace(source))
            {
                return string.Empty;
            }

            string searchKey = this.SearchKey;

            if (searchKey == null || searchKey.Length <= 0)
            {
                return source;
            }

            // Escaping makes the key match literally, so "a.b" matches only "a.b". The evaluator
            // keeps each match's original casing.
            return Regex.Replace(source, Regex.Escape(searchKey), m_MatchEvaluator, RegexOptions.IgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
