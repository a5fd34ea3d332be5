using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.Snapshots.Parsing;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using Microsoft.Win32;
using MSILayer;
using Tordadex.MsiEditor.Common;
using ZetaLongPaths;
using ScanState = BusinessLayer.Common.Configurations.SnapshotConfiguration.ScanState;

namespace BusinessLayer.Snapshots.Snapshots
{
    /// <summary>
    /// The sections of a snapshot (files, registry, environment variables, services, printers,
    /// network) and the steps of the compare that read the captured files again (ini and appended
    /// files, shortcuts, appended multi-strings, products).
    /// </summary>
    public partial class SnapshotManager
    {
        /// <summary>
        /// Separates the parts of a multi-string value as the snapshot stores it.
        /// </summary>
        private const string MultiStringSeparator = "[~]";

        #region Snapshot sections

        /// <summary>
        /// Lists every selected local drive into the "localdrives" section. A drive is listed from
        /// its root, so "C:" is walked as "C:\"; its element then carries the full path, and the
        /// folders directly under the root are checked against the relative exclusions. Each
        /// drive goes to Scanning and then Scanned, which the snapshot loop waits for.
        /// </summary>
        private static void CreateFiles(int snapshotId, XElement root)
        {
            Log.Debug("------> Start listing files");
            var localDrives = new XElement("localdrives");
            root.Add(localDrives);

            foreach (var drive in SnapshotConfiguration.LocalDrives.Where(drive => drive.IsSelected))
            {
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                drive.State = ScanState.Scanning;
                var driveRoot = drive.Name.EndsWith("\\") ? drive.Name : drive.Name + "\\";
                EnumFiles(driveRoot, localDrives, snapshotId, driveRoot);
                drive.State = ScanState.Complete;
            }
            Log.Debug("------> Files are listed.");
        }

