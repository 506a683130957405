/*
 * Per-objective offsets that SetTask adds to the illumination values. Each effective value is the
 * required base value plus an optional residual that defaults to 0 when omitted; for example,
 * TranslationX 5 with residual 0.5 gives 5.5. The effective values are computed on each read and
 * are not written to JSON.
 */
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;
using System.ComponentModel;

namespace IlluminationModule.Services.Devices.Models.Settings
{
    public class IlluminationModuleDeviceObjectiveSettings : IObjectiveSettings
    {
        #region Properties

        [JsonRequired]
        public double TranslationX { get; set; }
        [JsonRequired]
        public double RotationX { get; set; }
        [JsonRequired]
        public double TranslationZ { get; set; }
        [JsonRequired]
        public double RotationZ { get; set; }

        [DefaultValue(0)]
        public double ResidualTranslationX { get; set; }
        [DefaultValue(0)]
        public double ResidualRotationX { get; set; }
        [DefaultValue(0)]
        public double ResidualTranslationZ { get; set; }
        [DefaultValue(0)]
        public double ResidualRotationZ { get; set; }

        [JsonIgnore]
        public double EffectiveTranslationX { get { return TranslationX + ResidualTranslationX; } }
        [JsonIgnore]
        public double EffectiveRotationX { get { return RotationX + ResidualRotationX; } }
        [JsonIgnore]
        public double EffectiveTranslationZ { get { return TranslationZ + ResidualTranslationZ; } }
        [JsonIgnore]
        public double EffectiveRotationZ { get { return RotationZ + ResidualRotationZ; } }

        #endregion
    }
}
