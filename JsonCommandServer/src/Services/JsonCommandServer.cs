using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonCommandServer.Services
{
    /// <summary>
    /// Single-client TCP server on the loopback address. Each message is a 4-byte length prefix
    /// followed by an ASCII JSON command.
    /// </summary>
    public class JsonCommandServer : IDisposable
    {
        public const int Port = 16951;
        /// <summary>
        /// Poll takes microseconds, so this is 100 ms between checks of the stop flag.
        /// </summary>
        private const int ListenTimeout = 100000; //microseconds
        private const int CheckConnectionSleepTime = 200; //milliseconds
        private const string CommandSuffix = "Command";

        private readonly Thread _serverThread;
        private volatile bool _stopServerThread;
        private readonly ReadOnlyDictionary<string, ICommandExecutor> _commandExecutors;
        private readonly ReadOnlyDictionary<Tuple<string, string>, Type> _commandTypes;

        /// <summary>
        ///     Creates the JSON command server, along with the thread that will run the server.
        /// </summary>
        /// <param name="commandExecutors">The command executors</param>
        public JsonCommandServer(ReadOnlyDictionary<string, ICommandExecutor> commandExecutors)
        {
            _commandExecutors = commandExecutors;

            // build command types dictionary
            var commandTypes = new Dictionary<Tuple<string, string>, Type>();
            foreach (var commandExecutorPair in _commandExecutors)
            {
                var executorName = commandExecutorPair.Key;
                foreach (var commandType in commandExecutorPair.Value.CommandsType)
                {
                    var commandName = GetCommandName(commandType);
                    // Keyed by (executor name, command name); Add throws if one executor exposes
                    // two types that map to the same command name.
                    commandTypes.Add(Tuple.Create(executorName, commandName), commandType);
                }
            }

            _commandTypes = new ReadOnlyDictionary<Tuple<string, string>, Type>(commandTypes);

            _serverThread = new Thread(Run) {Priority = ThreadPriority.AboveNormal, IsBackground = true};
        }

        /// <summary>
        ///     Indicates whether the server is currently connected to a client.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        ///     Starts the command server in a separate thread.
        /// </summary>
        public void Start()
        {
            _serverThread.Start();
        }

        /// <summary>
        ///     Stops the command server.
        /// </summary>
        public void Dispose()
        {
            // The thread notices the flag within one poll timeout and closes its sockets. A thread
            // still waiting for a command after the timeout is a background thread and ends with the
            // process; a server that was never started has no thread to wait for.
            _stopServerThread = true;
            if (_serverThread.IsAlive)
            {
                _serverThread.Join(TimeSpan.FromSeconds(1.5));
            }
        }

        /// <summary>
        ///     Main server thread function. Accepts a single client and handles messages received from the client. Only one
        ///     client
        ///     at a time is supported by design.
        /// </summary>
        private void Run()
        {
            var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                server.NoDelay = true;

                // enable the TCP loopback fast path
                var enableFastPath = BitConverter.GetBytes(1);
                // The buffer is the 32-bit value 1 to enable the option; this has to be set before
                // Bind and Listen. The option exists on Windows only.
                if (OperatingSystem.IsWindows())
                {
                    server.IOControl(
                        -1744830448,
                        enableFastPath,
                        null);
                }

                server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                var address = new IPEndPoint(IPAddress.Loopback, Port);
                server.Bind(address);
                // A backlog of 0 lets the stack pick a minimal queue; clients are accepted and
                // served one at a time on this thread.
                server.Listen(0);

                while (!_stopServerThread)
                {
                    // Polling instead of a blocking Accept lets the loop see the stop flag every
                    // 100 ms.
                    if (server.Poll(ListenTimeout, SelectMode.SelectRead))
                    {
                        var client = server.Accept();
                        try
                        {
                            client.NoDelay = true;
                            // Runs the whole session on the server thread, so a second client
                            // waits until this one disconnects.
                            HandleClientSession(client);
                            if (client.Connected)
                            {
                                client.Shutdown(SocketShutdown.Both);
                            }
                        }
                        finally
                        {
                            client.Close();
                        }
                    }
                }

                if (server.Connected)
                {
                    server.Shutdown(SocketShutdown.Both);
                }
            }
            finally
            {
                server.Close();
            }
        }

        /// <summary>
        ///     Handles a single client session.
        /// </summary>
        /// <param name="socket">Client socket.</param>
        private void HandleClientSession(Socket socket)
        {
            Connected = true;

            // 1 MiB buffer; a payload must be shorter than this, so the largest accepted length is
            // 1048575 bytes.
            var buffer = new byte[1048576];

            while (true)
            {
                // read the message length
                if (!ReadSocket(socket, buffer, 4))
                {
                    // terminate connection
                    break;
                }

                // Byte order follows the host (little-endian on x86), so a length of 10 arrives as
                // 0A 00 00 00.
                var msgLength = BitConverter.ToInt32(buffer, 0);

                // read the message payload
                if (msgLength <= 0 || msgLength >= buffer.Length || !ReadSocket(socket, buffer, msgLength))
                {
                    // terminate connection 
                    break;
                }

                // decode the message
                var message = Encoding.ASCII.GetString(buffer, 0, msgLength);

                // process the message
                var response = ProcessMessage(message, socket);
                // A null response means the client dropped or the server is stopping.
                if (response == null)
                {
                    // the server has been stopped while the command was executing, terminate connection
                    break;
                }

                // encode the response
                var sendBuffer = new byte[response.Length + 4];
                // Payload goes after the 4-byte prefix; the length in ASCII equals the byte count,
                // e.g. a 12-character response gives a 16-byte buffer.
                Encoding.ASCII.GetBytes(response, 0, response.Length, sendBuffer, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)response.Length), 0, sendBuffer, 0, 4);

                // send the response
                try
                {
                    socket.Send(sendBuffer, sendBuffer.Length, SocketFlags.None);
                }
                catch (SocketException)
                {
                    // the client dropped before the response, terminate connection
                    break;
                }
            }

            // reset all executors
            foreach (var commandExecutor in _commandExecutors.Values)
            {
                // Runs on every session end, including a dropped client or a stop, so the next
                // client starts with clean executor state.
                commandExecutor.ResetExecutor();
            }

            Connected = false;
        }

        /// <summary>
        ///     Processes messages received from the client. Messages are in a JSON format.
        /// </summary>
        /// <param name="message">The message to process.</param>
        /// <param name="socket">The client socket.</param>
        /// <returns>The response from the command server.</returns>
        private string ProcessMessage(string message, Socket socket)
        {
            // parse the message to check if it is a valid command; text that is not JSON has no
            // names either
            Tuple<string, string> commandInfo;
            try
            {
                commandInfo = GetCommandInfo(message);
            }
            catch (JsonException)
            {
                commandInfo = null;
            }
            if (commandInfo == null)
            {
                return ErrorResponse("JSON representation of command is not valid or required fields 'ComponentName' or " +
                                     "'CommandName' do not exist.");
            }

            // check if the command with the correct name exist
            ICommandExecutor executor;
            // Component name is checked first so the client gets a distinct error for an unknown
            // component and for an unknown command.
            if (!_commandExecutors.TryGetValue(commandInfo.Item1, out executor))
            {
                return ErrorResponse($"Component with name '{commandInfo.Item1}' does not exit in the system.");
            }

            Type commandType;
            if (!_commandTypes.TryGetValue(commandInfo, out commandType))
            {
                return ErrorResponse($"Command with name '{commandInfo.Item2}' does not exit in the system.");
            }

            // parse the command and check all submitted arguments.
            object commandObj;
            // The full message is parsed again into the concrete command type; a non-null result
            // is the error text.
            var result = SoftwareCommon.Utilities.Json.TryLoadFromJsonString(message, commandType, out commandObj);

            if (result != null)
            {
                return ErrorResponse("JSON representation of command is not valid: " + result);
            }

            var command = (ICommand)commandObj;

            var cts = new CancellationTokenSource();
            // Executes on the thread pool so this thread can keep checking the connection and the
            // stop flag every 200 ms. A command that fails, or ends its cancellation by throwing,
            // is answered with the exception's message.
            var executeTask = Task.Run(() =>
            {
                try
                {
                    return executor.Execute(command, cts.Token);
                }
                catch (Exception e)
                {
                    return new BaseResponse($"Command '{commandInfo.Item2}' failed. {e.Message}");
                }
            });
            
            while (!executeTask.Wait(CheckConnectionSleepTime))
            {
                if (!IsSocketConnected(socket) || _stopServerThread)
                {
                    // cancel the command execution 
                    cts.Cancel();
                    // Waits for the command to honour cancellation before the session ends and the
                    // executors are reset.
                    executeTask.Wait();

                    return null;
                }
            }

            return ResponseToJson(executeTask.Result);
        }

        /// <summary>
        ///     Reads the content of a socket into a buffer,
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="length">How many bytes to read.</param>
        /// <returns>False if the connection dropped, true otherwise.</returns>
        private bool ReadSocket(Socket socket, byte[] buffer, int length)
        {
            var totalBytesRead = 0;
            while (totalBytesRead < length)
            {
                // wait until there is something to read or the connection is dropped
                try
                {
                    // Returns false on stop so a blocked read does not keep the server thread from
                    // exiting.
                    while (!socket.Poll(ListenTimeout, SelectMode.SelectRead))
                    {
                        if (_stopServerThread)
                        {
                            return false;
                        }
                    }
                }
                catch (SocketException)
                {
                    return false;
                }

                // read data
                int bytesRead;
                try
                {
                    bytesRead = socket.Receive(buffer, totalBytesRead, length - totalBytesRead, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                if (bytesRead > 0)
                {
                    totalBytesRead += bytesRead;
                }
                else
                {
                    // Receive returning 0 means the peer closed the connection gracefully.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     Checks to see if a socket is still connected.
        /// </summary>
        /// <param name="socket">The socket to check.</param>
        /// <returns>True if the socket is connected, false otherwise.</returns>
        private bool IsSocketConnected(Socket socket)
        {
            try
            {
                // Readable with nothing to peek means the peer has closed; Peek leaves any pending
                // data for the next read.
                if (socket.Poll(0, SelectMode.SelectRead) && (socket.Receive(new byte[1], 1, SocketFlags.Peek) <= 0))
                {
                    return false;
                }
            }
            catch (SocketException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Gets the command name from a command type.
        /// </summary>
        /// <param name="commandType">The C# command type.</param>
        /// <returns>The command name.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        private static string GetCommandName(Type commandType)
        {
            if (!typeof(ICommand).IsAssignableFrom(commandType))
            {
                throw new InvalidOperationException($"Type {commandType.Name} must inherit from ICommand.");
            }

            var commandName = commandType.Name;
            if (!commandName.EndsWith(CommandSuffix))
            {
                throw new InvalidOperationException($"Command class name '{commandName}' must end with 'Command'.");
            }

            // Strips the suffix, e.g. "PingCommand" becomes "Ping".
            return commandType.Name.Substring(0, commandType.Name.Length - CommandSuffix.Length);
        }

        /// <summary>
        ///     Parses the command JSON string and extracts the component and command name.
        /// </summary>
        /// <param name="jsonString">JSON string containing a command.</param>
        /// <returns>A tuple containing the component and command names.</returns>
        private static Tuple<string, string> GetCommandInfo(string jsonString)
        {
            var reader = new JsonTextReader(new StringReader(jsonString));
            string componentName = null, commandName = null;

            while (reader.Read())
            {
                // Scans tokens at any depth; the first string value of each named property wins.
                if (reader.Value == null || reader.TokenType != JsonToken.PropertyName)
                {
                    continue;
                }

                var value = (string)reader.Value;
                reader.Read();

                // A non-string value is skipped, so the field counts as missing.
                if (reader.TokenType != JsonToken.String)
                {
                    continue;
                }

                var textValue = (string)reader.Value;
                switch (value)
                {
                    case "ComponentName":
                        componentName = textValue;
                        break;
                    case "CommandName":
                        commandName = textValue;
                        break;
                }

                // Stops as soon as both names are found; the rest of the message is validated
                // later by the typed parse.
                if (componentName != null && commandName != null)
                {
                    break;
                }
            }

            return commandName != null && componentName != null ? Tuple.Create(componentName, commandName) : null;
        }

        /// <summary>
        ///     Converts a string into a JSON error response.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>The JSON response.</returns>
        private static string ErrorResponse(string errorMessage)
        {
            return ResponseToJson(new BaseResponse(errorMessage));
        }

        /// <summary>
        ///     Converts a command response to a JSON string.
        /// </summary>
        /// <param name="response">The response object.</param>
        /// <returns>The JSON string.</returns>
        private static string ResponseToJson(IResponse response)
        {
            return JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
