/*
 * Same polling and averaging scheme as the CO2 driver, but for O2. The named group O2Conc is
 * parsed as a floating-point number with the invariant culture, so a dot is the decimal separator.
 * IncomingData returns true for every line, so unparsable input never drops the connection, and
 * ClearData nulls the published average on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EnvironmentControl.Services.Drivers
{
	public class GasSensorDriverSNO1 : SerialPortDeviceDriver
	{
		#region --Private Member Variables--

		private List<double> concentrationsO2 = new List<double>();

		private double? concentrationO2 = null;

		private int averagingCount;

		private string requestO2;
		private int factorO2;

		private Regex regexO2Concentration;

		// Lock to guard updating of value (reading thread updates value when value is valid and outside thread set value to null after I/O or calibration has gone bad)
		private object updatingDataLock = new object();

		#endregion

		#region --Constructor(s)--

		public GasSensorDriverSNO1(int averagingCount, string requestO2, int factorO2, string regExO2, string serialPortName)
			: base(new List<string>() {"0403"}, new List<string>() {"6001"}, new List<string>() {"SNO1"}, serialPortName)
		{
			if (averagingCount <= 0)
			{
				throw new ArgumentException("Argument averagingCount must be larger than zero.");
			}

			this.averagingCount = averagingCount;

			this.requestO2 = requestO2;
			this.factorO2 = factorO2;

			regexO2Concentration = new Regex(regExO2);
		}

		#endregion

		#region --Public Properties--

		public double? ConcentrationO2
		{
			get { lock(updatingDataLock) { return concentrationO2; } }
		}

		#endregion

		#region --SerialPortDeviceDriver Member Methods--

		protected override bool IncomingData(string data)
		{
			var matchO2 = regexO2Concentration.Match(data);
			
			double o2Conc;

			if (matchO2.Success && double.TryParse(matchO2.Groups["O2Conc"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out o2Conc))
			{
				// Example: with factor 10, a match of 209 adds 20.9. The division is in double, so
				// a factor of 0 gives infinity rather than an exception.
				concentrationsO2.Add(o2Conc / factorO2);

				// Keeps at most averagingCount values by dropping the oldest, so the average
				// covers only the latest readings.
				if (concentrationsO2.Count > averagingCount)
				{
					concentrationsO2.RemoveAt(0);
				}

				lock (updatingDataLock)
				{
					concentrationO2 = concentrationsO2.Average();
				}
			}

			return true;
		}
		
		protected override void SendData()
		{
			// An empty request string sends nothing on each poll, leaving the driver to only read.
			if (requestO2 != "")
			{
				Send(requestO2);
			}
		}

		protected override void ClearData()
		{
			lock (updatingDataLock)
			{
				concentrationO2 = null;
			}

			base.ClearData ();
		}

		#endregion
	}
}
