// Stand-in for an MCS positioning controller with three channels (a plain simulation on this machine, over TCP).
// Commands are ASCII lines ending in LF, each starting ':'. The stand-in keeps each channel's position (nm or
// angle units), speed and whether its position is known (false until referenced), and answers:
//   :SCM<mode>, :SRC<ch>,<n>           no reply (setup)
//   :GPPK<ch>                          :PPK<ch>,<1 if the position is known, else 0>
//   :FRM<ch>,<dir>,<hold>,<zero>       references the channel (position 0, known), then :C<ch>
//   :MPA<ch>,<pos>,<hold>              moves to the position, then :C<ch>
//   :MAA<ch>,<angle>,<rev>,<hold>      moves to the angle, then :C<ch>
//   :SCLS<ch>,<speed>                  sets the speed; no reply
//   :GP<ch>                            :P<ch>,<position>
// A bad channel or argument gives :E<ch>,2, an unknown command :E-1,1, and any command in the fault state
// :E<ch>,3 (these error codes are this stand-in's own).
using System;
using System.IO;
using System.Linq;

namespace NetworkDevices
{
    /// <summary>
    /// An MCS controller whose three channels keep their state across connections.
    /// </summary>
    public sealed class MCSStandIn : TcpStandIn
    {
        private readonly object _lock = new object();
        private readonly int[] _positions = new int[3];
        private readonly int[] _speeds = new int[3];
        private readonly bool[] _known = new bool[3];
        private volatile bool _fault;

        /// <param name="port">The TCP port, 0 for a free one.</param>
        public MCSStandIn(int port = 0) : base(port)
        {
        }

        /// <summary>
        /// Gets or sets whether the controller is in a fault state, in which it answers every command with an error.
        /// </summary>
        public bool Fault
        {
            get => _fault;
            set => _fault = value;
        }

        /// <summary>
        /// Gets the position of each channel.
        /// </summary>
        public int[] Positions
        {
            get { lock (_lock) { return _positions.ToArray(); } }
        }

        /// <summary>
        /// Gets the speed of each channel (0 until set).
        /// </summary>
        public int[] Speeds
        {
            get { lock (_lock) { return _speeds.ToArray(); } }
        }

        protected override void Serve(Stream stream)
        {
            string line;
            while ((line = ReadUntil(stream, "\n")) != null)
            {
                var reply = Answer(line.TrimEnd('\r'));
                if (reply != null)
                {
                    Write(stream, reply + "\n");
                }
            }
        }

        private string Answer(string command)
        {
            var name = new string(command.Skip(1).TakeWhile(char.IsLetter).ToArray());
            var arguments = command.Length > name.Length + 1 ? command.Substring(name.Length + 1).Split(',') : new string[0];
            int[] values;
            try
            {
                values = arguments.Select(int.Parse).ToArray();
            }
            catch (FormatException)
            {
                return ":E-1,1";
            }

            if (!command.StartsWith(":") || values.Length == 0)
            {
                return ":E-1,1";
            }

            int channel = name == "SCM" ? -1 : values[0];
            if (_fault)
            {
                return name == "SCM" || name == "SRC" ? null : ":E" + channel + ",3";
            }

            if (name != "SCM" && (channel < 0 || channel > 2))
            {
                return ":E" + channel + ",2";
            }

            lock (_lock)
            {
                switch (name)
                {
                    case "SCM":
                    case "SRC":
                        return null;
                    case "GPPK":
                        return ":PPK" + channel + "," + (_known[channel] ? 1 : 0);
                    case "FRM":
                        _positions[channel] = 0;
                        _known[channel] = true;
                        return ":C" + channel;
                    case "MPA":
                    case "MAA":
                        if (values.Length < 2)
                        {
                            return ":E" + channel + ",2";
                        }

                        _positions[channel] = values[1];
                        return ":C" + channel;
                    case "SCLS":
                        if (values.Length < 2 || values[1] < 0)
                        {
                            return ":E" + channel + ",2";
                        }

                        _speeds[channel] = values[1];
                        return null;
                    case "GP":
                        return ":P" + channel + "," + _positions[channel];
                    default:
                        return ":E-1,1";
                }
            }
        }
    }
}
