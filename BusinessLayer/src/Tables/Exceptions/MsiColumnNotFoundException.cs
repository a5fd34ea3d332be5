using System;

namespace BusinessLayer.Tables.Exceptions
{
    /// <summary>
    /// Identifies the package path, table and column of a missing column.
    /// </summary>
    public class MsiColumnNotFoundException : Exception
    {
        public MsiColumnNotFoundException()
        {
        }

        public MsiColumnNotFoundException(string msiPath, string table, string column, string message)
            : base(message)
        {
            SetProperties(msiPath, table, column);
        }

        /// <summary>
        /// For failures at table level, the column is left as an empty string.
        /// </summary>
        public MsiColumnNotFoundException(string msiPath, string table)
        {
            SetProperties(msiPath, table, string.Empty);
        }

        public MsiColumnNotFoundException(string msiPath, string table, string column)
        {
            SetProperties(msiPath, table, column);
        }

        public MsiColumnNotFoundException(string msiPath, string table, string column, string message, Exception innerException)
            : base(message, innerException)
        {
            SetProperties(msiPath, table, column);
        }

        public string MsiPath { get; set; }

        public string Table { get; set; }

        public string Column { get; set; }

        /// <summary>
        /// All constructors that take arguments route through here, so the three properties are
        /// always set together.
        /// </summary>
        private void SetProperties(string msiPath, string table, string column)
        {
            MsiPath = msiPath;
            Table = table;
            Column = column;
        }
    }
}
