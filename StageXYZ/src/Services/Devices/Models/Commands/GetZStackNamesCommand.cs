/*
 * Returns the names of all stored Z-stacks in a response with a null message; the response keeps
 * the collection it is given instead of building its own list. The command takes no arguments.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class GetZStackNamesCommand : BaseCommand<StageXYZDevice>
    {
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            return new GetZStackNamesResponse(source.ZStackSettings.Names);
        }
    }

    internal class GetZStackNamesResponse : BaseResponse
    {
        public GetZStackNamesResponse(ReadOnlyCollection<string> names)
            : base((string)null)
        {
            Names = names;
        }

        [JsonRequired]
        public ReadOnlyCollection<string> Names { get; }
    }

    #endregion
}
