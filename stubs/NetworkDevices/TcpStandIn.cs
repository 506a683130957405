// Core of the network device stand-ins (a plain simulation on this machine): a TCP server on the loopback address
// that serves every connection on its own thread with the device's protocol, while the device's state lives in the
// stand-in and outlasts the connections. Port 0 takes a free port; Port tells which.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetworkDevices
{
    /// <summary>
    /// A TCP server on 127.0.0.1 answering as a device does.
    /// </summary>
    public abstract class TcpStandIn : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Thread _acceptThread;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _stop;

        protected TcpStandIn(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(Accept) { IsBackground = true, Name = GetType().Name + " " + Port };
            _acceptThread.Start();
        }

        /// <summary>
        /// Gets the port the stand-in listens on.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Drops every open connection, as a device that is switched off or unplugged does; new connections are
        /// still accepted.
        /// </summary>
        public void CloseConnections()
        {
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }

                _clients.Clear();
            }
        }

        public void Dispose()
        {
            _stop = true;
            _listener.Stop();
            CloseConnections();
            _acceptThread.Join();
        }

        /// <summary>
        /// Serves one connection until it ends (the stream then throws or reads nothing).
        /// </summary>
        protected abstract void Serve(Stream stream);

        /// <summary>
        /// Reads up to the terminator, which is left out; null when the connection has ended.
        /// </summary>
        protected static string ReadUntil(Stream stream, string terminator)
        {
            var text = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }

                text.Append((char)b);
                if (text.Length >= terminator.Length && text.ToString(text.Length - terminator.Length, terminator.Length) == terminator)
                {
                    return text.ToString(0, text.Length - terminator.Length);
                }
            }
        }

        protected static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Accept()
        {
            while (!_stop)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }

                lock (_clients)
                {
                    _clients.Add(client);
                }

                new Thread(() => Run(client)) { IsBackground = true, Name = GetType().Name + " connection" }.Start();
            }
        }

        private void Run(TcpClient client)
        {
            try
            {
                Serve(client.GetStream());
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The connection ended.
            }
            finally
            {
                client.Close();
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            }
        }
    }
}
