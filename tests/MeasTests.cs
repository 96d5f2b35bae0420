/*
 * Tests MeasRow lookup, replacement and appending by name, and prefix filtering. Also tests
 * MeasValue text, its numeric conversions with their fallback to zero, value equality and cloning,
 * the handling of a null value, and integer parsing under a non-invariant culture.
 */
using System;
using System.Globalization;
using Lab.Pid.Instrument;

namespace Lab.Pid.Instrument.Tests
{
	public class MeasTests
	{
		#region MeasRow

		[Fact]
		public void RowByName()
		{
			MeasValue temp = new MeasValue("pid.temp", "23.5", "°C", "ok");
			MeasRow row = new MeasRow("meas", new MeasValue("pid.result", "1.25", "ppm", "ok"), temp);
			Assert.Same(temp, row["pid.temp"]);
			// An unknown name throws instead of returning null.
			Exception ex = Assert.Throws<Exception>(() => row["missing"]);
			Assert.Equal("Measrow contains no item named 'missing'", ex.Message);
			// Setting an existing name replaces the value in its place, and a new name is
			// appended. So the order stays pid.result, pid.temp, response, with 24 replacing 23.5.
			row["pid.temp"] = new MeasValue("pid.temp", "24", "°C", "ok");
			row["response"] = new MeasValue("response", "0.5", "V", "ok");
			Assert.Equal(new[] { "pid.result", "pid.temp", "response" }, row.ValueNames);
			Assert.Equal(new[] { "ppm", "°C", "V" }, row.ValueUnits);
			Assert.Equal(new[] { "1.25", "24", "0.5" }, row.Values);
			Assert.Equal(new[] { "pid.result", "pid.temp" }, row.GetItems("pid.").ValueNames);
			// A null prefix selects every item.
			Assert.Equal(3, row.GetItems(null).Count);
		}

		#endregion
		#region MeasValue

		[Fact]
		public void ValueText()
		{
			// The unit "°C" is printed when the state is "none". With a null unit, the state "ok"
			// is printed instead.
			Assert.Equal("pid.temp 23.5 °C", new MeasValue("pid.temp", "23.5", "°C", "none").ToString());
			Assert.Equal("pid.temp 23.5 ok", new MeasValue("pid.temp", "23.5", null, "ok").ToString());
			MeasValue value = new MeasValue("count", "12", "none", "none");
			Assert.Equal(12.0, value.ValueDouble);
			Assert.Equal(12, value.ValueInt);
			// Text that does not parse converts to 0 for both the double and the int, without
			// throwing.
			value.Value = "x";
			Assert.Equal(0.0, value.ValueDouble);
			Assert.Equal(0, value.ValueInt);
		}

		[Fact]
		public void EqualsAndClone()
		{
			MeasValue value = new MeasValue("pid.temp", "23.5", "°C", "ok");
			MeasValue clone = (MeasValue)value.Clone();
			Assert.NotSame(value, clone);
			Assert.True(value.Equals(clone));
			// The clone is a separate object that starts out equal. Changing only State makes them
			// unequal, so Equals compares State.
			clone.State = "error";
			Assert.False(value.Equals(clone));
		}

		[Fact]
		public void NullValueTextIsEmpty()
		{
			// A null value is stored as an empty string, so it equals a value built with "".
			MeasValue value = new MeasValue("pid.temp", null, "°C", "ok");
			Assert.Equal("", value.Value);
			Assert.True(value.Equals(new MeasValue("pid.temp", "", "°C", "ok")));
		}

		[Fact]
		public void ValueIntIgnoresCulture()
		{
			CultureInfo current = CultureInfo.CurrentCulture;
			// ar-SA is switched on to show that ValueInt still reads "-5" as -5. The original
			// culture is restored in finally.
			CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
			try
			{
				Assert.Equal(-5, new MeasValue("count", "-5", "none", "none").ValueInt);
			}
			finally
			{
				CultureInfo.CurrentCulture = current;
			}
		}

		#endregion
	}
}
