/*
 * Checks the frame layout of CommMessage, the reasons ParseBuffer gives for rejecting a frame, how
 * message text splits into a command and a parameter, and the typed parameter conversions,
 * including that they do not depend on the current culture.
 */
using System;
using System.Globalization;
using System.Text;
using Lab.Pid.Instrument;

namespace Lab.Pid.Instrument.Tests
{
	public class CommMessageTests
	{
		#region framing

		[Fact]
		public void FormatAndParseBuffer()
		{
			// "ab" becomes STX, two ASCII checksum digits, the payload bytes and ETX. The checksum
			// taken over offset 3 and length 2, which is the payload, is 0x01, matching the digits
			// "01".
			byte[] frame = CommMessage.FormatBuffer(new CommMessage("ab"));
			Assert.Equal(new byte[] { 0x02, (byte)'0', (byte)'1', 0x61, 0x62, 0x03 }, frame);
			Assert.Equal(0x01, CommMessage.CalcCheckSum(frame, 3, 2));
			Assert.Equal("ab", CommMessage.ParseBuffer(frame).Complete);
		}

		/// <summary>
		/// Each row breaks exactly one rule: the frame is too short, the first byte is not STX, the
		/// last byte is not ETX, a checksum digit is not hex, or the checksum "02" does not match
		/// the computed 01.
		/// </summary>
		[Theory]
		[InlineData("\x02" + "01a", "incomplete message")]
		[InlineData("x01ab\x03", "start character missing")]
		[InlineData("\x02" + "01abx", "stop character missing")]
		[InlineData("\x02" + "0Gab\x03", "invalid checksum format")]
		[InlineData("\x02" + "02ab\x03", "checksum calculation failure")]
		public void ParseBufferRejects(string frame, string reason)
		{
			FormatException ex = Assert.Throws<FormatException>(() => CommMessage.ParseBuffer(Encoding.ASCII.GetBytes(frame)));
			Assert.Contains(reason, ex.Message);
		}

		#endregion
		#region message text

		[Fact]
		public void CompleteSplitsAtFirstSpaceAndDropsEmptyParameter()
		{
			// Only the first space splits. A trailing space leaves an empty parameter, and
			// Complete then drops the space.
			CommMessage msg = new CommMessage("set a b");
			Assert.Equal("set", msg.Command);
			Assert.Equal("a b", msg.Parameter);
			msg = new CommMessage("cmd ");
			Assert.Equal("cmd", msg.Command);
			Assert.Equal("", msg.Parameter);
			Assert.Equal("cmd", msg.Complete);
		}

		[Fact]
		public void ParameterConversions()
		{
			CommMessage msg = new CommMessage();
			// Arrays are joined with ';', and ParameterAsInt reads "1;-2;3" as 1. Floats and
			// doubles are written with five decimals, and only "TRUE" is true. An unparsable date
			// gives MinValue. Memory is read in hex pairs: "0A0B0" drops its odd last digit, and
			// an invalid pair such as "ZZ" empties the whole result.
			msg.ParameterAsIntArray = new int[] { 1, -2, 3 };
			Assert.Equal("1;-2;3", msg.Parameter);
			Assert.Equal(1, msg.ParameterAsInt);
			msg.ParameterAsFloat = 1.5f;
			Assert.Equal("1.50000", msg.Parameter);
			msg.ParameterAsDoubleArray = new double[] { 0.25, 2 };
			Assert.Equal("0.25000;2.00000", msg.Parameter);
			Assert.Equal(new double[] { 0.25, 2 }, msg.ParameterAsDoubleArray);
			msg.Parameter = "TRUE";
			Assert.True(msg.ParameterAsBool);
			msg.Parameter = "yes";
			Assert.False(msg.ParameterAsBool);
			msg.Parameter = "none";
			Assert.Equal(DateTime.MinValue, msg.ParameterAsDateTime);
			msg.ParameterAsUInt8Hex = 0x0A;
			Assert.Equal("0A", msg.Parameter);
			msg.Parameter = "1F";
			Assert.Equal(0x1F, msg.ParameterAsInt32Hex);
			msg.Parameter = "0A0B0";
			Assert.Equal(new byte[] { 0x0A, 0x0B }, msg.ParameterAsMemoryUInt8);
			msg.Parameter = "0AZZ";
			Assert.Empty(msg.ParameterAsMemoryUInt8);
		}

		[Theory]
		[InlineData("fi-FI")]
		[InlineData("th-TH")]
		[InlineData("sv-SE")]
		[InlineData("ar-SA")]
		public void ParameterTextIgnoresCulture(string culture)
		{
			// These cultures format dates or negative numbers differently from the invariant
			// culture. The culture is restored in finally so later tests run under the original
			// one.
			CultureInfo current = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo(culture);
			try
			{
				CommMessage msg = new CommMessage();
				msg.ParameterAsDateTime = new DateTime(2026, 12, 14, 10, 11, 12);
				Assert.Equal("2026-12-14 10:11:12", msg.Parameter);
				Assert.Equal(new DateTime(2026, 12, 14, 10, 11, 12), msg.ParameterAsDateTime);
				msg.ParameterAsInt = -5;
				Assert.Equal("-5", msg.Parameter);
				Assert.Equal(-5, msg.ParameterAsInt);
				msg.ParameterAsIntArray = new int[] { -5, 6 };
				Assert.Equal("-5;6", msg.Parameter);
				Assert.Equal(new int[] { -5, 6 }, msg.ParameterAsIntArray);
			}
			finally
			{
				CultureInfo.CurrentCulture = current;
			}
		}

		#endregion
	}
}
