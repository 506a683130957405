/*
 * Looks up a named Z-stack in the device's settings and returns its name, step and plane count, or
 * an error message when no Z-stack has that name.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using StageXYZ.Models.Settings;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class GetZStackCommand : BaseCommand<StageXYZDevice>
    {
        [JsonRequired]
        public string Name { get; set; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            var settings = source.ZStackSettings.GetItem(Name);
            if (settings == null)
            {
                return new BaseResponse(string.Format("Z-Stack settings '{0}' does not exist.", Name));
            }

            return new GetZStackResponse(settings);
        }
    }

    internal class GetZStackResponse : BaseResponse
    {
        public GetZStackResponse(ZStackUserSettings settings)
            : base((string)null)
        {
            // Copying the three values while holding ObjectLock keeps them from one state relative
            // to writers such as SetZStackCommand that take the same lock.
            lock (settings.ObjectLock)
            {
                Name = settings.Name;
                Step = settings.Step;
                Planes = settings.Planes;
            }
        }

        [JsonRequired]
        public string Name { get; }
        [JsonRequired]
        public double Step { get; }
        [JsonRequired]
        public int Planes { get; }
    }

    #endregion
}
