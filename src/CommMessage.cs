/*
 * Represents one request or reply as a command word plus an optional parameter string, and
 * converts it to and from a wire frame. The frame is a start byte, two ASCII hex checksum digits,
 * UTF-8 text and a stop byte. FormatBuffer builds the frame from Complete; ParseBuffer checks
 * framing and checksum, then splits the text back through the Complete setter. The ParameterAs*
 * properties read and write Parameter as typed values, mostly as ';'-separated lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Globalization;

namespace Lab.Pid.Instrument
{
	[DebuggerDisplay("Command = {Command}, Parameter = {Parameter}")]
	public class CommMessage
	{
		public const byte StartCharacter = (byte)'\x02';
		public const byte StopCharacter = (byte)'\x03';
		public const char DelimCharacter = ' ';

		#region Format

		/// <summary>
		/// At least five bytes are required, so a frame must carry one payload byte besides the
		/// start byte, the two checksum digits and the stop byte. The checksum is recomputed over
		/// bytes 3 to Length-2; for a 6-byte frame that is bytes 3 and 4. Every failure is reported
		/// as FormatException, which Transmit and TransmitSafe rely on.
		/// </summary>
		public static CommMessage ParseBuffer(byte[] buffer)
		{
			if (5 > buffer.Length)
			{
				string error = "Format failure for received message ( incomplete message )";
				throw new FormatException(error);
			}
			if (CommMessage.StartCharacter != buffer[0])
			{
				string error = "Format failure for received message ( start character missing )";
				throw new FormatException(error);
			}
			if (CommMessage.StopCharacter != buffer[buffer.Length - 1])
			{
				string error = "Format failure for received message ( stop character missing )";
				throw new FormatException(error);
			}
			byte checksumRead;
			try
			{
				// The two digits are read as characters, so bytes 0x30 0x31 ("01") give 0x01. A
				// non-hex digit throws and is rethrown showing the raw bytes.
				string temp = ((char)buffer[1]).ToString() + ((char)buffer[2]).ToString();
				checksumRead = byte.Parse(temp, NumberStyles.HexNumber);
			}
			catch (Exception)
			{
				string error = "Format failure for received message ( invalid checksum format ) ( read : "
					+ buffer[1].ToString("X2") + buffer[2].ToString("X2") + " )";
				throw new FormatException(error);
			}
			byte checksumCalc = CalcCheckSum(buffer, 3, buffer.Length - 4);
			if (checksumRead != checksumCalc)
			{
				string error = "Format failure for received message ( checksum calculation failure ) ( read : "
					+ checksumRead.ToString("X2") +
					", calc : " + checksumCalc.ToString("X2") + " )";
				throw new FormatException(error);
			}
			string complete = new string(Encoding.UTF8.GetChars(buffer, 3, buffer.Length - 4));
			return new CommMessage(complete);
		}
		/// <summary>
		/// Example: payload "ab" (0x61 0x62) gives checksum 0x01, framed as 02 '0' '1' 61 62 03.
		/// </summary>
		public static byte[] FormatBuffer(CommMessage msg)
		{
			byte[] commandSource = Encoding.UTF8.GetBytes(msg.Complete);
			// StartChar + ChecksumUpper + ChecksumLower + SourceLength + StopChar
			byte[] Result = new byte[1 + 1 + 1 + commandSource.Length + 1];
			string checksum = CalcCheckSum(commandSource, 0, commandSource.Length).ToString("X2");
			Array.Copy(commandSource, 0, Result, 3, commandSource.Length);
			Result[0] = CommMessage.StartCharacter;
			// Each checksum hex character is stored as its ASCII code, matching how ParseBuffer
			// reads it back.
			Result[1] = Convert.ToByte(checksum[0]);
			Result[2] = Convert.ToByte(checksum[1]);
			Result[Result.Length - 1] = CommMessage.StopCharacter;
			return Result;
		}
		/// <summary>
		/// Per byte: XOR, then add 1, wrapping at 256. For 0x61: 0^0x61=0x61, +1=0x62. For 0x62:
		/// 0x62^0x62=0, +1=0x01, so "ab" gives 0x01. The order matters: swapping XOR and increment
		/// gives a different sum. An empty range yields 0.
		/// </summary>
		public static byte CalcCheckSum(byte[] buffer, int offset, int count)
		{
			byte Result = 0x00;
			for (int i = offset; i < (offset + count); i++)
			{
				Result ^= buffer[i];
				Result++;
			}
			return Result;
		}

		#endregion
		#region Constructor

		public CommMessage()
		{
			this.Command = string.Empty;
			this.Parameter = string.Empty;
		}
		public CommMessage(CommMessage message)
		{
			this.Command = message.Command;
			this.Parameter = message.Parameter;
		}
		/// <summary>
		/// Splitting goes through the Complete setter, which leaves Parameter empty when the text
		/// has no space.
		/// </summary>
		public CommMessage(string complete)
		{
			this.Complete = complete;
		}
		public CommMessage(string command, string parameter)
		{
			this.Command = command;
			this.Parameter = parameter;
		}

		#endregion
		#region Properties

		public void Clear()
		{
			this.Command = string.Empty;
			this.Parameter = string.Empty;
		}
		/// <summary>
		/// Copies both strings into message; the Transmit overloads use this to hand results back
		/// to caller-owned objects.
		/// </summary>
		public void CopyTo(CommMessage message)
		{
			message.Command = this.Command;
			message.Parameter = this.Parameter;
		}
		public string Command { get; set; }
		public string Parameter { get; set; }

		#endregion
		#region Functions

		// "<Command><DelimCharacter><Parameter>
		public string Complete
		{
			get
			{
				// With an empty Parameter no delimiter is added, so ("ping", "") gives "ping" and
				// ("set", "5") gives "set 5".
				string Result = this.Command;
				if (false == (0 < this.Parameter.Length))
					return Result;
				Result += CommMessage.DelimCharacter;
				Result += this.Parameter;
				return Result;
			}
			set
			{
				this.Clear();
				// Splits at the first space only: "set a b" gives Command "set" and Parameter "a
				// b".
				int index = value.IndexOf(CommMessage.DelimCharacter);
				if (-1 == index)
				{
					this.Command = value;
				}
				else
				{
					this.Command = value.Substring(0, index);
					this.Parameter = value.Substring(index + 1);
				}
			}
		}
		public override string ToString()
		{
			return this.Complete;
		}
		/// <summary>
		/// Counts characters of Complete, not encoded UTF-8 bytes, and leaves out the four framing
		/// bytes.
		/// </summary>
		public int TransmitLength
		{
			get
			{
				return this.Complete.Length;
			}
		}

		#endregion
		#region Helper Functions

		/// <summary>
		/// Takes only the first ';'-separated item.
		/// </summary>
		public int ParameterAsInt
		{
			get { return int.Parse(ParameterAsStringArray[0], NumberFormatInfo.InvariantInfo); }
			set { Parameter = value.ToString(NumberFormatInfo.InvariantInfo); }
		}
		/// <summary>
		/// Parses every ';'-separated item with invariant digits. An empty Parameter splits into
		/// one empty item, so the getter then throws FormatException. The setter writes {1, 2, 3}
		/// as "1;2;3", and null leaves Parameter empty.
		/// </summary>
		public int[] ParameterAsIntArray
		{
			get
			{
				string[] psa = this.ParameterAsStringArray;
				int[] Result = new int[psa.Length];
				for (int i = 0; i < psa.Length; i++)
					Result[i] = int.Parse(psa[i], NumberFormatInfo.InvariantInfo);
				return Result;
			}
			set
			{
				Parameter = string.Empty;
				if (null == value)
					return;
				foreach (int i in value)
				{
					NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
					if (false == string.IsNullOrEmpty(Parameter))
						Parameter += ";";
					Parameter += i.ToString(nf);
				}
			}
		}
		/// <summary>
		/// Unlike the int forms, the uint getters and setters parse and format with the current
		/// culture.
		/// </summary>
		public uint ParameterAsUInt
		{
			get { return uint.Parse(ParameterAsStringArray[0]); }
			set { Parameter = value.ToString(); }
		}
		public uint[] ParameterAsUIntArray
		{
			get
			{
				string[] psa = this.ParameterAsStringArray;
				uint[] Result = new uint[psa.Length];
				for (int i = 0; i < psa.Length; i++)
					Result[i] = uint.Parse(psa[i]);
				return Result;
			}
			set
			{
				Parameter = string.Empty;
				if (null == value)
					return;
				foreach (uint i in value)
				{
					if (false == string.IsNullOrEmpty(Parameter))
						Parameter += ";";
					Parameter += i.ToString();
				}
			}
		}
		public float ParameterAsFloat
		{
			get
			{
				NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
				return float.Parse(ParameterAsStringArray[0], nf);
			}
			// Always written with five decimals: 1.5f becomes "1.50000".
			set
			{
				NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
				Parameter = string.Format(nf, "{0:F5}", value);
			}
		}
		public float[] ParameterAsFloatArray
		{
			get
			{
				NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
				string[] psa = this.ParameterAsStringArray;
				float[] Result = new float[psa.Length];
				for (int i = 0; i < psa.Length; i++)
					Result[i] = float.Parse(psa[i], nf);
				return Result;
			}
			set
			{
				Parameter = string.Empty;
				if (null == value)
					return;
				foreach (float i in value)
				{
					NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
					if (false == string.IsNullOrEmpty(Parameter))
						Parameter += ";";
					Parameter += string.Format(nf, "{0:F5}", i);
				}
			}
		}
		public double ParameterAsDouble
		{
			get
			{
				NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
				return double.Parse(ParameterAsStringArray[0], nf);
			}
			set
			{
				NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
				Parameter = string.Format(nf, "{0:F5}", value);
			}
		}
		public double[] ParameterAsDoubleArray
		{
			get
			{
				NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
				string[] psa = this.ParameterAsStringArray;
				double[] Result = new double[psa.Length];
				for (int i = 0; i < psa.Length; i++)
					Result[i] = double.Parse(psa[i], nf);
				return Result;
			}
			set
			{
				Parameter = string.Empty;
				if (null == value)
					return;
				foreach (double i in value)
				{
					NumberFormatInfo nf = NumberFormatInfo.InvariantInfo;
					if (false == string.IsNullOrEmpty(Parameter))
						Parameter += ";";
					Parameter += string.Format(nf, "{0:F5}", i);
				}
			}
		}
		public DateTime ParameterAsDateTime
		{
			// "none" reads as DateTime.MinValue. Any other text must match yyyy-MM-dd HH:mm:ss
			// exactly, or ParseExact throws.
			get
			{
				if ("none" == Parameter)
					return DateTime.MinValue;
				DateTimeFormatInfo df = DateTimeFormatInfo.InvariantInfo;
				string format = "yyyy-MM-dd HH:mm:ss";
				DateTime Result = DateTime.ParseExact(Parameter, format, df);
				return Result;
			}
			set
			{
				Parameter = value.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo);
			}
		}
		/// <summary>
		/// The getter splits on ';', so "a;;b" gives three items, including an empty one. The
		/// setter ignores null and leaves Parameter unchanged, whereas the typed array setters
		/// clear it.
		/// </summary>
		public string[] ParameterAsStringArray
		{
			get
			{
				return Parameter.Split(new char[] { ';' });
			}
			set
			{
				if (null == value)
					return;
				this.Parameter = String.Join(";", value);
			}
		}
		public bool ParameterAsBool
		{
			get
			{
				// Case-insensitive: "TRUE" gives true, while any other text, including "1", gives
				// false.
				bool Result = ("true" == this.Parameter.ToLower());
				return Result;
			}
			set
			{
				this.Parameter = (value ? "true" : "false");
			}
		}
		public bool[] ParameterAsBoolArray
		{
			get
			{
				string[] psa = this.ParameterAsStringArray;
				bool[] Result = new bool[psa.Length];
				for (int i = 0; i < psa.Length; i++)
					Result[i] = ("true" == psa[i].ToLower());
				return Result;
			}
			set
			{
				Parameter = string.Empty;
				if (null == value)
					return;
				foreach (bool i in value)
				{
					if (false == string.IsNullOrEmpty(Parameter))
						Parameter += ";";
					Parameter += (i ?"true" : "false");
				}
			}
		}
		/// <summary>
		/// The setter writes two uppercase hex digits, so 10 becomes "0A".
		/// </summary>
		public byte ParameterAsUInt8Hex
		{
			get
			{
				byte Result = byte.Parse(this.Parameter, NumberStyles.HexNumber);
				return Result;
			}
			set
			{
				this.Parameter = value.ToString("X2");
			}
		}
		public byte[] ParameterAsUInt8HexArray
		{
			get
			{
				string[] psa = this.ParameterAsStringArray;
				byte[] Result = new byte[psa.Length];
				for (int i = 0; i < psa.Length; i++)
					Result[i] = byte.Parse(psa[i], NumberStyles.HexNumber);
				return Result;
			}
		}
		public ushort ParameterAsUInt16Hex
		{
			get
			{
				ushort Result = ushort.Parse(this.Parameter, NumberStyles.HexNumber);
				return Result;
			}
		}
		public uint ParameterAsUInt32Hex
		{
			get
			{
				uint Result = uint.Parse(this.Parameter, NumberStyles.HexNumber);
				return Result;
			}
		}
		/// <summary>
		/// HexNumber parses the bit pattern, so "FFFF" gives -1 rather than an overflow.
		/// </summary>
		public short ParameterAsInt16Hex
		{
			get
			{
				short Result = short.Parse(this.Parameter, NumberStyles.HexNumber);
				return Result;
			}
		}
		public int ParameterAsInt32Hex
		{
			get
			{
				int Result = int.Parse(this.Parameter, NumberStyles.HexNumber);
				return Result;
			}
		}
		/// <summary>
		/// Reads consecutive hex pairs: "0A1B" gives {0x0A, 0x1B}. An odd trailing character is
		/// ignored, so "0A1" gives {0x0A}. Any invalid pair makes the whole result an empty array.
		/// </summary>
		public byte[] ParameterAsMemoryUInt8
		{
			get
			{
				try
				{
					List<byte> list = new List<byte>();
					int length = Parameter.Length;
					for (int i = 0; i < length - 1; i += 2)
					{
						string hex = Parameter.Substring(i, 2);
						list.Add(byte.Parse(hex, NumberStyles.HexNumber));
					}
					return list.ToArray();
				}
				catch { return new byte[] { }; }
			}
		}

		#endregion
	}
}
