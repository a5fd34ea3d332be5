/*
 * Turns the RegistrySystem sections of a capture document into rows of the Registry table. Parse
 * fixes the order: ParseIt runs over AddedItems and then ModifiedItems, the hash set is seeded
 * from the table's rows, and ParseDouble runs over both sections again. That second pass takes the
 * keys ParseIt filtered out and remaps them onto HKEY_CLASSES_ROOT or HKEY_CURRENT_USER. Both
 * passes walk section, group, key and value elements. For each value they read the data from the
 * registry of the machine running the code through RegistryValueSet, and tie drive paths in that
 * data to components through ComponentIdentifier. The hash set exists only while Parse runs, so
 * ParseDouble depends on being called from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using BusinessLayer.Tables.Interfaces;
using log4net;
using Microsoft.Win32;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry.ParseStrategies
{
    /// <summary>
    /// Builds registry rows from a capture document in two passes: first the keys kept as they are,
    /// then the class and per-user keys remapped onto other roots, skipping any row already
    /// present.
    /// </summary>
    internal class AppDeployRegistryParseStrategy : RegistryBase, IRegistryParseStrategy, IParseStrategy
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Hash codes of the rows added so far; it is only set during Parse and is null outside it.
        /// </summary>
        protected HashSet<int> _regs;

        /// <summary>
        /// Parse Registry File
        /// </summary>
        public void Parse(XDocument document)
        {
            // A document without a root element adds no rows and leaves both the table and _regs
            // untouched.
            if (document.Root != null)
            {
                // ParseIt and ParseDouble both rely on this, so it must be built before either
                // pass runs.
                TestGuid = new Regex(ValidGuid, RegexOptions.IgnorePatternWhitespace);
                //// Parse AppDeployer XML
                ParseIt(document, "./RegistrySystem/AddedItems");
                // The modified section is read after the added one, so a value present in both
                // gets two rows here and is not deduplicated.
                ParseIt(document, "./RegistrySystem/ModifiedItems");

                // The set is seeded from every row the first pass produced, so the second pass can
                // skip a remapped value whose root, key and name already exist.
                _regs = new HashSet<int>();
                // Each row in Values contributes the HashCode cached on it; for rows stored by
                // ParseIt that is the hash computed right after the row was created.
                foreach (RegistryRecord record in Values)
                {
                    _regs.Add(record.HashCode);
                }
                ParseDouble(document, "./RegistrySystem/AddedItems");
                ParseDouble(document, "./RegistrySystem/ModifiedItems");
                // ActiveSetup and SetComponents run after both passes so they see every row.
                ActiveSetup();
                RegistryParsing.SetComponents();
                // Reset once the passes and follow-up steps are done, so a later direct call to
                // ParseDouble finds no set.
                _regs = null;
            }
        }

        /// <summary>
        /// First pass. It adds one row per value under keys that the filter below lets through,
        /// reading the data from the live registry and linking any drive paths in it to components.
        /// </summary>
        public void ParseIt(XDocument document, string path)
        {
            // Declared outside the loops so the catch block can log the key path that was being
            // handled when a failure happened.
            string tab1 = "";
            string val_name = "";
            // RegistryValueSet writes val_kind only when the value exists in the live registry, so
            // a value missing there keeps the kind of the value before it; the first value starts
            // from String.
            RegistryValueKind val_kind = RegistryValueKind.String;
            // Rows from ModifiedItems also get MSIFILEHASH.
            ComponentAttributes compAttributes = ComponentAttributes.RegistryKeyPath;
            try
            {
                if (path.EndsWith("/ModifiedItems"))
                {
                    compAttributes = ComponentAttributes.RegistryKeyPath | ComponentAttributes.ComponentLocalOnly;
                }
                // The path is relative to the root element, so only a RegistrySystem child of the
                // root is searched; an absent section gives an empty sequence and nothing is
                // added.
                IEnumerable<XElement> root = document.Root.XPathSelectElements(path);


                // Nesting is section, then group elements, then key elements whose first attribute
                // is the full path, then value elements carrying Name and Type attributes.
                foreach (XElement regKeyRoot in root)
                {
                    foreach (XNode key1 in regKeyRoot.Nodes())
                    {
                        // Whitespace and comment nodes are skipped at group level only; at key and
                        // value level they reach a cast to XElement and throw.
                        if (key1.NodeType == XmlNodeType.Element)
                        {
                            foreach (XNode regKeys in ((XElement)key1).Nodes())
                            {
                                // Assumes every child is an element whose first attribute holds
                                // the full key path; a text node or a key without attributes
                                // throws and ends the whole section, which is caught below.
                                tab1 = RegistryKeyValue(((XElement)regKeys).FirstAttribute.Value);
                                // -1 marks "no root"; if RegistryRootSet leaves it,
                                // RegistryValueSet maps it to no registry key, reads nothing and
                                // the row gets empty data.
                                RegistryRoots root1 = (RegistryRoots)(-1);
                                string keyvalue = "";
                                // The prefix tests run on an uppercase copy so they ignore case,
                                // while tab1 keeps its original casing for the lookup and the row.
                                var tmpTab = tab1.ToUpper();
                                // Because of the OR, only a key that is both under HKEY_USERS and
                                // under one of the listed system profiles (.DEFAULT, S-1-5-18,
                                // S-1-5-19, S-1-5-20) is skipped. Every other key passes,
                                // including class keys and other HKEY_USERS keys.
                                if ((!tmpTab.StartsWith("HKEY_USERS") && !tmpTab.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\") &&
                                    !tmpTab.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\")) || (!tmpTab.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\") && 
                                    !tmpTab.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\") && !tmpTab.StartsWith("HKEY_USERS\\.DEFAULT\\") && 
                                    !tmpTab.StartsWith("HKEY_USERS\\S-1-5-18\\") && !tmpTab.StartsWith("HKEY_USERS\\S-1-5-19\\") && 
                                    !tmpTab.StartsWith("HKEY_USERS\\S-1-5-20\\")))
                                {
                                    // Checked case by case, the filter lets a key reach this line
                                    // unless it is a class key under HKLM or HKCU or lies under
                                    // one of the four listed HKEY_USERS profiles; HKEY_USERS keys
                                    // of any other profile do get here. RegistryRootSet fills
                                    // keyvalue and root1 from tab1 through the ref arguments.
                                    RegistryRootSet(tab1, ref keyvalue, ref root1);

                                    if (!IsRegKeyExcluded(tab1) && (regKeys.NodeType == XmlNodeType.Element))
                                    {
                                        // A text or comment node among the value elements throws
                                        // at the cast below and, through the catch, ends the rest
                                        // of the section.
                                        foreach (XNode val in ((XElement)regKeys).Nodes())
                                        {
                                            string defVal = "";
                                            string val_type = "";

                                            // Expects Name as the first attribute and Type as the
                                            // second; a value element with only one attribute
                                            // throws at NextAttribute.
                                            if (((XElement)val).FirstAttribute.Name.LocalName.CompareTo("Name") == 0)
                                            {
                                                // defVal is later cleaned in place by
                                                // RegistryValueSet, while val_name keeps the
                                                // attribute text exactly as read, quotes included.
                                                defVal = ((XElement)val).FirstAttribute.Value;
                                                // val_name is declared outside the loop, so a value
                                                // element with no Name attribute reuses the previous
                                                // value's name.
                                                val_name = defVal;
                                            }

                                            if (((XElement)val).FirstAttribute.NextAttribute.Name.LocalName.CompareTo("Type") == 0)
                                            {
                                                val_type = ((XElement)val).FirstAttribute.NextAttribute.Value;
                                            }

                                            string realValue = "";
                                            string tab2;
                                            // The return value is the data formatted for the
                                            // Registry table, e.g. "#5" for a DWORD 5. The ref
                                            // arguments bring back the cleaned name in defVal, the
                                            // raw data in realValue and the kind in val_kind.
                                            tab2 = RegistryValueSet(tab1, ref defVal, val_type, keyvalue, root1, ref realValue, ref val_kind);

                                            // Darwin descriptor values are not stored as ordinary
                                            // rows.
                                            if (!IsDarwinDescriptor(keyvalue, root1, defVal, val_kind, tab2))
                                            {
                                                // tab3 starts from realValue, which carries no "#",
                                                // "#x" or "#%" prefix, so such prefixes do not hide
                                                // a leading drive path from the test below. tab3 is
                                                // also stored on the row.
                                                string tab3 = RegistryStringValue(realValue);
                                                // Collapses doubled backslashes only when the text
                                                // looks like a drive path.
                                                if (tab2.Contains(":\\") && tab2.Contains("\\\\"))
                                                {
                                                    tab2 = tab2.Replace("\\\\", "\\");
                                                }

                                                // The key is made before any component lookup
                                                // because each ComponentIdentifier call below
                                                // receives it.
                                                Identifier key = NewUniqueKey(RegistryBase.DefaultRegistry);
                                                Identifier componentRow = null;
                                                Identifier component;

                                                // Only values that start with a drive path, where
                                                // ":\" sits at index 1 as in "C:\x", are linked to
                                                // components.
                                                if (tab3.Contains(":\\") && tab3.IndexOf(":\\") == 1)
                                                {
                                                    // Multi-string parts (joined by "[~]") or ';' lists
                                                    // are split, and each part that holds a drive path
                                                    // is resolved on its own. The last part that
                                                    // resolves to a real component becomes the row's
                                                    // component.
                                                    if (tab3.Contains("[~]") || tab3.Contains(";"))
                                                    {
                                                        // Example: "C:\a.dll[~]D:\b.dll" first takes
                                                        // "C:\a.dll" and leaves "D:\b.dll" with isEnd set.
                                                        // The next round clears tmpTab3 and resolves
                                                        // "D:\b.dll" through path1, which the previous round
                                                        // set to the tail.
                                                        string path1 = "";
                                                        bool isEnd = false;
                                                        // Starts at the default, so a list in which no part
                                                        // resolves to a real component leaves the row on
                                                        // DefaultComponentId.
                                                        component = RegistryBase.DefaultComponentId;
                                                        string tmpTab3 = tab3;
                                                        // After the last separator is consumed, tmpTab3
                                                        // holds the tail. The branch on isEnd clears it so
                                                        // the loop stops once that tail has been handled.
                                                        while (tmpTab3.Contains(":\\"))
                                                        {
                                                            // "[~]" is tested before ';', so a multi-string is
                                                            // cut at its entries first, and a ';' list inside
                                                            // the last entry is split in later rounds. Example:
                                                            // "C:\a[~]D:\b;E:\c" yields "C:\a", then "D:\b",
                                                            // then "E:\c".
                                                            if (tmpTab3.Contains("[~]"))
                                                            {
                                                                path1 = tmpTab3.Substring(0, tmpTab3.IndexOf("[~]"));
                                                                tmpTab3 = tmpTab3.Substring(path1.Length + 3);
                                                                if (!tmpTab3.Contains("[~]"))
                                                                {
                                                                    isEnd = true;
                                                                }
                                                            }
                                                            else if (tmpTab3.Contains(";"))
                                                            {
                                                                path1 = tmpTab3.Substring(0, tmpTab3.IndexOf(";"));
                                                                tmpTab3 = tmpTab3.Substring(path1.Length + 1);
                                                                if (!tmpTab3.Contains(";"))
                                                                {
                                                                    isEnd = true;
                                                                }
                                                            }
                                                            else if(isEnd)
                                                            {
                                                                tmpTab3 = "";
                                                            }
                                                            // A part without a drive path, such as a plain word
                                                            // in a ';' list, is passed over without any lookup.
                                                            if (path1.Contains(":\\"))
                                                            {
                                                                string tmpTab2 = path1;
                                                                // tmpTab2 comes back rewritten through the ref
                                                                // argument, and the next line puts that text in
                                                                // place of the original part inside tab2, the
                                                                // formatted value.
                                                                Identifier componentIdTmp = ComponentIdentifier(tab1, root1, ref tmpTab2, path1, key, compAttributes, ref componentRow);
                                                                tab2 = tab2.Replace(path1, tmpTab2);
                                                                if (componentIdTmp != RegistryBase.DefaultComponentId)
                                                                {
                                                                    component = componentIdTmp;
                                                                }
                                                            }
                                                            // path1 takes the remaining tail so that the isEnd
                                                            // round, which only clears tmpTab3, still resolves
                                                            // the last part.
                                                            path1 = tmpTab3;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A single leading path is looked up from tab3, and
                                                        // tab2 is rewritten in place through the ref
                                                        // argument. The loop below handles any drive path
                                                        // still left in it.
                                                        component = ComponentIdentifier(tab1, root1, ref tab2, tab3, key, compAttributes, ref componentRow);
                                                        // ComponentIdentifier is expected to rewrite every
                                                        // drive path in tab2 through the ref argument. If a
                                                        // path is not rewritten, this loop does not end.
                                                        while (tab2.Contains(":\\"))
                                                        {
                                                            Identifier componentRow2 = null;
                                                            // Takes everything from the drive letter onward,
                                                            // e.g. "x C:\a" gives "C:\a".
                                                            string tmpValue = tab2.Substring(tab2.IndexOf(":\\") - 1);
                                                            string tmpValue2 = tmpValue;
                                                            // Keeps the first real component, but still lets
                                                            // later paths fill componentRow2.
                                                            if (component != RegistryBase.DefaultComponentId)
                                                            {
                                                                ComponentIdentifier(tab1, root1, ref tmpValue2, RegistryStringValue(tmpValue2), key, compAttributes, ref componentRow2);
                                                            }
                                                            else
                                                            {
                                                                // component is still the default here, so the result
                                                                // for this later path may become the row's
                                                                // component.
                                                                component = ComponentIdentifier(tab1, root1, ref tmpValue2, RegistryStringValue(tmpValue2), key, compAttributes, ref componentRow2);
                                                            }
                                                            // componentRow keeps the first non-null row found,
                                                            // whether from the first lookup or from a later
                                                            // path; any later ones are not used.
                                                            if (componentRow2 != null && componentRow == null)
                                                            {
                                                                componentRow = componentRow2;
                                                            }
                                                            // tmpValue runs to the end of tab2, so the whole
                                                            // tail from that drive letter on is swapped for its
                                                            // rewritten form.
                                                            tab2 = tab2.Replace(tmpValue, tmpValue2);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (defVal.Contains(":\\") && defVal.IndexOf(":\\") == 1)
                                                    {
                                                        // defVal, the cleaned value name, is passed by ref,
                                                        // so any rewrite made there becomes the name stored
                                                        // on the row.
                                                        component = ComponentIdentifier(tab1, root1, ref defVal, defVal, key, compAttributes, ref componentRow);
                                                    }
                                                    else
                                                    {
                                                        component = RegistryBase.DefaultComponentId;
                                                    }
                                                    // Values without a leading drive path keep the
                                                    // default component unless the value name itself is
                                                    // a path.
                                                    tab2 = RemoveReservedSymbols(tab2, val_kind ==RegistryValueKind.MultiString);
                                                }

                                                Formatted formattedValue = new Formatted(tab2);

                                                // The indexer stores the row in this table under its
                                                // new key, so it is counted in Values from now on.
                                                RegistryRecord rr = base[key] =
                                                    new RegistryRecord(
                                                        key,
                                                        root1,
                                                        new RegPath(keyvalue),
                                                        new Formatted(defVal),
                                                        formattedValue,
                                                        component,
                                                        val_name,
                                                        realValue,
                                                        tab3,
                                                        compAttributes,
                                                        componentRow
                                                        );
                                                // The hash is cached on the row and used for the
                                                // duplicate check in ParseDouble.
                                                rr.HashCode = rr.GetHashCode();

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure stops the rest of this section; the rows added before it remain.
                _log.Error(
                    string.Format("{0}\n {1}\n {2}\n*************************************************************************\n", e.Message, tab1,
                                  e.StackTrace));
            }
        }

        /// <summary>
        /// Second pass, taking only the keys that the first pass's filter skipped, remapped to HKCR
        /// or HKCU.
        /// </summary>
        public void ParseDouble(XDocument document, string path)
        {
            // Needs _regs as set up by Parse; with a null set, the first value that is not a
            // Darwin descriptor throws at the duplicate check, and the catch ends the section.
            // tab1 is later replaced by the remapped path, which is what the catch logs.
            string tab1 = "";
            string val_name = "";
            RegistryValueKind val_kind = RegistryValueKind.String;
            ComponentAttributes compAttributes = ComponentAttributes.RegistryKeyPath;
            try
            {
                if (path.EndsWith("/ModifiedItems"))
                {
                    compAttributes = ComponentAttributes.RegistryKeyPath | ComponentAttributes.ComponentLocalOnly;
                }
                // Reads the same sections as ParseIt, so each key is seen by both passes but
                // handled by exactly one of them.
                IEnumerable<XElement> root = document.Root.XPathSelectElements(path);


                foreach (XElement regKeyRoot in root)
                {
                    foreach (XNode key1 in regKeyRoot.Nodes())
                    {
                        if (key1.NodeType == XmlNodeType.Element)
                        {
                            foreach (XNode regKeys in ((XElement)key1).Nodes())
                            {
                                // The same shape rules as in ParseIt apply: a key node that is not
                                // an element, or one without attributes, throws and ends the
                                // section.
                                tab1 = RegistryKeyValue(((XElement)regKeys).FirstAttribute.Value);
                                RegistryRoots root1 = (RegistryRoots)(-1);
                                string keyvalue = "";
                                // The prefixes are tested on the uppercase copy, but the cut is
                                // made on tab1. The two strings have the same length, so the fixed
                                // offsets below fit both.
                                string tmpTab = tab1.ToUpper();
                                // Class keys under HKLM or HKCU move to HKCR, and the listed
                                // system profiles under HKEY_USERS move to HKCU. All other
                                // HKEY_USERS keys are dropped.
                                if (tmpTab.StartsWith("HKEY_USERS") || tmpTab.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\") || 
                                    tmpTab.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\"))
                                {
                                    if (tmpTab.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\"))
                                    {
                                        // 36 is the length of
                                        // "HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\", so the rest of
                                        // the path follows "HKEY_CLASSES_ROOT\".
                                        tab1 = "HKEY_CLASSES_ROOT\\" + tab1.Substring(36);
                                    }
                                    else 
                                        if (tmpTab.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\"))
                                    {
                                        // 35 is the length of
                                        // "HKEY_CURRENT_USER\SOFTWARE\CLASSES\".
                                        tab1 = "HKEY_CLASSES_ROOT\\" + tab1.Substring(35);
                                    }
                                        else
                                            if(tmpTab.StartsWith("HKEY_USERS\\.DEFAULT\\") ||
                                                tmpTab.StartsWith("HKEY_USERS\\S-1-5-18\\") ||
                                                tmpTab.StartsWith("HKEY_USERS\\S-1-5-19\\") ||
                                                tmpTab.StartsWith("HKEY_USERS\\S-1-5-20\\"))
                                            {
                                                // 19 is the length of "HKEY_USERS\S-1-5-18", so the
                                                // trailing backslash is kept. For ".DEFAULT" the
                                                // length is 19 too, but the result keeps one extra
                                                // character "\".
                                                tab1 = "HKEY_CURRENT_USER" + tab1.Substring(19);
                                            }
                                            else
                                            {
                                                // Keys of any other HKEY_USERS profile, such as a
                                                // user's own SID, are dropped here and add no rows.
                                                continue;
                                            }
                                    // Root and key now come from the remapped path, so the live
                                    // registry is read from HKCR or HKCU and not from the key
                                    // named in the document. Example:
                                    // "HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.txt" is read as HKCR
                                    // ".txt".
                                    RegistryRootSet(tab1, ref keyvalue, ref root1);

                                    if (!IsRegKeyExcluded(tab1) && (regKeys.NodeType == XmlNodeType.Element))
                                    {
                                        foreach (XNode val in ((XElement)regKeys).Nodes())
                                        {
                                            string defVal = "";
                                            string val_type = "";

                                            if (((XElement)val).FirstAttribute.Name.LocalName.CompareTo("Name") == 0)
                                            {
                                                defVal = ((XElement)val).FirstAttribute.Value;
                                                val_name = defVal;
                                            }

                                            if (((XElement)val).FirstAttribute.NextAttribute.Name.LocalName.CompareTo("Type") == 0)
                                            {
                                                val_type = ((XElement)val).FirstAttribute.NextAttribute.Value;
                                            }

                                            string realValue = "";
                                            // Returns the formatted data and brings back the
                                            // cleaned name, raw data and kind, as in ParseIt.
                                            string tab2 = RegistryValueSet(tab1, ref defVal, val_type, keyvalue, root1, ref realValue, ref val_kind);

                                            if (!IsDarwinDescriptor(keyvalue, root1, defVal, val_kind, tab2))
                                            {
                                                // This probe row carries only root, key, name and
                                                // attributes. The duplicate check therefore assumes
                                                // RegistryRecord hashing ignores the remaining
                                                // fields, or treats nulls the same as the stored
                                                // rows.
                                                var tmp = new RegistryRecord(null, root1,
                                                                new RegPath(keyvalue),
                                                                null,
                                                                null,
                                                                null,
                                                                val_name,
                                                                null,
                                                                null,
                                                                compAttributes,
                                                                null
                                                                );
                                                // Only hash codes are compared, with no further
                                                // equality check, so any stored row with the same
                                                // hash suppresses this value, whatever its data.
                                                int key11 = tmp.GetHashCode();
                                                // remove duplicates
                                                if (!_regs.Contains(key11))
                                                {
                                                    string tab3 = RegistryStringValue(realValue);

                                                    Identifier key = NewUniqueKey(RegistryBase.DefaultRegistry);
                                                    Identifier componentRow = null;
                                                    Identifier component;

                                                    // The component linking from here on follows ParseIt
                                                    // step for step: split lists, a single leading path,
                                                    // or the value name as a fallback.
                                                    if (tab3.Contains(":\\") && tab3.IndexOf(":\\") == 1)
                                                    {
                                                        if (tab3.Contains("[~]") || tab3.Contains(";"))
                                                        {
                                                            string path1 = "";
                                                            bool isEnd = false;
                                                            // As in ParseIt, a list in which no part resolves
                                                            // keeps the default component.
                                                            component = RegistryBase.DefaultComponentId;
                                                            string tmpTab3 = tab3;
                                                            while (tmpTab3.Contains(":\\"))
                                                            {
                                                                if (tmpTab3.Contains("[~]"))
                                                                {
                                                                    path1 = tmpTab3.Substring(0, tmpTab3.IndexOf("[~]"));
                                                                    tmpTab3 = tmpTab3.Substring(path1.Length + 3);
                                                                    if (!tmpTab3.Contains("[~]"))
                                                                    {
                                                                        isEnd = true;
                                                                    }
                                                                }
                                                                else if (tmpTab3.Contains(";"))
                                                                {
                                                                    path1 = tmpTab3.Substring(0, tmpTab3.IndexOf(";"));
                                                                    tmpTab3 = tmpTab3.Substring(path1.Length + 1);
                                                                    if (!tmpTab3.Contains(";"))
                                                                    {
                                                                        isEnd = true;
                                                                    }
                                                                }
                                                                else if (isEnd)
                                                                {
                                                                    tmpTab3 = "";
                                                                }
                                                                if (path1.Contains(":\\"))
                                                                {
                                                                    string tmpTab2 = path1;
                                                                    Identifier componentIdTmp = ComponentIdentifier(tab1, root1, ref tmpTab2, path1, key, compAttributes, ref componentRow);
                                                                    tab2 = tab2.Replace(path1, tmpTab2);
                                                                    if (componentIdTmp != RegistryBase.DefaultComponentId)
                                                                    {
                                                                        component = componentIdTmp;
                                                                    }
                                                                }
                                                                path1 = tmpTab3;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The single path is resolved from tab3, and tab2 is
                                                            // rewritten in place until no drive path is left in
                                                            // it.
                                                            component = ComponentIdentifier(tab1, root1, ref tab2, tab3, key, compAttributes, ref componentRow);
                                                            while (tab2.Contains(":\\"))
                                                            {
                                                                Identifier componentRow2 = null;
                                                                string tmpValue = tab2.Substring(tab2.IndexOf(":\\") - 1);
                                                                string tmpValue2 = tmpValue;
                                                                if (component != RegistryBase.DefaultComponentId)
                                                                {
                                                                    ComponentIdentifier(tab1, root1, ref tmpValue2, RegistryStringValue(tmpValue2), key, compAttributes, ref componentRow2);
                                                                }
                                                                else
                                                                {
                                                                    component = ComponentIdentifier(tab1, root1, ref tmpValue2, RegistryStringValue(tmpValue2), key, compAttributes, ref componentRow2);
                                                                }
                                                                // Keeps the first non-null component row, as ParseIt
                                                                // does.
                                                                if (componentRow2 != null && componentRow == null)
                                                                {
                                                                    componentRow = componentRow2;
                                                                }
                                                                tab2 = tab2.Replace(tmpValue, tmpValue2);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (defVal.Contains(":\\") && defVal.IndexOf(":\\") == 1)
                                                        {
                                                            component = ComponentIdentifier(tab1, root1, ref defVal, defVal, key, compAttributes, ref componentRow);
                                                        }
                                                        else
                                                        {
                                                            component = RegistryBase.DefaultComponentId;
                                                        }
                                                        // MultiString values keep their reserved symbols
                                                        // here, unlike in ParseIt.
                                                        if (val_kind != RegistryValueKind.MultiString)
                                                        {
                                                            // Inside this branch the second argument is always
                                                            // false.
                                                            tab2 = RemoveReservedSymbols(tab2, val_kind == RegistryValueKind.MultiString);
                                                        }
                                                    }

                                                    Formatted formattedValue = new Formatted(tab2);

                                                    // Stored in the table like the rows from ParseIt,
                                                    // with its hash cached for the check above.
                                                    RegistryRecord rr = base[key] =
                                                        new RegistryRecord(
                                                            key,
                                                            root1,
                                                            new RegPath(keyvalue),
                                                            new Formatted(defVal),
                                                            formattedValue,
                                                            component,
                                                            val_name,
                                                            realValue,
                                                            tab3,
                                                            compAttributes,
                                                            componentRow
                                                        );
                                                    rr.HashCode = rr.GetHashCode();
                                                    // Recorded so that a later duplicate within the same
                                                    // pass is skipped too.
                                                    _regs.Add(rr.HashCode);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(
                    string.Format("{0}\n {1}\n {2}\n*************************************************************************\n", e.Message, tab1,
                                  e.StackTrace));
            }
        }

        // Get Value sata accroding Regzkey
        public string RegistryValueSet(string regkey, ref string value_name, string value_type, string key, RegistryRoots root, ref string realValue, ref RegistryValueKind val_kind)
        {
            // Holds the formatted result. It stays empty when the root is not one of the four
            // mapped ones, when the key is missing or when the value is absent.
            string tmpString = "";

            // "@" denotes the key's default value, which has an empty name.
            if (value_name.CompareTo("@") == 0)
            {
                value_name = string.Empty;
            }
            else
            {
                value_name = value_name.Replace("\"", "");
                // Has no effect after the line above has removed every quote.
                value_name = value_name.Replace('"', ' ');
                value_name = value_name.Trim();
            }


            RegistryKey root1;
            // Only the four predefined roots are mapped. Any other RegistryRoots value, including
            // the -1 sentinel, means no lookup at all.
            switch (root)
            {
                case RegistryRoots.HKCR:
                    root1 = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case RegistryRoots.HKCU:
                    root1 = Microsoft.Win32.Registry.CurrentUser;
                    break;
                case RegistryRoots.HKLM:
                    root1 = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case RegistryRoots.HKU:
                    root1 = Microsoft.Win32.Registry.Users;
                    break;
                default:
                    root1 = null;
                    break;
            }

            if (root1 != null)
            {
                // A key missing from the registry gives null, and tmpString stays empty.
                using (RegistryKey tmpRegKey = root1.OpenSubKey(key))
                {
                    // LINQ Contains compares the names exactly, including case, so a name that
                    // differs only in case counts as absent.
                    if (tmpRegKey != null && tmpRegKey.GetValueNames().Contains(value_name))
                    {
                        val_kind = tmpRegKey.GetValueKind(value_name);

                        switch (tmpRegKey.GetValueKind(value_name))
                        {
                            case RegistryValueKind.Binary:
                                StringBuilder sb = new StringBuilder();
                                // Example: an empty binary value gives "#x" with an empty
                                // realValue.
                                byte[] buf = (byte[])tmpRegKey.GetValue(value_name);

                                for (int y = 0; y < buf.Length; y++)
                                {
                                    // Lowercase hex, two digits per byte, e.g. {0x0A, 0xFF} gives
                                    // "#x0aff".
                                    sb.Append(buf[y].ToString("x2"));
                                }

                                tmpString = "#x" + sb.ToString();
                                realValue = sb.ToString();
                                break;

                            case RegistryValueKind.DWord:
                                // A DWORD 5 becomes "#5"; "#" marks an integer in the Registry
                                // table.
                                tmpString = "#" + tmpRegKey.GetValue(value_name);
                                // realValue holds the plain number without '#', e.g. "5" beside
                                // the formatted "#5".
                                realValue = ((int)tmpRegKey.GetValue(value_name)).ToString();
                                break;

                            case RegistryValueKind.QWord:
                                // Example: QWORD 10 gives "#10" and realValue "10".
                                tmpString = "#" + tmpRegKey.GetValue(value_name);
                                realValue = ((long)tmpRegKey.GetValue(value_name)).ToString();
                                break;

                            case RegistryValueKind.ExpandString:
                                // "#%" marks an expandable string.
                                tmpString = "#%" + (string)tmpRegKey.GetValue(value_name);
                                // GetValue without options returns the text with environment
                                // variables already expanded, so both the formatted text and
                                // realValue hold the expanded form.
                                realValue = (string)tmpRegKey.GetValue(value_name);
                                break;

                            case RegistryValueKind.MultiString:
                                // Multi-strings get no prefix, and realValue is set to the same
                                // joined text.
                                string[] buf1 = (string[])tmpRegKey.GetValue(value_name);
                                for (int y = 0; y < buf1.Length; y++)
                                {
                                    if (y != 0)
                                    {
                                        // "[~]" separates the entries of a multi-string, e.g.
                                        // {"a","b"} gives "a[~]b".
                                        tmpString += "[~]";
                                    }
                                    tmpString += buf1[y];
                                }
                                realValue = tmpString;
                                break;

                            default:
                                // Plain strings and any other kinds land here. Data that is not a
                                // string gives null; realValue then becomes empty, and the null is
                                // turned into empty below.
                                tmpString = tmpRegKey.GetValue(value_name) as string;
                                realValue = tmpString ?? String.Empty;
                                break;

                        }
                        tmpRegKey.Close();
                    }
                    // Closing a predefined root key is expected to have no effect.
                    root1.Close();
                }
            }
            if (tmpString == null)
            {
                tmpString = String.Empty;
            }
            else
            {
                // Quotes become spaces and the ends are trimmed in the formatted text only;
                // realValue keeps the data as read.
                tmpString = tmpString.Replace('"', ' ');
                tmpString = tmpString.Trim();

                // A string whose data begins with "#" gets an extra "#", so the installer does not
                // read it as a number; "##" is left as is.
                if (realValue.Length > 1 && realValue.StartsWith("#") && val_kind != RegistryValueKind.DWord
                    && val_kind != RegistryValueKind.QWord && val_kind != RegistryValueKind.Binary &&
                    realValue.Substring(1).StartsWith("#") == false && (tmpString.StartsWith("##") == false))
                {
                    // Example: a string value "#abc" gives "##abc", while "##abc" and a lone "#"
                    // stay as they are.
                    tmpString = "#" + tmpString;
                }
            }
            return tmpString;
        }
    }
}
