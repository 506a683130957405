/*
 * Holds one named, user-editable stage position: X, Y and Z in millimetres, a skip flag, and
 * optional XY and Z ranges with their markers. Each property goes through the base class's
 * GetProperty and SetProperty, and the two-value collection setters reject wrong lengths before
 * storing. Clone copies everything under ObjectLock, which the position commands also take. The
 * static ValidateName adds file-name and underscore rules to the base name check.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace StageXYZ.Models.Settings
{
    public class PositionUserSettings : UserSettingsItem
    {
        /// <summary>
        /// Starts at the origin (0, 0, 0) with SkipPosition off; every range and marker property
        /// stays null until assigned.
        /// </summary>
        public PositionUserSettings(string name)
            : base(name)
        {
            PositionX = 0;
            PositionY = 0;
            PositionZ = 0;
            SkipPosition = false;
        }

        /// <summary>
        /// [mm]
        /// </summary>
        private double _positionX;
        /// <summary>
        /// [mm]
        /// </summary>
        [JsonRequired]
        public double PositionX
        {
            get { return GetProperty(ref _positionX); }
            set { SetProperty(ref _positionX, value); }
        }

        /// <summary>
        /// [mm]
        /// </summary>
        private double _positionY;
        /// <summary>
        /// [mm]
        /// </summary>
        [JsonRequired]
        public double PositionY
        {
            get { return GetProperty(ref _positionY); }
            set { SetProperty(ref _positionY, value); }
        }

        /// <summary>
        /// [mm]
        /// </summary>
        private double _positionZ;
        /// <summary>
        /// [mm]
        /// </summary>
        [JsonRequired]
        public double PositionZ
        {
            get { return GetProperty(ref _positionZ); }
            set { SetProperty(ref _positionZ, value); }
        }

        /// <summary>
        /// [mm]
        /// </summary>
        private ReadOnlyCollection<double> _rangeXY;
        /// <summary>
        /// [mm]
        /// </summary>
        [DefaultValue(null)]
        public ReadOnlyCollection<double> RangeXY
        {
            get { return GetProperty(ref _rangeXY); }
            set
            {
                // Null is accepted; any other list must hold exactly two values, so a three-item
                // list throws ArgumentException and the stored range stays as it was.
                if (value != null && value.Count != 2)
                {
                    throw new ArgumentException("The range XY must contain exactly 2 values.");
                }

                SetProperty(ref _rangeXY, value);
            }
        }

        /// <summary>
        /// Optional and null by default; unlike RangeXY its setter sets no limit on the number of
        /// entries, and each RangeXYMarker checked its own coordinates when it was built.
        /// </summary>
        [DefaultValue(null)]
        public ReadOnlyCollection<RangeXYMarker> RangeXYMarkers
        {
            get { return GetProperty(ref _rangeXYMarkers); }
            set { SetProperty(ref _rangeXYMarkers, value); }
        }
        private ReadOnlyCollection<RangeXYMarker> _rangeXYMarkers;

        /// <summary>
        /// [mm]
        /// </summary>
        [DefaultValue(null)]
        public double? RangeZ
        {
            // A single nullable value rather than a list, so no length check applies; null is its
            // default.
            get { return GetProperty(ref _rangeZ); }
            set { SetProperty(ref _rangeZ, value); }
        }
        private double? _rangeZ;

        /// <summary>
        /// [mm]
        /// </summary>
        private ReadOnlyCollection<double> _minRangeZMarker;
        /// <summary>
        /// [mm]
        /// </summary>
        [DefaultValue(null)]
        public ReadOnlyCollection<double> MinRangeZMarker
        {
            get { return GetProperty(ref _minRangeZMarker); }
            set
            {
                // Same rule as RangeXY: null is allowed, otherwise exactly two values, else
                // ArgumentException before anything is stored.
                if (value != null && value.Count != 2)
                {
                    throw new ArgumentException("The range Z marker must contain exactly 2 values.");
                }

                SetProperty(ref _minRangeZMarker, value);
            }
        }

        /// <summary>
        /// [mm]
        /// </summary>
        private ReadOnlyCollection<double> _maxRangeZMarker;
        /// <summary>
        /// [mm]
        /// </summary>
        [DefaultValue(null)]
        public ReadOnlyCollection<double> MaxRangeZMarker
        {
            get { return GetProperty(ref _maxRangeZMarker); }
            set
            {
                // Checked exactly like MinRangeZMarker with the same message, so the message alone
                // does not tell which setter threw.
                if (value != null && value.Count != 2)
                {
                    throw new ArgumentException("The range Z marker must contain exactly 2 values.");
                }

                SetProperty(ref _maxRangeZMarker, value);
            }
        }

        private bool _skipPosition;
        [JsonRequired]
        public bool SkipPosition
        {
            get { return GetProperty(ref _skipPosition); }
            set { SetProperty(ref _skipPosition, value); }
        }

        public override object Clone()
        {
            // Holding ObjectLock for the whole copy keeps writers that take the same lock, such as
            // PositionSetCommand, from changing a property partway through.
            lock (ObjectLock)
            {
                // The initializer overwrites the constructor's zero defaults, and the collection
                // setters re-run their length checks on the copied values; ModifiedVersion is
                // assigned last, so the copy ends with the source's value.
                return new PositionUserSettings(Name)
                {
                    PositionX = this.PositionX,
                    PositionY = this.PositionY,
                    PositionZ = this.PositionZ,

                    RangeXY = this.RangeXY,
                    RangeXYMarkers = this.RangeXYMarkers,

                    RangeZ = this.RangeZ,
                    MinRangeZMarker = this.MinRangeZMarker,
                    MaxRangeZMarker = this.MaxRangeZMarker,

                    SkipPosition = this.SkipPosition,

                    ModifiedVersion = this.ModifiedVersion
                };
            }
        }

        /// <summary>
        /// Returns null when newName is acceptable, else the first failing rule's message: base
        /// check, then file-name characters, then '_'. For example 'Slide_A', passing the first
        /// two, returns the underscore message. Because this hides the base method, only callers
        /// naming PositionUserSettings get the extra rules.
        /// </summary>
        public static new string ValidateName(ReadOnlyCollection<string> nameList, string oldName, string newName)
        {
            string baseResult = UserSettingsItem.ValidateName(nameList, oldName, newName);
            if (baseResult != null)
            {
                return baseResult;
            }

            if (!SoftwareCommon.Utilities.Validation.IsValidFileName(newName))
            {
                return "Name cannot contain characters not allowed in file names.";
            }

            if (newName.Contains("_"))
            {
                return "Name cannot contain '_' character.";
            }

            return null;
        }
    }
}
