// Stand-in for a MAC6000 controller with two filter wheels, M and A (a plain simulation on this machine, over its
// telnet-style TCP session). A session starts with "Login: " and "Password: " prompts, each answered by a line
// ending CR LF; user "admin" with password "lep" gets "Logged in successfully." CR LF, anything else
// "Login failed." and the end of the session. Then commands end in CR: "ROTAT S <wheel> <slot>" starts a wheel
// turning to a slot 1..SlotCount and answers ":A" CR LF, or ":N" CR LF if refused; "STATUS S" answers one
// character: 'B' while a wheel turns, else 'N'. A turn takes TurnTime per slot passed. The stand-in keeps each
// wheel's slot across sessions.
using System;
using System.Diagnostics;
using System.IO;

namespace NetworkDevices
{
    /// <summary>
    /// A MAC6000 controller with wheels M (1) and A (2).
    /// </summary>
    public sealed class MAC6000StandIn : TcpStandIn
    {
        private readonly object _lock = new object();
        private readonly int[] _slots = { 1, 1 };
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TimeSpan _busyUntil;

        /// <param name="port">The TCP port, 0 for a free one.</param>
        /// <param name="slotCount">The number of slots of each wheel.</param>
        public MAC6000StandIn(int port = 0, int slotCount = 6) : base(port)
        {
            SlotCount = slotCount;
        }

        public int SlotCount { get; }

        /// <summary>
        /// Gets the time a wheel takes to pass one slot.
        /// </summary>
        public TimeSpan TurnTime { get; } = TimeSpan.FromMilliseconds(10);

        /// <summary>
        /// Gets the slot of wheel M (1) or A (2).
        /// </summary>
        public int Slot(int wheel)
        {
            lock (_lock)
            {
                return _slots[wheel - 1];
            }
        }

        protected override void Serve(Stream stream)
        {
            Write(stream, "Login: ");
            var user = ReadUntil(stream, "\r\n");
            Write(stream, "Password: ");
            var password = ReadUntil(stream, "\r\n");
            if (user != "admin" || password != "lep")
            {
                Write(stream, "Login failed.\r\n");
                return;
            }

            Write(stream, "Logged in successfully.\r\n");
            string command;
            while ((command = ReadUntil(stream, "\r")) != null)
            {
                Write(stream, Answer(command.Trim('\n', ' ')));
            }
        }

        private string Answer(string command)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            lock (_lock)
            {
                if (words.Length == 2 && words[0] == "STATUS" && words[1] == "S")
                {
                    return _clock.Elapsed < _busyUntil ? "B" : "N";
                }

                if (words.Length == 4 && words[0] == "ROTAT" && words[1] == "S" && (words[2] == "M" || words[2] == "A") &&
                    int.TryParse(words[3], out var slot) && slot >= 1 && slot <= SlotCount)
                {
                    int wheel = words[2] == "M" ? 0 : 1;
                    var turn = TurnTime * Math.Abs(slot - _slots[wheel]);
                    _busyUntil = (_busyUntil > _clock.Elapsed ? _busyUntil : _clock.Elapsed) + turn;
                    _slots[wheel] = slot;
                    return ":A\r\n";
                }

                return ":N\r\n";
            }
        }
    }
}
