/*
 * A one-way WPF value converter that turns an ImageColor into hex text through ColorToHexValue,
 * falling back to "Transparent" when there is no color.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ImageIO.Models;

namespace ImageIO.Resources.Converters
{
    public class ColorToStringConverter : IValueConverter
	{
		#region Methods

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var color = value as ImageColor?;
            // A null value, or any value that is not an ImageColor, has no value here and gives
            // "Transparent".
            return !color.HasValue ? "Transparent" : color.Value.ColorToHexValue();
		}

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

		#endregion
	}
}
