/*
 * Parameters of the simulated driver: slot count, per-call delay in milliseconds, and the two
 * slots at which Move simulates a command or device error.
 */
using Newtonsoft.Json;
using MicroscopeCommon.Models.Settings;

namespace FilterWheel.Services.Drivers.Models.Settings;

internal class SoftwareFilterWheelDriverSettings : BaseDriverSettings<SoftwareFilterWheelDriver>
{
    [JsonRequired]
    public int FilterCount { get; set; }

    [JsonRequired]
    public int Delay { get; set; }

    [JsonRequired]
    public int CommandErrorPosition { get; set; }

    [JsonRequired]
    public int DeviceErrorPosition { get; set; }
}
