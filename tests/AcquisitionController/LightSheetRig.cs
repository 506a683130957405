using System;
using System.Collections.Generic;
using System.IO;
using AcquisitionController;
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using IlluminationModule;
using MicroscopeCommon.Services;
using Newtonsoft.Json.Linq;
using Photomanipulation;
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
        private readonly ShippedSettingsRig _shippedSettings = new ShippedSettingsRig("LightSheet");

        /// <param name="component">The component whose settings (&lt;component&gt;_Component.json) are edited before the start.</param>
        /// <param name="edit">Changes them.</param>
        public LightSheetRig(string component = null, Action<JObject> edit = null)
        {
            if (component != null)
            {
                _shippedSettings.EditJson(Path.Combine("Microscope", "Default", component + "_Component.json"), edit);
            }
            Assert.Null(_shippedSettings.Start());

            Stage = _shippedSettings.Get<StageXYZComponent>("STAGE");
            Illumination1 = _shippedSettings.Get<IlluminationModuleComponent>("ILUM1");
            Illumination2 = _shippedSettings.Get<IlluminationModuleComponent>("ILUM2");
            Photomanipulation = _shippedSettings.Get<PhotomanipulationComponent>("PHMAN");
            Acquisition = _shippedSettings.Get<AcquisitionControllerComponent>("ACQ");
            Driver = ShippedSettingsRig.WrapDriver(Acquisition.Device, driver => new RecordingDriver(driver));
        }

        public string UserDirectory => _shippedSettings.UserDirectory;

        public MicroscopeAppServices Services => _shippedSettings.ViewModel.Services;

        public StageXYZComponent Stage { get; }

        public IlluminationModuleComponent Illumination1 { get; }

        public IlluminationModuleComponent Illumination2 { get; }

        public PhotomanipulationComponent Photomanipulation { get; }

        public AcquisitionControllerComponent Acquisition { get; }

        public RecordingDriver Driver { get; }

        public void Dispose()
        {
            _shippedSettings.DisposeDevices();
            _shippedSettings.Dispose();
        }

        /// <summary>
        /// Hands everything on to the software driver and keeps the programs it is handed.
        /// </summary>
        internal sealed class RecordingDriver : ForwardingDriver<IAcquisitionControllerDriver>, IAcquisitionControllerDriver
        {
            public RecordingDriver(IAcquisitionControllerDriver driver) : base(driver)
            {
            }

            public List<AcquisitionCommand> Programs { get; } = new List<AcquisitionCommand>();

            public AcquisitionCommand GetNewAcquisitionCommand(int T) => Driver.GetNewAcquisitionCommand(T);

            public string Acquire(AcquisitionCommand command)
            {
                Programs.Add(command);
                return Driver.Acquire(command);
            }
        }
    }
}
