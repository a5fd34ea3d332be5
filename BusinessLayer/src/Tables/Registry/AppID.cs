/*
 * Fills the AppId table in two ways: Parse copies the rows of a package's AppId table, and Fill
 * derives rows from the captured registry in DB.Registry. Fill scans HKCR for class keys whose
 * AppID value is a GUID and whose class also has a server subkey (checked by HasServer). It
 * gathers each distinct GUID once, then AddRecord builds a row from that GUID's HKCR\AppID key.
 * AddRecord sets ToRemove on each registry record it takes a value from, so that value is written
 * through the AppId row and not as a Registry row. The table's dictionary, keyed by Identifier, is
 * shared by both paths, and a key that is already present is never rebuilt.
 */
using System;
using System.Collections.Generic;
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
    ///     The AppId table. A row is built for each AppID that a COM class key of the captured
    ///     registry names (HKCR\CLSID\{clsid}, value AppID), from the values of its
    ///     HKCR\AppID\{GUID} key.
    /// </summary>
    internal class AppID : IdentifierTable<AppIDRecord>, IFillable, IParseMsiStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override string TableName
        {
            get { return "AppId"; }
        }

        #region Implementation of IFillable

        /// <summary>
        ///     Runs before Class.Fill. Only AppIDs of classes that Class.Fill can turn into rows (with
        ///     a LocalServer or InprocServer value) are taken, because the installer registers an
        ///     AppID only through a Class row that names it.
        /// </summary>
        public void Fill()
        {
            // All three switches must be on: AppId filling and Class filling in the profile, and
            // the AddRegistry option. If any one is off, the table keeps only what Parse loaded.
            if (!ProfileConfiguration.CurrentProfile.IsFillAppId
                || !ProfileConfiguration.CurrentProfile.IsFillClass
                || !DB.IsOptionApplied(TransformUpdate.AddRegistry))
            {
                return;
            }

            var appIds = new List<string>();
            // Records already flagged ToRemove are skipped, and a record without a name or value
            // cannot carry an AppID value.
            foreach (RegistryRecord record in DB.Registry.Values.Where(
                item => item.Root == RegistryRoots.HKCR && !item.ToRemove && item.Name != null && item.Value != null))
            {
                // Substring(6) drops the six characters of "CLSID\", so
                // "CLSID\{guid}\InprocServer32" fails the backslash test and only the class key
                // itself qualifies.
                string key = record.Key.ToString();
                string name = record.Name.ToString();
                // Uppercasing makes GUIDs that differ only in case collapse into one entry of
                // appIds.
                string value = record.Value.ToString().ToUpper();

                // The same test as Class.AddRecord: an "AppID" value holding a GUID on the
                // "CLSID\{guid}" key itself.
                if (!key.StartsWith(@"CLSID\", StringComparison.OrdinalIgnoreCase)
                    || !RegistryBase.TestGuid.Match(key.Substring(6)).Success
                    || key.Substring(6).Contains(@"\")
                    || !name.StartsWith("appid", StringComparison.OrdinalIgnoreCase)
                    || !RegistryBase.TestGuid.Match(value).Success)
                {
                    continue;
                }

                // The duplicate test runs first, because HasServer walks the whole registry for
                // each candidate.
                if (!appIds.Contains(value) && HasServer(key))
                {
                    appIds.Add(value);
                }
            }

            foreach (string appId in appIds)
            {
                // A failure is logged and that AppID is skipped, so the remaining AppIDs still get
                // rows.
                try
                {
                    AddRecord(appId);
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("{0}\n{1}\n{2}\n*************************************************************************\n",
                                            e.Message, appId, e.StackTrace));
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
            // GetTable returns null when the package has no AppId table, and the table is then
            // left as it is.
            MsiTable table = msi.Msi.GetTable("appid");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                string appId;
                string remoteServerName;
                string localService;
                string serviceParameters;
                string dllSurrogate;
                short? activateAtStorage;
                short? runAsInteractiveUser;
                // Reading a column by a name the package table lacks throws KeyNotFoundException.
                // It is rethrown with the package file name, which stops the whole parse.
                try
                {
                    appId = row["AppId"] as string;
                    remoteServerName = row["RemoteServerName"] as string;
                    localService = row["LocalService"] as string;
                    serviceParameters = row["ServiceParameters"] as string;
                    dllSurrogate = row["DllSurrogate"] as string;
                    activateAtStorage = row["ActivateAtStorage"] as short?;
                    runAsInteractiveUser = row["RunAsInteractiveUser"] as short?;
                }
                catch (KeyNotFoundException e)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "AppId", string.Empty,
                                                         "Table AppId does not contains all necessary columns.", e);
                }

                // A row without a key is skipped, because the key is the dictionary key.
                if (appId == null)
                {
                    continue;
                }

                var key = new Identifier(appId, true);
                // Assigning through the indexer replaces an earlier row with the same key, so of
                // two duplicate keys the last one wins.
                this[key] = new AppIDRecord(key,
                                            remoteServerName == null ? null : new Formatted(remoteServerName),
                                            localService == null ? null : new Formatted(localService),
                                            serviceParameters == null ? null : new Formatted(serviceParameters),
                                            dllSurrogate == null ? null : new Formatted(dllSurrogate),
                                            activateAtStorage,
                                            runAsInteractiveUser)
                                {
                                    PersistAction = RecordAction.Not
                                };
            }
        }

        #endregion

        /// <summary>
        ///     Builds the row from the values of HKCR\AppID\{GUID}. The values the row holds are
        ///     flagged for removal; values it cannot hold (an empty value, a RunAs account other than
        ///     the interactive user, the description) stay in the Registry table. An AppID that
        ///     already has a row is left as it is.
        /// </summary>
        private void AddRecord(string appId)
        {
            var key = new Identifier(appId, true);
            // An AppID that already has a row, from Parse or an earlier call, sets no ToRemove
            // flags, so its registry values stay in the Registry table.
            if (ContainsKey(key))
            {
                return;
            }

            Formatted remoteServerName = null;
            Formatted localService = null;
            Formatted serviceParameters = null;
            Formatted dllSurrogate = null;
            int? activateAtStorage = null;
            int? runAsInteractiveUser = null;

            // The key is compared ignoring case against "AppID\" plus the uppercased GUID, so a
            // lowercase registry key still matches. Only values on that key count, not values on
            // its subkeys.
            foreach (RegistryRecord record in DB.Registry.Values.Where(
                item => item.Root == RegistryRoots.HKCR
                        && item.Key.ToString().Equals(@"AppID\" + appId, StringComparison.OrdinalIgnoreCase)
                        && item.Name != null && item.Value != null))
            {
                string name = record.Name.ToString();
                string value = record.Value.ToString();
                // An empty value is skipped before the name test, so it is never flagged and stays
                // in the Registry table.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                bool taken = true;
                if (name.Equals("RemoteServerName", StringComparison.OrdinalIgnoreCase))
                {
                    remoteServerName = new Formatted(value);
                }
                else if (name.Equals("LocalService", StringComparison.OrdinalIgnoreCase))
                {
                    localService = new Formatted(value);
                }
                else if (name.Equals("ServiceParameters", StringComparison.OrdinalIgnoreCase))
                {
                    serviceParameters = new Formatted(value);
                }
                else if (name.Equals("DllSurrogate", StringComparison.OrdinalIgnoreCase))
                {
                    dllSurrogate = new Formatted(value);
                }
                else if (name.Equals("ActivateAtStorage", StringComparison.OrdinalIgnoreCase)
                         && value.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    // Only "Y" in any case sets the flag. "N" or any other text falls through to
                    // the else branch and stays in the Registry table; RunAs works the same way
                    // with "Interactive User".
                    activateAtStorage = 1;
                }
                else if (name.Equals("RunAs", StringComparison.OrdinalIgnoreCase)
                         && value.Equals("Interactive User", StringComparison.OrdinalIgnoreCase))
                {
                    runAsInteractiveUser = 1;
                }
                else
                {
                    taken = false;
                }

                if (taken)
                {
                    // This flag is what takes the value out of the Registry table, and Fill's own
                    // scan skips flagged records.
                    record.ToRemove = true;
                }
            }

            // The row is added even when no value was taken, and then all its optional columns are
            // null.
            this[key] = new AppIDRecord(key, remoteServerName, localService, serviceParameters, dllSurrogate,
                                        activateAtStorage, runAsInteractiveUser);
        }

        /// <summary>
        ///     True when the "CLSID\{guid}" key has a LocalServer(32) or InprocServer(32) subkey with
        ///     a default value, the entry Class.AddRecord needs.
        /// </summary>
        private static bool HasServer(string classKey)
        {
            // Any stops at the first matching record.
            return DB.Registry.Values.Any(
                item =>
                {
                    // Only a default value counts, that is one with an empty name, and it must
                    // hold non-empty data. A named value under the server key does not count.
                    if (item.Root != RegistryRoots.HKCR || item.Name == null || item.Value == null
                        || !string.IsNullOrEmpty(item.Name.ToString()) || string.IsNullOrEmpty(item.Value.ToString()))
                    {
                        return false;
                    }

                    string key = item.Key.ToString();
                    // For "CLSID\{guid}" this matches "CLSID\{guid}\InprocServer32" exactly, but
                    // not "CLSID\{guid}\InprocServer32\ThreadingModel".
                    return key.Equals(classKey + @"\LocalServer", StringComparison.OrdinalIgnoreCase)
                           || key.Equals(classKey + @"\LocalServer32", StringComparison.OrdinalIgnoreCase)
                           || key.Equals(classKey + @"\InprocServer", StringComparison.OrdinalIgnoreCase)
                           || key.Equals(classKey + @"\InprocServer32", StringComparison.OrdinalIgnoreCase);
                });
        }
    }
}
