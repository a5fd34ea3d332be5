/*
 * Describes one DuplicateFile row: a copy of an existing file owned by a component, optionally
 * with its own destination name and folder. Two constructors cover a short form with just the
 * three identifiers and a full form that also requires the destination name and folder. Both
 * constructors reject null for every argument they take. The code-page check looks only at the
 * destination name. The write sends five columns with FileKey as the only key, and substitutes
 * empty strings for a missing destination.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    internal class DuplicateFileRecord : RecordBase, IRecord
    {
        /// <summary>
        /// In the short form, DestName and DestFolder stay null. WriteToMSIDB turns them into empty
        /// strings, and IsCorrectConvert treats the name as empty.
        /// </summary>
        public DuplicateFileRecord(Identifier fileKey,
                                    Identifier component,
                                    Identifier file)
        {
            if (fileKey == null) throw new ArgumentNullException("fileKey");
            if (component == null) throw new ArgumentNullException("component");
            if (file == null) throw new ArgumentNullException("file");

            FileKey = fileKey;
            Component = component;
            File = file;
        }

        /// <summary>
        /// In the full form all five values are required, so a record built this way always carries
        /// a destination name and folder.
        /// </summary>
        public DuplicateFileRecord(Identifier fileKey,
                                    Identifier component,
                                    Identifier file,
                                    Filename destName,
                                    Identifier destFolder)
        {
            if (fileKey == null) throw new ArgumentNullException("fileKey");
            if (component == null) throw new ArgumentNullException("component");
            if (file == null) throw new ArgumentNullException("file");
            if (destName == null) throw new ArgumentNullException("destName");
            if (destFolder == null) throw new ArgumentNullException("destFolder");

            FileKey = fileKey;
            Component = component;
            File = file;
            DestName = destName;
            DestFolder = destFolder;
        }

        public Identifier FileKey { get; set; }
        public Identifier Component { get; set; }
        public Identifier File { get; set; }
        public Filename DestName { get; set; }
        public Identifier DestFolder { get; set; }

        /// <summary>
        /// DestName and DestFolder are left out, so records that differ only in their destination
        /// print the same.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}, {1}, {2}",
                                    FileKey,
                                    Component,
                                    File);            
        }

        /// <summary>
        /// Only DestName is checked. FileKey, Component, File and DestFolder are not tested against
        /// the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            String s = DestName != null ? DestName.ToString() : String.Empty;

            if (CodePageChecker.FitCodePage(s, codePage)) return true;
            else return false;
        }

        /// <summary>
        /// FileKey alone is the key, so two records with the same FileKey target one row. Component
        /// and File are read without a null test because both constructors reject null for them.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] t ={  new SqlConstructor{Field = "FileKey",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = FileKey.ToString()},
                                     new SqlConstructor{Field = "Component_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Component.ToString()},
                                     new SqlConstructor{Field = "File_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value =  File.ToString()},
                                     new SqlConstructor{Field = "DestName",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = DestName != null ? DestName.ToString() : String.Empty},
                                     new SqlConstructor{Field = "DestFolder",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = DestFolder != null ? DestFolder.ToString() : String.Empty}};

            return DataHelper.SetData(hDatabase, "DuplicateFile", t);
        }
    }
}
