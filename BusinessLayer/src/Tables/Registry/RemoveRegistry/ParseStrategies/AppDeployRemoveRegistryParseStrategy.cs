/*
 * Turns the DeletedItems section of a capture document into RemoveRegistry rows, one per value
 * element under each key; a key with no value elements adds nothing. Parse walks section, group,
 * key and value elements. For each key it resets the shared root and key fields and lets
 * RegistryRootSet fill them from the path, and every value row of that key reads them. All rows
 * point at one "RemoveRegistry" component. That component is created on first use, with an HKLM
 * row under Software\[Manufacturer]\[ProductName]\RemoveRegistry as its key path.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using BusinessLayer.Tables.Interfaces;
using log4net;
using Microsoft.Win32;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies
{
    /// <summary>
    /// Records the keys and values in DeletedItems as RemoveRegistry rows, all owned by the single
    /// "RemoveRegistry" component.
    /// </summary>
    internal class AppDeployRemoveRegistryParseStrategy : RemoveRegistryBase, IRemoveRegistryParseStrategy, IParseStrategy
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Key path below the root, written by RegistryRootSet and read by Parse for every value
        /// row of the current key.
        /// </summary>
        private string key;
        private RegistryRoots root;

        public void Parse(XDocument document)
        {
            string tab1 = "";
            if (document.Root != null)
            {
                try
                {
                    // This local variable named root shadows the field, which is why the field is
                    // written as this.root below.
                    var root = document.Root.XPathSelectElements("./RegistrySystem/DeletedItems");
                    foreach (XElement regKeyRoot in root)
                    {
                        foreach (XNode key1 in regKeyRoot.Nodes())
                        {
                            if (key1.NodeType == XmlNodeType.Element)
                            {
                                foreach (XNode key2 in ((XElement)key1).Nodes())
                                {
                                    // Unlike the registry import, the key path goes through
                                    // RegistryStringValue, so it is trimmed like a file path.
                                    tab1 = RegistryStringValue(((XElement)key2).FirstAttribute.Value);

                                    // Reset for each key; a root other than HKCR, HKLM or HKCU
                                    // stays at -1 with an empty key.
                                    this.root = (RegistryRoots) (-1);
                                    key = "";
                                    // Example: "HKEY_LOCAL_MACHINE\Software\Foo" sets root to HKLM
                                    // and key to "Software\Foo".
                                    RegistryRootSet(tab1);

                                    if (key2.NodeType == XmlNodeType.Element)
                                    {
                                        foreach (XNode key3 in ((XElement)key2).Nodes())
                                        {
                                            // Reset for every value, so a value element whose
                                            // first attribute is not Name gets an empty name
                                            // rather than the previous one.
                                            string val_name = "";

                                            if (((XElement)key3).FirstAttribute.Name.LocalName.CompareTo("Name") == 0)
                                            {
                                                val_name = ((XElement)key3).FirstAttribute.Value;
                                            }

                                            // "@" stands for the key's default value, which has an
                                            // empty name.
                                            if (val_name.CompareTo("@") == 0)
                                            {
                                                val_name = string.Empty;
                                            }
                                            else
                                            {
                                                // Only quotes are removed here; the name is not
                                                // trimmed.
                                                val_name = val_name.Replace("\"", "");
                                            }

                                            // Each row gets a new key built from the "registry_"
                                            // prefix.
                                            Identifier tmp = NewUniqueKey(DefaultRegistry);

                                            Identifier component = new Identifier("RemoveRegistry", false);

                                            // The component and its key path row are created once.
                                            // An existing marker value under the product's
                                            // RemoveRegistry key is reused as the key path.
                                            if (!DB.Component.ContainsKey(component))
                                            {
                                                Identifier reg = null;
                                                var m1 = new RegPath("Software\\[Manufacturer]\\[ProductName]\\RemoveRegistry");
                                                bool f = false;
                                                var records = DB.Registry.Values.Where(
                                                    record =>
                                                    record.Root == RegistryRoots.HKLM &&
                                                    record.Key == m1);
                                                foreach (var record in records)
                                                {
                                                    reg = record.Registry;
                                                    f = true;
                                                    break;
                                                }
                                                if (!f)
                                                {
                                                    reg = DB.Registry.AddRecord(RegistryRoots.HKLM,
                                                                                "Software\\[Manufacturer]\\[ProductName]\\RemoveRegistry",
                                                                                "RemoveRegistry", "Virtual", component);
                                                }
                                                if (!DB.Component.ContainsKey(component))
                                                {

                                                    // The component is placed in TARGETDIR with the
                                                    // marker registry row found or added above as its
                                                    // key path.
                                                    component = DB.Component.AddRecord("RemoveRegistry",
                                                                                       new Identifier("TARGETDIR",
                                                                                                      false),
                                                                                       reg);
                                                    DB.Component[component].Attributes = ComponentAttributes.RegistryKeyPath;
                                                }
                                            }
                                            this[tmp] =
                                                new RemoveRegistryRecord(
                                                    tmp,
                                                    this.root, new RegPath(key), new Formatted(val_name),
                                                    component);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // One try block covers the whole section, so the first failure ends it while
                    // rows stored before it remain; no stack trace is logged here.
                    _log.Error(
                        string.Format("{0}\n {1}\n*************************************************************************\n", e.Message, tab1));
                }
            }
        }

        /// <summary>
        /// Only the first occurrence of the root prefix is expected, but Replace removes every
        /// occurrence of it in the path.
        /// </summary>
        private void RegistryRootSet(string value)
        {
            // StartsWith is case-sensitive, so a root written in another case is not matched and
            // the fields keep their reset values.
            if (value.StartsWith("HKEY_CLASSES_ROOT"))
            {
                root = RegistryRoots.HKCR;
                key = value.Replace(@"HKEY_CLASSES_ROOT\", "");
            }
            else if (value.StartsWith("HKEY_LOCAL_MACHINE"))
            {
                root = RegistryRoots.HKLM;
                key = value.Replace(@"HKEY_LOCAL_MACHINE\", "");
            }
            else if (value.StartsWith("HKEY_CURRENT_USER"))
            {
                root = RegistryRoots.HKCU;
                key = value.Replace(@"HKEY_CURRENT_USER\", "");
            }
        }
    }
}
