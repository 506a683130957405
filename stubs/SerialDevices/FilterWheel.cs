// Stand-in for a serial filter wheel (a plain simulation on this machine, on a pseudo-terminal). Commands end in CR
// and the wheel echoes each one, CR included, before its answer: "pos=<n>" turns to slot n (1..SlotCount) and
// answers "OK" CR, or "ERR" CR if refused; "pos?" answers the slot and CR. These strings are this stand-in's own;
// the driver takes them from its settings. While Silent is set the wheel answers nothing.
using System;
using System.Collections.Generic;

namespace SerialDevices
{
    /// <summary>
    /// A serial filter wheel that keeps its slot.
    /// </summary>
    public sealed class FilterWheelStandIn : IDisposable
    {
        private readonly PseudoTerminal _pty;
        private readonly object _lock = new object();
        private int _slot = 1;
        private volatile bool _silent;

        /// <param name="linkPath">A symbolic link to create to the port, or null.</param>
        /// <param name="slotCount">The number of slots.</param>
        public FilterWheelStandIn(string linkPath = "/tmp/microscope-ilfw", int slotCount = 6)
        {
            SlotCount = slotCount;
            _pty = new PseudoTerminal(Answer, linkPath);
        }

        public string PortName => _pty.PortName;

        public int SlotCount { get; }

        public IReadOnlyList<string> Requests => _pty.Requests;

        public int Slot
        {
            get { lock (_lock) { return _slot; } }
        }

        /// <summary>
        /// Gets or sets whether the wheel has stopped answering, as one without power does.
        /// </summary>
        public bool Silent
        {
            get => _silent;
            set => _silent = value;
        }

        public void Dispose() => _pty.Dispose();

        private string Answer(string request)
        {
            if (_silent)
            {
                return null;
            }

            lock (_lock)
            {
                if (request == "pos?")
                {
                    return request + "\r" + _slot + "\r";
                }

                if (request.StartsWith("pos=") && int.TryParse(request.Substring(4), out var slot) && slot >= 1 && slot <= SlotCount)
                {
                    _slot = slot;
                    return request + "\rOK\r";
                }

                return request + "\rERR\r";
            }
        }
    }
}