        /// <summary>
        /// Lists every selected registry root into the "registry" section. A root is named as in
        /// the scan list, a hive with an optional key below it ("HKLM", "HKU\.DEFAULT"); its
        /// element carries the full key name, such as "HKEY_USERS\.DEFAULT", and the keys below
        /// carry their own names.
        /// </summary>
        private static void CreateRegistry(int snapshotId, XElement root)
        {
            Log.Debug("------> Start listing registry");
            var registry = new XElement("registry");
            root.Add(registry);

            foreach (var registryRoot in SnapshotConfiguration.RegistryRoots.Where(item => item.IsSelected))
            {
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                registryRoot.State = ScanState.Scanning;
                try
                {
                    string subKeyPath;
                    var hive = GetRegistryHive(registryRoot.Name, out subKeyPath);
                    if (hive == null)
                    {
                        Log.DebugFormat("{0} - unknown registry root", registryRoot.Name);
                    }
                    else if (string.IsNullOrEmpty(subKeyPath))
                    {
                        // The hive itself is shared by the whole process, so it is not closed.
                        EnumRegistry(hive, hive.Name, registry, snapshotId);
                    }
                    else
                    {
                        using (var key = hive.OpenSubKey(subKeyPath, RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            if (key != null)
                                EnumRegistry(key, key.Name, registry, snapshotId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex.Message + "\\n" + ex.StackTrace);
                }
                registryRoot.State = ScanState.Complete;
            }
            Log.Debug("------> Registry is listed.");
        }

        /// <summary>
        /// Lists the machine and the user environment variables into the "env_vars" section. The
        /// values are read from the registry without expanding them, so the snapshot keeps %VAR%
        /// references; a multi-string value is joined with ";". The value goes into a "case"
        /// element marked with the snapshot id and wrapped as "&lt;![CDATA[...]]&gt;" text, which is how
        /// the compare and the diff model read it.
        /// </summary>
        private static void CreateEnvVars(int snapshotId, XElement root)
        {
            Log.Debug("------> Start listing environment variables");
            var machine = new XElement("machine");
            var user = new XElement("user");
            root.Add(new XElement("env_vars", machine, user));

            EnumEnvVars(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", machine, snapshotId);
            EnumEnvVars(Registry.CurrentUser, "Environment", user, snapshotId);
            Log.Debug("------> Environment variables are listed.");
        }

        private static void CreateServices(int snapshotId, XElement root)
        {
            var services = new XElement("services");
            root.Add(services);
            EnumServices(snapshotId, services);
        }

        /// <summary>
        /// Lists the printers and the printer drivers that the "WQLPrinters" and
        /// "WQLPrinterDrivers" queries of the snapshot configuration return; without a query that
        /// part stays empty.
        /// </summary>
        private static void CreatePrinters(int snapshotId, XElement root)
        {
            var printers = new XElement("printers");
            root.Add(printers);

            EnumWmi("WQLPrinters", "printer", "Name", snapshotId, printers,
                    new[]
                        {
                            "isDefault", "Default", "deviceId", "DeviceID", "driverName", "DriverName", "pnpDeviceId", "PNPDeviceID",
                            "portName", "PortName", "printProcessor", "PrintProcessor", "serverName", "ServerName", "shareName", "ShareName"
                        });
            EnumWmi("WQLPrinterDrivers", "printer_driver", "Name", snapshotId, printers,
                    new[]
                        {
                            "configFile", "ConfigFile", "dataFile", "DataFile", "defaultDataType", "DefaultDataType", "driverPath", "DriverPath",
                            "dependentFiles", "DependentFiles", "filePath", "FilePath", "infName", "InfName", "monitorName", "MonitorName",
                            "startMode", "StartMode"
                        });
        }

        /// <summary>
        /// Lists the mapped network drives that the "WQLMappedNetworkDrives" query returns, each
        /// with the remote location it points to.
        /// </summary>
        private static void CreateNetworkDrives(int snapshotId, XElement root)
        {
            var drives = new XElement("mappedNetworkDrives");
            root.Add(drives);

            EnumWmi("WQLMappedNetworkDrives", "drive", "Name", snapshotId, drives, new[] { "location", "ProviderName" });
        }

        private static void CreateNetworkAdapters(int snapshotId, XElement root)
        {
            var network = new XElement("networkConnectionsAndAdapters");
            root.Add(network);
            EnumNetwork(snapshotId, network);
        }

        /// <summary>
        /// Maps a scan list name such as "HKLM" or "HKU\.DEFAULT" to its hive and the key path
        /// below it. Unknown hives give null.
        /// </summary>
        private static RegistryKey GetRegistryHive(string name, out string subKeyPath)
        {
            var separator = name.IndexOf('\\');
            var hiveName = separator < 0 ? name : name.Substring(0, separator);
            subKeyPath = separator < 0 ? string.Empty : name.Substring(separator + 1);

            switch (hiveName.ToUpperInvariant())
            {
                case "HKLM":
                    return Registry.LocalMachine;
                case "HKCU":
                    return Registry.CurrentUser;
                case "HKU":
                    return Registry.Users;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Adds a "key" element for the key, with its values and, below them, its subkeys. Keys
        /// that cannot be opened are left out, as are the rest of a key's subkeys once the
        /// snapshot is cancelled.
        /// </summary>
        private static void EnumRegistry(RegistryKey regKey, string keyName, XContainer parentElement, int snapshotId)
        {
            try
            {
                var keyElement = new XElement("key",
                                              new XAttribute("path", keyName),
                                              new XAttribute("id", keyName.ToLower()),
                                              new XAttribute("si", snapshotId)
                    );

                foreach (var valueName in regKey.GetValueNames())
                {
                    keyElement.Add(GetRegistryValue(snapshotId, regKey, valueName));
                }

                foreach (var subKeyName in regKey.GetSubKeyNames())
                {
                    if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                        break;

                    try
                    {
                        using (var subKey = regKey.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            if (subKey != null)
                                EnumRegistry(subKey, subKeyName, keyElement, snapshotId);
                        }
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        Log.Debug(ex.Message);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Log.Debug(ex.Message);
                    }
                }

                parentElement.Add(keyElement);
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message);
            }
        }

        private static void EnumEnvVars(RegistryKey hive, string keyPath, XContainer parentElement, int snapshotId)
        {
            try
            {
                using (var key = hive.OpenSubKey(keyPath, false))
                {
                    if (key == null)
                        return;

                    foreach (var name in key.GetValueNames().Where(name => !string.IsNullOrEmpty(name)))
                    {
                        var value = key.GetValue(name, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        var text = value is string[]
                                       ? string.Join(";", (string[])value)
                                       : Convert.ToString(value, CultureInfo.InvariantCulture);

                        parentElement.Add(new XElement("var",
                                                       new XAttribute("name", name),
                                                       new XAttribute("id", name.ToLower()),
                                                       new XAttribute("si", snapshotId),
                                                       new XElement("case",
                                                                    new XAttribute("si", snapshotId),
                                                                    string.Format("<![CDATA[{0}]]>", text))));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message + "\\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs the named query of the snapshot configuration and adds one element per object,
        /// with the name and id taken from nameProperty. attributeMap lists pairs of attribute
        /// name and object property; a missing property gives an empty attribute and an array is
        /// joined with ";". Without the query nothing is added.
        /// </summary>
        private static void EnumWmi(string queryName, string elementName, string nameProperty, int snapshotId, XContainer parentElement, string[] attributeMap)
        {
            try
            {
                var query = SnapshotConfiguration.WmiSelects.FirstOrDefault(wql => wql.Name.CompareTo(queryName) == 0);
                if (query == null)
                    return;

                var scope = new ManagementObjectSearcher(query.Select);
                foreach (var obj in scope.Get())
                {
                    var name = WmiText(obj, nameProperty);
                    if (string.IsNullOrEmpty(name))
                        continue;

                    var element = new XElement(elementName,
                                               new XAttribute("name", name),
                                               new XAttribute("id", name.ToLower()),
                                               new XAttribute("si", snapshotId));
                    for (int i = 0; i + 1 < attributeMap.Length; i += 2)
                    {
                        element.Add(new XAttribute(attributeMap[i], WmiText(obj, attributeMap[i + 1])));
                    }
                    parentElement.Add(element);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message + "\\n" + ex.StackTrace);
            }
        }

        private static string WmiText(ManagementBaseObject obj, string property)
        {
            object value;
            try
            {
                value = obj[property];
            }
            catch (ManagementException)
            {
                return string.Empty;
            }

            if (value == null)
                return string.Empty;
            if (value is string[])
                return string.Join(";", (string[])value);
            if (value is bool)
                return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Compare steps

        /// <summary>
        /// Lists the values of a changed ini file as "values" elements under its element, as
        /// IniFileParser writes them: the file as the first snapshot copied it against the file as
        /// it is now. Files larger than MaxIniFileSize are left as plain files. The file gets
        /// parsed="1" when values were found.
        /// </summary>
        private static void ParseIniFile(XElement file, string packageFile)
        {
            long size;
            var sizeAttribute = file.Attribute("size");
            if (sizeAttribute != null && long.TryParse(sizeAttribute.Value, out size) && size > SnapshotConfiguration.MaxIniFileSize)
                return;

            ParseTextFile(file, packageFile, "iniFile");
        }

        /// <summary>
        /// As ParseIniFile, for a file of the appended kind, such as a batch file, without the
        /// size limit.
        /// </summary>
        private static void ParseAppendedFile(XElement file, string packageFile)
        {
            ParseTextFile(file, packageFile, "appendedFile");
        }

        /// <summary>
        /// The old text is the copy the first snapshot made into the package folder (its "cp", or
        /// "cp1" when the file changed); the new text is the file itself. An added file has no old
        /// text and a removed one no new text, so all its entries show as added or deleted.
        /// </summary>
        private static void ParseTextFile(XElement file, string packageFile, string fileType)
        {
            try
            {
                var si = file.Attribute("si") != null ? file.Attribute("si").Value : string.Empty;
                var cp = file.Attribute("cp") != null ? file.Attribute("cp").Value : string.Empty;
                var cp1 = file.Attribute("cp1") != null ? file.Attribute("cp1").Value : string.Empty;

                string oldPath = string.Empty;
                string newPath = string.Empty;
                switch (si)
                {
                    case "1":
                        oldPath = CopiedFilePath(cp, packageFile);
                        break;
                    case "2":
                        newPath = cp;
                        break;
                    case "3":
                        oldPath = CopiedFilePath(cp1, packageFile);
                        newPath = cp;
                        break;
                }

                // Without a copy of either side there is nothing to compare.
                if (string.IsNullOrEmpty(oldPath) && string.IsNullOrEmpty(newPath))
                    return;

                IniFileParser.CompareIniFiles(oldPath, newPath, file, fileType);
                if (file.Elements("values").Any())
                    file.SetAttributeValue("parsed", 1);
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message + "\\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// A "cp" that is a GUID names the copy in the package folder; any other value is the path
        /// of the file itself, kept when the copy failed.
        /// </summary>
        private static string CopiedFilePath(string cp, string packageFile)
        {
            if (string.IsNullOrEmpty(cp))
                return string.Empty;

            Guid copyId;
            var path = Guid.TryParse(cp, out copyId) ? ZlpPathHelper.Combine(packageFile, cp) : cp;
            return ZlpIOHelper.FileExists(path) ? path : string.Empty;
        }

        /// <summary>
        /// A changed multi-string value whose new parts only add to the old ones, at the end or at
        /// the start, becomes an appended value: "app" is 2 when the parts were added at the end
        /// and 1 when they were added at the start, the added parts go into an "appended" element,
        /// encoded like the value, and "si" becomes 4. For example, old "a[~]b" and new
        /// "a[~]b[~]c" give app="2" and "c".
        /// </summary>
        private static void ParseMultistringAppended(XDocument diffFile)
        {
            var multiStringType = ((int)RegistryValueKind.MultiString).ToString(CultureInfo.InvariantCulture);
            var values = (from value in diffFile.Root.Descendants("value")
                          let si = value.Attribute("si")
                          let type = value.Attribute("type")
                          where si != null && si.Value == "3" && type != null && type.Value == multiStringType && value.Element("origin") != null
                          select value).ToList();

            foreach (var value in values)
            {
                var isEncoded = value.Attribute("enc") != null && value.Attribute("enc").Value == "1";
                var origin = value.Element("origin");
                var isOriginEncoded = origin.Attribute("enc") != null && origin.Attribute("enc").Value == "1";

                var newText = DecodeValue(string.Concat(value.Nodes().OfType<XText>().Select(text => text.Value).ToArray()), isEncoded);
                var oldText = DecodeValue(origin.Value, isOriginEncoded);
                if (string.IsNullOrEmpty(oldText))
                    continue;

                string appended;
                RegistryAppendType appendType;
                if (newText.StartsWith(oldText + MultiStringSeparator, StringComparison.Ordinal))
                {
                    appended = newText.Substring(oldText.Length + MultiStringSeparator.Length);
                    appendType = RegistryAppendType.StringAppendedToEnd;
                }
                else if (newText.EndsWith(MultiStringSeparator + oldText, StringComparison.Ordinal))
                {
                    appended = newText.Substring(0, newText.Length - oldText.Length - MultiStringSeparator.Length);
                    appendType = RegistryAppendType.StringAppendedToBegin;
                }
                else
                {
                    continue;
                }

                value.SetAttributeValue("si", 4);
                value.SetAttributeValue("app", (int)appendType);
                value.Add(new XElement("appended", isEncoded ? Convert.ToBase64String(Encoding.Unicode.GetBytes(appended)) : appended));
            }
        }

        private static string DecodeValue(string text, bool isEncoded)
        {
            return isEncoded ? Encoding.Unicode.GetString(Convert.FromBase64String(text)) : text;
        }

        /// <summary>
        /// Adds a "product" element for every program whose uninstall key the installation added,
        /// under one of the uninstall keys of SystemData.ProgramPropertyPath, with what the key
        /// tells of it: name, publisher, versions, language and, when the key is named by a GUID,
        /// the product code. The major and minor version come from VersionMajor and VersionMinor,
        /// else from DisplayVersion. Keys without a DisplayName are skipped. The first product
        /// names the diff file, e.g. "Example App.mgp".
        /// </summary>
        private static void SetProductAttributes(XElement root, ref string mgpFileName)
        {
            var registry = root.Element("registry");
            if (registry == null)
                return;

            var uninstallKeys = (from key in registry.Descendants("key")
                                 let keyPath = string.Join("\\", key.AncestorsAndSelf("key").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower()
                                 where SystemData.ProgramPropertyPath.Contains(keyPath)
                                 select key).ToList();

            bool isNamed = false;
            foreach (var productKey in uninstallKeys.SelectMany(key => key.Elements("key")).Where(key => key.Attribute("si") != null && key.Attribute("si").Value == "2"))
            {
                var name = RegistryValueText(productKey, "DisplayName");
                if (string.IsNullOrEmpty(name))
                    continue;

                var product = new XElement("product", new XAttribute("name", name));

                var publisher = RegistryValueText(productKey, "Publisher");
                if (publisher != null)
                    product.SetAttributeValue("publisher", publisher);

                var displayVersion = RegistryValueText(productKey, "DisplayVersion");
                if (displayVersion != null)
                    product.SetAttributeValue("displayversion", displayVersion);

                uint number;
                if (TryGetRegistryNumber(productKey, "Version", out number))
                    product.SetAttributeValue("version", number);

                var versionMatch = rxVersion.Match(displayVersion ?? string.Empty);
                if (TryGetRegistryNumber(productKey, "VersionMajor", out number))
                    product.SetAttributeValue("versionmajor", number);
                else if (versionMatch.Success)
                    product.SetAttributeValue("versionmajor", versionMatch.Groups["Major"].Value);

                if (TryGetRegistryNumber(productKey, "VersionMinor", out number))
                    product.SetAttributeValue("versionminor", number);
                else if (versionMatch.Success)
                    product.SetAttributeValue("versionminor", versionMatch.Groups["Minor"].Value);

                var language = RegistryValueText(productKey, "Language");
                if (language != null)
                    product.SetAttributeValue("language", language);

                var keyName = productKey.Attribute("path").Value;
                Guid productCode;
                if (keyName.StartsWith("{") && Guid.TryParse(keyName, out productCode))
                    product.SetAttributeValue("productcode", keyName);

                root.Add(product);

                if (!isNamed)
                {
                    var fileName = new string(name.Where(c => !System.IO.Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        mgpFileName = fileName + ".mgp";
                        isNamed = true;
                    }
                }
            }
        }

        /// <summary>
        /// The text of the named value of a key in the diff, decoded when it is encoded; null when
        /// the key has no such value. Names are compared without regard to case, as the registry
        /// does.
        /// </summary>
        private static string RegistryValueText(XElement key, string valueName)
        {
            var value = key.Elements("value").FirstOrDefault(element => element.Attribute("name") != null &&
                                                                        element.Attribute("name").Value.Equals(valueName, StringComparison.OrdinalIgnoreCase));
            if (value == null)
                return null;

            var isEncoded = value.Attribute("enc") != null && value.Attribute("enc").Value == "1";
            return DecodeValue(string.Concat(value.Nodes().OfType<XText>().Select(text => text.Value).ToArray()), isEncoded);
        }

        /// <summary>
        /// A DWORD is stored as signed decimal text, so a negative number is read back as its
        /// unsigned value.
        /// </summary>
        private static bool TryGetRegistryNumber(XElement key, string valueName, out uint number)
        {
            var text = RegistryValueText(key, valueName);
            int signedNumber;
            if (text != null && uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return true;
            if (text != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out signedNumber))
            {
                number = unchecked((uint)signedNumber);
                return true;
            }
            number = 0;
            return false;
        }

        /// <summary>
        /// Reads each shortcut of the diff and writes what it starts into a "shortcut" element
        /// below its file: target, working folder, icon ("path,index"), window style, arguments
        /// and, for a shortcut of an installed MSI, advertised="true". The icon is extracted into
        /// ico_files next to the diff file. A shortcut that cannot be read gets parsed="0", a read
        /// one parsed="1". Every shortcut is then checked against the exclusion options.
        /// </summary>
        private static void ParseShortcuts(IEnumerable<XElement> shortcuts, ShortcutExclusionOptions shortcutExclusionOptions, string snapshotDirPath, string diffFileName)
        {
            foreach (var element in shortcuts.ToList())
            {
                var shortcutPath = element.Attribute("cp") != null
                                       ? element.Attribute("cp").Value
                                       : ZlpPathHelper.Combine(string.Join("\\", element.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()), element.Attribute("name").Value);

                var info = ReadShortcut(shortcutPath);
                SetShortcutIncl(element, info.Target, shortcutExclusionOptions);

                if (!info.IsParsed)
                {
                    element.SetAttributeValue("parsed", 0);
                    continue;
                }

                var shortcut = new XElement("shortcut", new XAttribute("target", info.Target ?? string.Empty));
                if (!string.IsNullOrEmpty(info.WorkingDir))
                    shortcut.Add(new XAttribute("work_dir", info.WorkingDir));
                if (!string.IsNullOrEmpty(info.IconPath))
                    shortcut.Add(new XAttribute("icon_path", info.IconPath));
                if (!string.IsNullOrEmpty(info.WindowStyle))
                    shortcut.Add(new XAttribute("wnd_style", info.WindowStyle));
                if (!string.IsNullOrEmpty(info.IsAdvertized))
                    shortcut.Add(new XAttribute("advertised", info.IsAdvertized));

                int position = 1;
                foreach (var argument in SplitArguments(info.Arguments))
                {
                    shortcut.Add(new XElement("argument",
                                              new XAttribute("pos", position++),
                                              new XAttribute("value", argument.Key),
                                              new XAttribute("quotes", argument.Value ? 1 : 0)));
                }

                info.ExtractedIconPath = ExtractShortcutIcon(shortcutPath, diffFileName);
                if (!string.IsNullOrEmpty(info.ExtractedIconPath))
                    shortcut.Add(new XAttribute("icon_extracted", info.ExtractedIconPath));

                element.Add(shortcut);
                element.SetAttributeValue("parsed", 1);
            }
        }

        /// <summary>
        /// Reads a shortcut file through the Windows Script Host shell object. For an advertised
        /// shortcut of an installed MSI, Windows Installer gives the real target. Where neither can
        /// be asked, the shortcut stays unparsed.
        /// </summary>
        private static MsiShortcutTargetParseInfo ReadShortcut(string shortcutPath)
        {
            var info = new MsiShortcutTargetParseInfo { ShortcutPath = shortcutPath };
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    object shell = Activator.CreateInstance(shellType);
                    try
                    {
                        object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
                        try
                        {
                            info.Target = ShortcutProperty(link, "TargetPath");
                            info.Arguments = ShortcutProperty(link, "Arguments");
                            info.WorkingDir = ShortcutProperty(link, "WorkingDirectory");
                            info.IconPath = ShortcutProperty(link, "IconLocation");
                            info.Description = ShortcutProperty(link, "Description");
                            info.HotKey = ShortcutProperty(link, "Hotkey");
                            info.WindowStyle = ShortcutProperty(link, "WindowStyle");
                            info.IsParsed = true;
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(link);
                        }
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(shell);
                    }
                }

                var advertisedTarget = GetAdvertisedTarget(shortcutPath);
                if (!string.IsNullOrEmpty(advertisedTarget))
                {
                    info.Target = advertisedTarget;
                    info.IsAdvertized = "true";
                    info.IsParsed = true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(string.Format("Can not read shortcut '{0}': {1}", shortcutPath, ex.Message));
            }
            return info;
        }

        /// <summary>
        /// The key path of the component an advertised shortcut starts, as Windows Installer
        /// reports it for an installed product; null when the shortcut is not advertised or its
        /// component is not installed locally.
        /// </summary>
        private static string GetAdvertisedTarget(string shortcutPath)
        {
            // 38 characters hold a braced GUID, and one more the terminating null.
            var productCode = new StringBuilder(39);
            var featureId = new StringBuilder(39);
            var componentCode = new StringBuilder(39);
            if (MSIAPI.MsiGetShortcutTarget(shortcutPath, productCode, featureId, componentCode) != 0 || productCode.Length == 0)
                return null;

            int pathLength = 1024;
            var path = new StringBuilder(pathLength);
            if (MSIAPI.MsiGetComponentPath(productCode.ToString(), componentCode.ToString(), path, ref pathLength) != InstallState.LocalInstalled)
                return null;
            return path.ToString();
        }

        private static string ShortcutProperty(object link, string name)
        {
            var value = link.GetType().InvokeMember(name, BindingFlags.GetProperty, null, link, null);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits a command line at spaces outside double quotes; each part comes with whether it
        /// was quoted. For example, -a "x y" gives (-a, false) and (x y, true).
        /// </summary>
        private static List<KeyValuePair<string, bool>> SplitArguments(string arguments)
        {
            var result = new List<KeyValuePair<string, bool>>();
            if (string.IsNullOrEmpty(arguments))
                return result;

            var current = new StringBuilder();
            bool inQuotes = false, wasQuoted = false;
            foreach (var c in arguments)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    wasQuoted = true;
                }
                else if (c == ' ' && !inQuotes)
                {
                    if (current.Length > 0 || wasQuoted)
                        result.Add(new KeyValuePair<string, bool>(current.ToString(), wasQuoted));
                    current.Length = 0;
                    wasQuoted = false;
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.Length > 0 || wasQuoted)
                result.Add(new KeyValuePair<string, bool>(current.ToString(), wasQuoted));
            return result;
        }

        /// <summary>
        /// Saves the shortcut's icon as ico_files\&lt;name&gt;.ico next to the diff file and returns
        /// that path relative to the diff file's folder; empty when there is no diff folder or the
        /// icon cannot be had.
        /// </summary>
        private static string ExtractShortcutIcon(string shortcutPath, string diffFileName)
        {
            try
            {
                var diffFolder = string.IsNullOrEmpty(diffFileName) ? null : ZlpPathHelper.GetDirectoryPathNameFromFilePath(diffFileName);
                if (string.IsNullOrEmpty(diffFolder))
                    return string.Empty;

                var iconFolder = ZlpPathHelper.Combine(diffFolder, "ico_files");
                if (!ZlpIOHelper.DirectoryExists(iconFolder))
                    ZlpIOHelper.CreateDirectory(iconFolder);

                var iconName = FileSystemHelper.GetFileNameWithoutExtension(shortcutPath) + ".ico";
                if (Win32Api.ShortcutIconGet(shortcutPath, ZlpPathHelper.Combine(iconFolder, iconName)))
                    return "ico_files\\" + iconName;
            }
            catch (Exception ex)
            {
                Log.Debug(string.Format("Can not extract the icon of '{0}': {1}", shortcutPath, ex.Message));
            }
            return string.Empty;
        }

        #endregion
    }
}
