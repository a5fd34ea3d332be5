using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core.Property.ParseStrategies;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using Tordadex.MsiEditor;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core.Property
{
    /// <summary>
    /// The Property table. The parse strategies fill it from the diff file; for a transform it
    /// holds the properties of the vendor package first. Properties chosen by the user are set by
    /// FillProperties.
    /// </summary>
    internal abstract class PropertyBase : IdentifierTable<PropertyRecord>, IPropertyParseStrategy, IParseStrategy, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "Property"; }
        }

        /// <summary>
        /// Patterns of INI keys whose value is kept in a property instead of being hard-coded:
        /// the app-setting inclusion rules of the snapshot configuration for section keys, as
        /// the MSI generator INI strategy uses them.
        /// </summary>
        public static IEnumerable<Regex> keyPatterns
        {
            get { return GetAppSettingPatterns(AppliedToTypeForAppSetting.ValueName); }
        }

        /// <summary>
        /// Patterns of INI values that are kept in a property instead of being hard-coded: the
        /// app-setting inclusion rules of the snapshot configuration for section values.
        /// </summary>
        public static IEnumerable<Regex> valuePatterns
        {
            get { return GetAppSettingPatterns(AppliedToTypeForAppSetting.ValueContent); }
        }

        /// <summary>
        /// Parses the diff file.
        /// </summary>
        public abstract void Parse(XDocument document);

        /// <summary>
        /// Loads the Property table of the package; its rows are already there, so they are
        /// written only once they change.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            MsiTable table = msi.Msi.GetTable("property");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                var property = new Identifier(row[0] as string, true);
                var value = row[1] as string;

                this[property] = new PropertyRecord(property, value) { PersistAction = RecordAction.Not };
            }
        }

        /// <summary>
        /// Sets the property to the value: a property already in the table is replaced by a new
        /// row. Returns the identifier of the property.
        /// </summary>
        public Identifier AddRecord(Identifier property, string value)
        {
            var record = new PropertyRecord(property, value);
            this[record.Property] = record;
            return record.Property;
        }

        /// <summary>
        /// Builds a property identifier from the name that is used neither by a property nor by a
        /// directory, because the two share one namespace in a package. A counter is appended
        /// while the name is taken, for example "NET_SRV" becomes "NET_SRV1".
        /// </summary>
        public Identifier GetUniqueIdentifier(string name)
        {
            Identifier key = NewUniqueKey(name);
            string baseName = key.ToString();
            int counter = 1;
            while (ContainsKey(key) || (DB.Directory != null && DB.Directory.ContainsKey(key)))
            {
                key = new Identifier(baseName + counter++);
            }

            return key;
        }

        /// <summary>
        /// Sets the properties by name: a property already in the table takes the new value and is
        /// marked as changed, when the value differs; any other is added.
        /// </summary>
        public void FillProperties(IDictionary<string, string> properties)
        {
            foreach (KeyValuePair<string, string> property in properties)
            {
                var key = new Identifier(property.Key);
                PropertyRecord record;
                if (TryGetValue(key, out record))
                {
                    if (record.Value != property.Value)
                    {
                        record.Value = property.Value;
                        record.MarkRecordAsChanged();
                    }
                }
                else
                {
                    AddRecord(key, property.Value);
                }
            }
        }

        /// <summary>
        /// Adds the property only when the table does not have it yet and the value is not empty,
        /// so that properties of a vendor package keep their values.
        /// </summary>
        protected void AddMissingRecord(string property, string value)
        {
            var key = new Identifier(property);
            if (!string.IsNullOrEmpty(value) && !ContainsKey(key))
            {
                AddRecord(key, value);
            }
        }

        private static IEnumerable<Regex> GetAppSettingPatterns(AppliedToTypeForAppSetting appliedTo)
        {
            return SnapshotConfiguration.AppSettingsRegExps
                .Where(exp => exp.Incl == ActionType.Inclusion && exp.AppliedTo == appliedTo && exp.RegExp != null)
                .Select(exp => exp.RegExp)
                .ToList();
        }
    }
}
