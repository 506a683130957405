using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Camera;
using Camera.Models;
using Camera.Services.Devices;
using ImageIO.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The camera as the program starts it: MicroscopeControlViewModel starts a copy of the shipped settings, whose
    /// camera (CAM) saves its images into a temporary folder and may be given another driver. Only the devices are
    /// disposed: StageXYZComponent.Dispose closes a WPF window.
    /// </summary>
    internal sealed class CameraRig : IDisposable
    {
        public const string Position = "P1";
        public const string Settings = "S1";

        private readonly ShippedSettingsRig _shippedSettings = new ShippedSettingsRig("Camera");

        /// <param name="driver">CAM's driver settings, or null for the shipped software camera.</param>
        /// <param name="editComponent">Changes CAM's component settings.</param>
        public CameraRig(string driver = null, Action<JObject> editComponent = null)
        {
            if (driver != null)
                File.WriteAllText(Path.Combine(_shippedSettings.SettingsDirectory, "Drivers", "Software", "CAM_Driver.json"), driver);
            _shippedSettings.EditJson(Path.Combine("Microscope", "Default", "CAM_Component.json"), json => editComponent?.Invoke(json));
            _shippedSettings.EditJson(Path.Combine("User", "Default", "CAM_StorageSettings.json"), json => json["Items"][0]["Path"] = StoragePath);

            Assert.Null(_shippedSettings.Start());
            Camera = _shippedSettings.Get<CameraComponent>("CAM");
        }

        public CameraComponent Camera { get; }

        public CameraDevice Device => Camera.Device;

        public string StoragePath => Path.Combine(_shippedSettings.SettingsDirectory, "Images");

        public string ObjectiveFile => Path.Combine(_shippedSettings.SettingsDirectory, "Objective", "Water immersion 20X", "CAM_Objective.json");

        /// <summary>
        /// Acquires a stack of the planes in every channel (one after the other in each plane) at position P1 with
        /// settings S1 as a new experiment "Experiment", and waits until its images are taken and saved.
        /// </summary>
        public void Acquire(int planes, bool view2, params string[] channels)
        {
            var channelSequence = new ReadOnlyCollection<ReadOnlyCollection<int>>(
                new[] { Enumerable.Range(0, channels.Length).ToList().AsReadOnly() });
            var cameraSequence = new ReadOnlyCollection<ReadOnlyCollection<int>>(
                new[] { Enumerable.Repeat(0, channels.Length).ToList().AsReadOnly() });
            var colors = new[] { ImageColor.Green, ImageColor.Red, ImageColor.Blue };
            var parameters = new AcquisitionParameters(planes, Position, Settings, 1, Tuple.Create(1, 1), Tuple.Create(1, 1),
                channels.ToList().AsReadOnly(), colors.Take(channels.Length).ToList().AsReadOnly(),
                channelSequence, cameraSequence, true, view2, "Experiment", 0.0, null, Tuple.Create(0.0, 0.0, 0.0), 2.0);

            Assert.Null(Device.AcquireStart(parameters, new AcquisitionContext(AcquisitionContext.AcquisitionMode.Experiment, true)).Error);
            Assert.Null(Device.WaitReady(30000).Error);
        }

        public JObject Send(string commandName, object arguments = null) => RemoteCommands.Send(Camera, commandName, arguments);

        public void Dispose()
        {
            _shippedSettings.DisposeDevices();
            _shippedSettings.Dispose();
        }
    }
}
