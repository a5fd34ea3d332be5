using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MSILayer;

namespace DataLayer
{
    /// <summary>
    /// Writes table rows into an open MSI database. Values always travel as record fields bound
    /// to the '?' markers of the SQL, never inside its text.
    /// </summary>
    public static class DataHelper
    {
        /// <summary>MSI_NULL_INTEGER: an empty integer field.</summary>
        private const int NullInteger = int.MinValue;

        /// <summary>
        /// One column of a row: its name, whether it is part of the primary key, its type
        /// (STRING or NUMBER) and its value as text.
        /// </summary>
        public class SqlConstructor
        {
            public const string STRING = "Str";
            public const string NUMBER = "Num";

            public string Field { get; set; }
            public bool IsKey { get; set; }
            public string Type { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Writes the row: added when its key is new, else the row with that key is replaced.
        /// </summary>
        public static MSIERROR SetData(IntPtr hDatabase, string table, SqlConstructor[] fields)
        {
            return SetData(hDatabase, table, fields, RecordAction.Create);
        }

        /// <summary>
        /// Writes the row only where the table is part of the package; a missing table is
        /// skipped when skipMissingTable is set.
        /// </summary>
        public static MSIERROR SetData(IntPtr hDatabase, string table, SqlConstructor[] fields, bool skipMissingTable)
        {
            if (skipMissingTable && MSIAPI.MsiDatabaseIsTablePersistent(hDatabase, table) != 1)
            {
                return MSIERROR.ERROR_SUCCESS;
            }

            return SetData(hDatabase, table, fields);
        }

        /// <summary>
        /// Applies the action to the row: Create and Update write it (added or replaced by key),
        /// Delete and CriticalDelete remove the row with its key, the others leave it.
        /// </summary>
        public static MSIERROR SetData(IntPtr hDatabase, string table, SqlConstructor[] fields, RecordAction action)
        {
            var keys = fields.Where(field => field.IsKey).ToArray();
            switch (action)
            {
                case RecordAction.Create:
                case RecordAction.Update:
                    var result = RowExists(hDatabase, table, keys, out bool exists);
                    if (result != MSIERROR.ERROR_SUCCESS)
                    {
                        return result;
                    }

                    if (exists)
                    {
                        var values = fields.Where(field => !field.IsKey).ToArray();
                        if (values.Length == 0)
                        {
                            return MSIERROR.ERROR_SUCCESS;
                        }

                        return Execute(hDatabase,
                            string.Format("UPDATE `{0}` SET {1} WHERE {2}", table, Assignments(values, ", "), Assignments(keys, " AND ")),
                            values.Concat(keys).ToArray());
                    }

                    return Execute(hDatabase,
                        string.Format("INSERT INTO `{0}` ({1}) VALUES ({2})", table,
                            string.Join(", ", fields.Select(field => "`" + field.Field + "`")),
                            string.Join(", ", fields.Select(field => "?"))),
                        fields);
                case RecordAction.Delete:
                case RecordAction.CriticalDelete:
                    return Execute(hDatabase, string.Format("DELETE FROM `{0}` WHERE {1}", table, Assignments(keys, " AND ")), keys);
                default:
                    return MSIERROR.ERROR_SUCCESS;
            }
        }

        /// <summary>
        /// Writes a row of a binary table (Binary, Icon) that the query selects: the name into
        /// its key column and the file's contents into its data column. A row with that name is
        /// replaced.
        /// </summary>
        public static MSIERROR ExecuteBinary(IntPtr hDatabase, string query, string name, string filePath)
        {
            IntPtr view;
            var result = MSIAPI.MsiDatabaseOpenView(hDatabase, query, out view);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            IntPtr columns;
            result = MSIAPI.MsiViewGetColumnInfo(view, 0, out columns);
            MSIAPI.MsiCloseHandle(view);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            var keyColumn = Facade.GetString(columns, 1);
            var dataColumn = Facade.GetString(columns, 2);
            MSIAPI.MsiCloseHandle(columns);
            var table = Regex.Match(query, @"FROM\s+`?(\w+)`?", RegexOptions.IgnoreCase).Groups[1].Value;

            var key = new[] { new SqlConstructor { Field = keyColumn, IsKey = true, Type = SqlConstructor.STRING, Value = name } };
            result = SetData(hDatabase, table, key, RecordAction.Delete);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            result = MSIAPI.MsiDatabaseOpenView(hDatabase,
                string.Format("INSERT INTO `{0}` (`{1}`, `{2}`) VALUES (?, ?)", table, keyColumn, dataColumn), out view);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            IntPtr record = MSIAPI.MsiCreateRecord(2);
            MSIAPI.MsiRecordSetString(record, 1, name);
            result = MSIAPI.MsiRecordSetStream(record, 2, filePath);
            if (result == MSIERROR.ERROR_SUCCESS)
            {
                result = MSIAPI.MsiViewExecute(view, record);
            }
            MSIAPI.MsiViewClose(view);
            MSIAPI.MsiCloseHandle(record);
            MSIAPI.MsiCloseHandle(view);
            return result;
        }

        private static string Assignments(IEnumerable<SqlConstructor> fields, string separator)
        {
            return string.Join(separator, fields.Select(field => "`" + field.Field + "` = ?"));
        }

        private static MSIERROR RowExists(IntPtr hDatabase, string table, SqlConstructor[] keys, out bool exists)
        {
            exists = false;
            IntPtr view;
            var result = MSIAPI.MsiDatabaseOpenView(hDatabase,
                string.Format("SELECT {0} FROM `{1}` WHERE {2}", string.Join(", ", keys.Select(key => "`" + key.Field + "`")), table, Assignments(keys, " AND ")),
                out view);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            IntPtr parameters = CreateRecord(keys);
            result = MSIAPI.MsiViewExecute(view, parameters);
            if (result == MSIERROR.ERROR_SUCCESS)
            {
                IntPtr row = IntPtr.Zero;
                exists = MSIAPI.MsiViewFetch(view, ref row) == MSIERROR.ERROR_SUCCESS;
                MSIAPI.MsiCloseHandle(row);
                MSIAPI.MsiViewClose(view);
            }
            MSIAPI.MsiCloseHandle(parameters);
            MSIAPI.MsiCloseHandle(view);
            return result;
        }

        private static MSIERROR Execute(IntPtr hDatabase, string sql, SqlConstructor[] parameters)
        {
            IntPtr view;
            var result = MSIAPI.MsiDatabaseOpenView(hDatabase, sql, out view);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            IntPtr record = CreateRecord(parameters);
            result = MSIAPI.MsiViewExecute(view, record);
            MSIAPI.MsiViewClose(view);
            MSIAPI.MsiCloseHandle(record);
            MSIAPI.MsiCloseHandle(view);
            return result;
        }

        private static IntPtr CreateRecord(IList<SqlConstructor> fields)
        {
            IntPtr record = MSIAPI.MsiCreateRecord((uint)fields.Count);
            for (int i = 0; i < fields.Count; i++)
            {
                var index = (uint)(i + 1);
                if (fields[i].Type == SqlConstructor.NUMBER)
                {
                    int value;
                    MSIAPI.MsiRecordSetInteger(record, index,
                        int.TryParse(fields[i].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : NullInteger);
                }
                else
                {
                    MSIAPI.MsiRecordSetString(record, index, fields[i].Value);
                }
            }

            return record;
        }
    }
}
