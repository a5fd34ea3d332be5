/*
 * Keeps the RemoveIniFile table as records keyed by Identifier, filled in one of two ways.
 * AddRecord creates a record under a new unique key derived from the caller's id. Parse loads the
 * rows of an already parsed MSI and marks each one with PersistAction Not.
 */
using System;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using Tordadex.MsiEditor;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem.IniFile
{
    class RemoveIniFileBase : IdentifierTable<RemoveIniFileRecord>, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "RemoveIniFile"; }
        }

        /// <summary>
        /// Add new record with new key into the table. 
        /// </summary>
        /// <param name="fromId">key origin</param>        
        public Identifier AddRecord(string fromId, Filename fileName, Identifier dirId, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            // NewUniqueKey derives the key from fromId, and the key is returned so callers can
            // refer to the new row elsewhere.
            Identifier iniFile = NewUniqueKey(fromId);
            RemoveIniFileRecord record = new RemoveIniFileRecord(iniFile, fileName, dirId, section, key, value, action, component);
            this[iniFile] = record;

            return iniFile;
        }

        public void Parse(MsiParsed msi)
        {
            // If the parsed MSI has no RemoveIniFile table, Parse returns and the table stays
            // unchanged.
            MsiTable removeIniFileTable = msi.Msi.GetTable("removeinifile");
            if (removeIniFileTable == null)
                return;

            foreach (MsiRow row in removeIniFileTable.Rows)
            {
                var fileKey = row["RemoveIniFile"] as string;
                var fileName = new Filename(row["FileName"] as string, false);
                var dirProperty = row["DirProperty"] as string;
                var section = row["Section"] as string;
                var iniFileKey = row["Key"] as string;
                var value = row["Value"] as string;
                // The Action column is read as an integer through the helper and then cast
                // straight to IniFileActions.
                var action = ParseMsiHelper.GetInteger(row, removeIniFileTable.Columns["Action"]);
                var component = row["Component_"] as string;
                // Parsed rows get RecordAction.Not, which sets them apart from records created
                // through AddRecord.
                var record = new RemoveIniFileRecord(new Identifier(fileKey), fileName, new Identifier(dirProperty), new Formatted(section), new Formatted(iniFileKey), new Formatted(value), (IniFileActions)action, new Identifier(component)) { PersistAction = RecordAction.Not };
                base.Add(record.RemoveIniFile, record);
            }
        }
    }
}
