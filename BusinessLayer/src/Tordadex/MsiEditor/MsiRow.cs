using System;
using System.Collections.Generic;
using MSILayer;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A row of a table. A cell is a short, an int or a string after the column's type, and
    /// DBNull.Value where it is empty; stream cells are not read.
    /// </summary>
    public class MsiRow
    {
        private readonly MsiColumnCollection _columns;
        private readonly object[] _values;

        internal MsiRow(MsiColumnCollection columns, IntPtr record)
        {
            _columns = columns;
            _values = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                var index = (uint)column.Index;
                object value = DBNull.Value;
                if (!column.DataType.IsStream && !MSIAPI.MsiRecordIsNull(record, index))
                {
                    if (column.DataType.Type == typeof(string))
                    {
                        value = Facade.GetString(record, index);
                    }
                    else
                    {
                        var number = MSIAPI.MsiRecordGetInteger(record, index);
                        value = column.DataType.Type == typeof(short) ? (object)(short)number : number;
                    }
                }
                _values[i] = value;
            }
        }

        public object this[MsiColumn column]
        {
            get { return _values[_columns.IndexOf(column)]; }
        }

        /// <summary>
        /// The cell of the named column; an unknown name throws KeyNotFoundException.
        /// </summary>
        public object this[string column]
        {
            get { return this[_columns[column]]; }
        }

        public object this[int index]
        {
            get { return _values[index]; }
        }

        /// <summary>
        /// The cell of an integer column as an int; an empty cell throws InvalidCastException.
        /// </summary>
        public int GetInteger(MsiColumn column)
        {
            var value = this[column];
            if (value is DBNull)
            {
                throw new InvalidCastException(string.Format("The cell of column {0} is empty.", column.Name));
            }

            return Convert.ToInt32(value);
        }
    }
}
