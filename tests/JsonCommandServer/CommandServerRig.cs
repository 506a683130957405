using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MicroscopeCommon.Services.Components;
using Newtonsoft.Json.Linq;
using StageXYZ;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The tests that start the JSON command server, which always listens on 127.0.0.1:16951: they run one after
    /// the other and apart from every other test. The other rigs that start the shipped settings take the server
    /// out of their copy (<see cref="ShippedSettingsRig"/>).
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class CommandServerCollection
    {
        public const string Name = "Command server port";
    }

    /// <summary>
    /// The program as MicroscopeControlViewModel starts it over a copy of the shipped settings, command server
    /// (COMSERV) included, with the default sets. Stop disposes every component but the stage, whose Dispose
    /// closes a WPF window; the stage's device is disposed instead.
    /// </summary>
    public sealed class CommandServerRig : IDisposable
    {
        public const int Port = JsonCommandServer.Services.JsonCommandServer.Port;

        private readonly ShippedSettingsRig _shippedSettings = new ShippedSettingsRig("CommandServer", withCommandServer: true);
        private bool _stopped;

        public CommandServerRig() : this(null)
        {
        }

        /// <param name="prepare">Changes the settings copy (the Settings folder) before the start.</param>
        internal CommandServerRig(Action<string> prepare)
        {
            _shippedSettings.WriteUserSettings("STAGE_PositionSettings.json", ShippedSettingsRig.TwoStagePositions);
            prepare?.Invoke(SettingsDirectory);

            Assert.Null(_shippedSettings.Start());
            Components = _shippedSettings.Components;
        }

        public string SettingsDirectory => _shippedSettings.SettingsDirectory;

        public string UserDirectory => _shippedSettings.UserDirectory;

        /// <summary>
        /// The started components; kept after the stop.
        /// </summary>
        public ReadOnlyCollection<IComponent> Components { get; }

        public T Get<T>(string name) => (T)Components.Single(c => c.Name == name);

        /// <summary>
        /// Stops the program as the App does on exit and disposes the stage's device.
        /// </summary>
        /// <returns>The stop's error.</returns>
        public string Stop()
        {
            _stopped = true;
            var error = _shippedSettings.ViewModel.Stop();
            Get<StageXYZComponent>("STAGE").Device.Dispose();
            return error;
        }

        public void Dispose()
        {
            if (!_stopped)
            {
                Stop();
            }
            _shippedSettings.Dispose();
        }
    }

    /// <summary>
    /// A client of the command server: each message is its length (4 bytes, little-endian) and ASCII JSON, and so
    /// is each answer.
    /// </summary>
    internal sealed class CommandClient : IDisposable
    {
        private readonly TcpClient _client;

        /// <summary>
        /// Connects, retrying for a while: the server opens its port on its own thread after the start.
        /// </summary>
        public CommandClient()
        {
            var timeout = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                try
                {
                    _client = new TcpClient("127.0.0.1", CommandServerRig.Port) { ReceiveTimeout = 30000 };
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < timeout)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public int Available => _client.Available;

        /// <summary>
        /// Sends a command: the component and command names and the command's fields.
        /// </summary>
        public JObject Send(string componentName, string commandName, object arguments = null)
        {
            var message = arguments == null ? new JObject() : JObject.FromObject(arguments);
            message["ComponentName"] = componentName;
            message["CommandName"] = commandName;
            return Send(message.ToString());
        }

        public JObject Send(string message)
        {
            Write(message);
            return Read();
        }

        public void Write(string message)
        {
            var payload = Encoding.ASCII.GetBytes(message);
            var stream = _client.GetStream();
            stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            stream.Write(payload, 0, payload.Length);
        }

        public JObject Read()
        {
            var length = BitConverter.ToInt32(ReadBytes(4), 0);
            return JObject.Parse(Encoding.ASCII.GetString(ReadBytes(length)));
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        /// <summary>
        /// Leaves by resetting the connection instead of closing it.
        /// </summary>
        public void Reset()
        {
            _client.LingerState = new LingerOption(true, 0);
            _client.Dispose();
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            var stream = _client.GetStream();
            for (var read = 0; read < count;)
            {
                var bytes = stream.Read(buffer, read, count - read);
                Assert.True(bytes > 0, "The server closed the connection.");
                read += bytes;
            }
            return buffer;
        }
    }
}
