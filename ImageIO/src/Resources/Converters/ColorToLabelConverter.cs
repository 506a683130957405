/*
 * A one-way WPF value converter that shows an ImageColor as its ToString text, with an empty label
 * when there is no color.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ImageIO.Models;

namespace ImageIO.Resources.Converters
{
    public class ColorToLabelConverter : IValueConverter
	{
		#region Methods

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var color = value as ImageColor?;
            // A null value, or any value that is not an ImageColor, gives an empty string.
            return color == null ? string.Empty : color.ToString();
		}

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

		#endregion
	}
}
