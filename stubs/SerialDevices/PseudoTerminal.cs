// Stand-in for a device on a serial line (Linux only): a pseudo-terminal whose slave side the program opens as its
// serial port (System.IO.Ports accepts the /dev/pts path or a symbolic link to it). The stand-in reads the
// program's requests from the master side, one per line (split on CR or LF, empty lines skipped), and writes back
// whatever the device's request-to-reply function returns for each. Baud rate and framing do not matter on a pty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SerialDevices
{
    /// <summary>
    /// A pseudo-terminal answering requests with a reply function.
    /// </summary>
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;
        private const int TCSANOW = 0;

        private readonly Func<string, string> _reply;
        private readonly string _linkPath;
        private readonly int _master;
        private readonly int _slave;
        private readonly Thread _thread;
        private readonly List<string> _requests = new List<string>();
        private readonly object _writeLock = new object();
        private volatile bool _stop;

        /// <summary>
        /// Opens the pseudo-terminal and starts answering.
        /// </summary>
        /// <param name="reply">Gives the text to write back for a request line (sent as is, so it carries its own
        /// line end), or null to answer nothing.</param>
        /// <param name="linkPath">A symbolic link to create to the port (replacing what is there), or null.</param>
        public PseudoTerminal(Func<string, string> reply, string linkPath = null)
        {
            _reply = reply;

            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("Cannot open a pseudo-terminal, error " + Marshal.GetLastWin32Error() + ".");
            }

            var name = new byte[256];
            if (ptsname_r(_master, name, (IntPtr)name.Length) != 0)
            {
                throw new IOException("Cannot name the pseudo-terminal, error " + Marshal.GetLastWin32Error() + ".");
            }

            SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            // Kept open so that the master side does not see a hang-up while the program has the port closed. Raw mode:
            // no echo and no line editing, as on a serial line.
            _slave = open(SlavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            if (_slave < 0 || tcgetattr(_slave, termios) != 0)
            {
                throw new IOException("Cannot set up the pseudo-terminal, error " + Marshal.GetLastWin32Error() + ".");
            }

            cfmakeraw(termios);
            tcsetattr(_slave, TCSANOW, termios);

            if (linkPath != null)
            {
                File.Delete(linkPath);
                File.CreateSymbolicLink(linkPath, SlavePath);
                _linkPath = linkPath;
            }

            _thread = new Thread(Run) { IsBackground = true, Name = "PseudoTerminal " + PortName };
            _thread.Start();
        }

        /// <summary>
        /// Gets the path of the slave side, e.g. /dev/pts/3.
        /// </summary>
        public string SlavePath { get; }

        /// <summary>
        /// Gets the port name for the program: the link if one was made, else the slave path.
        /// </summary>
        public string PortName => _linkPath ?? SlavePath;

        /// <summary>
        /// Gets the request lines received so far.
        /// </summary>
        public IReadOnlyList<string> Requests
        {
            get
            {
                lock (_requests)
                {
                    return _requests.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes text to the program unasked.
        /// </summary>
        public void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            lock (_writeLock)
            {
                write(_master, bytes, (IntPtr)bytes.Length);
            }
        }

        public void Dispose()
        {
            if (_stop)
            {
                return;
            }

            _stop = true;
            _thread.Join();
            close(_slave);
            close(_master);
            if (_linkPath != null)
            {
                File.Delete(_linkPath);
            }
        }

        private void Run()
        {
            var buffer = new byte[1024];
            var line = new StringBuilder();
            var fds = new[] { new PollFd { Fd = _master, Events = POLLIN } };

            while (!_stop)
            {
                fds[0].Revents = 0;
                if (poll(fds, (UIntPtr)1, 50) <= 0)
                {
                    continue;
                }

                if ((fds[0].Revents & POLLIN) == 0)
                {
                    // An error or hang-up without data: wait instead of spinning.
                    Thread.Sleep(50);
                    continue;
                }

                int count = (int)read(_master, buffer, (IntPtr)buffer.Length);
                for (int i = 0; i < count; i++)
                {
                    char c = (char)buffer[i];
                    if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }

                    if (line.Length == 0)
                    {
                        continue;
                    }

                    var request = line.ToString();
                    line.Clear();
                    lock (_requests)
                    {
                        _requests.Add(request);
                    }

                    var reply = _reply(request);
                    if (reply != null)
                    {
                        Write(reply);
                    }
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte[] buffer, IntPtr length);

        [DllImport("libc", SetLastError = true)]
        private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, UIntPtr count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);
    }
}
