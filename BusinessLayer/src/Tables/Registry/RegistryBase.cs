/*
 * Holds the MSI Registry table as identifier-keyed RegistryRecord entries, along with the helpers
 * that load, create, tidy and remove them. Parse reads each row of an MSI's registry table, takes
 * component attributes from the shared DB.Component table or from the parsed component list, and
 * overlays resolved key, name and value data from gathered registry items. Other helpers normalise
 * captured key and value strings, escape or hex-encode characters, split command lines into path
 * and arguments, and map a value's file or folder to a File key, a Directory property and an
 * owning component. ActiveSetup and AddActiveSetup rewrite or add HKLM Active Setup entries under
 * their own component. FontTitlesRemove flags rows with ToRemove, and RemoveMarkedRegistry deletes
 * flagged rows after moving component key paths. Most helpers read and change the shared DB
 * tables, so their results depend on what those tables hold when they are called.
 */
namespace BusinessLayer.Tables.Registry {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using BusinessLayer.Configurations;
    using BusinessLayer.MsiParser;
    using BusinessLayer.MsiParser.Interfaces;
    using BusinessLayer.Tables.Core;
    using BusinessLayer.Tables.Core.Directory;
    using BusinessLayer.Tables.Exceptions;
    using BusinessLayer.Tables.FileSystem;
    using BusinessLayer.Tables.FileSystem.IniFile;
    using BusinessLayer.Tables.FileSystem.RemoveFile;
    using BusinessLayer.Tables.Interfaces;
    using BusinessLayer.Tables.Services;

    using DataLayer;
    using Tordadex.MsiEditor;

    using Microsoft.Win32;

    using MSILayer;
    using MSILayer.ColumnDataTypes;

    using log4net;
    using ZetaLongPaths;

    /// <summary>
    ///     Base of the registry table.
    /// </summary>
    internal abstract class RegistryBase : IdentifierTable<RegistryRecord>, IParseMsiStrategy {
        /// <summary>
        ///     The log.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///     The Active Setup GUID pattern.
        /// </summary>
        protected static string ValidGuid =
            "\\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\\}";

        /// <summary>
        ///     The default component.
        /// </summary>
        public static string DefaultComponent = @"MSIGenRegistryTemporary";

        /// <summary>
        ///     The default component identifier.
        /// </summary>
        public static readonly Identifier DefaultComponentId = new Identifier(DefaultComponent);

        /// <summary>
        ///     The default registry.
        /// </summary>
        public static string DefaultRegistry = "registry_";

