/*
 * Turns an int binding value into a display count capped at "99+". Anything that is not a boxed
 * int yields UnsetValue, so the binding falls back to its default, and ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenmeNo.Converters
{
    public class DonwloadCountConverter : IValueConverter
    {
        #region IValueConverter 接口

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int count;
            if(value != null && value is int)
            {
                count = (int) value;
            }
            else
            {
                return DependencyProperty.UnsetValue;
            }
            // Example: 100 gives "99+" and 99 gives "99". Negative values pass through unchanged
            // as their digits.
            if(count > 99)
            {
                return "99+";
            }
            return count.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion IValueConverter 接口
    }
}
