using System;
using System.Net;
using IlluminationModule.Services.Drivers.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Services.Hardware;

namespace IlluminationModule.Services.Drivers
{
    /// <summary>
    /// This driver allows to use the light sheet LC 3.0 and LS 3.0 for the LS1 Live microscopes.
    /// </summary>
    class LS1LiveIlluminationModuleDriver : IIlluminationModuleDriver, IDeviceDriver
    {
        /// <summary>
        /// Chosen in Initialize from the Controller setting; it is null until Initialize succeeds,
        /// so Connect must not be called earlier.
        /// </summary>
        ISmarActMCS mcsController;

        LS1LiveIlluminationModuleDriverSettings settings;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Last values sent successfully, used to skip identical Set calls. They start at zero, so
        /// a first Set with branch 0 is already rejected by the range check and never matches.
        /// </summary>
        int branch;
        double translX;
        double rotX;
        double translY;
        double translZ;
        double rotZ;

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
                return "Configuration file of LS1 Live illumination module driver is not valid. " + error;
            }

            // Range of a TCP port number.
            if (settings.Port < 0 || settings.Port > 65535)
            {
                return "Configuration file of LS1 Live illumination module driver is not valid. " +
                        "Port value must be between 0 and 65535.";
            }

            IPAddress tempIpAddress;
            if (!IPAddress.TryParse(settings.IPAddress, out tempIpAddress))
            {
                return "Configuration file of LS1 Live illumination module driver is not valid. " +
                        $"IP address '{settings.IPAddress}' is not valid.";
            }

            // One offset per branch is required because Set indexes each list with branch - 1.
            if (settings.Axis0Offsets.Count != settings.BranchCount ||
                settings.Axis1Offsets.Count != settings.BranchCount ||
                settings.Axis2Offsets.Count != settings.BranchCount)
            {
                return "Configuration file of LS1 Live illumination module driver is not valid. " +
                        "Offset values for all branches must be provided.";
            }

            if (settings.Controller == "MCS")
            {
                mcsController = new SmarActMCS1(settings.IPAddress, settings.Port, services);
            }
            else if (settings.Controller == "MCS2")
            {
                mcsController = new SmarActMCS2(settings.IPAddress, settings.Port, services);
            }
            else
            {
                return "Configuration file of LS1 Live illumination module driver is not valid. " +
                        "Controller value must be 'MCS' or 'MCS2'.";
            }

            return null;
        }

        // Connects with the illumination module.
        //
        // Returns: Null in case the connection was successful, an error description otherwise.
        //
        public string Connect()
        {
            // Connect also fails when the controller reports an error; IsConnected stays false in
            // that case.
            string error = mcsController.Connect(true, null, settings.ReverseRefDirection, 0, 0, 0, 
                "XYZ");
            if (error != null)
            {
                return error;
            }

            IsConnected = true;
            branch = 0;
            return null;
        }

        // Disconnects from the illumination module.
        //
        // Returns: Null in case the disconnection was successful, an error description otherwise.
        //
        public string Disconnect()
        {
            mcsController.Disconnect();
            IsConnected = false;
            return null;
        }

        // Pings the illumination module to see if the link is still working.
        //
        // Returns: Null in case the ping was successful, an error description otherwise.
        //
        public string Ping()
        {
            // Reports only the stored flag; no traffic is sent to the controller.
            if (IsConnected)
            {
                return null;
            }
            return "The device is not connected.";
        }

        public string Set(int branch, double translX, double rotX, double translY, double translZ,
            double rotZ)
        {
            // Branches are numbered from 1 to BranchCount.
            if (branch < 1 || branch > settings.BranchCount)
            {
                return $"Branch must be larger or equal to 1 and smaller" +
                        $" or equal to {settings.BranchCount}.";
            }

            // Exact comparison of doubles: any change in any value, including translX or rotX,
            // forces a full move even though those two are not used in the motion.
            if (branch == this.branch && translX == this.translX && rotX == this.rotX &&
                translY == this.translY && translZ == this.translZ && rotZ == this.rotZ)
            {
                return null;
            }

            // Y in millimeters becomes controller units at 100000 per millimeter plus the branch
            // offset, e.g. 0.5 mm gives 50000 plus the offset. The int cast truncates and large
            // values can overflow.
            int translateY = settings.Axis0Offsets[branch - 1] + (int)(translY * 1000 * 100);
            // Both mirror axes get the same rotation term, 86731 units per degree of rotZ.
            int axis1Rotation = (int)(rotZ * 86731);
            int axis2Rotation = (int)(rotZ * 86731);

            double angle1;
            double angle2;
            
            // Calculate the angle of the skew mirror (IM1).
            angle1 = Math.Atan(translZ * 10 / 75000);
            // translateY / 1e6 converts the Y position back to the scale used with the 114.05
            // constant.
            angle2 = Math.Atan((114.05 + translateY / 1e6) * Math.Tan(angle1) / 66.67);

            // Radians to degrees, scaled by 1e6 and halved, e.g. angle1 + angle2 of 0.001 rad
            // gives about 28647 units.
            int axis1Correction = (int)((angle1 + angle2) * 180 / Math.PI * 1e6 * 0.5);

            // Calculate the angle of the skew mirror (IM2).
            int axis2Correction = (int)(angle2 * 180 / Math.PI * 1e6 * 0.5);

            int axis1_angle = settings.Axis1Offsets[branch - 1] + axis1Rotation + axis1Correction;
            int axis2_angle = settings.Axis2Offsets[branch - 1] + axis2Rotation + axis2Correction;

            // Moves run in order Y, then axis 1, then axis 2; a failure disconnects and leaves
            // earlier axes already moved while the cached values keep the old state.
            string error = mcsController.MovePositionAbosulte(translateY, 0);
            if (error != null)
            {
                Disconnect();
                return error;
            }

            error = mcsController.MoveAngleAbosulte(axis1_angle, 1);
            if (error != null)
            {
                Disconnect();
                return error;
            }

            error = mcsController.MoveAngleAbosulte(axis2_angle, 2);
            if (error != null)
            {
                Disconnect();
                return error;
            }

            // The cache is updated only after all three moves succeed.
            this.branch = branch;
            this.translX = translX;
            this.rotX = rotX;
            this.translY = translY;
            this.translZ = translZ;
            this.rotZ = rotZ;

            return null;
        }

        /// <summary>
        /// Reports only whether the driver is connected.
        /// </summary>
        public string Update()
        {
            if (!IsConnected)
            {
                return "The filter wheel device is not connected.";
            }
            return null;
        }

        #endregion IIlluminationModuleDriver implementation
    }
}
