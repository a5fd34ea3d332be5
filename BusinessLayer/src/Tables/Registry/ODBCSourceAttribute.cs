/*
 * Keeps the ODBCSourceAttribute table, which holds the named attributes of ODBC data sources.
 * Parse loads rows from a parsed MSI or MST under a key of data source and attribute.
 * AddOrUpdateRecord turns newly created registry values under software\odbc\odbc.ini\<name> in
 * HKLM or HKCU into new or updated rows for the data source that DB.ODBCDataSource holds under
 * that description, and it flags each value it handles for removal. The delete methods mark rows
 * with RecordAction.Delete, either for a whole data source or for one attribute, the latter only
 * when UpdateRegistry is applied. ODBCDriver calls AddOrUpdateRecord and DeleteAttributes with its
 * driver name and identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using DataLayer;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Persists the ODBCSourceAttribute table and all records that it contains
    /// </summary>
    internal class ODBCSourceAttribute : TableBase<ODBCSourceAttributeKey, ODBCSourceAttributeRecord, ODBCSourceAttributeIdentifierFactory>, IParseMsiStrategy
    {
        #region Private fields

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Public fields

        public override string TableName { get { return "ODBCSourceAttribute"; } }

        #endregion

        #region Public methods

        /// <summary>
        /// Adds or update a record attribute record for a DataSource with name provided
        /// </summary>
        /// <param name="dataSourceName">Datasource name</param>
        public void AddOrUpdateRecord(string dataSourceName)
        {
            try
            {
                // Scans every registry value; because the try wraps the whole loop, one exception
                // stops the rest of the scan.
                foreach (var reg in DB.Registry)
                {
                    var path = reg.Value.Key.ToString();
                    //to check this datasource (and odbc driver) as user or in whole computer
                    if (reg.Value.Root == RegistryRoots.HKLM || reg.Value.Root == RegistryRoots.HKCU)
                    {
                        // Only values of exactly this key, compared ignoring case, and whose
                        // PersistAction is Create are taken.
                        if (path.Equals(@"software\odbc\odbc.ini\" + dataSourceName, StringComparison.InvariantCultureIgnoreCase) && reg.Value.PersistAction == RecordAction.Create)
                        {
                            string keyName = reg.Value.Name.ToString();
                            var value = reg.Value.Value.ToString();
                            // Data sources already flagged for deletion are skipped when looking
                            // up the owner.
                            ODBCDataSourceRecord existingDataSource = DB.ODBCDataSource.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete
                                && item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));
                            
                            if (existingDataSource != null)
                            {
                                // An existing attribute is matched on the data source identifier
                                // text and the attribute name, both ignoring case.
                                ODBCSourceAttributeRecord existingAttribute = Values.FirstOrDefault(item => item.DataSource_.ToString().Equals(existingDataSource.DataSource.ToString(), StringComparison.InvariantCultureIgnoreCase) 
                                    && item.Attribute.Equals(keyName, StringComparison.InvariantCultureIgnoreCase));
                                if (existingAttribute != null)
                                {
                                    if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                                    {
                                        UpdateRecord(existingAttribute, value);
                                    }
                                    // The registry value is flagged even when UpdateRegistry is
                                    // off, so an existing attribute always drops its registry
                                    // copy.
                                    reg.Value.ToRemove = true;
                                    continue;
                                }
                            }
                            // With AddRegistry off, the value is flagged without adding anything;
                            // otherwise it is flagged only when AddRecord reports it handled, so
                            // driver and driverid values stay in the registry.
                            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                            {
                                reg.Value.ToRemove = true;
                            }
                            else if (AddRecord(dataSourceName, keyName, value))
                            {
                                reg.Value.ToRemove = true;
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Logged with the data source name and not rethrown, so the caller carries on.
                Log.Error(String.Format("{0}\n{1}\n{2}\n*************************************************************************\n", x.Message, dataSourceName, x.StackTrace));
            }
        }

        /// <summary>
        /// Populates the table with values from XML or MST files
        /// </summary>
        /// <param name="msi">Parsed Msi or Mst file</param>
        public void Parse(MsiParsed msi)
        {
            var table = msi.Msi.GetTable("odbcsourceattribute");
            if (table != null)
            {
                foreach (var row in table.Rows)
                {
                    string dataSource;
                    string attribute;
                    string value;
                    try
                    {
                        // A missing column makes the indexer throw KeyNotFoundException, which is
                        // rewrapped below with the file name.
                        dataSource = row["DataSource_"] as string;
                        attribute = row["Attribute"] as string;
                        value = row["Value"] as string;
                    }
                    catch (KeyNotFoundException exc)
                    {
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, "ODBCSourceAttribute", string.Empty, "Table ODBCSourceAttribute does not contains all necessary columns.", exc);
                    }
                    Identifier dataSourceId = new Identifier(dataSource, true);
                    // The key pairs the data source with the attribute name, so one data source
                    // can have many attributes, and a repeated pair keeps the last row.
                    ODBCSourceAttributeKey key = new ODBCSourceAttributeKey(dataSourceId, attribute);
                    ODBCSourceAttributeRecord record = new ODBCSourceAttributeRecord(dataSourceId, attribute,
                                                                                     new Formatted(value))
                                                       {
                                                           PersistAction = RecordAction.Not
                                                       };
                    this[key] = record;
                }
            }
        }

        /// <summary>
        /// Flags every attribute of the data source for deletion whatever the options are;
        /// ODBCDriver.DeleteODBCDriver calls it with the driver identifier.
        /// </summary>
        public void DeleteAttributes(Identifier dataSourceId)
        {
            foreach (ODBCSourceAttributeRecord attribute in Values.Where(item => item.DataSource_ == dataSourceId))
            {
                attribute.PersistAction = RecordAction.Delete;
            }
        }
        /// <summary>
        /// Deletes attribute of datasource by dataset id
        /// </summary>
        /// <param name="dataSourceId">Datasource Id</param>
        /// <param name="attribute">Attribute</param>
        /// <returns>False if attribute was not found</returns>
        public bool DeleteAttribute(Identifier dataSourceId, string attribute)
        {
            if (dataSourceId == null) throw new ArgumentNullException("dataSourceId");
            if (String.IsNullOrEmpty(attribute)) throw new ArgumentException("Argument shouldn't be null or empty", "attribute");

            // The identifier is compared with ==, and the attribute name ignoring case.
            ODBCSourceAttributeRecord record = Values.FirstOrDefault(item => item.DataSource_ == dataSourceId
                && item.Attribute.Equals(attribute, StringComparison.InvariantCultureIgnoreCase));
            if (record == null) return false;
            // When the attribute is found but UpdateRegistry is off, nothing is flagged, yet true
            // is still returned.
            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
            {
                record.PersistAction = RecordAction.Delete;
            }
            return true;
        }

        /// <summary>
        /// Deletes attribute of datasource by source name
        /// </summary>
        /// <param name="dataSourceName">Datasource Name</param>
        /// <param name="attribute">Attribute</param>
        /// <returns>False if attribute was not found</returns>
        public bool DeleteAttribute(string dataSourceName, string attribute)
        {
            if (String.IsNullOrEmpty(dataSourceName)) throw new ArgumentException("Argument shouldn't be null or empty", "dataSourceName");
            if (String.IsNullOrEmpty(attribute)) throw new ArgumentException("Argument shouldn't be null or empty", "attribute");

            // Resolves the name through ODBCDataSource by Description, ignoring case and including
            // sources already flagged for deletion, then defers to the identifier overload.
            ODBCDataSourceRecord record = DB.ODBCDataSource.Values.FirstOrDefault(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));
            if (record == null) return false;
            return DeleteAttribute(record.DataSource, attribute);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Updates an ODBCSourceAttribute record
        /// </summary>
        /// <param name="record">Record to update</param>
        /// <param name="value">New value for record</param>
        private void UpdateRecord(ODBCSourceAttributeRecord record, string value)
        {
            // The comparison ignores case, so Server against server is not an update; only a real
            // change sets Update.
            if (!record.Value.ToString().Equals(value, StringComparison.InvariantCultureIgnoreCase))
            {
                record.Value = new Formatted(value);
                record.PersistAction = RecordAction.Update;
            }
        }

        /// <summary>
        /// Adds an ODBCSourceAttribute record
        /// </summary>
        /// <param name="dataSourceName">Name of DataSource</param>
        /// <param name="attribute">Name of attribute</param>
        /// <param name="value">Attribute value</param>
        /// <returns>True, if record was added</returns>
        private bool AddRecord(string dataSourceName, string attribute, string value)
        {
            // lastuser returns true without adding a row, so its registry value is dropped.
            if (attribute.Equals("lastuser", StringComparison.InvariantCultureIgnoreCase)) return true;
            // driver and driverid give false, which means no row is added and the registry value
            // is kept.
            if (!attribute.Equals("driverid", StringComparison.InvariantCultureIgnoreCase)
                && !attribute.Equals("driver", StringComparison.InvariantCultureIgnoreCase))
            {
                // First throws InvalidOperationException when no data source has this description;
                // the catch in AddOrUpdateRecord logs it and ends that scan.
                var dataSource = DB.ODBCDataSource.Values.First(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase)).DataSource;
                var record = new ODBCSourceAttributeRecord(dataSource, attribute, new Formatted(value));
                var key = new ODBCSourceAttributeKey(dataSource, attribute);
                // Replaces any row with the same data source and attribute.
                this[key] = record;
                return true;
            }
            return false;
        }
        #endregion
    }
}
