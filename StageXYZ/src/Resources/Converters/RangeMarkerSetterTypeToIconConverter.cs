/*
 * WPF value converter that turns a RangeMarkerSetterType into the BitmapImage stored in the
 * application resources under a matching key. Convert picks the key with a switch, then looks it
 * up through Application.Current; wrong input, an undefined value, or a missing or non-bitmap
 * resource throws instead of returning a fallback. ConvertBack throws, so bindings run one way.
 */
using StageXYZ.UI.PositionSettings.RangeMarkers;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace StageXYZ.Resources.Converters
{
    public class RangeMarkerSetterTypeToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The 'as' cast to a nullable enum gives null for null or another type such as a
            // string, which then throws ArgumentException.
            RangeMarkerSetterType? rangeMarkerType = value as RangeMarkerSetterType?;
            if (!rangeMarkerType.HasValue)
            {
                throw new ArgumentException("The value must be a RangeMarkerSetterType.", nameof(value));
            }

            string icon;
            switch (rangeMarkerType)
            {
                // Several setter types share an icon: StackTop and StackCenterSetTop both map to
                // IconStackTopSetTop, and StackCenterSetBottom and StackBottom to
                // IconStackBottomSetBottom.
                case RangeMarkerSetterType.StackInvalid: icon = "IconStackCenter"; break;
                case RangeMarkerSetterType.StackEdge: icon = "IconStackEdgeSetEdge"; break;
                case RangeMarkerSetterType.StackTop: icon = "IconStackTopSetTop"; break;
                case RangeMarkerSetterType.StackCenterSetTop: icon = "IconStackTopSetTop"; break;
                case RangeMarkerSetterType.StackCenterSetBottom: icon = "IconStackBottomSetBottom"; break;
                case RangeMarkerSetterType.StackBottom: icon = "IconStackBottomSetBottom"; break;

                case RangeMarkerSetterType.GridInvalid: icon = "IconGridCenter"; break;
                case RangeMarkerSetterType.GridEdge: icon = "IconGridEdge"; break;
                case RangeMarkerSetterType.GridLeft: icon = "IconGridLeftSet"; break;
                case RangeMarkerSetterType.GridTopLeft: icon = "IconGridTopLeftSet"; break;
                case RangeMarkerSetterType.GridTop: icon = "IconGridTopSet"; break;
                case RangeMarkerSetterType.GridTopRight: icon = "IconGridTopRightSet"; break;
                case RangeMarkerSetterType.GridRight: icon = "IconGridRightSet"; break;
                case RangeMarkerSetterType.GridBottomRight: icon = "IconGridBottomRightSet"; break;
                case RangeMarkerSetterType.GridBottom: icon = "IconGridBottomSet"; break;
                case RangeMarkerSetterType.GridBottomLeft: icon = "IconGridBottomLeftSet"; break;

                // Every declared member has a case, so only a cast value outside the enum, such as
                // (RangeMarkerSetterType)99, lands here.
                default: throw new Exception(string.Format("Unexpected {0}: {1}", nameof(RangeMarkerSetterType), rangeMarkerType));
            }

            // TryFindResource returns null for a missing key, and the type pattern also rejects a
            // resource under that key that is not a BitmapImage.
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
