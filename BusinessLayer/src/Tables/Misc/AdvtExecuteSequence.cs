/*
 * Holds the AdvtExecuteSequence table as records keyed by action Identifier. Parse loads the rows
 * of an opened MSI and marks each for update. Fill adds the MsiPublishAssemblies action when
 * either assembly table holds records marked Create. Inserted actions skip names already present
 * and take a sequence from ExecuteSequenceHelper. That sequence is worked out from the rows loaded
 * at that moment, so the order of Parse and Fill affects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Misc.AdvtExecuteSequenceActions;
using BusinessLayer.Tables.Misc.Interfaces;
using BusinessLayer.Tables.NET;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    internal class AdvtExecuteSequence : IdentifierTable<AdvtExecuteSequenceRecord>, IParseMsiStrategy, IFillable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override string TableName
        {
            get { return "AdvtExecuteSequence"; }
        }

        /// <summary>
        /// Builds the key with NewUniqueKey from fromName and returns the key actually used, which
        /// callers need in order to reach the stored record.
        /// </summary>
        public Identifier AddRecord(string fromName, string fromCondition, int? sequence)
        {
            Identifier key = NewUniqueKey(fromName);
            var record = new AdvtExecuteSequenceRecord(key, new Condition(fromCondition), sequence);
            Add(key, record);
            return key;
        }

        public void Parse(MsiParsed msi)
        {
            // A database without this table contributes no rows.
            MsiTable table = msi.Msi.GetTable("advtexecutesequence");
            if (ReferenceEquals(null, table)) return;
            foreach (MsiRow row in table.Rows)
            {
                string action;
                string condition;
                int? sequence;
                try
                {
                    action = row["Action"] as string;
                    condition = row["Condition"] as string;
                    sequence = ParseMsiHelper.GetNullableInteger(row, table.Columns["Sequence"]);
                }
                catch (KeyNotFoundException ex)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, TableName, string.Empty, "Table " + TableName + " does not contains all necessary columns.", ex);
                }
                Identifier key = AddRecord(action, condition, sequence);
                // Rows read from the file are marked Update, which sets them apart from records
                // created afterwards.
                this[key].PersistAction = RecordAction.Update;
            }
        }

        public void Fill()
        {
            CheckMsiAssemblyTable();
        }

        private void CheckMsiAssemblyTable()
        {
            // Checks both assembly tables, and either one being unset is tolerated. A single new
            // record in either is enough to need the publish action.
            if ((DB.MsiAssembly != null && DB.MsiAssembly.Values.Any(item => item.PersistAction == RecordAction.Create)) 
                || (DB.MsiAssemblyName != null && DB.MsiAssemblyName.Values.Any(item => item.PersistAction == RecordAction.Create)))
            {
                InsertAction(MsiPublishAssembliesAction.Instance);
            }
        }

        private void InsertAction(ActionBase action)
        {
            // An action already in the table is not added a second time.
            if (ContainsKey((Identifier)action.Name))
            {
                return;
            }
            // The helper gets a copy of the current records; a null result means no position was
            // found, and nothing is added.
            int? sequence = ExecuteSequenceHelper.SequenceOfInsertedAction(new List<IExecuteSequenceRecord>(Values), action);
            if (sequence != null)
            {
                AddRecord(action.Name, action.Condition, sequence);
            }
        }
    }
}
