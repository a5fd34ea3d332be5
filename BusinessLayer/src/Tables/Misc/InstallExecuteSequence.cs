/*
 * Keeps the rows of an installer's InstallExecuteSequence table, each holding an action name, an
 * optional condition and an optional sequence number. Parse loads the existing rows from a parsed
 * MSI and marks them RecordAction.Not. Fill inspects the other tables reachable through DB and,
 * for each one holding records marked RecordAction.Create, adds the standard actions that table
 * needs. InsertAction adds an action only if its name is not yet a key, taking its sequence number
 * from ExecuteSequenceHelper against the rows already present, so the order of the checks shapes
 * the numbers. Each record writes itself back as one Action/Condition/Sequence row through
 * DataHelper.SetData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.FileSystem.IniFile;
using BusinessLayer.Tables.FileSystem.RemoveFile;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Misc.Interfaces;
using BusinessLayer.Tables.NET;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Services;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    /// <summary>
    /// Rows are keyed by their Identifier action name. The class serves both as the parse strategy
    /// that reads the table and as the fillable step that tops it up with standard actions.
    /// </summary>
    internal class InstallExecuteSequence : IdentifierTable<InstallExecuteSequenceRecord>, IParseMsiStrategy, IFillable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Also used as the table name in the MsiColumnNotFoundException messages raised by Parse.
        /// </summary>
        public override String TableName
        {
            get
            {
                return "InstallExecuteSequence";
            }
        }

        /// <summary>
        /// Builds a record from the given name, condition and sequence and stores it under the key
        /// that NewUniqueKey derives from fromName. It returns that key. fromCondition is handed to
        /// a new Condition as it is. A null sequence stays null and is later written as an empty
        /// Sequence value.
        /// </summary>
        public Identifier AddRecord(String fromName, String fromCondition, Int32? sequence)
        {
            Identifier name = NewUniqueKey(fromName);

            InstallExecuteSequenceRecord rec = new InstallExecuteSequenceRecord(name, new Condition(fromCondition), sequence);
            Add(name, rec);

            return name;
        }

        /// <exception cref="MsiParseException"></exception>
        public void Parse(MsiParsed msi)
        {
            // The table is looked up by its lowercase name. When GetTable gives null, the method
            // returns without adding anything.
            MsiTable records = msi.Msi.GetTable("installexecutesequence");
            if (records != null)
            {
                foreach (MsiRow row in records.Rows)
                {
                    String action;
                    String condition;
                    Int32? sequence;
                    try
                    {
                        // The as casts give null for a cell that is not a String, so an empty
                        // condition cell reaches AddRecord as a null fromCondition rather than
                        // raising an exception.
                        action = row["Action"] as String;
                        condition = row["Condition"] as String;
                        // The Sequence column is taken from the table's column set, so a table
                        // lacking it fails here with KeyNotFoundException.
                        sequence = ParseMsiHelper.GetNullableInteger(row, records.Columns["Sequence"]);
                    }
                    catch (KeyNotFoundException ex)
                    {
                        // Any KeyNotFoundException from the cell or column lookups is rethrown as
                        // MsiColumnNotFoundException, with the original as inner exception. Rows
                        // added before the failing one stay in the table.
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, TableName, String.Empty,
                                                                "Table " + TableName + " does not contains all necessary columns.", ex);
                    }
                    // The stored key comes from NewUniqueKey and may differ from the Action cell,
                    // so the returned id, not action, is what indexes the new record.
                    Identifier id = AddRecord(action, condition, sequence);
                    // Parsed rows are marked RecordAction.Not, while records added by Fill are
                    // left as the constructor made them. The Check methods look only for
                    // RecordAction.Create, and only in other tables.
                    this[id].PersistAction = RecordAction.Not;

                }

            }

        }

        #region CheckStandardSequence

        /// <summary>
        /// Runs every check in a fixed order. The order matters because each inserted action is
        /// numbered against the rows present at that moment, including those added by earlier
        /// checks. An action already present by name is never added twice. For example, the ODBC
        /// pair requested by all four ODBC checks is inserted by the first of them whose table has
        /// a created record.
        /// </summary>
        public void Fill()
        {
            CheckDirectoryTable();
            CheckFeatureComponentTable();
            CheckServiceControlTable();
            CheckTypeLibTable();
            CheckODBCAttributeTable();
            CheckODBCDataSourceTable();
            CheckODBCDriverTable();
            CheckODBCSourceAttributeTable();
            CheckFontTable();
            CheckRegistryTable();
            CheckAppIdTable();
            CheckClassTable();
            CheckVerbTable();
            CheckExtensionTable();
            CheckProgIdTable();
            CheckMIMETable();
            CheckRemoveIniFileTable();
            CheckIniFileTable();
            CheckShortcutTable();
            CheckEnvironmentTable();
            CheckRemoveFileTable();
            CheckFileTable();
            CheckCreateFolderTable();
            CheckServiceInstallTable();
            CheckIconTable();
            CheckMsiAssemblyTable();
        }

        /// <summary>
        /// Each check below follows one pattern. If the table exists in DB and at least one of its
        /// records is marked RecordAction.Create, the matching standard actions are inserted. A
        /// null table, or one holding no created records, adds nothing.
        /// </summary>
        private void CheckDirectoryTable()
        {
            if (DB.Directory != null && DB.Directory.Values.Any(item => item.PersistAction == RecordAction.Create))
            {

                #region Standard CostFinalize

                // Created directories only require CostFinalize.
                InsertAction(InstallExecuteSequenceActions.CostFinalizeAction.Instace);

                #endregion
            }
        }

        private void CheckFeatureComponentTable()
        {
            if (DB.FeatureComponent != null && DB.FeatureComponent.Values.Any(item => item.PersistAction == RecordAction.Create))
            {

                #region Standard PublishFeatures

                // Unpublish is inserted first, so the sequence for PublishFeatures is computed
                // against a list that already holds UnpublishFeatures, if that was added.
                InsertAction(InstallExecuteSequenceActions.UnpublishFeaturesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.PublishFeaturesAction.Instance);

                #endregion
            }
        }

        private void CheckServiceControlTable()
        {
            if (DB.ServiceControl != null && DB.ServiceControl.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard services

                // Stop, delete and start are inserted in that order. The install action for
                // services comes later, from CheckServiceInstallTable.
                InsertAction(InstallExecuteSequenceActions.StopServicesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.DeleteServicesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.StartServicesAction.Instance);

            #endregion
            }
        }

        private void CheckTypeLibTable()
        {
            if (DB.TypeLib != null && DB.TypeLib.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard TypeLibTable

                InsertAction(InstallExecuteSequenceActions.UnregisterTypeLibraries.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterTypeLibrariesAction.Instance);

            #endregion
            }
        }

        private void CheckODBCAttributeTable()
        {
            if (DB.ODBCAttribute != null && DB.ODBCAttribute.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ODBCAttributeTable

                // The same Remove/Install pair is requested by the next three ODBC checks.
                // Whichever check first finds created records adds the pair, and the later
                // requests find both names already present.
                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);

            #endregion
            }
        }

        private void CheckODBCDataSourceTable()
        {
            if (DB.ODBCDataSource != null && DB.ODBCDataSource.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ODBCDataSourceTable

                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);

            #endregion
            }
        }

        private void CheckODBCDriverTable()
        {
            if (DB.ODBCDriver != null && DB.ODBCDriver.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ODBCDriverTable

                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);

            #endregion
            }
        }

        private void CheckODBCSourceAttributeTable()
        {
            if (DB.ODBCSourceAttribute != null && DB.ODBCSourceAttribute.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ODBCSourceAttributeTable

                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);

            #endregion
            }
        }

        private void CheckFontTable()
        {
            if (DB.Font != null && DB.Font.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard FontTable

                InsertAction(InstallExecuteSequenceActions.UnregisterFontsAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterFontsAction.Instance);

            #endregion
            }
        }

        private void CheckRegistryTable()
        {
            if (DB.Registry != null && DB.Registry.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard RegistryTable

                InsertAction(InstallExecuteSequenceActions.RemoveRegistryValuesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.WriteRegistryValuesAction.Instance);

            #endregion
            }
        }

        private void CheckAppIdTable()
        {
            if (DB.AppId != null && DB.AppId.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard AppIdTable

                // AppId and Class both request the class info pair, so it is added once whichever
                // of the two tables has created records.
                InsertAction(InstallExecuteSequenceActions.UnregisterClassInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterClassInfoAction.Instance);

            #endregion
            }
        }

        private void CheckClassTable()
        {
            if (DB.Class != null && DB.Class.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ClassTable

                InsertAction(InstallExecuteSequenceActions.UnregisterClassInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterClassInfoAction.Instance);

            #endregion
            }
        }

        private void CheckVerbTable()
        {
            if (DB.Verb != null && DB.Verb.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard VerbTable

                // Verb and Extension share the extension info pair in the same way.
                InsertAction(InstallExecuteSequenceActions.UnregisterExtensionInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterExtensionInfoAction.Instance);

            #endregion
            }
        }

        private void CheckExtensionTable()
        {
            if (DB.Extension != null && DB.Extension.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ExtensionTable

                InsertAction(InstallExecuteSequenceActions.UnregisterExtensionInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterExtensionInfoAction.Instance);

            #endregion
            }
        }

        private void CheckProgIdTable()
        {
            if (DB.ProgId != null && DB.ProgId.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ProgIdTable

                InsertAction(InstallExecuteSequenceActions.UnregisterProgIdInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterProgIdInfoAction.Instance);

            #endregion
            }
        }

        private void CheckMIMETable()
        {
            if (DB.MIME != null && DB.MIME.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard MIMETable

                InsertAction(InstallExecuteSequenceActions.UnregisterMIMEInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterMIMEInfoAction.Instance);

            #endregion
            }
        }

        private void CheckRemoveIniFileTable()
        {
            if (DB.RemoveIniFile != null && DB.RemoveIniFile.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard RemoveIniFileTable

                // Only the remove action is needed here. CheckIniFileTable, which runs next, adds
                // the write action too, and its RemoveIniValues request is skipped when this check
                // has already added it.
                InsertAction(InstallExecuteSequenceActions.RemoveIniValuesAction.Instance);

            #endregion
            }
        }

        private void CheckIniFileTable()
        {
            if (DB.IniFile != null && DB.IniFile.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard IniFileTable

                InsertAction(InstallExecuteSequenceActions.RemoveIniValuesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.WriteIniValuesAction.Instance);

            #endregion
            }
        }

        private void CheckShortcutTable()
        {
            if (DB.Shortcut != null && DB.Shortcut.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ShortcutTable

                InsertAction(InstallExecuteSequenceActions.RemoveShortcutsAction.Instance);
                InsertAction(InstallExecuteSequenceActions.CreateShortcutsAction.Instance);

            #endregion
            }
        }

        private void CheckEnvironmentTable()
        {
            if (DB.Environment != null && DB.Environment.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard EnvironmentTable

                InsertAction(InstallExecuteSequenceActions.RemoveEnvironmentStringsAction.Instance);
                InsertAction(InstallExecuteSequenceActions.WriteEnvironmentStringsAction.Instance);

            #endregion
            }
        }

        private void CheckRemoveFileTable()
        {
            if (DB.RemoveFile != null && DB.RemoveFile.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard RemoveFileTable

                // A created RemoveFile record needs only RemoveFiles. CheckFileTable adds
                // InstallFiles as well.
                InsertAction(InstallExecuteSequenceActions.RemoveFilesAction.Instance);

            #endregion
            }
        }

        private void CheckFileTable()
        {
            if (DB.File != null && DB.File.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard FileTable

                InsertAction(InstallExecuteSequenceActions.RemoveFilesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallFilesAction.Instance);

            #endregion
            }
        }

        private void CheckCreateFolderTable()
        {
            if (DB.CreateFolder != null && DB.CreateFolder.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard CreateFolderTable

                InsertAction(InstallExecuteSequenceActions.RemoveFoldersAction.Instance);
                InsertAction(InstallExecuteSequenceActions.CreateFoldersAction.Instance);

            #endregion
            }
        }

        private void CheckServiceInstallTable()
        {
            if (DB.ServiceInstall != null && DB.ServiceInstall.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard ServiceInstallTable

                // Only InstallServices is added here, and it is numbered against a list that may
                // already hold the stop, delete and start actions from CheckServiceControlTable.
                InsertAction(InstallExecuteSequenceActions.InstallServicesAction.Instance);
            #endregion
            }
        }

        private void CheckIconTable()
        {
            if (DB.Icon != null && DB.Icon.Values.Any(item => item.PersistAction == RecordAction.Create))
            {
                #region Standard IconTable

                // A created Icon record is what triggers PublishProduct here.
                InsertAction(InstallExecuteSequenceActions.PublishProductAction.Instance);

            #endregion
            }
        }

        private void CheckMsiAssemblyTable()
        {
            // A created record in either assembly table is enough to trigger this check.
            if (
                (DB.MsiAssembly != null && DB.MsiAssembly.Values.Any(item => item.PersistAction == RecordAction.Create)) ||
                (DB.MsiAssemblyName != null && DB.MsiAssemblyName.Values.Any(item => item.PersistAction == RecordAction.Create))
                )
            {
                // Here the publish action is inserted before the unpublish one, the reverse of the
                // order used for the other pairs.
                InsertAction(InstallExecuteSequenceActions.MsiPublishAssembliesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.MsiUnpublishAssembliesAction.Instance);
            }
        }
        #endregion

        /// <summary>
        /// The lookup is by action.Name alone. An action already in the table, whether parsed or
        /// inserted earlier, keeps its existing condition and sequence.
        /// </summary>
        private void InsertAction(ActionBase action)
        {
                if (!ContainsKey(action.Name))
                {
                    // The helper receives a copy of the current records viewed as
                    // IExecuteSequenceRecord. When it returns null, InsertAction adds nothing and
                    // reports nothing.
                    Int32? sequence = Utils.ExecuteSequenceHelper.SequenceOfInsertedAction(new List<IExecuteSequenceRecord>(Values), action);
                    
                    if (sequence != null)
                        AddRecord(action.Name, action.Condition, sequence);
                }
        }
    }

    /// <summary>
    /// One row of the table. Action is written as the key column, while Condition and Sequence may
    /// be null.
    /// </summary>
    internal class InstallExecuteSequenceRecord : RecordBase, IExecuteSequenceRecord
    {
        public InstallExecuteSequenceRecord(Identifier action, Condition condition, Int32? sequence)
        {
            Action = action;
            Condition = condition;
            Sequence = sequence;
        }

        /// <summary>
        /// Marked NotNullable, but the constructor stores whatever Identifier it is given.
        /// </summary>
        [NotNullable]
        public Identifier Action 
        { get; set; }

        public Condition Condition 
        { get; set; }

        public Int32? Sequence 
        { get; set; }

        #region Overrides of RecordBase

        /// <summary>
        /// Reports every record as convertible for any code page without examining its values.
        /// </summary>
        public override Boolean IsCorrectConvert(Int32 codePage)
        {
            return true;
        }

        /// <summary>
        /// Builds one SqlConstructor per column and returns the MSIERROR from DataHelper.SetData
        /// unchanged. Action is flagged as the key. A null Condition or Sequence is written as an
        /// empty string. For example, a record with Sequence 1500 and no condition sends "1500" for
        /// Sequence and "" for Condition.
        /// </summary>
        public override MSILayer.MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            DataHelper.SqlConstructor[] cons = new[]
                {
                    new DataHelper.SqlConstructor {Field = "Action", IsKey = true, Type = "Str", Value = Action.ToString()}, 
                    new DataHelper.SqlConstructor {Field = "Condition", IsKey = false, Type = "Str", Value = Condition != null ? Condition.ToString() : String.Empty}, 
                    new DataHelper.SqlConstructor {Field = "Sequence", IsKey = false, Type = "Num", Value = Sequence != null ? Sequence.ToString() : String.Empty}
                };
                return DataHelper.SetData(hDatabase, "InstallExecuteSequence", cons);

        }
        #endregion
    }
}
