/*
 * Records the source path, modification time and attributes of each file in the File table, for
 * Wsi packages only. Fill calls CABHelper.CreateFilesAndFolders first. It then builds each file's
 * path from its component's directory and file name and passes it to AddRecord, which adds a row
 * only when the file exists on disk.
 */
using BusinessLayer.Common.Utils;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System;
using System.IO;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Wise
{
    class WiseSourcePath : IdentifierTable<WiseSourcePathRecord>, IFillable
    {
        public override string TableName
        {
            get { return "WiseSourcePath"; }
        }

        public void Fill()
        {
            if (DB.PackageType != PackageType.Wsi)
                return;

            CABHelper.CreateFilesAndFolders();
            foreach (FileRecord file in DB.File.Values)
            {
                // The path is the component directory's path joined with the file's PathName, and
                // every row gets attributes 16.
                string sourcePath = ZlpPathHelper.Combine(DB.Directory.GetDirectoryIdPath(DB.Directory[DB.Component[file.Component_].Directory].DirectoryId), file.FileName.PathName);
                AddRecord(file.File, sourcePath, 16);
            }
        }

        public Identifier AddRecord(Identifier file, string sourcePath, int attributes)
        {
            if (DB.PackageType != PackageType.Wsi)
                return Identifier.NULL;

            // A relative path is checked for existence under CABHelper.CreatePackagePath(), but
            // the stored value stays relative with a .\ prefix; a rooted path is checked and
            // stored unchanged.
            var relativePath = sourcePath;

            if (!System.IO.Path.IsPathRooted(sourcePath))
            {
                var path = CABHelper.CreatePackagePath();
                sourcePath = ZlpPathHelper.Combine(path, sourcePath);
                relativePath = @".\" + relativePath;
            }

            var fileInfo = new ZlpFileInfo(sourcePath);

            // Missing files return Identifier.NULL and add no row.
            if (!fileInfo.Exists)
                return Identifier.NULL;

            long t;
            t = fileInfo.LastWriteTime.ToFileTimeUtc();
            // Converts the UTC FILETIME, counted in 100-nanosecond units from the FILETIME origin,
            // to whole seconds since the Unix epoch; 116444736000000000 is the gap between the two
            // origins in those units. For example, t = 116444736000000000 + 1234567890000000 gives
            // 123456789, and any remainder below one second is dropped.
            long epoch = (t - 116444736000000000) / 10000000;

            // The row is keyed by the file identifier itself rather than by a newly generated key.
            this[file] = new WiseSourcePathRecord(file, relativePath, epoch, attributes);

            return file;
        }
    }

    class WiseSourcePathRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Primary key. Identifier. Name of the Source File media
        /// </summary>
        [NotNullable]
        public Identifier File_ { get; set; }
        /// <summary>
        /// Uncounted. Not null. Format. Lowercased, Localizable. String value indicating the source path of the package file.
        /// </summary>
        [NotNullable]
        public string SourcePath { get; set; }
        /// <summary>
        /// UnCounted. Number. Time in epoch seconds to compare with the package file.
        /// </summary>
        public Int64 Date { get; set; }
        /// <summary>
        /// UnCounted. Number. The attributes of the file.
        /// </summary>
        public int Attributes { get; set; }

        public WiseSourcePathRecord(Identifier file, string path, Int64 date, int attribute)
        {
            File_ = file;
            SourcePath = path;
            Date = date;
            Attributes = attribute;
        }

        public override bool IsCorrectConvert(int codePage)
        {
            string path = SourcePath;
            if (CodePageChecker.FitCodePage(path, codePage))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// File_ is the key column, and Date and Attributes are written as numbers.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var sqlConstr = new SqlConstructor[]
            {
                new SqlConstructor() { Field = "File_", IsKey = true, Type = "Str", Value = File_.ToString() },
                new SqlConstructor() { Field = "SourcePath", IsKey = false, Type = "Str", Value = SourcePath },
                new SqlConstructor() { Field = "Date", IsKey = false, Type = "Num", Value = Date.ToString() },
                new SqlConstructor() { Field = "Attributes", IsKey = false, Type = "Num", Value = Attributes.ToString() }
            };

            return DataLayer.DataHelper.SetData(hDatabase, "WiseSourcePath", sqlConstr);
        }
    }

}
