/*
 * Drives a three-channel SmarAct MCS controller over a TCP connection. It sends ASCII text
 * commands, each ending in a line feed, and checks bytes of the replies. Connect must succeed
 * first: while the connected flag is false, each public move, speed and position call returns an
 * error string; on success they return null. Connect opens the socket and sends setup commands.
 * When asked, it also queries each channel's position-known state and runs a reference move per
 * axis in the chosen order. A failed check in ResponseComplete, ResponseGetPosition or
 * ResponsePositionKnown, or a third failed ExecuteCommand attempt, closes the socket and clears
 * the flag, so callers must Connect again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MicroscopeCommon.Utilities;
using NLog;
using System.IO.Ports;
using System.Net;
namespace MicroscopeCommon.Services.Hardware
{
    public class SmarActMCS1 : ISmarActMCS
    {
        private readonly MicroscopeAppServices _services;
        /// <summary>
        /// Set only at the end of a successful Connect. Cleared by Disconnect and by every failed
        /// reply check.
        /// </summary>
        bool connected;
        string ipAddress;
        int portNumber;
        /// <summary>
        /// Created once in the constructor and reused for every Connect and Disconnect cycle.
        /// </summary>
        TcpConnection connection;

        static NLog.Logger log = LogManager.GetCurrentClassLogger();
        
        #region Public fuctions
        /// <summary>
        /// Validates the port range and the IP syntax but opens no socket. An invalid value, for
        /// example port 70000 or the address "abc", throws ArgumentException.
        /// </summary>
        public SmarActMCS1(string ipAddress, int port, MicroscopeAppServices services)
        {
            _services = services;
            if (port < 0 || port > 65535)
            {
                throw new ArgumentException("Port value must be between 0 and 65535.", "port");
            }
            portNumber = port;

            IPAddress ip;
            if (!IPAddress.TryParse(ipAddress, out ip))
            {
                throw new ArgumentException("IP address '" + ipAddress + "' is not valid.", "ipAddress");

            }
            this.ipAddress = ipAddress;

            connection = new TcpConnection(ipAddress, port);

            this.connected = false;
        }

        /// <summary>
        /// Builds, for example, ":MPA1,500,0" for axis 1 and position 500, then sends it through
        /// ExecuteCommand, which makes up to three attempts.
        /// </summary>
        public string MovePositionAbosulte(int position, int axis)
        {
            if (!connected)
            {
                return "The MCS controller device is not connected.";
            }

            if(!ExecuteCommand(":MPA" + axis.ToString() + "," + position.ToString() + ",0"))
            {
                return "Received error response from the MCS controller.";
            }
            return null;
        }

        /// <summary>
        /// Same pattern with two trailing zeros, for example ":MAA2,90,0,0" for axis 2 and position
        /// 90.
        /// </summary>
        public string MoveAngleAbosulte(int position, int axis)
        {
            if (!connected)
            {
                return "The MCS controller device is not connected.";
            }

            if (!ExecuteCommand(":MAA" + axis.ToString() + "," + position.ToString() + ",0,0"))
            {
                return "Received error response from the MCS controller.";
            }
            return null;
        }

        public string SetSpeed(int speed, int axis)
        {
            if (!connected)
            {
                return "The MCS controller device is not connected.";
            }

            connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(":SCLS" + axis.ToString() + "," + speed.ToString()), Bytes.LF));

            // Success is signalled by silence: if no data is waiting, the speed command is taken
            // as accepted.
            if (ResponseNone())
            {
                return null;
            }

            // Any waiting reply is read, up to a line feed or the 45000 timeout, and is reported
            // as an error without its bytes being inspected.
            byte[] received = new byte[100];
            connection.Receive(received, Bytes.LF, 45000);
            return "Received error response from the MCS controller.";
        }

        /// <summary>
        /// Reads channels 0, 1 and 2 in order and returns at the first failure. The failing output
        /// and any later ones stay 0, while earlier outputs keep the values already read.
        /// </summary>
        public string GetPosition(out int pos0, out int pos1, out int pos2)
        {

            pos0 = 0;
            pos1 = 0;
            pos2 = 0;

            if (!connected)
            {
                return "The MCS controller device is not connected.";
            }

            if(!ResponseGetPosition(Bytes.Combine(Encoding.ASCII.GetBytes(":GP0"), Bytes.LF), out pos0))
            {
                return "Received error response from the MCS controller.";
            }

            if (!ResponseGetPosition(Bytes.Combine(Encoding.ASCII.GetBytes(":GP1"), Bytes.LF), out pos1))
            {
                return "Received error response from the MCS controller.";
            }

            if (!ResponseGetPosition(Bytes.Combine(Encoding.ASCII.GetBytes(":GP2"), Bytes.LF), out pos2))
            {
                return "Received error response from the MCS controller.";
            }

            return null;
        }

        public string Connect(bool findRef, string warningMessage, bool[] reverseRefDirection, int holdTime0, int holdTime1, int holdTime2, string referenceOrder)
        {
            // A second Connect while connected returns null without resending any setup.
            if (connected)
            {
                return null;
            }

            if(!connection.Connect())
            {
                return "Cannot connect to the MCS controller at IP address '" + ipAddress + "' and port " + portNumber + ".";
            }

            // The four setup commands are sent back to back, and no reply is read for them.
            connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(":SCM1"), Bytes.LF));
            connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(":SRC0,1"), Bytes.LF));
            connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(":SRC1,1"), Bytes.LF));
            connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(":SRC2,1"), Bytes.LF));

            if (findRef)
            {
                // The flag is ANDed over channels 0 to 2, so a single channel with an unknown
                // position makes every axis get a reference move.
                bool positionKnown = true;
                for(int i = 0; i<3 ; ++i)
                {
                    connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(":GPPK" + i), Bytes.LF));
                    bool isChannelKnown;
                    if(!ResponsePositionKnown(i, out isChannelKnown))
                    {
                        return "Received error response from the MCS controller.";
                    }
                    positionKnown &= isChannelKnown;
                }

                if (!positionKnown)
                {
                    if (warningMessage != null)
                    {
                        _services.PromptService.ShowWarning(warningMessage);
                    }

                    List<int> axes;
                    // Any value other than exactly "XYZ", including null or lower case, gives the
                    // reverse order 2, 1, 0.
                    if (referenceOrder == "XYZ")
                    {
                        axes = new List<int> { 0, 1, 2 };
                    }
                    else
                    {
                        axes = new List<int> { 2, 1, 0 };
                    }
                    foreach (int value in axes)
                    {
                        // Each reference command must get a success reply from ResponseComplete
                        // before the next axis starts. On failure the method returns with the
                        // socket closed and connected still false.
                        connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(":FRM" + value + ",0,0,0"), Bytes.LF));
                        if (!ResponseComplete())
                        {
                            return "Received error response from the MCS controller.";
                        }
                    }

                }
            }


            this.connected = true;
            return null;
        }

        /// <summary>
        /// Clears the flag whatever the state was, so the next Connect reopens the connection.
        /// </summary>
        public void Disconnect()
        {
            connection.Disconnect();

            this.connected = false;
        }

        #endregion

        #region Private Fucntions
   
        /// <summary>
        /// Reads one reply up to a line feed and accepts it only when byte 1 equals 67. The buffer
        /// starts zeroed, so an empty or one-byte reply fails the check and disconnects.
        /// </summary>
        private bool ResponseComplete()
        {
            byte[] received = new byte[100];
            connection.Receive(received, Bytes.LF, 45000);

            if (received[1] != 67)
            {
                connection.Disconnect();
                connected = false;
                return false;
            }
            return true;
        }

        private bool ResponseGetPosition(byte[] request, out int position)
        {
            position = 0;

            int receivedBytes = 0;

            byte[] received = new byte[100];
            // Repeats the request while the reply is shorter than 4 bytes, since the number starts
            // at offset 4. A timeout or a closed connection (-1) ends it.
            while (receivedBytes < 4)
            {
                connection.Send(request);
                receivedBytes = connection.ReceiveCount(received, Bytes.LF, 45000);

                if (receivedBytes < 0)
                {
                    connection.Disconnect();
                    connected = false;
                    return false;
                }

                if (receivedBytes > 0)
                {
                    // Any non-empty reply must have byte 1 equal to 80. A reply of 1 to 3 bytes
                    // that passes this check is requested again.
                    if (received[1] != 80)
                    {
                        connection.Disconnect();
                        connected = false;
                        return false;
                    }
                }
            }

            int temp;
            // Parses from offset 4 up to the received count. For example, an 8-byte reply whose
            // bytes 4 to 7 are "1234" gives 1234. If the count includes the line feed,
            // int.TryParse still accepts it as trailing white space.
            if (!int.TryParse(Encoding.ASCII.GetString(received, 4, receivedBytes - 4), out temp))
            {
                connection.Disconnect();
                connected = false;
                return false;
            }
            position = temp;
            return true;
        }

        private bool ResponsePositionKnown(int channel, out bool positionKnown)
        {
            positionKnown = false;
            byte[] received = new byte[100];
            connection.Receive(received, Bytes.LF, 45000);

            // The reply must start ":PPK<channel>"; any mismatching byte fails.
            if (received[1] != 80 || received[2] != 80 || received[3] != 75 || received[4] != 48+channel)
            {
                connection.Disconnect();
                connected = false;
                return false;
            }

            // Only byte 6 equal to 49 marks the channel as known. Any other value still returns
            // true, with positionKnown left false.
            positionKnown = received[6] == 49;

            return true;
        }

        /// <summary>
        /// Used by SetSpeed, which treats an absence of waiting data as success.
        /// </summary>
        private bool ResponseNone()
        {
            return connection.DataAvailable(100) == 0;
        }

        /// <summary>
        /// Makes up to three attempts, returning true on the first reply whose byte 1 is 67.
        /// Attempts 1 and 2 that fail are only logged; a failed third attempt disconnects and
        /// returns false. Each attempt uses a fresh zeroed buffer, so a reply that never arrives
        /// counts as a failure.
        /// </summary>
        private bool ExecuteCommand(string command)
        {
            for (int a = 1; a<=3 ; a++)
            {
                connection.Send(Bytes.Combine(Encoding.ASCII.GetBytes(command), Bytes.LF));
                byte[] received = new byte[100];
                int receivedBytes = connection.ReceiveCount(received, Bytes.LF, 45000);

                if (received[1] != 67)
                {
                    // Math.Max keeps a negative count from ReceiveCount from reaching GetString,
                    // which would throw on a negative length.
                    log.Warn("Error during command execution (SmarAct MCS1 at " + this.ipAddress + "). " + string.Format("Attempt {0}, command {1}, response {2}", a, command, Encoding.ASCII.GetString(received, 0, Math.Max(0, receivedBytes))));
                }
                if (received[1] != 67 && a == 3)
                {
                    connection.Disconnect();
                    this.connected = false;
                    return false;
                }
                else if (received[1] == 67)
                {
                    return true;
                }
            }

            return true;
        }


        #endregion
    }
}
