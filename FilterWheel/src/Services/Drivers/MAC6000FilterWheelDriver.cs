/*
 * Drives one of two filter wheels on a MAC6000 controller over a TCP text session. Drivers
 * configured with the same IP address share one socket, one lock, a connection count and the last
 * error, all held in static dictionaries keyed by that address. The first Connect for an address
 * opens the socket and logs in, later ones reuse it, and Disconnect closes it only for the last
 * connected instance. Each move sends a ROTAT command and then polls STATUS. The reported position
 * is the last one moved to, not a value read from the controller. Initialize must run before
 * Connect so that the per-address entries exist.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FilterWheel.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Utilities;

namespace FilterWheel.Services.Drivers {
    internal class MAC6000FilterWheelDriver : IFilterWheelDriver {
        /// <summary>
        /// Shared by every instance using the same address. A null value means that address has no
        /// open connection.
        /// </summary>
        private static Dictionary<string, Socket> connectionSockets = new Dictionary<string, Socket>();
        private static Dictionary<string, object> connectionLocks = new Dictionary<string, object>();
        /// <summary>
        /// Number of connected instances per address. Disconnect closes the socket only when this
        /// count is 1.
        /// </summary>
        private static Dictionary<string, int> connectionCounts = new Dictionary<string, int>();
        /// <summary>
        /// Last failure seen on the shared socket, kept so another instance can report it when it
        /// finds the socket gone.
        /// </summary>
        private static Dictionary<string, string> connectionErrors = new Dictionary<string, string>();

        /// <summary>
        /// Kept locally: 0 while disconnected, 1 after Connect moves the wheel, then the value of
        /// the last successful Move.
        /// </summary>
        private int currentPosition;
        private MAC6000FilterWheelDriverSettings settings;

        public bool IsConnected { get; private set; }

        public string Initialize(string name, MicroscopeAppServices services) {
            string error = services.SettingsManager.LoadDriverSettings<MAC6000FilterWheelDriverSettings>(name, out settings);
            if (error != null) { return "Configuration file of MAC6000 filter wheel driver is not valid. " + error; }

            // Wheels 1 and 2 use different command letters in SendMove.
            if (settings.FilterWheel != 1 && settings.FilterWheel != 2) {
                return "Configuration file of MAC6000 filter wheel driver is not valid. FilterWheel setting can have only values 1 or 2.";
            }

            currentPosition = 0;
            // Only the first driver for an address creates its entries. Checking the lock map
            // alone is enough because all four maps are filled together here.
            if (!connectionLocks.ContainsKey(settings.IPAddress)) {
                connectionSockets.Add(settings.IPAddress, null);
                connectionLocks.Add(settings.IPAddress, new object());
                connectionCounts[settings.IPAddress] = 0;
                connectionErrors[settings.IPAddress] = null;
            }

            return null;
        }

        public string Connect() {
            if (IsConnected) { return null; }
            currentPosition = 0;

            // The per-address lock serializes opening, login and every command on the shared
            // socket across all instances.
            lock (connectionLocks[settings.IPAddress]) {
                if (connectionSockets[settings.IPAddress] == null) {
                    IPAddress ipAddress;
                    if (!IPAddress.TryParse(settings.IPAddress, out ipAddress)) {
                        return "IP address '" + settings.IPAddress + "' specified in the driver configuration file is not valid.";
                    }

                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // SendTimeout is in milliseconds. Reads use their own 10 second poll in
                    // ReadSocket.
                    socket.SendTimeout = 500; // 0.5 seconds

                    try {
                        // The telnet port, 23 unless the settings name another.
                        socket.Connect(new IPEndPoint(ipAddress, settings.Port));
                    }
                    catch (SocketException) {
                        return "Cannot connect to the MAC6000 filter wheel controller at IP address " + settings.IPAddress + ".";
                    }

                    // A failed login closes the new socket, so it is never stored half set up.
                    if (!lepLogin(socket)) {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        return "Cannot connect to the MAC6000 filter wheel controller at IP address " + settings.IPAddress + ".";
                    }

                    // Moving to position 1 both exercises the session and puts the wheel at a
                    // known position, which is why currentPosition becomes 1 below.
                    string result = SendMove(socket, "1");
                    if (result != null) {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        return "Cannot initialize filter wheel. " + result;
                    }

                    // The socket is stored only after login and the first move succeed.
                    connectionSockets[settings.IPAddress] = socket;
                }
                else {
                    {
                        // Another instance already opened this socket, but this instance still
                        // moves its own wheel to 1. On failure the socket is dropped for every
                        // sharer, and the error is recorded so they can report it.
                        Socket socket = connectionSockets[settings.IPAddress];
                        string result = SendMove(socket, "1");
                        if (result != null) {
                            socket.Shutdown(SocketShutdown.Both);
                            socket.Close();
                            connectionSockets[settings.IPAddress] = null;
                            connectionErrors[settings.IPAddress] = result;
                            return "Cannot initialize filter wheel. " + result;
                        }
                    }
                }
                IsConnected = true;
                currentPosition = 1;
                // Counted only on success, because every failing path above returns before
                // reaching this line.
                connectionCounts[settings.IPAddress] = connectionCounts[settings.IPAddress] + 1;
            }

            return null;
        }

        public string Disconnect() {
            // A second call returns early, so the shared count is not decremented twice by one
            // instance.
            if (!IsConnected) { return null; }


            lock (connectionLocks[settings.IPAddress]) {
                // Only the last connected instance closes the socket. For example, with two
                // sharers the first Disconnect leaves the socket open and lowers the count from 2
                // to 1.
                if (connectionCounts[settings.IPAddress] == 1) {
                    if (connectionSockets[settings.IPAddress] != null) {
                        connectionSockets[settings.IPAddress].Shutdown(SocketShutdown.Both);
                        connectionSockets[settings.IPAddress].Close();
                        connectionSockets[settings.IPAddress] = null;
                    }
                }

                connectionCounts[settings.IPAddress] = connectionCounts[settings.IPAddress] - 1;
            }

            IsConnected = false;
            currentPosition = 0;

            return null;
        }

        /// <summary>
        /// Checks only the local flag and sends nothing to the controller.
        /// </summary>
        public string Ping() {
            if (!IsConnected) {
                return "The filter wheel device is not connected.";
            }

            return null;
        }

        public string Update() {
            if (!IsConnected) {
                return "The filter wheel controller is not connected.";
            }

            lock (connectionLocks[settings.IPAddress]) {
                string message = "The filter wheel controller unexpectedly disconnected";

                // A sharer dropped the socket after a failed command. This instance removes itself
                // from the count and returns that recorded error.
                if (connectionSockets[settings.IPAddress] == null) {
                    connectionCounts[settings.IPAddress]--;
                    IsConnected = false;
                    return connectionErrors[settings.IPAddress] ?? message;
                }

                // Socket.Connected reflects the most recent operation, so this detects a
                // connection lost during an earlier send or receive.
                if (!connectionSockets[settings.IPAddress].Connected) {
                    connectionSockets[settings.IPAddress].Shutdown(SocketShutdown.Both);
                    connectionSockets[settings.IPAddress].Close();
                    connectionSockets[settings.IPAddress] = null;
                    connectionErrors[settings.IPAddress] = message;
                    connectionCounts[settings.IPAddress]--;
                    IsConnected = false;
                    return message;
                }
            }

            return null;
        }

        public string Move(int position) {
            if (!IsConnected) {
                return "The filter wheel device is not connected.";
            }

            lock(connectionLocks[settings.IPAddress]) {
                if(connectionSockets[settings.IPAddress] == null) {
                    // Disconnect takes the same lock again, which Monitor allows on the same
                    // thread, and removes this instance from the count.
                    Disconnect();
                    if (connectionErrors[settings.IPAddress] != null) { return connectionErrors[settings.IPAddress]; }
                    return "The filter wheel controller unexpectedly disconnected";
                }

                // The position is sent as decimal text. For example, 4 on wheel 1 becomes "ROTAT S
                // M 4" followed by CR.
                string result = SendMove(connectionSockets[settings.IPAddress], position.ToString());
                if (result != null) {
                    connectionSockets[settings.IPAddress].Shutdown(SocketShutdown.Both);
                    connectionSockets[settings.IPAddress].Close();
                    connectionSockets[settings.IPAddress] = null;
                    connectionErrors[settings.IPAddress] = result;
                    connectionCounts[settings.IPAddress]--;
                    IsConnected = false;
                    return "Cannot move filter wheel. " + result;
                }
            }

            // Updated only after the controller confirms the move. A failed move returns above and
            // leaves the previous value.
            currentPosition = position;
            return null;
        }

        public string GetPosition(out int position) {
            if (!IsConnected) {
                position = 0;
                return "The filter wheel device is not connected.";
            }

            position = currentPosition;
            return null;
        }

        /// <summary>
        /// Steps through the controller's login dialogue. It waits for each prompt text and answers
        /// it with a fixed value followed by CRLF. It succeeds only if the final line matches the
        /// success text, and any prompt that does not arrive within the read timeout gives false.
        /// </summary>
        private bool lepLogin(Socket s) {
            byte[] buffer = new byte[1024];

            if (ReadSocket(s, buffer, Encoding.ASCII.GetBytes("Login: "))) {
                s.Send(Bytes.Combine(Encoding.ASCII.GetBytes("admin"), Bytes.CRLF));
            }
            else {
                return false;
            }
            if (ReadSocket(s, buffer, Encoding.ASCII.GetBytes("Password: "))) {
                s.Send(Bytes.Combine(Encoding.ASCII.GetBytes("lep"), Bytes.CRLF));
            }
            else {
                return false;
            }
            byte[] expected = Bytes.Combine(Encoding.ASCII.GetBytes("Logged in successfully."), Bytes.CRLF);
            if (ReadSocket(s, buffer, expected)) {
                return true;
            }

            return false;
        }

        private string SendMove(Socket socket, string position) {
            byte[] sendData;
            // The ROTAT command addresses wheel 1 with M and wheel 2 with A, and is terminated by
            // CR.
            if (settings.FilterWheel == 1) {
                sendData = Bytes.Combine(Encoding.ASCII.GetBytes("ROTAT S M " + position), Bytes.CR);
            }
            else {
                sendData = Bytes.Combine(Encoding.ASCII.GetBytes("ROTAT S A " + position), Bytes.CR);
            }
            if (!SendSocket(socket, sendData)) {
                return "Cannot send data to the filter wheel controller.";
            }

            byte[] buffer = new byte[1024];
            // Reads up to the first LF. The acknowledgement is judged only by its second byte,
            // which must be 'A'.
            if (!ReadSocket(socket, buffer, Bytes.LF)) {
                return "Filter wheel controller did not respond.";
            }

            if (buffer[1] != Encoding.ASCII.GetBytes("A")[0]) {
                return "Received error response form filter wheel controller.";
            }

            return WaitMoveComplete(socket);
        }

        private string WaitMoveComplete(Socket socket) {
            // Polls one status byte at a time. A 'B' sends the query again, 'N' ends with success,
            // and any other byte is an error.
            byte[] sendData = Bytes.Combine(Encoding.ASCII.GetBytes("STATUS S"), Bytes.CR);
            byte[] readBuffer = new byte[1];
            do {
                if (!SendSocket(socket, sendData)) {
                    return "Cannot send data to the filter wheel controller.";
                }
                if (!ReadSocket(socket, readBuffer)) {
                    return "Filter wheel controller does not respond.";
                }
            } while (readBuffer[0] == Encoding.ASCII.GetBytes("B")[0]);

            if (readBuffer[0] == Encoding.ASCII.GetBytes("N")[0]) {
                return null;
            }

            return "Received unexpected response from the filter wheel controller.";
        }

        /// <summary>
        /// Any send exception, including a send timeout, becomes false, so callers return a message
        /// instead of throwing.
        /// </summary>
        private bool SendSocket(Socket socket, byte[] data) {

            try {
                socket.Send(data);
            }
            catch (Exception) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accumulates received bytes into buffer until their tail matches termination. Each wait
        /// is a 10 second Poll, since Poll takes microseconds. A timeout, a socket error or a
        /// closed connection (Receive returning 0) all give false. For example, with the 10-byte
        /// termination "Password: ", once 14 bytes have arrived it compares bytes 4 to 13.
        /// </summary>
        private bool ReadSocket(Socket socket, byte[] buffer, byte[] termination) {
            int current = 0;

            do {
                try {
                    if (!socket.Poll(10000000, SelectMode.SelectRead)) {
                        return false;
                    }
                }
                catch (SocketException) {
                    return false;
                }

                int thisResult;
                try {
                    thisResult = socket.Receive(buffer, current, buffer.Length - current, SocketFlags.None);
                }
                catch (SocketException) {
                    return false;
                }
                if (thisResult <= 0) { return false; }
                current += thisResult;

                bool terminationFound = true;
                // Only the end of the data received so far is compared, so any text before the
                // expected prompt is accepted.
                if (current >= termination.Length) {
                    for (int i = 0; i < termination.Length; i++) {
                        if (termination[i] != buffer[current - termination.Length + i]) {
                            terminationFound = false;
                        }
                    }
                }
                else {
                    terminationFound = false;
                }

                if (terminationFound) { return true; }
            } while (true);
        }

        /// <summary>
        /// Reads exactly buffer.Length bytes under the same poll and failure rules.
        /// WaitMoveComplete calls it with a one-byte buffer.
        /// </summary>
        private bool ReadSocket(Socket socket, byte[] buffer) {
            int current = 0;

            do {
                try {
                    if (!socket.Poll(10000000, SelectMode.SelectRead)) {
                        return false;
                    }
                }
                catch (SocketException) {
                    return false;
                }

                int thisResult;
                try {
                    thisResult = socket.Receive(buffer, current, buffer.Length - current, SocketFlags.None);
                }
                catch (SocketException) {
                    return false;
                }
                if (thisResult <= 0) { return false; }
                current += thisResult;

                if (current == buffer.Length) {
                    return true;
                }
            } while (true);
        }
    }
}
