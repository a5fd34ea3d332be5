using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using Tordadex.MsiEditor;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    ///     The ProgId table. Rows are built from the ProgIDs that Class rows name and from the HKCR
    ///     "&lt;ProgID&gt;" keys of the captured registry, whose description, CLSID and CurVer values
    ///     the table then stands for.
    /// </summary>
    internal class ProgID : IdentifierTable<ProgIDRecord>, IFillable, IParseMsiStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override string TableName
        {
            get { return "ProgId"; }
        }

        #region Implementation of IFillable

        /// <summary>
        ///     Adds a row for the ProgID of every Class row and, when the class names one, for its
        ///     version independent ProgID, whose parent is the ProgID.
        /// </summary>
        public void Fill()
        {
            if (!ProfileConfiguration.CurrentProfile.IsFillProgID || !DB.IsOptionApplied(TransformUpdate.AddRegistry))
            {
                return;
            }

            foreach (ClassRecord classRecord in DB.Class.Values.Where(
                record => record.PersistAction != RecordAction.Delete && !string.IsNullOrEmpty(record.ProgId_Default)).ToList())
            {
                try
                {
                    AddRecord(classRecord.ProgId_Default, classRecord.CLSID, null);

                    // HKCR\CLSID\{clsid}\VersionIndependentProgID names the version independent
                    // ProgID; Class.Fill has already flagged that value for removal.
                    RegistryRecord independent = FindValue(@"CLSID\" + classRecord.CLSID + @"\VersionIndependentProgID");
                    if (independent != null
                        && !string.IsNullOrEmpty(independent.Value.ToString())
                        && !independent.Value.ToString().Equals(classRecord.ProgId_Default, StringComparison.OrdinalIgnoreCase))
                    {
                        AddRecord(independent.Value.ToString(), null, classRecord.ProgId_Default);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("{0}\n{1}\n{2}\n*************************************************************************\n",
                                            e.Message, classRecord.ProgId_Default, e.StackTrace));
                }
            }
        }

        #endregion

        #region Foreign keys

        /// <summary>
        ///     Every ProgID that an Extension row or a Class row names gets a row of its own, and a
        ///     parent that is missing from the table is added too.
        /// </summary>
        public void Check_ProgId()
        {
            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
            {
                return;
            }

            foreach (ExtensionRecord extension in DB.Extension.Values.Where(
                record => record.PersistAction != RecordAction.Delete && !string.IsNullOrEmpty(record.ProgId_)).ToList())
            {
                if (!Contains(extension.ProgId_))
                {
                    AddRecord(extension.ProgId_, null, null);
                }
            }

            foreach (ClassRecord classRecord in DB.Class.Values.Where(
                record => record.PersistAction != RecordAction.Delete && !string.IsNullOrEmpty(record.ProgId_Default)).ToList())
            {
                if (!Contains(classRecord.ProgId_Default))
                {
                    AddRecord(classRecord.ProgId_Default, classRecord.CLSID, null);
                }
            }

            foreach (ProgIDRecord record in Values.Where(
                item => item.PersistAction != RecordAction.Delete && !string.IsNullOrEmpty(item.ProgId_Parent)).ToList())
            {
                if (!Contains(record.ProgId_Parent))
                {
                    AddRecord(record.ProgId_Parent, null, null);
                }
            }
        }

        /// <summary>
        ///     Sets Class_ of every row: empty for a version independent ProgID (one with a
        ///     parent), else the Class row that names the ProgID or the one its HKCR
        ///     "&lt;ProgID&gt;\CLSID" value names. A Class_ without a Class row is cleared.
        /// </summary>
        public void ClassId_Set()
        {
            foreach (ProgIDRecord record in Values.Where(item => item.PersistAction != RecordAction.Delete))
            {
                string classId = record.Class_;

                if (!string.IsNullOrEmpty(record.ProgId_Parent))
                {
                    classId = null;
                }
                else
                {
                    ClassRecord classRecord = FindClass(record.Class_);
                    if (classRecord == null)
                    {
                        classRecord = DB.Class.Values.FirstOrDefault(
                            item => item.PersistAction != RecordAction.Delete
                                    && record.ProgId.Equals(item.ProgId_Default, StringComparison.OrdinalIgnoreCase));
                    }

                    RegistryRecord clsidValue = FindValue(record.ProgId + @"\CLSID");
                    if (classRecord == null && clsidValue != null)
                    {
                        classRecord = FindClass(clsidValue.Value.ToString());
                    }

                    classId = classRecord != null ? classRecord.CLSID : null;

                    // The CLSID value is now written by the class registration.
                    if (classRecord != null && clsidValue != null
                        && classRecord.CLSID.Equals(clsidValue.Value.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        clsidValue.ToRemove = true;
                    }
                }

                if (!string.Equals(classId, record.Class_, StringComparison.OrdinalIgnoreCase)
                    && !(string.IsNullOrEmpty(classId) && string.IsNullOrEmpty(record.Class_)))
                {
                    record.Class_ = classId;
                    record.MarkRecordAsChanged();
                }
            }
        }

        #endregion

        #region Implementation of IParseMsiStrategy

        /// <summary>
        ///     Rows read from the package are marked Not, so they are written back only when they
        ///     change.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            MsiTable table = msi.Msi.GetTable("progid");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                string progId;
                string progIdParent;
                string classId;
                string description;
                string icon;
                short? iconIndex;
                try
                {
                    progId = row["ProgId"] as string;
                    progIdParent = row["ProgId_Parent"] as string;
                    classId = row["Class_"] as string;
                    description = row["Description"] as string;
                    icon = row["Icon_"] as string;
                    iconIndex = row["IconIndex"] as short?;
                }
                catch (KeyNotFoundException e)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "ProgId", string.Empty,
                                                         "Table ProgId does not contains all necessary columns.", e);
                }

                if (progId == null)
                {
                    continue;
                }

                var key = new Identifier(progId, false);
                this[key] = new ProgIDRecord(key,
                                             progId,
                                             progIdParent,
                                             classId,
                                             description,
                                             string.IsNullOrEmpty(icon) ? null : new Identifier(icon, false),
                                             iconIndex.HasValue ? iconIndex.Value.ToString(CultureInfo.InvariantCulture) : null)
                                {
                                    PersistAction = RecordAction.Not
                                };
            }
        }

        #endregion

        /// <summary>
        ///     Adds a row for the ProgID unless one with that name, in any case, exists. Its
        ///     description is the default value of HKCR\&lt;ProgID&gt;; that value, the bare key and,
        ///     for a version independent ProgID, its CurVer value are flagged for removal because the
        ///     ProgId registration writes them.
        /// </summary>
        private void AddRecord(string progId, string classId, string parent)
        {
            if (Contains(progId))
            {
                return;
            }

            string description = null;
            foreach (RegistryRecord record in DB.Registry.Values.Where(
                item => item.Root == RegistryRoots.HKCR
                        && item.Key.ToString().Equals(progId, StringComparison.OrdinalIgnoreCase)
                        && (item.Name == null || string.IsNullOrEmpty(item.Name.ToString()))))
            {
                if (record.Value != null && !string.IsNullOrEmpty(record.Value.ToString()))
                {
                    description = record.Value.ToString();
                }
                record.ToRemove = true;
            }

            if (!string.IsNullOrEmpty(parent))
            {
                RegistryRecord curVer = FindValue(progId + @"\CurVer");
                if (curVer != null && curVer.Value.ToString().Equals(parent, StringComparison.OrdinalIgnoreCase))
                {
                    curVer.ToRemove = true;
                }
            }

            var key = new Identifier(progId, false);
            this[key] = new ProgIDRecord(key, progId, parent, string.IsNullOrEmpty(parent) ? classId : null, description, null, null);
        }

        private bool Contains(string progId)
        {
            return Values.Any(record => record.ProgId.Equals(progId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        ///     The Class row for the CLSID, compared without case; null for an empty CLSID or when
        ///     there is none.
        /// </summary>
        private static ClassRecord FindClass(string classId)
        {
            if (string.IsNullOrEmpty(classId))
            {
                return null;
            }

            return DB.Class.Values.FirstOrDefault(
                item => item.PersistAction != RecordAction.Delete && item.CLSID.Equals(classId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        ///     The default value of the HKCR key, compared without case, or null.
        /// </summary>
        private static RegistryRecord FindValue(string key)
        {
            return DB.Registry.Values.FirstOrDefault(
                item => item.Root == RegistryRoots.HKCR
                        && item.Key.ToString().Equals(key, StringComparison.OrdinalIgnoreCase)
                        && (item.Name == null || string.IsNullOrEmpty(item.Name.ToString()))
                        && item.Value != null);
        }
    }
}
