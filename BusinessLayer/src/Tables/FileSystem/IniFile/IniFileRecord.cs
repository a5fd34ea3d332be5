using System;
using System.Globalization;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem.IniFile
{
    /// <summary>
    /// One IniFile row. For rows read from a package Section, Key and Value hold the resolved
    /// text, and the Original properties the raw text of the package.
    /// </summary>
    class IniFileRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Resolved Section, Key and Value at the time the raw text was stored in the Original
        /// properties; a column still holding this text is written back with its raw text.
        /// </summary>
        private Formatted loadedSection;
        private Formatted loadedKey;
        private Formatted loadedValue;

        private Formatted originalSection;
        private Formatted originalKey;
        private Formatted originalValue;

        [NotNullable]
        public Identifier IniFile { get; set; }

        [NotNullable]
        public Filename FileName { get; set; }

        public Identifier DirProperty { get; set; }

        [NotNullable]
        public Formatted Section { get; set; }

        [NotNullable]
        public Formatted Key { get; set; }

        public Formatted Value { get; set; }

        public IniFileActions Action { get; set; }

        [NotNullable]
        public Identifier Component { get; set; }

        /// <summary>
        /// Section as written in the source package, before its properties were resolved.
        /// </summary>
        public Formatted OriginalSection
        {
            get { return originalSection; }
            set
            {
                originalSection = value;
                loadedSection = Section;
            }
        }

        /// <summary>
        /// Key as written in the source package, before its properties were resolved.
        /// </summary>
        public Formatted OriginalKey
        {
            get { return originalKey; }
            set
            {
                originalKey = value;
                loadedKey = Key;
            }
        }

        /// <summary>
        /// Value as written in the source package, before its properties were resolved.
        /// </summary>
        public Formatted OriginalValue
        {
            get { return originalValue; }
            set
            {
                originalValue = value;
                loadedValue = Value;
            }
        }

        public IniFileRecord(Identifier iniFile, Filename fileName, Identifier dirProperty, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            if (iniFile == null)
                throw new ArgumentNullException("iniFile");
            if (fileName == null)
                throw new ArgumentNullException("fileName");
            if (section == null)
                throw new ArgumentNullException("section");
            if (key == null)
                throw new ArgumentNullException("key");
            if (component == null)
                throw new ArgumentNullException("component");

            IniFile = iniFile;
            FileName = fileName;
            DirProperty = dirProperty;
            Section = section;
            Key = key;
            Value = value;
            Action = action;
            Component = component;
        }

        public override string ToString()
        {
            return String.Format("{0} {1} [{2}] {3}", IniFile, FileName, Section, Key);
        }

        /// <summary>
        /// The file name and the section, key and value texts are checked against the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string text = FileName + Section.ToString() + Key.ToString() + (Value != null ? Value.ToString() : String.Empty);

            return CodePageChecker.FitCodePage(text, codePage);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] fields = new[] {
                new SqlConstructor { Field = "IniFile", IsKey = true, Type = "Str", Value = IniFile.ToString() },
                new SqlConstructor { Field = "FileName", IsKey = false, Type = "Str", Value = FileName.ToString() },
                new SqlConstructor { Field = "DirProperty", IsKey = false, Type = "Str", Value = DirProperty != null ? DirProperty.ToString() : String.Empty },
                new SqlConstructor { Field = "Section", IsKey = false, Type = "Str", Value = Written(Section, loadedSection, originalSection) },
                new SqlConstructor { Field = "Key", IsKey = false, Type = "Str", Value = Written(Key, loadedKey, originalKey) },
                new SqlConstructor { Field = "Value", IsKey = false, Type = "Str", Value = Written(Value, loadedValue, originalValue) },
                new SqlConstructor { Field = "Action", IsKey = false, Type = "Num", Value = ((int)Action).ToString(NumberFormatInfo.InvariantInfo) },
                new SqlConstructor { Field = "Component_", IsKey = false, Type = "Str", Value = Component.ToString() }
            };

            // For a transform the persist action tells the data layer whether the row is added,
            // changed or deleted; a full package always writes the row.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "IniFile", fields, PersistAction);
            return DataHelper.SetData(hDatabase, "IniFile", fields);
        }

        /// <summary>
        /// The raw package text when the column still holds what was resolved from it, else the
        /// column's own text; null gives an empty string.
        /// </summary>
        private static string Written(Formatted current, Formatted loaded, Formatted original)
        {
            if (original != null && Equals(current, loaded))
            {
                return original.ToString();
            }

            return current != null ? current.ToString() : String.Empty;
        }
    }
}