        /// <summary>
        ///     The regex - Parse CLSID.
        /// </summary>
        protected Regex KeyParseClsid =
            new Regex("^CLSID\\\\.*\\\\(LocalServer|LocalServer32|InprocServer|InprocServer32)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - Parse Shell.
        /// </summary>
        protected Regex KeyParseShell = new Regex("^.*\\\\Shell\\\\.*\\\\Command$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - End LocalServer.
        /// </summary>
        protected Regex KeyEndLocalServer =
            new Regex("^.*\\\\LocalServer$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - End LocalServer32.
        /// </summary>
        protected Regex KeyEndLocalServer32 =
            new Regex("^.*\\\\LocalServer32$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - End InprocServer.
        /// </summary>
        protected Regex KeyEndInprocServer =
            new Regex("^.*\\\\InprocServer$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - End InprocServer32.
        /// </summary>
        protected Regex KeyEndInprocServer32 =
            new Regex("^.*\\\\InprocServer32$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - End Command.
        /// </summary>
        protected Regex KeyEndCommand = new Regex("^.*\\\\Command$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - Value name - LocalServer.
        /// </summary>
        protected Regex ValueNameLocalServer =
            new Regex("^LocalServer$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - Value name - LocalServer32.
        /// </summary>
        protected Regex ValueNameLocalServer32 =
            new Regex("^LocalServer32$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - Value name - InprocServer.
        /// </summary>
        protected Regex ValueNameInprocServer =
            new Regex("^InprocServer$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - Value name - InprocServer32.
        /// </summary>
        protected Regex ValueNameInprocServer32 =
            new Regex("^InprocServer32$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     The regex - Value name - Command.
        /// </summary>
        protected Regex ValueNameCommand = new Regex("^Command$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        ///     Пути к службам для их дальнейшей обработки
        /// </summary>
        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        private HashSet<string> _failServices;

        /// <summary>
        ///     The test guid.
        /// </summary>
        public static Regex TestGuid = new Regex(ValidGuid, RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Backing store for Services; it is static, so one set is shared by every registry table
        /// instance in the process.
        /// </summary>
        private static HashSet<string> _services;
        /// <summary>
        ///     Gets the table name.
        /// </summary>
        public override string TableName {
            get {
                return @"Registry";
            }
        }

        /// <summary>
        ///     Gets or sets the vendor reg keys.
        /// </summary>
        protected List<IMsiRegistryItem> VendorRegKeys {
            // Parse replaces this list as a whole with the parsed MSI's gathered registry items;
            // until then it is an empty list.
            get;
            private set;
        } = new List<IMsiRegistryItem>();

        /// <summary>
        /// The getter creates the set on first read and stores it, so callers can add to the
        /// returned set directly. Assigning null only makes the next read create a fresh empty set.
        /// </summary>
        public static HashSet<string> Services {
            get {
                HashSet<string> set = _services ?? new HashSet<string>();
                _services = set;
                return set;
            }
            set {
                _services = value;
            }
        }

        /// <summary>
        /// Loads every row of the MSI's registry table into this table and marks each row as
        /// RecordAction.Not. When the MSI has no registry table, it returns after taking
        /// msi.RegKeys and adds nothing.
        /// </summary>
        public void Parse(MsiParsed msi) {
            // This is taken before the table check, so the gathered keys are kept even when the
            // MSI has no registry table.
            VendorRegKeys = msi.RegKeys;

            MsiTable table = msi.Msi.GetTable("registry");

            if (table == null) {
                return;
            }

            foreach (MsiRow row in table.Rows) {
                string registry;
                int root;
                string key;
                string name;
                string value;
                string component;

                try {
                    registry = row["Registry"] as string;
                    // Root is unboxed as short, so the column must hold a boxed short. Only a
                    // missing column is turned into MsiColumnNotFoundException by the catch below.
                    root = (short)row["Root"];
                    key = row["Key"] as string;
                    name = row["Name"] as string;
                    value = row["Value"] as string;
                    component = row["Component_"] as string;
                } catch (KeyNotFoundException e) {
                    // The row indexer reports a missing column as KeyNotFoundException. It is
                    // rethrown with the MSI file name and the table name, and the original
                    // exception is kept as the inner one.
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "Registry", string.Empty, "Table Registry does not contains all necessary columns.", e);
                }

                var registryId = new Identifier(registry);

                var componentIdentifier = new Identifier(component);
                // Stays zero (no flags) when the component is found in neither source.
                ComponentAttributes componentAttributes = 0;
                // The already loaded Component table is preferred. The parsed MSI component list,
                // matched by ID ignoring case, is only the fallback.
                if (DB.Component != null &&
                    DB.Component.Count > 0 &&
                    DB.Component.ContainsKey(componentIdentifier)) {
                    componentAttributes = DB.Component[componentIdentifier].Attributes;
                } else {
                    var compItem = msi.Components.FirstOrDefault(item => item.ID.Equals(component, StringComparison.InvariantCultureIgnoreCase));

                    if (compItem != null) {
                        componentAttributes = (ComponentAttributes)compItem.Attributes;
                    }
                }

                // Null names and values are stored as empty strings. This overload also cuts keys
                // longer than 255 characters.
                AddRecord(
                    registryId,
                    (RegistryRoots)root,
                    key,
                    name ?? string.Empty,
                    value ?? string.Empty,
                    new Identifier(component),
                    componentAttributes);

                // Links the row to the first gathered item whose first origin key equals the row's
                // ID, compared case-sensitively. Each item examined must have at least one origin
                // key, because First throws on an empty sequence.
                IMsiRegistryItem matchItem = msi.RegKeys.FirstOrDefault(item => item.Origin.Keys.First() == registryId.ToString());

                // On a match, the resolved strings become the working Key, Name and Value, and the
                // raw gathered strings go into the Original properties. Both replace what came
                // from the table row.
                if (matchItem != null) {
                    // update record from gathered data
                    this[registryId].Key = new RegPath(matchItem.ResolvedKey);
                    this[registryId].OriginalKey = new RegPath(matchItem.Key);
                    this[registryId].Name = new Formatted(matchItem.ResolvedName);
                    this[registryId].OriginalName = new Formatted(matchItem.Name);
                    this[registryId].Value = new Formatted(matchItem.ResolvedValue);
                    this[registryId].OriginalValue = new Formatted(matchItem.Value);
                }
                // Every loaded row, matched or not, ends up marked as unchanged.
                this[registryId].PersistAction = RecordAction.Not;
            }
        }

        /// <summary>
        /// Marks a record for deletion and keeps its component consistent. Throws ArgumentException
        /// when the table is empty or has no record under registry.Registry.
        /// </summary>
        public void DeleteRegistry(RegistryRecord registry) {
            if (!this.Any() || !ContainsKey(registry.Registry)) {
                throw new ArgumentException(@"registry must be in DB.Registry table", @"registry");
            }
            registry.PersistAction = RecordAction.Delete;
            // When TryDeleteComponent reports success, nothing more is done. Otherwise, if this
            // record was the component's key path, ReplaceKeyPath is asked to choose another one.
            if (DB.Component.TryDeleteComponent(registry.Component_)) {
                return;
            }
            if (DB.Component[registry.Component_].KeyPath == registry.Registry) {
                DB.Component.ReplaceKeyPath(registry.Component_);
            }
        }

        /// <summary>
        /// Stores the record under the caller's exact ID. Unlike the other two overloads, it does
        /// not call NewUniqueKey, and it returns registryId unchanged.
        /// </summary>
        public Identifier AddRecord(
            Identifier registryId,
            RegistryRoots root,
            string key,
            string name,
            string value,
            Identifier component,
            ComponentAttributes componentAttributes) {
            // Keeps only the first 255 characters; for example, a 300-character key keeps
            // characters 0 through 254.
            if (key.Length > 255) {
                key = key.Substring(0, 255);
            }
            this[registryId] = new RegistryRecord(
                registryId,
                root,
                new RegPath(key),
                new Formatted(name),
                new Formatted(value),
                component,
                string.Empty,
                string.Empty,
                string.Empty,
                componentAttributes,
                null);

            // HashCode is taken from the record right after construction, before any later change
            // to its properties.
            this[registryId].HashCode = this[registryId].GetHashCode();

            return registryId;
        }

        /// <summary>
        /// Maps a full path with a hive prefix to an MSI root and a hive-relative key; for example,
        /// "HKEY_LOCAL_MACHINE\Software\App" gives HKLM and "Software\App". Any value not starting
        /// with the classes-root, local-machine or current-user names falls to HKU with only
        /// "HKEY_USERS\" removed. A value with no hive prefix therefore keeps its text and is
        /// treated as HKU.
        /// </summary>
        public void RegistryRootSet(string value, ref string key, ref RegistryRoots root) {
            if (value.StartsWith("HKEY_CLASSES_ROOT")) {
                root = RegistryRoots.HKCR;
                // Replace removes every occurrence of the prefix, not only the leading one. A
                // value that is just the bare hive name without a trailing backslash is kept as it
                // is.
                key = value.Replace(@"HKEY_CLASSES_ROOT\", string.Empty);
                return;
            } else if (value.StartsWith("HKEY_LOCAL_MACHINE")) {
                root = RegistryRoots.HKLM;
                key = value.Replace(@"HKEY_LOCAL_MACHINE\", string.Empty);
                return;
            } else if (value.StartsWith("HKEY_CURRENT_USER")) {
                root = RegistryRoots.HKCU;
                key = value.Replace(@"HKEY_CURRENT_USER\", string.Empty);
                return;
            }
            root = RegistryRoots.HKU;
            key = value.Replace(@"HKEY_USERS\", string.Empty);
        }

        /// <summary>
        /// Normalises a captured key path. Doubled backslashes and slashes are collapsed, quotes
        /// become spaces, the text is trimmed, and one leading and one trailing backslash are
        /// dropped; for example, \Software\\App\ becomes Software\App. A null value makes Replace
        /// throw, and the exception is logged and the empty string returned.
        /// </summary>
        public string RegistryKeyValue(string value) {
            string regKeyValue = string.Empty;
            try {
                // Replace makes a single left-to-right pass, so four backslashes become two, not
                // one.
                value = value.Replace("\\\\", "\\");
                value = value.Replace("//", "/");
                value = value.Replace('"', ' ');
                regKeyValue = value.Trim();

                if (regKeyValue.StartsWith("\\")) {
                    regKeyValue = regKeyValue.Substring(1);
                }
                if (regKeyValue.EndsWith("\\")) {
                    regKeyValue = regKeyValue.Substring(0, regKeyValue.Length - 1);
                }
            } catch (Exception e) {
                Log.Error(String.Format("{0}\n {1}\n {2}\n*************************************************************************\n", e.Message, value, e.StackTrace));
            }

            return regKeyValue;
        }

        /// <summary>
        /// Reduces a captured value to the file or path it names. Null or empty input returns the
        /// empty string.
        /// </summary>
        public string RegistryStringValue(string value) {
            string regKeyValue = string.Empty;

            if (string.IsNullOrEmpty(value)) {
                return regKeyValue;
            }
            value = value.Replace("file:///", string.Empty);
            value = value.Replace("\\\\", "\\");
            value = value.Replace("//", "\\");
            value = value.Replace('"', ' ');
            value = value.Trim();

            try {
                regKeyValue = value;

                if (regKeyValue.StartsWith("\\")) {
                    regKeyValue = regKeyValue.Substring(1);
                }

                // Text after the last ".dll", and then after the last ".exe", is dropped when any
                // follows. The search is case-sensitive, and a match at position 0 is ignored; for
                // example, "C:\App\app.exe  /run" becomes "C:\App\app.exe".
                int idot = regKeyValue.LastIndexOf(".dll");
                if (idot > 0 && idot < regKeyValue.Length - 4) {
                    regKeyValue = regKeyValue.Substring(0, idot + 4);
                }

                idot = regKeyValue.LastIndexOf(".exe");
                if (idot > 0 && idot < regKeyValue.Length - 4) {
                    regKeyValue = regKeyValue.Substring(0, idot + 4);
                }

                // A comma after the last backslash ends the value, so "C:\App\res,1" becomes
                // "C:\App\res". With no backslash, any comma cuts the value; with neither, both
                // indexes are -1 and nothing changes.
                idot = regKeyValue.LastIndexOf(",");
                if (idot > regKeyValue.LastIndexOf("\\")) {
                    regKeyValue = regKeyValue.Substring(0, idot);
                }
            } catch (Exception e) {
                Log.Error(String.Format("{0}\n {1}\n {2}\n*************************************************************************\n", e.Message, value, e.StackTrace));
            }

            return regKeyValue;
        }


        /// <summary>
        /// Escapes characters that the MSI Formatted type treats specially and returns values
        /// starting with "#x" untouched. The empty-pattern regex splits the text into single
        /// characters plus empty strings at the ends, which add nothing. Apostrophes become
        /// backticks and braces become [\{] and [\}]. Square brackets become [\[] and [\]] except
        /// in multi-string values, where they are kept; for example, "a{b}" becomes "a[\{]b[\}]".
        /// </summary>
        public string RemoveReservedSymbols(string value, bool isMultiString) {
            if(value.StartsWith("#x")) {
                return value;
            }
            Regex regex = new Regex("");
            string result = "";
            string[] parts = regex.Split(value);
            for (int i = 0; i < parts.Length; i++) {
                string tmp = parts[i];
                if (parts[i].CompareTo("'") == 0) {
                    tmp = "`";
                }
                if (!isMultiString) {
                    if (parts[i].CompareTo("[") == 0) {
                        tmp = "[\\[]";
                    }
                    if (parts[i].CompareTo("]") == 0) {
                        tmp = "[\\]]";
                    }
                }
                if (parts[i].CompareTo("{") == 0) {
                    tmp = "[\\{]";
                }
                if (parts[i].CompareTo("}") == 0) {
                    tmp = "[\\}]";
                }
                result += tmp;
            }
            return result;
        }

        /// <summary>
        /// Reports whether value holds a control character below space or any UTF-16 unit at or
        /// above 0xD800. Such input returns true whatever the behaviour. Binary is written only for
        /// AddAsBinary and is left as passed otherwise, or when the input has none of these
        /// characters.
        /// </summary>
        public static bool CheckForUnsupportedSymbols(string value, ref string binary, UnsupportedRegistryBehaviour behaviour, bool isMultiString) {
            bool hasUnsupported = value.ToCharArray().Any(symbol => symbol < ' ' || !(symbol < 0xD800));
            if (hasUnsupported) {
                if (behaviour == UnsupportedRegistryBehaviour.AddAsBinary) {
                    if (isMultiString) {
                        // For multi-string input, "[~]" separators turn into NUL characters and
                        // the escaped brackets produced by RemoveReservedSymbols turn back into
                        // plain ones before encoding.
                        value = value.Replace("[~]", "\0").Replace("[\\[]", "[").Replace("[\\]]", "]");
                    }
                    // The text is encoded as UTF-16 little-endian and written as two hex digits
                    // per byte after "#x"; for example, "A" gives bytes 41 00, so "#x4100" comes
                    // before the terminator.
                    Byte[] bytes = Encoding.Unicode.GetBytes(value);

                    StringBuilder builder = new StringBuilder("#x");
                    foreach (Byte bt in bytes) {
                        builder.Append(bt.ToString("X2"));
                    }
                    // One UTF-16 NUL ends the string, and multi-string values get a second one. So
                    // "A" becomes "#x41000000", or "#x410000000000" as a multi-string.
                    builder.Append("0000");
                    if (isMultiString) {
                        builder.Append("0000");
                    }
                    binary = builder.ToString();
                    return hasUnsupported;
                }
                return hasUnsupported;
            }
            return false;
        }

        /// <summary>
        ///     Get the component id.
        /// </summary>
        /// <param name="regKey">
        ///     The reg key.
        /// </param>
        /// <param name="root">
        ///     The root.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        /// <param name="realValueCut"></param>
        /// <param name="registry">The registry</param>
        /// <param name="compAttr"></param>
        /// <param name="hklmComponent"></param>
        /// <returns>
        ///     The <see cref="Identifier" />.
        /// </returns>
        public Identifier ComponentIdentifier(string regKey, RegistryRoots root, ref string value, string realValueCut,
        Identifier registry, ComponentAttributes compAttr, ref Identifier hklmComponent) {
            // Falls back to DefaultComponentId when neither the file stage nor the folder stage
            // picks a component. Any exception is logged, and the component chosen so far is
            // returned. This covers a null realValueCut, or one without a backslash that reaches
            // the folder stage and makes Substring throw.
            Identifier component = DefaultComponentId;
            Identifier dir = new Identifier(string.Empty);

            string path = realValueCut;
            string pathFolder = string.Empty;
            string arguments = string.Empty;
            string shortFolder = string.Empty;
            string fileLongName = string.Empty;
            bool found = false;
            // found tracks the current lookup stage and is reset between stages. correct is set
            // once the value names a file, even when no File record matches, and it then stops the
            // folder stage from choosing a component.
            bool correct = false;
            try {
                if (!string.IsNullOrEmpty(realValueCut)) {
                    // Quoted paths, or paths followed by arguments, are split so only the path is
                    // matched; the arguments are kept for the rewritten value.
                    bool split = PathSplitter(realValueCut, ref pathFolder, ref arguments);
                    if (split) {
                        path = pathFolder;
                    }
                }
                // Short 8.3 names containing "~" are expanded through ZlpFileInfo, but only when
                // the file exists on this machine.
                if (path.Contains("~")) {
                    ZlpFileInfo fileInfo = new ZlpFileInfo(path);
                    if (fileInfo.Exists) {
                        path = fileInfo.FullName;
                    }
                }
                // The last path segment counts as a file name only if it contains a dot:
                // "C:\App\tool.exe" gives "tool.exe", while "C:\App\bin" gives nothing.
                if (path.Substring(path.LastIndexOf("\\") + 1).Contains('.')) {
                    fileLongName = path.Substring(path.LastIndexOf("\\") + 1);
                }
                if (!string.IsNullOrEmpty(fileLongName)) {
                    correct = true;
                    string fileLow = fileLongName.ToLower();
                    // Compares the name with each File record's short and long names, ignoring
                    // case.
                    var query = DB.File.Values
                        .Where(row => {
                            string fileShort = row.FileName.Short ?? string.Empty;
                            string fileLong = row.FileName.Long ?? string.Empty;
                            return
                                (!string.IsNullOrEmpty(fileShort) &&
                                 fileShort.ToLower().CompareTo(fileLow) == 0) ||
                                (!string.IsNullOrEmpty(fileLong) &&
                                 fileLong.ToLower().CompareTo(fileLow) == 0);
                        });
                    foreach (FileRecord fileRow in query) {
                        component = fileRow.Component_;
                        hklmComponent = component;
                        // The first matching file sets component and hklmComponent. If the
                        // per-user state of its directory does not fit the root (HKCU with a
                        // machine folder, or another root with a per-user folder), value is left
                        // alone and the folder stage runs, but component keeps the file's
                        // component.
                        if (root == RegistryRoots.HKCU && !DB.Directory.IsPerUser(DB.Component[component].Directory) ||
                            root != RegistryRoots.HKCU && DB.Directory.IsPerUser(DB.Component[component].Directory)) {
                            break;
                        }
                        string fileKey = fileRow.File.ToString();
                        // Otherwise the value becomes a file reference followed by the arguments,
                        // such as "[#tool_exe] /s". Trim removes the trailing space when there are
                        // no arguments.
                        value = "[#" + fileKey + "] " + arguments;
                        value = value.Trim();
                        found = true;
                        break;
                    }
                    // A name without a usable File record is cleared so the folder lookup below
                    // runs.
                    if (!found) {
                        fileLongName = string.Empty;
                    }
                }
                if (string.IsNullOrEmpty(fileLongName)) {
                    // The folder is cut from realValueCut, not from the split or expanded path, at
                    // its last backslash; "C:\App\tool" gives "C:\App".
                    string filePath = realValueCut.Substring(0, realValueCut.LastIndexOf(@"\"));
                    // A folder containing "~" keeps its short form in shortFolder, because that is
                    // the text present in value and therefore the text that must be replaced.
                    if (filePath.Contains('~')) {
                        shortFolder = filePath;
                        ZlpDirectoryInfo dirInfo = new ZlpDirectoryInfo(filePath);
                        if (dirInfo.Exists) {
                            filePath = dirInfo.FullName;
                        }
                    }
                    string dirPath;
                    // Compares each Directory record's full path with the folder, ignoring case.
                    // On the first match, the folder plus backslash in value is replaced by the
                    // property; with APPDIR at "C:\App", "C:\App\data.ini" becomes
                    // "[APPDIR]data.ini".
                    foreach (KeyValuePair<Identifier, DirectoryRecord> dirRow in DB.Directory) {
                        dirPath = DB.Directory.GetPath(dirRow.Key).ToLower();
                        if (dirPath.CompareTo(filePath.ToLower()) == 0) {
                            found = true;
                            dir = dirRow.Value.DirectoryId;
                            value = string.IsNullOrEmpty(shortFolder) ? value.Replace(filePath + "\\", "[" + dir + "]") : value.Replace(shortFolder + "\\", "[" + dir + "]");
                            if (value.EndsWith("\\")) {
                                value = value.Substring(0, value.Length - 1);
                            }
                            break;
                        }
                    }

                    // Without an exact match, the folder is shortened one segment at a time,
                    // together with its short form, until a Directory path matches.
                    // "C:\App\Sub\Deep" tries "C:\App\Sub", then "C:\App", then "C:".
                    if (!found && filePath.LastIndexOf(@"\") > 0) {
                        while (!found && filePath.LastIndexOf(@"\") > 0) {
                            filePath = filePath.Substring(0, filePath.LastIndexOf(@"\"));
                            if (!string.IsNullOrEmpty(shortFolder)) {
                                shortFolder = shortFolder.Substring(0, shortFolder.LastIndexOf(@"\"));
                            }
                            var dirValues = DB.Directory.Values;
                            foreach (DirectoryRecord directoryRecord in dirValues) {
                                dirPath = DB.Directory.GetPath(directoryRecord.DirectoryId).ToLower();
                                if (dirPath.CompareTo(filePath.ToLower()) == 0) {
                                    found = true;
                                    dir = directoryRecord.DirectoryId;
                                    value = string.IsNullOrEmpty(shortFolder) ? value.Replace(filePath + "\\", "[" + dir + "]") : value.Replace(shortFolder + "\\", "[" + dir + "]");
                                    if (value.EndsWith("\\")) {
                                        value = value.Substring(0, value.Length - 1);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // After a folder match, a component is chosen only when the value did not name
                    // a file (correct is false).
                    if (found) {
                        found = false;
                        if (!correct) {
                            var cmpRecords = DB.Component.Values;
                            // The first choice is a component in that folder whose ID does not end
                            // in ".dll" or ".ocx", ignoring case.
                            var query = cmpRecords
                                .Where(
                                    record =>
                                    record.Directory == dir && !record.Component.ToString().ToLower().EndsWith(".dll") && !record.Component.ToString().ToLower().EndsWith(".ocx"));
                            foreach (ComponentRecord record in query) {
                                // Only the first record is considered. For HKCU with a machine
                                // folder, GetComponent finds or creates a registry-keyed component
                                // derived from it. For HKCU with a per-user folder, component
                                // stays as it was, and any other root takes the folder's component
                                // directly.
                                if (root == RegistryRoots.HKCU && !(DB.Directory.IsPerUser(DB.Component[record.Component].Directory))) {
                                    component = GetComponent(record.Component, false, registry, compAttr);
                                    found = true;
                                    break;
                                } else if (root == RegistryRoots.HKCU && DB.Directory.IsPerUser(DB.Component[record.Component].Directory)) {
                                    break;
                                }
                                component = record.Component;
                                found = true;
                                break;
                            }
                            // If the filtered pass set nothing, the same choice is repeated over
                            // every component in the folder, including .dll and .ocx ones.
                            if (!found) {
                                var cmpRecordsAgain = DB.Component.Values;
                                var queryAgain = cmpRecordsAgain.Where(record => record.Directory == dir);
                                foreach (ComponentRecord record in queryAgain) {
                                    if (root == RegistryRoots.HKCU && !(DB.Directory.IsPerUser(DB.Component[record.Component].Directory))) {
                                        component = GetComponent(record.Component, false, registry, compAttr);
                                        break;
                                    } else if (root == RegistryRoots.HKCU && DB.Directory.IsPerUser(DB.Component[record.Component].Directory)) {
                                        break;
                                    }
                                    component = record.Component;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc) {
                Log.Error(string.Format("{0}\n {1} {2}\n {3}\n*************************************************************************\n", exc.Message, regKey, value, exc.StackTrace));
            }
            return component;
        }

        /// <summary>
        /// Returns the first component whose ID starts with the given ID and whose key path is not
        /// empty. For isHklm, the key path must not start with "registry_"; otherwise it must. With
        /// no match and isHklm false, a new component under TARGETDIR is added, created with the
        /// registry ID. The result is null when isHklm is true and nothing matches, or after a
        /// logged exception.
        /// </summary>
        public Identifier GetComponent(Identifier component, bool isHklm, Identifier registry, ComponentAttributes compAttr) {
            Identifier result = null;
            bool exist = false;
            try {
                var records = DB.Component.Values;
                // Both queries are lazy and only the one picked below is enumerated; each also
                // tests isHklm itself, so the other would yield nothing anyway.
                var queryHKLM = records.Where(record => record.Component.ToString().StartsWith(component.ToString()) &&
                                        !string.IsNullOrEmpty(record.KeyPath.ToString()) && isHklm &&
                                        !record.KeyPath.ToString().StartsWith(DefaultRegistry));
                var queryHKCU = records.Where(record => record.Component.ToString().StartsWith(component.ToString()) &&
                                                        !string.IsNullOrEmpty(record.KeyPath.ToString()) && !isHklm &&
                                                        record.KeyPath.ToString().StartsWith(DefaultRegistry));
                var query = isHklm ? queryHKLM : queryHKCU;
                foreach (ComponentRecord record in query) {
                    result = record.Component;
                    exist = true;
                    break;
                }
                if (!exist && !isHklm) {
                    result = DB.Component.AddRecord(component.ToString(), new Identifier("TARGETDIR"), registry, compAttr);
                }
            }
            catch (Exception exc) {
                Log.Error(string.Format("{0}\n {1} {2}\n {3}\n*************************************************************************\n", exc.Message, component, registry,
                exc.StackTrace));
            }
            return result;
        }

        /// <summary>
        /// Searches DB.Registry for a record whose Component_ is the very same Identifier instance
        /// as component (reference equality, not value equality) and whose HKLM_component is set.
        /// If one exists, component is replaced with it and true is returned. Otherwise component
        /// is left as passed and false is returned, including after a logged exception.
        /// </summary>
        public bool GetHklmComponent(ref Identifier component) {
            Identifier comp = component;
            bool found = false;
            try {
                var registrys = DB.Registry.Values;
                var query = registrys.Where(record =>
                    ReferenceEquals(record.Component_, comp) &&
                    !ReferenceEquals(record.HKLM_component, null));
                foreach (RegistryRecord record in query) {
                    component = record.HKLM_component;
                    found = true;
                    break;
                }
            }
            catch (Exception exc) {
                Log.Error(string.Format("{0}\n {1}\n {2}\n*************************************************************************\n", exc.Message, component,
                exc.StackTrace));
            }
            return found;
        }

        /// <summary>
        /// Для записей из таблицы реестра с Root=HKLM и Key типа Software\Microsoft\Active Setup\Installed Components\{GUID}
        /// изменяет первоначальное GUID на [PackageCode]
        /// </summary>
        public void ActiveSetup() {
            // Selects created or updated HKLM StubPath values (name compared ignoring case) under
            // an Installed Components key ending in a braced code, whose value mentions msiexec.
            // The GUID regex is not anchored, so the text from the first brace only needs to
            // contain a GUID-shaped run.
            var query =
                this.Values.Where(
                    record =>
                    (record.PersistAction == RecordAction.Create || record.PersistAction == RecordAction.Update) &&
                    record.Root == RegistryRoots.HKLM &&
                    record.Key.ToString().ToUpper().StartsWith(@"SOFTWARE\MICROSOFT\ACTIVE SETUP\INSTALLED COMPONENTS\{") &&
                    record.Key.ToString().EndsWith(@"}") &&
                    TestGuid.Match(record.Key.ToString().Substring(record.Key.ToString().IndexOf(@"{"))).Success &&
                    record.Name.ToString().ToUpper().CompareTo("STUBPATH") == 0 &&
                    !string.IsNullOrEmpty(record.Value.ToString()) && record.Value.ToString().ToLower().Contains("msiexec")
                );

            foreach (RegistryRecord record in query) {
                // The original key is kept so sibling values can be found after the record's key
                // is replaced.
                string keyVal = record.Key.ToString();
                record.Key = new RegPath(@"SOFTWARE\Microsoft\Active Setup\Installed Components\[PackageCode]");
                // Keeps the command text before the first "{" and after the first "}", so the
                // first GUID in the command becomes [ProductCode]. A value without a braced code
                // is kept as it is. For example, "msiexec /fu {GUID} /qn" becomes "msiexec /fu [ProductCode]
                // /qn".
                string approxVal = record.Value.ToString();
                int openBrace = approxVal.IndexOf(@"{");
                if (openBrace >= 0 && approxVal.IndexOf(@"}") > openBrace) {
                    string guidCode = approxVal.Substring(approxVal.IndexOf(@"}") + 1);
                    approxVal = approxVal.Substring(0, openBrace) + "[ProductCode]" + guidCode;
                }
                record.Value = new Formatted(approxVal);
                // Each matched StubPath record gets a new "ActiveSetup" component under TARGETDIR,
                // created with this record's ID and given RegistryKeyPath attributes.
                Identifier comp = DB.Component.AddRecord("ActiveSetup", new Identifier("TARGETDIR"), record.Registry);
                DB.Component[comp].Attributes =
                        ComponentAttributes.RegistryKeyPath;
                record.Component_ = comp;
                // Other HKLM values under the same original key (exact, case-sensitive match) move
                // with the record to the [PackageCode] key and the new component. The unnamed
                // default value among them is set to [ProductName].
                var keyQuery = this.Values.Where(
                        record1 =>
                        record1.Root == RegistryRoots.HKLM &&
                        record1.Key.ToString().CompareTo(keyVal) == 0 &&
                        record1.Name.ToString().ToUpper().CompareTo("STUBPATH") != 0
                    );
                foreach (RegistryRecord recordKey in keyQuery) {
                    recordKey.Key = record.Key;
                    if (string.IsNullOrEmpty(recordKey.Name.ToString())) {
                        recordKey.Value = new Formatted("[ProductName]");
                    }
                    recordKey.Component_ = comp;
                }
            }
        }

        /// <summary>
        /// Добавляет дополнительный ключ в таблицу реестра, если на предыдущих шагах требуется создание файлов/папок/реестра для их использования.
        /// </summary>
        public void AddActiveSetup() {
            // Does nothing unless the current profile enables it.
            if (!ProfileConfiguration.CurrentProfile.AddActiveSetup) {
                return;
            }
            // Each flag looks only at created or updated records and checks for per-user data.
            // That means HKCU values or removals, per-user folders that are created or hold a
            // component, user ODBC sources, per-user RemoveFile, IniFile or RemoveIniFile entries,
            // or environment entries whose name has no "*".
            bool isRegistry = DB.Registry.Values.Any(reg => (reg.PersistAction == RecordAction.Create || reg.PersistAction == RecordAction.Update)
                   && reg.Root == RegistryRoots.HKCU);
            bool isDirectory = DB.Directory.Values.Any(dir => {
                if (dir.PersistAction == RecordAction.Create || dir.PersistAction == RecordAction.Update) {
                    if (DB.Directory.IsPerUser(dir.DirectoryId)) {
                        return DB.CreateFolder.ContainsKey(dir.DirectoryId) || DB.Component.Any(component => component.Value.Directory == dir.DirectoryId);
                    }
                }
                return false;
            });
            bool isODBCDataSource = DB.ODBCDataSource.Values.Any(record => (record.PersistAction == RecordAction.Create || record.PersistAction == RecordAction.Update)
                   && record.Registration == ODBCDataSourceRegistration.User);
            bool isRemoveRegistry = DB.RemoveRegistry.Values.Any(record => (record.PersistAction == RecordAction.Create || record.PersistAction == RecordAction.Update)
                   && record.Root == RegistryRoots.HKCU);
            bool isRemoveFile = DB.RemoveFile.Values.Any(record => (record.PersistAction == RecordAction.Create || record.PersistAction == RecordAction.Update)
                   && DB.Directory.IsPerUser(record.DirProperty));
            bool isEnvironment = DB.Environment.Values.Any(record => (record.PersistAction == RecordAction.Create || record.PersistAction == RecordAction.Update)
                   && !record.Name.Contains("*"));
            bool isIniFile = DB.IniFile.Values.Any(record => (record.PersistAction == RecordAction.Create || record.PersistAction == RecordAction.Update)
                   && DB.Directory.IsPerUser(record.DirProperty));
            bool isRemoveIniFile = DB.RemoveIniFile.Values.Any(record => (record.PersistAction == RecordAction.Create || record.PersistAction == RecordAction.Update)
                   && DB.Directory.IsPerUser(record.DirProperty));
            // When none of these flags is set, no Active Setup entry is added.
            if (!isRegistry && !isDirectory && !isODBCDataSource && !isRemoveRegistry && !isRemoveFile && !isEnvironment && !isIniFile && !isRemoveIniFile) {
                return;
            }
            // shortcut ends up true in three cases. One is an HKCR key starting with "." whose
            // component has a key path not starting with "registry_", whose component ID does not
            // end in "_files", and which is not flagged for removal. The others are no shortcuts
            // at all, or at least one shortcut that is not advertised.
            bool shortcut = false;
            string defReg = DB.Registry.GetDefaultRegistry();
            var regRecs = DB.Registry.Values.Where(record =>
                    record.Root == RegistryRoots.HKCR &&
                    record.Key.ToString().StartsWith(@".") &&
                    !string.IsNullOrEmpty(DB.Component[record.Component_].KeyPath.ToString()) &&
                    !DB.Component[record.Component_].KeyPath.ToString().StartsWith(defReg) &&
                    !record.Component_.ToString().ToLower().EndsWith("_files") && !record.ToRemove);
            if (regRecs.Count() > 0) {
                shortcut = true;
            }
            if (!DB.Shortcut.Values.Any()) {
                shortcut = true;
            } else {
                if (DB.Shortcut.Values.Count(lnk => lnk.IsAdv) < DB.Shortcut.Values.Count()) {
                    shortcut = true;
                }
            }
            if (!shortcut) {
                return;
            }
            // If a component named "ActiveSetup" already exists, the method returns before adding
            // anything.
            if (DB.Component.ContainsKey(new Identifier("ActiveSetup"))) {
                return;
            }
            // The component is created with "registry_ActiveSetup1" before that record exists. If
            // NewUniqueKey then returns a different ID, the component's key path is pointed at the
            // ID actually used.
            Identifier comp = DB.Component.AddRecord("ActiveSetup", new Identifier("TARGETDIR"), new Identifier("registry_ActiveSetup1"));
            Identifier reg = AddRecord(RegistryRoots.HKLM, "registry_ActiveSetup1",
                @"SOFTWARE\Microsoft\Active Setup\Installed Components\[PackageCode]", "StubPath", "msiexec /fups [ProductCode] /qb!", comp);
            DB.Component[comp].Attributes =
                    ComponentAttributes.RegistryKeyPath;
            if (new Identifier("registry_ActiveSetup1") != reg) {
                DB.Component[comp].KeyPath = reg;
            }
            // The default value of the same key holds [ProductName]; its ID also goes through
            // NewUniqueKey.
            AddRecord(RegistryRoots.HKLM, "registry_ActiveSetup0",
                @"SOFTWARE\Microsoft\Active Setup\Installed Components\[PackageCode]", string.Empty, @"[ProductName]", comp);
            // The component goes to the "UserPart" feature if it exists. Otherwise the first
            // feature seen is taken, and each later one replaces it when its number, left after
            // removing "Complete" and braces, is larger; "Complete3" wins over "Complete1". A name
            // that does not convert to a 16-bit number counts as -1, and with no features at all
            // "UserPart" is still used.
            Identifier featureId = new Identifier("UserPart");
            var features = DB.Feature.Values.Where(row => row.Feature == featureId);
            if (features.Count() > 0) {
                featureId = features.FirstOrDefault().Feature;
            } else {
                if (features.Count() == 0) {
                    foreach (var feature in DB.Feature.Values.Where(row => row.Feature != featureId)) {
                        if (featureId.ToString() == "UserPart") {
                            featureId = feature.Feature;
                        } else {
                            int idFeature = -1;
                            int idFeatureRow = -1;
                            try {
                                idFeature = Convert.ToInt16(featureId.ToString().Replace("Complete", string.Empty).
                                    Replace("{", string.Empty).Replace("}", string.Empty));
                            } catch (Exception) {
                                idFeature = -1;
                            }
                            try {
                                idFeatureRow = Convert.ToInt16(feature.Feature.ToString().Replace("Complete", string.Empty).
                                    Replace("{", string.Empty).Replace("}", string.Empty));
                            } catch (Exception) {
                                idFeatureRow = -1;
                            }
                            if (idFeature < idFeatureRow) {
                                featureId = feature.Feature;
                            }
                        }
                    }
                }
            }
            DB.FeatureComponent.AddRecord(featureId, comp);
        }

        /// <summary>
        /// The first pass drops flagged records that are not any component's key path. Next, a
        /// flagged record that is still its component's key path, while the component has unflagged
        /// records, hands the key path to the first unflagged one. The last pass removes the
        /// remaining flagged records and removes their components when TryRemoveComponent succeeds.
        /// </summary>
        public void RemoveMarkedRegistry() {
            RemoveMarked();
            var query = this.Values.Where(rec => rec.ToRemove && DB.Component[rec.Component_].KeyPath == rec.Registry && this.Values.Any(rec1 => rec1.Component_ == rec.Component_ && !rec1.ToRemove));
            foreach (var rec in query) {
                Identifier comp = rec.Component_;
                if (DB.Component[comp].KeyPath == rec.Registry) {
                    RegistryRecord change = this.Values.Where(rec1 => rec1.Component_ == comp && !rec1.ToRemove).FirstOrDefault();
                    if (change != null) {
                        DB.Component[comp].KeyPath = change.Registry;
                    }
                }
            }
            RemoveMarked(true);
        }

        /// <summary>
        /// Visits positions from last to first, reading each with ElementAt and removing flagged
        /// entries as it goes. With removeComponent false, only the branch for records that are no
        /// component's key path removes anything. A flagged record that is still some component's
        /// key path stays unless one of the TryRemoveComponent calls succeeds.
        /// </summary>
        private void RemoveMarked(bool removeComponent = false) {
            for (int myIndex = this.Count - 1; myIndex >= 0; myIndex--) {
                var element = this.ElementAt(myIndex);
                if (element.Value.ToRemove) {
                    if (removeComponent) {
                        if (DB.Component.ContainsKey(element.Value.Component_)) {
                            if (DB.Component.TryRemoveComponent(element.Value.Component_)) {
                                this.Remove(element.Key);
                            }
                        }
                    }
                    // Finds the first component whose key path is this record. Without one, the
                    // record is removed without touching any component.
                    var compKeypath = DB.Component.Values.Where(record => record.KeyPath == element.Key).FirstOrDefault();
                    if (removeComponent && compKeypath != null) {
                        if (DB.Component.ContainsKey(compKeypath.Component)) {
                            if (DB.Component.TryRemoveComponent(compKeypath.Component)) {
                                this.Remove(element.Key);
                            }
                        }
                    }
                    if (compKeypath == null) {
                        this.Remove(element.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Derives the ID from the key's last segment. Trailing backslashes are stripped,
        /// "registry_" is prefixed, and the result is cut to 70 characters before NewUniqueKey; for
        /// example, "Software\App\Settings\" gives "registry_Settings". The stored key is regKey
        /// unchanged, and the record gets RegistryKeyPath attributes.
        /// </summary>
        public Identifier AddRecord(
            RegistryRoots root,
            string regKey,
            string valueName,
            string value,
            Identifier component) {
            string key = regKey;
            if (key.Contains(@"\")) {
                if (key.EndsWith("\\")) {
                    do {
                        key = key.Substring(0, key.Length - 1);
                    } while (key.EndsWith("\\"));
                }
                key = key.Substring(key.LastIndexOf(@"\") + 1);
            } else {
                key = regKey;
            }
            key = DefaultRegistry + key;
            if (key.Length > 70) {
                key = key.Substring(0, 70);
            }

            Identifier registryId = this.NewUniqueKey(key);

            this[registryId] = new RegistryRecord(
                registryId,
                root,
                new RegPath(regKey),
                new Formatted(valueName),
                new Formatted(value),
                component,
                string.Empty,
                string.Empty,
                string.Empty,
                ComponentAttributes.RegistryKeyPath,
                null);

            this[registryId].HashCode = this[registryId].GetHashCode();

            return registryId;
        }

        /// <summary>
        /// Here the caller supplies the ID in key, and regKey is the registry path. Only the
        /// 70-character cut and NewUniqueKey are applied, so the returned ID can differ from key.
        /// </summary>
        public Identifier AddRecord(
            RegistryRoots root,
            string key,
            string regKey,
            string valueName,
            string value,
            Identifier component) {

            if (key.Length > 70) {
                key = key.Substring(0, 70);
            }

            Identifier registryId = this.NewUniqueKey(key);

            this[registryId] = new RegistryRecord(
                registryId,
                root,
                new RegPath(regKey),
                new Formatted(valueName),
                new Formatted(value),
                component,
                string.Empty,
                string.Empty,
                string.Empty,
                ComponentAttributes.RegistryKeyPath,
                null);

            this[registryId].HashCode = this[registryId].GetHashCode();

            return registryId;
        }

        /// <summary>
        /// Loads RegExcl.xml from the executing assembly's folder on every call; if the file is
        /// missing or is not valid XML, XDocument.Load throws to the caller. The first attribute of
        /// each RegIncl or RegExcl element is a prefix checked case-sensitively with StartsWith. An
        /// include wins: with include "Software\App\Keep" and exclude "Software\App",
        /// "Software\App\Keep\X" is kept and "Software\App\Other" is excluded.
        /// </summary>
        public bool IsRegKeyExcluded(string registryKey) {
            bool excluded = false;
            string pathAsm = Assembly.GetExecutingAssembly().Location;
            var doc = XDocument.Load(ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(pathAsm), "RegExcl.xml"));

            if (doc.Root != null) {
                var searchIncludedKeys = doc.Root.Descendants("RegIncl").Select(keys => keys);

                if (searchIncludedKeys.Any(keys => registryKey.StartsWith(keys.FirstAttribute.Value))) {
                    return excluded;
                }

                var searchExcludedKeys = doc.Root.Descendants("RegExcl").Select(keys => keys);

                excluded = searchExcludedKeys.Any(keys => registryKey.StartsWith(keys.FirstAttribute.Value));
            }
            return excluded;
        }

        /// <summary>
        /// All of these must hold. The root is HKCR, the kind is String or MultiString, and the
        /// value contains "&gt;". The key has the form CLSID\...\server or ...\Shell\...\Command.
        /// The value name must equal, ignoring case, the key's last segment among LocalServer,
        /// LocalServer32, InprocServer, InprocServer32 and Command; "CLSID\{x}\InprocServer32"
        /// qualifies with the name "InprocServer32" but not with an empty name.
        /// </summary>
        public bool IsDarwinDescriptor(string regKey, RegistryRoots root, string valName, RegistryValueKind valKind,
            string value) {
            bool isHasDarwinDescriptor = false;  // for advertised shortcuts

            if (root == RegistryRoots.HKCR && (valKind == RegistryValueKind.MultiString || valKind == RegistryValueKind.String) && value.Contains(">"))  // ('>' always takes place in darwin descriptor) 
            {
                if (KeyParseClsid.Match(regKey).Success || KeyParseShell.Match(regKey).Success)
                    if (KeyEndLocalServer.Match(regKey).Success && ValueNameLocalServer.Match(valName).Success ||
                        KeyEndLocalServer32.Match(regKey).Success && ValueNameLocalServer32.Match(valName).Success ||
                        KeyEndInprocServer.Match(regKey).Success && ValueNameInprocServer.Match(valName).Success ||
                        KeyEndInprocServer32.Match(regKey).Success && ValueNameInprocServer32.Match(valName).Success ||
                        KeyEndCommand.Match(regKey).Success && ValueNameCommand.Match(valName).Success)
                        isHasDarwinDescriptor = true;
            }
            return isHasDarwinDescriptor;
        }

        /// <summary>
        /// For each font without a title, flags HKLM values under a key starting
        /// "software\microsoft\" and ending "\currentversion\fonts" whose value equals the font's
        /// file key, ignoring case. RemoveMarkedRegistry later acts on the ToRemove flag.
        /// </summary>
        public void FontTitlesRemove() {
            var allowedFonts = DB.Font.Values.Where(record => string.IsNullOrEmpty(record.FontTitle));
            foreach (var found in allowedFonts) {
                var query = DB.Registry.Values.Where(record => record.Root == RegistryRoots.HKLM &&
                        record.Key.ToString().ToLower().StartsWith("software\\microsoft\\") &&
                            record.Key.ToString().ToLower().EndsWith("\\currentversion\\fonts") &&
                            record.Value.ToString().ToLower().CompareTo(found.File.ToString().ToLower()) == 0);
                foreach (var registryRow in query) {
                    registryRow.ToRemove = true;
                }
            }
        }

        /// <summary>
        ///     Gets the identifier.
        /// </summary>
        /// <param name="text">
        ///     The text.
        /// </param>
        /// <returns>
        ///     The <see cref="Identifier" />.
        /// </returns>
        public static Identifier GetIdentifier(string text) {
            return new Identifier(text);
        }

        /// <summary>
        /// Gets the default registry.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        public string GetDefaultRegistry() {
            // The same "registry_" prefix begins IDs built by the key-deriving AddRecord, and
            // GetComponent and AddActiveSetup use it to tell registry-keyed components from
            // others.
            return DefaultRegistry;
        }

        /// <summary>
        /// Splits a command line into path and arguments and returns true when a split was made;
        /// otherwise path and arguments are left as passed.
        /// </summary>
        public static bool PathSplitter(string value, ref string path, ref string arguments) {
            bool cut = false;
            // The text is split at quotes into at most three parts, so the text between the first
            // two quotes is the path and the rest is the arguments. A value starting with a quote
            // needs a closing quote, or strings[2] is out of range; "C:\App\a.exe" -x "b c" gives
            // C:\App\a.exe and -x b c.
            if (value.Contains('"') && value.StartsWith('"'.ToString())) {
                string[] strings = value.Split(new[] { '"' }, 3);
                path = strings[1];
                arguments = strings[2].Trim();
                if (arguments.Contains("\"")) {
                    // Argument tokens are quoted runs or runs without whitespace. A token
                    // containing a quote loses its first and last character, and the tokens are
                    // rejoined with single spaces.
                    var inverred = new Regex("(\".*?\")|(\\S+)");
                    MatchCollection matches = inverred.Matches(arguments);
                    arguments = string.Empty;
                    for (int i = 0; i < matches.Count; i++) {
                        var match = matches[i];
                        var matchValue = match.Value;
                        if (matchValue.Contains("\"")) {
                            matchValue = matchValue.Substring(1);
                            matchValue = matchValue.Substring(0, matchValue.Length - 1);
                        }
                        arguments = string.IsNullOrEmpty(arguments) ? matchValue : arguments + " " + matchValue;
                    }
                } else {
                    arguments = arguments.Trim();
                }
                cut = true;
            } else {
                // Unquoted input must contain a space. When the first space comes before the first
                // dot, the path runs through that dot up to the next space; "C:\Program
                // Files\App\a.exe /s" gives "C:\Program Files\App\a.exe" and "/s", and with no
                // space after the dot there is no split. Otherwise the split is at the first
                // space, so "C:\App\a.exe /s" gives "C:\App\a.exe" and "/s".
                if (value.Contains(' ')) {
                    if (value.Contains('.') && value.IndexOf(' ') < value.IndexOf('.')) {
                        string begin = value.Substring(0, value.IndexOf('.'));
                        string end = value.Substring(value.IndexOf('.'));
                        if (end.Contains(' ')) {
                            string[] parts = end.Split(new[] { ' ' }, 2);
                            path = begin + parts[0];
                            arguments = parts[1];
                            cut = true;
                        }
                    } else {
                        string[] strings = value.Split(new[] { ' ' }, 2);
                        path = strings[0];
                        arguments = strings[1];
                        cut = true;
                    }
                }
            }
            return cut;
        }
    }
}
