/*
 * Holds one measurement as four strings (name, value text, unit and state), where "none" marks a
 * missing unit or state. The constructors copy or fill these fields, and ToString leaves out the
 * "none" parts. ValueDouble and ValueInt parse the value text with invariant culture and return
 * zero for text that does not parse.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Lab.Pid.Instrument
{
    [DebuggerDisplay("{Name} {ValueText} {Unit} {State}")]
    public class MeasValue : IEquatable<MeasValue>, ICloneable
    {
        public string Name;
        public string Value;
        public string Unit;
        public string State;


        public MeasValue(MeasValue item)
        {
            Name = item.Name;
            Value = item.Value;
            Unit = item.Unit;
            State = item.State;
        }

        public MeasValue(string name, MeasValue item)
        {
            Name = name;
            Value = item.Value;
            Unit = item.Unit;
            State = item.State;
        }

        /// <summary>
        /// Takes name and unit from item but resets State to "none"; a null value becomes the empty
        /// string.
        /// </summary>
        public MeasValue(MeasValue item, string value)
        {
            Name = item.Name;
            Value = value ?? string.Empty;
            Unit = item.Unit;
            State = "none";
        }

        /// <summary>
        /// Null or empty unit and state texts become "none"; for example ("pid.temp", "21.5", null,
        /// "") gives Unit "none" and State "none".
        /// </summary>
        public MeasValue(string name,
            string valuetext, string unittext, string statetext)
        {
            Name = name;
            Value = valuetext ?? string.Empty;
            Unit = "none";
            State = "none";
            if (!string.IsNullOrEmpty(unittext))
                Unit = unittext;
            if (!string.IsNullOrEmpty(statetext))
                State = statetext;
        }

        #region ICloneable Members

        public object Clone()
        {
            return new MeasValue(this);
        }

        #endregion ICloneable Members

        #region IEquatable<MeasValue> Members

        /// <summary>
        /// Compares all four strings with ordinal equality, so "21.5" and "21.50" count as
        /// different values.
        /// </summary>
        public bool Equals(MeasValue other)
        {
            bool retval = true;
            retval &= Name.Equals(other.Name);
            retval &= Value.Equals(other.Value);
            retval &= this.Unit.Equals(other.Unit);
            retval &= this.State.Equals(other.State);
            return retval;
        }

        #endregion IEquatable<MeasValue> Members

        /// <summary>
        /// For Name "pid.temp", Value "21.5", Unit "C" and State "none" this gives "pid.temp 21.5
        /// C".
        /// </summary>
        public override string ToString()
        {
            string str = Name;
            str += " " + Value;
            if ("none" != Unit)
                str += " " + Unit;
            if ("none" != State)
                str += " " + State;
            return str;
        }

        /// <summary>
        /// With invariant culture "21.5" parses as 21.5 under any locale, while "21,5" fails
        /// because Float allows no group separator and gives 0.0, the same as a real zero.
        /// </summary>
        public double ValueDouble
        {
            get
            {
                double value;
                if(double.TryParse(this.Value, 
                    NumberStyles.Float,
                    NumberFormatInfo.InvariantInfo,
                    out value))
                {
                    return value;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// NumberStyles.Integer rejects a decimal point, so "12.5" and even "12.0" give 0 rather
        /// than 12.
        /// </summary>
        public int ValueInt
        {
            get
            {
                int value;
                // Text that cannot be parsed gives 0.
                if (int.TryParse(Value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out value))
                {
                    return value;
                }
                return 0;
            }
        }
    }
}
