using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using MicroscopeControl.UI;
using Newtonsoft.Json.Linq;
using StageXYZ;
using StageXYZ.Services.Drivers;
using TimeLapseController;
using TimeLapseController.Services.TimeLapseController.Models;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The microscope as the program starts it, time-lapse controller included: MicroscopeControlViewModel starts
    /// a copy of the shipped settings with two stage positions, a z-stack of three planes, one settings profile
    /// "Embryo" with the channels GFP and RFP, 32 x 32 camera images saved as OME-TIFF into a temporary folder, and
    /// photomanipulation off. The stage's software driver is wrapped so that its moves can be read.
    /// </summary>
    internal sealed class TimeLapseRig : IDisposable
    {
        public const string AcquisitionSettings = @"{
          ""TimeInterval"": 0.3, ""Repetitions"": 2, ""ExperimentName"": ""Test"", ""DeviceSettings"": [],
          ""SettingsProfiles"": [ { ""Name"": ""Embryo"", ""Enabled"": true, ""ZStack"": ""Stack"", ""Views"": ""View1"", ""DeviceSettings"": [],
            ""Channels"": [
              { ""Name"": ""GFP"", ""Enabled"": true, ""AcquireNthTimePoint"": 1, ""Color"": ""Green"", ""Illumination"": ""488 nm"",
                ""Exposure"": ""Side 1"", ""Camera"": 0, ""DeviceSettings"": [ { ""Name"": ""ILUM1"", ""Settings"": ""Default"" } ] },
              { ""Name"": ""RFP"", ""Enabled"": true, ""AcquireNthTimePoint"": 1, ""Color"": ""Red"", ""Illumination"": ""561 nm"",
                ""Exposure"": ""Side 1"", ""Camera"": 0, ""DeviceSettings"": [ { ""Name"": ""ILUM1"", ""Settings"": ""Default"" } ] } ] } ],
          ""ChannelPresets"": [],
          ""Photomanipulation"": { ""IlluminationInternal"": true, ""Illumination"": ""488 nm"", ""IlluminationFilter"": ""Empty"",
                                  ""Positions"": [], ""TimePoints"": [] },
          ""Version"": ""3.0.0.0"" }";

        private readonly string _settingsDirectory = Path.Combine(Path.GetTempPath(), "TimeLapse_" + Guid.NewGuid().ToString("N"));
        private readonly MicroscopeControlViewModel _viewModel;

        /// <param name="edit">Changes the settings copy before the start (see <see cref="EditUserSettings"/>).</param>
        public TimeLapseRig(Action<TimeLapseRig> edit = null)
        {
            CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Settings"), _settingsDirectory);
            CommandServerRig.RemoveCommandServer(_settingsDirectory);
            WriteUserSettings("STAGE_PositionSettings.json", @"{ ""Items"": [
                { ""Name"": ""Position 1"", ""PositionX"": 0.0, ""PositionY"": 0.0, ""PositionZ"": 0.0, ""SkipPosition"": false },
                { ""Name"": ""Position 2"", ""PositionX"": 100.0, ""PositionY"": 50.0, ""PositionZ"": 10.0, ""SkipPosition"": false } ],
                ""Version"": ""3.0.0.0"" }");
            WriteUserSettings("STAGE_ZStackSettings.json", @"{ ""Items"": [ { ""Name"": ""Stack"", ""Step"": 2.0, ""Planes"": 3 } ], ""Version"": ""3.0.0.0"" }");
            WriteUserSettings("TLAPSE_AcquisitionSettings.json", AcquisitionSettings);
            EditUserSettings("Drivers/CAM_Driver.json", json =>
            {
                json["SensorWidth"] = 32;
                json["SensorHeight"] = 32;
            });
            EditUserSettings("CAM_StorageSettings.json", json =>
            {
                foreach (var item in json["Items"])
                {
                    item["Path"] = StoragePath;
                    item["Directory"] = "[P]_[S]";
                    item["File"] = "[CH]_T[T]";
                    item["Format"] = "OME-TIFF Stack";
                    item["Compression"] = "None";
                    item["Project"] = false;
                    item["Autosave"] = true;
                }
            });
            edit?.Invoke(this);

            _viewModel = new MicroscopeControlViewModel(_settingsDirectory, new TestPromptService(), false);
            Assert.Null(_viewModel.LoadApplicationSettings(out var settings));
            Assert.Null(_viewModel.Start(settings.DefaultMicroscope, settings.DefaultObjective,
                                         settings.DefaultDrivers, settings.DefaultUser));

            Component = (TimeLapseControllerComponent)_viewModel.Components.Single(c => c.Name == "TLAPSE");
            Stage = (StageXYZComponent)_viewModel.Components.Single(c => c.Name == "STAGE");
            var driverProperty = typeof(BaseDevice<IStageXYZDriver>).GetProperty("Driver", BindingFlags.Instance | BindingFlags.NonPublic);
            StageDriver = new RecordingStageDriver((IStageXYZDriver)driverProperty.GetValue(Stage.Device));
            driverProperty.SetValue(Stage.Device, StageDriver);
        }

        public string StoragePath => Path.Combine(_settingsDirectory, "Images");

        public IReadOnlyList<IComponent> Components => _viewModel.Components;

        public TimeLapseControllerComponent Component { get; }

        public TimeLapseController.Services.TimeLapseController.TimeLapseController Controller => Component.TimeLapseController;

        public StageXYZComponent Stage { get; }

        public RecordingStageDriver StageDriver { get; }

        public void Dispose()
        {
            Component.Dispose();
            foreach (var component in _viewModel.Components.OfType<IDeviceComponent>().Reverse())
            {
                component.Device.Dispose();
            }
            Directory.Delete(_settingsDirectory, true);
        }

        /// <summary>
        /// Sends a remote command to the time-lapse controller as the JSON command server does.
        /// </summary>
        public JObject Send(string commandName, object arguments = null)
        {
            return LightSheetRig.Send(Component, commandName, arguments);
        }

        /// <summary>
        /// Waits until the controller has ended its run.
        /// </summary>
        public void WaitUntilReady()
        {
            WaitFor(() => Controller.Command == TimeLapseControllerCommand.Ready);
        }

        public static void WaitFor(Func<bool> condition)
        {
            var timeout = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < timeout, "Timed out.");
                Thread.Sleep(10);
            }
        }

        public void WriteUserSettings(string file, string json)
        {
            File.WriteAllText(Path.Combine(_settingsDirectory, "User", "Default", file), json);
        }

        /// <summary>
        /// Edits a settings file: a user settings file, or "Microscope/..." or "Drivers/..." of the default sets.
        /// </summary>
        public void EditUserSettings(string file, Action<JObject> edit)
        {
            var path = file.StartsWith("Microscope/") || file.StartsWith("Drivers/")
                ? Path.Combine(_settingsDirectory, file.Replace("Microscope/", "Microscope/Default/").Replace("Drivers/", "Drivers/Software/"))
                : Path.Combine(_settingsDirectory, "User", "Default", file);
            var json = JObject.Parse(File.ReadAllText(path));
            edit(json);
            File.WriteAllText(path, json.ToString());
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
        /// Hands everything on to the stage's driver and keeps the positions it is moved to.
        /// </summary>
        internal sealed class RecordingStageDriver : IStageXYZDriver
        {
            private readonly IStageXYZDriver _driver;

            public RecordingStageDriver(IStageXYZDriver driver)
            {
                _driver = driver;
            }

            public List<(double X, double Y, double Z)> Moves { get; } = new List<(double X, double Y, double Z)>();

            public bool IsConnected => _driver.IsConnected;

            public string Initialize(string name, MicroscopeAppServices services) => _driver.Initialize(name, services);

            public string Connect() => _driver.Connect();

            public string Disconnect() => _driver.Disconnect();

            public string Ping() => _driver.Ping();

            public string Update() => _driver.Update();

            public string Move(double x, double y, double z)
            {
                lock (Moves)
                    Moves.Add((x, y, z));
                return _driver.Move(x, y, z);
            }

            public string MoveX(double x) => _driver.MoveX(x);

            public string MoveY(double y) => _driver.MoveY(y);

            public string MoveZ(double z) => _driver.MoveZ(z);

            public string SetSpeedX(double speedX) => _driver.SetSpeedX(speedX);

            public string SetSpeedY(double speedY) => _driver.SetSpeedY(speedY);

            public string SetSpeedZ(double speedZ) => _driver.SetSpeedZ(speedZ);

            public string GetPosition(out double x, out double y, out double z) => _driver.GetPosition(out x, out y, out z);
        }
    }
}
