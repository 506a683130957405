using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AcquisitionController;
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using IlluminationModule;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using MicroscopeControl.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photomanipulation;
using SoftwareCommon.Utilities;
using StageXYZ;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The light-sheet parts as the program starts them: MicroscopeControlViewModel starts a copy of the shipped
    /// settings (the illumination modules load headless with the PresentationCore stand-in). The acquisition
    /// controller's software driver is wrapped so that the programs it is handed can be read. Only the devices
    /// are disposed: StageXYZComponent.Dispose closes a WPF window.
    /// </summary>
    internal sealed class LightSheetRig : IDisposable
    {
        private readonly string _settingsDirectory =
            Path.Combine(Path.GetTempPath(), "LightSheet_" + Guid.NewGuid().ToString("N"));
        private readonly MicroscopeControlViewModel _viewModel;

        /// <param name="component">The component whose settings (&lt;component&gt;_Component.json) are edited before the start.</param>
        /// <param name="edit">Changes them.</param>
        public LightSheetRig(string component = null, Action<JObject> edit = null)
        {
            CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Settings"), _settingsDirectory);
            CommandServerRig.RemoveCommandServer(_settingsDirectory);
            if (component != null)
            {
                var file = Path.Combine(_settingsDirectory, "Microscope", "Default", component + "_Component.json");
                var json = JObject.Parse(File.ReadAllText(file));
                edit(json);
                File.WriteAllText(file, json.ToString());
            }

            _viewModel = new MicroscopeControlViewModel(_settingsDirectory, new TestPromptService(), false);
            Assert.Null(_viewModel.LoadApplicationSettings(out var settings));
            Assert.Null(_viewModel.Start(settings.DefaultMicroscope, settings.DefaultObjective,
                                         settings.DefaultDrivers, settings.DefaultUser));

            Stage = Get<StageXYZComponent>("STAGE");
            Illumination1 = Get<IlluminationModuleComponent>("ILUM1");
            Illumination2 = Get<IlluminationModuleComponent>("ILUM2");
            Photomanipulation = Get<PhotomanipulationComponent>("PHMAN");
            Acquisition = Get<AcquisitionControllerComponent>("ACQ");

            var driverProperty = typeof(BaseDevice<IAcquisitionControllerDriver>)
                .GetProperty("Driver", BindingFlags.Instance | BindingFlags.NonPublic);
            Driver = new RecordingDriver((IAcquisitionControllerDriver)driverProperty.GetValue(Acquisition.Device));
            driverProperty.SetValue(Acquisition.Device, Driver);
        }

        public string UserDirectory => Path.Combine(_settingsDirectory, "User", "Default");

        public MicroscopeAppServices Services => _viewModel.Services;

        public StageXYZComponent Stage { get; }

        public IlluminationModuleComponent Illumination1 { get; }

        public IlluminationModuleComponent Illumination2 { get; }

        public PhotomanipulationComponent Photomanipulation { get; }

        public AcquisitionControllerComponent Acquisition { get; }

        public RecordingDriver Driver { get; }

        public void Dispose()
        {
            foreach (var component in _viewModel.Components.OfType<IDeviceComponent>().Reverse())
            {
                component.Device.Dispose();
            }
            Directory.Delete(_settingsDirectory, true);
        }

        /// <summary>
        /// Sends a remote command as the JSON command server does: the message is read into the command class
        /// whose name is the command name plus "Command", run by the component's executor, and the response is
        /// written back as JSON.
        /// </summary>
        public static JObject Send(ICommandExecutorOwner component, string commandName, object arguments = null)
        {
            var executor = component.CommandExecutor;
            var message = arguments == null ? new JObject() : JObject.FromObject(arguments);
            message["ComponentName"] = ((IComponent)component).Name;
            message["CommandName"] = commandName;
            var commandType = executor.CommandsType.Single(t => t.Name == commandName + "Command");
            Assert.Null(Json.TryLoadFromJsonString(message.ToString(), commandType, out var command));
            return JObject.Parse(JsonConvert.SerializeObject(executor.Execute((ICommand)command)));
        }

        private T Get<T>(string name)
        {
            return (T)_viewModel.Components.Single(c => c.Name == name);
        }

        private static void CopyDirectory(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// Hands everything on to the software driver and keeps the programs it is handed.
        /// </summary>
        internal sealed class RecordingDriver : IAcquisitionControllerDriver
        {
            private readonly IAcquisitionControllerDriver _driver;

            public RecordingDriver(IAcquisitionControllerDriver driver)
            {
                _driver = driver;
            }

            public List<AcquisitionCommand> Programs { get; } = new List<AcquisitionCommand>();

            public bool IsConnected => _driver.IsConnected;

            public string Initialize(string name, MicroscopeAppServices services) => _driver.Initialize(name, services);

            public string Connect() => _driver.Connect();

            public string Disconnect() => _driver.Disconnect();

            public string Ping() => _driver.Ping();

            public string Update() => _driver.Update();

            public AcquisitionCommand GetNewAcquisitionCommand(int T) => _driver.GetNewAcquisitionCommand(T);

            public string Acquire(AcquisitionCommand command)
            {
                Programs.Add(command);
                return _driver.Acquire(command);
            }
        }
    }
}
