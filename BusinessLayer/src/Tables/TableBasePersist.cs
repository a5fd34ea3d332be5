using System;
using System.Linq;
using System.Text;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using MSILayer;

namespace BusinessLayer.Tables
{
    /// <summary>
    /// Key making and writing of the table into an MSI database.
    /// </summary>
    abstract partial class TableBase<TKey, TValue, TFactory>
    {
        /// <summary>
        /// Builds a key that is not yet in the table. The name is made a valid MSI identifier first:
        /// characters other than ASCII letters, digits, underscores and periods are dropped, an
        /// empty result becomes defaultName, and a result that starts with a digit or a period gets
        /// defaultName in front. While the key is taken, a counter is appended to the name; the
        /// counters are kept per base key until Dispose, so later keys with the same base go on
        /// from the last number used. Example: with "File" taken, the key becomes "File1", then
        /// "File2".
        /// </summary>
        public TKey NewUniqueKey(string fromName, string defaultName)
        {
            var factory = new TFactory();
            return NewUniqueKey(fromName, defaultName, factory.CreateKey);
        }

        /// <summary>
        /// Same as <see cref="NewUniqueKey(string, string)"/>, with the key made from the name by
        /// createKey.
        /// </summary>
        protected TKey NewUniqueKey(string fromName, string defaultName, Func<string, TKey> createKey)
        {
            string name = ToIdentifierName(fromName, defaultName);
            TKey baseKey = createKey(name);
            TKey key = baseKey;
            while (ContainsKey(key))
            {
                int counter;
                if (!_idCounters.TryGetValue(baseKey, out counter))
                {
                    counter = 1;
                }
                _idCounters[baseKey] = counter + 1;
                key = createKey(name + counter);
            }
            return key;
        }

        private static string ToIdentifierName(string fromName, string defaultName)
        {
            var name = new StringBuilder();
            foreach (char ch in fromName ?? string.Empty)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '.')
                {
                    name.Append(ch);
                }
            }
            if (name.Length == 0)
            {
                return defaultName;
            }
            if (char.IsDigit(name[0]) || name[0] == '.')
            {
                name.Insert(0, defaultName);
            }
            return name.ToString();
        }

        /// <summary>
        /// Writes the records that are new, changed or to be deleted through their own
        /// WriteToMSIDB; records read from the package and left unchanged (PersistAction Not) are
        /// already there and are skipped. The table is created first when the database lacks it.
        /// A record whose text does not fit the code page of the package is not written, and
        /// GeneralConfiguration.MsiCodePageConflict is set. The first record that fails stops the
        /// write and its error is returned.
        /// </summary>
        public MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            if (Values.All(HasPersistedRecords))
            {
                return MSIERROR.ERROR_SUCCESS;
            }

            string errorMessage = string.Empty;
            MSIERROR result = CheckAndCreateTable(hDatabase, TableName, ref errorMessage);
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                log.ErrorFormat("Table '{0}' cannot be created ({1}). {2}", TableName, result, errorMessage);
                return result;
            }

            // A transform keeps the code page of the original package, a package gets the one of
            // the profile. 0 (none given) and -1 (not read) are not checked.
            int codePage = DB.PackageType == PackageType.Mst
                               ? GeneralConfiguration.VendorMsiCodePage
                               : ProfileConfiguration.CurrentProfile.CodePage;
            bool showPercentage = ProfileConfiguration.CurrentProfile.ShowPersistingPercentage;

            var records = Values.Where(HasNotPersistedRecords).ToList();
            int lastPercentage = -1;
            for (int i = 0; i < records.Count; i++)
            {
                TValue record = records[i];
                if (codePage > 0 && !record.IsCorrectConvert(codePage))
                {
                    GeneralConfiguration.MsiCodePageConflict = true;
                    log.WarnFormat("Record '{0}' of table '{1}' does not fit code page {2} and is not written.",
                                   record, TableName, codePage);
                }
                else
                {
                    result = record.WriteToMSIDB(hDatabase);
                    if (result != MSIERROR.ERROR_SUCCESS)
                    {
                        log.ErrorFormat("Record '{0}' of table '{1}' cannot be written ({2}).", record, TableName, result);
                        return result;
                    }
                }

                if (showPercentage)
                {
                    // Progress is logged in steps of ten percent.
                    int percentage = (i + 1) * 100 / records.Count / 10 * 10;
                    if (percentage != lastPercentage)
                    {
                        lastPercentage = percentage;
                        log.DebugFormat("{1} '{0}': {2}%", this, Messages.GetText("PERSISTING"), percentage);
                    }
                }
            }
            return MSIERROR.ERROR_SUCCESS;
        }
    }
}
