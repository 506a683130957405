/*
 * Simulates an acquisition controller with no hardware: it only tracks IsConnected and ignores
 * what a command contains. The configured Delay is slept before Acquire, Connect, Disconnect and
 * Ping, but not before Update.
 */
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using AcquisitionController.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;


namespace AcquisitionController.Services.Drivers
{
    internal class SoftwareAcquisitionControllerDriver : IAcquisitionControllerDriver
    {
        #region Private fields
        private SoftwareAcquisitionControllerDriverSettings settings;
        #endregion

        #region Public properties
        public bool IsConnected { get; private set; }

        #endregion

        #region Public methods
        public string Initialize(string name, MicroscopeAppServices services)
        {
            // The other methods read settings.Delay directly, so this call must succeed first.
            var error = services.SettingsManager.LoadDriverSettings<SoftwareAcquisitionControllerDriverSettings>(name, out settings);
            if (error != null)
            {
                return "Configuration file of software acquisition controller driver is not valid. " + error;
            }

            return null;
        }

        public string Acquire(AcquisitionCommand command)
        {
            // The sleep comes before the connection check, so an Acquire call while not connected
            // still waits Delay before returning its error.
            if (settings.Delay != 0) System.Threading.Thread.Sleep(settings.Delay);
            if (!IsConnected) { return "The acquisition controller device is not connected."; }
            return null;
        }

        public string Connect()
        {
            if (settings.Delay != 0) System.Threading.Thread.Sleep(settings.Delay);
            // Connect always succeeds, and it can be called again while already connected.
            IsConnected = true;
            return null;
        }
        
        public string Disconnect()
        {
            if (settings.Delay != 0) System.Threading.Thread.Sleep(settings.Delay);
            IsConnected = false;
            return null;
        }
        
        public string Ping()
        {
            if (settings.Delay != 0) System.Threading.Thread.Sleep(settings.Delay);
            if (!IsConnected) { return "The acquisition controller device is not connected."; }
            return null;
        }
        
        public string Update()
        {
            if (!IsConnected) { return "The acquisition controller device is not connected."; }
            return null;
        }

        public AcquisitionCommand GetNewAcquisitionCommand(int T)
        {
            // Uses the same 12-by-12 channel layout as the RTC 1 driver.
            return new AcquisitionCommand(T, 12, 12);
        }
        #endregion
    }
}
