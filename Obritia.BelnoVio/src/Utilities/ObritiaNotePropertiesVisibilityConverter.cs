/*
 * Maps a bound value to Visibility: only a boxed true gives Visible, while false, null or any
 * non-bool value gives Collapsed; ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Obritia.BelnoVio.Utilities
{
    public class ObritiaNotePropertiesVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var isExpand = value as bool?;
            if (isExpand != null && isExpand.Value)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
