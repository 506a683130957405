/*
 * Asks the device to move to a named position, optionally on a plane of a named Z-stack and
 * shifted by an X, Y, Z offset. ZStackName, Plane and Offset are null when the request leaves them
 * out.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using StageXYZ.Models.Settings;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class MoveCommand : BaseCommand<StageXYZDevice>
    {
        [JsonRequired]
        public string Name { get; set; }
        [DefaultValue(null)]
        public string ZStackName { get; set; }
        [DefaultValue(null)]
        public int? Plane { get; set; }
        [DefaultValue(null)]
        public List<double> Offset { get; set; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            // The move applies Offset as X, Y and Z; another length would fail on the device thread.
            if (Offset != null && Offset.Count != 3)
            {
                return new BaseResponse("Offset must contain 3 values (X, Y, Z).");
            }

            // The message from source.Move is passed straight through, so a null from Move gives
            // the same null-message reply these commands use on success.
            return new BaseResponse(source.Move(Name, ZStackName, Plane, Offset));
        }
    }

    #endregion
}
