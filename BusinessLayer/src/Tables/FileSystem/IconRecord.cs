/*
 * Holds one Icon row made of a name and an icon path. The row is written through
 * DataHelper.ExecuteBinary instead of the SqlConstructor columns the other records use.
 */
using System;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    internal class IconRecord : RecordBase, IRecord
    {
        public Identifier Name { get; set; }
        public String IconPath { get; set; }

        public IconRecord(Identifier name, string path)
        {
            if (name == null) throw new ArgumentNullException("name");

            Name = name;
            IconPath = path;
        }

        public override string ToString()
        {
            return String.Format("{0}", Name);
        }

        public override bool IsCorrectConvert(int codePage)
        {
            return true;
        }

        /// <summary>
        /// The name and IconPath are handed to ExecuteBinary together with a query over the whole
        /// Icon table. No code-page check applies, because IsCorrectConvert always returns true.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            return DataHelper.ExecuteBinary(hDatabase, "SELECT * FROM Icon", Name.ToString(), IconPath);           
        }
    }
}
