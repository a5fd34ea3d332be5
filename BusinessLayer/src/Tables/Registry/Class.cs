using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Configurations;

using DataLayer;
using Tordadex.MsiEditor;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System.Reflection;
using BusinessLayer.Common.Utils;
using log4net;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    ///     Provides methods for tables.
    /// </summary>
    internal class Class : TableBase<ClassKey, ClassRecord, ClassIdentifierFactory>, IFillable, IParseMsiStrategy
    {
        /// <summary>
        ///     Used for logging.
        /// </summary>
        private static readonly ILog appLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///     Used for search arguments in class path.
        /// </summary>
        private static readonly Regex rxArguments = new Regex(@"^(""[^""]+""|\S+)\s+(?<args>.+)$");

        /// <summary>
        ///     Gets value of the table name.
        /// </summary>
        public override string TableName
        {
            get { return "Class"; }
        }

        /// <summary>
        ///     Fills class table.
        /// </summary>
        public void Fill()
        {
            // The whole conversion is skipped when the current profile turns off filling the Class
            // table; no registry entry is marked for removal in that case.
            if (!ProfileConfiguration.CurrentProfile.IsFillClass)
            {
                return;
            }

            // Existing Class rows are refreshed from changed registry entries before any new rows
            // are built, so entries consumed here are already flagged ToRemove and the add passes
            // below skip them.
            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
            {
                UpdateClasses();
            }

            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
            {
                return;
            }

            string clsid;

            // First pass: entries under "clsid\{guid}" in HKCR. The GUID test is not anchored, so
            // subkey entries pass it too, but AddRecord builds no row from their longer key. Entries
            // of permanent or all-users components are left in the Registry table.
            IEnumerable<RegistryRecord> query =
                DB.Registry.Values.Where(
                    record =>
                    {
                        var key = record.Key.ToString().ToLower();
                        var localFileRecordAttribute = DB.Component[record.Component_].Attributes;

                        return
                            record.PersistAction == RecordAction.Not
                            && !record.ToRemove
                            && record.Root == RegistryRoots.HKCR
                            && (key.StartsWith("clsid\\") &&
                            RegistryBase.TestGuid.Match(key.Replace(@"clsid\", string.Empty)).Success)
                            && localFileRecordAttribute != ComponentAttributes.Permanent
                            && localFileRecordAttribute != ComponentAttributes.AddToAllUsersProfile;
                    });

            foreach (RegistryRecord record in query)
            {
                // Substring(6) drops the six characters of "clsid\" and keeps the original casing
                // of the GUID, for example "CLSID\{...}" gives "{...}".
                clsid = record.Key.ToString().Substring(6);

                if (AddRecord(clsid.ToLower(), record.Component_) && string.IsNullOrEmpty(record.Name.ToString()))
                {
                    // The GUID key itself (its unnamed entry) is marked for removal only when a
                    // Class row was built from it; otherwise it stays in the Registry table. Its
                    // named values stay too, unless AddRecord took them (AppID).
                    DB.Registry[record.Registry].ToRemove = true;
                }
            }

            // Second pass: the default values of server subkeys whose GUID key was not consumed
            // by the first pass; a named value such as ThreadingModel holds no path or arguments.
            // Offset 45 is 6 for "clsid\", 38 for a braced GUID and 1 for the backslash, so the
            // server subkey name starts at index 45.
            query =
                DB.Registry.Values.Where(
                    record =>
                    {
                        var key = record.Key.ToString().ToLower();
                        var localFileRecordAttribute = DB.Component[record.Component_].Attributes;

                        return
                            record.PersistAction == RecordAction.Not
                            && !record.ToRemove
                            && record.Root == RegistryRoots.HKCR
                            && (key.StartsWith("clsid\\{")
                            && key.Length > 45)
                            && (key.Substring(45).StartsWith("localserver")
                            || key.Substring(45).StartsWith("inprocserver"))
                            && string.IsNullOrEmpty(record.Name.ToString())
                            && localFileRecordAttribute != ComponentAttributes.Permanent
                            && localFileRecordAttribute != ComponentAttributes.AddToAllUsersProfile;
                    });

            foreach (RegistryRecord record in query)
            {
                clsid = record.Key.ToString().Substring(6);

                // This cuts the key down to the GUID part, for example "{guid}\LocalServer32"
                // gives "{guid}".
                if (clsid.IndexOf(@"\", StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    clsid = clsid.Substring(0, clsid.IndexOf(@"\", StringComparison.InvariantCultureIgnoreCase));
                }

                if (!RegistryBase.TestGuid.Match(clsid).Success)
                {
                    continue;
                }

                var varClass = new Identifier(clsid.ToUpper(), false);

                // A CLSID that already has a row is not added again. The command-line arguments
                // from the server value are passed along only in this pass.
                if (this.Any(item => item.Value.__CLSID == varClass)
                    || !this.AddRecord(clsid.ToLower(), record.Component_, GetArgumentsString(record.Value.ToString())))
                {
                    continue;
                }

                DB.Registry[record.Registry].ToRemove = true;
            }
        }

        /// <summary>
        ///     Adds record into the current table.
        /// </summary>
        /// <param name="classGuid">
        ///     Class guid.
        /// </param>
        /// <param name="component">
        ///     Component id.
        /// </param>
        /// <param name="argumentsString">
        ///     Argument string.
        /// </param>
        /// <returns>
        ///     True - if added or false.
        /// </returns>
        public bool AddRecord(string classGuid, Identifier component, string argumentsString = null)
        {
            // result records whether a server entry was found; isAdd records that the row was
            // built without an exception. Only isAdd is returned, so any failure below yields
            // false after it is logged.
            var result = false;
            var isAdd = false;
            var context = string.Empty;
            var progIdDefault = string.Empty;
            var varProgIdDefault = string.Empty;
            var varApplId = string.Empty;
            var varDefInprocHandler = string.Empty;
            var varInprocHandler = string.Empty;
            var intArg = string.Empty;
            var varIconIndex = string.Empty;

            try
            {
                // Process search for LocalServer or InprocServer.
                IEnumerable<RegistryRecord> query = DB.Registry.Values.Where(
                    record =>
                    {
                        var key = record.Key.ToString().ToLower();

                        // Only the unnamed default value of a LocalServer(32) or InprocServer(32)
                        // subkey counts, and it must be non-empty; without such a value no Class
                        // row is created.
                        if (record.PersistAction == RecordAction.Not && record.Root == RegistryRoots.HKCR)
                        {
                            if (key.Equals(@"clsid\" + classGuid + @"\localserver", StringComparison.OrdinalIgnoreCase) ||
                                key.Equals(@"clsid\" + classGuid + @"\localserver32", StringComparison.OrdinalIgnoreCase) ||
                                key.Equals(@"clsid\" + classGuid + @"\inprocserver", StringComparison.OrdinalIgnoreCase) ||
                                key.Equals(@"clsid\" + classGuid + @"\inprocserver32", StringComparison.OrdinalIgnoreCase))
                            {
                                return string.IsNullOrEmpty(record.Name.ToString()) &&
                                        !string.IsNullOrEmpty(record.Value.ToString());
                            }
                        }

                        return false;
                    });

                foreach (RegistryRecord record in query)
                {
                    context = GetContextType(classGuid, record);
                    result = true;
                    DB.Registry[record.Registry].ToRemove = true;
                    // Only the first matching server entry is used. Its HKLM component, when set,
                    // replaces the component passed in, so the feature and icon lookups below use
                    // that component.
                    component = ReferenceEquals(record.HKLM_component, null) ? record.Component_ : record.HKLM_component;
                    break;
                }

                if (!result)
                {
                    // End.
                    return false;
                }

                // Find another keys with entered CLSID.
                IEnumerable<RegistryRecord> childKeysOfGuid = DB.Registry.Values.Where(
                    record =>
                    {
                        var key = record.Key.ToString().ToLower();
                        return record.PersistAction == RecordAction.Not && record.Root == RegistryRoots.HKCR &&
                                key.StartsWith(@"clsid\" + classGuid);
                    });

                foreach (RegistryRecord row in childKeysOfGuid)
                {
                    var key = row.Key.ToString().ToLower();
                    var name = row.Name.ToString();
                    var val = row.Value.ToString();

                    // A ProgID key overrides a VersionIndependentProgID key when the progId value
                    // is chosen below. When several entries match, the last one enumerated wins.
                    if (key.StartsWith(@"clsid\" + classGuid + @"\progid") && string.IsNullOrEmpty(name)
                        && !string.IsNullOrEmpty(val))
                    {
                        progIdDefault = val;
                        DB.Registry[row.Registry].ToRemove = true;
                    }
                    else if (key.StartsWith(@"clsid\" + classGuid + @"\versionindependentprogid") &&
                                string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(val))
                    {
                        varProgIdDefault = val;
                        DB.Registry[row.Registry].ToRemove = true;
                    }
                    else if (key.Equals((@"clsid\" + classGuid).ToLower(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The AppID value is kept only if its upper-cased form passes the GUID
                        // test; it is then stored upper-cased.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(val) &&
                            name.ToLower().StartsWith("appid") && RegistryBase.TestGuid.Match(val.ToUpper()).Success)
                        {
                            varApplId = val.ToUpper();
                            DB.Registry[row.Registry].ToRemove = true;
                        }
                        else if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(val))
                        {
                            varDefInprocHandler = val;
                            DB.Registry[row.Registry].ToRemove = true;
                        }
                    }
                }

                // For local servers the in-process handler and the argument string are nulled.
                // Argument here is intArg, which goes into the attributes slot, while the parsed
                // arguments are still written to the Argument column.
                if (context.Equals("LocalServer", StringComparison.OrdinalIgnoreCase) ||
                    context.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase))
                {
                    varInprocHandler = null;
                    intArg = null;
                }

                string progId = !string.IsNullOrEmpty(progIdDefault) && progIdDefault.Length > 0
                               ? progIdDefault
                               : varProgIdDefault;
                // An empty feature identifier results when the component belongs to no feature,
                // and a null icon when no shortcut of the component exists.
                var featureId = FeatureIdentifier(component);
                var iconId = IconIdentifier(component, ref varIconIndex);
                var constContext = new Identifier(context, false);

                AddRecord(
                    classGuid,
                    constContext,
                    component,
                    progId,
                    varDefInprocHandler,
                    varApplId,
                    null,
                    iconId,
                    varIconIndex,
                    varInprocHandler,
                    argumentsString,
                    featureId,
                    intArg);

                isAdd = true;
            }
            catch (Exception e)
            {
                appLog.Error(
                    string.Format(
                        "{0}\n{1} {2} {3}\n{4}\n*************************************************************************\n",
                        e.Message,
                        classGuid,
                        varApplId,
                        component,
                        e.StackTrace)
                    );
            }

            return isAdd;
        }

        /// <summary>
        ///     Returns feature component.
        /// </summary>
        /// <param name="component">
        ///     Component id.
        /// </param>
        /// <returns>
        ///     Returns feature component.
        /// </returns>
        public Identifier FeatureIdentifier(Identifier component)
        {
            var varFeature = new Identifier(string.Empty, false);

            // The first FeatureComponent row for the component wins; enumeration order decides
            // which feature is used when there are several.
            foreach (var item in DB.FeatureComponent)
            {
                if (item.Value.Component != component)
                {
                    continue;
                }

                varFeature = item.Value.Feature;
                break;
            }

            return varFeature;
        }

        /// <summary>
        ///     Returns icon id for table 'IconTable'.
        /// </summary>
        /// <param name="component">
        ///     Component id.
        /// </param>
        /// <param name="iconIndex">
        ///     Icon index.
        /// </param>
        /// <returns>
        ///     Returns icon identifier.
        /// </returns>
        public Identifier IconIdentifier(Identifier component, ref string iconIndex)
        {
            // iconIndex is left unchanged when no shortcut uses the component.
            Identifier varImageFile = null;

            foreach (var item in DB.Shortcut)
            {
                if (item.Value.Component != component)
                {
                    continue;
                }

                varImageFile = item.Value.Icon;
                iconIndex = item.Value.IconIndex.ToString();
                break;
            }

            return varImageFile;
        }

        /// <summary>
        ///     Parses current table.
        /// </summary>
        /// <param name="msi">
        ///     Contains data from parsing msi.
        /// </param>
        public void Parse(MsiParsed msi)
        {
            // A package without a Class table adds nothing.
            MsiTable srcTable = msi.Msi.GetTable("class");

            if (srcTable == null)
            {
                return;
            }

            foreach (MsiRow row in srcTable.Rows)
            {
                string clsid;
                string contextId;
                string componentIdS;
                string progIdDefault;
                string description;
                string appGuid;
                string fileTypeMask;
                string iconIdS;
                short? iconIndexS;
                string defInprocHandler;
                string argument;
                string featureIdS;
                short? attributesS;

                // A missing column surfaces as KeyNotFoundException and is rethrown with the
                // package file name. Missing nullable values become null through the "as" casts.
                try
                {
                    clsid = row["CLSID"] as string;
                    contextId = row["Context"] as string;
                    componentIdS = row["Component_"] as string;
                    progIdDefault = row["ProgId_Default"] as string;
                    description = row["Description"] as string;
                    appGuid = row["AppId_"] as string;
                    fileTypeMask = row["FileTypeMask"] as string;
                    iconIdS = row["Icon_"] as string;
                    iconIndexS = row["IconIndex"] as short?;
                    defInprocHandler = row["DefInprocHandler"] as string;
                    argument = row["Argument"] as string;
                    featureIdS = row["Feature_"] as string;
                    attributesS = row["Attributes"] as short?;

                }
                catch (KeyNotFoundException e)
                {
                    throw new MsiColumnNotFoundException(
                        msi.Msi.FileName,
                        "Class",
                        string.Empty,
                        "Table Class does not contains all necessary columns.",
                        e);
                }

                var identifier = this.AddRecord(
                    clsid,
                    new Identifier(contextId, false),
                    new Identifier(componentIdS, false),
                    progIdDefault,
                    description,
                    appGuid,
                    fileTypeMask,
                    new Identifier(iconIdS, false),
                    iconIndexS.HasValue ? iconIndexS.Value.ToString(CultureInfo.InvariantCulture) : null,
                    defInprocHandler,
                    argument,
                    new Identifier(featureIdS, false),
                    attributesS.HasValue ? attributesS.Value.ToString(CultureInfo.InvariantCulture) : null);
                // Rows read from the package are marked Create so that they are written back.
                identifier.PersistAction = RecordAction.Create;
            }
        }


        /// <summary>
        ///     Parses the path with arguments.
        /// </summary>
        /// <param name="fullPathWithArgs">
        ///     Command line path and arguments as got from HKCR.
        /// </param>
        /// <returns>
        ///     String with argument(s).
        /// </returns>
        private string GetArgumentsString(string fullPathWithArgs)
        {
            // The first token is either a quoted path or a run of non-space characters; the rest,
            // after the whitespace, is the argument string. For example "\"C:\\a b.exe\" /s" gives
            // "/s", and a bare path gives null.
            Match match = rxArguments.Match(fullPathWithArgs);

            if (match.Success)
            {
                return match.Groups["args"].Value;
            }

            return null;
        }

        /// <summary>
        ///     Updates record fields if it's needed.
        /// </summary>
        /// <param name="classRecord">
        ///     Class record.
        /// </param>
        /// <param name="registryRecord">
        ///     Registry record.
        /// </param>
        /// <returns>
        ///     Value is true - if field value updated, false - if not updated.
        /// </returns>
        private bool UpdateClassRecord(ClassRecord classRecord, RegistryRecord registryRecord)
        {
            // The || short-circuits, so only the first updater that recognises the entry is
            // applied. Component is checked before Context because both match the same server
            // subkey.
            return this.UpdateClassComponent(classRecord, registryRecord)
                    || this.UpdateClassDescription(classRecord, registryRecord)
                    || this.UpdateClassContext(classRecord, registryRecord)
                    || this.UpdateClassProgIdDefault(classRecord, registryRecord)
                    || this.UpdateClassAppId(classRecord, registryRecord);
        }
        
        /// <summary>
        ///     Updates description field in the table 'Class'.
        /// </summary>
        /// <param name="classRecord">
        ///     Class record.
        /// </param>
        /// <param name="registryRecord">
        ///     Registry record.
        /// </param>
        /// <returns>
        ///     Value is true - if field value updated, false - if not updated.
        /// </returns>
        private bool UpdateClassDescription(ClassRecord classRecord, RegistryRecord registryRecord)
        {
            var key = registryRecord.Key.ToString();
            if (key.Equals(@"clsid\" + classRecord.CLSID, StringComparison.InvariantCultureIgnoreCase)
                && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                // Comparison is case-sensitive, so a case-only change marks the row Modify.
                // Returning true still consumes the registry entry even when nothing changed.
                if (!registryRecord.Value.ToString().Equals(classRecord.Description))
                {
                    classRecord.PersistAction = RecordAction.Update;
                    classRecord.Description = registryRecord.Value.ToString();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        ///     Updates context field in the table 'Class'.
        /// </summary>
        /// <param name="classRecord">
        ///     Class record.
        /// </param>
        /// <param name="registryRecord">
        ///     Registry record.
        /// </param>
        /// <returns>
        ///     Value is true - if field value updated, false - if not updated.
        /// </returns>
        private bool UpdateClassContext(ClassRecord classRecord, RegistryRecord registryRecord)
        {
            string context = this.GetContextType(classRecord.CLSID, registryRecord);
            if (!string.IsNullOrEmpty(context)
                && registryRecord.Key.ToString().Equals(
                    @"clsid\" + classRecord.CLSID + @"\" + context,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                // Context is part of the key, so the row is marked Delete and re-added under a new
                // key rather than edited. Argument.ToString() throws if Argument is null.
                if (!context.Equals(classRecord.Context.ToString()))
                {
                    classRecord.PersistAction = RecordAction.Delete;
                    this.AddRecord(
                        classRecord.CLSID,
                        new Identifier(context, false),
                        classRecord.Component_,
                        classRecord.ProgId_Default,
                        classRecord.Description,
                        classRecord.AppId_,
                        classRecord.FileTypeMask,
                        classRecord.Icon_,
                        classRecord.IconIndex,
                        classRecord.DefInprocHandler,
                        classRecord.Argument.ToString(),
                        classRecord.Feature_,
                        classRecord.Attributes);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        ///     Updates progIdDefault field in the table 'Class'.
        /// </summary>
        /// <param name="classRecord">
        ///     Class record.
        /// </param>
        /// <param name="registryRecord">
        ///     Registry record.
        /// </param>
        /// <returns>
        ///     Value is true - if field value updated, false - if not updated.
        /// </returns> 
        private bool UpdateClassProgIdDefault(ClassRecord classRecord, RegistryRecord registryRecord)
        {
            if (registryRecord.Key.ToString().Equals(
                    @"clsid\" + classRecord.CLSID + @"\progid",
                    StringComparison.InvariantCultureIgnoreCase)
                && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                if (!registryRecord.Value.ToString().Equals(classRecord.ProgId_Default))
                {
                    classRecord.PersistAction = RecordAction.Update;
                    classRecord.ProgId_Default = registryRecord.Value.ToString();
                }

                return true;
            }

            // The VersionIndependentProgID entry is only reported as handled so that it gets
            // consumed; the row is not changed.
            if (registryRecord.Key.ToString().Equals(
                @"clsid\" + classRecord.CLSID + @"\versionindependentprogid",
                StringComparison.InvariantCultureIgnoreCase)
                && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Updates AppId field in the table 'Class'.
        /// </summary>
        /// <param name="classRecord">
        ///     Class record.
        /// </param>
        /// <param name="registryRecord">
        ///     Registry record.
        /// </param>
        /// <returns>
        ///     Value is true - if field value updated, false - if not updated.
        /// </returns>
        private bool UpdateClassAppId(ClassRecord classRecord, RegistryRecord registryRecord)
        {
            var name = registryRecord.Name.ToString();
            var value = registryRecord.Value.ToString();
            var key = registryRecord.Key.ToString();
            if (key.Equals(
                @"clsid\" + classRecord.CLSID, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(name) &&
                name.StartsWith("appid", StringComparison.InvariantCultureIgnoreCase) &&
                RegistryBase.TestGuid.Match(value.ToUpper()).Success)
            {
                if (!registryRecord.Value.ToString().Equals(classRecord.AppId_, StringComparison.InvariantCultureIgnoreCase))
                {
                    classRecord.PersistAction = RecordAction.Update;
                    classRecord.AppId_ = registryRecord.Value.ToString();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        ///     Updates Component field in the table 'Class'.
        /// </summary>
        /// <param name="classRecord">
        ///     Class record.
        /// </param>
        /// <param name="registryRecord">
        ///     Registry record.
        /// </param>
        /// <returns>
        ///     Value is true - if field value updated, false - if not updated.
        /// </returns>
        private bool UpdateClassComponent(ClassRecord classRecord, RegistryRecord registryRecord)
        {
            var context = this.GetContextType(classRecord.CLSID, registryRecord);
            var name = registryRecord.Name.ToString();
            if (!string.IsNullOrEmpty(context)
                && registryRecord.Key.ToString().Equals(
                    @"clsid\" + classRecord.CLSID + @"\" + context,
                    StringComparison.InvariantCultureIgnoreCase)
                && string.IsNullOrEmpty(name))
            {
                // The value is trimmed of '[', '#' and ']' characters, so a formatted "[#FileKey]"
                // reference becomes "FileKey". This is matched against a file's key or its
                // SetPath.
                var value = registryRecord.Value.ToString().Trim("[#]".ToCharArray());
                FileRecord file = DB.File.Values.FirstOrDefault(
                    item =>
                        item.PersistAction == RecordAction.Not
                        &&
                        (item.SetPath.Equals(value, StringComparison.InvariantCultureIgnoreCase)
                        ||
                        (item.File.ToString().Equals(value, StringComparison.InvariantCultureIgnoreCase))));

                // With no matching unmodified file, this returns false and the later updaters
                // still get a chance at the entry.
                if (file == null)
                {
                    return false;
                }

                Identifier component = file.Component_;

                // Component is part of the key, so a different owning file component replaces the
                // row through Delete and re-add.
                if (!component.Equals(classRecord.Component_))
                {
                    classRecord.PersistAction = RecordAction.Delete;

                    this.AddRecord(
                        classRecord.CLSID,
                        classRecord.Context,
                        component,
                        classRecord.ProgId_Default,
                        classRecord.Description,
                        classRecord.AppId_,
                        classRecord.FileTypeMask,
                        classRecord.Icon_,
                        classRecord.IconIndex,
                        classRecord.DefInprocHandler,
                        classRecord.Argument.ToString(),
                        classRecord.Feature_,
                        classRecord.Attributes);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        ///     Updates/Adds/Removes 'Class' table's records when custom transform has been applied.
        /// </summary>
        private void UpdateClasses()
        {
            IEnumerable<RegistryRecord> query =
                DB.Registry.Values.Where(
                    record =>
                    {
                        var key = record.Key.ToString().ToLower();

                        // Unlike Fill, entries already flagged ToRemove and permanent components
                        // are not filtered out. The GUID test is not anchored, so the server,
                        // ProgID and other subkeys of "clsid\{guid}" pass it too.
                        return
                            record.PersistAction == RecordAction.Not
                            && record.Root == RegistryRoots.HKCR
                            && (key.StartsWith("clsid\\") &&
                            RegistryBase.TestGuid.Match(key.Replace(@"clsid\", string.Empty)).Success);
                    });

            foreach (RegistryRecord record in query)
            {
                // These are the 38 characters of a braced GUID following "clsid\".
                var keyWork = record.Key.ToString().Substring(6, 38);
                ClassRecord classRecord = DB.Class.Values.FirstOrDefault(
                    item => item.PersistAction != RecordAction.Delete
                            && item.CLSID.Equals(keyWork, StringComparison.InvariantCultureIgnoreCase));

                if (classRecord == null || !this.UpdateClassRecord(classRecord, record))
                {
                    continue;
                }

                DB.Registry[record.Registry].ToRemove = true;
            }
        }

        /// <summary>
        ///     Gets value of the context.
        /// </summary>
        /// <param name="classGuid">
        ///     Class guid.
        /// </param>
        /// <param name="row">
        ///     Row that contains required context.
        /// </param>
        /// <returns>
        ///     Value of the context.
        /// </returns>
        private string GetContextType(string classGuid, RegistryRecord row)
        {
            var key = row.Key.ToString().ToLower();

            classGuid = classGuid.ToLower();

            // The "32" forms are tested first because "localserver" is a prefix of
            // "localserver32"; testing in the other order would misreport the context.
            if (key.StartsWith(@"clsid\" + classGuid + @"\localserver32"))
            {
                return "LocalServer32";
            }

            if (key.StartsWith(@"clsid\" + classGuid + @"\localserver"))
            {
                return "LocalServer";
            }

            if (key.StartsWith(@"clsid\" + classGuid + @"\inprocserver32"))
            {
                return "InprocServer32";
            }

            if (key.StartsWith(@"clsid\" + classGuid + @"\inprocserver"))
            {
                return "InprocServer";
            }

            return null;
        }

        /// <summary>
        ///     Adds record to table 'Class'.
        /// </summary>
        /// <param name="classGuid">
        ///     Class guid.
        /// </param>
        /// <param name="contextId">
        ///     Context identifier.
        /// </param>
        /// <param name="component">
        ///     Component identifier.
        /// </param>
        /// <param name="progIdDefault">
        ///     ProgId default.
        /// </param>
        /// <param name="description">
        ///     Description.
        /// </param>
        /// <param name="appGuid">
        ///     Application guid.
        /// </param>
        /// <param name="fileTypeMask">
        ///     Type of the file.
        /// </param>
        /// <param name="iconId">
        ///     Icon identifier.
        /// </param>
        /// <param name="iconIndex">
        ///     Icon index.
        /// </param>
        /// <param name="defInprocHandler">
        ///     Handler.
        /// </param>
        /// <param name="argument">
        ///     Argument.
        /// </param>
        /// <param name="featureId">
        ///     Feature identifier.
        /// </param>
        /// <param name="attributes">
        ///     Attributes.
        /// </param> 
        /// <returns>
        ///     Class record.
        /// </returns>
        private ClassRecord AddRecord(
            string classGuid,
            Identifier contextId,
            Identifier component,
            string progIdDefault,
            string description,
            string appGuid,
            string fileTypeMask,
            Identifier iconId,
            string iconIndex,
            string defInprocHandler,
            string argument,
            Identifier featureId,
            string attributes
            )
        {
            // The key upper-cases the GUID but keeps the context and component, so an equal key
            // overwrites the existing entry instead of adding a duplicate.
            var key = new ClassKey(classGuid.ToUpper(), contextId, component);
            var record = new ClassRecord(new Identifier(classGuid.ToUpper(), false),
                                          classGuid.ToUpper(),
                                         contextId,
                                         component,
                                         progIdDefault,
                                         description,
                                         appGuid,
                                         fileTypeMask,
                                         iconId,
                                         iconIndex,
                                         defInprocHandler,
                                         new Formatted(argument),
                                         featureId,
                                         attributes);

            this[key] = record;

            return record;
        }
    }
}
