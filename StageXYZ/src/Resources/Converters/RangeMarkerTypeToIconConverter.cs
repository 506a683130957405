/*
 * WPF value converter that maps a RangeMarkerType to a BitmapImage from the application resources.
 * The switch chooses a resource key, Application.Current looks it up, and wrong input, an
 * undefined value or a missing or non-bitmap resource throws. ConvertBack throws, so only one-way
 * bindings work.
 */
using StageXYZ.UI.PositionSettings.RangeMarkers;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace StageXYZ.Resources.Converters
{
    public class RangeMarkerTypeToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a value of another type leaves the nullable empty and throws
            // ArgumentException.
            RangeMarkerType? rangeMarkerType = value as RangeMarkerType?;
            if (!rangeMarkerType.HasValue)
            {
                throw new ArgumentException("The value must be a RangeMarkerType.", nameof(value));
            }

            string icon;
            switch (rangeMarkerType)
            {
                // These are the plain icon keys; the setter converter uses 'Set' variants for the
                // same positions, apart from GridEdge, which both map to IconGridEdge.
                case RangeMarkerType.StackEdge: icon = "IconStackEdge"; break;
                case RangeMarkerType.StackTop: icon = "IconStackTop"; break;
                case RangeMarkerType.StackBottom: icon = "IconStackBottom"; break;

                case RangeMarkerType.GridEdge: icon = "IconGridEdge"; break;
                case RangeMarkerType.GridLeft: icon = "IconGridLeft"; break;
                case RangeMarkerType.GridTopLeft: icon = "IconGridTopLeft"; break;
                case RangeMarkerType.GridTop: icon = "IconGridTop"; break;
                case RangeMarkerType.GridTopRight: icon = "IconGridTopRight"; break;
                case RangeMarkerType.GridRight: icon = "IconGridRight"; break;
                case RangeMarkerType.GridBottomRight: icon = "IconGridBottomRight"; break;
                case RangeMarkerType.GridBottom: icon = "IconGridBottom"; break;
                case RangeMarkerType.GridBottomLeft: icon = "IconGridBottomLeft"; break;

                // Reached only by a value cast from outside the enum, since every member has a
                // case.
                default: throw new Exception(string.Format("Unexpected {0}: {1}", nameof(RangeMarkerType), rangeMarkerType));
            }

            // A missing key gives null, and a non-bitmap resource fails the pattern; both throw.
            if (!(Application.Current.TryFindResource(icon) is BitmapImage resource))
            {
                throw new Exception("The icon " + icon + " is not found in the resources.");
            }

            return resource;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
