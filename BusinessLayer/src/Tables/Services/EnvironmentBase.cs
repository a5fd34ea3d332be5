/*
 * Builds Environment table rows from Registry rows already in the database that lie under the
 * system environment key, but only when the strategy type is "AppDeploy". For each such row,
 * AddRecord adds a marker registry value and a component that uses that value as its key path. It
 * then adds an Environment row pointing at that component.
 */
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Registry;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Services
{
    /// <summary>
    ///     Environment table base class
    /// </summary>
    class EnvironmentBase : IdentifierTable<EnvironmentRecord>, IFillable
    {
        #region Fields

        /// <summary>
        /// Registry rows found by Fill under the environment key. Only Fill assigns this field.
        /// </summary>
        private IEnumerable<RegistryRecord> _records;

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the name of the table.
        /// </summary>
        /// <value>
        ///     The name of the table.
        /// </value>
        public override string TableName
        {
            get
            {
                return "Environment";
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Fills the table from current MSI document.
        /// </summary>
        [System.Obsolete("Used only for \"AppDeploy\" parse strategy")]
        public void Fill()
        {
            // Any strategy other than "AppDeploy" leaves the table empty and _records unset. The
            // comparison is case-sensitive.
            if (TablesManager.StrategyType.CompareTo("AppDeploy") != 0)
            {
                return;
            }

            // Key text is lowercased before the prefix test, so any casing of the environment key
            // matches.
            _records =
                (from Registry.RegistryRecord registryRecord in DB.Registry.Values
                where registryRecord.Key.ToString().ToLower().StartsWith(@"system\currentcontrolset\control\session manager\environment")
                select registryRecord).ToList();
            if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
            {
                foreach (Registry.RegistryRecord record in _records)
                {
                    AddRecord(record);
                    record.ToRemove = true; // use in Service.CorrectRecordRequiredTable() for correct removing
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds the record.
        /// </summary>
        /// <param name="record">The record.</param>
        private void AddRecord(Registry.RegistryRecord record)
        {
            var regkey = ((UniqueIdentifier)record.Key).ToString();
            // The identifier seed is the key's last segment including its leading backslash, e.g.
            // "\Environment".
            var regID = this.NewUniqueKey(regkey.Substring(regkey.LastIndexOf('\\')));
            // Adds an HKLM marker value named after the variable, with data "1". The next lines
            // make it the key path of a new component and link it back to that component.
            var r = DB.Registry.AddRecord(RegistryRoots.HKLM,
                @"Software\[Manufacturer]\[ProductName]\Environment",
                record.RealName,
                "1", null);
            var c = DB.Component.AddRecord("Environment_" + record.RealName,
                (Identifier)"TARGETDIR",
                r,
                ComponentAttributes.RegistryKeyPath);
            DB.Registry[r].Component_ = c;
            // Under Windows Installer rules, "*" marks a system variable, "=-" sets it on install
            // and removes it on uninstall, and "[~];" appends the value to any existing one.
            this[regID] = new EnvironmentRecord(regID, "*=-" + record.Name, "[~];" + record.Value, c);
        }
        #endregion
    }
}
