/*
 * Holds one ODBCSourceAttribute row, an attribute name and formatted value for a data source, and
 * writes it to an MSI database through DataHelper, with DataSource_ and Attribute together forming
 * the key. A null Value is allowed and is treated as an empty string both in the code page check
 * and when written. For a transform, the record's PersistAction is passed to SetData.
 */
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.MsiParser;
using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Record that contains all information about msi database ODBCSourceAttribute record
    /// </summary>
    internal class ODBCSourceAttributeRecord : RecordBase, IRecord
    {
        #region Public fields

        [NotNullable]
        public Identifier DataSource_ { get; set; }

        [NotNullable]
        public string Attribute { get; set; }

        public Formatted Value { get; set; }

        #endregion

        #region Constructors
        /// <summary>
        /// Creates Instance of MSIODBCSourceAttributeRecord record
        /// </summary>
        /// <param name="dataSource">Key field</param>
        /// <param name="attribute">Attribute name</param>
        /// <param name="value">Attribute value</param>
        public ODBCSourceAttributeRecord( Identifier dataSource, string attribute, Formatted value)
        {
            // Only the two key columns are checked for null; the exception names are the column
            // names.
            if (dataSource == null) throw new ArgumentNullException("DataSource_");
            if (attribute == null) throw new ArgumentNullException("Attribute");
            DataSource_ = dataSource;
            Attribute = attribute;
            Value = value;
        }
        #endregion

        #region Public methods

        public override bool IsCorrectConvert(int codePage)
        {
            var attribute = Attribute;
            var value = (Value != null) ? Value.ToString() : string.Empty;
            // Attribute and value are joined so that one call checks both against the code page.
            var toCheck = attribute + value;
            if (CodePageChecker.FitCodePage(toCheck, codePage)) return true;
            return false;
        }
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var sqlConstructors = new[]
            {
                new DataHelper.SqlConstructor()
                {
					// Both DataSource_ and Attribute are key columns, matching the pair that
					// ODBCSourceAttributeKey is built from.
					Field = "DataSource_",
                    IsKey = true,
                    Type = "Str",
					Value = DataSource_.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Attribute",
                    IsKey = true,
                    Type = "Str",
                    Value = Attribute
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Value",
                    IsKey = false,
                    Type = "Str",
                    Value = (Value != null) ? Value.ToString() : string.Empty
                }
            };
            // For an MST, PersistAction goes to SetData; other package types use the overload
            // without it.
            if (DB.PackageType == PackageType.Mst) return DataHelper.SetData(hDatabase, "ODBCSourceAttribute", sqlConstructors, PersistAction);
            return DataHelper.SetData(hDatabase, "ODBCSourceAttribute", sqlConstructors);
        }

        #endregion
    }
}
