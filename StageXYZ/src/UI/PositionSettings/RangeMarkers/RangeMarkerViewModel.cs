/*
 * Holds one stage marker as X, Y and Z coordinates plus a marker role, and raises change
 * notifications through the base view model so bound views refresh. Each coordinate setter skips
 * an equal value. Otherwise it stores the value and also announces the matching display string,
 * which is rebuilt from the coordinate on every read.
 */
using SoftwareCommon.UI.Core;


namespace StageXYZ.UI.PositionSettings.RangeMarkers
{
    public class RangeMarkerViewModel : BaseViewModel
    {
        private const string Unit = "µm";

        private double _x;
        private double _y;
        private double _z;
        private RangeMarkerType _type;


        /// <summary>
        /// Coordinates go through the property setters, so construction raises the same
        /// notifications as later edits.
        /// </summary>
        public RangeMarkerViewModel(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }


        public double X
        {
            get { return _x; }
            set
            {
                if (_x == value)
                    return;

                SetProperty("X", ref _x, value);
                OnPropertyChanged("XDisplay");
            }
        }

        public string XDisplay
        {
            // The value is shown with at most three decimals and then the micrometre unit, e.g.
            // 12.34567 gives "12.346µm" and 5 gives "5µm".
            get { return $"{X:0.###}{Unit}"; }
        }

        public double Y
        {
            get { return _y; }
            set
            {
                if (_y == value)
                    return;

                SetProperty("Y", ref _y, value);
                OnPropertyChanged("YDisplay");
            }
        }

        public string YDisplay
        {
            get { return $"{Y:0.###}{Unit}"; }
        }

        public double Z
        {
            get { return _z; }
            set
            {
                if (_z == value)
                    return;

                SetProperty("Z", ref _z, value);
                OnPropertyChanged("ZDisplay");
            }
        }

        public string ZDisplay
        {
            get { return $"{Z:0.###}{Unit}"; }
        }

        public RangeMarkerType Type
        {
            get { return _type; }
            set
            {
                SetProperty("Type", ref _type, value);
            }
        }
    }
}
