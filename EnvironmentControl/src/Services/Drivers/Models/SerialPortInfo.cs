/*
 * Lists serial ports through a WMI query on Win32_PnPEntity filtered by a device class GUID. Each
 * entity becomes a COM name plus vendor ID, product ID and serial number taken from its
 * PNPDeviceID. Entities missing either ID, or without a (COMn) suffix in their Name, are dropped.
 * A ManagementException ends the scan and returns what was collected so far.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace EnvironmentControl.Services.Drivers.Models
{
	public class SerialPortInfo
	{
		#region --Constructors--

		private SerialPortInfo(string com, string vid, string pid, string serial)
		{
			this.COM = com;
			this.VID = vid;
			this.PID = pid;
			this.SN = serial;
		}

		#endregion

		#region --Public Properties--

		public string COM
		{
			get;
			set;
		}

		public string VID
		{
			get;
			set;
		}

		public string PID
		{
			get;
			set;
		}

		public string SN
		{
			get;
			set;
		}

		#endregion

		#region --Static Methods--

		public static List<SerialPortInfo> ListSerialPorts()
		{
			List<SerialPortInfo> serialPorts = new List<SerialPortInfo>();

			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", 
					"SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""); 

				foreach (var serialPort in mos.Get())
				{
					var currentSerialPort = ExtractSeialPortInfo((ManagementObject)serialPort);

					if (currentSerialPort != null)
					{
						serialPorts.Add(currentSerialPort);
					}
				}
			}
			catch (ManagementException)
			{
			}

			return serialPorts;
		}

		private static SerialPortInfo ExtractSeialPortInfo(ManagementObject serialPort)
		{
			string vendorID = null;
			string productID = null;
			string serialNumber = null;

			// The ID is split on plus, ampersand and backslash, and the first part seen after both
			// VID_ and PID_ becomes the serial number. Example: USB\VID_1234&PID_5678\ABC gives
			// 1234, 5678 and ABC.
			foreach (string part in ((string)serialPort["PNPDeviceID"]).Split('+', '&', '\\'))
			{
				if (part.StartsWith("VID_"))
				{
					vendorID = part.Substring(4);
				}
				else if (part.StartsWith("PID_"))
				{
					productID = part.Substring(4);
				}
				else if (vendorID != null && productID != null)
				{
					serialNumber = part;

					break;
				}
			}

			var serialInfo = (string)serialPort["Name"];
			// Example: a Name ending in (COM3) yields COM3; a Name with no such suffix leaves
			// comPort null and the entity is skipped.
			var m = new Regex(@".*\((?<COMPort>COM[0-9]+)\)");

			string comPort;

			if (m.Match(serialInfo).Success)
			{
				comPort = m.Match(serialInfo).Groups["COMPort"].Value;
			}
			else
			{
				comPort = null;
			}

			// The serial number may still be null here when no part follows the IDs; such a port
			// is kept but never matches a serial-number prefix.
			if (vendorID != null && productID != null && comPort != null)
			{
				return new SerialPortInfo(comPort, vendorID, productID, serialNumber);
			}

			return null;
		}

		#endregion
	}
}
