using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace IlluminationModule.Models.Settings
{
    /// <summary>
    /// User values for the light sheet: branch, translations and rotations, all copied together by
    /// Clone.
    /// </summary>
    public class IlluminationUserSettings : UserSettingsItem
    {
        private int _branch;
        private double _translationX;
        private double _rotationX;
        private double _translationY;
        private double _translationZ;
        private double _rotationZ;

        /// <summary>
        /// Branch starts at 1 because the drivers reject branches below 1; TranslationX and
        /// RotationX are left at their field default of zero.
        /// </summary>
        public IlluminationUserSettings(string name)
            : base(name)
        {
            Branch = 1;
            TranslationY = 0;
            TranslationZ = 0;
            RotationZ = 0;
        }

        /// <summary>
        /// When the option "IsLinkedToStageXYZ" is set to true, the light sheet is changed when
        /// the illumination is set by the imaging settings panel. These branches define the
        /// different illumination branches which can be selected.
        /// </summary>
        [JsonRequired]
        public int Branch
        {
            get { return GetProperty(ref _branch); }
            set { SetProperty(ref _branch, value); }
        }

        /// <summary>
        /// The translation in millimeters in the X-direction of the stage controller.
        /// </summary>
        [JsonRequired]
        public double TranslationX
        {
            get { return GetProperty(ref _translationX); }
            set { SetProperty(ref _translationX, value); }
        }

        /// <summary>
        /// The rotation in degree around the X-axis of the stage controller.
        /// </summary>
        [JsonRequired]
        public double RotationX
        {
            get { return GetProperty(ref _rotationX); }
            set { SetProperty(ref _rotationX, value); }
        }

        /// <summary>
        /// The translation in millimeters in the Y-direction of the stage controller.
        /// </summary>
        [JsonRequired]
        public double TranslationY
        {
            get { return GetProperty(ref _translationY); }
            set { SetProperty(ref _translationY, value); }
        }

        /// <summary>
        /// The translation in millimeters in the Z-direction of the stage controller.
        /// </summary>
        [JsonRequired]
        public double TranslationZ
        {
            get { return GetProperty(ref _translationZ); }
            set { SetProperty(ref _translationZ, value); }
        }

        /// <summary>
        /// The rotation in degree around the Z-axis of the stage controller.
        /// </summary>
        [JsonRequired]
        public double RotationZ
        {
            get { return GetProperty(ref _rotationZ); }
            set { SetProperty(ref _rotationZ, value); }
        }

        /// <summary>
        /// Clone the object in a thread safe way.
        /// </summary>
        /// <returns>Cloned object.</returns>
        public override object Clone()
        {
            lock (ObjectLock)
            {
                // Every property must be listed here; a property added to the class but not here
                // is lost in the clone.
                return new IlluminationUserSettings(Name)
                {
                    Branch = Branch,
                    TranslationX = TranslationX,
                    RotationX = RotationX,
                    TranslationY = TranslationY,
                    TranslationZ = TranslationZ,
                    RotationZ = RotationZ,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }
    }
}
