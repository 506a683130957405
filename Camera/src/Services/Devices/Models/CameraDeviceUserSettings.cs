/*
 * Names the camera entry and storage entry that CameraDevice applies on connect; both must be
 * present in JSON. Clone copies the two names and ModifiedVersion under the lock. A fresh frozen
 * copy therefore compares equal in HasPendingChanges until the pending object is edited.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace Camera.Services.Devices.Models
{
    public class CameraDeviceUserSettings : BaseUserSettings
    {
        #region Fields

        private string _cameraSettings;
        private string _storageSettings;

        #endregion

        #region Properties

        [JsonRequired]
        public string CameraSettings
        {
            get => GetProperty(ref _cameraSettings);
            set => SetProperty(ref _cameraSettings, value);
        }

        [JsonRequired]
        public string StorageSettings
        {
            get => GetProperty(ref _storageSettings);
            set => SetProperty(ref _storageSettings, value);
        }

        #endregion

        #region Overrides of BaseUserSettings

        public override object Clone()
        {
            lock (ObjectLock)
            {
                return new CameraDeviceUserSettings
                {
                    CameraSettings = CameraSettings,
                    StorageSettings = StorageSettings,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }

        #endregion
    }
}
