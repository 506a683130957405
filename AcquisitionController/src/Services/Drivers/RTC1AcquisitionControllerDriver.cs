/*
 * Drives the RTC 1 controller over TCP in a fixed order of calls: Initialize loads and checks the
 * settings and creates the connection, Connect opens it and sets each analogue output's voltage
 * range, and Acquire encodes a command with RTC1Commands and sends it. Each message sent waits for
 * a two-byte reply in ResponseOK. A wrong reply closes the connection and clears IsConnected, so
 * later Acquire calls fail until Connect succeeds again. Errors are returned as strings, and null
 * means success.
 */
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using AcquisitionController.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;


namespace AcquisitionController.Services.Drivers
{
    internal class RTC1AcquisitionControllerDriver : IAcquisitionControllerDriver
    {
        #region Private fields
        private RTC1AcquisitionControllerDriverSettings settings;
        private TcpConnection connection;
        #endregion

        #region Public properties
        public bool IsConnected { get; private set; }
        #endregion

        #region Public methods
        public string Initialize(string name, MicroscopeAppServices services)
        {
            // The settings field is filled through the out parameter and is later read by Connect
            // and by RTC1Commands.OutputCommand.
            var error = services.SettingsManager.LoadDriverSettings<RTC1AcquisitionControllerDriverSettings>(name, out settings);
            if (error != null)
            {
                return "Configuration file of RTC 1 acquisition controller driver is not valid. " + error;
            }

            if (settings.Port < 0 || settings.Port > 65535)
            {
                return "Configuration file of RTC 1 acquisition controller driver is not valid. Port value must be between 0 and 65535." + error;
            }

            // Connect and OutputCommand index AOVoltages by channel up to AOCount, so the two
            // counts must match.
            if (settings.AOVoltages.Count != settings.AOCount)
            {
                return "Configuration file of RTC 1 acquisition controller driver is not valid. Voltage of every AO channel must be specified.";
            }

            // These are the same four names as the keys of RTC1Commands.voltageRanges, on which
            // OutputCommand depends.
            List<string> validVoltageSettings = new List<string>() { "0to5V", "0to10V", "-5to5V", "-10to10V" };
            foreach (var voltageSetting in settings.AOVoltages)
            {
                if (!validVoltageSettings.Contains(voltageSetting))
                {
                    return "Configuration file of RTC 1 acquisition controller driver is not valid. AO voltage setting '" + voltageSetting + "' is not valid.";
                }
            }

            if (!IPAddress.TryParse(settings.IPAddress, out IPAddress _))
            {
                return "Configuration file of RTC 1 acquisition controller driver is not valid. IP address '" + settings.IPAddress + "' is not valid.";
            }

            // This only creates the connection; Connect, Disconnect and Acquire use it, so
            // Initialize must succeed first.
            connection = new TcpConnection(settings.IPAddress, settings.Port);
            return null;
        }

        public string Acquire(AcquisitionCommand command)
        {
            if (!IsConnected)
            {
                return "The acquisition controller device is not connected.";
            }

            byte[] message;
            try
            {
                // OverflowException comes from the checked sample casts, for example a step longer
                // than 327675 µs; other exceptions are not caught.
                message = RTC1Commands.OutputCommand(command, settings);
            }
            catch (OverflowException)
            {
                return "A step of the acquisition command is too long for the RTC 1 controller.";
            }
            connection.Send(message);
            if (!ResponseOK())
            {
                return "Received error response received from RTC 1 controller.";
            }

            return null;
        }

        public string Connect()
        {
            if (IsConnected) { return null; }

            //Connection
            if (!connection.Connect())
            {
                return "Cannot connect to RTC 1 acquisition controller at IP address '" + settings.IPAddress + "'.";
            }

            for (byte channel = 0; channel < settings.AOCount; channel++)
            {
                // The position in this list is the voltage code that SetVoltageCommand expects;
                // Initialize has already rejected unknown names, so IndexOf cannot return -1.
                var voltageSettingIndex = new List<string>() { "0to5V", "0to10V", "-5to5V", "-10to10V" }.IndexOf(settings.AOVoltages[channel]);
                connection.Send(RTC1Commands.SetVoltageCommand(channel, voltageSettingIndex));
                if (!ResponseOK())
                {
                    // ResponseOK has already closed the connection on this path, and IsConnected
                    // stays false.
                    return "Error while setting output voltage range.";
                }
            }

            IsConnected = true;
            return null;
        }
        
        public string Disconnect()
        {
            connection.Disconnect();
            IsConnected = false;
            return null;
        }
        
        public string Ping()
        {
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
            // Creates 12 AO and 12 DO channels, each with one zero step of length T; OutputCommand
            // sends only the first AOCount analogue channels.
            return new AcquisitionCommand(T, 12, 12);
        }
        #endregion

        #region Private methods
        private bool ResponseOK()
        {
            byte[] buffer = new byte[2];
            connection.Receive(buffer, 2000);
            // The buffer starts zeroed, so bytes that Receive leaves unwritten also fail this
            // check.
            if (buffer[0] != 0x4f || buffer[1] != 0x4b)
            {
                connection.Disconnect();
                IsConnected = false;
                return false;
            }

            return true;
        }
        #endregion
    }
}
