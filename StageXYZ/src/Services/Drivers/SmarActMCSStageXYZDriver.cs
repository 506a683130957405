using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Services.Hardware;
using StageXYZ.Services.Drivers.Models.Settings;
using System.Linq;
using System.Net;

namespace StageXYZ.Services.Drivers
{
    /// <summary>
    /// Implementation of the driver for the SmarAct MCS XYZ stage.
    /// </summary>
    internal class SmarActMCSStageXYZDriver : IStageXYZDriver, IDeviceDriver
    {
        // Flag that indicates whether the driver is connected with the stage device.
        public bool IsConnected { get; private set; }

        // The settings of the driver.
        private SmarActMCSStageXYZDriverSettings settings;

        // The SmarActMCS driver class
        private ISmarActMCS mcsController;

        /// <summary>
        /// Intialize driver. Load the settings from the configuration file.
        /// </summary>
        /// <param name="driverName">The name of the driver used for configuration the properties they are managed by.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Initialize(string driverName, MicroscopeAppServices services)
        {
            // Load settings
            string error = services.SettingsManager.LoadDriverSettings(driverName, out settings);
            // The settings file is read first because every later check and the controller choice
            // depend on the loaded values.
            if (error != null)
            {
                return "Configuration file of SmarActMCS XYZ Stage is not valid. " + error;
            }

            // Verify network settings
            if (settings.Port < 0 || settings.Port > 65535)
            {
                return "Configuration file of SmarActMCS XYZ Stage driver is not valid. Port value must be between 0 and 65535.";
            }
            IPAddress ipAddress;
            // The address is only checked for format here; the controller is given the original
            // string, not the parsed value.
            if (!IPAddress.TryParse(settings.IPAddress, out ipAddress))
            {
                return "Configuration file of SmarActMCS XYZ Stage driver is not valid. IP address '" + settings.IPAddress + "' is not valid.";
            }

            // Create proper controler
            if(settings.Controller == "MCS")
            {
                mcsController = new SmarActMCS1(settings.IPAddress, settings.Port, services);
            }
            else if (settings.Controller == "MCS2")
            {
                mcsController = new SmarActMCS2(settings.IPAddress, settings.Port, services);
            }
            else
            {
                return "Configuration file of SmarActMCS XYZ Stage driver is not valid. Controller value must be 'MCS' or 'MCS2'.";
            }

            // Verify reference order
            if(settings.ReferenceOrder != "XYZ" && settings.ReferenceOrder != "ZYX")
            {
                return "Configuration file of SmarActMCS XYZ Stage driver is not valid. ReferenceOrder value must be 'XYZ' or 'ZYX'.";
            }

            return null;
        }

        /// <summary>
        /// Connects with the device.
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Connect()
        {
            string error;

            // The controller runs the reference-mark search during connect, so the sample holder
            // must be off the stage first. HoldTimes is read at indexes 0, 1 and 2, one per axis,
            // so it needs at least three entries; the default is 100 on each axis.
            error = mcsController.Connect(true, "Sample stage will now find reference mark. Sample holder must be removed from the stage!", settings.ReverseRefDirection,
                                          settings.HoldTimes[0], settings.HoldTimes[1], settings.HoldTimes[2], settings.ReferenceOrder);
            // IsConnected stays false on failure, so every move, speed and position call keeps
            // returning "not connected".
            if(error != null)
            {
                return error;
            }

            IsConnected = true;
            return null;
        }

        /// <summary>
        /// Disconnects from the device.
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Disconnect()
        {
            // The flag is cleared even though the controller's result is not checked, so this
            // always reports success.
            mcsController.Disconnect();
            IsConnected = false;

            return null;
        }

        /// <summary>
        /// Pings the device checking the IsConnected flag.
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Ping()
        {
            // This only reports the local flag and sends nothing to the controller.
            if (IsConnected)
            {
                return null;
            }
            else
            {
                return "The device is not connected.";
            }
        }


