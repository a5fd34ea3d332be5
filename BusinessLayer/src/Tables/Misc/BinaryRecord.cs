using System;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    /// <summary>
    /// Table of embedded binaries, keyed by the Name identifier.
    /// </summary>
    internal class Binary : IdentifierTable<BinaryRecord>
    {
        public override string TableName
        {
            get { return "Binary"; }
        }
    }

    internal class BinaryRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Key field
        /// </summary>
        [NotNullable]
        public Identifier Name { get; set; }

        /// <summary>
        /// Local file whose contents become the stream data of the row; the path itself is not
        /// stored.
        /// </summary>
        [NotNullable]
        public string BinaryPath { get; set; }

        public override string ToString()
        {
            return string.Format("{0}", Name);
        }

        /// <summary>
        /// Character that used in file names does not matter as it does not affect data stored in DB "Temporary file names" http://msdn.microsoft.com/en-us/library/aa365247.aspx
        /// </summary>
        /// <returns></returns>
        public override bool IsCorrectConvert(int codePage)
        {
            // Always true, because only the file contents reach the database and the path does not
            // pass through the code page.
            return true;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Name goes into the key column and the file at BinaryPath into the data of the row.
            return DataHelper.ExecuteBinary(hDatabase, "SELECT * FROM Binary", Name.ToString(), BinaryPath);
        }
    }
}
