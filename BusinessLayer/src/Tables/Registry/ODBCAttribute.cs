/*
 * Maintains the in-memory ODBCAttribute table, one record per driver identifier and attribute
 * name. Parse loads the package's existing rows with PersistAction Not. AddOrUpdateRecord then
 * turns captured Registry rows under HKLM software\odbc\odbcinst.ini\<driver> into attribute
 * records, updating or adding them according to the TransformUpdate options, and flags each
 * converted Registry row with ToRemove. The driver identifier comes from DB.ODBCDriver by matching
 * its Description to the driver name, so that table must already hold the driver. The delete
 * methods only change PersistAction, and each record writes itself out later through WriteToMSIDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// "Driver_" + "Attribute" + "Value"
    /// </summary>
    internal class ODBCAttribute : TableBase<ODBCAttributeKey, ODBCAttributeRecord, ODBCAttributeIdentifierFactory>, IParseMsiStrategy
    {
        /// <summary>
        /// One log4net logger for the type; AddOrUpdateRecord writes the exceptions it catches
        /// here.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override string TableName
        {
            get { return "ODBCAttribute"; }
        }

        /// <summary>
        /// Handles every captured Registry value under the driver's odbcinst.ini key, one attribute
        /// per value. Any exception ends the whole scan and is logged with the driver name rather
        /// than rethrown, so rows not yet visited keep their ToRemove flag unchanged.
        /// </summary>
        public void AddOrUpdateRecord(string driverName)
        {
            try
            {
                foreach (var registry in DB.Registry)
                {
                    string keyName = registry.Value.Key.ToString();
                    // The root must be HKLM and the whole key must match case-insensitively. For
                    // example, driverName "My Driver" matches SOFTWARE\ODBC\ODBCINST.INI\my driver
                    // but not a subkey below it.
                    if (registry.Value.Root == RegistryRoots.HKLM && keyName.Equals(@"software\odbc\odbcinst.ini\" + driverName,
                                                  StringComparison.InvariantCultureIgnoreCase))
                    {
                        string regName = registry.Value.Name.ToString();
                        string regValue = registry.Value.Value.ToString();

                        // Drivers already marked Delete are skipped here, so their values are
                        // never updated and fall through to the add path instead.
                        var existingDriver = DB.ODBCDriver.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete && item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));
                        if (existingDriver != null)
                        {
                            // An existing attribute is matched on the driver identifier text and
                            // the attribute name, both compared case-insensitively.
                            var tableRecord = Values.FirstOrDefault(item => item.Driver_.ToString().Equals(existingDriver.Driver.ToString(), StringComparison.InvariantCultureIgnoreCase) && item.Attribute.Equals(regName, StringComparison.InvariantCultureIgnoreCase));
                            if (tableRecord != null)
                            {
                                if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                                {
                                    UpdateRecord(tableRecord, regValue);
                                }
                                // The Registry row is flagged whenever a matching attribute
                                // exists, even with UpdateRegistry off, and the loop then skips
                                // the add path for it.
                                registry.Value.ToRemove = true;
                                continue;
                            }
                        }

                        // Reached when no live driver or no matching attribute was found; unless
                        // AddRegistry is applied, nothing is added and the row is not flagged.
                        if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                        {
                            if (AddRecord(driverName, regName, regValue))
                            {
                                registry.Value.ToRemove = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(driverName, ex);
            }
        }

        /// <summary>
        /// Loads the package's ODBCAttribute rows. A missing table leaves this table unchanged, and
        /// a missing column raises MsiColumnNotFoundException. A cell that is not a string reads as
        /// null because of the as cast.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            var odbcTable = msi.Msi.GetTable("odbcattribute");
            if (odbcTable == null)
            {
                return;
            }
            const bool isKey = true;

            foreach (MsiRow row in odbcTable.Rows)
            {
                string driver;
                string attrName;
                string attrValue;
                try
                {
                    driver = row["Driver_"] as string;
                    attrName = row["Attribute"] as string;
                    attrValue = row["Value"] as string;
                }
                catch (KeyNotFoundException ex)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "ODBCAttribute", String.Empty,
                                                         "Table ODBCAttribute does not contains all necessary columns.",
                                                         ex);
                }

                var driverId = new Identifier(driver, isKey);
                var key = new ODBCAttributeKey(driverId, attrName);

                // Records read from the package start with PersistAction Not, which sets them
                // apart from records created by AddRecord.
                var rec = new ODBCAttributeRecord(driverId, attrName, new Formatted(attrValue))
                {PersistAction = RecordAction.Not};

                this[key] = rec;
            }
        }

        /// <summary>
        /// Marks every record of the driver for deletion, comparing with the Identifier ==
        /// operator, and ignores the TransformUpdate options.
        /// </summary>
        public void DeleteAttributes(Identifier driverId)
        {
            foreach (var rec in Values.Where(item => item.Driver_ == driverId))
            {
                rec.PersistAction = RecordAction.Delete;
            }
        }

        /// <summary>
        /// The return value tells whether the attribute exists for the driver. The record is marked
        /// Delete only when UpdateRegistry is applied, so true does not mean it was marked. A null
        /// driver or an empty attribute throws.
        /// </summary>
        public bool DeleteAttribute(Identifier driverId, string attribute)
        {
            if (driverId == null)
            {
                throw new ArgumentNullException("driverId");
            }
            if (String.IsNullOrEmpty(attribute))
            {
                throw new ArgumentException("Argument shouldn't be null or empty", "attribute");
            }

            var attrRec = Values.FirstOrDefault(item => item.Driver_ == driverId && item.Attribute.Equals(attribute, StringComparison.InvariantCultureIgnoreCase));

            if (attrRec == null)
            {
                return false;
            }

            if (!DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
            {
                return true;
            }

            attrRec.PersistAction = RecordAction.Delete;

            return true;
        }

        /// <summary>
        /// Finds the driver by Description, case-insensitively, and delegates. Unlike
        /// AddOrUpdateRecord, this can match a driver already marked Delete. Returns false when no
        /// driver has that description.
        /// </summary>
        public bool DeleteAttribute(string driverName, string attribute)
        {
            if (String.IsNullOrEmpty(driverName))
            {
                throw new ArgumentException("Argument shouldn't be null or empty", "driverName");
            }
            if (String.IsNullOrEmpty(attribute))
            {
                throw new ArgumentException("Argument shouldn't be null or empty", "attribute");
            }

            var driverRec = DB.ODBCDriver.Values.FirstOrDefault(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));
            if (driverRec == null)
            {
                return false;
            }

            return DeleteAttribute(driverRec.Driver, attribute);
        }

        /// <summary>
        /// Changes the value only when it differs ignoring case. For example, "Yes" replacing "yes"
        /// leaves both the value and PersistAction untouched.
        /// </summary>
        private void UpdateRecord(ODBCAttributeRecord record, string value)
        {
            if (!record.Value.ToString().Equals(value, StringComparison.InvariantCultureIgnoreCase))
            {
                record.Value = new Formatted(value);
                record.PersistAction = RecordAction.Update;
            }
        }

        /// <summary>
        /// The attributes usagecount, driver, fileusage, setup and translator are not stored as
        /// rows, yet true is still returned for them, so the caller flags their Registry rows
        /// ToRemove too. The two conditions between them cover every name. First throws when no
        /// driver has the description, and the caller's catch logs that.
        /// </summary>
        private bool AddRecord(string driverName, string attribute, string value)
        {
            if (!attribute.Equals("usagecount", StringComparison.InvariantCultureIgnoreCase)
                &&!attribute.Equals("driver", StringComparison.InvariantCultureIgnoreCase)
                &&!attribute.Equals("fileusage", StringComparison.InvariantCultureIgnoreCase)
                && !attribute.Equals("setup", StringComparison.InvariantCultureIgnoreCase)
                && !attribute.Equals("translator", StringComparison.InvariantCultureIgnoreCase))
            {
                var driverId = DB.ODBCDriver.Values.First(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase)).Driver;
                var rec = new ODBCAttributeRecord(driverId, attribute, new Formatted(value));
                var key = new ODBCAttributeKey(driverId, attribute);
                this[key] = rec;
                return true;
            }
            if (attribute.Equals("usagecount", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("driver", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("fileusage", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("setup", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("translator", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// One ODBCAttribute row. The driver reference and the attribute name are the two key columns
    /// and must not be null; Value may be null.
    /// </summary>
    internal class ODBCAttributeRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier Driver_ { get; set; }

        [NotNullable]
        public string Attribute { get; set; }

        public Formatted Value { get; set; }

        public ODBCAttributeRecord(Identifier driver, string attribute,
                                   Formatted value)
        {
            if (driver == null)
            {
                throw new ArgumentNullException("Driver_");
            }
            if (attribute == null)
            {
                throw new ArgumentNullException("Attribute");
            }

            Driver_ = driver;
            Attribute = attribute;
            Value = value;
        }

        /// <summary>
        /// Checks that the attribute name and value together fit the target code page, treating a
        /// null Value as empty. The driver reference is not checked.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            var attribute = Attribute;
            var value = Value == null ? String.Empty : Value.ToString();

            var concatStr = attribute + value;

            if (Common.Utils.CodePageChecker.FitCodePage(concatStr, codePage))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes Driver_ and Attribute as key columns and writes a null Value as an empty string.
        /// For an Mst package the record's PersistAction is also passed to SetData; other package
        /// types pass only the fields.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            DataHelper.SqlConstructor[] fields = new[]
                {
                    new DataHelper.SqlConstructor
                        {
                            Field = "Driver_",
                            IsKey = true,
                            Type = "Str",
                            Value = Driver_.ToString(),
                        },
                    new DataHelper.SqlConstructor
                        {
                            Field = "Attribute",
                            IsKey = true,
                            Type = "Str",
                            Value = Attribute,
                        },
                    new DataHelper.SqlConstructor
                        {
                            Field = "Value",
                            IsKey = false,
                            Type = "Str",
                            Value = Value == null ? String.Empty : Value.ToString(),
                        }
                };
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "ODBCAttribute", fields, PersistAction);
            }
            return DataHelper.SetData(hDatabase, "ODBCAttribute", fields);
        }
    }
}
