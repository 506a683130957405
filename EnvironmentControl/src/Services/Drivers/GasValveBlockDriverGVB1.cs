/*
 * Drives a gas valve block through the base serial driver. Each poll sends S, and each reply line
 * of the form CO2 n N2 n LID 0 or 1 updates the CO2 flow, N2 flow and lid state together.
 * SetCO2Flow and SetN2Flow clamp a percentage to 0 to 100 and send it multiplied by 100, and send
 * nothing while disconnected.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace EnvironmentControl.Services.Drivers
{
	public class GasValveBlockDriverGVB1 : SerialPortDeviceDriver
	{
		#region --Private Member Varriables--

		/// <summary>
		/// The pattern is not anchored, so extra text before or after the expected reply still
		/// matches.
		/// </summary>
		private Regex regexParseData = new Regex("CO2 (?<CO2>[0-9]+) N2 (?<N2>[0-9]+) LID (?<LID>[0-9]+)");

		int? flowCO2 = null;
		int? flowN2 = null;
		bool? lidStatus = null;

		// Lock to guard modifications done on Serial Port read thread
		private object updatingDataLock = new object();

		#endregion

		#region --Constructor(s)--

		/// <summary>
		/// A null serial-number list makes auto-detection accept the first port whose vendor and
		/// product IDs are both in these lists.
		/// </summary>
		public GasValveBlockDriverGVB1(string serialPortName)
			: base(new List<string>() {"2A03", "2341"}, new List<string>() {"0043"}, null, serialPortName)
		{
		}

		#endregion

		#region --Public Properties--

		public int? FlowCO2 { get { return flowCO2; } }

		public int? FlowN2 { get { return flowN2; } }

		public bool? LidStatus { get { return lidStatus; } }

		#endregion

		#region --Public Methods--

		public void SetCO2Flow(double flowCO2)
		{
			if (flowCO2 > 100)
				flowCO2 = 100;
			if (flowCO2 < 0)
				flowCO2 = 0;

			if (Connected)
				Send("CO2 " + Math.Round(flowCO2 * 100, 0).ToString());
		}

		public void SetN2Flow(double flowN2)
		{
			if (flowN2 > 100)
				flowN2 = 100;
			if (flowN2 < 0)
				flowN2 = 0;

			if (Connected)
				Send("N2 " + Math.Round(flowN2 * 100, 0).ToString());
		}

		#endregion

		#region --SerialPortDeviceDriver Member Methods--

		protected override bool IncomingData(string data)
		{
			// Parse the output to match the expected output regular expression,
			// if it does match we know the data has been received completely.

			var match = regexParseData.Match(data);

			int tmpCO2;
			int tmpN2;
			int tmpLid;

			// A lid value other than 0 or 1, or any line that fails to parse, nulls all three
			// values. The sensor drivers, by contrast, keep their last reading.
			if (match.Success &&
				int.TryParse(match.Groups["CO2"].Value, out tmpCO2) &&
				int.TryParse(match.Groups["N2"].Value, out tmpN2) &&
				int.TryParse(match.Groups["LID"].Value, out tmpLid) &&
				(tmpLid == 0 || tmpLid == 1))
			{
				// Guard modification of updated properties with lock.
				lock (updatingDataLock)
				{
					flowCO2 = tmpCO2;
					flowN2 = tmpN2;
					lidStatus = tmpLid == 1;
				}
			}
			else // Something wrong, set all data to null's
			{
				lock (updatingDataLock)
				{
					flowCO2 = null;
					flowN2 = null;
					lidStatus = null;
				}
			}

			// Always true, so the base driver never disconnects because of a reply it could not
			// parse.
			return true;
		}

		protected override void ClearData()
		{
			flowCO2 = null;
			flowN2 = null;
			lidStatus = null;
		}

		protected override void SendData()
		{
			Send("S");
		}

		#endregion
	}
}
