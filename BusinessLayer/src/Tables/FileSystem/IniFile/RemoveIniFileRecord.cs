/*
 * Holds one row of the RemoveIniFile table in memory: its key, INI file name, directory property,
 * section, key, value, action and component. The constructors check the required parts;
 * RemoveIniFileBase.Parse and AddRecord both use the eight-argument one. IsCorrectConvert tests
 * whether text fits a code page, and WriteToMSIDB turns the properties into field descriptors for
 * DataHelper.SetData. The properties have public setters, so a record can change after
 * construction and before it is written.
 */
using System;
using System.Globalization;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem.IniFile
{
    class RemoveIniFileRecord : RecordBase, IRecord
    {
		/// <summary>
		/// The table's primary key: WriteToMSIDB marks it IsKey, and ToString shows it first.
		/// </summary>
		public Identifier RemoveIniFile { get; set; }

		public Filename FileName { get; set; }

		public Identifier DirProperty { get; set; }
        
		public Formatted Section { get; set; }
        
		public Formatted Key { get; set; }

		public Formatted Value { get; set; }

		/// <summary>
		/// WriteToMSIDB writes this as the enum's integer value, formatted with the invariant
		/// culture so that no culture-specific formatting reaches the database.
		/// </summary>
		public IniFileActions Action { get; set; }
        
		public Identifier Component { get; set; }


        /// <summary>
        /// This overload leaves DirProperty null and, unlike the other one, rejects a null value.
        /// </summary>
        public RemoveIniFileRecord(Identifier iniFile, Filename fileName, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            // Both overloads require iniFile, section, key and component; FileName is assigned as
            // given, without a check.
            if (iniFile == null)
                throw new ArgumentNullException("iniFile");
            if (section == null)
                throw new ArgumentNullException("section");
            if (key == null)
                throw new ArgumentNullException("key");
            if (value == null)
                throw new ArgumentNullException("value");
            if (component == null)
                throw new ArgumentNullException("component");

            RemoveIniFile = iniFile;
            FileName = fileName;
            Section = section;
            Key = key;
            Value = value;
            Action = action;
            Component = component;
        }

        /// <summary>
        /// DirProperty and value may be null here; WriteToMSIDB writes an empty string or a single
        /// space for them.
        /// </summary>
        public RemoveIniFileRecord(Identifier iniFile, Filename fileName, Identifier dirProperty, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            // Only four arguments are checked here, so a record built through this overload can
            // hold a null DirProperty or Value.
            if (iniFile == null)
                throw new ArgumentNullException("iniFile");
            if (section == null)
                throw new ArgumentNullException("section");
            if (key == null)
                throw new ArgumentNullException("key");
            if (component == null)
                throw new ArgumentNullException("component");

            RemoveIniFile = iniFile;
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
            // Joins the key and file name with one space, for example "Rem1 app.ini".
            return String.Format("{0} {1}", RemoveIniFile, FileName);
        }

        /// <summary>
        /// Only the file name and section are checked against the code page; key and value are not
        /// part of the test.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            Filename fName = FileName;
            string section = Section != null ? Section.ToString() : String.Empty;
            string key = Key != null ? Key.ToString() : String.Empty;
            string value = Value != null ? Value.ToString() : String.Empty;

            // Both parts are joined into one string for a single check. For example, a file name
            // "a.ini" and section "Main" are tested as "a.iniMain". A null section adds nothing.
            var text = fName + section;


            // The method returns exactly what FitCodePage returns for the joined text.
            if (CodePageChecker.FitCodePage(text, codePage))
                return true;
            else
                return false;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // The setters are public, so properties can be null by the time of the write.
            // DirProperty, Section, Key and Component are guarded against this; RemoveIniFile and
            // FileName are read without a check and must be set. Type "Str" or "Num" tells the
            // data layer how to write each value.
            SqlConstructor[] fields = new[] {
				new SqlConstructor { Field = "RemoveIniFile", IsKey = true, Type = "Str", Value = RemoveIniFile.ToString() },
				new SqlConstructor { Field = "FileName", IsKey = false, Type = "Str", Value = FileName.ToString() },
                new SqlConstructor { Field = "DirProperty", IsKey = false, Type = "Str", Value = DirProperty != null ? DirProperty.ToString() : String.Empty },
                new SqlConstructor { Field = "Section", IsKey = false, Type="Str", Value = Section != null ? Section.ToString() : String.Empty },
				new SqlConstructor { Field = "Key", IsKey = false, Type = "Str", Value = Key != null ? Key.ToString() : String.Empty },
				new SqlConstructor { Field = "Value", IsKey = false, Type = "Str", Value = Value != null ? Value.ToString() : " " },
				new SqlConstructor { Field = "Action", IsKey = false, Type = "Num", Value = ((int)Action).ToString(NumberFormatInfo.InvariantInfo) },
				new SqlConstructor { Field = "Component_", IsKey = false, Type = "Str", Value = Component != null ? Component.ToString() : String.Empty }
			};

            // For a transform the persist action tells the data layer whether the row is added,
            // changed or left alone; a full package always writes the row.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "RemoveIniFile", fields, PersistAction);
            return DataHelper.SetData(hDatabase, "RemoveIniFile", fields);
        }
    }
}
