/*
 * Device-wide user settings holding only the minimum tile overlap in millimetres, read and written
 * through the base class's property helpers.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace StageXYZ.Services.Devices.Models
{
    public class StageXYZDeviceUserSettings : BaseUserSettings
    {
        /// <summary>
        /// [mm]
        /// </summary>
        private double _minTileOverlap;
        /// <summary>
        /// [mm]
        /// </summary>
        [JsonRequired]
        public double MinTileOverlap
        {
            get { return GetProperty(ref _minTileOverlap); }
            set { SetProperty(ref _minTileOverlap, value); }
        }

        public override object Clone()
        {
            // Copies under ObjectLock and assigns ModifiedVersion after MinTileOverlap, so the
            // copy ends with the source's version value.
            lock (ObjectLock)
            {
                return new StageXYZDeviceUserSettings
                {
                    MinTileOverlap = this.MinTileOverlap,

                    ModifiedVersion = this.ModifiedVersion
                };
            }
        }
    }
}
