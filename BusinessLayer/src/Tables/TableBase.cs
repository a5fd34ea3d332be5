using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Schema;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using SchemaTableInfo = BusinessLayer.Tables.Schema.TableInfo;

namespace BusinessLayer.Tables
{
    abstract partial class TableBase<TKey, TValue, TFactory> : Dictionary<TKey, TValue>, ITable
        where TValue : IRecord
        where TFactory : IFactory<TKey>, new()
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly SchemaStorage schemas;
        private readonly Dictionary<TKey, int> _idCounters = new Dictionary<TKey, int>();
        public abstract string TableName { get; }

        /// <summary>
        /// Loads the table schemas once per closed generic type from Templates\MsiSchemas.xml under
        /// the application folder. If the file is missing or cannot be parsed, schemas stays null,
        /// and CreateTable then returns MSI_ERROR.
        /// </summary>
        static TableBase()
        {
            var schemasPath = AppDomain.CurrentDomain.BaseDirectory + "\\Templates\\MsiSchemas.xml";
            if (File.Exists(schemasPath))
            {
                var reader = XmlReader.Create(schemasPath);
                try
                {
                    var seriallizer = new XmlSerializer(typeof(SchemaStorage));
                    schemas = seriallizer.Deserialize(reader) as SchemaStorage;
                }
                catch (InvalidOperationException)
                {
                    //No schemaInfo
                }
            }
        }

        protected TableBase()
        { }

        /// <summary>
        /// Clears the ID counters. Records are cleared only when this table is not the one
        /// DB.Property refers to, matched by its string form.
        /// </summary>
        public void Dispose()
        {
            _idCounters.Clear();
            if (Values.Count > 0)
            {
                if (DB.Property == null || !ToString().CompareTo(DB.Property.ToString()).Equals(0))
                {
                    Clear();
                }
            }
        }

        private static bool HasPersistedRecords(TValue value)
        {
            return value.PersistAction == DataLayer.RecordAction.Not;
        }

        private static bool HasNotPersistedRecords(TValue value)
        {
            return value.PersistAction != DataLayer.RecordAction.Not;
        }

        public TKey NewUniqueKey(string fromName)
        {
            return NewUniqueKey(fromName, "id");
        }

        /// <summary>
        /// Creates the table only if it is not yet persistent in the database. The schema number is
        /// read from the summary information.
        /// </summary>
        private static MSIERROR CheckAndCreateTable(System.IntPtr hDatabase, string tableName, ref string errorMessage)
        {
            Facade msi = Facade.CreateFacade(hDatabase);
            if (!msi.TablePersistent(tableName))
            {
                SummaryInfo _summaryInfo;
                MSIERROR retVal = msi.GetSummaryInfo(out _summaryInfo);
                if (retVal != MSIERROR.ERROR_SUCCESS)
                {
                    return retVal;
                }
                retVal = CreateTable(hDatabase, tableName, _summaryInfo.Schema, ref errorMessage);
                return retVal;
            }
            return MSIERROR.ERROR_SUCCESS;
        }

        private static MSIERROR CreateTable(System.IntPtr hDatabase, string tableName, int schema,
                                            ref string errorMessage)
        {
            if (schemas == null)
            {
                return MSIERROR.ERROR_FUNCTION_FAILED;
            }
            // Picks the last schema entry whose MinSchema is at or below the package schema. This
            // assumes the entries are ordered by rising MinSchema.
            SchemaInfo schemaInfo = schemas.Schemas.LastOrDefault(info => info.MinSchema <= schema);
            if (schemaInfo == null)
            {
                return MSIERROR.ERROR_FUNCTION_FAILED;
            }
            // Table names are matched case-sensitively here.
            SchemaTableInfo tableInfo = schemaInfo.Tables.FirstOrDefault(info => info.Name.Equals(tableName));
            if (tableInfo == null)
            {
                // When the table is missing from the chosen schema, this looks for a newer schema
                // that defines it, case-insensitively, so that the message can name the schema
                // needed. For a transform the message differs from the one for a package.
                var correctSchema =
                    schemas.Schemas.FirstOrDefault(
                        info =>
                            info.MinSchema >= schema &&
                            info.Tables.FirstOrDefault(table => table.Name.ToLower().Equals(tableName.ToLower())) !=
                            null);
                if (correctSchema != null)
                {
                    errorMessage = DB.PackageType == PackageType.Mst
                                       ? string.Format(Messages.GetText("CreateTableErrorSchemaMSTMessage"), tableName,
                                                       schema, correctSchema.MinSchema)
                                       : string.Format(Messages.GetText("CreateTableErrorSchemaMSIMessage"), tableName,
                                                       schema, correctSchema.MinSchema);
                }
                return MSIERROR.ERROR_FUNCTION_FAILED;
            }
            string createSql = tableInfo.CreateTableSQL;

            System.IntPtr view;
            MSIERROR returnValue = MSIAPI.MsiDatabaseOpenView(hDatabase, createSql, out view);
            if (returnValue != MSIERROR.ERROR_SUCCESS)
            {
                // The view handle is closed on every exit path.
                MSIAPI.MsiCloseHandle(view);
                return returnValue;
            }

            returnValue = MSIAPI.MsiViewExecute(view, System.IntPtr.Zero);
            if (returnValue != MSIERROR.ERROR_SUCCESS)
            {
                MSIAPI.MsiViewClose(view);
                MSIAPI.MsiCloseHandle(view);
                return returnValue;
            }

            // Each column that has validation data gets a _Validation record. An existing key is
            // overwritten and marked Update, and a new key is added.
            var validations = tableInfo.Columns.Where(info => info.Validation != null);
            foreach (ColumnInfo validation in validations)
            {
                var info = validation.Validation;
                var rec = new ValidationRecord(tableInfo.Name, validation.Name, info);
                var key = new ValidationKey(rec);
                if (DB.Validation.ContainsKey(key))
                {
                    rec.PersistAction = DataLayer.RecordAction.Update;
                    DB.Validation[key] = rec;
                }
                else
                {
                    DB.Validation.Add(key, rec);
                }
            }

            returnValue = MSIAPI.MsiViewClose(view);
            MSIAPI.MsiCloseHandle(view);
            return returnValue;
        }
    }
}
