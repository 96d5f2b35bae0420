/*
 * Checks how CommBase picks and opens a channel, how USB config bytes give a baud rate, and how
 * messages are exchanged. The exchange tests run against StandIn pseudo-terminals, which answer
 * only the commands they were given.
 */
using System;
using System.Text;
using Lab.Pid.Instrument;
using LabPid;

namespace Lab.Pid.Instrument.Tests
{
	public class CommBaseTests
	{
		/// <summary>
		/// Counts the frames the library writes to the channel.
		/// </summary>
		private class CountingSerial : CommSerial
		{
			public int Writes;

			public CountingSerial(string connection) : base(connection) { }

			/// <summary>
			/// Counts each frame before it is passed on, so writes that later get an error reply
			/// are counted too.
			/// </summary>
			protected override void ChannelWrite(byte[] buffer)
			{
				Writes++;
				base.ChannelWrite(buffer);
			}
		}

		#region Create and Open

		[Fact]
		public void CreatePicksChannelByPrefix()
		{
			// The connection prefix decides the class: "COM" gives CommSerial and "USB" gives
			// CommUsb. Null, empty and unknown prefixes each throw a different exception type.
			Assert.IsType<CommSerial>(CommBase.Create("COM7"));
			Assert.IsType<CommUsb>(CommBase.Create("USB5900101"));
			Assert.Throws<ArgumentNullException>(() => CommBase.Create(null));
			Assert.Throws<ArgumentException>(() => CommBase.Create(""));
			Exception ex = Assert.Throws<Exception>(() => CommBase.Create("LPT1"));
			Assert.Contains("not supported", ex.Message);
		}

		/// <summary>
		/// An empty reason matches any message, so those rows check only the "Communication failure
		/// (...)" prefix. USB4242 is not in the FTD2XX_DEVICES list, so opening it by location id
		/// fails.
		/// </summary>
		[Theory]
		[InlineData("COM_none", "")]
		[InlineData("USB", "")]
		[InlineData("USB4242", "Open USB channel by location id failed.")]
		public void OpenOfMissingChannelThrows(string connection, string reason)
		{
			using (CommBase c = CommBase.Create(connection))
			{
				Exception ex = Assert.Throws<Exception>(() => c.Open());
				Assert.StartsWith("Communication failure (" + connection + ")", ex.Message);
				Assert.Contains(reason, ex.Message);
			}
		}

		/// <summary>
		/// Trailing NUL bytes are accepted. Text without a baudrate element, here unfinished XML,
		/// yields 460800.
		/// </summary>
		[Theory]
		[InlineData("<root><baudrate>115200</baudrate></root>", 115200)]
		[InlineData("<root><baudrate>115200</baudrate></root>\0\0\0", 115200)]
		[InlineData("<root><rate>115200", 460800)]
		public void ConfigDataFromBytes(string text, int baudrate)
		{
			Assert.Equal(baudrate, CommUsb.ConfigData.FromBytes(Encoding.UTF8.GetBytes(text)).Baudrate);
		}

		#endregion
		#region exchange

		[Fact]
		public void TransmitNeedsOpenChannel()
		{
			using (CommBase c = CommBase.Create("COM_closed"))
			{
				Exception ex = Assert.Throws<Exception>(() => c.Transmit(new CommMessage("name ?")));
				Assert.Contains("not open", ex.Message);
			}
		}

		[Fact]
		public void ErrorReplyThrowsAndTransmitSafeTriesThreeTimes()
		{
			// This StandIn knows only "name", so "serial ?" gets the "error" reply, and Transmit
			// turns that into a FormatException. Writes is reset so that the count of 3 covers
			// only the TransmitSafe attempts.
			using (StandIn standin = new StandIn("COM_error", "name=Bench"))
			using (CountingSerial c = new CountingSerial(standin.Link))
			{
				c.Open();
				Assert.Throws<FormatException>(() => c.Transmit(new CommMessage("serial ?")));
				c.Writes = 0;
				Assert.Throws<FormatException>(() => c.TransmitSafe(new CommMessage("serial ?")));
				Assert.Equal(3, c.Writes);
			}
		}

		[Fact]
		public void WriteNoAnswerThenRead()
		{
			using (StandIn standin = new StandIn("COM_read", "name=Bench"))
			using (CommBase c = CommBase.Create(standin.Link))
			{
				c.Open();
				// The frame is only sent here. The following Read fetches the reply, whose
				// Complete joins the command and the parameter with a space.
				c.WriteNoAnswer(new CommMessage("name ?"));
				CommMessage rx = new CommMessage();
				c.Read(rx);
				Assert.Equal("name Bench", rx.Complete);
			}
		}

		#endregion
	}
}
