/*
 * Holds WiseMediaOptions rows, each an option name with a value and a numeric type, and writes
 * them to the MSI database; rows are added only for Wsi packages.
 */
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System;

namespace BusinessLayer.Tables.Wise
{
    class WiseMediaOptions : IdentifierTable<WiseMediaOptionsRecord>
    {
        public override string TableName
        {
            get
            {
                return "WiseMediaOptions";
            }
        }

        /// <summary>
        /// For other package types this returns Identifier.NULL and adds nothing. option must not
        /// be null, and it is cut to its first 70 characters before it becomes the base of a new
        /// unique key.
        /// </summary>
        public Identifier AddRecord(string option, string value, short type)
        {
            if (DB.PackageType != PackageType.Wsi)
                return Identifier.NULL;

            if (option.Length > 70)
                option = option.Substring(0, 70);

            Identifier key = NewUniqueKey(option);
            this[key] = new WiseMediaOptionsRecord(key, value, type);

            return key;
        }
    }

    class WiseMediaOptionsRecord : RecordBase, IRecord
    {
        public Identifier Option { get; set; }
        public string Value { get; set; }
        public Int16 Type { get; set; }

        public WiseMediaOptionsRecord(Identifier option, string value, Int16 type)
        {
            Option = option;
            Value = value;
            Type = type;
        }

        /// <summary>
        /// Only Value is checked against the code page; the Option key is not.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string option = Value;
            if (CodePageChecker.FitCodePage(option, codePage))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Option is the key column, and Type is written as a number.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var sqlConstr = new SqlConstructor[]
            {
                new SqlConstructor() { Field = "Option", IsKey = true, Type = "Str", Value = Option.ToString() }, 
                new SqlConstructor() { Field = "Value", IsKey = false, Type = "Str", Value = Value }, 
                new SqlConstructor() { Field = "Type", IsKey = false, Type = "Num", Value = Type.ToString() }
            };

            return DataLayer.DataHelper.SetData(hDatabase, "WiseMediaOptions", sqlConstr, true);
        }
    }
}
