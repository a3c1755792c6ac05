/*
 * Combines the bound values of a WPF multi-binding with a logical AND and maps the result to
 * Visible or Collapsed. Unlike the bool converter, null and other non-bool values are simply
 * skipped. So [true, null] gives Visible, [true, false] gives Collapsed and an empty array gives
 * Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PribeTix.View
{
    /// <summary>
    /// Combines several boolean values with a logical AND.
    /// Returns Visible if all boolean values are true, otherwise Collapsed.
    /// </summary>
    public class MultiBooleanToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var result = true;
            foreach (var value in values)
            {
                if (value is bool b)
                {
                    result = result && b;
                }
            }

            if (result)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported, and any write-back throws.
            throw new NotSupportedException();
        }
    }
}
