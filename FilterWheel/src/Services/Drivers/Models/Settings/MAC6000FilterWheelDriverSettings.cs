using Newtonsoft.Json;
using MicroscopeCommon.Models.Settings;

namespace FilterWheel.Services.Drivers.Models.Settings;

/// <summary>
/// Settings for the networked driver. Both fields are required in the JSON.
/// </summary>
internal class MAC6000FilterWheelDriverSettings : BaseDriverSettings<MAC6000FilterWheelDriver>
{
    [JsonRequired]
    public string IPAddress { get; set; }

    /// <summary>
    /// The controller's telnet port; 23 when not given.
    /// </summary>
    public int Port { get; set; } = 23;

    /// <summary>
    /// Selects which wheel on the controller this device drives.
    /// </summary>
    [JsonRequired]
    public int FilterWheel { get; set; }
}
