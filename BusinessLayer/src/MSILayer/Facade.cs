/*
 * Wraps one msi.dll database handle and turns its views, records and summary stream into managed
 * rows and a SummaryInfo object. Reads go through Query, which reads the column names and types
 * first and then copies every fetched row into an MsiRecord, so callers never hold msi.dll record
 * handles. Writes go through Execute, which binds MsiField values to the ? markers of a statement;
 * Update builds such a statement from the table's primary keys. On a transacted database changes
 * stay pending until Commit, which SetSummaryInfo also calls after it persists the summary stream.
 * Each method closes the temporary handles it opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MSILayer
{
    /// <summary>
    /// An open MSI database. CreateFacade returns null when the package cannot be opened; the
    /// handle is closed on Dispose unless the facade wraps a handle the caller owns.
    /// </summary>
    public class Facade : IDisposable
    {
        /// <summary>MSI_NULL_INTEGER: the value msi.dll gives for an empty integer field.</summary>
        private const int NullInteger = int.MinValue;

        /// <summary>
        /// True only for handles opened by CreateFacade(path), so a wrapped handle that the caller
        /// owns outlives the facade.
        /// </summary>
        private readonly bool _ownsHandle;

        private Facade(IntPtr handle, bool ownsHandle)
        {
            Handle = handle;
            _ownsHandle = ownsHandle;
        }

        /// <summary>
        /// Dispose sets this to zero.
        /// </summary>
        public IntPtr Handle { get; private set; }

        public static Facade CreateFacade(string path, bool readOnly = false)
        {
            IntPtr handle;
            // A transacted open keeps every change in memory until Commit, so a facade disposed
            // without Commit drops its edits; a read-only open cannot be committed.
            var mode = readOnly ? MSIDBOPEN.MSIDBOPEN_READONLY : MSIDBOPEN.MSIDBOPEN_TRANSACT;
            // Any failure code, such as a missing file or a file that is not a database, gives
            // null and not an exception, so callers must test the result.
            if (MSIAPI.MsiOpenDatabase(path, mode, out handle) != MSIERROR.ERROR_SUCCESS)
            {
                return null;
            }

            return new Facade(handle, true);
        }

        /// <summary>
        /// Wraps a database handle that stays the caller's to close.
        /// </summary>
        public static Facade CreateFacade(IntPtr hDatabase)
        {
            // With ownsHandle false, Dispose only clears Handle and leaves closing to the caller.
            return new Facade(hDatabase, false);
        }

        /// <summary>
        /// Only a stored table reads as true; a temporary table, a table that does not exist and an
        /// error all give other values and so read as false.
        /// </summary>
        public bool TablePersistent(string tableName)
        {
            // MSICONDITION_TRUE
            return MSIAPI.MsiDatabaseIsTablePersistent(Handle, tableName) == 1;
        }

        public MSIERROR Commit()
        {
            return MSIAPI.MsiDatabaseCommit(Handle);
        }

        /// <summary>
        /// The Value of a row of the Property table, or null when there is none.
        /// </summary>
        public string GetProperty(string name)
        {
            // The one-field record binds the name to the single ? marker, so the name is never
            // spliced into the SQL text.
            IntPtr record = MSIAPI.MsiCreateRecord(1);
            try
            {
                MSIAPI.MsiRecordSetString(record, 1, name);
                // Query returns a list that is already filled, so the view has finished with the
                // parameter record before the finally block closes it. If several rows match, only
                // the first Value is returned.
                return Query("SELECT `Value` FROM `Property` WHERE `Property` = ?", record)
                    .Select(row => row["Value"].StringData)
                    .FirstOrDefault();
            }
            finally
            {
                MSIAPI.MsiCloseHandle(record);
            }
        }

        /// <summary>
        /// All columns of the rows of a table that meet the condition (SQL text; null or empty
        /// for all rows).
        /// </summary>
        public IEnumerable<MsiRecord> Select(string tableName, string condition)
        {
            // The table name is backquoted, but the condition is appended as raw MSI SQL and must
            // carry its own quoting, e.g. "`Component_` = 'Main'".
            var sql = string.Format("SELECT * FROM `{0}`", tableName);
            if (!string.IsNullOrEmpty(condition))
            {
                sql += " WHERE " + condition;
            }

            // IntPtr.Zero tells MsiViewExecute that there are no ? markers to bind.
            return Query(sql, IntPtr.Zero);
        }

        /// <summary>
        /// Writes the named columns of a row that Select read back to its table, found by the
        /// table's primary key.
        /// </summary>
        public MSIERROR Update(string tableName, MsiRecord record, string[] columns)
        {
            IntPtr keys;
            // The keys record has one field per primary key column, e.g. one for a single-key
            // table and two for a compound key.
            var result = MSIAPI.MsiDatabaseGetPrimaryKeys(Handle, tableName, out keys);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            var keyNames = new List<string>();
            var count = MSIAPI.MsiRecordGetFieldCount(keys);
            for (uint i = 1; i <= count; i++)
            {
                keyNames.Add(GetString(keys, i));
            }
            MSIAPI.MsiCloseHandle(keys);

            // The values must follow the order of the ? markers, SET columns first and keys
            // second. For table File and columns {"FileSize"} the statement is "UPDATE `File` SET
            // `FileSize` = ? WHERE `File` = ?" with the fields FileSize, File. Every named column
            // and key must be in the record, or the indexer throws KeyNotFoundException; rows from
            // Select hold all columns.
            var fields = columns.Select(column => record[column]).Concat(keyNames.Select(key => record[key])).ToList();
            var sql = string.Format("UPDATE `{0}` SET {1} WHERE {2}", tableName,
                string.Join(", ", columns.Select(column => "`" + column + "` = ?")),
                string.Join(" AND ", keyNames.Select(key => "`" + key + "` = ?")));

            // Returns the code from opening or running the view; the change stays pending until
            // Commit.
            return Execute(sql, fields);
        }

        public MSIERROR GetSummaryInfo(out SummaryInfo info)
        {
            // info stays null on any failure, so callers check the returned code before they read
            // it.
            info = null;
            IntPtr summary = IntPtr.Zero;
            // An update count of 0 opens the summary stream for reading only; the path is null
            // because the open database handle is passed.
            var result = MSIAPI.MsiGetSummaryInformation(Handle, null, 0, ref summary);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            try
            {
                // Template holds "platform;languages", so "Intel;1033,1031" splits into Platform
                // "Intel" and Languages "1033,1031". With no semicolon the whole text becomes
                // Platform and Languages is empty. A missing Template becomes an empty string, so
                // IndexOf never runs on null.
                var template = GetSummaryString(summary, StandardSummaryProperty.Template) ?? string.Empty;
                var separator = template.IndexOf(';');
                // Word Count is a bit field: 1 for short file names, 2 for compressed, 4 for an
                // administrative image. A value of 6 sets Compressed and AdminImage, and a missing
                // value reads as 0, which leaves all three false.
                var wordCount = GetSummaryInteger(summary, StandardSummaryProperty.WordCount);
                // The package code is read from the Revision Number property and the schema from
                // Page Count.
                info = new SummaryInfo
                {
                    Title = GetSummaryString(summary, StandardSummaryProperty.Title),
                    Subject = GetSummaryString(summary, StandardSummaryProperty.Subject),
                    Author = GetSummaryString(summary, StandardSummaryProperty.Author),
                    Keywords = GetSummaryString(summary, StandardSummaryProperty.Keywords),
                    Comments = GetSummaryString(summary, StandardSummaryProperty.Comments),
                    Platform = separator < 0 ? template : template.Substring(0, separator),
                    Languages = separator < 0 ? string.Empty : template.Substring(separator + 1),
                    LastSavedBy = GetSummaryString(summary, StandardSummaryProperty.LastSavedBy),
                    PackageCode = GetSummaryString(summary, StandardSummaryProperty.RevisionNumber),
                    CreatingApplication = GetSummaryString(summary, StandardSummaryProperty.CreatingApplication),
                    LastPrinted = GetSummaryTime(summary, StandardSummaryProperty.LastPrinted),
                    CreateTime = GetSummaryTime(summary, StandardSummaryProperty.CreateTime),
                    LastSaved = GetSummaryTime(summary, StandardSummaryProperty.LastSaveTime),
                    Schema = GetSummaryInteger(summary, StandardSummaryProperty.PageCount),
                    Security = GetSummaryInteger(summary, StandardSummaryProperty.Security),
                    ShortFilenames = (wordCount & 1) != 0,
                    Compressed = (wordCount & 2) != 0,
                    AdminImage = (wordCount & 4) != 0
                };
                return MSIERROR.ERROR_SUCCESS;
            }
            finally
            {
                // Closes the summary handle after a successful read and also when reading throws.
                MSIAPI.MsiCloseHandle(summary);
            }
        }

        /// <summary>
        /// Writes the summary information and commits the database.
        /// </summary>
        public MSIERROR SetSummaryInfo(SummaryInfo info)
        {
            IntPtr summary = IntPtr.Zero;
            // An update count of 20 lets the handle change up to 20 properties; this method sets
            // at most 15.
            var result = MSIAPI.MsiGetSummaryInformation(Handle, null, 20, ref summary);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            try
            {
                // Reverses the split in GetSummaryInfo: Platform "x64" with Languages "1033" gives
                // "x64;1033", and empty Languages gives just "x64".
                var template = string.IsNullOrEmpty(info.Languages) ? info.Platform : info.Platform + ";" + info.Languages;
                // ShortFilenames with AdminImage gives 1 | 4 = 5.
                var wordCount = (info.ShortFilenames ? 1 : 0) | (info.Compressed ? 2 : 0) | (info.AdminImage ? 4 : 0);
                // All fifteen setters run before any code is checked, so one failure does not stop
                // the later properties from being set on the handle.
                var results = new[]
                {
                    SetSummaryString(summary, StandardSummaryProperty.Title, info.Title),
                    SetSummaryString(summary, StandardSummaryProperty.Subject, info.Subject),
                    SetSummaryString(summary, StandardSummaryProperty.Author, info.Author),
                    SetSummaryString(summary, StandardSummaryProperty.Keywords, info.Keywords),
                    SetSummaryString(summary, StandardSummaryProperty.Comments, info.Comments),
                    SetSummaryString(summary, StandardSummaryProperty.Template, template),
                    SetSummaryString(summary, StandardSummaryProperty.LastSavedBy, info.LastSavedBy),
                    SetSummaryString(summary, StandardSummaryProperty.RevisionNumber, info.PackageCode),
                    SetSummaryString(summary, StandardSummaryProperty.CreatingApplication, info.CreatingApplication),
                    SetSummaryTime(summary, StandardSummaryProperty.LastPrinted, info.LastPrinted),
                    SetSummaryTime(summary, StandardSummaryProperty.CreateTime, info.CreateTime),
                    SetSummaryTime(summary, StandardSummaryProperty.LastSaveTime, info.LastSaved),
                    SetSummaryInteger(summary, StandardSummaryProperty.PageCount, info.Schema),
                    SetSummaryInteger(summary, StandardSummaryProperty.WordCount, wordCount),
                    SetSummaryInteger(summary, StandardSummaryProperty.Security, info.Security)
                };
                // Takes the first failure in array order. When every call succeeded,
                // FirstOrDefault gives the default value 0, which is ERROR_SUCCESS.
                result = results.FirstOrDefault(code => code != MSIERROR.ERROR_SUCCESS);
                if (result != MSIERROR.ERROR_SUCCESS)
                {
                    return result;
                }

                // Persist writes the changed properties into the database; the following Commit
                // makes them part of the file and returns its own code.
                result = MSIAPI.MsiSummaryInfoPersist(summary);
                return result != MSIERROR.ERROR_SUCCESS ? result : Commit();
            }
            finally
            {
                MSIAPI.MsiCloseHandle(summary);
            }
        }

        public void Dispose()
        {
            // A wrapped handle is never closed here, and clearing Handle afterwards makes a second
            // Dispose do nothing.
            if (_ownsHandle && Handle != IntPtr.Zero)
            {
                MSIAPI.MsiCloseHandle(Handle);
            }
            Handle = IntPtr.Zero;
        }

        /// <summary>
        /// A view that cannot be opened or executed yields an empty list and no exception, so to
        /// callers it looks the same as a query with no rows.
        /// </summary>
        private List<MsiRecord> Query(string sql, IntPtr parameters)
        {
            var rows = new List<MsiRecord>();
            IntPtr view;
            if (MSIAPI.MsiDatabaseOpenView(Handle, sql, out view) != MSIERROR.ERROR_SUCCESS)
            {
                return rows;
            }

            try
            {
                IntPtr names, types;
                // Column info 0 gives a record of names and 1 a record of type strings, one field
                // per column in SELECT order.
                MSIAPI.MsiViewGetColumnInfo(view, 0, out names);
                MSIAPI.MsiViewGetColumnInfo(view, 1, out types);
                var count = MSIAPI.MsiRecordGetFieldCount(names);
                var columns = new List<KeyValuePair<string, bool>>();
                for (uint i = 1; i <= count; i++)
                {
                    // Type strings such as "s72", "L255", "i2" or "I4" begin with a kind letter.
                    // After lowering, a leading i marks an integer column, nullable or not, and
                    // every other column is read as a string.
                    var type = GetString(types, i).ToLowerInvariant();
                    columns.Add(new KeyValuePair<string, bool>(GetString(names, i), type.StartsWith("i")));
                }
                MSIAPI.MsiCloseHandle(names);
                MSIAPI.MsiCloseHandle(types);

                // parameters is either a record for the ? markers or IntPtr.Zero.
                if (MSIAPI.MsiViewExecute(view, parameters) != MSIERROR.ERROR_SUCCESS)
                {
                    return rows;
                }

                IntPtr row = IntPtr.Zero;
                // The fetch returns ERROR_NO_MORE_ITEMS after the last row, which ends the loop.
                // Each fetched record is closed once its fields are copied.
                while (MSIAPI.MsiViewFetch(view, ref row) == MSIERROR.ERROR_SUCCESS)
                {
                    var fields = new List<MsiField>();
                    for (int i = 0; i < columns.Count; i++)
                    {
                        var field = new MsiField(columns[i].Key, columns[i].Value);
                        // msi.dll numbers fields from 1, so list index 0 is field 1.
                        var index = (uint)(i + 1);
                        if (field.IsInteger)
                        {
                            var value = MSIAPI.MsiRecordGetInteger(row, index);
                            // A null integer field comes back as MSI_NULL_INTEGER and is stored as
                            // null, so 0 stays a real value.
                            field.IntegerData = value == NullInteger ? (int?)null : value;
                        }
                        else
                        {
                            field.StringData = GetString(row, index);
                        }
                        fields.Add(field);
                    }
                    rows.Add(new MsiRecord(fields));
                    MSIAPI.MsiCloseHandle(row);
                }
                // Ends the executed query before the finally block releases the view handle.
                MSIAPI.MsiViewClose(view);
            }
            finally
            {
                MSIAPI.MsiCloseHandle(view);
            }

            return rows;
        }

        /// <summary>
        /// Binds parameter i to field i + 1, matching the ? markers in order, and returns the code
        /// from opening or executing the view.
        /// </summary>
        private MSIERROR Execute(string sql, IList<MsiField> parameters)
        {
            IntPtr view;
            var result = MSIAPI.MsiDatabaseOpenView(Handle, sql, out view);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                return result;
            }

            IntPtr record = MSIAPI.MsiCreateRecord((uint)parameters.Count);
            for (int i = 0; i < parameters.Count; i++)
            {
                var index = (uint)(i + 1);
                if (parameters[i].IsInteger)
                {
                    // A null IntegerData is written as MSI_NULL_INTEGER, which msi.dll stores as a
                    // null field, the reverse of how Query reads it.
                    MSIAPI.MsiRecordSetInteger(record, index, parameters[i].IntegerData ?? NullInteger);
                }
                else
                {
                    MSIAPI.MsiRecordSetString(record, index, parameters[i].StringData);
                }
            }

            result = MSIAPI.MsiViewExecute(view, record);
            // The view is closed first, then the record and view handles are released, on every
            // path after the view has opened.
            MSIAPI.MsiViewClose(view);
            MSIAPI.MsiCloseHandle(record);
            MSIAPI.MsiCloseHandle(view);
            return result;
        }

        internal static string GetString(IntPtr record, uint field)
        {
            uint size = 0;
            var buffer = new StringBuilder(1);
            // The first call, with a size of 0, only learns the length. A field "ProductName" sets
            // size to 11, which excludes the terminator, so size++ gives a 12-character buffer for
            // the second call; any other failure returns null.
            var result = MSIAPI.MsiRecordGetString(record, field, buffer, ref size);
            if (result == MSIERROR.ERROR_MORE_DATA)
            {
                size++;
                buffer = new StringBuilder((int)size);
                result = MSIAPI.MsiRecordGetString(record, field, buffer, ref size);
            }

            return result == MSIERROR.ERROR_SUCCESS ? buffer.ToString() : null;
        }

        private static string GetSummaryString(IntPtr summary, StandardSummaryProperty property)
        {
            var type = PropertyDataTypes.Empty;
            var value = 0;
            var time = new FILETIME();
            uint size = 0;
            var buffer = new StringBuilder(1);
            var result = MSIAPI.MsiSummaryInfoGetProperty(summary, property, ref type, ref value, ref time, buffer, ref size);
            if (result == MSIERROR.ERROR_MORE_DATA)
            {
                size++;
                buffer = new StringBuilder((int)size);
                result = MSIAPI.MsiSummaryInfoGetProperty(summary, property, ref type, ref value, ref time, buffer, ref size);
            }

            // A property that is missing or that holds a time or an integer gives null rather than
            // text.
            return result == MSIERROR.ERROR_SUCCESS && type == PropertyDataTypes.Lpstr ? buffer.ToString() : null;
        }

        private static int GetSummaryInteger(IntPtr summary, StandardSummaryProperty property)
        {
            var type = PropertyDataTypes.Empty;
            var value = 0;
            var time = new FILETIME();
            uint size = 0;
            // No buffer is passed because only the integer comes back here; I2 and I4 both land in
            // value, and a missing or differently typed property gives 0.
            MSIAPI.MsiSummaryInfoGetProperty(summary, property, ref type, ref value, ref time, null, ref size);
            return type == PropertyDataTypes.I2 || type == PropertyDataTypes.I4 ? value : 0;
        }

        private static DateTime GetSummaryTime(IntPtr summary, StandardSummaryProperty property)
        {
            var type = PropertyDataTypes.Empty;
            var value = 0;
            var time = new FILETIME();
            uint size = 0;
            MSIAPI.MsiSummaryInfoGetProperty(summary, property, ref type, ref value, ref time, null, ref size);
            if (type != PropertyDataTypes.Filetime)
            {
                // DateTime.MinValue marks a missing time, and SetSummaryTime skips that value so
                // that it is never written back.
                return DateTime.MinValue;
            }

            // Joins the halves into one 64-bit count, so high 1 and low 2 give 4294967298;
            // FromFileTime returns it as local time.
            return DateTime.FromFileTime(((long)time.dwHighDateTime << 32) | time.dwLowDateTime);
        }

        private static MSIERROR SetSummaryString(IntPtr summary, StandardSummaryProperty property, string value)
        {
            var time = new FILETIME();
            // A null string leaves the property untouched and counts as success, so unset
            // SummaryInfo fields keep their stored text.
            return value == null
                ? MSIERROR.ERROR_SUCCESS
                : MSIAPI.MsiSummaryInfoSetProperty(summary, property, PropertyDataTypes.Lpstr, 0, ref time, value);
        }

        private static MSIERROR SetSummaryInteger(IntPtr summary, StandardSummaryProperty property, int value)
        {
            var time = new FILETIME();
            // Always written as I4, even for a property that was read as I2.
            return MSIAPI.MsiSummaryInfoSetProperty(summary, property, PropertyDataTypes.I4, value, ref time, null);
        }

        private static MSIERROR SetSummaryTime(IntPtr summary, StandardSummaryProperty property, DateTime value)
        {
            if (value == DateTime.MinValue)
            {
                return MSIERROR.ERROR_SUCCESS;
            }

            // ToFileTime turns local time into a UTC count; the uint cast keeps the low 32 bits
            // and the shift the high ones, the reverse of GetSummaryTime.
            var fileTime = value.ToFileTime();
            var time = new FILETIME { dwLowDateTime = (uint)fileTime, dwHighDateTime = (uint)(fileTime >> 32) };
            return MSIAPI.MsiSummaryInfoSetProperty(summary, property, PropertyDataTypes.Filetime, 0, ref time, null);
        }
    }
}
