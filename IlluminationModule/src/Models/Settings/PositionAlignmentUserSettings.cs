using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace IlluminationModule.Models.Settings
{
    /// <summary>
    /// User alignment for a position, holding a Z translation and whether it applies.
    /// </summary>
    public class PositionAlignmentUserSettings : UserSettingsItem
    {
        private double _translationZ;
        private bool _enable;

        /// <summary>
        /// Defaults describe a disabled alignment with no offset.
        /// </summary>
        public PositionAlignmentUserSettings(string name)
            : base(name)
        {
            TranslationZ = 0;
            Enable = false;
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
        /// This position alignment can be enabled.
        /// </summary>
        [JsonRequired]
        public bool Enable
        {
            get { return GetProperty(ref _enable); }
            set { SetProperty(ref _enable, value); }
        }

        /// <summary>
        /// Clone the object in a thread safe way.
        /// </summary>
        /// <returns>Cloned object.</returns>
        public override object Clone()
        {
            // The lock keeps the copied values consistent with each other while another thread may
            // be writing them.
            lock (ObjectLock)
            {
                // ModifiedVersion is copied last, after the values, so the clone carries the
                // version of the state it holds.
                return new PositionAlignmentUserSettings(Name)
                {
                    TranslationZ = TranslationZ,
                    Enable = Enable,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }
    }
}
