/*
 * Implements the CommBase channel primitives on a SerialPort set to 8 data bits, one stop bit, no
 * parity and no handshake.
 */
using System.Collections.Generic;
using System.IO.Ports;
using FTD2XX_NET;

namespace Lab.Pid.Instrument
{
	public class CommSerial : CommBase
	{
		#region private

		private SerialPort SerialChannel = new SerialPort();

		/// <summary>
		/// All settings are applied before Open; the port name comes from Connection, such as
		/// "COM3".
		/// </summary>
		protected override void ChannelOpen()
		{
			SerialChannel.PortName = Connection;
			SerialChannel.BaudRate = (int)this.BaudRate;
			SerialChannel.DataBits = 8;
			SerialChannel.StopBits = StopBits.One;
			SerialChannel.Parity = Parity.None;
			SerialChannel.Handshake = Handshake.None;
			SerialChannel.WriteTimeout = this.WriteTimeout;
			SerialChannel.WriteBufferSize = 65536;
			SerialChannel.ReadTimeout = this.ReadTimeout;
			SerialChannel.ReadBufferSize = 65536;
			SerialChannel.Open();
		}
		protected override void ChannelClose()
		{
			if (false == SerialChannel.IsOpen)
				return;
			SerialChannel.Close();
		}
		protected override bool ChannelIsOpen()
		{
			return SerialChannel.IsOpen;
		}
		protected override void ChannelBufferReset()
		{
			// ReadExisting reads and drops any pending input; DiscardOutBuffer drops unsent
			// output.
			this.SerialChannel.ReadExisting();
			this.SerialChannel.DiscardOutBuffer();
		}
		protected override void ChannelWrite(byte[] buffer)
		{
			// Timeouts are reapplied on each call, so changing WriteTimeout or ReadTimeout after
			// opening takes effect.
			SerialChannel.WriteTimeout = WriteTimeout;
			SerialChannel.Write(buffer, 0, buffer.Length);
		}
		protected override byte ChannelReadByte()
		{
			SerialChannel.ReadTimeout = ReadTimeout;
			return (byte)SerialChannel.ReadByte();
		}
		protected override string ChannelReadExisting()
		{
			return SerialChannel.ReadExisting();
		}

		#endregion
		#region Static

		public static List<string> GetActiveConnections()
		{
			List<string> Result = new List<string>();
			Result.AddRange(SerialPort.GetPortNames());
			return Result;
		}

		#endregion
		#region Constructor

		/// <summary>
		/// Defaults to port COM1.
		/// </summary>
		public CommSerial()
			: this("COM1")
		{
		}
		public CommSerial(string connection)
		{
			this.BaudRate = 115200;
			this.Connection = connection;
		}

		#endregion
	}
}
