/*
 * Implements the CommBase channel primitives on an FTDI USB device addressed by a decimal location
 * id from a "USB<digits>" connection string. GetActiveConnections and its filtered variants
 * enumerate devices and build strings in that same form, which ChannelOpen parses back. ConfigData
 * turns a NUL-terminated XML block into a baud rate and falls back to its default on any error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using FTD2XX_NET;
using System.Xml;

namespace Lab.Pid.Instrument
{
	public class CommUsb : CommBase
	{
		#region private

		public readonly FTDI UsbChannel = new FTDI();

		public class ConfigData
		{
			public int Baudrate = 460800;

			#region Serialization

			/// <summary>
			/// Text stops at the first NUL character. Any decode, XML or parse failure, or a
			/// missing root/baudrate node, returns a ConfigData with the default 460800.
			/// </summary>
			public static ConfigData FromBytes(byte[] bytes)
			{
				try
				{
					List<char> cs = new List<char>();
					foreach (char b in Encoding.UTF8.GetString(bytes))
					{
						if ('\x00' == b) // Terminator
							break;
						cs.Add(b);
					}
					XmlDocument doc = new XmlDocument();
					// With no resolver set, external references in the document are not fetched.
					doc.XmlResolver = null;
					doc.LoadXml(new string(cs.ToArray()));
					ConfigData Result = new ConfigData();
					Result.Baudrate = int.Parse(doc.SelectSingleNode("root/baudrate").InnerText);
					return Result;
				}
				catch { return new ConfigData(); }
			}

			#endregion
		}

		protected override void ChannelOpen()
		{
			if (false == this.Connection.StartsWith("USB"))
			{
				string error = "Connection string not supported ('" + Connection + "')";
				throw new Exception(error);
			}

			// Keeps only the leading decimal digits after "USB": "USB12x" gives 12. With no
			// digits, uint.Parse throws, and Open rewraps the exception.
			string locid = this.Connection.Replace("USB", "");
			string locscan = string.Empty;
			foreach (char c in locid)
			{
				if (false == char.IsNumber(c))
					break;
				locscan += c;
			}
			uint LocId = uint.Parse(locscan);
			FTDI.FT_STATUS status = this.UsbChannel.OpenByLocation(LocId);
			if (FTDI.FT_STATUS.FT_OK != status)
			{
				string nl = Environment.NewLine;
				string format = "Communication failure ({0})" + nl + "Open USB channel by location id failed." + nl + "   channel  : {0}" + nl + "   location : {1}";
				string buffer = string.Format(format, this.Connection, LocId);
				throw new Exception(buffer);
			}
			// Configures the opened device with the base BaudRate, RTS/CTS flow control, 1000 ms
			// timeouts and zero latency.
			this.UsbChannel.SetBaudRate(this.BaudRate);
			this.UsbChannel.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0, 0);
			this.UsbChannel.SetTimeouts(1000, 1000);
			this.UsbChannel.SetLatency(0);
		}
		protected override void ChannelClose()
		{
			if (false == this.UsbChannel.IsOpen)
				return;
			this.UsbChannel.Close();
		}
		protected override bool ChannelIsOpen()
		{
			return UsbChannel.IsOpen;
		}
		protected override void ChannelBufferReset()
		{
			this.UsbChannel.Purge(FTDI.FT_PURGE.FT_PURGE_RX|FTDI.FT_PURGE.FT_PURGE_TX);
		}
		protected override void ChannelWrite(byte[] buffer)
		{
			uint written = 0;
			FTDI.FT_STATUS ret = this.UsbChannel.Write(buffer, buffer.Length, ref written);
			if (FTDI.FT_STATUS.FT_OK == ret && buffer.Length == written)
				return;
			// Every non-OK write status, and a write that sent only part of the buffer, becomes
			// TimeoutException so CommBase's timeout handling picks it up.
			throw new TimeoutException();
		}
		/// <summary>
		/// Polls for a single byte until one arrives. If ReadTimeout milliseconds pass from the
		/// start of the call, it throws TimeoutException. A non-OK driver status becomes
		/// IOException, which TransmitSafe does not retry.
		/// </summary>
		protected override byte ChannelReadByte()
		{
			byte[] buffer = new byte[1];
			DateTime dtMax = DateTime.Now.AddMilliseconds(ReadTimeout);
			uint count = 0;
			FTDI.FT_STATUS ret;
			do
			{
				if (DateTime.Now > dtMax) throw new TimeoutException();
				count = 0;
				ret = UsbChannel.Read(buffer, 1/*bytesToRead*/, ref count);
				if(FTDI.FT_STATUS.FT_OK != ret)
					throw new IOException();
			}
			while (0 == count);
			return buffer[0];
		}
		protected override string ChannelReadExisting()
		{
			// Reads as many bytes as the driver reports available and returns them as a string.
			string buffer = string.Empty;
			uint count = 1;
			this.UsbChannel.GetRxBytesAvailable(ref count);
			uint count_read = 0;
			this.UsbChannel.Read(out buffer, count, ref count_read);
			return buffer;
		}

		#endregion
		#region Static

		public static List<string> GetActiveConnections()
		{
			FTDI ftdi = new FTDI();
			uint devCount = 0;
			ftdi.GetNumberOfDevices(ref devCount);

			// Allocate storage for device info list
			FTDI.FT_DEVICE_INFO_NODE[] devList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
			ftdi.GetDeviceList(devList);

			List<string> Result = new List<string>();
			foreach (FTDI.FT_DEVICE_INFO_NODE n in devList)
			{
				// The location id is written in decimal, the form ChannelOpen parses back.
				Result.Add("USB" + n.LocId);
			}
			return Result;
		}
		/// <summary>
		/// Uses the same enumeration but keeps only devices whose description equals the argument
		/// exactly.
		/// </summary>
		public static List<string> GetActiveConnectionsByDescription(string description)
		{
			FTDI ftdi = new FTDI();
			uint devCount = 0;
			ftdi.GetNumberOfDevices(ref devCount);

			// Allocate storage for device info list
			FTDI.FT_DEVICE_INFO_NODE[] devList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
			ftdi.GetDeviceList(devList);

			List<string> Result = new List<string>();
			foreach (FTDI.FT_DEVICE_INFO_NODE n in devList)
			{
				if(description == n.Description)
					Result.Add("USB" + n.LocId);
			}
			return Result;
		}
		/// <summary>
		/// Uses the same enumeration but keeps only devices whose serial number equals the argument
		/// exactly.
		/// </summary>
		public static List<string> GetActiveConnectionsBySerialnumber(string serialnumber)
		{
			FTDI ftdi = new FTDI();
			uint devCount = 0;
			ftdi.GetNumberOfDevices(ref devCount);

			// Allocate storage for device info list
			FTDI.FT_DEVICE_INFO_NODE[] devList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
			ftdi.GetDeviceList(devList);

			List<string> Result = new List<string>();
			foreach (FTDI.FT_DEVICE_INFO_NODE n in devList)
			{
				if(serialnumber == n.SerialNumber)
					Result.Add("USB" + n.LocId);
			}
			return Result;
		}

		#endregion
		#region Constructor

		/// <summary>
		/// Leaves Connection unset and BaudRate at the base default.
		/// </summary>
		public CommUsb()
		{
		}
		public CommUsb(string connection)
		{
			this.BaudRate = 460800;
			this.Connection = connection;
		}

		#endregion
	}
}
