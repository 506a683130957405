/*
 * Drives a filter wheel over a serial port with text commands whose prefix, suffix, expected reply
 * and echo behaviour come from the driver settings. Connect opens either the configured COM port
 * or the one port whose USB VID, PID and optional serial-number prefix match. Move and GetPosition
 * each write a command and then read a fixed-length reply. An exception during a command closes
 * the port, so the next command needs another Connect. Ping and Update always return null.
 */
using System;
using System.IO.Ports;
using System.Text;
using FilterWheel.Services.Drivers.Models;
using FilterWheel.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using NLog;

namespace FilterWheel.Services.Drivers {
    /// <summary>
    /// Class that provides a driver for filter wheels connected over a serial port.
    /// </summary>
    internal class SerialFilterWheelDriver : IFilterWheelDriver {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private SerialFilterWheelDriverSettings settings;
        private SerialPort serialPort;

        public bool IsConnected { get; private set; }

        public string Initialize(string name, MicroscopeAppServices services) {
            string error = services.SettingsManager.LoadDriverSettings<SerialFilterWheelDriverSettings>(name, out settings);
            if (error != null) {
                return "Configuration file of serial filter wheel driver is not valid. " + error;
            }

            return null;
        }

        public string Connect() {
            if (IsConnected) { return null; }

            string error = null;
            string portName;
            // A configured COM port skips detection entirely.
            if (settings.COM != null) {
                portName = settings.COM;
            }
            else {
                error = DetectSerialPort(out portName);
            }

            if (error != null) { return "Cannot connect to serial filter wheel. " + error; }

            try {
                // Framing is fixed at 8 data bits, no parity and one stop bit. Only the baud rate
                // and read timeout come from settings.
                serialPort = new SerialPort(portName, settings.BaudRate, Parity.None, 8, StopBits.One);
                serialPort.ReadTimeout = settings.ReadTimeout;
                serialPort.Open();
                // Discards bytes already waiting in the receive buffer so the first reply is not
                // mixed with earlier data.
                serialPort.DiscardInBuffer();
            }
            catch (UnauthorizedAccessException) {
                return "Cannot connect to serial filter wheel. Port " + portName + " is opened by another application.";
            }
            catch(System.IO.IOException e) {
                Log.Error(e, "Filter wheel driver: Cannot open serial port " + portName + ".");
                return "Cannot connect to serial filter wheel. Cannot open port " + portName + ".";
            }

            IsConnected = true;
            return null;
        }

        public string Disconnect() {
            try {
                // Also works when Connect never succeeded: the null-conditional calls skip a
                // missing port, and a close error is only logged.
                serialPort?.Close();
            }
            catch (System.IO.IOException e) {
                Log.Error(e, "Filter wheel driver: Could not close serial port " + serialPort?.PortName + ".");
            }
            serialPort?.Dispose();
            serialPort = null;
            IsConnected = false;

            return null;
        }

        public string Ping() {
            return null;
        }

        public string Update() {
            return null;
        }

