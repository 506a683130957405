/*
 * Builds the byte messages for the RTC 1 controller: one sets an analogue output's voltage range,
 * and one carries a whole AcquisitionCommand as step lists for each channel. Each message starts
 * with a four-letter ASCII tag and a four-byte count of the bytes after those first eight. Each
 * message is assembled as a list of small arrays and then copied into one array, with multi-byte
 * fields in BitConverter's machine byte order.
 */
using AcquisitionController.Services.Drivers.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AcquisitionController.Services.Drivers.Models
{
    internal static class RTC1Commands
    {
        /// <summary>
        /// Maps each range name to its full-scale magnitude in volts; ranges of equal size share a
        /// value, so the polarity comes from the leading '-' instead.
        /// </summary>
        public static Dictionary<string, int> voltageRanges = new Dictionary<string, int>{ {"0to5V" , 5 },{"0to10V" , 10 },{ "-5to5V" , 5 },{ "-10to10V" , 10}};

        public static byte[] SetVoltageCommand(byte channel, int voltageCode)
        {
            if (voltageCode < 0 || voltageCode > 3) throw new ArgumentOutOfRangeException(nameof(voltageCode), "Voltage code must bee between 0 and 3.");

            List<byte[]> command = new List<byte[]>();
            command.Add(Encoding.ASCII.GetBytes("RCAR"));
            // The length of 4 counts the 'A' tag plus channel, code and zero pad, which gives a
            // 12-byte message.
            command.Add(BitConverter.GetBytes((uint)(4)));
            command.Add(Encoding.ASCII.GetBytes("A"));
            command.Add(new byte[3] { channel, (byte)voltageCode, 0 });
            byte[] message = new byte[command.Sum(x => x.Length)];
            int i = 0;
            foreach (var c in command)
            {
                Buffer.BlockCopy(c, 0, message, i, c.Length);
                i += c.Length;
            }

            return message;
        }
        
        public static byte[] OutputCommand(AcquisitionCommand command, RTC1AcquisitionControllerDriverSettings settings)
        {
            List<byte[]> commandBytes = new List<byte[]>();
            commandBytes.Add(Encoding.ASCII.GetBytes("RCDA"));
            commandBytes.Add(BitConverter.GetBytes((uint)(0)));
            // Only the controller's AOCount outputs have a range, so channels beyond it are not sent.
            for (byte channel = 0; channel < command.AO.Count && channel < settings.AOCount; channel++)
            {
                int voltageRange = voltageRanges[settings.AOVoltages[channel]];
                bool unipolarRange = !settings.AOVoltages[channel].StartsWith("-");
                bool offsetEncoding = settings.AOOffsetEncoding[channel];
                commandBytes.Add(Encoding.ASCII.GetBytes("A"));
                commandBytes.Add(new byte[1] { channel });
                // Each AO channel block holds the tag, the channel byte and a 2-byte step count,
                // then 8 bytes per step: samples, a 2-byte offset and a 4-byte differential value.
                commandBytes.Add(BitConverter.GetBytes((ushort)(command.AO[channel].Count)));
                foreach (AcquisitionAOCommand s in command.AO[channel])
                {
                    // Unipolar ranges scale Vo over 0..65535, so 2.5 V on 0to5V gives 32767.
                    if (unipolarRange)
                    {
                        // Durations are converted to 5 µs samples, for example T = 1000 gives 200.
                        // Remainders are cut off, and durations above 327675 µs throw an
                        // OverflowException in the ushort cast.
                        InsertAOCommand(commandBytes, s.T / 5, (ushort)(65535d * s.Vo / voltageRange), (int)(4294967295d * s.Vd / voltageRange * 5));

                    }
                    else if (offsetEncoding)
                    {
                        // Offset encoding centres on 32768: with a range of 10 and Vo = 5, 32767 *
                        // 0.5 + 32768 = 49151.5, which is stored as 49151.
                        InsertAOCommand(commandBytes, s.T / 5, (ushort)(32767d * s.Vo / voltageRange + 32768d), (int)(2147483647d * s.Vd / voltageRange * 5));
                    }
                    else
                    {
                        // The signed short stores -5 V on a 5 V range as -32767 and selects the
                        // short overload of InsertAOCommand.
                        InsertAOCommand(commandBytes, s.T / 5, (short)(32767d * s.Vo / voltageRange), (int)(2147483647d * s.Vd / voltageRange * 5));
                    }
                }
            }

            for (byte channel = 0; channel < command.DO.Count; channel++)
            {
                commandBytes.Add(Encoding.ASCII.GetBytes("D"));
                commandBytes.Add(new byte[1] { channel });
                commandBytes.Add(BitConverter.GetBytes((ushort)(command.DO[channel].Count)));
                foreach (AcquisitionDOCommand s in command.DO[channel])
                {
                    InsertDOCommand(commandBytes, s.T / 5, s.DO);
                }
            }

            int cmdLength = commandBytes.Sum(x => x.Length);
            // For 4 configured AO channels and the 12-by-12 command from GetNewAcquisitionCommand,
            // where each channel has one step, the total is 8 + 4 * 12 + 12 * 8 = 152 bytes, so
            // this field holds 144.
            commandBytes[1] = BitConverter.GetBytes((uint)(cmdLength - 8));

            byte[] message = new byte[cmdLength];
            int j = 0;
            foreach (var c in commandBytes)
            {
                Buffer.BlockCopy(c, 0, message, j, c.Length);
                j += c.Length;
            }

            return message;
        }

        private static void InsertAOCommand(List<byte[]> command, int smaples, short Vo, int Vd)
        {
            // The checked cast throws OverflowException for sample counts above 65535, which
            // Acquire turns into an error message.
            command.Add(BitConverter.GetBytes(checked((ushort)smaples)));
            command.Add(BitConverter.GetBytes(Vo));
            command.Add(BitConverter.GetBytes(Vd));
        }

        private static void InsertAOCommand(List<byte[]> command, int smaples, ushort Vo, int Vd)
        {
            command.Add(BitConverter.GetBytes(checked((ushort)smaples)));
            command.Add(BitConverter.GetBytes(Vo));
            command.Add(BitConverter.GetBytes(Vd));
        }

        private static void InsertDOCommand(List<byte[]> command, int samples, byte value)
        {
            command.Add(BitConverter.GetBytes(checked((ushort)samples)));
            command.Add(new byte[2] { value, 0 });
        }
    }
}
