/*
 * Maintains the MSI TypeLib table. Parse loads the package's existing TypeLib rows and marks them
 * as not to be written again. Fill is gated by the profile and two registry transform options: it
 * first updates existing rows from newly created HKCR TypeLib registry values, then builds new
 * rows from created CLSID\...\TypeLib and TypeLib\{GUID} keys. Registry values taken into a
 * TypeLib row are flagged ToRemove. Versions are stored as major*256+minor in decimal, and
 * GetVersionHex and GetVersionString convert between that number and the registry's hex
 * major.minor form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Common.Utils;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Table of TypeLibRecord rows keyed by TypeLibKey, filled both from registry records and from
    /// a parsed MSI.
    /// </summary>
    internal class TypeLib : TableBase<TypeLibKey, TypeLibRecord, TypeLibIdentifierFactory>, IFillable, IParseMsiStrategy
    {
        /// <summary>
        /// Logger named after the declaring type; AddRecord writes the exceptions it catches here.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Name of the MSI table this class fills and parses.
        /// </summary>
        public override string TableName
        {
            get { return "TypeLib"; }
        }
        #region IFiller

        /// <summary>
        /// Matches a braced GUID of 8-4-4-4-12 hex digits in either case. It is not anchored, so a
        /// match anywhere in the tested string succeeds.
        /// </summary>
        private const string ValidGUID = @"\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\}";

        /// <summary>
        /// Built in Fill just before the registry scan; UpdateTypeLibs uses RegistryBase.TestGuid
        /// instead.
        /// </summary>
        private Regex _testGUID;

        public void Fill()
        {
            // Find all CLSID\TypeLib
            if (!ProfileConfiguration.CurrentProfile.IsFillTypeLib)
                return;

            // Updating runs before the AddRegistry check, so existing rows are refreshed even when
            // no new rows are to be added.
            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                UpdateTypeLibs();

            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                return;

            _testGUID = new Regex(ValidGUID, RegexOptions.IgnorePatternWhitespace);
            // Add new TypeLibs from the 'CLSID' and 'TypeLib' registry keys.

            string defReg = DB.Registry.GetDefaultRegistry();

            // Picks created, not yet removed HKCR values whose key is either clsid\{...}\typelib
            // or typelib\{...} with at most one more key level. Substring(8) drops the 8-character
            // typelib\ prefix. For example, typelib\{G}\1.0 passes because its one backslash is
            // both the first and the last, while typelib\{G}\1.0\0\win32 is rejected. Values are
            // skipped when their component's KeyPath starts with the default registry string or
            // the component name ends in _files.
            var exRoots = from record in DB.Registry.Values
                          where record.PersistAction == RecordAction.Create
                                && !record.ToRemove
                                && record.Root == RegistryRoots.HKCR
                                 && ((record.Key.ToString().ToLower().StartsWith("clsid\\{")
                                     && record.Key.ToString().ToLower().EndsWith("}\\typelib")) ||
                                    (record.Key.ToString().ToLower().StartsWith("typelib\\{")
                                     && ((!record.Key.ToString().Substring(8).Contains("\\")
                                          && record.Key.ToString().Substring(8).EndsWith("}"))
                                         || (record.Key.ToString().Substring(8).Contains("\\")
                                             && record.Key.ToString()
                                                      .Substring(8)
                                                      .IndexOf("\\") ==
                                             record.Key.ToString()
                                                   .Substring(8)
                                                   .LastIndexOf("\\")))))
                                && !DB.Component[record.Component_].KeyPath.ToString().StartsWith(defReg)
                                && !record.Component_.ToString().ToLower().EndsWith("_files")
                          select record;

            foreach (RegistryRecord record in exRoots)
            {
                string name;
                string value;
                string libid;
                string version;
                // This test is case-sensitive while the query lowercased the key, so only keys
                // already spelled clsid\{ in lowercase take this branch.
                if (record.Key.ToString().StartsWith("clsid\\{"))
                {
                    

                    name = record.Name.ToString();
                    value = record.Value.ToString();
                    // Only the unnamed default value counts, and it must contain a GUID. Because
                    // name is empty here, AddRecord receives an empty version and has to find the
                    // version under the TypeLib key.
                    if (string.IsNullOrEmpty(name) && _testGUID.Match(value).Success)
                    {
                        AddRecord(value, name);
                    }
                }

                if (!record.Key.ToString().ToLower().StartsWith("typelib\\{")) continue;

                // Trace: for typelib\{G}\1.0, libid becomes {G}\1.0, version 1.0, then libid {G}.
                // For typelib\{G} with no backslash, IndexOf returns -1, so version is the whole
                // remainder {G} and libid stays {G}.
                libid = record.Key.ToString().Substring(8);
                version = libid.Substring(libid.IndexOf("\\") + 1);
                if (libid.IndexOf("\\") > 0)
                    libid = libid.Substring(0, libid.IndexOf("\\"));
                // A row is attempted only when libid contains a braced GUID.
                if (_testGUID.Match(libid).Success)
                {
                    AddRecord(libid, version);
                }
            }
        }

        /// <summary>
        /// Builds one TypeLib row for libId from its HKCR TypeLib\libId registry subtree, unless a
        /// row with that LibId already exists. version is a major.minor hint that registry keys may
        /// override. Any exception is logged and swallowed, so one bad library does not stop Fill.
        /// </summary>
        public void AddRecord(string libId, string version)
        {
            try
            {
                // Validate LibId
                new Identifier(libId.ToUpper());

                // Keeps the version as passed in. It is later replaced only by a dotted version
                // and then names the FLAGS and HELPDIR keys removed at the end.
                string _version = version;
                if (this.Any(item => item.Key.LibId.Equals(libId, StringComparison.InvariantCultureIgnoreCase)))
                    return;

                // file ends up in the Language column. cost is passed to FileAttr, which never
                // assigns it, so it stays empty.
                string file = string.Empty;
                string path = string.Empty;
                string cost = string.Empty;
                string language = string.Empty;
                // Stays empty unless a 0\win32 value is found, and in that case no row is created.
                Identifier component = new Identifier(string.Empty);
                Identifier directory = null;

                RegistryRecord found;
                // Walks every HKCR value under TypeLib\libId\, compared case-insensitively,
                // including values already flagged ToRemove.
                IEnumerable<RegistryRecord> exRoots = from record in DB.Registry.Values
                                                      where
                                                          record.Root == RegistryRoots.HKCR
                                                          && record.Key.ToString().ToLower().StartsWith(("TypeLib\\" + libId + "\\").ToLower())
                                                      select record;

                foreach (var item in exRoots)
                {
                    found = item;
                    // key is the part after TypeLib\libId\, such as 1.0, 1.0\HELPDIR or
                    // 1.0\0\win32.
                    string key = found.Key.ToString().Substring(("TypeLib\\" + libId + "\\").Length);
                    string value = found.Value.ToString();

                    if (key.LastIndexOf("\\", StringComparison.Ordinal) != -1)
                    {
                        //HELPDIR
                        if (key.EndsWith(@"\HELPDIR"))
                        {
                            // A HELPDIR key also reveals the version: 1.0\HELPDIR sets version to
                            // 1.0.
                            if (string.IsNullOrEmpty(version) || version.CompareTo(key.Substring(0, key.LastIndexOf(@"\HELPDIR", StringComparison.OrdinalIgnoreCase))) != 0)
                                version = key.Substring(0, key.LastIndexOf(@"\HELPDIR", StringComparison.Ordinal));

                            key = found.Name.ToString();
                            // Only a non-empty default value of HELPDIR is used.
                            if (!string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                                continue;

                            // A value like [INSTALLDIR] names a directory directly and yields id
                            // INSTALLDIR. [#...] file references and bracketed values containing a
                            // backslash go on to the path lookup instead.
                            if (value.StartsWith("[", StringComparison.Ordinal)
                                && !value.StartsWith("[#", StringComparison.Ordinal)
                                && !value.Contains(@"\")
                                && value.EndsWith("]", StringComparison.Ordinal))
                            {
                                string id = value.Substring(1);
                                id = id.Substring(0, id.IndexOf("]", StringComparison.Ordinal));
                                directory = new Identifier(id, false);
                                found.ToRemove = true;
                                continue;
                            }

                            // Otherwise the resolved value, with trailing backslashes trimmed, is
                            // matched case-insensitively against existing directory paths. If none
                            // matches, a custom directory is added for it, and if that also fails
                            // the value is left in the registry.
                            DirectoryRecord dirRecord =
                                DB.Directory.Values.FirstOrDefault(
                                    record =>
                                        record.Path.Equals(found.RealValueCut.TrimEnd(new[] { '\\' }),
                                            StringComparison.InvariantCultureIgnoreCase));
                            if (dirRecord != null)
                            {
                                directory = dirRecord.DirectoryId;
                                found.ToRemove = true;
                                continue;
                            }

                            dirRecord = DB.Directory.TryAddCustomDirByPath(found.RealValueCut.TrimEnd(new[] { '\\' }));
                            if (dirRecord == null)
                                continue;
                            directory = dirRecord.DirectoryId;
                            found.ToRemove = true;
                            continue;
                        }

                        //0\win32
                        if (key.EndsWith(@"\0\win32"))
                        {
                            // Only the default value of 0\win32 is read. Other subkeys such as
                            // FLAGS fall to the continue below and stay in the registry.
                            key = found.Name.ToString();
                            value = found.Value.ToString();
                            if (!string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                                continue;

                            // path feeds FileAttr. A value such as [#File1] becomes File1 by
                            // dropping the leading [# and the last character; any other value is
                            // lowercased whole.
                            path = value.ToLower();
                            if (value.StartsWith("[#"))
                                path = value.Substring(2, value.Length - 3);

                            // The owning component prefers HKLM_component when set, else the
                            // registry value's own component.
                            component = ReferenceEquals(found.HKLM_component, null)
                                ? found.Component_
                                : found.HKLM_component;

                            found.ToRemove = true;
                            continue;
                        }

                        continue;
                    }

                    // Version
                    if (key.Contains(".") && (string.IsNullOrEmpty(version) || version.CompareTo(key) != 0))
                        version = key;

                    // The default value of a version key such as 1.0 is kept in language and
                    // passed as the description argument of the final AddRecord.
                    if (key.Contains(".") && !string.IsNullOrEmpty(value))
                        language = value;

                    // Values directly under TypeLib\libId\ are flagged here. Flags set during this
                    // loop stay set even if the method returns early at the component or feature
                    // check below.
                    found.ToRemove = true;
                }

                // With no 0\win32 value there is no component, and with no FeatureComponents entry
                // for it there is no feature; in either case no row is added.
                if (component == new Identifier(""))
                    return;

                Identifier feature = FeatureIdentifier(component);
                if (feature == new Identifier(""))
                    return;

                string _file = string.Empty;
                // FileAttr assigns only its third argument, so _file receives the version of the
                // component's file named by path while cost and file are unchanged. file then
                // defaults to "0" and becomes the row's Language.
                FileAttr(component, path, ref _file, ref cost, ref file);

                if (string.IsNullOrEmpty(file))
                {
                    file = "0";
                }
                if (!version.Contains(".") && _file.Contains("."))
                {
                    version = _file;
                }
                // _version keeps the registry spelling that names the FLAGS and HELPDIR keys,
                // while version is converted below to the stored number.
                if (_version.CompareTo(version) != 0 && version.Contains("."))
                {
                    _version = version;
                }
                version = GetVersionHex(version);
                string keyFlag = (@"TypeLib\" + libId + @"\" + _version + @"\FLAGS").ToLower();
                string keyHelp = (@"TypeLib\" + libId + @"\" + _version + @"\HELPDIR").ToLower();

                // Also flags the default FLAGS value when it equals "0" and an empty default
                // HELPDIR value under this version, unless they are already flagged.
                var exFlagsHelp = from record in DB.Registry.Values
                                  where record.Root == RegistryRoots.HKCR
                                        && ((record.Key.ToString().ToLower().StartsWith(keyFlag)
                                             && string.IsNullOrEmpty(record.Name.ToString())
                                             && record.Value.ToString().CompareTo("0") == 0)
                                            || (record.Key.ToString().ToLower().StartsWith(keyHelp)
                                                && string.IsNullOrEmpty(record.Name.ToString())
                                                && string.IsNullOrEmpty(record.Value.ToString())))
                                        && !record.ToRemove
                                  select record;
                foreach (var item in exFlagsHelp)
                {
                    found = item;
                    found.ToRemove = true;
                }

                // Arguments follow the private overload's order: file fills Language and language
                // fills Description.
                AddRecord(libId, file, component, version, language, directory, feature, cost);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("{0}\n{1}\n{2}\n*************************************************************************\n", ex.Message, libId, ex.StackTrace));
            }
        }

        /// <summary>
        /// Returns the feature of the first FeatureComponents record for component in the table's
        /// enumeration order, or an empty identifier when no record links it.
        /// </summary>
        public Identifier FeatureIdentifier(Identifier component)
        {
            Identifier feature = new Identifier("");

            IEnumerable<FeatureComponentRecord> exRoots = from record in DB.FeatureComponent.Values
                                                          where record.Component == component
                                                          select record;

            foreach (var item in exRoots)
            {
                feature = item.Feature;
                break;
            }

            return feature;
        }

        /// <summary>
        /// Looks for a file of component whose lowercased short or long name equals filename, so
        /// only a lowercase filename can match. On a hit it writes the file's version to version
        /// and returns true; cost and language are never assigned.
        /// </summary>
        public bool FileAttr(Identifier component, string filename, ref string version, ref string cost, ref string language)
        {
            bool result = false;
            IEnumerable<FileRecord> roots = from record in DB.File.Values
                                            where record.Component_ == component &&
                                                  ((record.FileName.Short != null &&
                                                    record.FileName.Short.ToLower().CompareTo(filename) == 0)
                                                   || (record.FileName.Long != null &&
                                                       record.FileName.Long.ToLower().CompareTo(filename) == 0))
                                            select record;

            foreach (FileRecord root in roots)
            {
                version = root.Version.ToString();
                result = true;
                break;
            }

            return result;
        }

       
        #endregion
        #region IParseMsiStrategy Members

        /// <summary>
        /// Loads every row of the package's TypeLib table. A missing column becomes
        /// MsiColumnNotFoundException, and Version and Cost stay null when the cell is not an int.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            var table = msi.Msi.GetTable("typelib");

            if (table != null)
            {

                foreach (var row in table.Rows)
                {
                    string libId, component;
                    int lcid;
                    int? version, cost;
                    string description, helpDirectory, featureId;

                    try
                    {
                        libId = row["LibID"] as string;
                        // Language is a required integer column and is stored as an
                        // invariant-culture string.
                        lcid = BusinessLayer.Utils.ParseMsiHelper.GetInteger(row, table.Columns["Language"]);
                        component = row["Component_"] as string;
                        version = row["Version"] as int?;
                        description = row["Description"] as string;
                        helpDirectory = row["Directory_"] as string;
                        featureId = row["Feature_"] as string;
                        cost = row["Cost"] as int?;
                    }
                    catch (KeyNotFoundException ex)
                    {
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, "TypeLib", String.Empty, "Table TypeLib does not contains all necessary columns.", ex);
                    }

                    var rec = AddRecord(libId, lcid.ToString(CultureInfo.InvariantCulture),
                        new Identifier(component), version.HasValue ? version.Value.ToString(CultureInfo.InvariantCulture) : null, description, new Identifier(helpDirectory),
                        new Identifier(featureId), cost.HasValue ? cost.Value.ToString(CultureInfo.InvariantCulture) : null);
                    // Rows read from the MSI already exist there, so they are marked not to be
                    // written again.
                    rec.PersistAction = RecordAction.Not;
                }
            }
        }

        #endregion

        /// <summary>
        /// Creates the record with LibID uppercased, as both identifier and string, and stores it
        /// under the key built from the record, replacing any row with an equal key. The record's
        /// constructor throws if language, component or feature is null.
        /// </summary>
        private TypeLibRecord AddRecord(string libId, string language, Identifier componentId, string version, string description, Identifier directoryId, Identifier featureId, string cost)
        {
            var rec = new TypeLibRecord(new Identifier(libId.ToUpper()), libId.ToUpper(), language, componentId, version, description, directoryId, featureId, cost);
            var key = new TypeLibKey(rec);
            this[key] = rec;

            return rec;
        }

        #region TypeLib verion updating

        /// <summary>
        /// Updates existing TypeLib records from new TypeLib registry values
        /// </summary>
        private void UpdateTypeLibs()
        {
            // Selects created HKCR values under typelib\ whose remainder matches
            // RegistryBase.TestGuid.
            var roots = from record in DB.Registry.Values
                        let key = record.Key.ToString().ToLower()
                        where record.PersistAction == RecordAction.Create
                            && record.Root == RegistryRoots.HKCR
                            && (key.StartsWith(@"typelib\") && RegistryBase.TestGuid.Match(key.Replace(@"typelib\", string.Empty)).Success)
                        select record;

            foreach (var root in roots)
            {
                int pos;
                TypeLibRecord typelib;
                // typelib\ is 8 characters and a braced GUID is 38, so keyWork is the GUID, and a
                // key of length 46 is the bare GUID key with no version. The version starts at
                // index 47, after the separating backslash, and ends at the next backslash. For
                // example, typelib\{G}\1.0\0\win32 gives 1.0, which GetVersionHex turns into 256.
                string keyWork = root.Key.ToString().Substring(8, 38);
                if (root.Key.ToString().Length == 46)
                    continue;
                string version = root.Key.ToString().Substring(47);
                if ((pos = version.IndexOf('\\')) != -1)
                    version = version.Substring(0, pos);

                version = GetVersionHex(version);
                // Only a non-deleted row with the same LibID and numeric version is considered.
                // The registry value is flagged for removal only when one of the update routines
                // recognised it.
                if ((typelib = DB.TypeLib.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete
                    && string.Equals(item.LibID, keyWork, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(item.Version, version, StringComparison.InvariantCultureIgnoreCase))) == null
                    || !UpdateTypeLibRecord(typelib, root))
                {
                    continue;
                }

                // this means that TypeLibRecord was been updated
                DB.Registry[root.Registry].ToRemove = true;
            }
        }

        /// <summary>
        /// Attempts to update <see cref="TypeLibRecord"/>
        /// </summary>
        /// <param name="typeLibRecord">TypeLibRecord to store new values to</param>
        /// <param name="registryRecord">RegistryRecord as value source</param>
        /// <returns>true if any update on TypeLibRecord was happened otherwise false</returns>
        private bool UpdateTypeLibRecord(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            // The || chain stops at the first routine that recognises the value, so each registry
            // value feeds at most one field.
            return UpdateTypeLibComponent(typeLibRecord, registryRecord)
                || UpdateTypeLibDescription(typeLibRecord, registryRecord)
                || UpdateTypeLibHelpDir(typeLibRecord, registryRecord);
        }

        /// <summary>
        /// Attempts to update <see cref="TypeLibRecord"/> by Win32 value if exist
        /// </summary>
        /// <param name="typeLibRecord">TypeLibRecord to store new values to</param>
        /// <param name="registryRecord">RegistryRecord as value source</param>
        /// <returns>true if value found</returns>
        private bool UpdateTypeLibComponent(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            // Rebuilds the registry spelling from the stored number, so 256 gives 1.0 for the key
            // prefix.
            string hex = GetVersionString(typeLibRecord.Version);
            string regKey = registryRecord.Key.ToString();
            if (regKey.StartsWith(@"typelib\" + typeLibRecord.LibID + @"\" + hex + @"\", StringComparison.InvariantCultureIgnoreCase))
            {
                if (registryRecord.Key.ToString().EndsWith(@"\win32", StringComparison.InvariantCultureIgnoreCase)
                    || registryRecord.Key.ToString().EndsWith(@"\win64", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (string.IsNullOrEmpty(registryRecord.Name.ToString()))
                    {
                        // Trim strips any [, #, % or ] from both ends, so [#File1] becomes File1.
                        // That text is then matched against a created file's SetPath or File key.
                        string value = registryRecord.Value.ToString().Trim("[#%]".ToCharArray());
                        var file = DB.File.Values.FirstOrDefault(
                                    item => item.PersistAction == RecordAction.Create
                                            && (item.SetPath.Equals(value, StringComparison.InvariantCultureIgnoreCase)
                                                || item.File.ToString().Equals(value, StringComparison.InvariantCultureIgnoreCase)));
                        if (file == null)
                            return false;

                        Identifier component = file.Component_;
                        // A different component replaces the row: the old one is marked Delete and
                        // a copy with the new component is added. True is returned even when the
                        // component already matched, so the registry value is still removed.
                        if (!component.Equals(typeLibRecord.Component_))
                        {
                            typeLibRecord.PersistAction = RecordAction.Delete;
                            AddRecord(typeLibRecord.LibID, typeLibRecord.Language, component, typeLibRecord.Version,
                                typeLibRecord.Description, typeLibRecord.Directory_, typeLibRecord.Feature_, typeLibRecord.Cost);
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to update <see cref="TypeLibRecord"/> by description value if exist
        /// </summary>
        /// <param name="typeLibRecord">TypeLibRecord to store new values to</param>
        /// <param name="registryRecord">RegistryRecord as value source</param>
        /// <returns>true if value found</returns>
        private bool UpdateTypeLibDescription(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            string hex = GetVersionString(typeLibRecord.Version);
            if (registryRecord.Key.ToString().Equals(@"typelib\" + typeLibRecord.LibID + @"\" + hex, StringComparison.InvariantCultureIgnoreCase)
                && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                // Description comes from the default value of the version key itself, and Update
                // is set only when the text differs.
                if (!registryRecord.Value.ToString().Equals(typeLibRecord.Description))
                {
                    typeLibRecord.PersistAction = RecordAction.Update;
                    typeLibRecord.Description = registryRecord.Value.ToString();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Attempts to update <see cref="TypeLibRecord"/> by HELPDIR value if exist
        /// </summary>
        /// <param name="typeLibRecord">TypeLibRecord to store new values to</param>
        /// <param name="registryRecord">RegistryRecord as value source</param>
        /// <returns>true if value found</returns>
        private bool UpdateTypeLibHelpDir(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            string hex = GetVersionString(typeLibRecord.Version);
            if (registryRecord.Key.ToString().StartsWith(@"typelib\" + typeLibRecord.LibID + @"\" + hex + @"\", StringComparison.InvariantCultureIgnoreCase)
                && registryRecord.Key.ToString().EndsWith(@"\HELPDIR", StringComparison.InvariantCultureIgnoreCase)
                && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                string id = string.Empty;
                // Captures the text between the last [ and the last ] after it, so [INSTALLDIR]
                // gives INSTALLDIR. With no brackets, id stays empty and the row's directory
                // becomes an empty identifier if it differed.
                Regex rx = new Regex(@"^.*\[(.*)\].*$");
                Match mt = rx.Match(registryRecord.Value.ToString());
                if (mt.Success)
                {
                    id = mt.Groups[1].Value;
                }

                if (!id.Equals(typeLibRecord.Directory_.ToString()))
                {
                    typeLibRecord.PersistAction = RecordAction.Update;
                    typeLibRecord.Directory_ = new Identifier(id);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Convert TypeLib version string (Major.Minor) to hex format 
        /// </summary>
        /// <param name="version">string in form: Major.Minor</param>
        /// <returns>result</returns>
        private string GetVersionHex(string version)
        {
            // Trace: 1.0 gives 1*256+0 = 256, 2.a gives 2*256+10 = 522, and 1.2.3 gives 258
            // because parts past the second are dropped. A string without a dot is returned
            // unchanged, and non-hex parts make Convert.ToInt32 throw FormatException.
            if (version.Contains('.'))
            {
                string major = version.Substring(0, version.IndexOf('.'));
                string minor = version.Substring(version.IndexOf('.') + 1);
                if (minor.Contains('.'))
                    minor = minor.Substring(0, minor.IndexOf('.'));

                return ((Convert.ToInt32(major, 16) * 256) + Convert.ToInt32(minor, 16)).ToString(CultureInfo.InvariantCulture);
            }

            return version;
        }

        /// <summary>
        /// Convert TypeLib version hex to string (Major.Minor) format 
        /// </summary>
        /// <param name="hex">string, hex</param>
        /// <returns>result</returns>
        private string GetVersionString(string hex)
        {
            // Inverse of GetVersionHex: 522 gives hi 2 and lo 10, formatted as 2.a. A null string
            // parses as 0 and yields 0.0, while non-numeric text throws.
            int _Version = Convert.ToInt32(hex);
            int lo = _Version % 256;
            int hi = _Version / 256;
            return hi.ToString("x") + "." + lo.ToString("x");
        }

        #endregion
    }

    /// <summary>
    /// One TypeLib table row. LibID, Language and Component_ form the key columns it writes, and
    /// __LibID holds the same value as an Identifier when built by TypeLib.AddRecord.
    /// </summary>
    internal class TypeLibRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier __LibID
        {
            get; set;
        }

        [NotNullable]
        public string LibID 
        {
            get; set; 
        }

        public string Language 
        {
            get; set; 
        }

        [NotNullable]
        public Identifier Component_ 
        {
            get; set; 
        }

        public string Version 
        {
            get; set;
        }

        public string Description 
        { 
            get; set;
        }

        public Identifier Directory_ 
        { 
            get; set;
        }

        [NotNullable]
        public Identifier Feature_ 
        {
            get; set;
        }

        public string Cost 
        { 
            get; set; 
        }

        public TypeLibRecord(Identifier ___LibID,
                string _LibID, string _Language, Identifier _Component_, string _Version, string _Description, Identifier _Directory_, Identifier _Feature_, string _Cost)
        {
            // __LibID, Version, Description, Directory_ and Cost may be null; only these four
            // fields are checked.
            if (_LibID == null)
            throw new ArgumentNullException("LibID");
            if (_Language == null)
            throw new ArgumentNullException("Language");
            if (_Component_ == null)
            throw new ArgumentNullException("Component_");
            if (_Feature_ == null)
            throw new ArgumentNullException("Feature_");


            this.__LibID = ___LibID;
            this.LibID = _LibID;
            this.Language = _Language;
            this.Component_ = _Component_;
            this.Version = _Version;
            this.Description = _Description;
            this.Directory_ = _Directory_;
            this.Feature_ = _Feature_;
            this.Cost = _Cost;
        }

        public override bool IsCorrectConvert(int codePage)
        {
            // Only Language, Description and Cost are checked against the target code page, and
            // null parts concatenate as empty.
            var ansiStr = Language + Description + Cost;
            return CodePageChecker.FitCodePage(ansiStr, codePage);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // LibID, Language and Component_ are the key columns. Language and Version are typed
            // as numbers and the rest as strings, with a null Directory_ or Feature_ written as an
            // empty string.
            var chunks = new[]
            {
                new SqlConstructor
                {
                    Field = "LibID",
                    IsKey = true,
                    Type = "Str",
                    Value = LibID
                },
                new SqlConstructor
                {
                    Field = "Language",
                    IsKey = true,
                    Type = "Num",
                    Value = Language
                },
                new SqlConstructor
                {
                    Field = "Component_",
                    IsKey = true,
                    Type = "Str",
                    Value = Component_.ToString()
                },
                new SqlConstructor
                {
                    Field = "Version",
                    IsKey = false,
                    Type = "Num",
                    Value = Version
                },
                new SqlConstructor
                {
                    Field = "Description",
                    IsKey = false,
                    Type = "Str",
                    Value = Description
                },
                new SqlConstructor
                {
                    Field = "Directory_",
                    IsKey = false,
                    Type = "Str",
                    Value = Equals(Directory_, null) ? string.Empty : Directory_.ToString()
                },
                new SqlConstructor
                {
                    Field = "Feature_",
                    IsKey = false,
                    Type = "Str",
                    Value = Equals(Feature_, null) ? string.Empty : Feature_.ToString()
                },
                new SqlConstructor
                {
                    Field = "Cost",
                    IsKey = false,
                    Type = "Str",
                    Value = Cost
                }
            };

            // For an Mst package the record's PersistAction is passed to SetData; other package
            // types use the overload without it.
            return (DB.PackageType == PackageType.Mst) ? DataHelper.SetData(hDatabase, "TypeLib", chunks, this.PersistAction) :
                                               DataHelper.SetData(hDatabase, "TypeLib", chunks);
        }
    }
}
