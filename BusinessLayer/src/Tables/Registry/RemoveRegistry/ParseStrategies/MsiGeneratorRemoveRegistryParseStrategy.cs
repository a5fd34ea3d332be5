/*
 * Turns registry keys and values that the source XML marks with incl="1" and si="1" into
 * RemoveRegistry rows, stored through this class's indexer. Parse makes two passes over the
 * registry element. The first handles keys, and only the topmost selected key of a selected
 * subtree gets a whole-key row. The second handles single values whose key is not being removed
 * whole. Each candidate is first offered to the ODBC tables and skipped when their delete call
 * returns true, and matching Registry rows may be deleted under UpdateRegistry. For packages other
 * than transforms, a marker registry value and a shared component are created on demand, and every
 * added row refers to that component.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies
{
    class MsiGeneratorRemoveRegistryParseStrategy : RemoveRegistryBase, IRemoveRegistryParseStrategy
    {
        #region Fields

        #endregion

        #region Public Methods

        /// <summary>
        /// Adding additional items to RemoveRegistry from source registry
        /// without value (Values)
        /// </summary>
        /// <param name="document">Source document.</param>
        public void Parse(XDocument document)
        {
            // Without a root there is nothing to read, so the method returns without adding any
            // rows.
            if (document.Root == null)
            {
                return;
            }

            // get included and required nodes
            var nodes =
                document.Root.Element("registry").Descendants("key").Where(element =>
                    {
                        // A key qualifies only when both attributes are present and equal "1". A
                        // missing attribute excludes it.
                        var si = element.Attribute("si");
                        var incl = element.Attribute("incl");

                        return incl != null && incl.Value == "1" && si != null && si.Value == "1";
                    });


            foreach (var node in nodes)
            {
                var path = node.Attribute("path");
                if (path != null)
                {
                    // Rebuilds the full path by joining the path attributes of this key and every
                    // enclosing key, outermost first, after trimming trailing backslashes. For
                    // example, an outer "HKEY_LOCAL_MACHINE\" and an inner "Software\Foo" give
                    // "HKEY_LOCAL_MACHINE\Software\Foo". Every enclosing key element must carry a
                    // path attribute.
                    var k = string.Join("\\", node
                            .AncestorsAndSelf("key")
                            .Select(e => e.Attribute("path").Value.TrimEnd('\\'))
                            .Reverse()
                            .ToArray());

                    MSILayer.RegistryRoots root;
                    // key is the path without its hive prefix and root is the hive, as split by
                    // SetRoot.
                    var key = SetRoot(k, out root);

                    // Skips keys whose parent key is itself selected (si="1"), so a selected
                    // subtree yields a single row at its top. A parent with no si attribute, such
                    // as the registry element, counts as not selected.
                    var si = node.Parent.Attribute("si");
                    if (si == null || si.Value != "1")
                    {
                        // n is the last path segment, e.g. "Foo" for
                        // "HKEY_LOCAL_MACHINE\Software\Foo". With no backslash, LastIndexOf gives
                        // -1 and n is the whole path.
                        var n = k.Substring(k.LastIndexOf('\\') + 1);
                        var s = DefaultRegistry + n;

                        // Caps the seed for the row identifier at 70 characters before
                        // NewUniqueKey makes it unique.
                        if (s.Length > 70) s = s.Substring(0, 70);
                        var id = NewUniqueKey(s);
                        // All rows added here share one component identifier, "RemoveRegistry". f
                        // stays null unless the marker registry value is added below.
                        var i = new Identifier("RemoveRegistry");
                        Identifier f = null;
                        // Drops "\Wow6432Node" only for the ODBC tests, so
                        // "SOFTWARE\Wow6432Node\ODBC\ODBC.INI\Src" matches the same prefixes as
                        // its 64-bit form. The row itself keeps key unchanged.
                        var p = Regex.Replace(key, @"\\Wow6432Node", string.Empty, RegexOptions.IgnoreCase);

                        // A key under ODBCINST.INI names a driver, and one under ODBC.INI names a
                        // data source. When the ODBC table's delete call returns true, no
                        // RemoveRegistry row is written for this key.
                        if(p.StartsWith(@"software\odbc\odbcinst.ini\", StringComparison.InvariantCultureIgnoreCase)
                            && DB.ODBCDriver.DeleteODBCDriver(n))
                        {
                            continue;
                        }
                        if (p.StartsWith(@"software\odbc\odbc.ini\", StringComparison.InvariantCultureIgnoreCase)
                            && DB.ODBCDataSource.DeleteODBCDataSource(n))
                        {
                            continue;
                        }

                        // With UpdateRegistry applied, Registry rows on the same hive with exactly
                        // this key (case-insensitive) are deleted. Values in subkeys are not
                        // matched here.
                        if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                        {
                            var regs = DB.Registry.Values
                                .Where(record => record.Root == root &&
                                                ((UniqueIdentifier)record.Key).ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase));

                            foreach (var reg in regs)
                            {
                                DB.Registry.DeleteRegistry(reg);
                            }
                        }

                        // RemoveRegistry rows are added only when the package is not a transform
                        // (Mst).
                        if (DB.PackageType != PackageType.Mst)
                        {
                            // Looks for the HKLM marker value named RemoveRegistry under
                            // Software\[Manufacturer]\[ProductName]\RemoveRegistry, matching key
                            // and name case-insensitively.
                            var reg =
                                DB.Registry.Values.Any(
                                    record => record.Root == RegistryRoots.HKLM
                                              && ((UniqueIdentifier)record.Key).ToString().Equals(
                                                  @"Software\[Manufacturer]\[ProductName]\RemoveRegistry",
                                                  StringComparison.InvariantCultureIgnoreCase)
                                              && ((UniqueIdentifier)record.Name).ToString().Equals("RemoveRegistry",
                                                  StringComparison.InvariantCultureIgnoreCase));
                            if (!reg)
                            {
                                // Adds the marker value with data "1" in component i. Its
                                // identifier, held in f, becomes the component's key path below.
                                f =
                                    DB.Registry.AddRecord(RegistryRoots.HKLM,
                                        @"Software\[Manufacturer]\[ProductName]\RemoveRegistry", "RemoveRegistry", "1", i);
                            }

                            // Creates the shared component under TARGETDIR once, and later keys
                            // reuse it through i. If the component already exists, f is not used.
                            if (!DB.Component.ContainsKey(i))
                            {
                                i = DB.Component.AddRecord("RemoveRegistry",
                                    Identifier.TARGETDIR, f);
                                DB.Component.AddedRecord.Attributes = ComponentAttributes.RegistryKeyPath;
                            }

                            // A name of "-" makes Windows Installer remove the whole key,
                            // including its values and subkeys.
                            this[id] = new RemoveRegistryRecord(id, root, key, "-", i);
                        }
                    }
                }
            }

            // Second pass: selected values whose parent key has an si attribute other than "1",
            // that is, values whose key is not being removed whole. A parent with no si attribute
            // excludes the value.
            var enabledValues = document.Root.Element("registry")
                .Descendants("value").Where(element =>
                {
                    var incl = element.Attribute("incl");
                    var si = element.Attribute("si");
                    var parentSi = element.Parent.Attribute("si");

                    return incl != null && incl.Value == "1" && si != null && si.Value == "1" &&
                        (parentSi != null && parentSi.Value != "1");
                });

            foreach (var value in enabledValues)
            {
                var path = value.Parent.Attribute("path");
                if (path != null)
                {
                    // Builds the key path from the parent key chain, as in the first pass.
                    var k = string.Join("\\", value.Parent
                        .AncestorsAndSelf("key")
                        .Select(e => e.Attribute("path").Value.TrimEnd('\\'))
                        .Reverse()
                        .ToArray());

                    MSILayer.RegistryRoots root;
                    var key = SetRoot(k, out root);

                    var si = value.Attribute("si");
                    var incl = value.Attribute("incl");
                    if (si != null && si.Value == "1" && incl != null && incl.Value == "1")
                    {
                        var nameAttribute = value.Attribute("name");
                        if (nameAttribute != null)
                        {
                            // n is the last key segment. For ODBC keys it names the driver or data
                            // source that owns the value.
                            var n = k.Substring(k.LastIndexOf("\\") + 1);
                            var s = DefaultRegistry + n;

                            if (s.Length > 70) s = s.Substring(0, 70);
                            var id = NewUniqueKey(s);

                            // The name "@" becomes the empty name, and double quotes are removed,
                            // so "\"Driver\"" becomes "Driver".
                            var regName = nameAttribute.Value == "@" ? string.Empty : nameAttribute.Value.Replace("\"", string.Empty);
                            var i = new Identifier("RemoveRegistry");
                            Identifier f = null;

                            var p = Regex.Replace(key, @"\\Wow6432Node", string.Empty, RegexOptions.IgnoreCase);
                            // ODBC values are checked in this order: attributes of a driver key,
                            // entries of the ODBC Drivers list, entries of the ODBC Data Sources
                            // list, then attributes of a data source key. A value under
                            // odbcinst.ini\ODBC Drivers first reaches the attribute check with n =
                            // "ODBC Drivers", and it reaches the driver-list check only when that
                            // call returns false.
                            if (p.StartsWith(@"software\odbc\odbcinst.ini\", StringComparison.InvariantCultureIgnoreCase)
                                && DB.ODBCAttribute.DeleteAttribute(n, regName))
                            {
                                continue;
                            }
                            if (p.Equals(@"software\odbc\odbcinst.ini\odbc drivers", StringComparison.InvariantCultureIgnoreCase)
                                && DB.ODBCDriver.DeleteODBCDriver(regName))
                            {
                                continue;
                            }
                            if (p.Equals(@"software\odbc\odbc.ini\odbc data sources", StringComparison.InvariantCultureIgnoreCase)
                                && DB.ODBCDataSource.DeleteODBCDataSource(regName))
                            {
                                continue;
                            }
                            if (p.StartsWith(@"software\odbc\odbc.ini\", StringComparison.InvariantCultureIgnoreCase)
                                && DB.ODBCSourceAttribute.DeleteAttribute(n, regName))
                            {
                                continue;
                            }

                            // Finds a Registry row with the same hive, key and name, all compared
                            // case-insensitively.
                            var dbRecord = DB.Registry.Values.FirstOrDefault(record => record.Root == root &&
                                              ((UniqueIdentifier)record.Key).ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase) &&
                                              ((UniqueIdentifier)record.Name).ToString().Equals(regName, StringComparison.InvariantCultureIgnoreCase));

                            // An existing row is deleted under UpdateRegistry and never gets a
                            // RemoveRegistry row, whether or not that option is applied.
                            if (dbRecord != null)
                            {
                                if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                                {
                                    DB.Registry.DeleteRegistry(dbRecord);
                                }
                            }
                            else if (DB.PackageType != PackageType.Mst)
                            {
                                // Unlike the key pass, this test matches the marker by key alone,
                                // using the culture-sensitive CompareTo, which distinguishes case.
                                var reg = DB.Registry.Values.Any(record => record.Root == RegistryRoots.HKLM
                                        && ((UniqueIdentifier)record.Key).ToString().CompareTo(@"Software\[Manufacturer]\[ProductName]\RemoveRegistry") == 0);
                                if (!reg)
                                {
                                    f = DB.Registry.AddRecord(RegistryRoots.HKLM,
                                        @"Software\[Manufacturer]\[ProductName]\RemoveRegistry", "RemoveRegistry", "1", i);
                                }

                                if (!DB.Component.ContainsKey(i))
                                {
                                    i = DB.Component.AddRecord("RemoveRegistry", Identifier.TARGETDIR, f);
                                    DB.Component.AddedRecord.Attributes = ComponentAttributes.RegistryKeyPath;
                                }

                                // The value's name goes in the Name column, so only that value is
                                // removed rather than the whole key.
                                this[id] = new RemoveRegistryRecord(id, root, key, regName, i);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sets the root.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="root">The root.</param>
        /// <returns></returns>
        private static string SetRoot(string key, out RegistryRoots root)
        {
            var sub = key;
            // root starts as -1 cast to RegistryRoots and sub as the whole path. Both stay that
            // way when no hive prefix matches, and prefixes are tested case-sensitively.
            root = (RegistryRoots)(-1);

            if (key.StartsWith("HKEY_CLASSES_ROOT"))
            {
                root = RegistryRoots.HKCR;
                // Replace removes every occurrence of the prefix with its backslash, e.g.
                // "HKEY_CLASSES_ROOT\.txt" gives ".txt". A bare "HKEY_CLASSES_ROOT" keeps its
                // text, though root is still set.
                sub = key.Replace(@"HKEY_CLASSES_ROOT\", string.Empty);
            }
            else if (key.StartsWith("HKEY_LOCAL_MACHINE"))
            {
                root = RegistryRoots.HKLM;
                sub = key.Replace(@"HKEY_LOCAL_MACHINE\", string.Empty);
            }
            else if (key.StartsWith("HKEY_CURRENT_USER"))
            {
                root = RegistryRoots.HKCU;
                sub = key.Replace(@"HKEY_CURRENT_USER\", string.Empty);
            }

            return sub;
        }

        #endregion
    }
}
