using System;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using BC = BusinessLayer.Common.Utils;
using SqlConstructor = DataLayer.DataHelper.SqlConstructor;

namespace BusinessLayer.Tables.Registry
{
	/// <summary>
	/// Represents RemoveRegistry table.
	/// </summary>
	internal class RemoveRegistryRecord : RecordBase, IRecord
	{
		[NotNullable]
		public Identifier RemoveRegistry { get; set; }

		[NotNullable]
		public RegistryRoots Root { get; set; }

		[NotNullable]
		public RegPath Key { get; set; }

		public Formatted Name { get; set; }

		[NotNullable]
		public Identifier Component_ { get; set; }

		public RemoveRegistryRecord(Identifier registry, RegistryRoots root, RegPath key, Formatted name, Identifier component)
		{
			RemoveRegistry = registry;
			Root = root;
			Key = key;
			Name = name;
			Component_ = component;
		}

		/// <summary>
		/// Checks if the given record can be converted into a byte array 
		/// with a given codepage encoding.
		/// </summary>
		/// <remarks>
		/// Keep in mind that this method works with the columns
		/// of type nullable Formatted and normal RegString.
		/// </remarks>
		/// <param name="codePage"></param>
		/// <returns>True, if convertion is possible, otherwise - false</returns>
		public override bool IsCorrectConvert(int codePage)
		{
			// Key has no null check here, while a null Name counts as an empty string.
			string key = Key.ToString();
			string name = Name != null ? Name.ToString() : string.Empty;
			string overallString = key + name;

			return BC.CodePageChecker.FitCodePage(overallString, codePage);
		}

		/// <summary>
		/// Writes the <c>RemoveRegistryRecord</c> to the opened msi database.
		/// </summary>
		/// <param name="hDatabase">Handle to the opened msi database</param>
		/// <returns>A value of type: <c>MSILayer.MSIERROR</c>
		/// <remarks>The method will trigger a critcal error if column names
		/// do not match the database column names.For additional information see
		/// <c>Remarks</c> for <c>MSILayer.DBType</c></remarks>
		public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
		{
			var sqlConstructors = new[]
			{
				new SqlConstructor{Field = "RemoveRegistry",IsKey = true,Type = "Str",Value = RemoveRegistry.ToString()},
				new SqlConstructor{Field = "Root",IsKey = false,Type = "Str",Value = ((int)Root).ToString()},
				new SqlConstructor{Field = "Key",IsKey = false,Type = "Str",Value = Key.ToString()},
				new SqlConstructor{Field = "Name",IsKey = false,Type = "Str",Value = Name != null ? Name.ToString() : string.Empty},
				new SqlConstructor{Field = "Component_",IsKey = false,Type = "Str",Value = Component_.ToString()}
			};

			// No persist action is passed, so this row is always written with the default action,
			// even for transforms.
			return DataHelper.SetData(hDatabase, "RemoveRegistry", sqlConstructors);
		}
	}
}
