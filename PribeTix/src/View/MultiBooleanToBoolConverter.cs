/*
 * Combines the bound values of a WPF multi-binding into one bool with a logical AND. A null value
 * ends the loop at once with false. Non-bool values are ignored, and an empty array gives true.
 * For example, [true, "x", false] gives false and [true, null] gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PribeTix.View
{
    /// <summary>
    /// Combines several boolean values with a logical AND.
    /// Returns false as soon as one of the values is null.
    /// </summary>
    public class MultiBooleanToBoolConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var result = true;
            foreach (var value in values)
            {
                if (value == null)
                {
                    result = false;
                    break;
                }

                if (value is bool b)
                {
                    result = result && b;
                }
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported, and any write-back throws.
            throw new NotSupportedException();
        }
    }
}
