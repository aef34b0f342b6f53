/*
 * Returns the parameter as a double clamped to the range 0 to 1, but only when UIHelper.Tier is
 * above zero. Otherwise, or when the parameter is missing or not a number, the binding gets
 * UnsetValue and keeps its own value. ConvertBack always gives 1.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using NortaRix.Lib.WPF.Helpers;
using static System.Math;

namespace RenmeNo.Converters
{
    public class FluentOptionConverter : IValueConverter
    {
        #region IValueConverter 接口

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(parameter == null)
                return DependencyProperty.UnsetValue;
            if(UIHelper.Tier > 0 && double.TryParse(parameter?.ToString(), out var result))
            {
                // Example: "1.4" becomes 1 and "-0.2" becomes 0.
                return Min(1, Max(0, result));
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => 1d;

        #endregion IValueConverter 接口
    }
}
