/*
 * A named, ordered list of MeasValue items that adds lookup and replacement by value name, prefix
 * filtering, and column arrays of names, units and values. Items are found by a linear search on
 * Name, so among duplicate names the first wins. Only the name indexer and GetItems lock the row;
 * the array properties and inherited List members do not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lab.Pid.Instrument
{
    [DebuggerDisplay("{Name} {Count} items")]
    public class MeasRow : List<MeasValue>
    {
        public string Name;

        public MeasRow() { }
        
        public MeasRow(string rowname)
        {
            this.Name = rowname;
        }
        /// <summary>
        /// Copies the name and the item references, not the items, so both rows share the same
        /// MeasValue objects.
        /// </summary>
        public MeasRow(MeasRow row)
        {
            this.Name = row.Name;
            this.AddRange(row);
        }
        public MeasRow(string rowname, List<MeasValue> values)
        {
            this.Name = rowname;
            this.AddRange(values);
        }
        public MeasRow(string rowname, params MeasValue[] values)
        {
            this.Name = rowname;
            this.AddRange(values);
        }

        
        /// <summary>
        /// Get returns the first item with that name and throws when none exists; set replaces the
        /// first match or appends value, so setting never throws for a missing name.
        /// </summary>
        public MeasValue this[string valuename]
        {
            get
            {
                lock (this)
                {
                    foreach (MeasValue item in this)
                        if (valuename == item.Name)
                            return item;
                    string str = "Measrow contains no item named '{0}'";
                    str = string.Format(str, valuename);
                    throw new Exception(str);
                }
            }
            set
            {
                lock(this)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        if (valuename == this[i].Name)
                        {
                            this[i] = value;
                            return;
                        }
                    }
                    this.Add(value);
                }
            }
        }

        /// <summary>
        /// Returns a new row named after the prefix, holding matching items in their current order;
        /// a null prefix takes every item, and the items are shared with this row.
        /// </summary>
        public MeasRow GetItems(string namestartswith)
        {
            lock (this)
            {
                MeasRow list = new MeasRow(namestartswith);
                if (namestartswith == null)
                {
                    list.AddRange(this);
                    return list;
                }
                foreach (MeasValue item in this)
                {
                    if (item.Name.StartsWith(namestartswith))
                        list.Add(item);
                }
                return list;
            }
        }

        /// <summary>
        /// Each array is a snapshot in list order, index-aligned with ValueUnits and Values.
        /// </summary>
        public string[] ValueNames
        {
            get
            {
                int count = Count;
                string[] retval = new string[count];
                for (int i = 0; i < count; i++)
                    retval[i] = this[i].Name;
                return retval;
            }
        }
        public string[] ValueUnits
        {
            get
            {
                int count = Count;
                string[] retval = new string[count];
                for (int i = 0; i < count; i++)
                    retval[i] = this[i].Unit;
                return retval;
            }
        }
        public string[] Values
        {
            get
            {
                int count = Count;
                string[] retval = new string[count];
                for (int i = 0; i < count; i++)
                    retval[i] = this[i].Value;
                return retval;
            }
        }
    }
}
