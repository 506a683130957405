using System;
using System.Collections.Generic;
using System.IO;
using MicroscopeCommon.Services.Components;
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

        private readonly ShippedSettingsRig _shippedSettings = new ShippedSettingsRig("TimeLapse");

        /// <param name="edit">Changes the settings copy before the start (see <see cref="EditUserSettings"/>).</param>
        public TimeLapseRig(Action<TimeLapseRig> edit = null)
        {
            WriteUserSettings("STAGE_PositionSettings.json", ShippedSettingsRig.TwoStagePositions);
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

            Assert.Null(_shippedSettings.Start());

            Component = _shippedSettings.Get<TimeLapseControllerComponent>("TLAPSE");
            Stage = _shippedSettings.Get<StageXYZComponent>("STAGE");
            StageDriver = ShippedSettingsRig.WrapDriver(Stage.Device, driver => new RecordingStageDriver(driver));
        }

        public string StoragePath => Path.Combine(_shippedSettings.SettingsDirectory, "Images");

        public IReadOnlyList<IComponent> Components => _shippedSettings.Components;

        public TimeLapseControllerComponent Component { get; }

        public TimeLapseController.Services.TimeLapseController.TimeLapseController Controller => Component.TimeLapseController;

        public StageXYZComponent Stage { get; }

        public RecordingStageDriver StageDriver { get; }

        public void Dispose()
        {
            Component.Dispose();
            _shippedSettings.DisposeDevices();
            _shippedSettings.Dispose();
        }

        /// <summary>
        /// Sends a remote command to the time-lapse controller as the JSON command server does.
        /// </summary>
        public JObject Send(string commandName, object arguments = null)
        {
            return RemoteCommands.Send(Component, commandName, arguments);
        }

        /// <summary>
        /// Waits until the controller has ended its run.
        /// </summary>
        public void WaitUntilReady()
        {
            WaitFor(() => Controller.Command == TimeLapseControllerCommand.Ready);
        }

        /// <summary>
        /// Waits up to 30 s for a condition the controller's thread brings about.
        /// </summary>
        public static void WaitFor(Func<bool> condition) => EnvironmentRig.WaitFor(condition, 30000);

        public void WriteUserSettings(string file, string json) => _shippedSettings.WriteUserSettings(file, json);

        /// <summary>
        /// Edits a settings file: a user settings file, or "Microscope/..." or "Drivers/..." of the default sets.
        /// </summary>
        public void EditUserSettings(string file, Action<JObject> edit)
        {
            var path = file.StartsWith("Microscope/") || file.StartsWith("Drivers/")
                ? file.Replace("Microscope/", "Microscope/Default/").Replace("Drivers/", "Drivers/Software/")
                : Path.Combine("User", "Default", file);
            _shippedSettings.EditJson(path, edit);
        }

        /// <summary>
        /// Hands everything on to the stage's driver and keeps the positions it is moved to.
        /// </summary>
        internal sealed class RecordingStageDriver : ForwardingDriver<IStageXYZDriver>, IStageXYZDriver
        {
            public RecordingStageDriver(IStageXYZDriver driver) : base(driver)
            {
            }

            public List<(double X, double Y, double Z)> Moves { get; } = new List<(double X, double Y, double Z)>();

            public string Move(double x, double y, double z)
            {
                lock (Moves)
                    Moves.Add((x, y, z));
                return Driver.Move(x, y, z);
            }

            public string MoveX(double x) => Driver.MoveX(x);

            public string MoveY(double y) => Driver.MoveY(y);

            public string MoveZ(double z) => Driver.MoveZ(z);

            public string SetSpeedX(double speedX) => Driver.SetSpeedX(speedX);

            public string SetSpeedY(double speedY) => Driver.SetSpeedY(speedY);

            public string SetSpeedZ(double speedZ) => Driver.SetSpeedZ(speedZ);

            public string GetPosition(out double x, out double y, out double z) => Driver.GetPosition(out x, out y, out z);
        }
    }
}
