/*
 * Executor registered under the 'System' name. It adds the device-list, device-type, save-settings
 * and ping commands to the base command types, and holds the executor dictionary and time-lapse
 * controller that those commands read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JsonCommandServer.Models.Commands;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using SoftwareCommon.Utilities;
using TimeLapseController;

namespace JsonCommandServer.Services
{
    public class SystemCommandExecutor : BaseCommandExecutor
    {
        /// <summary>
        /// Builds a new list on every read.
        /// </summary>
        public override ReadOnlyCollection<Type> CommandsType => base.CommandsType
            .Concat(new List<Type>
            {
                typeof(GetDeviceListCommand),
                typeof(GetDeviceTypeCommand),
                typeof(SaveAllSettingsCommand),
                typeof(PingCommand)
            }).ToList().AsReadOnly();

        /// <summary>
        /// Both this and the controller below stay null until the owning component's
        /// LoadDependencies sets them.
        /// </summary>
        public ReadOnlyDictionary<string, ICommandExecutor> CommandExecutors { get; set; }
        public TimeLapseControllerComponent TimeLapseControllerComponent { get; set; }

    }
}
