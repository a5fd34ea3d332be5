using System;
using System.Globalization;
using BusinessLayer.Common.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// One Media row: a disk or cabinet that holds the files up to LastSequence.
    /// </summary>
    internal class MediaRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Persist action of a row read from a package: it is already there and is written only
        /// once it changes.
        /// </summary>
        public const RecordAction ParseInitState = RecordAction.Not;

        public int DiskId { get; set; }

        /// <summary>
        /// Sequence number of the last file on this disk.
        /// </summary>
        public int LastSequence { get; set; }

        public string DiskPrompt { get; set; }

        /// <summary>
        /// Cabinet of the files; a name starting with # is a stream of the package. Null when the
        /// files are not compressed.
        /// </summary>
        public Cabinet Cabinet { get; set; }

        public string VolumeLabel { get; set; }

        /// <summary>
        /// Property that holds the source of a patch; empty for other packages.
        /// </summary>
        public Property Source { get; set; }

        public MediaRecord(int diskId, int lastSequence, string diskPrompt, Cabinet cabinet, string volumeLabel, Property source, RecordAction persistAction)
        {
            DiskId = diskId;
            LastSequence = lastSequence;
            DiskPrompt = diskPrompt;
            Cabinet = cabinet;
            VolumeLabel = volumeLabel;
            Source = source;
            PersistAction = persistAction;
        }

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", DiskId, LastSequence, Cabinet);
        }

        /// <summary>
        /// The disk prompt and the volume label are the text columns that are checked.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string text = (DiskPrompt ?? String.Empty) + (VolumeLabel ?? String.Empty);

            return CodePageChecker.FitCodePage(text, codePage);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var fields = new[]
                             {
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "DiskId", IsKey = true, Type = DataHelper.SqlConstructor.NUMBER,
                                         Value = DiskId.ToString(NumberFormatInfo.InvariantInfo)
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "LastSequence", IsKey = false, Type = DataHelper.SqlConstructor.NUMBER,
                                         Value = LastSequence.ToString(NumberFormatInfo.InvariantInfo)
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "DiskPrompt", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = DiskPrompt ?? string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Cabinet", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = (Cabinet != null) ? Cabinet.ToString() : string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "VolumeLabel", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = VolumeLabel ?? string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Source", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = (Source != null) ? Source.ToString() : string.Empty
                                     }
                             };

            // Transforms pass the persist action so that the row is added, updated or deleted
            // against the base package.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Media", fields, PersistAction);
            }

            return DataHelper.SetData(hDatabase, "Media", fields);
        }
    }
}
