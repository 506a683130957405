using System;
using System.IO;
using System.Threading;
using AcquisitionController;
using FilterWheel;
using IlluminationModule;
using NetworkDevices;
using Newtonsoft.Json.Linq;
using SerialDevices;
using StageXYZ;

namespace MicroscopeTests
{
    /// <summary>
    /// The program as MicroscopeControlViewModel starts it over a copy of the shipped settings (command server left
    /// out) with the Hardware drivers set, whose drivers are pointed at device stand-ins started here on free ports:
    /// the RTC 1 controller (ACQ), an MCS controller for the stage (STAGE) and one for light sheet 1 (ILUM1), the
    /// MAC6000 controller (EMFW) and the serial wheel on a pseudo-terminal (ILFW, read timeout 200 ms). Light sheet 2
    /// (ILUM2) runs on the MCS2 library stand-in at a port of its own. Only the devices are disposed:
    /// StageXYZComponent.Dispose closes a WPF window.
    /// </summary>
    internal sealed class HardwareRig : IDisposable
    {
        public const string DriversSet = "Hardware";

        private static int _lastMCS2Port = 10000;

        private readonly ShippedSettingsRig _shippedSettings;

        /// <param name="editDriver">Changes a driver's settings (component name, settings) after they are pointed at
        /// the stand-ins.</param>
        public HardwareRig(Action<string, JObject> editDriver = null)
        {
            try
            {
                _shippedSettings = new ShippedSettingsRig("Hardware");
                RTC1 = new RTC1StandIn();
                StageMCS = new MCSStandIn();
                IlluminationMCS = new MCSStandIn();
                MAC6000 = new MAC6000StandIn();
                SerialWheel = new FilterWheelStandIn(Path.Combine(_shippedSettings.SettingsDirectory, "ilfw"));

                EditDriver("ACQ", driver => driver["Port"] = RTC1.Port, editDriver);
                EditDriver("STAGE", driver => driver["Port"] = StageMCS.Port, editDriver);
                EditDriver("ILUM1", driver => driver["Port"] = IlluminationMCS.Port, editDriver);
                EditDriver("ILUM2", driver => driver["Port"] = NewMCS2Port(), editDriver);
                EditDriver("EMFW", driver => driver["Port"] = MAC6000.Port, editDriver);
                EditDriver("ILFW", driver =>
                {
                    driver["COM"] = SerialWheel.PortName;
                    driver["ReadTimeout"] = 200;
                }, editDriver);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public RTC1StandIn RTC1 { get; }

        public MCSStandIn StageMCS { get; }

        public MCSStandIn IlluminationMCS { get; }

        public MAC6000StandIn MAC6000 { get; }

        public FilterWheelStandIn SerialWheel { get; }

        public StageXYZComponent Stage => _shippedSettings.Get<StageXYZComponent>("STAGE");

        public IlluminationModuleComponent Illumination1 => _shippedSettings.Get<IlluminationModuleComponent>("ILUM1");

        public FilterWheelComponent IlluminationWheel => _shippedSettings.Get<FilterWheelComponent>("ILFW");

        public FilterWheelComponent EmissionWheel => _shippedSettings.Get<FilterWheelComponent>("EMFW");

        public AcquisitionControllerComponent Acquisition => _shippedSettings.Get<AcquisitionControllerComponent>("ACQ");

        /// <summary>
        /// A port no other MCS2 controller of this test run has, so that the library stand-in's controller at
        /// network:127.0.0.1:port starts unreferenced.
        /// </summary>
        public static int NewMCS2Port() => Interlocked.Increment(ref _lastMCS2Port);

        /// <summary>
        /// Starts the program with the default microscope, objective and user sets and the Hardware drivers set.
        /// </summary>
        /// <returns>The start's error, or null.</returns>
        public string Start() => _shippedSettings.Start(DriversSet);

        public void Dispose()
        {
            _shippedSettings?.DisposeDevices();
            RTC1?.Dispose();
            StageMCS?.Dispose();
            IlluminationMCS?.Dispose();
            MAC6000?.Dispose();
            SerialWheel?.Dispose();
            _shippedSettings?.Dispose();
        }

        /// <summary>
        /// Waits up to 5 s for a condition the devices' own threads bring about.
        /// </summary>
        public static void WaitFor(Func<bool> condition) => EnvironmentRig.WaitFor(condition, 5000);

        private void EditDriver(string name, Action<JObject> pointAtStandIn, Action<string, JObject> edit)
        {
            _shippedSettings.EditJson(Path.Combine("Drivers", DriversSet, name + "_Driver.json"), driver =>
            {
                pointAtStandIn(driver);
                edit?.Invoke(name, driver);
            });
        }
    }
}
