/*
 * Holds one CreateFolder row that pairs a directory with a component, and writes both as key
 * columns through DataHelper.SetData. Unlike most records here, the constructor accepts null
 * identifiers and the write passes no PersistAction.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    internal class CreateFolderRecord : RecordBase, IRecord
    {
        public Identifier Directory { get; set; }
        public Identifier Component { get; set; }

        public CreateFolderRecord(Identifier directory,
                                    Identifier component)
        {
            Directory = directory;
            Component = component;
        }

        public override string ToString()
        {
            return String.Format("{0} {1}", Directory, Component);
        }

        /// <summary>
        /// Always reports a fit, because neither identifier is checked against the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            return true;
        }

        /// <summary>
        /// Both columns are marked as keys, so the directory and component pair together identifies
        /// the row. No PersistAction is passed here, unlike PropertyRecord.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] t ={  new SqlConstructor{Field = "Directory_",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = Directory.ToString()},
                                     new SqlConstructor{Field = "Component_",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = Component.ToString()}
                               };

            return DataHelper.SetData(hDatabase, "CreateFolder", t);
        }
    }
}
