/*
 * Holds one Font row that links a file key to a font title. It checks the title against a code
 * page and writes both values as strings, with the file as the key.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    internal class FontRecord : RecordBase, IRecord
    {
        public Identifier File { get; set; }
        public String FontTitle { get; set; }

        /// <summary>
        /// Only file is checked for null. A null fontTitle is stored as it is and passed unchanged
        /// to FitCodePage and to the FontTitle column.
        /// </summary>
        public FontRecord(Identifier file, String fontTitle)
        {
            if (file == null) throw new ArgumentNullException("file");

            File = file;
            FontTitle = fontTitle;
        }

        public override string ToString()
        {
            return String.Format("{0} {1}", File, FontTitle);
        }

        public override bool IsCorrectConvert(int codePage)
        {
            String s = FontTitle;

            if (CodePageChecker.FitCodePage(s, codePage)) return true;
            else return false;
        }

        /// <summary>
        /// SetData is called without PersistAction. Unlike PropertyRecord, an empty or null title
        /// is not replaced by a space.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] t ={  new SqlConstructor{Field = "File_",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = File.ToString()},
                                     new SqlConstructor{Field = "FontTitle",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = FontTitle}
                                    };

            return DataHelper.SetData(hDatabase, "Font", t);
        }
    }
}
