/*
 * Deserialized command that moves the device to a named filter and wraps Move's result in a
 * BaseResponse.
 */
using System.ComponentModel;
using System.Threading;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace FilterWheel.Services.Devices.Models.Commands;

internal class MoveCommand : BaseCommand<FilterWheelDevice>
{
    #region Properties
    [JsonRequired]
    public string FilterName { get; set; }

    /// <summary>
    /// When omitted, a move to the current slot is skipped.
    /// </summary>
    [DefaultValue( false )]
    public bool Force { get; set; }
    #endregion


    public override IResponse Apply( FilterWheelDevice source, CancellationToken ct )
    {
        return new BaseResponse( source.Move( FilterName, Force ) );
    }
}
