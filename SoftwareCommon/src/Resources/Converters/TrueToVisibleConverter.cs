using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SoftwareCommon.Resources.Converters
{
    /// <summary>
    /// Maps true to Visibility.Visible and false to Visibility.Collapsed; back, Visible gives true
    /// and any other visibility false, so it serves two-way bindings.
    /// </summary>
    public class TrueToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool isTrue && isTrue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility == Visibility.Visible;
        }
    }
}
