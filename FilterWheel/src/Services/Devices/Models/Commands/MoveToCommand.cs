using System.ComponentModel;
using System.Threading;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace FilterWheel.Services.Devices.Models.Commands;

/// <summary>
/// Moves to a raw position, bypassing named filter settings. CurrentFilter becomes the filter set at that
/// position, if any.
/// </summary>
internal class MoveToCommand : BaseCommand<FilterWheelDevice>
{
    #region Properties
    [JsonRequired]
    public int Position { get; set; }

    [DefaultValue( false )]
    public bool Force { get; set; }
    #endregion


    public override IResponse Apply( FilterWheelDevice source, CancellationToken ct )
    {
        // Runs synchronously. The position range is checked by the driver, not here.
        return new BaseResponse( source.MoveTo( Position, Force ) );
    }
}
