/*
 * Component-level stage settings: fixed imaging and load positions, each with a move-order string,
 * per-axis limit lists and the Z-stack direction. Every property is JsonRequired, so
 * Newtonsoft.Json rejects settings that omit any of them or set one to null.
 */
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace StageXYZ.Models.Settings
{
    public class StageXYZComponentSettings : BaseComponentSettings<StageXYZComponent>
    {
        [JsonRequired]
        public double ImagingPositionX { get; set; }
        [JsonRequired]
        public double ImagingPositionY { get; set; }
        [JsonRequired]
        public double ImagingPositionZ { get; set; }
        [JsonRequired]
        public string ImagingPositionMoveOrder { get; set; }

        [JsonRequired]
        public double LoadPositionX { get; set; }
        [JsonRequired]
        public double LoadPositionY { get; set; }
        [JsonRequired]
        public double LoadPositionZ { get; set; }
        [JsonRequired]
        public string LoadPositionMoveOrder { get; set; }

        /// <summary>
        /// No element count is enforced on these lists, unlike the two-value ranges in
        /// PositionUserSettings.
        /// </summary>
        [JsonRequired]
        public List<double> PositionXLimit { get; set; }
        [JsonRequired]
        public List<double> PositionYLimit { get; set; }
        [JsonRequired]
        public List<double> PositionZLimit { get; set; }

        /// <summary>
        /// The direction the Z-stack planes run in: 1 or -1, the factor of every plane and Z-offset computation.
        /// </summary>
        [JsonRequired]
        public int StackDirection { get; set; }
    }
}
