using EnvironmentControl.Services.Drivers.Models;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace EnvironmentControl.Services.Drivers
{
	/// <summary>
	/// Runs one background thread per device that polls, connects, disconnects and reads; the
	/// public Begin methods only set flags that the thread acts on.
	/// </summary>
	public class SerialPortDeviceDriver : IDisposable
	{
		#region --Private Member Variables--

		private Thread driverThread = null;
		private bool driverThreadTerminate = false;
		private bool driverThreadConnect = false;
		private bool driverThreadDisconnect = false;

		private HashSet<string> VIDs;
		private HashSet<string> PIDs;
		private List<string> SNs;

		private SerialPort serialPort;

		// Nullable type for string is acceptable and means no given serial COM port name
		private string serialPortName;

		// Locker for serial port write
		private object lockSerialWrite = new object();

		#endregion
		
		#region --Constructor(s)--

		public SerialPortDeviceDriver(List<string> VIDs, List<string> PIDs, List<string> SNs, string serialPortName)
		{
			if (VIDs == null || PIDs == null)
			{
				throw new ArgumentNullException();
			}

			this.VIDs = new HashSet<string>(VIDs);
			this.PIDs = new HashSet<string>(PIDs);
			
			this.SNs = SNs;

			this.serialPortName = serialPortName;
				
			// The thread starts from the constructor, so derived-class overrides can run before
			// the derived constructor has finished.
			if (driverThread == null)
			{
				// Spin up driver queue thread
				driverThread = new Thread(Run)
				{
					Priority = ThreadPriority.AboveNormal,
					IsBackground = true
				};

				driverThread.Start();
			}
		}

		#endregion

		#region --Public Propertes--

		/// <summary>
		/// Set only by the driver thread in Connect and Disconnect.
		/// </summary>
		public bool Connected { get; private set; }

		#endregion

		#region --Public Methods--

		public void BeginConnect()
		{
			driverThreadConnect = true;
		}

		public void BeginDisconnect()
		{
			driverThreadDisconnect = true;
		}

		#endregion

		#region --Data I/O Methods--

		protected virtual bool IncomingData(string data)
		{
			// Base class abstract method always return True, meaning even with unrecognized data or no data at all comms line is fine,
			// in derived classes this can be overridden per the driver specifications regarding the serial device it drives.
			return true;
		}

		protected virtual void ClearData()
		{
			// Base class empty, leave to derived classes
		}
		
		protected virtual void SendData()
		{
			// Base class empty, leave to derived classes
		}

		#endregion

		#region --Private Methods--
		/// <summary>
		/// Returns false when disconnected or when the write throws; every message gets CR LF
		/// appended. Writes are serialised because both the driver thread and callers on other
		/// threads send.
		/// </summary>
		public bool Send(string data)
		{
			if (!Connected)
			{
				return false;
			}

			try
			{
				lock (lockSerialWrite)
				{
					serialPort.Write(data + "\r\n");
				}
				
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Dispose()
		{
			if (driverThread != null)
			{
				// Then close connection to driver queue thread

				// Send termination command to thread
				driverThreadTerminate = true;

				// Wait 500 ms for driver queue thread to finish
				if (!driverThread.Join(500))
				{
					// The loop sees the terminate flag on its next pass; threads cannot be
					// aborted on .NET, so it is waited for.
					driverThread.Join();
				}
				
				driverThread = null;
			}
		}

		/// <summary>
		/// Each pass polls every 500 ms, handles connect and disconnect requests, reads at most one
		/// line, then sleeps 100 ms.
		/// </summary>
		private void Run()
		{
			DateTime lastQueryDT = DateTime.Now;

			while (!driverThreadTerminate)
			{
				if ((DateTime.Now - lastQueryDT).TotalMilliseconds > 500)
				{
					lastQueryDT = DateTime.Now;

					SendData();
				}

				if (driverThreadConnect)
				{
					driverThreadConnect = false;

					if (!Connected)
					{
						Connect();
					}
				}

				if (driverThreadDisconnect)
				{
					driverThreadDisconnect = false;

					if (Connected)
					{
						Disconnect();
					}
				}

				if (Connected)
				{
					string data;
					
					if (Read(out data))
					{
						if (data != null)
						{
							if (!IncomingData(data))
							{
								// Dispose of connection, most likely no information was received back.
								Disconnect();
							}
						}
					}
					else
					{
						// Dispose of connection, some sort of error during reading.
						Disconnect();
					}
				}

				// Sleep for 100 mS until next loop
				Thread.Sleep(100);
			}
			
			// Closes the port on the way out so ClearData runs and values go null.
			Disconnect();
		}

		private void Connect()
		{
			if (Connected)
			{
				return;
			}
			
			// Try detecting serial port by name or by probing
			string serialPortDetected;

			// A configured port name takes priority; otherwise the port is found by USB VID, PID
			// and serial number prefix.
			if (serialPortName != null)
			{
				serialPortDetected = serialPortName;
			}
			else
			{
				serialPortDetected = DetectSerialPort();
			}

			if (serialPortDetected == null)
			{
				return;
			}

			// Serial port found, try opening
			try
			{
				serialPort = new SerialPort(serialPortDetected, 
					9600, 
					Parity.None,
					8,
					StopBits.One)
				{
					ReadTimeout = 50
				};
				
				serialPort.Open();
				// Drops bytes buffered before opening so the first parsed line is fresh.
				serialPort.DiscardInBuffer();
			}
			catch (Exception)
			{
				// A failed open leaves Connected false, so another BeginConnect is needed to
				// retry.
				return;
			}

			Connected = true;
		}

		/// <summary>
		/// Tries to find COM port of device.
		/// </summary>
		/// <returns>COM port of device is detected; otherwise null</returns>
		private string DetectSerialPort()
		{
			var deviceList = SerialPortInfo.ListSerialPorts();
			
			foreach (var device in deviceList)
			{				
				// Check if VID PID combination is of interest
				if (VIDs.Contains(device.VID) && PIDs.Contains(device.PID))
				{
					// Now check if serial number prefix is of interest
					if (SNs != null)
					{
						foreach (var sn in SNs)
						{
							// The first device whose serial number starts with any listed prefix
							// wins.
							if (device.SN != null && device.SN.StartsWith(sn))
							{
								return device.COM;
							}
						}
					}
					else
					{
						// No serial number prefix given so igonore this for all the found VID PID combination
						return device.COM;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Errors while closing are ignored so state is always reset and data cleared.
		/// </summary>
		private void Disconnect()
		{
			try
			{
				serialPort?.Close();
				serialPort?.Dispose();
			}
			catch(Exception)
			{
				// Nothing we can do about this at this time
			}

			serialPort = null;

			Connected = false;

			ClearData();
		}

		private bool Read(out string data)
		{
			data = null;

			try
			{
				// Reads only once more than one byte is waiting, so a lone byte waits for the next
				// pass.
				if (serialPort.BytesToRead > 1)
				{
					data = serialPort.ReadLine(); // Note: ReadLine stops at removing '\n'

					return true;
				}
			}
			catch (TimeoutException)
			{
				return true;
			}
			catch (Exception)
			{
				return false;
			}

			// No bytes received, consider this OK
			return true;
		}

		#endregion
	}
}
