using System.Threading;
using IlluminationModule.Services.Drivers.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;

namespace IlluminationModule.Services.Drivers
{
    /// <summary>
    /// This driver allows to connect with a software illumination module at the PC. It is usefull
    /// for testing.
    /// </summary>
    class SoftwareIlluminationModuleDriver : IIlluminationModuleDriver, IDeviceDriver
    {
        /// <summary>
        /// Driver that simulates the module in software for testing; Delay stands in for hardware
        /// timing.
        /// </summary>
        SoftwareIlluminationModuleDriverSettings settings;

        public bool IsConnected { get; private set; }

        #region IIlluminationModuleDriver implementation

        // Initializes the driver with the required parameters. This function is called only once,
        // when the illumination module is loaded, and cannot contain information about the
        // connection.
        //
        // name: The name of the driver.
        // services: The microscope app services which offer some basic services which every
        //           device driver might need.
        //
        // Returns: Null in case the initialization was successful, an error description otherwise.
        //
        public string Initialize(string name, MicroscopeAppServices services)
        {
            string error = services.SettingsManager.LoadDriverSettings(name, out settings);
            if (error != null)
            {
                return "Configuration file of software illumination module driver is not valid. " + 
                        error;
            }
            return null;
        }

        // Connects with the illumination module.
        //
        // Returns: Null in case the connection was successful, an error description otherwise.
        //
        public string Connect()
        {
            // A delay of zero skips the sleep; Thread.Sleep blocks the calling thread for Delay
            // milliseconds.
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            IsConnected = true;
            return null;
        }

        // Disconnects from the illumination module.
        //
        // Returns: Null in case the disconnection was successful, an error description otherwise.
        //
        public string Disconnect()
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            IsConnected = false;
            return null;
        }

        // Pings the illumination module to see if the link is still working.
        //
        // Returns: Null in case the ping was successful, an error description otherwise.
        //
        public string Ping()
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }

            if (IsConnected)
            {
                return null;
            }
            return "The illumination module is not connected.";
        }

        public string Set(int branch, double translX, double rotX, double translY, double translZ,
            double rotZ)
        {
            // Same branch range as the hardware driver, so tests catch invalid branches.
            if (branch < 1 || branch > settings.BranchCount)
            {
                return $"Branch must be larger or equal to 1 and smaller or equal" +
                        $" to {settings.BranchCount}.";
            }

            // Set does not require a connection and stores no values; it only waits.
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }

            return null;
        }

        /// <summary>
        /// Unlike the other calls, Update does not wait for Delay.
        /// </summary>
        public string Update()
        {
            if (IsConnected)
            {
                return null;
            }
            return "The illumination module is not connected.";
        }

        #endregion IIlluminationModuleDriver implementation
    }
}
