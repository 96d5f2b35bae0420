/*
 * Provides the transport-independent half of a framed request/reply link. Subclasses supply the
 * seven Channel* primitives, and CommBase builds opening, closing, framing, locking and retries on
 * top of them. Create picks the subclass from the connection string's prefix, and Connections
 * lists candidates from both transports. A request flows Write → ChannelBufferReset →
 * ChannelWrite; Read then collects bytes up to a stop character and hands them to
 * CommMessage.ParseBuffer. Callers must Open first, because every transmit path checks IsOpen and
 * throws if the channel is closed; TransmitSafe wraps Transmit in up to three attempts.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Lab.Pid.Instrument
{
	public abstract class CommBase : IDisposable
	{
		#region abstract

		protected abstract void ChannelOpen();
		protected abstract void ChannelClose();
		protected abstract bool ChannelIsOpen();
		protected abstract void ChannelBufferReset();
		protected abstract void ChannelWrite(byte[] buffer);
		protected abstract byte ChannelReadByte();
		protected abstract string ChannelReadExisting();

		#endregion
		#region Static

		/// <summary>
		/// Lists USB location strings first, then serial port names, each in the form that Create
		/// accepts.
		/// </summary>
		public static List<string> Connections
		{
			get
			{
				List<string> Result = new List<string>();
				Result.AddRange(CommUsb.GetActiveConnections());
				Result.AddRange(CommSerial.GetActiveConnections());
				return Result;
			}
		}

		/// <summary>
		/// Milliseconds slept after opening, before and after closing, and after a transmit timeout
		/// before the exception is rethrown.
		/// </summary>
		public int DelayOpenClose = 100;

		#endregion
		#region Factory

		/// <summary>
		/// Matching is by case-sensitive prefix only: "COM3" gives CommSerial, "USB12" gives
		/// CommUsb, and anything else, such as "com3", throws.
		/// </summary>
		public static CommBase Create(string connection)
		{
			if (null == connection)
				throw new ArgumentNullException("connection");
			if (0 == connection.Length)
				throw new ArgumentException("Must not be empty", "connection");

			if (connection.StartsWith("COM"))	// example: COM1
				return new CommSerial(connection);
			if (connection.StartsWith("USB"))	// example: USB5900101 ( descriptor : 59 locid : 001 )
				return new CommUsb(connection);

			string error = "Connection string not supported ('" + connection + "')";
			throw new Exception(error);
		}

		#endregion
		#region properties

		public bool IsOpen
		{
			get { return ChannelIsOpen(); }
		}
		/// <summary>
		/// An already open channel is closed and reopened. Any failure, including the subclass's
		/// own exceptions, is rethrown as a plain Exception that names the connection and keeps the
		/// original as its inner exception.
		/// </summary>
		public void Open()
		{
			try
			{
				if (IsOpen)
					Close();
				ChannelOpen();
				Thread.Sleep(DelayOpenClose);
			}
			catch (Exception ex)
			{
				string nl = Environment.NewLine;
				string format = "Communication failure ({0})" + nl + ex.Message + nl + "   channel  : {0}";
				string buffer = string.Format(format, Connection);
				throw new Exception(buffer, ex);
			}
		}
		/// <summary>
		/// Any exception from the subclass is swallowed, so Close never throws and callers cannot
		/// tell whether the channel was released.
		/// </summary>
		public void Close()
		{
			try
			{
				Thread.Sleep(DelayOpenClose);
				ChannelClose();
				Thread.Sleep(DelayOpenClose);
				GC.WaitForPendingFinalizers();
			}
			catch { }
		}
		public void Dispose()
		{
			if (IsOpen)
				Close();
		}
		public TimeSpan LastTransmitTime
		{
			get;
			private set;
		}
		private string _Connection;
		public string Connection
		{
			get { return _Connection; }
			set { _Connection = value; }
		}
		private uint _BaudRate = 115200;
		public uint BaudRate
		{
			get { return _BaudRate; }
			set { _BaudRate = value; }
		}
		/// <summary>
		/// Milliseconds; the subclasses copy this into each byte read rather than only at open.
		/// </summary>
		private int _ReadTimeout = 1000; // default 1000ms
		public int DefaultReadTimeout
		{
			get { return 1000; } // default 1000ms
		}
		public int ReadTimeout
		{
			get { return _ReadTimeout; }
			set { _ReadTimeout = value; }
		}
		private int _WriteTimeout = 2000; // default 2000ms
		public int DefaultWriteTimeout
		{
			get { return 2000; } // default 2000ms
		}
		public int WriteTimeout
		{
			get { return _WriteTimeout; }
			set { _WriteTimeout = value; }
		}

		#endregion
		#region receive

		public string ReadExisting()
		{
			return ChannelReadExisting();
		}
		/// <summary>
		/// Bytes are read one at a time until the stop character arrives. A start character
		/// discards everything collected so far, so noise before a frame is dropped. Timeouts from
		/// ChannelReadByte propagate, and ParseBuffer throws FormatException on bad framing or
		/// checksum. rxmessage is cleared first, so on failure it is left empty.
		/// </summary>
		public void Read(CommMessage rxmessage)
		{
			rxmessage.Clear();
			List<byte> data = new List<byte>();
			byte temp;
			do
			{
				temp = ChannelReadByte();
				if (CommMessage.StartCharacter == temp)
					data.Clear();
				data.Add(temp);
			}
			while (CommMessage.StopCharacter != temp);
			CommMessage rx = CommMessage.ParseBuffer(data.ToArray());
			rx.CopyTo(rxmessage);
		}

		#endregion
		#region transmit

		public void Write(string text)
		{
			byte[] data = System.Text.Encoding.ASCII.GetBytes(text);
			// Pending input is discarded before sending, so Read only sees bytes that arrive after
			// this request.
			ChannelBufferReset();
			ChannelWrite(data);
		}
		public void Write(CommMessage msg)
		{
			byte[] frame = CommMessage.FormatBuffer(msg);
			ChannelBufferReset();
			ChannelWrite(frame);
		}

		/// <summary>
		/// Sends one framed message without resetting buffers or waiting for a reply. A
		/// TimeoutException from the channel is rethrown with the connection and message text.
		/// </summary>
		public void WriteNoAnswer(CommMessage txmessage)
		{
			if (false == this.IsOpen)
			{
				string nl = Environment.NewLine;
				string buffer;
				buffer = "Communication failure ({0})" + nl;
				buffer += "Operation not allowed while the connection is not open." + nl;
				buffer += "   channel  : {0}" + nl;
				buffer += "   transmit : {1}";
				string exceptionmessage = string.Format(buffer, this.Connection, txmessage);
				throw new Exception(exceptionmessage);
			}

			DateTime dt_start = DateTime.Now;
			try
			{
				while (true)
				{
					try
					{
						// Holding the lock keeps this write from interleaving with another
						// thread's Transmit on the same object.
						lock (this)
						{
							byte[] frame = CommMessage.FormatBuffer(txmessage);
							ChannelWrite(frame);
						}
						break;	// OK
					}
					catch (TimeoutException)
					{
						Thread.Sleep(DelayOpenClose);
						string nl = Environment.NewLine;
						string buffer;
						buffer = "Communication failure ({0})" + nl;
						buffer += "A time out occured during transmission" + nl;
						buffer += "   channel  : {0}" + nl;
						buffer += "   transmit : {1}";
						string exceptionmessage = string.Format(buffer, this.Connection, txmessage);
						throw new TimeoutException(exceptionmessage);
					}
					finally
					{
					}
				}
			}
			finally
			{
				// Set even when the write fails, so the time spent up to a timeout is still
				// recorded.
				LastTransmitTime = DateTime.Now - dt_start;
			}
		}
		public void Transmit(CommMessage txmessage, CommMessage rxmessage)
		{
			if (false == this.IsOpen)
			{
				string nl = Environment.NewLine;
				string buffer;
				buffer = "Communication failure ({0})" + nl;
				buffer += "Operation not allowed while the connection is not open." + nl;
				buffer += "   channel  : {0}" + nl;
				buffer += "   transmit : {1}" + nl;
				buffer += "   received : {2}";
				string exceptionmessage = string.Format(buffer, this.Connection, txmessage, rxmessage);
				throw new Exception(exceptionmessage);
			}
			DateTime dt_start = DateTime.Now;
			try
			{
				while (true)
				{
					try
					{
						// Write and Read share one lock so another thread's request cannot consume
						// this reply.
						lock (this)
						{
							Write(txmessage);
							Read(rxmessage);
						}
						break;	// OK
					}
					catch (TimeoutException)
					{
						Thread.Sleep(DelayOpenClose);
						string nl = Environment.NewLine;
						string buffer;
						buffer = "Communication failure ({0})" + nl;
						buffer += "A time out occured during transmission" + nl;
						buffer += "   channel  : {0}" + nl;
						buffer += "   transmit : {1}";
						string exceptionmessage = string.Format(buffer, this.Connection, txmessage);
						throw new TimeoutException(exceptionmessage);
					}
					finally
					{
					}
				}
			}
			finally
			{
				LastTransmitTime = DateTime.Now - dt_start;
			}

			// A reply whose command is "error" is raised as FormatException, the same type
			// ParseBuffer uses, so TransmitSafe retries it as well.
			if ("error" == rxmessage.Command)
			{
				string nl = Environment.NewLine;
				string buffer;
				buffer = "Communication failure ({0})" + nl;
				buffer += "An error message was received : {2}" + nl;
				buffer += "   channel  : {0}" + nl;
				buffer += "   transmit : {1}" + nl;
				buffer += "   received : {2}";
				string exceptionmessage = string.Format(buffer, this.Connection, txmessage , rxmessage);
				throw new FormatException(exceptionmessage);
			}
		}
		/// <summary>
		/// Works on copies so that message is overwritten with the reply only after Transmit
		/// succeeds.
		/// </summary>
		public void Transmit(CommMessage message)
		{
			CommMessage c = new CommMessage(message);
			CommMessage r = new CommMessage();
			this.Transmit(c, r);
			r.CopyTo(message);
		}

		/// <summary>
		/// Allows three attempts: the counter drops to 2, then 1, on the first two failures, and
		/// the third failure rethrows. Only timeouts and format errors are retried; others, such as
		/// IOException or the not-open error, leave at once. LastTransmitTime spans every attempt
		/// because dt_start is taken only once.
		/// </summary>
		public void TransmitSafe(CommMessage txmessage, CommMessage rxmessage)
		{
			int retry = 3;
			CommMessage c = new CommMessage(txmessage);
			CommMessage r = new CommMessage();
			DateTime dt_start = DateTime.Now;
			while (true)
			{
				try
				{
					this.Transmit(c, r);
					r.CopyTo(rxmessage);
					break;
				}
				catch (TimeoutException)
				{
					if (0 >= --retry)
						throw;
				}
				catch (FormatException)
				{
					if (0 >= --retry)
						throw;
				}
				finally
				{
					LastTransmitTime = DateTime.Now - dt_start;
				}
			}
		}
		public void TransmitSafe(CommMessage message)
		{
			CommMessage c = new CommMessage(message);
			CommMessage r = new CommMessage();
			this.TransmitSafe(c, r);
			r.CopyTo(message);
		}

		#endregion
	}
}
