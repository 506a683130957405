/*
 * Reports the current illumination in settings terms by subtracting the objective's effective
 * offsets from the device's Current values, so the reported values match what an illumination
 * entry holds.
 */
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using System.Threading;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    class CurrentIlluminationGetCommand : BaseCommand<IlluminationModuleDevice>
    {
        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            return new CurrentIlluminationGetResponse(
                source.CurrentIllumination,
                source.CurrentTranslationX - source.ObjectiveSettings.EffectiveTranslationX,
                source.CurrentRotationX - source.ObjectiveSettings.EffectiveRotationX,
                source.CurrentTranslationY,
                source.CurrentTranslationZ - source.ObjectiveSettings.EffectiveTranslationZ,
                source.CurrentRotationZ - source.ObjectiveSettings.EffectiveRotationZ);
        }
    }

    /// <summary>
    /// Adds no members; it only gives the current-state reply its own type.
    /// </summary>
    class CurrentIlluminationGetResponse : IlluminationGetResponse
    {
        public CurrentIlluminationGetResponse(string name, double translationX, double rotationX, double translationY, double translationZ, double rotationZ) : 
            base(name, translationX, rotationX, translationY, translationZ, rotationZ)
        {
            
        }
    }
}
