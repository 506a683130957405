using System;
using System.Collections.Generic;
using System.Linq;

namespace AcquisitionController.Services.Drivers.Models
{
    /// <summary>
    /// Represents a command structure for defining analogue and digital output channels. Every channel is represented with a program, which is a list of voltage or level commands with duration and output value.
    /// </summary>
    public class AcquisitionCommand
    {
        /// <summary>
        /// Create new command structure for defining analogue and digital output channels. Every channel is represented with a program, which is a list of voltage or level commands with duration and output value.
        /// </summary>
        /// <param name="T">Initializes command duration in microseconds.</param>
        /// <param name="aoCount">Number of available analogue output channels.</param>
        /// <param name="doCount">Number of available digital output channels.</param>
        public AcquisitionCommand(int T, int aoCount, int doCount)
        {
            // Channel counts below one are refused, so every command has at least one AO and one
            // DO program.
            if (doCount < 1) throw new ArgumentOutOfRangeException(nameof(doCount), "Number of digital output channels must be larget than zero.");
            if (aoCount < 1) throw new ArgumentOutOfRangeException(nameof(aoCount), "Number of analogue output channels must be larget than zero.");

            DO = new List<List<AcquisitionDOCommand>>();
            for (int i = 0; i < doCount; i++)
            {
                // Each channel starts as a single step lasting the whole duration at 0, so
                // unprogrammed channels stay low for the full command.
                DO.Add(new List<AcquisitionDOCommand>() { new AcquisitionDOCommand(T, 0) });
            }

            AO = new List<List<AcquisitionAOCommand>>();
            for (int i = 0; i < aoCount; i++)
            {
                AO.Add(new List<AcquisitionAOCommand>() { new AcquisitionAOCommand(T, 0, 0) });
            }

            // Saved so that every later program can be checked to add up to the same total
            // duration.
            this.t = T;
        }

        private int t;

        public List<List<AcquisitionAOCommand>> AO { get; }
        public List<List<AcquisitionDOCommand>> DO { get; }
        public void ProgramAOChannel(int channel, List<AcquisitionAOCommand> program)
        {
            // The durations of the steps must add up exactly to the command length. For example,
            // with T = 1000, the steps 400 + 600 pass and 400 + 500 throws.
            if (program.Sum(x => x.T) != this.t) throw new ArgumentException("Length of program must be equal to command length.", nameof(program));
            
            // Only the upper bound is checked. The list indexer rejects negative channels.
            if (channel > AO.Count - 1) throw new ArgumentException("Cannot program channel " + channel + ". Available analogue channels are 0 to " + (AO.Count - 1) + ".", nameof(program));

            AO[channel] = program;
        }

        public void ProgramDOChannel(int channel, List<AcquisitionDOCommand> program)
        {
            if (program.Sum(x => x.T) != this.t) throw new ArgumentException("Length of program must be equal to command length.", nameof(program));

            if (channel > DO.Count - 1) throw new ArgumentException("Cannot program channel " + channel + ". Available digital channels are 0 to " + (DO.Count - 1) + ".", nameof(program));

            DO[channel] = program;
        }
    }

    /// <summary>
    /// Represents a digital output with duration and output value. Output value can have level of 0 or 1. 
    /// </summary>
    public struct AcquisitionDOCommand
    {
        /// <param name="T">Duration in microseconds.</param>
        /// <param name="DO">Digital output value that can have value 0 or 1.</param>
        public AcquisitionDOCommand(int T, byte DO)
        {
            // Only 0 and 1 are accepted. They are sent to the hardware as the first byte of the DO
            // step.
            if (DO != 0 && DO != 1) throw new ArgumentOutOfRangeException(nameof(DO), "Valude of digital output can only be 0 or 1");

            this.T = T;
            this.DO = DO;
        }

        public readonly int T;
        public readonly byte DO;
    }

    /// <summary>
    /// Represents an analogue output with duration, offset and differential voltage value. 
    /// </summary>
    public struct AcquisitionAOCommand
    {
        /// <param name="T">Duration in microseconds.</param>
        /// <param name="Vo">Analogue output offset voltage in volts.</param>
        /// <param name="Vd">Analogue output differential voltage in volts. The voltage is applied on/off over the offset voltage.</param>
        public AcquisitionAOCommand(int T, double Vo, double Vd)
        {
            this.T = T;
            this.Vo = Vo;
            this.Vd = Vd;
        }

        public readonly int T;
        public readonly double Vo;
        public readonly double Vd;
    }
}
