using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Services.Hardware;
using StageXYZ.Services.Drivers.Models.Settings;
using System.Linq;

namespace StageXYZ.Services.Drivers
{
    /// <summary>
    /// Implementation of the software (simulated) XYZ stage driver.
    /// </summary>
    internal class SoftwareStageXYZDriver : IStageXYZDriver, IDeviceDriver
    {
        // Flag that indicates whether the driver is connected with the stage device.
        public bool IsConnected { get; private set; }

        // The settings of the driver.
        private SoftwareStageXYZDriverSettings settings;

        // Current position of the stage
        private double currentPositionX;
        /// <summary>
        /// Positions are held in micrometres exactly as callers pass them, with no rounding or
        /// range limit.
        /// </summary>
        private double currentPositionY;
        private double currentPositionZ;

        /// <summary>
        /// Intialize driver. Load the settings from the configuration file.
        /// </summary>
        /// <param name="driverName">The name of the driver used for configuration the properties they are managed by.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Initialize(string driverName, MicroscopeAppServices services)
        {
            // Load settings
            string error = services.SettingsManager.LoadDriverSettings(driverName, out settings);
            if (error != null)
            {
                return "Configuration file of software stage driver is not valid. " + error;
            }
            // The stage starts at the origin after every initialize.
            currentPositionX = 0;
            currentPositionY = 0;
            currentPositionZ = 0;

            return null;
        }

        /// <summary>
        /// Connect the stage device.
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Connect()
        {
            // Delay for test
            if (settings.Delay != 0)
            {
                // Delay is in milliseconds and slows each call to mimic hardware. With
                // Thread.Sleep, -1 waits forever and any other negative value throws.
                System.Threading.Thread.Sleep(settings.Delay);
            }

            // A repeated Connect while already connected keeps the current position; only a fresh
            // connection starts at the origin.
            if (!IsConnected)
            { // Initialize position on first connection
                currentPositionX = 0;
                currentPositionY = 0;
                currentPositionZ = 0;
            }
            IsConnected = true;

            return null;
        }

        /// <summary>
        /// Disconnect the stage device.
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Disconnect()
        {
            // Delay for test
            if (settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(settings.Delay);
            }
            // Disconnecting always returns the simulated stage to the origin.
            currentPositionX = 0;
            currentPositionY = 0;
            currentPositionZ = 0;
            IsConnected = false;

            return null;
        }

        /// <summary>
        /// Pings the device checking the isConnected flag.
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Ping()
        {
            // Delay for test
            if (settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(settings.Delay);
            }

            // This reports only the flag, after the test delay.
            if (IsConnected)
            {
                return null;
            }
            else
            {
                return "The stage device is not connected.";
            }
        }


        /// <summary>
        /// Move stage
        /// </summary>
        /// <param name="x">x coordinate in um.</param>
        /// <param name="y">y coordinate in um.</param>
        /// <param name="z">z coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Move(double x, double y, double z)
        {
            // Delay for test
            if (settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(settings.Delay);
            }

            // The move does not check IsConnected, so it also updates the stored position while
            // disconnected. The next Connect from the disconnected state resets it to zero.
            currentPositionX = x;
            currentPositionY = y;
            currentPositionZ = z;

            return null;
        }

        /// <summary>
        /// Move stage on x axis to position
        /// </summary>
        /// <param name="x">x coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string MoveX(double x)
        {
            // Delay for test
            if (settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(settings.Delay);
            }

            // Only X changes, and Y and Z keep their values; MoveY and MoveZ below follow the same
            // rule for their own axis.
            currentPositionX = x;

            return null;
        }

        /// <summary>
        /// Move stage on y axis to position
        /// </summary>
        /// <param name="y">y coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string MoveY(double y)
        {
            // Delay for test
            if (settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(settings.Delay);
            }

            currentPositionY = y;

            return null;
        }

        /// <summary>
        /// Move stage on z axis to position
        /// </summary>
        /// <param name="z">z coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string MoveZ(double z)
        {
            // Delay for test
            if (settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(settings.Delay);
            }

            currentPositionZ = z;

            return null;
        }

        /// <summary>
        /// Sets the speed of the X axes in um/s.
        /// </summary>
        /// <param name="speedX">The speed to set.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string SetSpeedX(double speedX)
        {
            // There is no motion timing to simulate, so speeds are accepted and ignored for all
            // three axes.
            return null;
        }

        /// <summary>
        /// Sets the speed of the Y axes in um/s.
        /// </summary>
        /// <param name="speedY">The speed to set.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string SetSpeedY(double speedY)
        {
            return null;
        }

        /// <summary>
        /// Sets the speed of the Z axes in um/s.
        /// </summary>
        /// <param name="speedZ">The speed to set.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string SetSpeedZ(double speedZ)
        {
            return null;
        }

        /// <summary>
        /// Gets the current position of the stage.
        /// </summary>
        /// <param name="x">The current x coordinate.</param>
        /// <param name="y">The current y coordinate.</param>
        /// <param name="z">The current z coordinate.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string GetPosition(out double x, out double y, out double z)
        {
            // While disconnected the stored position is hidden, and 0,0,0 is returned with an
            // error.
            if (IsConnected)
            {
                x = currentPositionX;
                y = currentPositionY;
                z = currentPositionZ;

                return null;
            }
            else
            {
                x = 0;
                y = 0;
                z = 0;

                return "The stage device is not connected.";
            }
        }

        /// <summary>
        /// No need for Update
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Update()
        {
            // The simulation has no periodic work, so this only reports the connection state.
            if (IsConnected)
            {
                return null;
            }
            else
            {
                return "The stage device is not connected.";
            }
        }
    }
}
