using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Schema;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
	/// <summary>
	/// In-memory copy of the package's _Validation table, keyed by table and column.
	/// </summary>
	class Validation : TableBase<ValidationKey, ValidationRecord, ValidationIdentifierFactory>, IParseMsiStrategy
	{
		public override string TableName
		{
			get { return "_Validation"; }
		}
		public void Parse(MsiParsed msi)
		{
			// If the package has no such table, nothing is added.
			MsiTable gettable = msi.Msi.GetTable("_validation");
			if (gettable != null)
			{
				foreach (MsiRow row in gettable.Rows)
				{
					string tableName = row["Table"] as string;
					string columnName = row["Column"] as string;
					string nullable = row["Nullable"] as string;
					string minValue = row["MinValue"] as string;
					string maxValue = row["MaxValue"] as string;
					string keyTable = row["KeyTable"] as string;
					string keyColumn = row["KeyColumn"] as string;
					string category = row["Category"] as string;
					string set = row["Set"] as string;
					string description = row["Description"] as string;

					var validInfo = new ValidationInfo() { Category = category, Description = description, KeyColumn = keyColumn, KeyTable = keyTable, MaxValue = maxValue, MinValue = minValue, Nullable = nullable, Set = set };
					var validation = new ValidationRecord(tableName, columnName, validInfo);
					// Rows read from the package are marked Not, so they are treated as already
					// persisted and are not written back unless they change.
					validation.PersistAction = RecordAction.Not;
					// Dictionary.Add throws if two rows have the same table and column.
					Add(new ValidationKey(validation), validation);
				}
			}
		}
	}
}
