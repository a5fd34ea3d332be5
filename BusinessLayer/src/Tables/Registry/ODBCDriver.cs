/*
 * Keeps the ODBCDriver table in step with the package's registry. Parse loads existing rows from a
 * parsed MSI or MST, and Fill scans HKLM values below software\odbc\odbcinst.ini\, turning each
 * driver key into a new row or refreshing the row already there. Rows loaded by Parse are the ones
 * Fill can update; any other driver goes down the add path. A new row is made only when the key
 * has a Driver value that refers to a file of the same component. When that happens, the driver's
 * registry values and its Installed entry under odbc drivers are flagged for removal, and
 * attribute handling passes to DB.ODBCAttribute. Adding and updating are each gated by the
 * AddRegistry and UpdateRegistry options applied to DB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Utils;
using DataLayer;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Table contains ODBC Driver records
    /// </summary>
    internal class ODBCDriver : IdentifierTable<ODBCDriverRecord>, IFillable, IParseMsiStrategy
    {
        #region Private fields

        /// <summary>
        /// Shared by all instances and used only to log the exceptions that AddRecord catches.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Public fields

        public override string TableName { get { return "ODBCDriver"; } }

        #endregion

        #region Constructors

        public ODBCDriver()
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Fills the table to get data from msi database
        /// </summary>
        public void Fill()
        {
            // Every HKLM value anywhere below odbcinst.ini is visited, so the loop runs once per
            // registry value, not once per driver; a driver key with three values reaches it three
            // times.
            IEnumerable<RegistryRecord> edbdata = DB.Registry.Values.Where(reg => (reg.Root == RegistryRoots.HKLM)
                                                                                  && (reg.Key.ToString()
                                                                                                                                        .StartsWith(@"software\odbc\odbcinst.ini\", StringComparison.InvariantCultureIgnoreCase)));
            foreach (RegistryRecord reg in edbdata)
            {
                // Strips the 27-character prefix software\odbc\odbcinst.ini\ to get the driver
                // name, e.g. software\odbc\odbcinst.ini\My Driver gives My Driver; the odbc
                // drivers list key yields odbc drivers in the same way.
                var driverName = reg.Key.ToString().Substring(27);
                // Existing rows are matched by Description, ignoring case, which holds the same
                // driver name that AddRecord stores there.
                ODBCDriverRecord record = Values.FirstOrDefault(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));
                // When the row exists but UpdateRegistry is off, control falls to the add branch,
                // where AddRecord's key check returns at once; repeated visits for the same driver
                // are harmless for the same reason.
                if ((record != null) && DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                {
                    // Each call inspects only the current value, so a key's Driver and Setup
                    // values are applied on separate passes of this loop.
                    UpdateDataSource(record, reg);
                }
                else if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                {
                    AddRecord(driverName);
                }
            }
        }

        /// <summary>
        /// Adds record to table
        /// </summary>
        /// <param name="driverName">Driver name</param>
        public void AddRecord(string driverName)
        {
            // Any exception inside, such as one from a malformed file reference, is logged below
            // and leaves the table without this driver.
            try
            {
                // Already present, because an earlier value of the same key or an earlier call
                // added it.
                if (ContainsKey(new Identifier(driverName))) return;
                var driver = new Identifier(driverName);
                var component = new Identifier(string.Empty);
                var fileId = string.Empty;
                var fileSetupId = string.Empty;
                Identifier file = null;
                Identifier fileSetup = null;

                // Collects only the values of the driver's own key, ignoring case, not those of
                // its subkeys.
                var records = DB.Registry.Values.Where(reg => ((reg.Root == RegistryRoots.HKLM)
                                                               && (reg.Key.ToString().Equals(@"software\odbc\odbcinst.ini\" + driverName, StringComparison.InvariantCultureIgnoreCase))))
                                                            .ToList();
                // Without a value named driver, no row is added and no registry value is flagged.
                if (records.Any(reg => reg.Name.ToString().Equals("driver", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Let's check that it's really a ODBC driver
                    foreach (RegistryRecord reg in records)
                    {
                        string name = reg.Name.ToString();
                        string value = reg.Value.ToString();
                        if (name.Equals("driver", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The row's component comes from the Driver value's own registry row;
                            // if several values are named driver, the last one wins.
                            component = reg.Component_;
                            if (value.StartsWith("[#"))
                            {
                                // Pulls the file key out of a formatted reference and lowercases
                                // it: in [#drv.dll] the ']' is at index 9, so Substring(2, 7)
                                // gives drv.dll. A value with no ']' makes Substring throw, which
                                // ends in the catch below.
                                fileId = value.Substring(2, value.IndexOf(']') - 2).ToLower();
                            }
                        }
                        else
                        {
                            // Every value of the driver key is marked for removal once the driver
                            // row is added, as it is represented by the driver and attribute tables instead.
                            if (name.Equals("setup", StringComparison.InvariantCultureIgnoreCase)
                                && value.StartsWith("[#"))
                            {
                                // The Setup value is parsed the same way; other value names only
                                // matter because they are flagged for removal later.
                                fileSetupId = value.Substring(2, value.IndexOf(']') - 2).ToLower();
                            }
                        }
                    }
                    // An empty component means the Driver value carried none, and then no row is
                    // added.
                    if (component != new Identifier(string.Empty))
                    {
                        var fileFound = false;
                        // The file must belong to the same component, and its key must equal the
                        // lowercased id exactly, because string == compares ordinally.
                        IEnumerable<FileRecord> filerecords = DB.File.Values.Where(record => (record.Component_ == component)
                                                                                             && (record.File.ToString() == fileId));
                        // Only the first matching file is used.
                        foreach (FileRecord filerecord in filerecords)
                        {
                            file = filerecord.File;
                            fileFound = true;
                            break;
                        }
                        if (fileFound)
                        {
                            // The setup file is looked up in every component; when none matches,
                            // fileSetup stays null, which the record allows.
                            if (!string.IsNullOrEmpty(fileSetupId))
                            {
                                IEnumerable<FileRecord> filerecordssetup = DB.File.Values.Where(record => record.File.ToString() == fileSetupId);
                                foreach (FileRecord filerecordsetup in filerecordssetup)
                                {
                                    fileSetup = filerecordsetup.File;
                                    break;
                                }
                            }
                            // The driver name serves both as the key, through driver, and as
                            // Description, which is how Fill and DeleteODBCDriver find the row
                            // again.
                            var record = new ODBCDriverRecord(driver, component, driverName, file, fileSetup);
                            this[driver] = record;
                            foreach (RegistryRecord registryRecord in records) registryRecord.ToRemove = true;
                            // Also flags the driver's Installed entry in the odbc drivers list.
                            RemoveRegistryGarbage(driverName);
                            // The driver name is passed as a data source name, so attributes are
                            // read from software\odbc\odbc.ini\ plus that name.
                            DB.ODBCAttribute.AddOrUpdateRecord(driverName);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // The error is logged with the driver name and stack trace rather than rethrown,
                // so Fill goes on with the next registry value.
                Log.Error(String.Format("{0}\n{1}\n{2}\n*************************************************************************\n", x.Message, driverName, x.StackTrace));
            }
        }

        /// <summary>
        /// Deletes ODBCDriver by driver name
        /// </summary>
        /// <param name="driverName">Driver name</param>
        /// <returns>False if driver not found</returns>
        public bool DeleteODBCDriver(string driverName)
        {
            // Looks the row up by Description, ignoring case, as Fill does.
            ODBCDriverRecord record = Values.FirstOrDefault(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));
            if (record == null) return false;
            // Without UpdateRegistry, the row and its attributes stay as they are, yet true is
            // still returned because the driver was found.
            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
            {
                record.PersistAction = RecordAction.Delete;
                // Attributes are flagged by the driver identifier, which ODBCSourceAttribute
                // compares with its DataSource_ column.
                DB.ODBCAttribute.DeleteAttributes(record.Driver);
            }
            return true;
        }

        /// <summary>
        /// Populates the table with values from XML or MST files
        /// </summary>
        /// <param name="msi">Parsed Msi or Mst file</param>
        public void Parse(MsiParsed msi)
        {
            // A package without this table leaves the collection unchanged.
            var table = msi.Msi.GetTable("odbcdriver");
            if (table != null)
            {
                foreach (var row in table.Rows)
                {
                    string driver;
                    string component;
                    string description;
                    string file;
                    string fileSetup;
                    try
                    {
                        // A missing column makes the row indexer throw KeyNotFoundException, which
                        // is rewrapped below with the file name; a cell that is not a string
                        // becomes null through as.
                        driver = row["Driver"] as string;
                        component = row["Component_"] as string;
                        description = row["Description"] as string;
                        file = row["File_"] as string;
                        fileSetup = row["File_Setup"] as string;
                    }
                    catch (KeyNotFoundException exc)
                    {
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, "ODBCDriver", string.Empty, "Table ODBCDriver does not contains all necessary columns.", exc);
                    }
                    Identifier driverId = new Identifier(driver, true);
                    // Rows read from the package get RecordAction.Not, marking them as unchanged;
                    // Update or Delete is set only by the methods above.
                    ODBCDriverRecord record = new ODBCDriverRecord(driverId, new Identifier(component), description, new Identifier(file),
                                                                   new Identifier(fileSetup))
                    {
                        PersistAction = RecordAction.Not
                    };
                    // The indexer replaces any earlier row with the same driver key, so with
                    // duplicate keys the last row is kept.
                    this[driverId] = record;
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Deletes extra record from registry for Driver record
        /// </summary>
        /// <param name="driverName">Driver Name</param>
        private void RemoveRegistryGarbage(string driverName)
        {
            // Finds the odbc drivers list entry that is named after the driver and whose value is
            // exactly Installed. Key and name match ignoring case, but the value is compared
            // case-sensitively and the root is not checked; only the first such entry is flagged.
            RegistryRecord rec = DB.Registry.Values.FirstOrDefault(item => item.Key.ToString().Equals(@"software\odbc\odbcinst.ini\odbc drivers", StringComparison.OrdinalIgnoreCase)
                                                                           && item.Name.ToString().Equals(driverName, StringComparison.OrdinalIgnoreCase)
                                                                           && item.Value.ToString().Equals("Installed"));
            if (rec != null) rec.ToRemove = true;
        }

        /// <summary>
        /// Updates the data of datasource with information from msi table
        /// </summary>
        /// <param name="record">This DataSource</param>
        /// <param name="registry">This registry</param>
        private void UpdateDataSource(ODBCDriverRecord record, RegistryRecord registry)
        {
            // Runs the Driver pass and then the Setup pass on the same value; at most one of them
            // acts, because a value has only one name.
            UpdateDataSourceFile(record, registry);
            UpdateDataSourceFile(record, registry, true);
            // Attributes are refreshed on every call, once for each value of the driver key, with
            // the row's Description used as the data source name.
            UpdateDataSourceAttributes(record);
        }

        /// <summary>
        /// Re-points File_, or File_Setup when updateSetup is true, at the file named by a [#...]
        /// value, and flags that value for removal once it has been handled.
        /// </summary>
        private void UpdateDataSourceFile(ODBCDriverRecord record, RegistryRecord registry, bool updateSetup = false)
        {
            if (registry.Name.ToString().Equals(updateSetup ? "Setup" : "Driver", StringComparison.InvariantCultureIgnoreCase))
            {
                var val = registry.Value.ToString();
                // Values that are not formatted file references are left in the registry
                // unflagged.
                if (!val.StartsWith("[#")) return;
                // Trims '[', '#' and ']' from both ends, so [#drv.dll] becomes drv.dll; unlike in
                // AddRecord, the id is not lowercased.
                val = val.Trim("[#]".ToCharArray());
                var fileId = new Identifier(val);
                // Files already flagged for deletion are skipped; if no file is found, the row is
                // left alone, but the value is still flagged below.
                FileRecord fileRecord = DB.File.Values.FirstOrDefault(item => item.File == fileId && item.PersistAction != RecordAction.Delete);
                if (fileRecord != null)
                {
                    // Nothing changes when the row already points at this file.
                    if ((updateSetup ? record.File_Setup : record.File_) != fileRecord.File)
                    {
                        if (updateSetup) record.File_Setup = fileId;
                        else record.File_ = fileId;
                        // A Filename holding short|long names is rebuilt from its Short part
                        // alone; a file row that was unchanged is then marked Update and given
                        // IsNotInCab.
                        if (fileRecord.FileName.ToString().Contains("|"))
                        {
                            fileRecord.FileName = new Filename(fileRecord.FileName.Short);
                            if (fileRecord.PersistAction == RecordAction.Not)
                            {
                                fileRecord.PersistAction = RecordAction.Update;
                                fileRecord.IsNotInCab = true;
                            }
                        }
                        record.PersistAction = RecordAction.Update;
                    }
                }
                registry.ToRemove = true;
            }
        }

        /// <summary>
        /// Updates ODBCSourceAttributes records for current ODBCDriver
        /// </summary>
        /// <param name="record">Record to update</param>
        private void UpdateDataSourceAttributes(ODBCDriverRecord record)
        {
            DB.ODBCAttribute.AddOrUpdateRecord(record.Description);
        }

        #endregion
    }
}
