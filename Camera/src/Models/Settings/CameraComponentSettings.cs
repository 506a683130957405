/*
 * Component-level camera settings loaded from JSON through Newtonsoft: buffer length, channel
 * count, magnification factors, views, cameras, Jetraw options and the names of the linked stage
 * and image viewer.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using MicroscopeCommon.Models.Settings;

namespace Camera.Models.Settings
{
    public class CameraComponentSettings : BaseComponentSettings<CameraComponent>
    {
        #region Properties
         
        /// <summary>
        /// JsonRequired makes deserialization fail when this property is absent or null in the
        /// JSON.
        /// </summary>
        [JsonRequired]
        public int BufferLength { get; set; }

        [JsonRequired]
        public int Channels { get; set; }

        [JsonRequired]
        public List<Double> MagFactors { get; set; }

        /// <summary>
        /// When the JSON omits Views or Cameras, the initializer value of 1 stays in place.
        /// </summary>
        public int Views { get; set; } = 1;

        public int Cameras { get; set; } = 1;

        public bool JetrawEnable { get; set; }

        public string JetrawLiceseKey { get; set; }

        public string JetrawDevice { get; set; }

        [JsonRequired]
        public string StageXYZName { get; set; }

        public string ImageViewerName { get; set; }

        #endregion
    }
}
