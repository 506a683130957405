/*
 * Named, per-user camera settings holding the area-of-interest size and the magnification factor.
 * Each property routes reads and writes through the base class's GetProperty and SetProperty on
 * its own backing field, and Clone produces an independent copy.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace Camera.Models.Settings
{
    public class CameraUserSettings : UserSettingsItem
    {
        #region Fields

        private int _aoiWidth;
        private int _aoiHeight;
        private double _magFactor;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraUserSettings"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        public CameraUserSettings(string name) : base(name)
        {
            // New settings start with a 1000 by 1000 area of interest and a magnification of 1; a
            // deserializer or Clone overwrites them afterwards.
            AOIWidth = 1000;
            AOIHeight = 1000;
            MagFactor = 1;
        }

        #endregion

        #region Public Properties

        [JsonRequired]
        public int AOIWidth
        {
            get
            {
                return GetProperty(ref _aoiWidth);
            }
            set
            {
                SetProperty(ref _aoiWidth, value);
            }
        }

        [JsonRequired]
        public int AOIHeight
        {
            get
            {
                return GetProperty(ref _aoiHeight);
            }
            set
            {
                SetProperty(ref _aoiHeight, value);
            }
        }

        [JsonRequired]
        public double MagFactor
        {
            get
            {
                return GetProperty(ref _magFactor);
            }
            set
            {
                SetProperty(ref _magFactor, value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public override object Clone()
        {
            // The properties are read while holding the base class's ObjectLock, so all values in
            // the copy are taken inside a single locked section.
            lock (ObjectLock)
            {
                // The object initializer runs after the name constructor, so the 1000, 1000 and 1
                // defaults are replaced by this instance's values; ModifiedVersion is copied too,
                // so the clone carries the same version as its source.
                return new CameraUserSettings(Name)
                {
                    AOIWidth = AOIWidth,
                    AOIHeight = AOIHeight,
                    MagFactor = MagFactor,
                    ModifiedVersion = ModifiedVersion,
                };
            }
        }

        #endregion
    }
}
