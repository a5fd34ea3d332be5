/*
 * Assigns each registry record in DB.Registry to an installer component by writing its Component_
 * field, starting from records that already have one and spreading to related keys. The public
 * SetComponents entry point runs only when the AddRegistry option is applied. It then handles ODBC
 * data sources, a first propagation pass and ProgID and MIME extension keys, followed by six more
 * stages in a fixed order. Most steps change only records still holding
 * RegistryBase.DefaultComponentId, so whichever step reaches a record first decides its component
 * and later stages act as fallbacks. The sixth stage gives every remaining record a catch-all
 * component, and the seventh moves some HKCU records onto other components. Matching is plain
 * string tests on key, name and value, with DB.File used to tie keys to installed files and new
 * components added to DB.Component when needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using MSILayer;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Registry.ComponentRules;
using DataLayer;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Holds no instance state. The stages depend on each other only through the Component_ values
    /// they leave in DB.Registry, the components they add to DB.Component, and the service names
    /// gathered in RegistryBase.Services.
    /// </summary>
    internal class RegistryParsing
    {
        /// <summary>
        /// The first, second, third and fifth stages catch per-record exceptions and write the
        /// message and stack trace here, then move on to the next record. A malformed record is
        /// therefore left for later stages and does not stop the pass.
        /// </summary>
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #region help functions
        /// <summary>
        /// The call order sets priority. Each step mostly fills only records still at the default
        /// component, so an earlier step's choice stands. The extension loops further down start
        /// only from records that already have a component, and some of those are set by the ODBC
        /// pass and the first stage.
        /// </summary>
        public static void SetComponents()
        {
            // Without the AddRegistry option nothing is changed, and every record keeps whatever
            // component it already had.
            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry)) return;
           
            SetComponentsODBCDataSources();
            SetComponentsFirstStage();

            string _progId;
            #region KeyPath = Programm - handle ext
             // Selects assigned default values of HKCR verb commands whose first backslash is the
             // one opening "\shell\". For example, "Foo.Doc\shell\open\command" qualifies, but
             // "CLSID\{G}\shell\open\command" does not, because its first backslash comes before
             // "\shell\". Extension keys starting with "." are left out.
             IEnumerable<RegistryRecord> recordsProgramm = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && !record.Key.ToString().StartsWith(".") && record.Key.ToString().ToLower().Contains("\\shell\\") && record.Key.ToString().ToLower().EndsWith("\\command") && record.Key.ToString().IndexOf("\\") == record.Key.ToString().ToLower().IndexOf("\\shell\\") && string.IsNullOrEmpty(record.Name.ToString()) && record.Component_ != RegistryBase.DefaultComponentId select record;
             // The query runs lazily while the loop assigns components. A command record that
             // SetExtByProgId assigns during an earlier iteration can therefore still be picked up
             // later in the same pass.
             foreach (RegistryRecord record in recordsProgramm)
             {
                 // Takes the text before the first backslash as the ProgID. For example,
                 // "Foo.Doc\shell\open\command" gives "Foo.Doc", whose extension keys are then
                 // given the command's component.
                 _progId = record.Key.ToString().Substring(0, record.Key.ToString().IndexOf("\\"));
                 SetExtByProgId(_progId, record.Component_);
             }
             #endregion KeyPath = Programm - handle ext
            #region KeyPath = Mime - handle ext
             // Selects top-level extension keys being created (no backslash, so ".txt" but not
             // ".txt\ShellNew") that carry an assigned, non-empty "Content Type" value, compared
             // ignoring case.
             IEnumerable<RegistryRecord> recordsMime = from record in DB.Registry.Values where record.PersistAction == RecordAction.Create &&
                                                               record.Key.ToString().StartsWith(".") && !record.Key.ToString().ToLower().Contains("\\") &&
                                                               record.Name.ToString().ToLower().CompareTo("content type") == 0 &&
                                                               !string.IsNullOrEmpty(record.Value.ToString()) &&
                                                               record.Component_ != RegistryBase.DefaultComponentId select record;
             foreach (RegistryRecord record in recordsMime)
             {
                 // The variable here holds the MIME type, not a ProgID. For example, ".txt" with
                 // Content Type "text/plain" gives the key "MIME\Database\Content
                 // Type\text/plain", whose unassigned records get the extension's component.
                 _progId = record.Value.ToString();
                 SetComponents(record.Root, "MIME\\Database\\Content Type\\" + _progId, record.Component_);
             }


             // The remaining stages run in this order because each one looks only at records the
             // earlier ones left unassigned. The sixth stage assigns everything still left, so the
             // seventh sees no default-component records.
             SetComponentsSecondStage();
             SetComponentsThirdStage();
             SetComponentsFourthStage();
             SetComponentsFifthStage();
             SetComponentsSixthStage();
             SetComponentsSeventhStage();
            #endregion KeyPath = Mime - handle ext
            
        }

        /// <summary>
        /// SetCLSIDComponents
        /// </summary>
        public static void SetClsid(string clsid, Identifier compSet)
        {
            // Gives one COM class to compSet. Every HKCR record under "CLSID\<clsid>" that is
            // still unassigned gets compSet. On the same pass, the default values of the class's
            // VersionIndependentProgID, ProgID, TypeLib and AppID subkeys are remembered. The
            // clsid must include braces, as the first stage passes it, and the prefix test is
            // case-sensitive.
            string _key, _value;
            RegistryRoots _root;
            string _name;
            string _VersionIndependentProgID = string.Empty;
            string _ProgID = String.Empty;
            string _TypeLib = String.Empty;
            string _AppID = String.Empty;
            string _Implemented_Categories = String.Empty;
            foreach (KeyValuePair<Identifier, RegistryRecord> item in DB.Registry)
            {
                _root = item.Value.Root;
                _key = item.Value.Key.ToString();
                _name = item.Value.Name.ToString();
                _value = item.Value.Value.ToString();

                // When several records give a value for the same subkey, the one enumerated last
                // wins, because each match overwrites the variable.
                if (_root == RegistryRoots.HKCR && _key.StartsWith("CLSID\\" + clsid))
                {
                    // Only unassigned records change; records already owned by another component
                    // keep it.
                    if (item.Value.Component_ == RegistryBase.DefaultComponentId)
                        DB.Registry[item.Key].Component_ = compSet;
                    if (_key.CompareTo("CLSID\\" + clsid + "\\VersionIndependentProgID") == 0 && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                        _VersionIndependentProgID = _value;
                    else if (_key.CompareTo("CLSID\\" + clsid + "\\ProgID") == 0 && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                        _ProgID = _value;
                    else if (_key.CompareTo("CLSID\\" + clsid + "\\TypeLib") == 0 && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                        _TypeLib = _value;
                    else if (_key.CompareTo("CLSID\\" + clsid + "\\AppID") == 0 && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                        _AppID = _value.ToUpper();
                    else if (_key.CompareTo("CLSID\\" + clsid + "\\Implemented Categories\\{") == 0)
                    {
                        _Implemented_Categories = _key.Replace("CLSID\\" + clsid + "\\Implemented Categories\\", "");
                        _Implemented_Categories = _Implemented_Categories.Substring(0, _Implemented_Categories.IndexOf("}") + 1);
                    }
                }
            }
            // Each remembered name pulls in its own tree through SetComponents, which, unlike the
            // loop above, also applies the bitness filter. For example, ProgID "Foo.Doc.1" assigns
            // HKCR "Foo.Doc.1" and its unassigned subkeys. TypeLib "{T}" assigns "TypeLib\{T}",
            // and AppID values are uppercased before forming "AppID\{A}".
            if (!string.IsNullOrEmpty(_VersionIndependentProgID))
                SetComponents(RegistryRoots.HKCR, _VersionIndependentProgID, compSet);
            if (!string.IsNullOrEmpty(_ProgID))
                SetComponents(RegistryRoots.HKCR, _ProgID, compSet);
            if (!string.IsNullOrEmpty(_TypeLib))
                SetComponents(RegistryRoots.HKCR, "TypeLib\\" + _TypeLib, compSet);
            if (!string.IsNullOrEmpty(_AppID))
                SetComponents(RegistryRoots.HKCR, "AppID\\" + _AppID, compSet);
            if (!string.IsNullOrEmpty(_Implemented_Categories))
                SetComponents(RegistryRoots.HKCR, "Component Categories\\" + _Implemented_Categories, compSet);
        }
        /// <summary>
        /// SetODBCComponents
        /// </summary>
        public static void SetOdbcDataSource(string odbc, Identifier compSet)
        {
            // Ties one DSN to compSet: first its entry in the ODBC Data Sources list, matched by
            // value name ignoring case, then every record whose key starts with
            // "software\odbc\odbc.ini\<dsn>". Unlike SetComponents, this overwrites existing
            // assignments and checks neither root nor bitness.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Key.ToString().ToLower().CompareTo("software\\odbc\\odbc.ini\\odbc data sources") == 0 && record.Name.ToString().ToLower().CompareTo(odbc.ToLower()) == 0 select record;
            foreach (RegistryRecord record in records)
            {
                record.Component_ = compSet;
            }

            IEnumerable<RegistryRecord> records1 = from record in DB.Registry.Values where record.Key.ToString().ToLower().StartsWith("software\\odbc\\odbc.ini\\" + odbc.ToLower()) select record;
            foreach (RegistryRecord record in records1)
            {
                record.Component_ = compSet;
            }
        }

        /// <summary>
        /// CompByClsid
        /// </summary>
        /// <param string="clsid">CLSID</param>
        public static bool CompClsid(string clsid, ref Identifier comp)
        {
            bool found = false;
            // Despite its name, this accepts any key prefix, such as a CLSID path, a TypeLib path,
            // a ProgID or a verb command key. It returns the component of the first assigned HKCR
            // record whose key starts with that prefix, ignoring case. comp is written only on
            // success, so callers pre-set it to the default. Which record counts as first depends
            // on the enumeration order of DB.Registry.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.Component_ != RegistryBase.DefaultComponentId && record.Key.ToString().ToLower().StartsWith(clsid.ToLower()) select record;
            foreach (var item in records)
            {
                comp = item.Component_;
                found = true;
                break;
            }
            return found;
        }
        public static void SetComponents(RegistryRoots rootLike, string regkeyLike, Identifier compSet)
        {
            // First throws InvalidOperationException when compSet is not a key of DB.Component, so
            // callers must pass an existing component.
            var component = DB.Component.First(x => x.Key == compSet);
            // When GeneralConfiguration.IsDiff64Bit is set, a component without the Win64 flag
            // claims only records under Wow6432Node, and a Win64 component claims only records
            // outside it. When the setting is off, isWow6432 is false and only records outside
            // Wow6432Node match. Records marked IsShared match either way.
            bool isWow6432 = GeneralConfiguration.IsDiff64Bit && !component.Value.Attributes.HasFlag(ComponentAttributes.Win64);

            // Matches the key itself or a true subkey, ignoring case. Because a backslash is added
            // before the prefix test, "Foo" covers "Foo" and "foo\Bar" but not "FooBar". Only
            // unassigned records in the given root change.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values
                                                  where
                                                    (record.Root == rootLike) &&
                                                    ((record.Key.ToString().ToLower().StartsWith(regkeyLike.ToLower() + "\\") ||
                                                                    record.Key.ToString().ToLower() == regkeyLike.ToLower())) &&
                                                    (record.Component_ == RegistryBase.DefaultComponentId) && ((isWow6432 == record.IsUnderWow6432Node) || record.IsShared)
                                                  select record;
            foreach (var item in records)
                item.Component_ = compSet;
        }
        /// <summary>
        /// ValueComponent
        /// </summary>
        public static void SetValueComponent(RegistryRoots rootLike, string regkeyLike, string value, Identifier compSet)
        {
            // Assigns only named values directly under this exact key, with key and name both
            // compared ignoring case. Records must still be unassigned. There is no subkey
            // matching and no bitness test.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Root == rootLike && record.Key.ToString().ToLower().CompareTo(regkeyLike.ToLower()) == 0 && record.Name.ToString().ToLower().CompareTo(value.ToLower()) == 0 && record.Component_ == RegistryBase.DefaultComponentId select record;
            foreach (var item in records)
                item.Component_ = compSet;

        }

        /// <summary>
        /// InterfaceForwardComponent
        /// </summary>
        public static bool InterfaceForward(string clsid, ref Identifier comp)
        {
            bool found = false;
            string _TypeLib = "";
            // Works in two steps. The interface's "TypeLib" default value gives a type library
            // GUID, and the component then comes from the first assigned HKCR record under
            // "TypeLib\<guid>". The method returns false if either step finds nothing. The key
            // comparison ignores case, and only the first matching record is used.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.Key.ToString().ToLower() == ("Interface\\" + clsid + "\\TypeLib").ToLower() && string.IsNullOrEmpty(record.Name.ToString()) && !string.IsNullOrEmpty(record.Value.ToString()) select record;
            foreach (var item in records)
            {
                found = true;
                _TypeLib = item.Value.ToString();
                break;
            }
            if (found)
                if (!(CompClsid("TypeLib\\" + _TypeLib, ref comp)))
                    found = false;
            return found;
        }
        /// <summary>
        /// Finds the component owning a file, either by file identifier or by name, version and
        /// culture, and returns the first match in DB.File enumeration order. Most callers pass an
        /// empty version and so use the identifier mode. The Record\{ assembly branch of the first
        /// stage uses the version mode.
        /// </summary>
        public static bool CompByFile(string filename, ref Identifier comp, string version, string culture)
        {
            bool found = false;

            // The identifier is built once from the raw name and compared with each file's File
            // identifier in the empty-version mode.
            Identifier shortTest = new Identifier(filename, false);

            foreach (var file in DB.File.Values)
            {
                // With no version, a file either fails the identifier test and is skipped, or
                // matches and ends the loop. The name, version and culture tests below are never
                // reached in this mode.
                if (string.IsNullOrEmpty(version))
                {
                    if (!(file.File == shortTest))
                        continue;
                    comp = file.Component_;
                    found = true;
                    break;
                }
                // A dot after position 8 means the name is longer than an 8.3 base name and is
                // compared with the long name. Anything else, including a name with no dot
                // (IndexOf gives -1), is compared with the short name. For example,
                // "LongFileName.dll" (dot at 12) uses FileName.Long, and "MyLib.dll" (dot at 5)
                // uses FileName.Short. Both comparisons ignore case, and a null name counts as
                // empty.
                bool condFile = filename.IndexOf('.') > 8 ? (file.FileName.Long ?? "").ToLower().CompareTo((filename).ToLower()) == 0 : (file.FileName.Short ?? "").ToLower().CompareTo((filename).ToLower()) == 0;
                if (condFile)
                {
                    // A file with no Version accepts any requested version; otherwise the version
                    // strings must be equal exactly, with case counted.
                    bool condVersion = file.Version == null || file.Version.ToString().CompareTo(version) == 0;
                    if (condVersion)
                        found = string.IsNullOrEmpty(culture) || culture.ToLower().CompareTo("neutral") == 0 || file.Language == null ? true : file.Language.ToLower().CompareTo(culture.ToLower()) == 0;
                }
                if (found)
                {
                    comp = file.Component_;
                    break;
                }
            }
            return found;
        }
        /// <summary>
        /// CompByMime
        /// </summary>
        public static bool CompMime(string mime, ref Identifier comp)
        {
            bool found = false;
            string _Clsid = "";
            // Looks for a "CLSID" value under "MIME\Database\Content Type\<mime>" whose text is
            // enclosed in braces. The key prefix and the value name are compared with case
            // counted. The first such value is then resolved through its "CLSID\" tree.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where
                                                      record.Root == RegistryRoots.HKCR &&
                                                      record.Key.ToString().StartsWith("MIME\\Database\\Content Type\\" + mime)
                                                      && record.Name.ToString().CompareTo("CLSID") == 0
                                                      && record.Value.ToString().StartsWith("{")
                                                      && record.Value.ToString().EndsWith("}") select record;
            foreach (var item in records)
            {
                found = true;
                _Clsid = item.Value.ToString();
                break;
            }

            // Finding the MIME entry alone is not enough. The CLSID must also lead to an assigned
            // record, or the result becomes false.
            if (found) found = CompClsid("CLSID\\" + _Clsid, ref comp);
            return found;
        }
        /// <summary>
        /// PersistentHandlerComponent
        /// </summary>
        public static bool PersistentHandler(string clsid, ref Identifier comp)
        {
            bool found = false;
            string _PersistentHandler = "";
            // Reads a persistent-handler class's registered add-in. A key like
            // "CLSID\{H}\PersistentAddinsRegistered\{IID}" holds the add-in's CLSID as its default
            // value. That CLSID is uppercased and its "CLSID\" tree must already have a component.
            // The caller uppercases the handler GUID before it reaches here.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.Key.ToString().ToLower().StartsWith(("CLSID\\" + clsid + "\\PersistentAddinsRegistered\\{").ToLower()) && record.Key.ToString().EndsWith("}") && string.IsNullOrEmpty(record.Name.ToString()) && !string.IsNullOrEmpty(record.Value.ToString()) select record;
            foreach (var item in records)
            {
                found = true;
                _PersistentHandler = item.Value.ToString().ToUpper();
                break;
            }

            if (found)
                if (!(CompClsid("CLSID\\" + _PersistentHandler, ref comp)))
                    found = false;
            return found;
        }
        /// <summary>
        /// DetectComponentByClsid
        /// </summary>
        /// <param string="clsid">CLSID</param>
        public static bool DetectClsid(string clsid, ref Identifier comp, ref bool isHklm)
        {
            bool found = false;
            // Finds any assigned record, in any root, that is not marked for deletion and whose
            // key, value name or value contains the GUID, ignoring case. The first such record
            // supplies the component.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values
                                                  where record.PersistAction != RecordAction.Delete
                                                  && record.Component_ != RegistryBase.DefaultComponentId
                                                  && (record.Key.ToString().ToLower().Contains(clsid.ToLower())
                                                  || record.Name.ToString().ToLower().Contains(clsid.ToLower())
                                                  || record.Value.ToString().ToLower().Contains(clsid.ToLower()))
                                                  select record;
            foreach (var item in records)
            {
                comp = item.Component_;
                // Any root other than HKCU counts as machine-wide, so an HKCR or HKLM match sets
                // isHklm to true. SetDetectedClsid then uses this to stay within the same side.
                isHklm = !(item.Root == RegistryRoots.HKCU);
                found = true;
                break;
            }
            return found;
        }
        /// <summary>
        /// SetDetectedClsid
        /// </summary>
        public static bool SetDetectedClsid(string clsid, Identifier compSet, bool isHklm)
        {
            bool found = false;
            // Throws if compSet is not in DB.Component, for the same reason as in SetComponents.
            // The bitness rule also matches SetComponents.
            var component = DB.Component.First(x => x.Key == compSet);
            bool isWow6432 = GeneralConfiguration.IsDiff64Bit && !component.Value.Attributes.HasFlag(ComponentAttributes.Win64);

            // Assigns every unassigned record that mentions the GUID anywhere in its key, name or
            // value, on the same HKCU or non-HKCU side that DetectClsid reported. Returns true if
            // at least one record changed.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values
                                                  where
                                                    record.Component_ == RegistryBase.DefaultComponentId &&
                                                    (isHklm ? record.Root != RegistryRoots.HKCU : record.Root == RegistryRoots.HKCU) &&
                                                    (record.Key.ToString().ToLower().Contains(clsid.ToLower())
                                                  || record.Name.ToString().ToLower().Contains(clsid.ToLower())
                                                  || record.Value.ToString().ToLower().Contains(clsid.ToLower())) && (record.IsUnderWow6432Node == isWow6432 || record.IsShared)
                                                  select record;
            foreach (var item in records)
            {
                item.Component_ = compSet;
                found = true;
            }
            return found;
        }
        public static bool CompByKey(String key, ref Identifier comp)
        {
            bool found = false;

            // Returns the component of the first assigned record whose key starts with the given
            // text. The prefix test counts case and ignores root. Passing a record's own key
            // therefore finds an assigned record at that key or below it.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Component_ != RegistryBase.DefaultComponentId && record.Key.ToString().StartsWith(key) select record;
            foreach (var item in records)
            {
                comp = item.Component_;
                found = true;
                break;
            }
            return found;
        }

        public static void SetExtByProgId(string progId, Identifier compSet)
        {
            // Selects extension records being created that point at the ProgID. These are either a
            // default value equal to it, such as ".foo" = "Foo.Doc", or a value named after it
            // under "<ext>\OpenWithProgids". Both comparisons count case.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values
                                                  where record.PersistAction == RecordAction.Create && record.Key.ToString().StartsWith(".") &&
                                                    ((string.IsNullOrEmpty(record.Name.ToString()) && record.Value.ToString().CompareTo(progId) == 0) ||
                                                     (record.Key.ToString().ToLower().EndsWith("\\openwithprogids") && record.Name.ToString().CompareTo(progId) == 0))
                                                  select record;
            foreach (RegistryRecord record in records)
            {
                // Cuts the key back to the extension itself. For example, ".foo\OpenWithProgids"
                // becomes ".foo", so the whole extension tree, not only the matching record, goes
                // to compSet.
                string _extKey = record.Key.ToString();
                if (_extKey.Contains("\\"))
                    _extKey = _extKey.Substring(0, _extKey.IndexOf("\\"));
                // The matched record is overwritten even if it already had a component. Its
                // siblings go through SetComponents, which fills only unassigned records that pass
                // the bitness filter.
                record.Component_ = compSet;
                SetComponents(record.Root, _extKey, compSet);
            }
        }

        private static void SetComponentsODBCDataSources()
        {
            // ToList takes a snapshot before components are added. The assignment check inside the
            // loop still reads each record's live component, so once a DSN's records are claimed,
            // its remaining records are skipped.
            var odbcRecords = DB.Registry.Values.Where(record => record.Key.ToString().ToLower().StartsWith(@"software\odbc\odbc.ini\")).ToList();

            foreach (var odbcRecord in odbcRecords)
            {
                // Values named "driver" are skipped, so they never create a DSN component
                // themselves.
                if (odbcRecord.Name.ToString().Equals("driver", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (odbcRecord.Component_ != RegistryBase.DefaultComponentId)
                    continue;
                if (!odbcRecord.Key.ToString().StartsWith(@"software\odbc\odbc.ini", StringComparison.OrdinalIgnoreCase))
                    continue;

                // detect odbc name
                string odbcDsnName;
                // Records in the ODBC Data Sources list take the DSN name from the record's value.
                // Every other record takes it from the key path.
                if (odbcRecord.Key.ToString().EndsWith("odbc data sources", StringComparison.OrdinalIgnoreCase))
                {
                    odbcDsnName = odbcRecord.Value.ToString();
                }
                else
                {
                    // Skips "software\odbc\odbc.ini" (22 characters) plus its backslash, then
                    // keeps the first segment. For example, "SOFTWARE\ODBC\ODBC.INI\Sales\Engine"
                    // gives "Sales".
                    odbcDsnName = odbcRecord.Key.ToString().Substring(@"software\odbc\odbc.ini".Length + 1);
                    int lindex = odbcDsnName.IndexOf(@"\", StringComparison.Ordinal);
                    if (lindex != -1)
                        odbcDsnName = odbcDsnName.Substring(0, lindex);
                }

                // DSN components always have a registry key path. Win64 is added when the source
                // is 64-bit.
                ComponentAttributes componentAttributes = ComponentAttributes.RegistryKeyPath;
                if (DB.IsSourceX64) componentAttributes |= ComponentAttributes.Win64;

                // A new component is added for each unclaimed record that reaches this point. It
                // is created under TARGETDIR with this record's Registry identifier, and
                // SetOdbcDataSource then claims all of the DSN's records for it.
                var odbcComp = DB.Component.AddRecord(odbcDsnName, Identifier.TARGETDIR, odbcRecord.Registry, componentAttributes); 
                SetOdbcDataSource(odbcDsnName, odbcComp);
            }
        }

        static void SetComponentsFirstStage()
        {
            // Spreads existing assignments from anchor records, such as COM servers, type library
            // win32 entries, shell commands and default icons, to the trees around them. It also
            // ties AppID and Record keys to files and gathers service names. Each branch ends with
            // continue, so a record takes at most one of these actions, and the service check runs
            // only when no earlier branch matched.
            foreach (KeyValuePair<Identifier, RegistryRecord> item in DB.Registry)
            {
                RegistryRoots _root = item.Value.Root;
                string _key = item.Value.Key.ToString();
                string _keyLower = _key.ToLower();
                string _name = item.Value.Name.ToString();
                string _value = item.Value.Value.ToString();

                Identifier _comp = RegistryBase.DefaultComponentId;
                try
                {
                    // search "server"
                    if (_root == RegistryRoots.HKCR && _keyLower.StartsWith("clsid\\{", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the assigned default value of an InprocServer32 or LocalServer32
                        // key starts a class; other records under the class fall through to the
                        // later checks.
                        if ((_keyLower.EndsWith("}\\inprocserver32", StringComparison.OrdinalIgnoreCase) || _keyLower.EndsWith("}\\localserver32", StringComparison.OrdinalIgnoreCase))
                            && string.IsNullOrEmpty(_name) && item.Value.Component_ != RegistryBase.DefaultComponentId)
                        {
                            // "clsid\{" is 7 characters, so starting at index 6 keeps the brace.
                            // For example, "CLSID\{G}\InprocServer32" becomes
                            // "{G}\InprocServer32", and the next step cuts after the first "}" to
                            // give "{G}".
                            var clsid = _key.Substring("clsid\\{".Length - 1);
                            clsid = clsid.Substring(0, clsid.IndexOf("}", StringComparison.Ordinal) + 1);
                            SetClsid(clsid, item.Value.Component_);
                            continue;
                        }
                    }

                    // search "typelib"
                    if (_root == RegistryRoots.HKCR && _keyLower.StartsWith("typelib\\{") && _keyLower.EndsWith("\\win32", StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrEmpty(_name) && item.Value.Component_ != RegistryBase.DefaultComponentId)
                    {

                        // Drops the "\win32" leaf, then the locale segment, leaving the version
                        // key. For example, "TypeLib\{T}\1.0\0\win32" becomes "TypeLib\{T}\1.0\0"
                        // and then "TypeLib\{T}\1.0". That version key's unassigned tree gets the
                        // win32 entry's component.
                        var _PseudoTypeLib = _key.Substring(0, _keyLower.LastIndexOf("\\win32", StringComparison.OrdinalIgnoreCase));
                        _PseudoTypeLib = _PseudoTypeLib.Substring(0, _PseudoTypeLib.LastIndexOf("\\", StringComparison.Ordinal));
                        SetComponents(RegistryRoots.HKCR, _PseudoTypeLib, item.Value.Component_);
                        continue;
                    }

                    // search "File"
                    if (_name != null && _value != null)
                    {
                        // The check on position 5 requires "AppID\<name>" with no deeper subkey.
                        // Only executable-named AppID keys, such as "AppID\x.exe", are tied
                        // through their file.
                        if (_root == RegistryRoots.HKCR && _keyLower.StartsWith("appid\\") && _key.LastIndexOf("\\") == 5)
                        {
                            if (_keyLower.EndsWith(".exe") || _keyLower.EndsWith(".dll"))
                            {
                                if (_name.ToLower().CompareTo("appid") == 0 && !string.IsNullOrEmpty(_value) && item.Value.Component_ == RegistryBase.DefaultComponentId)
                                {
                                    // The text after "AppID\" is the executable name, matched by
                                    // file identifier. When it matches, both the name key and the
                                    // AppID GUID key it points to, uppercased, go to the file's
                                    // component. The record is skipped further either way.
                                    if (CompByFile(_key.Substring(6), ref _comp, "", ""))
                                    {
                                        SetComponents(RegistryRoots.HKCR, _key, _comp);
                                        SetComponents(RegistryRoots.HKCR, "AppID\\" + _value.ToUpper(), _comp);
                                    }
                                    continue;
                                }
                            }
                        }
                        // Record\{ keys name the assembly that defines a type in an "Assembly"
                        // value. Only unassigned ones are handled.
                        if (_root == RegistryRoots.HKCR && _keyLower.StartsWith("record\\{") && _name.ToLower().CompareTo("assembly") == 0 && !string.IsNullOrEmpty(_value) && item.Value.Component_ == RegistryBase.DefaultComponentId)
                        {
                            var _dllname = _value.Substring(0, _value.ToLower().IndexOf(',')) + ".dll";
                            string temp = _value.Substring(_value.ToLower().IndexOf("version=") + 8);
                            string _version = temp.Substring(0, temp.IndexOf(','));
                            temp = _value.Substring(_value.ToLower().IndexOf("culture=") + 8);
                            string _culture = temp.Substring(0, temp.IndexOf(','));

                            // With a version given, CompByFile matches by name, so "MyLib.dll"
                            // (dot at 5) is compared with the files' short names.
                            if (CompByFile(_dllname, ref _comp, _version, _culture))
                                SetComponents(RegistryRoots.HKCR, _key, _comp);

                            continue;

                        }
                    }

                    // "Shell" subkeys
                    if (_root == RegistryRoots.HKCR && _keyLower.Contains("\\shell\\") && _keyLower.EndsWith("\\command") && item.Value.Component_ != RegistryBase.DefaultComponentId)
                    {
                        // Any assigned record at a command key spreads its component to the whole
                        // verb. For example, "Foo\shell\open\command" leads to "Foo\shell\open"
                        // and its unassigned subkeys.
                        var _shellKeyPath = _key.Substring(0, _keyLower.IndexOf("\\command"));
                        SetComponents(RegistryRoots.HKCR, _shellKeyPath, item.Value.Component_);
                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.EndsWith("\\defaulticon") && item.Value.Component_ != RegistryBase.DefaultComponentId)
                    {
                        // An assigned DefaultIcon record claims its whole parent tree. For
                        // example, "Foo.Doc\DefaultIcon" leads to every unassigned record under
                        // "Foo.Doc".
                        var _sICon = _key.Substring(0, _keyLower.IndexOf("\\defaulticon"));
                        SetComponents(RegistryRoots.HKCR, _sICon, item.Value.Component_);

                        continue;
                    }
                    if (_root == RegistryRoots.HKLM && _key.StartsWith("SYSTEM\\CurrentControlSet\\Services\\"))
                    {
                        // The service name is the first segment after the Services prefix. For
                        // example, "SYSTEM\CurrentControlSet\Services\MySvc\Parameters" gives
                        // "MySvc". This runs for every such record, assigned or not, and the
                        // prefix test counts case.
                        var regkeyTail = _key.Substring("SYSTEM\\CurrentControlSet\\Services\\".Length);
                        var firstSlashPos = regkeyTail.IndexOf('\\');
                        var serviceName = firstSlashPos == -1 ? regkeyTail : regkeyTail.Substring(0, firstSlashPos);
                        RegistryBase.Services.Add(serviceName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("{0}\n {1}\n*************************************************************************\n", ex.Message, ex.StackTrace));
                }
            }
        }

        static void SetComponentsSecondStage()
        {
            // Only records marked for creation are visited. The Where is lazy, but its filter does
            // not read Component_, so assignments made during the loop change only the unassigned
            // checks inside each branch, not which records are visited.
            var pending = DB.Registry.Where(item => item.Value.PersistAction == RecordAction.Create);
            foreach (KeyValuePair<Identifier, RegistryRecord> item in pending)
            {
                RegistryRoots _root = item.Value.Root;
                string _key = item.Value.Key.ToString();
                string _keyLower = _key.ToLower();
                string _name = item.Value.Name.ToString();
                string _value = item.Value.Value.ToString();

                Identifier _comp = RegistryBase.DefaultComponentId;
                try
                {
                    // search like "com name"
                    if (_root == RegistryRoots.HKCR && _keyLower.EndsWith("\\clsid") && _key.IndexOf("\\") == _keyLower.IndexOf("\\clsid") && item.Value.Component_ == RegistryBase.DefaultComponentId && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                    {
                        // Handles a top-level "<ProgID>\CLSID" default value. The first backslash
                        // must be the one before "CLSID", so "Foo.Doc\CLSID" = "{G}" qualifies. An
                        // assigned "CLSID\{G}" record then gives its component to the whole
                        // "Foo.Doc" tree.
                        var _Pseudonym = _key.Substring(0, _keyLower.IndexOf("\\clsid"));
                        if (CompClsid("CLSID\\" + _value, ref _comp))
                            SetComponents(RegistryRoots.HKCR, _Pseudonym, _comp);
                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.EndsWith("\\curver") && _key.IndexOf("\\") == _keyLower.IndexOf("\\curver") && item.Value.Component_ == RegistryBase.DefaultComponentId && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                    {
                        // The CurVer value names the current versioned ProgID. For example,
                        // "Foo.Doc\CurVer" = "Foo.Doc.2" looks for any assigned HKCR key starting
                        // with "foo.doc.2" and gives that component to "Foo.Doc".
                        var _Pseudonym = _key.Substring(0, _keyLower.IndexOf("\\curver"));
                        if (CompClsid(_value, ref _comp))
                            SetComponents(RegistryRoots.HKCR, _Pseudonym, _comp);
                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.StartsWith("interface\\{") && _keyLower.EndsWith("}\\typelib") && string.IsNullOrEmpty(_name) && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // "Interface\{I}\TypeLib" holds the type library GUID. Once that library
                        // is assigned, the whole "Interface\{I}" tree follows it.
                        var _Pseudonym = _key.Substring(0, _keyLower.LastIndexOf("\\typelib"));
                        if (CompClsid("TypeLib\\" + _value, ref _comp))
                            SetComponents(RegistryRoots.HKCR, _Pseudonym, _comp);

                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.StartsWith("interface\\{") && _keyLower.EndsWith("}\\forward") && string.IsNullOrEmpty(_name) && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // A Forward value names another interface. Its type library, found through
                        // InterfaceForward, supplies the component for this interface's tree.
                        var _Pseudonym = _key.Substring(0, _keyLower.LastIndexOf("\\forward"));
                        if (InterfaceForward(_value, ref _comp))
                            SetComponents(RegistryRoots.HKCR, _Pseudonym, _comp);

                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.Contains("\\shellex\\") && _keyLower.Contains("handlers\\{") && _key.EndsWith("}") && _keyLower.IndexOf("\\shellex\\") < _keyLower.IndexOf("handlers\\{") && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // "handlers\" is 9 characters, so the slice starts at the brace. For
                        // example, "Foo\shellex\ContextMenuHandlers\{G}" gives "{G}", and the
                        // handler key follows the class's component.
                        var _value1 = _key.Substring(_keyLower.IndexOf("handlers\\{") + 9);
                        if (CompClsid("CLSID\\" + _value1, ref _comp))
                            SetComponents(RegistryRoots.HKCR, _key, _comp);

                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.Contains("\\shellex\\") && _keyLower.Contains("handlers\\") && !_keyLower.Contains("handlers\\{") && _keyLower.IndexOf("\\shellex\\") < _keyLower.IndexOf("handlers\\") && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value) && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // Named handler keys, such as "Foo\shellex\ContextMenuHandlers\MyExt" =
                        // "{G}", keep the class GUID in their default value instead of in the key
                        // name.
                        if (CompClsid("CLSID\\" + _value, ref _comp))
                            SetComponents(RegistryRoots.HKCR, _key, _comp);

                        continue;
                    }
                    if (_value != null && _root == RegistryRoots.HKCR && _keyLower.Contains("\\shellex\\{") && _key.EndsWith("}") && RegistryBase.TestGuid.Match(_value).Success && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // A GUID-valued entry under "\shellex\{IID}" assigns the owning key. For
                        // example, "Foo\shellex\{IID}" = "{G}" gives the assigned component of
                        // "CLSID\{G}" to the whole "Foo" tree.
                        if (CompClsid("CLSID\\" + _value.ToUpper(), ref _comp))
                            SetComponents(RegistryRoots.HKCR, _key.Substring(0, _keyLower.IndexOf("\\shellex\\{")), _comp);
                        continue;
                    }
                    if (_value != null && _root == RegistryRoots.HKCR && _keyLower.EndsWith("\\persistenthandler") && RegistryBase.TestGuid.Match(_value).Success && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // For example, ".txt\PersistentHandler" = "{H}" gives the component of the
                        // add-in registered under "{H}" to both the handler's "CLSID\{H}" tree and
                        // the ".txt" tree.
                        if (PersistentHandler(_value.ToUpper(), ref _comp))
                        {
                            SetComponents(RegistryRoots.HKCR, "CLSID\\" + _value.ToUpper(), _comp);
                            SetComponents(RegistryRoots.HKCR, _key.Substring(0, _keyLower.IndexOf("\\persistenthandler")), _comp);
                        }
                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.Contains("\\openwithlist\\") && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // "\openwithlist\" is 14 characters. For example,
                        // ".txt\OpenWithList\app.exe" gives "app.exe". When a file with that
                        // identifier exists, the ".txt" tree gets its component.
                        var _value1 = _key.Substring(_keyLower.IndexOf("\\openwithlist\\") + 14);
                        if (CompByFile(_value1, ref _comp, "", ""))
                        {
                            SetComponents(RegistryRoots.HKCR, _key.Substring(0, _keyLower.IndexOf("\\openwithlist\\")), _comp);
                        }
                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.EndsWith("\\openwithprogids") && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // The record's value is used as a key prefix. When an assigned HKCR key
                        // starts with it, the tree that owns the OpenWithProgids key takes that
                        // component.
                        if (CompClsid(_value, ref _comp))
                        {
                            SetComponents(RegistryRoots.HKCR, _key.Substring(0, _keyLower.IndexOf("\\openwithprogids")), _comp);
                        }
                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _keyLower.EndsWith("\\shell") && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value) && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // The default value of a shell key names the default verb. For example,
                        // "Foo\shell" = "open" looks up the assigned "Foo\shell\open\command"
                        // record and gives its component to the "Foo" tree.
                        if (CompClsid(_key + "\\" + _value + "\\command", ref _comp))
                        {
                            SetComponents(RegistryRoots.HKCR, _key.Substring(0, _keyLower.IndexOf("\\shell")), _comp);
                        }
                        continue;
                    }
                    if (_root == RegistryRoots.HKCR && _key.StartsWith(".") && !_key.Contains("\\") && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value) && item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {

                        // An extension's default value is its ProgID. For example, ".foo" =
                        // "Foo.Doc" gives ".foo" the component of the first assigned key starting
                        // with "Foo.Doc".
                        if (CompClsid(_value, ref _comp))
                        {
                            SetComponents(RegistryRoots.HKCR, _key, _comp);
                        }
                        continue;
                    }
                    if (_name != null && _root == RegistryRoots.HKCR && _key.StartsWith(".") && !_key.Contains("\\") && _name.ToLower().CompareTo("content type") == 0)
                    {
                        // An assigned extension pushes its component to the MIME key of its
                        // Content Type. An unassigned one takes its component from the MIME type's
                        // CLSID and then shares it with that MIME key. This branch runs whether or
                        // not the record is assigned.
                        if (item.Value.Component_ != RegistryBase.DefaultComponentId)
                            SetComponents(RegistryRoots.HKCR, "MIME\\Database\\Content Type\\" + _value, item.Value.Component_);
                        else if (CompMime(_value, ref _comp))
                        {
                            SetComponents(RegistryRoots.HKCR, _key, _comp);
                            SetComponents(RegistryRoots.HKCR, "MIME\\Database\\Content Type\\" + _value, _comp);
                        }
                        continue;
                    }
                    // Protocol handlers keep their server in a "\Server" default value; the branch
                    // covers both assigned and unassigned records.
                    if (_root == RegistryRoots.HKCR && _keyLower.Contains("\\protocol\\") && _keyLower.EndsWith("\\server") && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                    {
                        if (item.Value.Component_ != RegistryBase.DefaultComponentId)
                            SetComponents(RegistryRoots.HKCR, _key.Substring(0, _keyLower.LastIndexOf("\\server")), item.Value.Component_);
                        else
                        {
                            string valuefile = null;
                            // A value with a space keeps the text before the first space. For
                            // example, "mylib.dll /x" gives "mylib.dll". A value with no space
                            // must contain a dot to be used whole. Any other value is skipped.
                            if (_value.Contains(" "))
                                valuefile = _value.Substring(0, _value.IndexOf(" "));
                            else if (_value.Contains("."))
                                valuefile = _value;
                            if (!string.IsNullOrEmpty(valuefile) && CompByFile(valuefile, ref _comp, "", ""))
                            {
                                SetComponents(RegistryRoots.HKCR, _key.Substring(0, _keyLower.LastIndexOf("\\server")), _comp);
                            }
                        }
                        continue;
                    }
	                // Only records directly on a content type key, such as "MIME\Database\Content
	                // Type\text/plain", pass. Subkeys are left out because removing the prefix
	                // leaves no backslash.
	                if (_name != null && _value != null && _root == RegistryRoots.HKCR && _keyLower.StartsWith("mime\\database\\content type\\") && !_keyLower.Replace("mime\\database\\content type\\", "").Contains("\\"))
	                {
		                if (_name.ToLower().CompareTo("clsid") == 0 && RegistryBase.TestGuid.Match(_value).Success && item.Value.Component_ == RegistryBase.DefaultComponentId)
		                {
			                // The bare uppercased GUID is tried as a key prefix first. If no
			                // assigned key starts with it, the GUID is retried under "CLSID\".
			                if (CompClsid(_value.ToUpper(), ref _comp))
			                {
				                SetComponents(RegistryRoots.HKCR, _key, _comp);
			                }
			                else if (_value.StartsWith("{"))
			                {
				                if (CompClsid("CLSID\\" + _value.ToUpper(), ref _comp))
				                {
					                SetComponents(RegistryRoots.HKCR, _key, _comp);
				                }
			                }
			                continue;

		                }
		                else if (_name.ToLower().CompareTo("extension") == 0 && _value.StartsWith(".") && item.Value.Component_ == RegistryBase.DefaultComponentId)
		                {
			                var re = new System.Text.RegularExpressions.Regex(@"MIME\\Database\\Content Type\\", (System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
			                // Removing the prefix, ignoring case, leaves the MIME type. For
			                // example, "MIME\Database\Content Type\text/plain" gives "text/plain",
			                // which CompMime resolves through its CLSID value.
			                var _mime = re.Replace(_key, "");
			                if (CompMime(_mime, ref _comp))
			                {
				                SetComponents(RegistryRoots.HKCR, _key, _comp);
				                // The Extension value is itself an HKCR key such as ".txt", so the
				                // extension's tree is given the same component.
				                SetComponents(RegistryRoots.HKCR, _value, _comp);
			                }
			                continue;
		                }
	                }

                    // SOFTWARE\\ODBC\\ODBCINST.INI
                    if (_name != null && _root == RegistryRoots.HKLM && _key.ToUpper().StartsWith(@"SOFTWARE\ODBC\ODBCINST.INI\"))
                    {
                        // Only Driver and Translator values with a non-empty value end the
                        // record's handling here; otherwise it falls through to the service check.
                        if (_name.ToLower().CompareTo("driver") == 0 || _name.ToLower().CompareTo("translator") == 0)
                        {
                            if (!string.IsNullOrEmpty(_value))
                            {
                                if (item.Value.Component_ != RegistryBase.DefaultComponentId)
                                {
                                    // An assigned driver or translator record spreads its
                                    // component over the rest of its own ODBCINST.INI key.
                                    SetComponents(RegistryRoots.HKLM, _key, item.Value.Component_);
                                    if (_name.ToLower().CompareTo("translator") == 0)
                                    {
                                        var re = new System.Text.RegularExpressions.Regex(@"SOFTWARE\\ODBC\\ODBCINST.INI\\", (System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
                                        var _regName = re.Replace(_key, @"HKEY_LOCAL_MACHINE\SOFTWARE\ODBC\ODBCINST.INI\ODBC Translators");
                                        // The value name passed here is the key's tail after the
                                        // ODBCINST.INI prefix. For example,
                                        // "SOFTWARE\ODBC\ODBCINST.INI\MyTranslator" gives
                                        // "MyTranslator".
                                        SetValueComponent(RegistryRoots.HKLM, _regName, re.Replace(_key, ""), item.Value.Component_);
                                    }
                                }
                                else if (CompByFile(_value, ref _comp, "", ""))
                                {
                                    SetComponents(RegistryRoots.HKLM, _key, _comp);
                                    if (_name.ToLower().CompareTo("translator") == 0)
                                    {
                                        var re = new System.Text.RegularExpressions.Regex(@"SOFTWARE\\ODBC\\ODBCINST.INI\\", (System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
                                        var _regName = re.Replace(_key, @"HKEY_LOCAL_MACHINE\SOFTWARE\ODBC\ODBCINST.INI\ODBC Translators");
                                        SetValueComponent(RegistryRoots.HKLM, _regName, re.Replace(_key, ""), _comp);
                                    }

                                }
                                continue;
                            }
                        }
                    }

                    // search by service
                    if (_name != null && _root == RegistryRoots.HKLM && _keyLower.StartsWith("system\\currentcontrolset\\services\\") && _name.ToLower().CompareTo("imagepath") == 0 && !string.IsNullOrEmpty(_value))
                    {
                        if (item.Value.Component_ != RegistryBase.DefaultComponentId)
                            SetComponents(RegistryRoots.HKLM, _key, item.Value.Component_);
                        else
                        {
                            // Only the file name after the last backslash is matched. For example,
                            // "C:\Windows\System32\drivers\foo.sys" gives "foo.sys", and the
                            // service key's tree gets that file's component.
                            var _value1 = _value.Substring(_value.LastIndexOf(@"\") + 1);
                            if (CompByFile(_value1, ref _comp, "", ""))
                            {
                                SetComponents(RegistryRoots.HKLM, _key, _comp);
                            }
                        }
                        continue;
                    }

                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("{0}\n {1}\n*************************************************************************\n", ex.Message, ex.StackTrace));
                }
            }
        }

        static void SetComponentsThirdStage()
        {
            #region KeyPath = DetectCls
            // Ties still-unassigned records to components through GUIDs they contain. Any GUID
            // already mentioned by an assigned record lends that record's component to every
            // unassigned record that mentions it.
            foreach (KeyValuePair<Identifier, RegistryRecord> item in DB.Registry)
            {
                // Reset for each record; DetectClsid overwrites it with the side of the record it
                // finds.
                bool isHklm = true;

                string _key = item.Value.Key.ToString();
                string _name = item.Value.Name.ToString();
                string _value = item.Value.Value.ToString();

                string _CLSID = "";
                Identifier _comp = RegistryBase.DefaultComponentId;
                try
                {
                    // search like "{}"
                    if (item.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        // Takes the first braced segment of the key. For example,
                        // "CLSID\{A}\Implemented Categories\{B}" gives "{A}".
                        if (_key.Contains("{") && _key.Contains("}") && _key.IndexOf("{") < _key.IndexOf("}"))
                        {
                            var _dk2 = _key.Substring(_key.IndexOf(@"{"));
                            _CLSID = _dk2.Substring(0, _dk2.IndexOf(@"}") + 1);
                            if (RegistryBase.TestGuid.Match(_CLSID).Success && DetectClsid(_CLSID.ToUpper(), ref _comp, ref isHklm))
                                SetDetectedClsid(_CLSID.ToUpper(), _comp, isHklm);
                            // If the first GUID did not bring the record a component, it is
                            // removed from the key and the next braced segment is tried. In the
                            // example above, that is "{B}".
                            if (item.Value.Component_ == RegistryBase.DefaultComponentId)
                            {
                                _dk2 = _key.Replace(_CLSID, "");
                                if (_dk2.Contains("{") && _dk2.Contains("}") && _dk2.IndexOf("{") < _dk2.IndexOf("}"))
                                {
                                    _CLSID = _dk2.Substring(_dk2.IndexOf(@"{"));
                                    _CLSID = _CLSID.Substring(0, _CLSID.IndexOf(@"}") + 1);
                                    if (RegistryBase.TestGuid.Match(_CLSID).Success && DetectClsid(_CLSID.ToUpper(), ref _comp, ref isHklm))
                                        SetDetectedClsid(_CLSID.ToUpper(), _comp, isHklm);
                                }
                            }
                        }
                        // GUIDs that appear as a whole value name or value are tried too. These
                        // checks run even when the key already led to an assignment, but
                        // SetDetectedClsid changes only unassigned records.
                        if (RegistryBase.TestGuid.Match(_name).Success)
                        {
                            if (DetectClsid(_name.ToUpper(), ref _comp, ref isHklm))
                                SetDetectedClsid(_name.ToUpper(), _comp, isHklm);
                        }
                        if (RegistryBase.TestGuid.Match(_value).Success)
                        {
                            if (DetectClsid(_value.ToUpper(), ref _comp, ref isHklm))
                                SetDetectedClsid(_value.ToUpper(), _comp, isHklm);
                        }
                        if (_value.ToLower().Contains("clsid:"))
                        {
                            // A value starting with "clsid:" is rewritten into braced form before
                            // the test. For example, "clsid:1234" becomes "{1234}", and the whole
                            // result is uppercased.
                            _CLSID = (_value.ToLower().Replace("clsid:", @"{") + "}").ToUpper();
                            if (RegistryBase.TestGuid.Match(_CLSID).Success && DetectClsid(_CLSID.ToUpper(), ref _comp, ref isHklm))
                                SetDetectedClsid(_CLSID.ToUpper(), _comp, isHklm);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("{0}\n {1}\n*************************************************************************\n", ex.Message, ex.StackTrace));
                }
            }
            #endregion KeyPath = DetectCls
        }

        static void SetComponentsFourthStage()
        {
            // The query is lazy, so each record's component is read when it is reached. Records
            // assigned by an earlier iteration are skipped.
            IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Component_ == RegistryBase.DefaultComponentId select record;
            foreach (RegistryRecord item in records)
            {
                Identifier _comp = RegistryBase.DefaultComponentId;
                // An assigned record at this key or below it, in any root, lends its component.
                // SetComponents then fills this key's tree within the record's own root, subject
                // to the bitness filter, so a filtered-out record stays unassigned.
                if (CompByKey(item.Key.ToString(), ref _comp))
                    SetComponents(item.Root, item.Key.ToString(), _comp);
            }
        }

        static void SetComponentsFifthStage()
        {
	        // Creates components named after the key pattern for records still unassigned. HKLM
	        // system and software keys get "Sys_" and "SW_" components. HKCR type library,
	        // interface, class, extension and top-level keys get "TypeLib_", "Interface_",
	        // "Class_", "FileExt_" and "ProgID_" components. A component is reused whenever one
	        // with that identifier already exists.
	        foreach (KeyValuePair<Identifier, RegistryRecord> item in DB.Registry)
	        {
		        RegistryRoots _root = item.Value.Root;
		        string _key = item.Value.Key.ToString();
		        string _keyLower = _key.ToLower();
		        string _name = item.Value.Name.ToString();
		        string _value = item.Value.Value.ToString();
		        try
		        {
			        // The unassigned test is made once per record. The blocks below therefore do
			        // not check it again after an earlier block has assigned the record.
			        if (item.Value.Component_ == RegistryBase.DefaultComponentId)
			        {
				        // search like "regkey"
				        if (_root == RegistryRoots.HKLM)
				        {
					        if (_keyLower.StartsWith(@"system\currentcontrolset\control\") || _keyLower.StartsWith(@"system\currentcontrolset\enum\") || _keyLower.StartsWith(@"system\currentcontrolset\services\"))
					        {
						        var re = new System.Text.RegularExpressions.Regex(@"^SYSTEM\\CurrentControlSet\\(Control|Enum|Services)\\", (System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
						        // Removes the prefix, ignoring case, and keeps the first segment.
						        // For example,
						        // "SYSTEM\CurrentControlSet\Services\MySvc\Parameters" gives
						        // "MySvc".
						        var _tail = re.Replace(_key, "");
						        if (_tail.IndexOf(@"\") > 0)
							        _tail = _tail.Substring(0, _tail.IndexOf(@"\"));
						        // Cuts the key just after the last occurrence of the tail. In the
						        // example this gives "SYSTEM\CurrentControlSet\Services\MySvc",
						        // the root of the tree the new component owns.
						        String _key1 = _key.Substring(0, _key.LastIndexOf(_tail) + _tail.Length);
						        // Tails of up to 68 characters are used whole, giving names of up
						        // to 72 characters. Longer tails keep only their last 66
						        // characters; for example, a 70-character tail gives a
						        // 70-character name.
						        var _comp = _tail.Length > 68 ? "Sys_" + _tail.Substring(_tail.Length - 66, 66) : "Sys_" + _tail;
						        Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
						        if (!DB.Component.ContainsKey(_comp_))
						        {
							        // The first record that reaches an unknown name creates the
							        // component. It is created with that record's key and a copy
							        // of the record's own component attributes.
							        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Key);
							        DB.Component[_comp_].Attributes = item.Value.ComponentAttributes;

						        }
						        // The triggering record is assigned directly, outside
						        // SetComponents' bitness filter, so it is owned even if the filter
						        // would skip it.
						        DB.Registry[item.Key].Component_ = _comp_;
						        SetComponents(_root, _key1, _comp_);
					        }
				        }

				        // search like "software\\"
				        if (_root == RegistryRoots.HKLM)
				        {
					        if (_keyLower.StartsWith(@"software\"))
					        {
						        // "software\" is 9 characters. The tail becomes the second path
						        // segment, or the first segment when there is no second. For
						        // example, "SOFTWARE\Vendor\App\Settings" and
						        // "SOFTWARE\Vendor\App" both give "App", and "SOFTWARE\Vendor"
						        // gives "Vendor".
						        var _tail = _key.Substring(9);
						        var _key1 = _key;
						        if (_tail.Contains(@"\"))
						        {
							        if (_tail.Substring(_tail.IndexOf(@"\") + 1).Contains(@"\"))
							        {
								        _tail = _tail.Substring(_tail.IndexOf(@"\") + 1);
								        _tail = _tail.Substring(0, _tail.IndexOf(@"\"));
							        }
							        else 
								        _tail = _tail.Substring(_tail.IndexOf(@"\") + 1);
							        // The owned tree ends at the chosen segment. For example,
							        // "SOFTWARE\Vendor\App\Settings" gives "SOFTWARE\Vendor\App",
							        // which becomes component "SW_App".
							        _key1 = _key.Substring(0, _key.LastIndexOf(_tail) + _tail.Length);
						        }
						        var _comp = "SW_" + _tail;
						        Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
						        if (!DB.Component.ContainsKey(_comp_))
						        {
							       
							        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Key);
							        // Unlike the other generated components, software components
							        // always get RegistryKeyPath, on top of the record's
							        // attributes.
							        DB.Component[_comp_].Attributes = ComponentAttributes.RegistryKeyPath | item.Value.ComponentAttributes;
						        }
						        DB.Registry[item.Key].Component_ = _comp_;
						        SetComponents(_root, _key1, _comp_);
					        }
				        }

				        if (_root == RegistryRoots.HKCR)
				        {
					        // search like "typelib\"
					        if (_keyLower.StartsWith(@"typelib\{") && _keyLower.Contains(@"}\") && _keyLower.IndexOf(@"typelib\{") < _keyLower.IndexOf(@"}\") && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
					        {
						        // "typelib\" is 8 characters, so the slice starts at the brace and
						        // stops before the first "}\". For example, "TypeLib\{T}\1.0"
						        // gives "{T", which is the text TestGuid checks.
						        var _tyl = _key.Substring(8); //= typelib\
						        _tyl = _tyl.Substring(0, _tyl.IndexOf(@"}\"));
						        if (RegistryBase.TestGuid.Match(_tyl).Success)
						        {
							        // The component is named after the record's default value. For
							        // example, "TypeLib\{T}\1.0" = "My Library" gives "TypeLib_My
							        // Library". Only this record's own key tree is passed on,
							        // subject to the bitness filter.
							        var _comp = "TypeLib_" + _value;
							        Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
							        if (!DB.Component.ContainsKey(_comp_))
							        {
								        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Key);
								        DB.Component[_comp_].Attributes = item.Value.ComponentAttributes;

							        }
							        SetComponents(_root, _key, _comp_);
						        }
					        }

					        // Matches only the interface key itself, because it contains no "}\".
					        // "interface\" is 10 characters, so the GUID test sees "{I}", and the
					        // component is named "Interface_" plus the interface's default value.
					        if (_keyLower.StartsWith(@"interface\{") && !_keyLower.Contains(@"}\") && RegistryBase.TestGuid.Match(_key.Substring(10)).Success && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
					        {
						        var _comp = "Interface_" + _value;
						        Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
						        if (!DB.Component.ContainsKey(_comp_))
						        {
							        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Key);
							        DB.Component[_comp_].Attributes = item.Value.ComponentAttributes;

						        }
						        SetComponents(_root, _key, _comp_);
					        }

					        // The same pattern for a class key. "clsid\" is 6 characters, and the
					        // component is named "Class_" plus the class's default value.
					        if (_keyLower.StartsWith(@"clsid\{") && !_key.Contains(@"}\") && RegistryBase.TestGuid.Match(_key.Substring(6)).Success && string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
					        {
						        var _comp = "Class_" + _value;
						        Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
						        if (!DB.Component.ContainsKey(_comp_))
						        {
							        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Key);
							        DB.Component[_comp_].Attributes = item.Value.ComponentAttributes;

						        }
						        SetComponents(_root, _key, _comp_);
					        }

					        if (_key.StartsWith(".") && !_key.Contains(@"\"))
					        {
						        // Drops the leading dot. For example, ".txt" gives component
						        // "FileExt_txt", which claims the ".txt" tree.
						        var _ex = _key.Substring(1);
						        var _comp = "FileExt_" + _ex;
						        Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
						        if (!DB.Component.ContainsKey(_comp_))
						        {
							        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Key);
							        DB.Component[_comp_].Attributes = item.Value.ComponentAttributes;

						        }
						        SetComponents(_root, _key, _comp_);
					        }

					        // Any other top-level HKCR key is treated as a ProgID. For example,
					        // "Foo.Doc" gives component "ProgID_Foo.Doc".
					        if (!_key.StartsWith(".") && !_key.Contains(@"\"))
					        {
						        var _comp = "ProgID_" + _key;
						        Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
						        if (!DB.Component.ContainsKey(_comp_))
						        {
							        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Key);
							        DB.Component[_comp_].Attributes = item.Value.ComponentAttributes;

						        }
						        SetComponents(_root, _key, _comp_);
					        }
				        }
			        }
		        }
		        catch (Exception ex)
		        {
			        Log.Error(string.Format("{0}\n {1}\n*************************************************************************\n", ex.Message, ex.StackTrace));
		        }
	        }

	        System.Text.RegularExpressions.Regex parseForProgId = new System.Text.RegularExpressions.Regex(@"^(.|CLSID|TypeLib|Interface).*$", (System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
	        System.Text.RegularExpressions.Regex parseExt = new System.Text.RegularExpressions.Regex(@"^..*$", (System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
	        IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Component_ == RegistryBase.DefaultComponentId && record.Root == RegistryRoots.HKCR && (!parseForProgId.Match(record.Key.ToString()).Success || parseExt.Match(record.Key.ToString()).Success && ! record.Key.ToString().Contains("\\")) select record;
	        foreach (RegistryRecord item in records)
	        {
		        RegistryRoots _root = item.Root;
		        string _key = item.Key.ToString();
		        try
		        {
			        if (parseExt.Match(_key).Success)
			        {
				        var _ext = _key.Substring(1);
				        if (_ext.Contains("\\"))
				        {
					        _ext = _ext.Substring(0, _ext.IndexOf("\\"));
				        }
				        var _comp = "FileExt_" + _ext;
						Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
				        if (!DB.Component.ContainsKey(_comp_))
				        {
					        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Registry);
					        DB.Component[_comp_].Attributes = item.ComponentAttributes;

				        }
				        SetComponents(_root, _key, _comp_);
			        }

			        if (!parseForProgId.Match(_key).Success)
			        {
				        var _app = _key;
				        if (_app.Contains("\\"))
				        {
					        _app = _app.Substring(0, _app.IndexOf("\\"));
				        }
				        var _comp = "ProgID_" + _app;
						Identifier _comp_ = RegistryBase.GetIdentifier(_comp);
				        if (!DB.Component.ContainsKey(_comp_))
				        {
					        _comp_ = DB.Component.AddRecord(_comp, Identifier.TARGETDIR, item.Registry);
					        DB.Component[_comp_].Attributes = item.ComponentAttributes;

				        }
				        SetComponents(_root, _key, _comp_);
			        }
		        }
		        catch (Exception ex)
		        {
			        Log.Error(string.Format("{0}\n {1}\n*************************************************************************\n", ex.Message, ex.StackTrace));
		        }
	        }
        }

        static void SetComponentsSixthStage()
        {
	        // Handles unassigned "<ProgID>\CurVer" and "<ProgID>\CLSID" records that earlier
	        // stages left unassigned. The first path segment is taken as the ProgID. For example,
	        // "Foo.Doc\CurVer" gives "Foo.Doc".
	        IEnumerable<RegistryRecord> recordCurverPath = from record in DB.Registry.Values where record.Component_ == RegistryBase.DefaultComponentId && record.Root == RegistryRoots.HKCR && !record.Key.ToString().StartsWith(".") && record.Key.ToString().Contains(@"\") && (record.Key.ToString().ToLower().EndsWith(@"\curver") || record.Key.ToString().ToLower().EndsWith(@"\clsid")) select record;
	        foreach (RegistryRecord item in recordCurverPath)
	        {
		        var _key = item.Key.ToString();
		        var progid = _key.Substring(0, _key.IndexOf(@"\"));
		        // The ProgID key must match exactly, with case counted. The first assigned record
		        // there gives its component directly, with no bitness filter.
		        IEnumerable<RegistryRecord> recordCom1 = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.Key.ToString().CompareTo(progid) == 0 && record.Component_ != RegistryBase.DefaultComponentId select record;
		        if (recordCom1.Count() > 0)
			        item.Component_ = recordCom1.FirstOrDefault().Component_;
		        else
			        if (_key.ToLower().EndsWith(@"\curver"))
			        {
				        // A CurVer record whose ProgID key is still unassigned falls back to the
				        // assigned "<ProgID>\CLSID" record, compared ignoring case.
				        IEnumerable<RegistryRecord> recordCom2 = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.Key.ToString().ToLower().CompareTo((progid + @"\clsid").ToLower()) == 0 && record.Component_ != RegistryBase.DefaultComponentId select record;
				        if (recordCom2.Count() > 0)
					        item.Component_ = recordCom2.FirstOrDefault().Component_;
			        }
	        }

	        // Assigned class records that are being created and pass the GUID test spread their
	        // component to every unassigned HKCR record whose key starts with theirs. The prefix
	        // test counts case, and no bitness test is applied.
	        IEnumerable<RegistryRecord> recordCom3 = from record in DB.Registry.Values where record.PersistAction == RecordAction.Create && record.Root == RegistryRoots.HKCR && record.Key.ToString().ToLower().StartsWith(@"clsid\") && RegistryBase.TestGuid.Match(record.Key.ToString().ToLower().Replace(@"clsid\", "")).Success && record.Component_ != RegistryBase.DefaultComponentId select record;
	        foreach (RegistryRecord item in recordCom3)
	        {
		        var keyProgId = item.Key.ToString();
		        IEnumerable<RegistryRecord> recordCom5 = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.Key.ToString().StartsWith(keyProgId) && record.Component_ == RegistryBase.DefaultComponentId select record;
		        foreach (RegistryRecord fd in recordCom5)
		        {
			        fd.Component_ = item.Component_;
		        }
	        }

	        // The same spreading for interface keys, but a record takes the component only when
	        // its Wow6432Node placement equals that of the interface record.
	        IEnumerable<RegistryRecord> recordsInt = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.PersistAction == RecordAction.Create && record.Key.ToString().ToLower().StartsWith(@"interface\") && RegistryBase.TestGuid.Match(record.Key.ToString().ToLower().Replace(@"interface\", String.Empty)).Success && record.Component_ != RegistryBase.DefaultComponentId select record;

	        foreach (RegistryRecord found in recordsInt)
	        {
		        var keyProgId = found.Key.ToString();
		        IEnumerable<RegistryRecord> recordsProg = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCR && record.Key.ToString().StartsWith(keyProgId) && record.Component_ == RegistryBase.DefaultComponentId select record;
		        foreach (RegistryRecord comp in recordsProg.Where(comp => found.IsUnderWow6432Node == comp.IsUnderWow6432Node))
					comp.Component_ = found.Component_;
	        }

			// Runs before the catch-all below, which is evaluated afterwards and so sees only the
			// records this call leaves at the default component.
			X64ComponentRegistryHelper.SetDefaultRegistryComponents();

	        string key;
	        // Every record still unassigned gets a shared catch-all component for its root, so no
	        // record leaves this stage at the default component.
	        IEnumerable<RegistryRecord> recordEnd = from record in DB.Registry.Values where record.Component_ == RegistryBase.DefaultComponentId select record;
	        foreach (RegistryRecord item in recordEnd)
	        {
		        // The catch-all name comes from the root: "Classes" for HKCR, "LocalMachine" for
		        // HKLM, and the profile's user-part name for any other root.
		        if (item.Root == RegistryRoots.HKCR)
			        key = "Classes";
		        else
					key = item.Root == RegistryRoots.HKLM ? "LocalMachine" : ProfileConfiguration.CurrentProfile.UserPartComponentName;

				 
		        Identifier _comp = RegistryBase.GetIdentifier(key);
		        if (!DB.Component.ContainsKey(_comp))
		        {
			        // The first unassigned record of a root creates the catch-all with
			        // RegistryKeyPath, using that record's Registry identifier. Later records
			        // reuse it through GetIdentifier and the ContainsKey check.
			        _comp = DB.Component.AddRecord(key, Identifier.TARGETDIR, item.Registry);
			        DB.Component[_comp].Attributes = ComponentAttributes.RegistryKeyPath;

		        }
		        item.Component_ = _comp;
	        }
		}

        static void SetComponentsSeventhStage()
        {
			// Selects HKCU records being created whose component's directory is not per-user and
			// whose key path is non-empty and does not start with RegistryBase.DefaultRegistry.
			// The indexer lookups need every HKCU record's component to exist in DB.Component, as
			// the sixth stage's catch-all provides.
			IEnumerable<RegistryRecord> records = from record in DB.Registry.Values where record.Root == RegistryRoots.HKCU && !String.IsNullOrEmpty(DB.Component[record.Component_].KeyPath.ToString()) && !DB.Component[record.Component_].KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry) && !DB.Directory.IsPerUser(DB.Component[record.Component_].Directory) && record.PersistAction == RecordAction.Create select record;
			foreach (RegistryRecord item in records)
			{
				Identifier _comp = RegistryBase.DefaultComponentId;
				bool localmachine = false;
				string vl1 = item.Component_.ToString();

				// Reuses the first component whose name starts with the current component's name
				// and whose key path starts with RegistryBase.DefaultRegistry.
				IEnumerable<ComponentRecord> recordscomp = from record in DB.Component.Values where record.Component.ToString().StartsWith(vl1) && record.KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry) select record;
				foreach (var record in recordscomp)
				{
					localmachine = true;
					_comp = record.Component;
					break;
				}
				
				if (!localmachine)
				{
					// With no such component, a new one is added under the same name. It uses this
					// record's Registry identifier and RegistryKeyPath, and this record moves onto
					// it.
					_comp = DB.Component.AddRecord(vl1, Identifier.TARGETDIR, item.Registry);
					DB.Component[_comp].Attributes = ComponentAttributes.RegistryKeyPath;
				}
				
				item.Component_ = _comp;
			} // foreach (RegistryRecord item in records)

		}
		#endregion help functions
	}
}
