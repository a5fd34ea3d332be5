/*
 * Holds one Feature table row and writes it to an open package database. The constructors only
 * check the feature key for null and store everything else as given, including null title,
 * description, parent or directory. Those nulls are turned into empty strings only when the row is
 * built in WriteToMSIDB, so a record can stay incomplete until it is written. IsCorrectConvert
 * works on the same Title and Description values before writing. WriteToMSIDB chooses between the
 * plain write and the persist-action write from DB.PackageType.
 */
using System;
using System.Globalization;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
    /// <summary>
    /// One Feature row, with what the package tells about the feature besides its columns: whether
    /// a Condition row refers to it and how many components it holds.
    /// </summary>
    internal class FeatureRecord : RecordBase, IRecord
    {
        #region Properties

        /// <summary>
        /// The key column and the only one the constructor refuses as null; WriteToMSIDB calls
        /// ToString on it without a check.
        /// </summary>
        [NotNullable]
        public Identifier Feature { get; set; }

        /// <summary>
        /// Null is written as an empty string, which in the Feature table leaves the feature at the
        /// top level.
        /// </summary>
        public Identifier Feature_Parent { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int Display { get; set; }

        public int Level { get; set; }

        /// <summary>
        /// Null is written as an empty Directory_ column, so the feature names no directory.
        /// </summary>
        public Identifier Directory { get; set; }

        /// <summary>
        /// Written as its integer value, so combined flags reach the table as one summed number.
        /// </summary>
        public FeatureAttributes Attributes { get; set; }

        /// <summary>
        /// Whether a row of the Condition table refers to the feature.
        /// </summary>
        public bool HasCondition { get; set; }

        /// <summary>
        /// Number of FeatureComponents rows of the feature in the package.
        /// </summary>
        public int ComponentCount { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// A new top-level feature without title, description or directory, shown (Display 0 is
        /// hidden, so 1 is used) and installed at the given level.
        /// </summary>
        public FeatureRecord(Identifier feature, int level, FeatureAttributes attributes)
            : this(feature, Identifier.NULL, string.Empty, string.Empty, 1, level, Identifier.NULL, attributes, false, 0)
        {
        }

        /// <summary>
        /// Only feature is checked; null strings and identifiers are kept and replaced by empty
        /// text only when the row is written.
        /// </summary>
        public FeatureRecord(Identifier feature, Identifier featureParent, string title, string description,
                             int display, int level, Identifier directory, FeatureAttributes attributes,
                             bool hasCondition, int componentCount)
        {
            if (feature == null) throw new ArgumentNullException("feature");

            // The values are stored without range checks: a Display or Level that is out of range
            // reaches the table unchanged.
            Feature = feature;
            Feature_Parent = featureParent;
            Title = title;
            Description = description;
            Display = display;
            Level = level;
            Directory = directory;
            Attributes = attributes;
            HasCondition = hasCondition;
            ComponentCount = componentCount;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", Feature, Feature_Parent, Level);
        }

        /// <summary>
        /// Title and description are the localizable columns, so only they are checked.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            // A null title or description counts as empty text. For example, Title null and
            // Description "Tools" checks just "Tools".
            string text = (Title ?? String.Empty) + (Description ?? String.Empty);

            return CodePageChecker.FitCodePage(text, codePage);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Only Feature is marked as key, so the data layer finds the existing row by the
            // feature name alone.
            var fields = new[]
                             {
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Feature", IsKey = true, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Feature.ToString()
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Feature_Parent", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = (Feature_Parent != null) ? Feature_Parent.ToString() : string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Title", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Title ?? string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Description", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Description ?? string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Display", IsKey = false, Type = DataHelper.SqlConstructor.NUMBER,
                                         Value = Display.ToString(NumberFormatInfo.InvariantInfo)
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Level", IsKey = false, Type = DataHelper.SqlConstructor.NUMBER,
                                         Value = Level.ToString(NumberFormatInfo.InvariantInfo)
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Directory_", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = (Directory != null) ? Directory.ToString() : string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Attributes", IsKey = false, Type = DataHelper.SqlConstructor.NUMBER,
                                         Value = ((int)Attributes).ToString(NumberFormatInfo.InvariantInfo)
                                     }
                             };

            // A transform passes PersistAction, so the row is added, changed or deleted relative
            // to the base package rather than always written.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Feature", fields, PersistAction);
            }

            // A full package writes the row as it stands, whatever its persist action.
            return DataHelper.SetData(hDatabase, "Feature", fields);
        }

        #endregion
    }
}
