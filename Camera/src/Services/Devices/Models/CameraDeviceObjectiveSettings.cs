/*
 * Per-objective camera data. The AOI offsets are change-tracked properties, while the objective
 * name, magnification and numerical aperture are plain properties that must be present in JSON.
 * CameraDevice divides by Magnification to get the voxel size and passes the offsets to the
 * driver.
 */
using System.ComponentModel;
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;
using SoftwareCommon.Models.Core;

namespace Camera.Services.Devices.Models
{
    public class CameraDeviceObjectiveSettings : ModifiableObject, IObjectiveSettings
    {
        #region Fields

        private int _offsetX;
        private int _offsetY;

        #endregion

        #region IObjectiveSettings Members

        /// <summary>
        /// Written by CameraDevice.DeviceOffsetSet once the driver accepts the offset; missing
        /// values load as 0.
        /// </summary>
        [DefaultValue(0)]
        public int OffsetX
        {
            get => GetProperty(ref _offsetX);
            set => SetProperty(ref _offsetX, value);
        }

        [DefaultValue(0)]
        public int OffsetY
        {
            get => GetProperty(ref _offsetY);
            set => SetProperty(ref _offsetY, value);
        }

        [JsonRequired]
        public string Objective { get; set; }

        [JsonRequired]
        public double Magnification { get; set; }

        [JsonRequired]
        public double NumericalAperture { get; set; }

        #endregion
    }
}