        /// <summary>
        /// Move stage to position
        /// </summary>
        /// <param name="x">x coordinate in um.</param>
        /// <param name="y">y coordinate in um.</param>
        /// <param name="z">z coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Move(double x, double y, double z)
        {
            // Without a connection nothing is sent and no axis moves.
            if (!IsConnected)
            {
                return "The device is not connected.";
            }

            // Micrometres become whole nanometres, and the cast truncates toward zero. For
            // example, 1.2345 um gives 1234.5, which is stored as 1234 nm, and -0.0007 um gives 0.
            // Inputs must stay within about +/-2147483 um to fit an int.
            int x_nm = (int)(x * 1000);
            int y_nm = (int)(y * 1000);
            int z_nm = (int)(z * 1000);

            // Axes move one after another in X, Y, Z order, and each call is absolute. If a later
            // axis fails, the earlier axes stay at their new positions.
            string error = mcsController.MovePositionAbosulte(x_nm,0);
            if(error != null)
            {
                // Any controller error drops the connection. After that, all calls return "not
                // connected" until Connect runs again, including the reference search.
                Disconnect();
                return error;
            }
            error = mcsController.MovePositionAbosulte(y_nm, 1);
            if (error != null)
            {
                Disconnect();
                return error;
            }
            error = mcsController.MovePositionAbosulte(z_nm, 2);
            if (error != null)
            {
                Disconnect();
                return error;
            }

            return null;
        }

        /// <summary>
        /// Move stage on x axis to position
        /// </summary>
        /// <param name="x">x coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string MoveX(double x)
        {
            return MoveAxis(x, 0);
        }

        /// <summary>
        /// Move stage on y axis to position
        /// </summary>
        /// <param name="y">y coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string MoveY(double y)
        {
            return MoveAxis(y, 1);
        }

        /// <summary>
        /// Move stage on z axis to position
        /// </summary>
        /// <param name="z">z coordinate in um.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string MoveZ(double z)
        {
            return MoveAxis(z, 2);
        }

        /// <summary>
        /// Moves the specified axes to a position.
        /// </summary>
        /// <param name="position">The new position in um.</param>
        /// <param name="axis">The axes to move.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        private string MoveAxis(double position, int axis)
        {
            if (!IsConnected)
            {
                return "The device is not connected.";
            }

            // This uses the same truncating um-to-nm conversion as Move. Axis indexes are 0 for X,
            // 1 for Y and 2 for Z.
            int position_nm = (int)(position * 1000);

            string error = mcsController.MovePositionAbosulte(position_nm, axis);
            if (error != null)
            {
                // As in Move, a failed command disconnects the driver.
                Disconnect();
                return error;
            }

            return null;
        }
        

        /// <summary>
        /// Sets the speed of the X axes in um/s.
        /// </summary>
        /// <param name="speedX">The speed to set.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string SetSpeedX(double speedX)
        {
            return SetSpeedAxis(speedX, 0);
        }

        /// <summary>
        /// Sets the speed of the Y axes in um/s.
        /// </summary>
        /// <param name="speedY">The speed to set.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string SetSpeedY(double speedY)
        {
            return SetSpeedAxis(speedY, 1);
        }

        /// <summary>
        /// Sets the speed of the Z axes in um/s.
        /// </summary>
        /// <param name="speedZ">The speed to set.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        public string SetSpeedZ(double speedZ)
        {
            return SetSpeedAxis(speedZ, 2);
        }

        /// <summary>
        /// Sets the speed of specified axes in um/s.
        /// </summary>
        /// <param name="speed">The speed to set.</param>
        /// <param name="axis">The axes to move.</param>
        /// <returns>Return null on success or error message on fail.</returns>
        private string SetSpeedAxis(double speed, int axis)
        {
            if (!IsConnected)
            {
                return "The device is not connected.";
            }

            // The speed is scaled by 1000 and truncated, so 0.5 um/s is sent as 500.
            int speed_nm = (int)(speed * 1000);

            string error = mcsController.SetSpeed(speed_nm, axis);
            if (error != null)
            {
                Disconnect();
                return error;
            }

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
            // Out parameters must be assigned before any return, so callers get 0,0,0 on every
            // error path.
            x = 0;
            y = 0;
            z = 0;

            if (!IsConnected)
            {
                return "The device is not connected.";
            }

            string error;
            int x_nm, y_nm, z_nm;
            // The controller reports all three axes in whole nanometres in a single call.
            error = mcsController.GetPosition(out x_nm, out y_nm, out z_nm);
            if (error != null)
            {
                Disconnect();
                return error;
            }

            // Dividing as double keeps fractions of a micrometre, so 1234 nm becomes 1.234 um.
            x = (double)x_nm / 1000;
            y = (double)y_nm / 1000;
            z = (double)z_nm / 1000;

            return null;
        }

        /// <summary>
        /// No need for Update
        /// </summary>
        /// <returns>Return null on success or error message on fail.</returns>
        public string Update()
        {
            // The controller needs no periodic work, so this only reports the connection state.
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
