/*
 * Edits one entry in the live pending illumination list and can then apply it to the hardware.
 */
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Threading;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    class IlluminationSetCommand : BaseCommand<IlluminationModuleDevice>
    {
        [JsonRequired]
        public string Name { get; set; }
        [DefaultValue(null)]
        public double? TranslationX { get; set; }
        [DefaultValue(null)]
        public double? RotationX { get; set; }
        [DefaultValue(null)]
        public double? TranslationY { get; set; }
        [DefaultValue(null)]
        public double? TranslationZ { get; set; }
        [DefaultValue(null)]
        public double? RotationZ { get; set; }
        [DefaultValue(false)]
        public bool SetDevice { get; set; }

        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            // An unknown name returns an IlluminationGetResponse that carries the error.
            var illuminationSettings = source.IlluminationSettings.GetItem(Name);
            if (illuminationSettings == null)
                return new IlluminationGetResponse("Illumination settings '" + Name + "' does not exist.");

            // The entry's own lock keeps the partial update together. Only values present in the
            // command change, and fields that are left out keep their stored value.
            lock (illuminationSettings.ObjectLock)
            {
                if (TranslationX != null)
                    illuminationSettings.TranslationX = TranslationX.Value;
                if (RotationX != null)
                    illuminationSettings.RotationX = RotationX.Value;
                if (TranslationY != null)
                    illuminationSettings.TranslationY = TranslationY.Value;
                if (TranslationZ != null)
                    illuminationSettings.TranslationZ = TranslationZ.Value;
                if (RotationZ != null)
                    illuminationSettings.RotationZ = RotationZ.Value;
            }

            // Runs Set synchronously and returns its result. While settings are frozen, Set reads
            // the frozen snapshot, so these edits are applied only after unfreezing. Without
            // SetDevice the hardware is not touched.
            if (SetDevice)
                return new BaseResponse(source.Set(Name));
            return new BaseResponse();
        }
    }
}
