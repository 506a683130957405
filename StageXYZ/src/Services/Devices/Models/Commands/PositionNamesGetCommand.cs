/*
 * Returns the names of all stored positions; the response has a null message and carries the
 * collection exactly as PositionSettings.Names supplies it.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class PositionNamesGetCommand : BaseCommand<StageXYZDevice>
    {
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            // Needs no arguments; nothing beyond the name list is read.
            return new PositionNamesGetResponse(source.PositionSettings.Names);
        }
    }

    #endregion

    #region Models.Commands.Task.Response

    internal class PositionNamesGetResponse : BaseResponse
    {
        public PositionNamesGetResponse(ReadOnlyCollection<string> names)
            : base((string)null)
        {
            Names = names;
        }

        [JsonRequired]
        public ReadOnlyCollection<string> Names { get; }
    }

    #endregion
}
