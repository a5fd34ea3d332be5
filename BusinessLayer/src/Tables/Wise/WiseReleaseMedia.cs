/*
 * Defines the WiseReleaseMedia table, which links a release to named media with a disk id, a size
 * and attribute flags. Fill derives the media flags from the current profile and adds one Basic
 * media row for the Default release. AddRecord itself refuses anything but Wsi packages.
 */
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Base;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System;

namespace BusinessLayer.Tables.Wise
{
    class WiseReleaseMedia : CompositeIdentifierTable<WiseReleaseMediaRecord, string>, IFillable
    {
        public override string TableName
        {
            get { return "WiseReleaseMedia"; }
        }

        public void Fill()
        {
            // An uncompressed profile replaces the flags with Uncompressed alone. Otherwise
            // Multiple is kept and combined with PackageInOneFile for an external cab, or with
            // Compressed in every other case. The uncompressed setting is checked first, so it
            // wins if both profile flags are set.
            WiseMediaAttributes attr = WiseMediaAttributes.Multiple;
            if (ProfileConfiguration.CurrentProfile.IsUncompressedFiles)
            {
                attr = WiseMediaAttributes.Uncompressed;
            }
            else if (ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab)
            {
                attr |= WiseMediaAttributes.PackageInOneFile;
            }
            else
            {
                attr |= WiseMediaAttributes.Compressed;
            }
            Identifier key = new Identifier("Default", false);
            // Uses disk id 1 and size 0; for non-Wsi packages AddRecord returns null and nothing
            // is added.
            AddRecord(key, "Basic", 1, 0, attr);
        }

        /// <summary>
        /// The composite key is built from the release text and the media name. For other package
        /// types this returns null without adding a row.
        /// </summary>
        public Pair<Identifier, string> AddRecord(Identifier release, string name, int diskId, int size, WiseMediaAttributes attr)
        {
            if (DB.PackageType != PackageType.Wsi)
                return null;

            Pair<Identifier, string> key = NewCompositeUniqueKey(release.ToString(), name);
            this[key] = new WiseReleaseMediaRecord(release, name, diskId, size, attr);

            return key;
        }

    }

    class WiseReleaseMediaRecord : RecordBase, IRecord
    {
        public Identifier Release_ { get; set; }
        public string MediaName { get; set; }
        public int DiskId { get; set; }
        public int Size { get; set; }
        public WiseMediaAttributes Attributes { get; set; }

        public WiseReleaseMediaRecord(Identifier release, string name, int diskId, int size, WiseMediaAttributes attr)
        {
            Release_ = release;
            MediaName = name;
            DiskId = diskId;
            Size = size;
            Attributes = attr;
        }

        /// <summary>
        /// Only MediaName is checked against the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string text = MediaName;
            if (CodePageChecker.FitCodePage(text, codePage))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Release_ and MediaName together form the key, and DiskId, Size and the integer value of
        /// Attributes are written as numbers.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var sqlConstr = new SqlConstructor[] 
            {
                new SqlConstructor() { Field = "Release_", IsKey = true, Type = "Str", Value = Release_.ToString()}, 
                new SqlConstructor() { Field = "MediaName", IsKey = true, Type = "Str", Value = MediaName}, 
                new SqlConstructor() { Field = "DiskId", IsKey = false, Type = "Num", Value = DiskId.ToString()}, 
                new SqlConstructor() { Field = "Size", IsKey = false, Type = "Num", Value = Size.ToString()}, 
                new SqlConstructor() { Field = "Attributes", IsKey = false, Type = "Num", Value = ((int)Attributes).ToString()}
             };

            return DataLayer.DataHelper.SetData(hDatabase, "WiseReleaseMedia", sqlConstr, true);
        }
    }
}
