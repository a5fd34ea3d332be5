/*
 * Holds one MoveFile row built by either of two constructors, checks its name text against a code
 * page, and writes it as seven column values to the MoveFile table through DataHelper.SetData. The
 * short constructor leaves SourceName, DestName and SourceFolder null. DestName and SourceFolder
 * become empty strings where they are read, while SourceName is passed on as is. IsCorrectConvert
 * and WriteToMSIDB both read the current properties, so a change made through the public setters
 * after construction is what gets checked and written.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// One MoveFile row; FileKey is the key, and Options is stored as its number.
    /// </summary>
    internal class MoveFileRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Only fileKey is checked in this form, while WriteToMSIDB calls ToString on Component and
        /// DestFolder, so a null there throws only at write time.
        /// </summary>
        public MoveFileRecord(Identifier fileKey,
                            Identifier component,
                            Identifier destFolder,
                            MoveFileOptions options)
        {
            // FileKey is the key column of the write, so it is the one value this form refuses to
            // leave null.
            if (fileKey == null) throw new ArgumentNullException("fileKey");

            FileKey = fileKey;
            Component = component;
            DestFolder = destFolder;
            // Options is kept as the enum and is only turned into its integer when written.
            Options = options;
        }

        /// <summary>
        /// The full form checks every identifier, but SourceName may still be null.
        /// </summary>
        public MoveFileRecord(Identifier fileKey,
                                Identifier component,
                                String sourceName,
                                Filename destName,
                                Identifier sourceFolder,
                                Identifier destFolder,
                                MoveFileOptions options)
        {
            if (fileKey == null) throw new ArgumentNullException("fileKey");
            if (component == null) throw new ArgumentNullException("component");
            if (destName == null) throw new ArgumentNullException("destName");
            if (sourceFolder == null) throw new ArgumentNullException("sourceFolder");
            if (destFolder == null) throw new ArgumentNullException("destFolder");
            
            FileKey = fileKey;
            Component = component;
            // SourceName is raw text and the only reference argument not checked here, so it can
            // stay null and is written unchanged.
            SourceName = sourceName;
            DestName = destName;
            SourceFolder = sourceFolder;
            DestFolder = destFolder;
            Options = options;
        }

        /// <summary>
        /// The setters bypass the constructor checks: setting FileKey, Component or DestFolder to
        /// null later makes WriteToMSIDB throw on its ToString call.
        /// </summary>
        public Identifier FileKey { get; set; }
        public Identifier Component { get; set; }
        public String SourceName { get; set; }
        public Filename DestName { get; set; }
        public Identifier SourceFolder { get; set; }
        public Identifier DestFolder { get; set; }
        public MoveFileOptions Options { get; set; }

        public override string ToString()
        {
            // Only the key and the component are shown, so identifiers whose text is A and B give
            // "A, B".
            return String.Format("{0}, {1}", 
                                    FileKey,
                                    Component);
        }

        /// <summary>
        /// SourceName is raw text and may be null; the concatenation treats null as empty, so a row
        /// with no names passes the check.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            String sourceName = SourceName;
            // DestName is a Filename and needs ToString, so it gets a null guard; SourceName
            // "a.txt" with no DestName leaves "a.txt" to check.
            String destName = DestName != null ? DestName.ToString() : String.Empty;
            String all = sourceName + destName;

            // SourceName and DestName are checked together as one string.
            if (CodePageChecker.FitCodePage(all, codePage)) return true;
            else return false;
        }

        /// <summary>
        /// Builds the column list from the current properties and hands it to SetData, returning
        /// its MSIERROR unchanged.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Only FileKey is flagged as key, so the row is matched on it. Options is the one Num
            // column, and an option whose integer is 3 goes in as "3".
            SqlConstructor[] t ={  new SqlConstructor{Field = "FileKey",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = FileKey.ToString()},
                                     new SqlConstructor{Field = "Component_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Component.ToString()},
                                     new SqlConstructor{Field = "SourceName",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value =  SourceName},
                                     new SqlConstructor{Field = "DestName",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = DestName != null ? DestName.ToString() : String.Empty},
                                     new SqlConstructor{Field = "SourceFolder",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = SourceFolder != null ? SourceFolder.ToString() : String.Empty},
                                     new SqlConstructor{Field = "DestFolder",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = DestFolder.ToString()},
                                     new SqlConstructor{Field = "Options",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = ((int)Options).ToString()}};

            // Never passes PersistAction, even for a transform.
            return DataHelper.SetData(hDatabase, "MoveFile", t);
        }
    }
}
