using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace Photomanipulation.Models.Settings
{
    /// <summary>
    /// A saved stage position, made of X/Y/Z offsets and the name of its region.
    /// </summary>
    public class PhotomanPositionUserSettings : UserSettingsItem
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PhotomanPositionUserSettings"/> class.
        /// </summary>
        /// <param name="name">Input value for name of User.</param>
        public PhotomanPositionUserSettings(string name) : base(name) 
        {
            OffsetX = 0;
            OffsetY = 0;
            OffsetZ = 0;
            // Region starts as an empty string, not null, so a new position always has a value to
            // serialize.
            Region = "";
        }

        #endregion Constructors

        #region Variables

        private double _offsetX;
        private double _offsetY;
        private double _offsetZ;
        private string _region;

        #endregion Variables

        #region Properties

        /// <summary>
        /// Gets or sets the offset x.
        /// </summary>
        /// <value>The offset x.</value>
        [JsonRequired]
        public double OffsetX
        {
            get { return GetProperty(ref _offsetX); }
            set { SetProperty(ref _offsetX, value); }
        }
        /// <summary>
        /// Gets or sets the offset y.
        /// </summary>
        /// <value>The offset y.</value>
        [JsonRequired]
        public double OffsetY
        {
            get { return GetProperty(ref _offsetY); }
            set { SetProperty(ref _offsetY, value); }
        }
        /// <summary>
        /// Gets or sets the offset z.
        /// </summary>
        /// <value>The offset z.</value>
        [JsonRequired]
        public double OffsetZ
        {
            get { return GetProperty(ref _offsetZ); }
            set { SetProperty(ref _offsetZ, value); }
        }
        /// <summary>
        /// Gets or sets the region.
        /// </summary>
        /// <value>The region.</value>
        [JsonRequired]
        public string Region
        {
            get { return GetProperty(ref _region); }
            set { SetProperty(ref _region, value); }
        }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>System.Object.</returns>
        public override object Clone()
        {
            // The lock on ObjectLock keeps other threads from changing fields while they are
            // copied, so the clone is one consistent snapshot.
            lock (ObjectLock)
            {
                return new PhotomanPositionUserSettings(Name)
                {
                    OffsetX = OffsetX,
                    OffsetY = OffsetY,
                    OffsetZ = OffsetZ,
                    Region = Region,
                    ModifiedVersion = ModifiedVersion,
                };
            }
        }

        #endregion Functions
    }
}
