/*
 * Builds IniFile table rows from an XML capture whose root holds INIFileSystem elements with File
 * entries, each carrying Section lines. Each INI file gets a new directory, a component, and an
 * HKLM registry value under DummyKey that serves as the component key path. Each line becomes a
 * CreateLine record in that component. Keys or values that match the patterns in PropertyBase are
 * moved into new properties, so the line refers to them through brackets instead of holding the
 * literal text.
 */
using BusinessLayer.Tables.Core.Property;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies
{
    internal class AppDeployIniFileParseStrategy : IniFileBase, IIniFileParseStrategy
    {
        #region IIniFileParseStrategy Members

        public void Parse(XDocument document)
        {
            // A document with no root yields no rows.
            if (document.Root == null)
            {
                return;
            }

            // The query is deferred and reads attributes through .Value, so a File without Name,
            // or a Section without Name, Key or Value, throws when the loop below reaches it.
            var iniFiles = from ini in document.Root.Elements("INIFileSystem").Descendants("File")
                           select new IniFileInfo
                                      {
                                          Path = ZlpPathHelper.GetDirectoryPathNameFromFilePath(ini.Attribute("Name").Value),
                                          FileName = ZlpPathHelper.GetFileNameFromFilePath(ini.Attribute("Name").Value),
                                          Sections = from section in ini.Elements("Section")
                                                     select new SectionInfo
                                                                {
                                                                    Name =
                                                                        new Formatted(section.Attribute("Name").Value),
                                                                    Key = new Formatted(section.Attribute("Key").Value),
                                                                    Value =
                                                                        new Formatted(section.Attribute("Value").Value)
                                                                }
                                      };
            foreach (var ini in iniFiles)
            {
                // The repackager's own INI file, matched case-insensitively, is not carried over.
                if (ini.FileName.ToLower() == "appdeployrepackager.ini")
                {
                    continue;
                }

                var directoryKey = DB.Directory.AddRecord(ini.Path);

                var componentKey = DB.Component.AddRecord(ini.FileName, directoryKey, new Identifier(ini.FileName, false));

                // The value name is the INI file name with data "1"; the two lines that follow
                // mark the component RegistryKeyPath and make this value its key path.
                var registryKey = DB.Registry.AddRecord(RegistryRoots.HKLM, DummyKey, ini.FileName, "1", componentKey);
                DB.Component[componentKey].Attributes = MSILayer.ComponentAttributes.RegistryKeyPath;
                DB.Component[componentKey].KeyPath = registryKey;

                foreach (var section in ini.Sections)
                {
                    var key = section.Key;
                    var value = section.Value;

                    // The value of a key that matches a pattern is moved into a new property, and the INI line
                    // refers to it through "[PROPERTY]".
                    foreach (var pattern in PropertyBase.keyPatterns)
                    {
                        if (pattern.Match(section.Key.ToString()).Success)
                        {
                            // Example: ProductName "App", section "Settings" and key "Server" give
                            // "App_SettingsServer", which is upper-cased to "APP_SETTINGSSERVER"
                            // before NewUniqueKey makes it unique; names over 72 characters are
                            // cut to 70.
                            var propertyKey = string.Format("{0}_{1}{2}", DB.Property["ProductName"].Value, section.Name, section.Key);
                            if (propertyKey.Length > 72)
                            {
                                propertyKey = propertyKey.Substring(0, 70);
                            }
                            var newPropertyKey = NewUniqueKey(propertyKey.ToUpper());
                            // Add the to be replaced as a property instead of hard-coding it
                            DB.Property.AddRecord(newPropertyKey, section.Value.ToString());
                            value = new Formatted(string.Format("[{0}]", newPropertyKey));
                            break;
                        }
                    }

                    // The value check runs even when the key check matched, so a line matching
                    // both lists adds two properties and ends up referring to the second.
                    foreach (var pattern in PropertyBase.valuePatterns)
                    {
                        if (pattern.Match(section.Value.ToString()).Success)
                        {
                            var propertyKey = string.Format("{0}_{1}{2}", DB.Property["ProductName"].Value, section.Name, section.Key);
                            if (propertyKey.Length > 72)
                            {
                                propertyKey = propertyKey.Substring(0, 70);
                            }
                            var newPropertyKey = NewUniqueKey(propertyKey.ToUpper());
                            // Add the to be replaced as a property instead of hard-coding it
                            DB.Property.AddRecord(newPropertyKey, section.Value.ToString());
                            // Only the first matching pattern in each list is applied; a value
                            // match sets the property from the value and replaces the value.
                            value = new Formatted(string.Format("[{0}]", newPropertyKey));
                            break;
                        }
                    }

                    // Each line gets its own IniFile key derived from the file name, while all
                    // lines of one file share the component and its directory.
                    var complexFileName = ShortNamesHelper.GetComplexFileName(ini.FileName, (string)directoryKey);
                    // The key and value after replacement go into the Key and Value columns.
                    var rec = new IniFileRecord(NewUniqueKey(ini.FileName), complexFileName, DB.Component[componentKey].Directory, section.Name, RemoveReservedSymbols(key.ToString()), RemoveReservedSymbols(value.ToString()), IniFileActions.CreateLine, componentKey);
                    // Stored through the indexer under the new unique key.
                    base[rec.IniFile] = rec;
                }
            }
        }

        #endregion
    }
}
