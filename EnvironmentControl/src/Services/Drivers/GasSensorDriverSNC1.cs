/*
 * Reads CO2 concentration from a serial sensor and publishes a moving average of the last
 * averagingCount readings. The base driver's polling thread calls SendData every half second or so
 * to send the request string. It passes each received line to IncomingData, which matches the
 * configured regex, divides the parsed integer by the factor and stores the new average under a
 * lock. ClearData nulls that value on disconnect. Calibrate reads the published value and only
 * sends the G command when a reading exists and is at most 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EnvironmentControl.Services.Drivers
{
	public class GasSensorDriverSNC1 : SerialPortDeviceDriver
	{
		#region --Private Member Variables--

		/// <summary>
		/// Sliding window of scaled readings, touched only by the reading thread, so it is not
		/// locked. ClearData does not empty it, so readings from before a disconnect still count in
		/// the average after reconnecting.
		/// </summary>
		private List<double> concentrationsCO2 = new List<double>();

		private double? concentrationCO2 = null;
		
		private int averagingCount;

		private string requestCO2;
		private int factorCO2;

		private Regex regexCO2Concentration;

		// Lock to guard updating of value (reading thread updates value when value is valid and outside thread set value to null after I/O or calibration has gone bad)
		private object updatingDataLock = new object();

		#endregion

		#region --Constructor(s)--

		public GasSensorDriverSNC1(int averagingCount, string requestCO2, int factorCO2, string regExCO2, string serialPortName)
			: base(new List<string>() {"0403"}, new List<string>() {"6001"}, new List<string>() {"SNC1"}, serialPortName)
		{
			if (averagingCount <= 0)
			{
				throw new ArgumentException("Argument averagingCount must be larger than zero.");
			}

			this.averagingCount = averagingCount;

			this.requestCO2 = requestCO2;
			this.factorCO2 = factorCO2;
			
			// The pattern must define a named group CO2Conc; without it the group value is empty,
			// TryParse fails and no reading is ever accepted.
			regexCO2Concentration = new Regex(regExCO2);
		}

		#endregion

		#region --Public Properties--
		
		public double? ConcentrationCO2
		{
			get { lock(updatingDataLock) { return concentrationCO2; } }
		}

		#endregion

		#region --Public Methods--

		public string Calibrate()
		{
			var concentrationCO2 = ConcentrationCO2;

			// Check if connected
			if (concentrationCO2 == null)
			{
				return "Sensor not connected, calibration cannot be executed.";
			}

			// Check if calibration can go through
			if (concentrationCO2 > 2)
			{
				return "Sensor reading more than 1%, calibration cancelled.";
			}

			// Send command
			if (!Send("G"))
			{
				return "Error while communicating with sensor, calibration failed.";
			}

			// Done
			return null;
		}

		#endregion

		#region --SerialPortDeviceDriver Member Methods--

		protected override bool IncomingData(string data)
		{
			var matchCO2 = regexCO2Concentration.Match(data);

			int co2Conc;

			// Example: with factor 100, a match of 450 adds 4.5. A failed match or parse leaves
			// the last published average unchanged.
			if (matchCO2.Success && int.TryParse(matchCO2.Groups["CO2Conc"].Value, out co2Conc))
			{
				concentrationsCO2.Add((double)co2Conc / (double)factorCO2);

				// With averagingCount 3 and window 4.5, 4.6, 4.7, a new reading of 4.8 pushes out
				// 4.5, so the average covers only the last three values.
				if (concentrationsCO2.Count > averagingCount)
				{
					concentrationsCO2.RemoveAt(0);
				}

				lock (updatingDataLock)
				{
					concentrationCO2 = concentrationsCO2.Average();
				}
			}

			// The base always returns true, so lines that do not match never cause a disconnect.
			return base.IncomingData(data);
		}

		protected override void SendData()
		{
			// An empty request string sends nothing, so the driver only listens.
			if (requestCO2 != "")
			{
				Send(requestCO2);
			}
		}

		protected override void ClearData()
		{
			lock (updatingDataLock)
			{
				concentrationCO2 = null;
			}

			base.ClearData ();
		}

		#endregion
	}
}
