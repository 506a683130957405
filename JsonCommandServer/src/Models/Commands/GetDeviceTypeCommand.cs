/*
 * Looks up one registered executor by name and reports its type name. A separate response type
 * carries either that name or an error.
 */
using System;
using System.Threading;
using JsonCommandServer.Services;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;

namespace JsonCommandServer.Models.Commands
{
    class GetDeviceTypeCommand : BaseCommand<SystemCommandExecutor>
    {
        private const string DeviceSuffix = "Device";

        [JsonRequired]
        public string QueryDeviceName { get; set; }

        public override IResponse Apply(SystemCommandExecutor source, CancellationToken ct)
        {
            ICommandExecutor device;
            // The lookup covers every registered executor, not only devices, so 'System' or
            // 'TimeLapseController' also return their class names. Names must match exactly as
            // registered, case included.
            if (!source.CommandExecutors.TryGetValue(QueryDeviceName, out device))
            {
                // An unknown name gives a null DeviceType plus an error text rather than a thrown
                // exception.
                return new GetDeviceTypeResponse(null, $"Device with name '{QueryDeviceName}' does not exist in the system.");
            }
            if (device.GetType().Name == "PhotomanipulationComponent")
            {
                return new GetDeviceTypeResponse("PhotomanipulationDevice");
            }

            return new GetDeviceTypeResponse(GetDeviceTypeName(device.GetType()));
        }

        /// <summary>
        ///     Gets the name of the device type.
        /// </summary>
        /// <param name="deviceType">The device type.</param>
        /// <returns>The device type name.</returns>
        private static string GetDeviceTypeName(Type deviceType)
        {
            return deviceType.Name;
        }
    }


    sealed class GetDeviceTypeResponse : BaseResponse
    {
        public GetDeviceTypeResponse(string deviceType, string error = null) : base(error)
        {
            DeviceType = deviceType;
        }

        /// <summary>
        /// AllowNull keeps the property in the JSON even when it is null, as on the unknown-name
        /// path.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string DeviceType { get; }
    }
}
