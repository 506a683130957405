using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SoftwareCommon.Models.Settings.UserSettings;
using System.ComponentModel;

namespace Photomanipulation.Models.Settings
{
    /// <summary>
    /// Stored region settings: shape, size, rotation, exposure time and repetition count.
    /// </summary>
    public class RegionUserSettings : UserSettingsItem
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RegionUserSettings"/> class.
        /// </summary>
        /// <param name="name">Input value for name of User.</param>
        public RegionUserSettings(string name) : base(name) 
        {
            // These constructor defaults match the DefaultValue attributes below, so a new
            // instance and one read from JSON with those fields omitted hold the same values.
            Type = RegionType.Line;
            Width = 10;
            Height = 0;
            Rotation = 0;
            ExposureTime = 20;
            Repetitions = 10;
        }

        #endregion Constructors

        #region Variables

        private RegionType _type;
        private double _width;
        private double _height;
        private double _rotation;
        private int _exposureTime;
        private int _repetitions;

        #endregion Variables

        #region Properties

        /// <summary>
        /// Gets or sets the Region Type.
        /// </summary>
        /// <value>The Region Type.</value>
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        public RegionType Type
        {
            get { return GetProperty(ref _type); }
            set { SetProperty(ref _type, value); }
        }
        /// <summary>
        /// Gets or sets the Region Width.
        /// </summary>
        /// <value>The Region Width.</value>
        [DefaultValue(10)]
        public double Width
        {
            get { return GetProperty(ref _width); }
            set { SetProperty(ref _width, value); }
        }
        /// <summary>
        /// Gets or sets the Region Height.
        /// </summary>
        /// <value>The Region Height.</value>
        [DefaultValue(0)]
        public double Height
        {
            get { return GetProperty(ref _height); }
            set { SetProperty(ref _height, value); }
        }
        /// <summary>
        /// Gets or sets the Region Rotation.
        /// </summary>
        /// <value>The Region Rotation.</value>
        [DefaultValue(0)]
        public double Rotation
        {
            get { return GetProperty(ref _rotation); }
            set { SetProperty(ref _rotation, value); }
        }
        /// <summary>
        /// Gets or sets the Exposure Time.
        /// </summary>
        /// <value>The Exposure Time.</value>
        [DefaultValue(20)]
        public int ExposureTime
        {
            get { return GetProperty(ref _exposureTime); }
            set { SetProperty(ref _exposureTime, value); }
        }
        /// <summary>
        /// Gets or sets the Repetitions.
        /// </summary>
        /// <value>The Repetitions.</value>
        [DefaultValue(10)]
        public int Repetitions
        {
            get { return GetProperty(ref _repetitions); }
            set { SetProperty(ref _repetitions, value); }
        }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>System.Object.</returns>
        public override object Clone()
        {
            // The lock on ObjectLock keeps the copied fields consistent with one another while the
            // clone is built.
            lock (ObjectLock)
            {
                return new RegionUserSettings(Name)
                {
                    Type = Type,
                    Width = Width,
                    Height = Height,
                    Rotation = Rotation,
                    ExposureTime = ExposureTime,
                    Repetitions = Repetitions,
                    ModifiedVersion = ModifiedVersion,
                };
            }
        }

        #endregion Functions
    }
}
