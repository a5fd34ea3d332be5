using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
	/// <summary>
	/// Key of one _Validation row, made of the table and column names.
	/// </summary>
	class ValidationKey : IEquatable<ValidationKey>
    {
        public ValidationKey(string table, string column)
        {
            Table = (Identifier)table;
            Column = (Identifier)column;
        }

        public ValidationKey(ValidationRecord rec)
        {
            Table = rec.Table;
            Column = rec.Column;
        }

        /// <summary>
        /// Splits on the first space only, so "Tbl Col X" gives the column "Col X". A string with
        /// no space throws IndexOutOfRangeException.
        /// </summary>
        public ValidationKey(string key)
        {
            string[] parsedKey = key.Split(new[] { ' ' }, 2);
			Table = (Identifier)parsedKey[0];
			Column = (Identifier)parsedKey[1];
        }

        public Identifier Table { get; private set; }
        public Identifier Column { get; private set; }

        public bool Equals(ValidationKey other)
        {
            return Table == other.Table && Column == other.Column;
        }

        public override int GetHashCode()
        {
            // Joined with a newline so that different splits of the same characters give different
            // strings.
            return ((string)Table + "\n" + (string)Column).GetHashCode();
        }
    }
}
