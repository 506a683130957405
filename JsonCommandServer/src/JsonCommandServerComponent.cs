/*
 * Hosts the JSON command server as a component. After the base dependency load succeeds, it
 * gathers the executors of every component that owns one into a dictionary keyed by name. It hands
 * that dictionary, and any time-lapse controller it finds, to its own system executor, then builds
 * the server from the dictionary. Start launches the server thread, so LoadDependencies must have
 * run first, and Dispose stops it. The system executor is both the executor this component exposes
 * and the one that answers system-level queries over the gathered dictionary.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services.Components;
using JsonCommandServer.Services;
using TimeLapseController;


namespace JsonCommandServer
{
    public class JsonCommandServerComponent : BaseComponent, ICommandExecutorOwner
    {
        /// <summary>
        /// Key under which this component's own executor is registered, so clients send system
        /// commands with ComponentName set to this value.
        /// </summary>
        private const string SystemExecutorName = "System";

        private readonly SystemCommandExecutor _systemCommandExecutor = new SystemCommandExecutor();
        private TimeLapseControllerComponent _timeLapseControllerComponent;
        private ReadOnlyDictionary<string, ICommandExecutor> _commandExecutors;

        public ICommandExecutor CommandExecutor => _systemCommandExecutor;

        /// <summary>
        /// The underlying JSON command server.
        /// </summary>
        public JsonCommandServer.Services.JsonCommandServer Server { get; private set; }

        public override string LoadDependencies(ReadOnlyCollection<IComponent> components)
        {
            var baseReturn = base.LoadDependencies(components);
            if (baseReturn != null)
            {
                return baseReturn;
            }
            
            // Also fills _timeLapseControllerComponent as a side effect, so this call has to come
            // before that field is handed to the system executor below.
            _commandExecutors = GetExecutorsFromComponents(components);

            _systemCommandExecutor.CommandExecutors = _commandExecutors;
            _systemCommandExecutor.TimeLapseControllerComponent = _timeLapseControllerComponent;
            // The server constructor maps each executor's command types to the pair (executor
            // name, class name without the 'Command' suffix). For example, GetDeviceListCommand
            // becomes ("System", "GetDeviceList"). It throws if a class name lacks that suffix.
            Server = new JsonCommandServer.Services.JsonCommandServer(_commandExecutors);

            return null;
        }

        public override string Start()
        {
            var baseReturn = base.Start();
            if (baseReturn != null)
            {
                return baseReturn;
            }

            Server.Start();
            return null;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Server is null when LoadDependencies returned early or never ran, hence the null
            // check.
            Server?.Dispose();
        }
        
        /// <summary>
        ///     Converts the component collection to a command executor dictionary.
        /// </summary>
        /// <returns>The command executor dictionary.</returns>
        private ReadOnlyDictionary<string, ICommandExecutor> GetExecutorsFromComponents(
            ReadOnlyCollection<IComponent> components)
        {
            var commandExecutors = new Dictionary<string, ICommandExecutor>();
            foreach (var component in components)
            {
                var commandExecutorOwner = component as ICommandExecutorOwner;
                if (commandExecutorOwner == null)
                {
                    continue;
                }

                var executorName = component.Name;
                if (commandExecutorOwner.CommandExecutor == _systemCommandExecutor)
                {
                    executorName = SystemExecutorName;
                }

                // special handling the time-lapse controller component
                if (commandExecutorOwner is TimeLapseControllerComponent )
                {
                    executorName = "TimeLapseController";
                    _timeLapseControllerComponent = (TimeLapseControllerComponent)component;
                }
                
                // Add throws on a duplicate key, so two owners that end up with the same name stop
                // the dependency load.
                commandExecutors.Add(executorName, commandExecutorOwner.CommandExecutor);
            }

            return new ReadOnlyDictionary<string, ICommandExecutor>(commandExecutors);
        }
    }
}
