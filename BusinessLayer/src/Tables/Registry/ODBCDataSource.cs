/*
 * Maintains the in-memory ODBCDataSource table, keyed by data source identifier. Parse loads the
 * package's existing rows. Fill then scans captured Registry rows under the odbc.ini keys, using
 * both the native and the wow6432node key for a 64-bit source, and either refreshes a matching
 * data source or creates a new one through AddRecord. Creating a data source flags the Registry
 * rows it consumes with ToRemove, may rewrite the owning component's attributes and key path, and
 * passes the name to DB.ODBCSourceAttribute.AddOrUpdateRecord. Deletion only sets PersistAction on
 * the data source and, through DB.ODBCSourceAttribute, on its attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using Microsoft.Win32;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// DataSource
    /// Component_
    /// Description
    /// DriverDescription
    /// Registration
    /// </summary>
    internal class ODBCDataSource : IdentifierTable<ODBCDataSourceRecord>, IFillable, IParseMsiStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override string TableName
        {
            get { return "ODBCDataSource"; }
        }

        /// <summary>
        /// A 64-bit source is scanned twice, the native key first and then the wow6432node key; a
        /// 32-bit source is scanned only under the native key.
        /// </summary>
        public void Fill()
        {
            if (DB.IsSourceX64)
            {
                Fill(false);
                Fill(true);
            }
            else
            {
                Fill(false);
            }
        }

        /// <summary>
        /// Builds a data source from the captured HKLM or HKCU Registry rows under
        /// &lt;prefix&gt;&lt;dataSourceName&gt;. Nothing is created when the identifier is already
        /// present or no value named driver exists there. Any exception is logged with its message,
        /// the data source name and the stack trace, and is not rethrown.
        /// </summary>
        public void AddRecord(string dataSourceName, ODBCDataSourceRegistration registration, bool isX3264)
        {
            try
            {
                string keyPrefix = isX3264 ? @"software\wow6432node\odbc\odbc.ini\" : @"software\odbc\odbc.ini\";


                var identifier = new Identifier(dataSourceName, false);

                string driver = String.Empty;
                if (this.ContainsKey(identifier))
                {
                    return;
                }

                // Rows are matched on the full key, so values in deeper subkeys are left out. The
                // value named driver is then picked out case-insensitively.
                var regRecordsToAnalyze = DB.Registry.Values.Where(reg => (reg.Root == RegistryRoots.HKLM || reg.Root == RegistryRoots.HKCU) && reg.Key.ToString().Equals(keyPrefix + dataSourceName, StringComparison.InvariantCultureIgnoreCase)).ToList();
                var driverRegRecords = regRecordsToAnalyze.Where(reg => reg.Name.ToString().Equals("driver", StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (driverRegRecords.Any())
                {
                    // The component of the first driver value becomes the data source's component.
                    var fileId = driverRegRecords.First().Component_;
                    // Only a component whose attributes equal exactly one of these three values is
                    // rewritten. Its attributes are replaced by a single fixed value and its key
                    // path becomes the data source identifier. A component with any other
                    // attributes keeps them.
                    if (DB.Component[fileId].Attributes == (ComponentAttributes)0x04 || DB.Component[fileId].Attributes == (ComponentAttributes)0x14 || DB.Component[fileId].Attributes == (ComponentAttributes)0x104)
                    {
                        DB.Component[fileId].Attributes = (ComponentAttributes)0x20;
                        DB.Component[fileId].KeyPath = identifier;

                        // The Win64 flag then follows the key's bitness. It is set for a native
                        // key on a 64-bit source, and cleared for a wow6432node key on a 64-bit
                        // source or a native key on a 32-bit source. A wow6432node key on a 32-bit
                        // source leaves it as it is.
                        if (DB.IsSourceX64 && !isX3264)
                        {
                            DB.Component[fileId].Attributes |= ComponentAttributes.Win64;
                        }
                        else if (DB.IsSourceX64 && isX3264)
                        {
                            if ((DB.Component[fileId].Attributes & ComponentAttributes.Win64) == ComponentAttributes.Win64)
                            {
                                DB.Component[fileId].Attributes ^= ComponentAttributes.Win64;
                            }
                        }
                        else if (!DB.IsSourceX64 && !isX3264)
                        {
                            if ((DB.Component[fileId].Attributes & ComponentAttributes.Win64) == ComponentAttributes.Win64)
                            {
                                DB.Component[fileId].Attributes ^= ComponentAttributes.Win64;
                            }
                        }
                    }

                    // An empty component identifier stops creation here, after any component
                    // changes above have already been applied.
                    if (fileId != new Identifier(string.Empty, false))
                    {
                        // The driver description is the value named after the data source under
                        // <prefix>odbc data sources. For example, a value MyDSN = "SQL Server"
                        // gives "SQL Server". Only the first match is used and flagged ToRemove.
                        var regRecordsToAnalyze2 = DB.Registry.Values.Where(record => (record.Root == RegistryRoots.HKLM || record.Root == RegistryRoots.HKCU) && record.Key.ToString().Equals(keyPrefix + "odbc data sources", StringComparison.InvariantCultureIgnoreCase) && record.Name.ToString().Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase)).ToList();
                        var dataSourceRegRecords = regRecordsToAnalyze2;
                        foreach (var item in dataSourceRegRecords)
                        {
                            driver = item.Value.ToString();
                            item.ToRemove = true;
                            break;
                        }

                        // When no such value was captured, the registry of the machine running
                        // this code is read instead. HKEY_CURRENT_USER is used for a User
                        // registration and HKEY_LOCAL_MACHINE otherwise, and only a string value
                        // is accepted.
                        if (String.IsNullOrEmpty(driver))
                        {
                            var regKey = Microsoft.Win32.Registry.LocalMachine;
                            if (registration == ODBCDataSourceRegistration.User)
                            {
                                regKey = Microsoft.Win32.Registry.CurrentUser;
                            }

                            var subreg = regKey.OpenSubKey(keyPrefix + "odbc data sources");

                            if (subreg != null)
                            {
                                var value = subreg.GetValue(dataSourceName);
                                if (value != null && subreg.GetValueKind(dataSourceName) == RegistryValueKind.String)
                                {
                                    driver = (string)value;
                                }
                            }
                        }

                        // Without a driver description no record is created, and the driver and
                        // driverid values stay unflagged.
                        if (!String.IsNullOrEmpty(driver))
                        {
                            foreach (var item in driverRegRecords)
                            {
                                item.ToRemove = true;
                            }

                            var dataSourceRegRecords2 = regRecordsToAnalyze.Where(reg => reg.Name.ToString().Equals("driverid", StringComparison.InvariantCultureIgnoreCase)).ToList();
                            foreach (var item in dataSourceRegRecords2)
                            {
                                item.ToRemove = true;
                            }

                            // Description is set to the data source name. The record is stored
                            // before the attribute pass for the same name runs.
                            var rec = new ODBCDataSourceRecord(identifier, fileId, dataSourceName, driver, registration);
                            this[identifier] = rec;

                            DB.ODBCSourceAttribute.AddOrUpdateRecord(dataSourceName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("{0}\n{1}\n{2}\n*************************************************************************\n",
                             ex.Message, dataSourceName, ex.StackTrace));
            }
        }

        /// <summary>
        /// Returns the registration of the first data source owned by the component, or Machine
        /// when the component owns none.
        /// </summary>
        public ODBCDataSourceRegistration GetRegistration(Identifier comp)
        {
            var result = ODBCDataSourceRegistration.Machine;

            IEnumerable<ODBCDataSourceRecord> enumerable = Values.Where(record => record.Component_ == comp);
            foreach (ODBCDataSourceRecord record in enumerable)
            {
                result = record.Registration;
                break;
            }

            return result;
        }

        /// <summary>
        /// Loads the package's ODBCDataSource rows with PersistAction Not. A missing table changes
        /// nothing, and a missing column, including Registration, raises
        /// MsiColumnNotFoundException. A null Description or DriverDescription makes the record
        /// constructor throw.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            var odbcTable = msi.Msi.GetTable("odbcdatasource");
            if (odbcTable == null)
            {
                return;
            }
            const bool isKey = true;

            foreach (MsiRow row in odbcTable.Rows)
            {
                string dataSource;
                string component;
                string description;
                string driverDescription;
                int registration;

                try
                {
                    dataSource = row["DataSource"] as string;
                    component = row["Component_"] as string;
                    description = row["Description"] as string;
                    driverDescription = row["DriverDescription"] as string;
                    registration = ParseMsiHelper.GetInteger(row,odbcTable.Columns["Registration"]);
                }
                catch (KeyNotFoundException ex)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "ODBCDataSource", String.Empty,
                                                         "Table ODBCDataSource does not contains all necessary columns.",
                                                         ex);
                }

                var dataSourceId = new Identifier(dataSource, isKey);
                var compId = new Identifier(component, !isKey);
                var rec = new ODBCDataSourceRecord(dataSourceId, compId, description, driverDescription, (ODBCDataSourceRegistration)registration)
                {PersistAction = RecordAction.Not};

                this[dataSourceId] = rec;
            }
        }

        /// <summary>
        /// Finds the data source by Description, case-insensitively, and returns false when it is
        /// absent and true when it is present. Only with UpdateRegistry applied is it marked
        /// Delete, together with the attributes looked up by its DataSource identifier.
        /// </summary>
        public bool DeleteODBCDataSource(string dataSourceName)
        {
            var dataSourceRec = Values.FirstOrDefault(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));

            if (dataSourceRec == null)
            {
                return false;
            }

            if (!DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
            {
                return true;
            }

            dataSourceRec.PersistAction = RecordAction.Delete;
            DB.ODBCSourceAttribute.DeleteAttributes(dataSourceRec.DataSource);

            return true;
        }

        /// <summary>
        /// Keeps HKLM and HKCU rows whose key is exactly one level below the prefix. With the
        /// 23-character native prefix, software\odbc\odbc.ini\MyDSN has its last backslash at index
        /// 22 and passes, while software\odbc\odbc.ini\MyDSN\Sub fails. Each value row is visited,
        /// so a data source with several values is seen several times.
        /// </summary>
        private void Fill(bool isX3264)
        {
            string keyPrefix = isX3264 ? @"software\wow6432node\odbc\odbc.ini\" : @"software\odbc\odbc.ini\";

            var registryRecords = DB.Registry.Values.Where(reg => (reg.Root == RegistryRoots.HKLM || reg.Root == RegistryRoots.HKCU) && reg.Key.ToString().ToLower().StartsWith(keyPrefix) && reg.Key.ToString().LastIndexOf('\\') <= keyPrefix.Length - 1);

            foreach (var registry in registryRecords)
            {
                // The key text after the prefix is the data source name. An HKCU row gives a User
                // registration and any other root gives Machine.
                string dataSourceName = registry.Key.ToString().Substring(keyPrefix.Length);
                ODBCDataSourceRegistration registration = registry.Root == RegistryRoots.HKCU
                                                              ? ODBCDataSourceRegistration.User
                                                              : ODBCDataSourceRegistration.Machine;

                var tableRecord = Values.FirstOrDefault(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));
                // Only a record still marked Not, as loaded from the package, is refreshed, and
                // records with any other PersistAction are left alone. A name with no record is
                // created only when AddRegistry is applied.
                if (tableRecord != null && tableRecord.PersistAction == RecordAction.Not && DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                {
                    UpdateDataSource(tableRecord, registration);
                }
                else if (tableRecord == null && DB.IsOptionApplied(TransformUpdate.AddRegistry))
                {
                    AddRecord(dataSourceName, registration, isX3264);
                }
            }
        }

        /// <summary>
        /// Applies registration, attributes and driver description in that order. The registration
        /// and driver description steps set PersistAction Update only when they change something.
        /// </summary>
        private void UpdateDataSource(ODBCDataSourceRecord record, ODBCDataSourceRegistration registration)
        {
            UpdateDataSourceRegistration(record, registration);
            UpdateDataSourceAttributes(record);
            UpdateDataSourceDriverDescription(record);
        }

        /// <summary>
        /// Looks only under the native odbc data sources key. The matching value is flagged
        /// ToRemove even when unchanged, and the comparison is case-sensitive, so "sql server"
        /// replacing "SQL Server" counts as a change.
        /// </summary>
        private void UpdateDataSourceDriverDescription(ODBCDataSourceRecord record)
        {
            var registry = DB.Registry.Values.FirstOrDefault(item => (item.Root == RegistryRoots.HKLM || item.Root == RegistryRoots.HKCU) && item.Key.ToString().Equals(@"software\odbc\odbc.ini\odbc data sources", StringComparison.InvariantCultureIgnoreCase) && item.Name.ToString().Equals(record.Description, StringComparison.InvariantCultureIgnoreCase));
            if (registry != null)
            {
                string value = registry.Value.ToString();
                registry.ToRemove = true;

                if (!record.DriverDescription.Equals(value))
                {
                    record.DriverDescription = value;
                    record.PersistAction = RecordAction.Update;
                }
            }
        }

        /// <summary>
        /// Marks the record Update only when the registration actually changes.
        /// </summary>
        private void UpdateDataSourceRegistration(ODBCDataSourceRecord record, ODBCDataSourceRegistration registration)
        {
            if (record.Registration != registration)
            {
                record.Registration = registration;
                record.PersistAction = RecordAction.Update;
            }
        }

        private void UpdateDataSourceAttributes(ODBCDataSourceRecord record)
        {
            DB.ODBCSourceAttribute.AddOrUpdateRecord(record.Description);
        }
    }

    /// <summary>
    /// One ODBCDataSource row, with DataSource as its only key column. The constructor throws
    /// ArgumentNullException, naming the column, for any null reference field.
    /// </summary>
    internal class ODBCDataSourceRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier DataSource { get; set; }

        [NotNullable]
        public Identifier Component_ { get; set; }

        [NotNullable]
        public string Description { get; set; }

        [NotNullable]
        public String DriverDescription { get; set; }

        [NotNullable]
        public ODBCDataSourceRegistration Registration { get; set; }

        public ODBCDataSourceRecord(Identifier dataSource, Identifier component, string description, String driverDescription, ODBCDataSourceRegistration registration)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("DataSource");
            }
            if (component == null)
            {
                throw new ArgumentNullException("Component_");
            }
            if (description == null)
            {
                throw new ArgumentNullException("Description");
            }
            if (driverDescription == null)
            {
                throw new ArgumentNullException("DriverDescription");
            }

            DataSource = dataSource;
            Component_ = component;
            Description = description;
            DriverDescription = driverDescription;
            Registration = registration;
        }

        /// <summary>
        /// Only Description and DriverDescription are checked against the code page; the
        /// identifiers are not.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            var description = Description;
            var driverDescription = DriverDescription;

            var concatStr = description + driverDescription;

            if (Common.Utils.CodePageChecker.FitCodePage(concatStr, codePage))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Registration is written as a numeric column from the enum's integer value, and the other
        /// four fields as strings. An Mst package also passes the PersistAction to SetData.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            DataHelper.SqlConstructor[] fields = new[]
                {
                    new DataHelper.SqlConstructor
                        {
                            Field = "DataSource",
                            IsKey = true,
                            Type = "Str",
                            Value = DataSource.ToString(),
                        },
                    new DataHelper.SqlConstructor
                        {
                            Field = "Component_",
                            IsKey = false,
                            Type = "Str",
                            Value = Component_.ToString(),
                        },
                    new DataHelper.SqlConstructor
                        {
                            Field = "Description",
                            IsKey = false,
                            Type = "Str",
                            Value = Description,
                        },
                    new DataHelper.SqlConstructor
                        {
                            Field = "DriverDescription",
                            IsKey = false,
                            Type = "Str",
                            Value = DriverDescription,
                        },
                    new DataHelper.SqlConstructor
                        {
                            Field = "Registration",
                            IsKey = false,
                            Type = "Num",
                            Value = ((int)Registration).ToString(),
                        },
                };
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "ODBCDataSource", fields, PersistAction);
            }
            return DataHelper.SetData(hDatabase, "ODBCDataSource", fields);
        }
    }
}
