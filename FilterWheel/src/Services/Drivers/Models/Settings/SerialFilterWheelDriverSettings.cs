/*
 * Configuration for the serial driver: accepted USB VIDs, PIDs and serial numbers, an optional COM
 * name, port speed and read timeout, and the strings that form move and position commands and the
 * expected move reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using MicroscopeCommon.Models.Settings;

namespace FilterWheel.Services.Drivers.Models.Settings;

internal class SerialFilterWheelDriverSettings : BaseDriverSettings<SerialFilterWheelDriver>
{
    [JsonRequired]
    public List<string> VIDs { get; set; }

    [JsonRequired]
    public List<string> PIDs { get; set; }

    [JsonRequired]
    public List<string> SNs { get; set; }

    public string COM { get; set; }

    [JsonRequired]
    public int BaudRate { get; set; }

    [JsonRequired]
    public int ReadTimeout { get; set; }

    [JsonRequired]
    public string MoveCommandPrefix { get; set; }

    [JsonRequired]
    public string MoveCommandSuffix { get; set; }

    [JsonRequired]
    public string MoveCommandResponse { get; set; }

    [JsonRequired]
    public string GetPositionCommand { get; set; }

    [JsonRequired]
    public bool Echo { get; set; }
}
