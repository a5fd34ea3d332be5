/*
 * Holds one RemoveFile row, checks its FileName text against a code page, and writes five column
 * values to the RemoveFile table through DataHelper.SetData. The constructor refuses null for each
 * of its four reference arguments. IsCorrectConvert and WriteToMSIDB read the current properties,
 * so later changes through the public setters are what gets checked and written.
 */
using System;
using System.Globalization;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem.RemoveFile
{
    /// <summary>
    /// One RemoveFile row; all four identifier columns are required and InstallMode is stored as
    /// its number.
    /// </summary>
    internal class RemoveFileRecord : RecordBase, IRecord
    {
        public RemoveFileRecord(Identifier fileKey,
                            Identifier component,
                            Filename fileName,
                            Identifier dirProperty,
                            RemoveFileInstallMode installMode)
        {
            if (fileKey == null) throw new ArgumentNullException("fileKey");
            if (component == null) throw new ArgumentNullException("component");
            if (fileName == null) throw new ArgumentNullException("fileName");
            if (dirProperty == null) throw new ArgumentNullException("dirProperty");

            FileKey = fileKey;
            Component = component;
            FileName = fileName;
            DirProperty = dirProperty;
            // installMode is a value type, so it needs no null check, and any value cast to the
            // enum is stored as given.
            InstallMode = installMode;
        }

        /// <summary>
        /// Only FileName is guarded later, so setting FileKey, Component or DirProperty to null
        /// after construction makes WriteToMSIDB throw.
        /// </summary>
        public Identifier FileKey { get; set; }
        public Identifier Component { get; set; }
        public Filename FileName { get; set; }
        public Identifier DirProperty { get; set; }
        public RemoveFileInstallMode InstallMode { get; set; }

        public override string ToString()
        {
            // Shows just the key and the component, joined by a comma and a space.
            return String.Format("{0}, {1}",
                                    FileKey,
                                    Component);

        }

        /// <summary>
        /// Only FileName holds free text; identifiers and the mode number are not checked.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            // The null guard is kept even though the constructor rejects a null FileName, since
            // the setter is public.
            String s = FileName != null ? FileName.ToString() : String.Empty;

            if (CodePageChecker.FitCodePage(s, codePage)) return true;
            else return false;
        }

        /// <summary>
        /// Returns whatever SetData reports; nothing is retried or checked here.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // FileKey is the only key column. InstallMode is written as a Num formatted with the
            // invariant culture, so an enum whose integer is 2 goes in as "2" whatever the current
            // culture is.
            SqlConstructor[] t ={  new SqlConstructor{Field = "FileKey",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = FileKey.ToString()},
                                     new SqlConstructor{Field = "Component_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Component.ToString()},
                                     new SqlConstructor{Field = "FileName",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value =  FileName != null ? FileName.ToString() : String.Empty},
                                     new SqlConstructor{Field = "DirProperty",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = DirProperty.ToString()},
                                     new SqlConstructor{Field = "InstallMode",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = ((int)InstallMode).ToString(CultureInfo.InvariantCulture)}};

            // Never passes PersistAction, even for a transform.
            return DataHelper.SetData(hDatabase, "RemoveFile", t);
        }
    }
}
