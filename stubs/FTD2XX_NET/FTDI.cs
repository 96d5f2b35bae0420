// Stand-in for FTDI's D2XX .NET driver wrapper (namespace FTD2XX_NET, class FTDI), written from how
// CommUsb calls it. On Linux an FTDI chip shows up as a tty, so each device here is a tty path driven
// with System.IO.Ports. The device list is the environment variable FTD2XX_DEVICES:
// "locid,description,serialnumber,path" entries separated by ';', read at each call; unset means no
// devices.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace FTD2XX_NET
{
	/// <summary>
	/// One FTDI device channel, opened by location id.
	/// </summary>
	public class FTDI
	{
		#region types

		public enum FT_STATUS
		{
			FT_OK,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
		}
		public enum FT_FLOW_CONTROL
		{
			FT_FLOW_RTS_CTS,
		}
		[Flags]
		public enum FT_PURGE
		{
			FT_PURGE_RX = 1,
			FT_PURGE_TX = 2,
		}
		public class FT_DEVICE_INFO_NODE
		{
			public uint LocId;
			public string Description;
			public string SerialNumber;
			internal string Path;
		}

		#endregion
		#region private

		private SerialPort Port;

		private static List<FT_DEVICE_INFO_NODE> Devices()
		{
			List<FT_DEVICE_INFO_NODE> Result = new List<FT_DEVICE_INFO_NODE>();
			string setting = Environment.GetEnvironmentVariable("FTD2XX_DEVICES");
			if (string.IsNullOrEmpty(setting))
				return Result;
			foreach (string entry in setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = entry.Split(new char[] { ',' }, 4);
				FT_DEVICE_INFO_NODE node = new FT_DEVICE_INFO_NODE();
				node.LocId = uint.Parse(parts[0]);
				node.Description = parts[1];
				node.SerialNumber = parts[2];
				node.Path = parts[3];
				Result.Add(node);
			}
			return Result;
		}
		private FT_STATUS Run(Action action)
		{
			if (false == IsOpen)
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			try
			{
				action();
				return FT_STATUS.FT_OK;
			}
			catch (Exception)
			{
				return FT_STATUS.FT_IO_ERROR;
			}
		}

		#endregion
		#region device list

		public FT_STATUS GetNumberOfDevices(ref uint devcount)
		{
			devcount = (uint)Devices().Count;
			return FT_STATUS.FT_OK;
		}
		/// <summary>
		/// Fills the given array from the start with as many devices as it holds.
		/// </summary>
		public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
		{
			List<FT_DEVICE_INFO_NODE> devices = Devices();
			for (int i = 0; i < devicelist.Length && i < devices.Count; i++)
				devicelist[i] = devices[i];
			return FT_STATUS.FT_OK;
		}

		#endregion
		#region open and close

		public FT_STATUS OpenByLocation(uint location)
		{
			FT_DEVICE_INFO_NODE node = Devices().Find(n => location == n.LocId);
			if (null == node)
				return FT_STATUS.FT_DEVICE_NOT_FOUND;
			try
			{
				SerialPort port = new SerialPort(node.Path);
				port.Open();
				Port = port;
				return FT_STATUS.FT_OK;
			}
			catch (Exception)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
		}
		public bool IsOpen
		{
			get { return null != Port && Port.IsOpen; }
		}
		public FT_STATUS Close()
		{
			FT_STATUS Result = Run(() => Port.Close());
			Port = null;
			return Result;
		}

		#endregion
		#region settings

		public FT_STATUS SetBaudRate(uint baudrate)
		{
			return Run(() => Port.BaudRate = (int)baudrate);
		}
		public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flowcontrol, byte xon, byte xoff)
		{
			return Run(() => Port.Handshake = (FT_FLOW_CONTROL.FT_FLOW_RTS_CTS == flowcontrol) ? Handshake.RequestToSend : Handshake.None);
		}
		/// <summary>
		/// Timeouts in milliseconds for each Read and Write call.
		/// </summary>
		public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout)
		{
			return Run(() => { Port.ReadTimeout = (int)readtimeout; Port.WriteTimeout = (int)writetimeout; });
		}
		/// <summary>
		/// A tty hands each byte on as it arrives, so there is no latency timer to set.
		/// </summary>
		public FT_STATUS SetLatency(byte latency)
		{
			return Run(() => { });
		}
		public FT_STATUS Purge(FT_PURGE purgemask)
		{
			return Run(() =>
			{
				if (0 != (purgemask & FT_PURGE.FT_PURGE_RX))
					Port.DiscardInBuffer();
				if (0 != (purgemask & FT_PURGE.FT_PURGE_TX))
					Port.DiscardOutBuffer();
			});
		}

		#endregion
		#region transfer

		public FT_STATUS Write(byte[] buffer, int count, ref uint written)
		{
			uint done = 0;
			FT_STATUS Result = Run(() => { Port.Write(buffer, 0, count); done = (uint)count; });
			written = done;
			return Result;
		}
		/// <summary>
		/// Reads until count bytes have come or the read timeout has passed; a timeout is no error,
		/// read tells how many bytes came.
		/// </summary>
		public FT_STATUS Read(byte[] buffer, uint count, ref uint read)
		{
			uint done = 0;
			FT_STATUS Result = Run(() =>
			{
				try
				{
					while (done < count)
						done += (uint)Port.Read(buffer, (int)done, (int)(count - done));
				}
				catch (TimeoutException) { }
			});
			read = done;
			return Result;
		}
		public FT_STATUS Read(out string buffer, uint count, ref uint read)
		{
			byte[] bytes = new byte[count];
			FT_STATUS Result = Read(bytes, count, ref read);
			buffer = Encoding.ASCII.GetString(bytes, 0, (int)read);
			return Result;
		}
		public FT_STATUS GetRxBytesAvailable(ref uint count)
		{
			int available = 0;
			FT_STATUS Result = Run(() => available = Port.BytesToRead);
			count = (uint)available;
			return Result;
		}

		#endregion
	}
}
