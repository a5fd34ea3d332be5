/*
 * Turns a captured registry snapshot in XML into Windows Installer registry records. Parse selects
 * the included "key" elements under "registry" and builds each full path from the "path"
 * attributes of the key and its ancestors. It normalises the path with MoveKey and hands each key
 * to SetKey, which adds new records or updates ones already marked Delete. RegistryValueSet turns
 * each captured value into the formatted string and value kind. The formatting helper, the
 * shared-key helper and the list of moved-key records are created in Parse and read by SetKey, so
 * Parse must run before SetKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;
using Microsoft.Win32;
using DataLayer;
using MSILayer;
using BusinessLayer.Utils;
using BusinessLayer.Tables.Interfaces;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser.Interfaces;
using RegistryRoots = MSILayer.RegistryRoots;
using ComponentAttributes = MSILayer.ComponentAttributes;


namespace BusinessLayer.Tables.Registry.ParseStrategies
{
    /// <summary>
    /// Registry parse strategy that fills this table's records from the XML capture, using
    /// RegistryBase helpers for roots, unique keys and components.
    /// </summary>
    internal class MsiGeneratorRegistryParseStrategy : RegistryBase, IRegistryParseStrategy
    {
        /// <summary>
        /// Created in Parse and consulted by SetKey to decide the shared flag, the Win64 flag and
        /// the flags passed to ParseString.
        /// </summary>
        private SharedRegKeysHelper sharedKeysHelper;
        /// <summary>
        /// Built from the document root in Parse; SetKey uses it to rewrite value names and string
        /// data into formatted text.
        /// </summary>
        private FormattedHelper _formattedHelper;
        /// <summary>
        /// Records created from keys that MoveKey rewrote; SetKey checks this list so two source
        /// paths mapped to the same target key yield one record. Reset on each Parse.
        /// </summary>
        private List<RegistryRecord> _movedKeys;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Matches tokens of the form "[!Name]", such as "[!File1]"; stored values containing one
        /// are never overwritten by an update.
        /// </summary>
        private static readonly Regex shortPathLink = new Regex(@"\[![a-zA-Z_][\w\d_\.]*\]", RegexOptions.Compiled);

        public void Parse(XDocument document)
        {
            // A document with no root or no "registry" element produces no records, and
            // ActiveSetup and SetComponents are not called.
            if (document.Root == null) return;

            _formattedHelper = new FormattedHelper(document.Root);

            var rootElement = document.Root.Element("registry");
            if (rootElement == null) return;
            // Cleared on every parse so moved-key checks only compare against records made in this
            // run.
            _movedKeys = new List<RegistryRecord>();

            // Keeps "key" elements with incl="1" that either have no children or have at least one
            // "value" child. A key whose only children are subkeys is skipped itself, but
            // Descendants still visits those subkeys.
            var query =
                from element in rootElement.Descendants("key")
                where element.Attribute("incl") != null
                    && element.Attribute("incl").Value == "1"
                    && (
                        !element.HasElements
                            || element.Elements("value").Any()
                            && element.HasElements
                    )
                select element;
            sharedKeysHelper = new SharedRegKeysHelper();
            // Processed paths already handled as shared keys in a 64-bit diff, so the 32-bit and
            // 64-bit views of one key are not both added.
            var addedKeys = new List<string>();
            var is64BitDiff = GeneralConfiguration.IsDiff64Bit;
            foreach (var regKey in query)
            {
                var pathAttribute = regKey.Attribute("path");

                if (pathAttribute == null) continue;
                // AncestorsAndSelf yields the innermost key first, so Reverse puts the outermost
                // path first. For example, "HKEY_LOCAL_MACHINE\" > "Software" > "Vendor" gives
                // "HKEY_LOCAL_MACHINE\Software\Vendor". TrimEnd stops doubled separators.
                var path = string.Join("\\",
                    regKey.AncestorsAndSelf("key")
                    .Select(e => e.Attribute("path").Value.TrimEnd('\\'))
                    .Reverse()
                    .ToArray());

                bool isMovedKey;
                bool isKey6432;
                // The Uninstall check below tests the unmoved path, while the root and key come
                // from the moved one.
                var processedKey = MoveKey(path, out isMovedKey, out isKey6432);
                var isShared = sharedKeysHelper.IsShared(path);
                // Keys under the Uninstall branch are skipped whatever their case, since the path
                // is lower-cased before the test.
                if (path.ToLower().Contains(@"software\microsoft\windows\currentversion\uninstall"))
                    continue;

                // For shared keys in a 64-bit diff, only the first path that maps to a given
                // processed key is kept. Its Wow6432Node flag then comes from the helper's
                // AddAs64BitRegistry setting rather than from the path.
                if (is64BitDiff && isShared)
                {
                    if (addedKeys.Contains(processedKey)) continue;
                    addedKeys.Add(processedKey);
                    isKey6432 = !sharedKeysHelper.AddAs64BitRegistry;
                }

                // Starts as a value outside the named roots until RegistryRootSet splits the
                // processed path into root and subkey.
                MSILayer.RegistryRoots root = unchecked((MSILayer.RegistryRoots)(-1));
                string key = string.Empty;
                RegistryRootSet(processedKey, ref key, ref root);
                SetKey(regKey, path, key, root, isMovedKey, isKey6432, isShared);
            }
            // Runs only after every key has been turned into records.
            ActiveSetup();
            RegistryParsing.SetComponents();
        }

        /// <summary>
        /// Keys with child elements yield one record per accepted "value" child. Keys without
        /// children yield a single key-only record with empty name and value. Both branches reuse
        /// an existing record marked Delete instead of adding a new one.
        /// </summary>
        private void SetKey(XElement regKey, string registryKey, string key, MSILayer.RegistryRoots root, bool isMovedKey, bool isWow6432Node, bool isShared)
        {
            // Declared once for all values of the key and passed by ref into RegistryValueSet,
            // which sets it for each value.
            RegistryValueKind valKind = RegistryValueKind.String;
            MSILayer.ComponentAttributes regAttributes = MSILayer.ComponentAttributes.RegistryKeyPath;
            RegistryRecord record = null;
            // Rebuilds the shared static GUID pattern on each call, before IsDarwinDescriptor and
            // the formatting calls that follow.
            RegistryBase.TestGuid = new Regex(ValidGuid, RegexOptions.IgnorePatternWhitespace);
            if (regKey.HasElements)
            {
                foreach (XElement value in regKey.Elements("value"))
                {
                    string valName;
                    var attr = value.Attribute("name");
                    if (attr == null) continue;
                    // Values with no incl attribute or with incl="0" are ignored.
                    if (value.Attribute("incl") == null || value.Attribute("incl").Value.CompareTo("0") == 0)
                        continue;
                    // uvalName keeps the raw captured name for the record. valName is rewritten
                    // later by RegistryValueSet and ParseString.
                    var uvalName = valName = attr.Value;

                    // Looks for a matching vendor item by root, key (case-insensitive) and name
                    // (case-sensitive), using the resolved key and name when they are set.
                    var vendorItem = VendorRegKeys.FirstOrDefault(
                        delegate(IMsiRegistryItem item)
                        {
                            return ((item.Root == root)
                                && ((item.ResolvedKey ?? item.Key).Equals(key, StringComparison.InvariantCultureIgnoreCase))
                                && ((item.ResolvedName ?? item.Name).Equals((value.Attribute("name")).Value))
                            );
                        }
                    );

                    // A value with no vendor item needs the AddRegistry option, and one with a
                    // vendor item needs UpdateRegistry; otherwise it is skipped.
                    if ((vendorItem == null) && (!DB.IsOptionApplied(TransformUpdate.AddRegistry)) ||
                        (vendorItem != null) && (!DB.IsOptionApplied(TransformUpdate.UpdateRegistry))) continue;

                    string realValue = string.Empty;
                    // When the value has child elements, the last direct text node is used, so
                    // text inside children such as "appended" is not taken here.
                    if (value.HasElements)
                    {
                        foreach (XNode node in value.Nodes())
                        {
                            if (node.NodeType == System.Xml.XmlNodeType.Text)
                                realValue = node.ToString();
                        }
                    }
                    else
                    {
                        realValue = value.Value;
                    }
                    string valueType = string.Empty;
                    bool badDataType = false;
                    regAttributes = ComponentAttributes.RegistryKeyPath;
                    XAttribute siAttribute = value.Attribute("si");

                    // si="1" drops the value, si="3" and si="4" add the Shared flag, and any other
                    // value keeps RegistryKeyPath alone.
                    if (siAttribute != null)
                        switch (siAttribute.Value)
                        {
                            case "1":
                                continue;
                            case "3":
                                regAttributes = ComponentAttributes.RegistryKeyPath | ComponentAttributes.Shared;
                                break;
                            case "4":
                                regAttributes = ComponentAttributes.RegistryKeyPath | ComponentAttributes.Shared;
                                break;
                        }

                    // Win64 is added only for an x64 source when the key came from neither the
                    // Wow6432Node view nor a shared key.
                    if (DB.IsSourceX64 && !isWow6432Node && !sharedKeysHelper.IsShared(registryKey))
                        regAttributes |= ComponentAttributes.Win64;

                    XAttribute attType = value.Attribute("type");
                    if (attType != null)
                    {
                        valueType = attType.Value;
                    }

                    // With an "app" attribute, the data comes from the first "appended" child if
                    // there is one, and is Base64-decoded as UTF-16 when enc="1". app=2 prefixes
                    // "[~]" and app=1 suffixes it, so "C:\Tools" with app=1 becomes "C:\Tools[~]".
                    // The Replace collapses a doubled separator, for example app=2 on "[~]x" gives
                    // "[~]x" again.
                    if (value.Attribute("app") != null)
                    {
                        try
                        {
                            if (value.HasElements)
                            {
                                XElement appended = value.Elements("appended").FirstOrDefault();
                                realValue = appended.Value;
                                if (value.Attribute("enc") != null && value.Attribute("enc").Value.CompareTo("1") == 0)
                                {
                                    realValue = Encoding.Unicode.GetString(Convert.FromBase64String(realValue));
                                }
                            }
                            else
                            {
                                if (value.Attribute("enc") != null && value.Attribute("enc").Value.CompareTo("1") == 0)
                                {
                                    realValue = Encoding.Unicode.GetString(Convert.FromBase64String(realValue));
                                }
                            }

                            var isAdd = Convert.ToInt16(value.Attribute("app").Value);
                            realValue = (isAdd == 2 ? "[~]" : string.Empty)
                                + realValue
                                + (isAdd == 1 ? "[~]" : string.Empty);
                            realValue = realValue.Replace("[~][~]", "[~]");
                        }
                        catch (Exception)
                        {
                            realValue = value.Value;
                            try
                            {
                                if (value.Attribute("enc") != null && value.Attribute("enc").Value.CompareTo("1") == 0)
                                {
                                    realValue = Encoding.Unicode.GetString(Convert.FromBase64String(realValue));
                                }
                            }
                            catch (Exception)
                            {
                                realValue = string.Empty;
                                badDataType = true;
                            }
                        }
                    }
                    else
                    {
                        // Without "app", encoded data is decoded in place. Encoded values of type
                        // "4" are skipped entirely, and a decode failure empties the data and sets
                        // badDataType.
                        try
                        {
                            if (value.Attribute("enc") != null && value.Attribute("enc").Value.CompareTo("1") == 0)
                            {
                                if (attType.Value.CompareTo("4") == 0) continue;
                                realValue = Encoding.Unicode.GetString(Convert.FromBase64String(realValue));
                            }
                        }
                        catch (Exception)
                        {
                            realValue = string.Empty;
                            badDataType = true;
                        }
                    }

                    // A "cs" attribute always sets badDataType, which RegistryValueSet receives as
                    // isCs and uses to read the value from this machine's registry instead of from
                    // the capture.
                    if (value.Attribute("cs") != null)
                    {
                        badDataType = true;
                    }

                    // Returns the formatted data and sets valKind. Unknown means the type was not
                    // recognised, and the value is dropped.
                    string regValue = RegistryValueSet(ref valName, valueType, registryKey, ref realValue, ref valKind, badDataType);
                    if (valKind != RegistryValueKind.Unknown)
                    {
                        // A moved key skips a value that an earlier moved record already holds
                        // with the same view, root, key and name. So HKLM\Software\Classes\X and
                        // HKCU\Software\Classes\X, both mapped to HKCR\X, add it once.
                        if (isMovedKey && _movedKeys.Any(reg => reg.IsUnderWow6432Node == isWow6432Node &&
                                reg.Root == root &&
                                key.CompareTo(reg.Key.ToString()) == 0 &&
                                reg.Name != null && valName.CompareTo(reg.Name.ToString()) == 0)) continue;
                        if (IsDarwinDescriptor(key, root, valName, valKind, regValue)) continue;

                        // The identifier seed is the default prefix plus this key's own path
                        // attribute, cut to 70 characters before NewUniqueKey makes it unique.
                        string defaultKey = RegistryBase.DefaultRegistry + regKey.Attribute("path").Value;
                        if (defaultKey.Length > 70)
                            defaultKey = defaultKey.Substring(0, 70);
                        Identifier defaultComponent = NewUniqueKey(defaultKey, RegistryBase.DefaultRegistry);

                        Identifier suppressedComponent = null;
                        Identifier componentId_ = null;
                        Identifier destComp = null;
                        string app = value.Attribute("app_param_id") != null ? value.Attribute("app_param_id").Value : null;

                        // Only HKCU values are treated as per-user here; this flag drives
                        // ParseString and the component choices below.
                        var inRegistry = root == RegistryRoots.HKCU;
                        // Finds an existing record marked Delete with the same root, key and name,
                        // ignoring case; empty names match only empty names. When found, it is
                        // updated rather than a new record being added.
                        var recordFromDb =
                            Values.Select(item => item).FirstOrDefault(
                                item =>
                                item.Root == root
                                && item.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)
                                && ((string.IsNullOrEmpty(valName) && string.IsNullOrEmpty(item.Name.ToString()))
                                || (!string.IsNullOrEmpty(item.Name.ToString()) && item.Name.ToString().Equals(valName, StringComparison.InvariantCultureIgnoreCase)))
                                && item.PersistAction == RecordAction.Delete);

                        // Set before both ParseString calls below.
                        _formattedHelper.SuppressCrossReferences = true;

                        var isMultiSz = valKind == RegistryValueKind.MultiString;
                        // Only string, expandable string and multi-string data go through the
                        // symbol check and path formatting; DWORD, QWORD and binary data keep
                        // RegistryValueSet's output.
                        if (isMultiSz || valKind == RegistryValueKind.String || valKind == RegistryValueKind.ExpandString)
                        {
                            // When no unsupported symbols are reported, the data is rewritten into
                            // formatted text and ParseString may report a target component through
                            // destComp.
                            if (!CheckForUnsupportedSymbols(realValue, ref regValue,
                                ProfileConfiguration.CurrentProfile.UnsupportedRegistryBehaviour, isMultiSz))
                            {
                                regValue = _formattedHelper.ParseString(regValue, app, inRegistry, out destComp, isMultiSz,
                                    sharedKeysHelper.IsShared(registryKey),
                                    regAttributes.HasFlag(ComponentAttributes.Win64));
                                suppressedComponent
                                    = _formattedHelper.SuppressedComponent;
                                // A "[#" reference in the result keeps the component ParseString
                                // chose. Otherwise an HKCU value pointing outside per-user
                                // directories gets a component from GetComponent, but only for a
                                // new record being added. One pointing into a per-user directory
                                // drops destComp and falls back to the defaults below.
                                bool canOutSource = regValue.Contains("[#");
                                if (!canOutSource && destComp != null)
                                {
                                    var directory = DB.Component[destComp].Directory;
                                    if (inRegistry && !DB.Directory.IsPerUser(directory)
                                        && DB.IsOptionApplied(TransformUpdate.AddRegistry) && recordFromDb == null)
                                    {
                                        destComp = GetComponent(destComp, false, defaultComponent, regAttributes);
                                    }
                                    else
                                    {
                                        if (inRegistry && DB.Directory.IsPerUser(directory))
                                        {
                                            destComp = null;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The default value is shown as "@" in the log, for example
                                // "Software\App\@".
                                var fullvalueName = key + "\\" + (!string.IsNullOrEmpty(valName) ? valName : "@");
                                if (ProfileConfiguration.CurrentProfile.UnsupportedRegistryBehaviour
                                    == UnsupportedRegistryBehaviour.Suppress)
                                {
                                    // In Suppress mode the value is dropped after the warning. In
                                    // any other mode it continues with regValue as
                                    // CheckForUnsupportedSymbols left it.
                                    Log.Warn(string.Format(Common.Messaging.Messages.GetText("REGSYMBOL_SUPPRESS"),
                                        fullvalueName));
                                    continue;
                                }
                                Log.Warn(string.Format(Common.Messaging.Messages.GetText("REGSYMBOL_ADDASBINARY"),
                                    fullvalueName));
                            }
                        }

                        // The value name is formatted too. Its component is used only when the
                        // data produced none, and DefaultComponentId is the last fallback.
                        valName = _formattedHelper.ParseString(valName, null, inRegistry, out componentId_, false, true, false);

                        if (destComp == null) destComp = componentId_;

                        if (destComp == null) destComp = RegistryBase.DefaultComponentId;

                        string oregValue = RegistryStringValue(realValue);

                        if (recordFromDb == null)
                        {
                            if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                            {
                                // Stored under the default-component identifier with the raw name
                                // and raw data, corrected against the chosen component. Records
                                // from moved keys are remembered for the duplicate check above.
                                this[defaultComponent] = record = new RegistryRecord(defaultComponent, root, new RegPath(key), new Formatted(valName), new Formatted(regValue), destComp, uvalName, PathParser.CorrectsKeys(realValue, destComp), PathParser.CorrectsKeys(oregValue, destComp), regAttributes, suppressedComponent, isWow6432Node, isShared);
                                if (isMovedKey)
                                    _movedKeys.Add(record);
                            }
                        }
                        //update only record.value
                        else if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry)
                            && !shortPathLink.IsMatch(recordFromDb.Value.ToString())
                            && !recordFromDb.Value.ToString().Equals(realValue, StringComparison.OrdinalIgnoreCase)
                            )
                        {
                            // Runs only when UpdateRegistry applies, the stored value has no
                            // "[!Name]" token, and it differs from the raw captured data ignoring
                            // case. The formatted data is stored and the record is switched from
                            // Delete to Update.
                            recordFromDb.Value = new Formatted(regValue);
                            recordFromDb.PersistAction = RecordAction.Update;
                        }
                    }
                }
            }
            else
            {
                // A moved key skips the key-only record when an earlier moved record with the same
                // view, root and key already has an empty or null name.
                if (isMovedKey && _movedKeys.Count(reg => reg.IsUnderWow6432Node == isWow6432Node &&
                    reg.Root == root &&
                    key.CompareTo(reg.Key.ToString()) == 0 &&
                    (reg.Name == null || String.IsNullOrEmpty(reg.Name.ToString()))) > 0)
                    return;

                // Same 70-character seed rule as for values.
                string defaultLongKey = RegistryBase.DefaultRegistry + regKey.Attribute("path").Value;
                if (defaultLongKey.Length > 70)
                    defaultLongKey = defaultLongKey.Substring(0, 70);
                Identifier defaultLongComponent = NewUniqueKey(defaultLongKey);

                regAttributes = ComponentAttributes.RegistryKeyPath;
                XAttribute siAttribute = regKey.Attribute("si");
                // si="1" stops the key being added; si="3" and si="4" mark it Shared.
                if (siAttribute != null)
                    switch (siAttribute.Value)
                    {
                        case "3":
                            regAttributes = ComponentAttributes.RegistryKeyPath | ComponentAttributes.Shared;
                            break;
                        case "4":
                            regAttributes = ComponentAttributes.RegistryKeyPath | ComponentAttributes.Shared;
                            break;
                        case "1":
                            return;
                    }
                
                //registry key may not have any values but may have subkeys with values
                var recordFromDb =
                    Values.Select(item => item).FirstOrDefault(
                         item =>
                            item.Root == root
                            && item.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)
                            && item.PersistAction == RecordAction.Delete);

                if (recordFromDb == null)
                {
                    if (!DB.IsOptionApplied(TransformUpdate.AddRegistry)) return;
                    
                    // A key-only record with empty name and data, owned by DefaultComponentId. The
                    // full unmoved path goes in the slot that the value branch fills with the raw
                    // value name.
                    this[defaultLongComponent] = record = new RegistryRecord(defaultLongComponent, root, new RegPath(key), new Formatted(string.Empty), new Formatted(string.Empty), RegistryBase.DefaultComponentId, registryKey, string.Empty, string.Empty, regAttributes, null, isWow6432Node, isShared);
                    if (isMovedKey)
                        _movedKeys.Add(record);
                }
            }
        }

        /// <summary>
        /// Sets valKind and realValue by ref and returns the formatted data; "@" becomes the empty
        /// default-value name. With isCs, the value is read from the live registry at realKey; if
        /// the key or value is missing there, the result is empty and valKind is left unchanged.
        /// Otherwise the captured type code decides the format.
        /// </summary>
        public string RegistryValueSet(ref string valueName, string valueType, string realKey, ref string realValue, ref RegistryValueKind valKind, bool isCs)
        {
            string value = string.Empty;
            if (valueName.CompareTo("@") == 0)
                valueName = string.Empty;
            if (isCs)
            {
                string rootKey = string.Empty;
                MSILayer.RegistryRoots root = unchecked((MSILayer.RegistryRoots)(-1));
                // Splits realKey into its root and the subkey path opened below. Roots other than
                // the four handled leave toplevel null, so nothing is read.
                RegistryRootSet(realKey, ref rootKey, ref root);
                RegistryKey toplevel;
                switch (root)
                {
                    case MSILayer.RegistryRoots.HKCR:
                        toplevel = Microsoft.Win32.Registry.ClassesRoot;
                        break;
                    case MSILayer.RegistryRoots.HKCU:
                        toplevel = Microsoft.Win32.Registry.CurrentUser;
                        break;
                    case MSILayer.RegistryRoots.HKLM:
                        toplevel = Microsoft.Win32.Registry.LocalMachine;
                        break;
                    case MSILayer.RegistryRoots.HKU:
                        toplevel = Microsoft.Win32.Registry.Users;
                        break;
                    default:
                        toplevel = null;
                        break;
                }
                if (toplevel != null)
                {

                    var subKey = toplevel.OpenSubKey(rootKey);
                    if (subKey != null && subKey.GetValueNames().Contains(valueName))
                    {
                        valKind = subKey.GetValueKind(valueName);
                        switch (subKey.GetValueKind(valueName))
                        {
                            // Each byte becomes two lowercase hex digits; {0x01, 0xAB} gives
                            // "#x01ab" and realValue "01ab".
                            case RegistryValueKind.Binary:
                                var hexBuilder = new StringBuilder();
                                byte[] valueDat = (byte[])subKey.GetValue(valueName);
                                for (int i = 0; i < valueDat.Length; i++)
                                {
                                    hexBuilder.Append(valueDat[i].ToString("x2"));
                                }

                                value = "#x" + hexBuilder.ToString();
                                realValue = hexBuilder.ToString();
                                break;
                            // DWORD and QWORD data become "#" plus the decimal number, for example
                            // 42 gives "#42".
                            case RegistryValueKind.DWord:
                                realValue = subKey.GetValue(valueName).ToString();
                                value = "#" + realValue;
                                break;
                            case RegistryValueKind.QWord:
                                realValue = subKey.GetValue(valueName).ToString();
                                value = "#" + realValue;
                                break;
                            case RegistryValueKind.ExpandString:
                                // Read without expanding environment variables, so "%SystemRoot%"
                                // stays literal behind the "#%" prefix.
                                value = "#%" + (String)subKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                                realValue = (String)subKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                                break;
                            case RegistryValueKind.MultiString:
                                var multVal = (String[])subKey.GetValue(valueName);
                                for (int i = 0; i < multVal.Length; i++)
                                {
                                    // Square brackets are escaped and items are joined with "[~]".
                                    // {"a", "b[1]"} gives "a[~]b[\[]1[\]]", and a leading "#" is
                                    // doubled so it is not taken as a type prefix.
                                    var s = Regex.Replace(multVal[i], @"[\[\]]", m => m.Value == "[" ? @"[\[]" : @"[\]]");
                                    if (i != 0) value += "[~]";
                                    value += s;
                                }
                                
                                    realValue = value;
                                    if (value.StartsWith("#"))
                                        value = "#" + value;
                                
                                break;
                            case RegistryValueKind.Unknown:
                                break;
                            default:
                                value = (String)subKey.GetValue(valueName);
                                realValue = value;
                                // Plain strings that start with "#" are escaped by doubling it, so
                                // "#abc" becomes "##abc".
                                if (value.StartsWith("#"))
                                    value = "#" + value;
                                break;
                        }
                        subKey.Close();
                    }
                    toplevel.Close();
                }
            }
            else
            {
                switch (valueType)
                {
                    case "4": // win32 uint32
                    case "5": // mac uint32
                        // Type "4" or "5" data such as "10" becomes "#10" with DWord kind.
                        value = "#" + realValue;
                        valKind = RegistryValueKind.DWord;
                        break;
                    case "2": // expand string
                        valKind = RegistryValueKind.ExpandString;
                        value = "#%" + realValue;
                        break;
                    case "1": // string
                        valKind = RegistryValueKind.String;
                        value = realValue;
                        if (value.StartsWith("#"))
                            value = "#" + value;
                        break;
                    case "7":
                        valKind = RegistryValueKind.MultiString;
                        value = realValue;
                        // Data without a separator is wrapped, so "abc" becomes "[~]abc[~]".
                        if (!value.Contains("[~]"))
                            value = "[~]" + value + "[~]";
                        if (value.StartsWith("#"))
                            value = "#" + value;
                        break;
                    case "3": // Binary
                    case "11": // QWORD
                        // Binary data is the UTF-16 bytes of the text, so "A" gives "#x4100".
                        // QWORD text is parsed as a decimal ulong, with 0 on failure. On a
                        // little-endian machine "1" gives "#x0100000000000000".
                        byte[] bytes = new byte[0];
                        if (valueType == "3")
                        {
                            valKind = RegistryValueKind.Binary;
                            bytes = Encoding.Unicode.GetBytes(realValue);
                        }
                        if (valueType == "11")
                        {
                            valKind = RegistryValueKind.QWord;
                            ulong qword;
                            ulong.TryParse(realValue, out qword);
                            bytes = BitConverter.GetBytes(qword);
                        }
                        var sb = new StringBuilder();
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            sb.Append(bytes[i].ToString("x2"));
                        }
                        value = "#x" + sb.ToString();
                        realValue = sb.ToString();
                        break;
                    default:
                        // The caller drops values of unknown kind.
                        valKind = RegistryValueKind.Unknown;
                        break;
                }
            }

            // Guards against a null returned by the registry reads above.
            if (value == null) value = string.Empty;

            return value;
        }

        /// <summary>
        /// Normalises a full path and reports whether it changed. "\Wow6432Node" is removed
        /// anywhere, ignoring case, which also sets isWow6432Node. Machine and user
        /// "Software\Classes" paths become HKEY_CLASSES_ROOT and return at once. The three listed
        /// HKEY_USERS subtrees become HKEY_CURRENT_USER. For example
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Classes\CLSID" becomes
        /// "HKEY_CLASSES_ROOT\CLSID" with both flags true.
        /// </summary>
        private static string MoveKey(string key, out bool isMoved, out bool isWow6432Node)
        {
            isMoved = false;
            isWow6432Node = false;
            // Prefix tests use the upper-cased copy, while the returned key keeps its original
            // casing.
            var upperKey = key.ToUpper();

            if (upperKey.Contains(@"\WOW6432NODE"))
            {
                upperKey = upperKey.Replace(@"\WOW6432NODE", string.Empty);
                key = Regex.Replace(key, @"\\Wow6432Node", string.Empty, RegexOptions.IgnoreCase);
                isMoved = true;
                isWow6432Node = true;
            }

            if (upperKey.StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\"))
            {
                // 36 is the length of "HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\" (19 + 9 + 8), so only
                // the part after Classes is kept.
                key = @"HKEY_CLASSES_ROOT\" + key.Substring(36);
                isMoved = true;
                return key;
            }

            if (upperKey.StartsWith(@"HKEY_CURRENT_USER\SOFTWARE\CLASSES\"))
            {
                // 35 is the length of "HKEY_CURRENT_USER\SOFTWARE\CLASSES\" (18 + 9 + 8).
                key = @"HKEY_CLASSES_ROOT\" + key.Substring(35);
                isMoved = true;
                return key;
            }

            if (upperKey.StartsWith(@"HKEY_USERS\S-1-5-18\") ||
                upperKey.StartsWith(@"HKEY_USERS\S-1-5-19\") ||
                upperKey.StartsWith(@"HKEY_USERS\S-1-5-20\"))
            {
                // "HKEY_USERS\" plus an 8-character SID is 19 characters, so the backslash is
                // kept: "HKEY_USERS\S-1-5-18\Software" becomes "HKEY_CURRENT_USER\Software".
                key = "HKEY_CURRENT_USER" + key.Substring(19);
                isMoved = true;
            }
            
            return key;
        }
    }
}
