using System.Linq;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services.Components;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftwareCommon.Utilities;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// Runs remote commands as the JSON command server does: the message is read into the executor's command class
    /// whose name is the command name plus "Command", run, and the response is written back as JSON.
    /// </summary>
    internal static class RemoteCommands
    {
        /// <param name="message">The command as JSON, with its ComponentName and CommandName.</param>
        public static JObject Execute(ICommandExecutor executor, string message)
        {
            var commandName = (string)JObject.Parse(message)["CommandName"] + "Command";
            var commandType = executor.CommandsType.Single(t => t.Name == commandName);
            Assert.Null(Json.TryLoadFromJsonString(message, commandType, out var command));
            return JObject.Parse(JsonConvert.SerializeObject(executor.Execute((ICommand)command)));
        }

        /// <summary>
        /// Sends a command to a component's executor: the command name and the arguments' fields.
        /// </summary>
        public static JObject Send(ICommandExecutorOwner component, string commandName, object arguments = null)
        {
            var message = arguments == null ? new JObject() : JObject.FromObject(arguments);
            message["ComponentName"] = ((IComponent)component).Name;
            message["CommandName"] = commandName;
            return Execute(component.CommandExecutor, message.ToString());
        }
    }
}
