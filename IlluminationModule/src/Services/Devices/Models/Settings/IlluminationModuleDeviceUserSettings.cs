/*
 * Device user settings holding the name of the illumination entry that ConnectTask applies.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace IlluminationModule.Services.Devices.Models.Settings
{
    public class IlluminationModuleDeviceUserSettings : BaseUserSettings
    {
        #region Fields

        private string _illuminationSettings;

        #endregion
        #region Properties

        [JsonRequired]
        public string IlluminationSettings { get { return GetProperty(ref _illuminationSettings); } set { SetProperty(ref _illuminationSettings, value); } }

        #endregion
        #region Methods

        /// <summary>
        /// Copies ModifiedVersion so that a frozen snapshot compares equal to its pending source in
        /// HasPendingChanges until the source changes. The lock keeps the two copied fields
        /// consistent.
        /// </summary>
        public override object Clone()
        {
            lock (ObjectLock)
            {
                return new IlluminationModuleDeviceUserSettings()
                {
                    IlluminationSettings = IlluminationSettings,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }

        #endregion
    }
}
