/*
 * Answers a system query with the names and class names of the registered executors that are
 * devices. It walks the executor dictionary the component built and adds each IDevice executor
 * under its registration name and runtime class name. Any executor whose class is named
 * PhotomanipulationComponent is reported as PhotomanipulationDevice. The two lists are filled in
 * step, so entry i of one belongs to entry i of the other.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JsonCommandServer.Services;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Services.Devices;
using Newtonsoft.Json;

namespace JsonCommandServer.Models.Commands
{
    class GetDeviceListCommand : BaseCommand<SystemCommandExecutor>
    {
        private const string DeviceSuffix = "Device";

        public override IResponse Apply(SystemCommandExecutor source, CancellationToken ct)
        {
            var deviceNames = new List<string>();
            var deviceTypes = new List<string>();
            foreach (var pair in source.CommandExecutors)
            {
                if (pair.Value is IDevice)
                {
                    deviceNames.Add(pair.Key);
                    deviceTypes.Add(GetDeviceTypeName(pair.Value.GetType()));
                }

                if (pair.Value.GetType().Name == "PhotomanipulationComponent") // special handling for the photomanipulation engine
                {
                    deviceNames.Add(pair.Key);
                    deviceTypes.Add("PhotomanipulationDevice");
                }
            }

            return new GetDeviceListResponse(deviceNames, deviceTypes);
        }

        /// <summary>
        ///     Gets the name of the device type.
        /// </summary>
        /// <param name="deviceType">The device type.</param>
        /// <returns>The device type name.</returns>
        private static string GetDeviceTypeName(Type deviceType)
        {
            // Returns the short runtime class name unchanged, with no namespace and no suffix
            // removed.
            return deviceType.Name;
        }
    }
}
