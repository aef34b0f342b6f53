/*
 * Enables a control only when the bound int is positive. Null gives false, and a non-null value
 * that is not an int throws on the cast.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RenmeNo.Converters
{
    public class PageHistoryEnableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return false;

            return (int)value > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