        public string Move(int position) {
            // The command is the configured prefix, the position as decimal text, then the
            // configured suffix. For example, position 3 between prefix "MV" and suffix "\r" gives
            // "MV3\r".
            string command = settings.MoveCommandPrefix + position + settings.MoveCommandSuffix;

            try {
                // Clears leftover input so the reply read below belongs to this command.
                serialPort.DiscardInBuffer();
                serialPort.Write(command);
            }
            catch (Exception) {
                Disconnect();
                return "Could not move filter wheel to the specified position.";
            }

            // With Echo the device repeats the command first, so exactly that many bytes are read
            // and discarded before the real reply.
            if (settings.Echo) {
                byte[] buffer2 = new byte[command.Length];
                try {
                    int l = 0;
                    while (l < command.Length) {
                        // Read may return fewer bytes than requested, hence the loop. A
                        // ReadTimeout raises an exception that the catch below handles by
                        // disconnecting.
                        l += serialPort.Read(buffer2, l, command.Length - l);
                    }
                }
                catch (Exception) {
                    Disconnect();
                    return "Could not move filter wheel to the specified position.";
                }
            }

            string expected = settings.MoveCommandResponse;
            byte[] buffer = new byte[expected.Length];
            try {
                int i = 0;
                while (i < expected.Length) {
                    i += serialPort.Read(buffer, i, expected.Length - i);
                }
                // A wrong reply keeps the port open, unlike an exception. The reply and any bytes
                // still waiting are logged as hex.
                if (Encoding.ASCII.GetString(buffer) != expected) {
                    int k = serialPort.BytesToRead;
                    byte[] extra = new byte[buffer.Length + k];
                    Buffer.BlockCopy(buffer, 0, extra, 0, buffer.Length);
                    if (k > 0) { serialPort.Read(extra, buffer.Length, k); }
                    Log.Error($"Filter wheel driver: Unexpected response from filter wheel when moving to position {position}. Response: {BitConverter.ToString(extra).Replace("-", string.Empty)}");
                    return "Received an error response from filter wheel.";
                }
            }
            catch (Exception e) {
                Log.Error(e, $"Filter wheel driver: Could not move filter wheel to position {position}");
                Disconnect();
                return "Could not move filter wheel to the specified position.";
            }

            return null;
        }

        public string GetPosition(out int position) {
            position = -1;
            string command = settings.GetPositionCommand;
            try {
                serialPort.DiscardInBuffer();
                serialPort.Write(command);

                if (settings.Echo) {
                    byte[] buffer2 = new byte[command.Length];
                    int j = 0;
                    while (j < command.Length) {
                        j += serialPort.Read(buffer2, j, command.Length - j);
                    }
                }
                // The reply is one or two ASCII digits. "12" gives 12, while "3" followed by a
                // non-digit gives 3. The second byte is always read, so a one-digit reply still
                // needs a byte after it before the timeout.
                byte first = (byte)serialPort.ReadByte();
                byte second = (byte)serialPort.ReadByte();
                if (first >= '0' && first <= '9') {
                    if (second >= '0' && second <= '9') {
                        position = 10 * (first - '0') + (second - '0');
                    }
                    else {
                        position = first - '0';
                    }
                }
                else {
                    // A first byte that is not a digit counts as an error reply. That byte and
                    // anything still pending are logged, and the port stays open.
                    int i = serialPort.BytesToRead;
                    byte[] extra = new byte[2 + i];
                    extra[0] = first;
                    extra[1] = second;
                    if (i > 0) { serialPort.Read(extra, 2, i); }
                    Log.Error("Filter wheel driver: Unexpected response from filter wheel when getting position. Response: " + BitConverter.ToString(extra).Replace("-", string.Empty));
                    return "Received an error response from filter wheel.";
                }
            }
            catch (Exception e) {
                Log.Error(e, "Filter wheel driver: Could not get filter wheel position.");
                Disconnect();
                return "Could not get filter wheel position.";
            }

            return null;
        }

        /// <summary>
        /// Matches ports whose VID and PID are both in the settings lists. When SNs is set, the
        /// port's serial number must also start with one of those entries. A second match returns
        /// an error instead of choosing one.
        /// </summary>
        private string DetectSerialPort(out string portName) {
            portName = null;
            foreach (var port in SerialPortInfo.ListSerialPorts()) {
                if (settings.VIDs.Contains(port.VID) && settings.PIDs.Contains(port.PID)) {
                    if (settings.SNs != null) {
                        foreach(string sn in settings.SNs) {
                            if (port.SN != null && port.SN.StartsWith(sn)) {
                                if (portName == null) { portName = port.COM; }
                                else { return "Multiple matching serial ports found."; }
                            }
                        }
                    }
                    else {
                        if (portName == null) { portName = port.COM; }
                        else { return "Multiple matching serial ports found."; }
                    }
                }
            }
            if (portName == null) { return "No matching serial port found."; }
            return null;
        }
    }
}
