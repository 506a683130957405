/*
 * Wraps a blocking IPv4 TCP client socket for instruments that exchange byte messages. Connect
 * must succeed before Send or any receive, because those use the socket Connect creates;
 * Disconnect closes it, and a later Connect builds a new one. Reads wait for data with Poll, where
 * the timeout is given in milliseconds, and then fill the caller's buffer from the start. Failures
 * are reported through return values rather than exceptions.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MicroscopeCommon.Utilities
{
    public class TcpConnection
    {
        private string ipAddress;
        private int port;
        private Socket socket;
        private bool connected;

        public TcpConnection(string ipAddress, int port)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException("IPAddress");
            }

            // Any port from 0 to 65535 is accepted; the address is only parsed later in Connect.
            if (port < 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException("port");
            }

            this.ipAddress = ipAddress;
            this.port = port;
            this.connected = false;
        }

        public bool Connect()
        {
            // Returns at once while already connected, so repeated calls neither open a second
            // socket nor reconnect.
            if (connected)
            {
                return true;
            }

            if (!IPAddress.TryParse(ipAddress, out var ip))
            {
                return false;
            }

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Disabling Nagle's algorithm sends short commands at once instead of holding them
            // back to combine with later data.
            socket.NoDelay = true;
            byte[] inOptionValues = BitConverter.GetBytes(1);
            // SIO_LOOPBACK_FAST_PATH
            if (OperatingSystem.IsWindows())
                socket.IOControl(-1744830448, inOptionValues, null);
            // Send gives up after 500 ms if the data cannot be handed to the socket.
            socket.SendTimeout = 500;

            try
            {
                socket.Connect(new IPEndPoint(ip, port));
            }
            catch (SocketException exception)
            {
                return false;
            }

            // The flag is set only after the connection succeeds, so a failed attempt lets the
            // next Connect try again.
            connected = true;
            return true;
        }

        public void Disconnect()
        {
            if (connected)
            {
                // Shutdown before Close ends both directions of the connection before the socket
                // is released.
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
                connected = false;
            }
        }

        public bool Send(byte[] data)
        {
            try
            {
                socket.Send(data);
            }
            catch (Exception exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads into buffer from index 0 until the received bytes end with termination, returning
        /// false on a timeout, a socket error or a zero-byte read. The timeout applies to each
        /// wait, not to the whole message.
        /// </summary>
        public bool Receive(byte[] buffer, byte[] termination, int timeout = 10000)
        {
            int data = 0;

            do
            {
                try
                {
                    // Poll takes microseconds, so the millisecond timeout is multiplied by 1000:
                    // the default 10000 ms becomes 10,000,000 µs.
                    if (!socket.Poll(timeout * 1000, SelectMode.SelectRead))
                    {
                        return false;
                    }
                }
                catch (SocketException exception)
                {
                    return false;
                }

                int buflen;

                try
                {
                    // Each read continues after the bytes already received and asks only for the
                    // room left in the buffer.
                    buflen = socket.Receive(buffer, data, buffer.Length - data, SocketFlags.None);
                }
                catch (SocketException exception)
                {
                    return false;
                }

                // A zero-byte read after Poll reported the socket readable means the peer closed
                // the connection.
                if (buflen > 0)
                {
                    data = data + buflen;

                    bool terminationFound = true;

                    // Only the last termination.Length bytes of what has arrived so far are
                    // compared; with an empty termination the loop ends after the first read.
                    if (data >= termination.Length)
                    {
                        for (int i = 0; i < termination.Length; i++)
                        {
                            if (termination[i] != buffer[data + i - termination.Length])
                            {
                                terminationFound = false;
                            }
                        }
                    }
                    else
                    {
                        terminationFound = false;
                    }

                    if (terminationFound)
                    {
                        break;
                    }
                }
                else
                {
                    return false;
                }
            }
            while (true);

            return true;
        }

        /// <summary>
        /// Works like the terminated Receive but returns the payload length without the terminator,
        /// or -1 on a timeout, a socket error or a closed connection. For example, receiving
        /// "OK\r\n" with CRLF gives data = 4 and returns 4 - 2 = 2.
        /// </summary>
        public int ReceiveCount(byte[] buffer, byte[] termination, int timeout = 10000)
        {
            int data = 0;

            do
            {
                try
                {
                    // The millisecond timeout is converted to Poll's microseconds and applies
                    // separately to each wait.
                    if (!socket.Poll(timeout * 1000, SelectMode.SelectRead))
                    {
                        return -1;
                    }
                }
                catch (SocketException exception)
                {
                    return -1;
                }

                int buflen;

                try
                {
                    buflen = socket.Receive(buffer, data, buffer.Length - data, SocketFlags.None);
                }
                catch (SocketException exception)
                {
                    return -1;
                }

                if (buflen > 0)
                {
                    data = data + buflen;

                    bool terminationFound = true;

                    if (data >= termination.Length)
                    {
                        for (int i = 0; i < termination.Length; i++)
                        {
                            if (termination[i] != buffer[data + i - termination.Length])
                            {
                                terminationFound = false;
                            }
                        }
                    }
                    else
                    {
                        terminationFound = false;
                    }

                    if (terminationFound)
                    {
                        break;
                    }
                }
                else
                {
                    return -1;
                }
            }
            while (true);

            // The terminator bytes stay in the buffer after the returned count.
            return data - termination.Length;
        }

        /// <summary>
        /// Reads until exactly buffer.Length bytes have arrived, for fixed-size replies; any wait
        /// that times out or any zero-byte read returns false, leaving a partly filled buffer.
        /// </summary>
        public bool Receive(byte[] buffer, int timeout = 10000)
        {
            int received = 0;

            do
            {
                try
                {
                    if (!socket.Poll(timeout * 1000, SelectMode.SelectRead))
                    {
                        return false;
                    }
                }
                catch (SocketException exception)
                {
                    return false;
                }

                int buflen;

                try
                {
                    // The offset advances by the bytes read so far, so each read fills only what
                    // is still missing.
                    buflen = socket.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
                }
                catch (SocketException exception)
                {
                    return false;
                }

                if (buflen > 0)
                {
                    received = received + buflen;
                }
                else
                {
                    return false;
                }
            }
            while (received != buffer.Length);

            return true;
        }

        /// <summary>
        /// Returns 1 if the socket becomes readable within the timeout, 0 if not, and -1 on a
        /// socket error. Readable also covers a closed connection, so 1 does not guarantee that a
        /// read will return bytes.
        /// </summary>
        public int DataAvailable(int timeout = 100)
        {
            try
            {
                if (!socket.Poll(timeout * 1000, SelectMode.SelectRead)) { return 0; }
                return 1;
            }
            catch (SocketException exception)
            {
                return -1;
            }
        }
    }
}
