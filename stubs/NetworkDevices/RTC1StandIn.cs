// Stand-in for the RTC 1 controller, a real-time sequencer of analog (AO) and digital (DO) outputs (a plain
// simulation on this machine, over TCP). Every request is a 4-letter tag, a little-endian uint32 payload length
// and the payload; every request is answered "OK", or "ER" when refused. "RCAR" sets the range of one AO output
// ("A", channel, range code 0-3, 0). "RCDA" loads an output program: per channel "A" or "D", the channel, a uint16
// step count and the steps (AO: uint16 samples of 5 µs, uint16 start code, int32 slope; DO: uint16 samples, level,
// 0). A program is refused if it names an output the controller lacks or an AO output without a range, or if its
// channels do not all last the same number of samples. The stand-in keeps the ranges and the programs it ran.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NetworkDevices
{
    /// <summary>
    /// The RTC 1 controller with its outputs and the programs it was given.
    /// </summary>
    public sealed class RTC1StandIn : TcpStandIn
    {
        private readonly object _lock = new object();
        private readonly int?[] _ranges;
        private readonly List<RTC1Program> _programs = new List<RTC1Program>();
        private volatile bool _fault;

        /// <param name="port">The TCP port, 0 for a free one.</param>
        /// <param name="aoCount">The number of AO outputs.</param>
        /// <param name="doCount">The number of DO outputs.</param>
        public RTC1StandIn(int port = 0, int aoCount = 12, int doCount = 12) : base(port)
        {
            _ranges = new int?[aoCount];
            DOCount = doCount;
        }

        public int AOCount => _ranges.Length;

        public int DOCount { get; }

        /// <summary>
        /// Gets or sets whether the controller is in a fault state, in which it refuses every request.
        /// </summary>
        public bool Fault
        {
            get => _fault;
            set => _fault = value;
        }

        /// <summary>
        /// Gets the range code of each AO output (0 = 0-5 V, 1 = 0-10 V, 2 = ±5 V, 3 = ±10 V), null while unset.
        /// </summary>
        public IReadOnlyList<int?> Ranges
        {
            get { lock (_lock) { return _ranges.ToArray(); } }
        }

        /// <summary>
        /// Gets the programs run so far, in order.
        /// </summary>
        public IReadOnlyList<RTC1Program> Programs
        {
            get { lock (_lock) { return _programs.ToArray(); } }
        }

        protected override void Serve(Stream stream)
        {
            var header = new byte[8];
            while (true)
            {
                stream.ReadExactly(header);
                var tag = Encoding.ASCII.GetString(header, 0, 4);
                var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4))];
                stream.ReadExactly(payload);

                bool accepted = !_fault && (tag == "RCAR" ? SetRange(payload) : tag == "RCDA" && Run(payload));
                Write(stream, accepted ? "OK" : "ER");
            }
        }

        private bool SetRange(byte[] payload)
        {
            if (payload.Length != 4 || payload[0] != 'A' || payload[1] >= AOCount || payload[2] > 3)
            {
                return false;
            }

            lock (_lock)
            {
                _ranges[payload[1]] = payload[2];
            }

            return true;
        }

        private bool Run(byte[] payload)
        {
            var program = new RTC1Program();
            var lengths = new List<int>();
            int i = 0;
            try
            {
                while (i < payload.Length)
                {
                    char kind = (char)payload[i];
                    int channel = payload[i + 1];
                    int count = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(i + 2));
                    i += 4;
                    int length = 0;
                    if (kind == 'A')
                    {
                        if (channel >= AOCount || Ranges[channel] == null || program.AO.ContainsKey(channel))
                        {
                            return false;
                        }

                        var steps = new List<RTC1AOStep>();
                        for (int s = 0; s < count; s++, i += 8)
                        {
                            steps.Add(new RTC1AOStep(BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(i)),
                                                     BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(i + 2)),
                                                     BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(i + 4))));
                            length += steps[s].Samples;
                        }

                        program.AO[channel] = steps;
                    }
                    else if (kind == 'D')
                    {
                        if (channel >= DOCount || program.DO.ContainsKey(channel))
                        {
                            return false;
                        }

                        var steps = new List<RTC1DOStep>();
                        for (int s = 0; s < count; s++, i += 4)
                        {
                            steps.Add(new RTC1DOStep(BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(i)), payload[i + 2]));
                            length += steps[s].Samples;
                        }

                        program.DO[channel] = steps;
                    }
                    else
                    {
                        return false;
                    }

                    lengths.Add(length);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // The payload ended inside a channel.
                return false;
            }

            if (lengths.Distinct().Count() > 1)
            {
                return false;
            }

            lock (_lock)
            {
                _programs.Add(program);
            }

            return true;
        }
    }

    /// <summary>
    /// An output program as the RTC 1 controller ran it: the steps of each channel it names.
    /// </summary>
    public sealed class RTC1Program
    {
        public Dictionary<int, List<RTC1AOStep>> AO { get; } = new Dictionary<int, List<RTC1AOStep>>();

        public Dictionary<int, List<RTC1DOStep>> DO { get; } = new Dictionary<int, List<RTC1DOStep>>();
    }

    /// <summary>
    /// An AO step: its length in 5 µs samples, its start as an output code (in the output's range) and its slope in
    /// codes per sample, scaled by 2^16.
    /// </summary>
    public readonly record struct RTC1AOStep(int Samples, ushort Start, int Slope);

    /// <summary>
    /// A DO step: its length in 5 µs samples and its level (0 or 1).
    /// </summary>
    public readonly record struct RTC1DOStep(int Samples, byte Level);
}
