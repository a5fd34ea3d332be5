using System;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Schema;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using IntegerField = System.Nullable<int>;

namespace BusinessLayer.Tables.Core
{
    class ValidationRecord : RecordBase, IRecord
    {
        /// <summary>
        /// New records start as Create. MinValue, MaxValue and KeyColumn stay null when the text is
        /// empty or not an integer, so "abc" leaves the field null.
        /// </summary>
        public ValidationRecord(string table, string column, ValidationInfo validation)
        {
            Table = (Identifier)table;
            Column = (Identifier)column;
            Nullable = validation.Nullable;
            int val;
            if (!string.IsNullOrEmpty(validation.MinValue) && int.TryParse(validation.MinValue, out val))
            {
                MinValue = val;
            }
            if (!string.IsNullOrEmpty(validation.MaxValue) && int.TryParse(validation.MaxValue, out val))
            {
                MaxValue = val;
            }
            KeyTable = new Identifier(validation.KeyTable, string.Empty, false);
            if (!string.IsNullOrEmpty(validation.KeyColumn) && int.TryParse(validation.KeyColumn, out val))
            {
                KeyColumn = val;
            }
            Category = validation.Category;
            Set = validation.Set;
            Description = validation.Description;
            PersistAction = RecordAction.Create;
        }

        [NotNullable]
        public Identifier Table { get; private set; }

        [NotNullable]
        public Identifier Column { get; private set; }

        [NotNullable]
        public string Nullable { get; private set; }

        public IntegerField MinValue { get; private set; }

        public IntegerField MaxValue { get; private set; }

        public Identifier KeyTable { get; private set; }

        public IntegerField KeyColumn { get; private set; }

        public string Category { get; private set; }

        public string Set { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Only Description is checked against the target code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string description = Description;
            if (CodePageChecker.FitCodePage(description, codePage))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Table and Column form the row key. Null integer fields become empty strings through
        /// Nullable.ToString.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            DataHelper.SqlConstructor[] constrs = new DataHelper.SqlConstructor[]
                            {
                                new DataHelper.SqlConstructor {Field = "Table", IsKey = true, Type = "Str", Value = Table.ToString()},
                                new DataHelper.SqlConstructor {Field = "Column", IsKey = true, Type = "Str", Value = Column.ToString()},
                                new DataHelper.SqlConstructor {Field = "Nullable", IsKey = false, Type = "Str", Value = Nullable},
                                new DataHelper.SqlConstructor {Field = "MinValue", IsKey = false, Type = "Num", Value = MinValue.ToString()},
                                new DataHelper.SqlConstructor {Field = "MaxValue", IsKey = false, Type = "Num", Value = MaxValue.ToString()},
                                new DataHelper.SqlConstructor {Field = "KeyTable", IsKey = false, Type = "Str", Value = KeyTable.ToString()},
                                new DataHelper.SqlConstructor {Field = "KeyColumn", IsKey = false, Type = "Num", Value = KeyColumn.ToString()},
                                new DataHelper.SqlConstructor {Field = "Category", IsKey = false, Type = "Str", Value = Category},
                                new DataHelper.SqlConstructor {Field = "Set", IsKey = false, Type = "Str", Value = Set},
                                new DataHelper.SqlConstructor {Field = "Description", IsKey = false, Type = "Str", Value = Description},
                            };
            // For a transform, the persist action is passed on so that the change is recorded as
            // an insert or an update.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "_Validation", constrs, PersistAction);
            }
            return DataHelper.SetData(hDatabase, "_Validation", constrs);
        }
    }
}
