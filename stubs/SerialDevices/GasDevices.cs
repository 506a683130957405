// Stand-ins for the three serial devices of the environment control, each on a pseudo-terminal: the CO2
// sensor and the O2 sensor, which answer their request with their current reading, and the gas valve block, which
// answers "S" with its flows and lid state and takes "CO2 n" / "N2 n" (hundredths of a percent) as new flows. The
// reply formats and default readings are this stand-in's own.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SerialDevices
{
    /// <summary>
    /// A gas sensor that answers its request with its reading written in its reply format.
    /// </summary>
    public sealed class GasSensorStandIn : IDisposable
    {
        private readonly PseudoTerminal _pty;
        private readonly object _lock = new object();
        private string _request;
        private string _replyFormat;
        private double _reading;
        private int _calibrations;

        public GasSensorStandIn(string request, string replyFormat, double reading, string linkPath)
        {
            _request = request;
            _replyFormat = replyFormat;
            _reading = reading;
            _pty = new PseudoTerminal(Answer, linkPath);
        }

        /// <summary>
        /// A CO2 sensor: "Z" gives "Z" and the reading as a five-digit count; "G" (fresh-air calibration) is counted.
        /// </summary>
        public static GasSensorStandIn CO2(double reading = 415, string linkPath = "/tmp/envctl-co2")
        {
            return new GasSensorStandIn("Z", "Z {0:00000}", reading, linkPath);
        }

        /// <summary>
        /// An O2 sensor: "%" gives "%" and the reading in percent with two decimals.
        /// </summary>
        public static GasSensorStandIn O2(double reading = 20.92, string linkPath = "/tmp/envctl-o2")
        {
            return new GasSensorStandIn("%", "% {0:000.00}", reading, linkPath);
        }

        public string PortName => _pty.PortName;

        public IReadOnlyList<string> Requests => _pty.Requests;

        /// <summary>
        /// Gets or sets the reading, in the sensor's own unit.
        /// </summary>
        public double Reading
        {
            get { lock (_lock) { return _reading; } }
            set { lock (_lock) { _reading = value; } }
        }

        /// <summary>
        /// Gets or sets the composite format of the reply; {0} is the reading.
        /// </summary>
        public string ReplyFormat
        {
            get { lock (_lock) { return _replyFormat; } }
            set { lock (_lock) { _replyFormat = value; } }
        }

        /// <summary>
        /// Gets how many times the sensor was calibrated ("G").
        /// </summary>
        public int Calibrations
        {
            get { lock (_lock) { return _calibrations; } }
        }

        public void Dispose()
        {
            _pty.Dispose();
        }

        private string Answer(string request)
        {
            lock (_lock)
            {
                if (request == _request)
                {
                    return string.Format(CultureInfo.InvariantCulture, _replyFormat, _reading) + "\r\n";
                }

                if (request == "G")
                {
                    _calibrations++;
                }

                return null;
            }
        }
    }

    /// <summary>
    /// A gas valve block with a CO2 and an N2 valve (0..10000 = 0..100 %) and a lid switch.
    /// </summary>
    public sealed class GasValveBlockStandIn : IDisposable
    {
        private readonly PseudoTerminal _pty;
        private readonly object _lock = new object();
        private int _flowCO2;
        private int _flowN2;
        private bool _lidClosed = true;

        public GasValveBlockStandIn(string linkPath = "/tmp/envctl-gvb")
        {
            _pty = new PseudoTerminal(Answer, linkPath);
        }

        public string PortName => _pty.PortName;

        public IReadOnlyList<string> Requests => _pty.Requests;

        public int FlowCO2
        {
            get { lock (_lock) { return _flowCO2; } }
        }

        public int FlowN2
        {
            get { lock (_lock) { return _flowN2; } }
        }

        public bool LidClosed
        {
            get { lock (_lock) { return _lidClosed; } }
            set { lock (_lock) { _lidClosed = value; } }
        }

        public void Dispose()
        {
            _pty.Dispose();
        }

        private string Answer(string request)
        {
            lock (_lock)
            {
                if (request == "S")
                {
                    return $"CO2 {_flowCO2} N2 {_flowN2} LID {(_lidClosed ? 1 : 0)}\r\n";
                }

                // Flows are taken without a reply.
                var parts = request.Split(' ');
                if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var flow))
                {
                    flow = Math.Min(Math.Max(flow, 0), 10000);
                    if (parts[0] == "CO2")
                    {
                        _flowCO2 = flow;
                    }
                    else if (parts[0] == "N2")
                    {
                        _flowN2 = flow;
                    }
                }

                return null;
            }
        }
    }
}
