/*
 * Edits one named position alignment entry in the live pending list without moving the hardware.
 */
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Threading;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    class PositionAlignmentSetCommand : BaseCommand<IlluminationModuleDevice>
    {
        [JsonRequired]
        public string Name { get; set; }
        [DefaultValue(null)]
        public double? TranslationZ { get; set; }
        [DefaultValue(null)]
        public bool? Enable { get; set; }

        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            var positionAlignmentSettings = source.PositionAlignmentSettings.GetItem(Name);
            if (positionAlignmentSettings == null)
                return new BaseResponse("Position alignment settings '" + Name + "' does not exist.");

            // Only the values present in the command change, under the entry's own lock.
            lock (positionAlignmentSettings.ObjectLock)
            {
                if (TranslationZ != null)
                    positionAlignmentSettings.TranslationZ = TranslationZ.Value;
                // When Enable is false, SetTask ignores this entry's TranslationZ; the change is
                // applied only on the next Set that names this position.
                if (Enable != null)
                    positionAlignmentSettings.Enable = Enable.Value;
            }

            return new BaseResponse();
        }
    }
}
