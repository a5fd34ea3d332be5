/*
 * Represents one row of the Property table as a name and value pair. It checks that the value fits
 * a code page, and writes the row through DataHelper.SetData. The write passes the base class
 * PersistAction, so the data layer decides how this row is persisted.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
    internal class PropertyRecord : RecordBase, IRecord
    {
        public Identifier Property { get; set; }
        public String Value { get; set; }

        public PropertyRecord(Identifier property, String value)
        {
            if (property == null) throw new ArgumentNullException("property");

            Property = property;
            Value = value;
        }

        public override string ToString()
        {
            return String.Format("{0}={1}", Property, Value);
        }

        /// <summary>
        /// A null Value is replaced by String.Empty before the check. The Property name itself is
        /// never tested against the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            String s = !String.IsNullOrEmpty(Value) ? Value : String.Empty;

            if (CodePageChecker.FitCodePage(s, codePage)) return true;
            else return false;
        }

        /// <summary>
        /// A null or empty Value is written as a single space rather than as an empty string.
        /// Property is the only key column, so it alone identifies the row.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] t ={  new SqlConstructor{Field = "Property",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = Property.ToString()},
                                     new SqlConstructor{Field = "Value",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value =  !String.IsNullOrEmpty(Value) ? Value : " " }
                               };

            return DataHelper.SetData(hDatabase, "Property", t, PersistAction);
        }
    }
}
