/*
 * Holds the JSON settings for the gas hardware. The CO2 and O2 sensors each get a driver name, a
 * request string, a regex and an integer factor, and the valve block gets a driver name. Each of
 * the three devices also has a COM port name that defaults to null.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings;
using System.ComponentModel;
using System.Reflection;

namespace EnvironmentControl.Models.Settings
{
	public class ApplicationSettings : IApplicationSettings
	{
		#region --Public Properties--

		[JsonRequired]
		public string DriverCO2Sensor { get; set; }

		[JsonRequired]
		public string RequestCO2 { get; set; }

		[JsonRequired]
		public string RegExCO2 { get; set; }

		[JsonRequired]
		public int FactorCO2 { get; set; }

		[DefaultValue(null)]
		public string COMCO2 { get; set; }


		[JsonRequired]
		public string DriverO2Sensor { get; set; }

		[JsonRequired]
		public string RequestO2 { get; set; }

		[JsonRequired]
		public string RegExO2 { get; set; }

		[JsonRequired]
		public int FactorO2 { get; set; }

		[DefaultValue(null)]
		public string COMO2 { get; set; }


		[JsonRequired]
		public string DriverGasValveBlock { get; set; }

		[DefaultValue(null)]
		public string COMGasValveBlock { get; set; }

		/// <summary>
		/// Version has no setter and no backing field, so it is read from the entry assembly's
		/// version each time it is read.
		/// </summary>
		[JsonRequired]
		public string Version { get { return Assembly.GetEntryAssembly().GetName().Version.ToString(); } }

		#endregion
	}
}
