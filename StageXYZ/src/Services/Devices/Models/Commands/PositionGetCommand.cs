/*
 * Looks up a named stored position and returns its name, X, Y and Z coordinates and skip flag, or
 * an error message when no position has that name.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using StageXYZ.Models.Settings;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class PositionGetCommand : BaseCommand<StageXYZDevice>
    {
        [JsonRequired]
        public string Name { get; set; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            var settings = source.PositionSettings.GetItem(Name);
            if (settings == null)
            {
                return new BaseResponse(string.Format("Position settings '{0}' does not exist.", Name));
            }

            return new PositionGetResponse(settings);
        }
    }

    /// <summary>
    /// Only these five values are sent; the settings' ranges and markers are not part of the reply.
    /// </summary>
    internal class PositionGetResponse : BaseResponse
    {
        public PositionGetResponse(PositionUserSettings settings)
            : base((string)null)
        {
            // Reading under ObjectLock keeps the coordinates from coming partly from before and
            // partly from after a PositionSetCommand write, which takes the same lock.
            lock (settings.ObjectLock)
            {
                Name = settings.Name;
                PositionX = settings.PositionX;
                PositionY = settings.PositionY;
                PositionZ = settings.PositionZ;
                SkipPosition = settings.SkipPosition;
            }
        }

        [JsonRequired]
        public string Name { get; set; }
        [JsonRequired]
        public double PositionX { get; set; }
        [JsonRequired]
        public double PositionY { get; set; }
        [JsonRequired]
        public double PositionZ { get; set; }
        [JsonRequired]
        public bool SkipPosition { get; set; }
    }

    #endregion
}
