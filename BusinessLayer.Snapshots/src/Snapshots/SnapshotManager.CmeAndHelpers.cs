/*
 * Builds the CME change file from two saved system snapshots, and holds the helpers for it, as
 * part of the SnapshotManager class. CmeCreate loads snapshot 1 and snapshot 2 as XML and can
 * start the external snapshot tool. It then hands both documents to CompareGenratorSnapshots,
 * merges the tool's diff, writes one unindented XML file and deletes the input snapshots. The
 * Compare* methods each take one section (drives, registry, services, printers and others) from
 * both documents and pass it to CompareLeaves or CompareContainers with a comparer for that kind
 * of node. GetRegistryValue builds a "value" element for one registry value, reducing binary or
 * long data to a checksum. FilteringByCme excludes entries of a document by setting their "incl"
 * flag to "0", and the CleanUp overloads delete snapshot files and working folders.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.Comparers;
using log4net;
using Microsoft.Win32;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using FileAttributes = ZetaLongPaths.Native.FileAttributes;

namespace BusinessLayer.Snapshots.Snapshots
{
    /// <summary>
    /// Compares two snapshots and creates the CME file.
    /// CME has format a bit similar to Mmd file.
    /// </summary>
    public partial class SnapshotManager
    {
        #region filtering

        /// <summary>
        /// Second level of based filtering, only for containers.
        /// First checkpoitn, where is fititering for top containers.
        /// After that it returns all containers with elements in one element,
        /// and without elements in other element.
        /// </summary>
        /// <param name="cme">Element's ancestoes with '0' include property.</param>
        /// <param name="root">Root for Watchmaker document.</param>
        private static void FilteringByCme(XContainer cme, XContainer root,
            string containerNodeName, string elementNodeName,
            string ancestorAttribute
            )
        {
            // Selects containers in the cme tree whose incl is exactly "1" and that either have no
            // child elements at all or have at least one elementNodeName child. A container whose
            // only children are nested containers is skipped here, but Descendants still reaches
            // those nested containers on their own. A missing incl simply leaves the container
            // out.
            var containers = cme.Descendants(containerNodeName)
                    .Where(element =>
                        // top container must has include attribute
                        element.Attribute("incl") != null &&
                        // '0' for skipping
                        element.Attribute("incl").Value == "1" &&
                        // if selected container doesn't have any elements, it should be selected
                        ((!element.HasElements && element.Elements(elementNodeName).Count() == 0) ||
                        // if selected container have elements, it should be selected
                         (element.HasElements && element.Elements(elementNodeName).Count() > 0))
                        );
            // The query is lazy and runs as this loop advances. Every selected container, and
            // every container on its path, must carry id and ancestorAttribute, or .Value throws
            // NullReferenceException.
            foreach (var container in containers)
            {
                var containerId = container.Attribute("id").Value;

                // A container with leaf children is handled leaf by leaf, and the container node
                // itself is never marked in root.
                if (container.HasElements)
                {
                    // smaller iteratration !!!
                    foreach (var element in container.Elements(elementNodeName))
                    {
                        // The leaf's location is built from the ancestorAttribute values of its
                        // enclosing containers, nearest first, each stripped of one trailing
                        // backslash, then reversed so the outermost comes first. Example: a leaf
                        // in dir "Temp\" inside dir "C:\" gives ["Temp","C:"], which is reversed
                        // and joined as "C:\Temp".
                        var elementAncestors = string.Join(@"\",
                                element.AncestorsAndSelf(containerNodeName)
                                    .Select(e => e.Attribute(ancestorAttribute).Value.TrimEnd('\\')).ToArray()
                                    .Reverse());

                        // Matching needs both the same id and an identical path string, so two
                        // leaves with the same id in different containers are kept apart.
                        // CompareTo is a culture-sensitive, case-sensitive comparison, so paths
                        // that differ only in letter case do not match.
                        var elements = root.Descendants(elementNodeName)
                                       .Where(elementC => elementC.Attribute("id").Value == element.Attribute("id").Value)
                                       .Select(elementE => new
                                       {
                                           elementE,
                                           elementAncestor = string.Join(@"\",
                                             elementE.AncestorsAndSelf(containerNodeName)
                                                 .Select(e => e.Attribute(ancestorAttribute).Value.TrimEnd('\\')).ToArray().Reverse())
                                       })
                                       //if element doesn't containe this children, skip it
                                       .Where(a => a.elementAncestor.CompareTo(elementAncestors) == 0)
                                       .Select(a => a.elementE);

                        // Only the first matching node is set to incl="0", and later duplicates
                        // with the same id and path keep their flag. The matched node must already
                        // have an incl attribute, or setting Value throws.
                        foreach (var element2 in elements)
                        {
                            element2.Attribute("incl").Value = "0";
                            break;
                        }
                    }

                    // Skips the empty-container branch below, which would otherwise also look up
                    // and mark the container node itself.
                    continue;   // !!!
                }

                // container doesn't have elements
                var containerAncestors = string.Join(@"\",
                    container.AncestorsAndSelf(containerNodeName)
                        .Select(e => e.Attribute(ancestorAttribute).Value.TrimEnd('\\')).ToArray()
                        .Reverse()
                        );

                // An empty container is looked up among root's containerNodeName nodes by the same
                // id-plus-path rule. Again, only the first match is marked.
                var containersNoElements = root.Descendants(containerNodeName)
                       .Where(element => element.Attribute("id").Value == containerId)
                       .Select(containerNoElements => new
                       {
                           containerNoElements,
                           containerNoElementsAncestors =
                            string.Join(@"\",
                               containerNoElements.AncestorsAndSelf(containerNodeName)
                                .Select(e => e.Attribute(ancestorAttribute).Value.TrimEnd('\\')).ToArray().Reverse())
                       })
                       .Where(a => a.containerNoElementsAncestors.CompareTo(containerAncestors) == 0)
                       .Select(a => a.containerNoElements);

                foreach (var containerNoElement in containersNoElements)
                {
                    // As with leaves, the matched container must already carry an incl attribute.
                    containerNoElement.Attribute("incl").Value = "0";
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// It creates CME filw
        /// </summary>
        /// <param name="cmePath">Destination path for CME.</param>
        public void CmeCreate(string snapshotDirPath, string cmePath, BackgroundWorker bw)
        {
            // The worker is kept in the shared field. It is read here for cancellation checks and
            // is passed to the external monitor's Wait.
            _backgroundWorker = bw;
            // snapshot files
            var snapshotPathT1 = CreateSnapshotPath(snapshotDirPath, 1);
            // Both snapshot files are derived from the same directory, numbered 1 and 2.
            var snapshotPathT2 = CreateSnapshotPath(snapshotDirPath, 2);

            //load the first issue
            if (Log != null) Log.Info(Messages.GetText("FIRST_SNAP_LOADING"));
            // A missing first snapshot ends the run with FileNotFoundException before anything is
            // loaded or written; the second file is checked the same way.
            if (!ZlpIOHelper.FileExists(snapshotPathT1))
                throw new FileNotFoundException(Messages.GetText("FIRST_SNAP_NOTEXISTS"));

            XDocument firstDoc;
            using (var reader = new XmlTextReader(snapshotPathT1))
            {
                // With no resolver, external resources such as DTDs or entities referenced by the
                // snapshot file are not fetched while it loads.
                reader.XmlResolver = null;
                firstDoc = XDocument.Load(reader);
                reader.Close();
            }

            //load the second issue
            if (Log != null) Log.Info(Messages.GetText("SECOND_SNAP_LOADING"));
            if (!ZlpIOHelper.FileExists(snapshotPathT2))
                throw new FileNotFoundException(Messages.GetText("SECOND_SNAP_NOTEXISTS"));

            XDocument secondDoc;
            using (var reader = new XmlTextReader(snapshotPathT2))
            {
                reader.XmlResolver = null;
                secondDoc = XDocument.Load(reader);
                reader.Close();
            }
            // Cancelling after loading returns before any output exists, and both snapshot files
            // stay on disk.
            if (_backgroundWorker.CancellationPending)
            {
                return;
            }

            var cme = new XDocument(new XDeclaration("1.0", "utf-16", "yes"));
            // All comparison output is collected under the single cmeFile root element.
            cme.Add(new XElement("cmeFile"));

            //use file monitor tool
            if (ExternalSnapshotTool.Current.Use)
            {
                // The external tool is started on the folder of snapshot 1 before the in-process
                // comparison. Its processes are awaited later through Monitor.Wait.
                ExternalSnapshotTool.Current.Compare(ZlpPathHelper.GetDirectoryPathNameFromFilePath(snapshotPathT1));
            }

            // Compares the two loaded documents and fills cme.
            CompareGenratorSnapshots(firstDoc, secondDoc, cme);

            if (_backgroundWorker.CancellationPending)
            {
                // end processes
                if (ExternalSnapshotTool.Current.Use)
                {
                    // On cancellation, the external tool's processes are cancelled and the method
                    // returns without writing a CME or deleting the snapshots.
                    ExternalSnapshotTool.Current.Monitor.Cancel();
                }

                return;
            }

            //use file monitor tool
            if (ExternalSnapshotTool.Current.Use)
            {
                // Blocks until the tool's processes end, using the same worker that drives the
                // cancellation checks.
                ExternalSnapshotTool.Current.Monitor.Wait(_backgroundWorker);  // wait for end processes
                // When the tool reports an error, no CME is written and the snapshot files remain.
                if (ExternalSnapshotTool.Current.Monitor.Error)
                {
                    return;
                }

                // Merges the tool's differences into cme. It is passed by ref so the call can
                // replace the document instance.
                ExternalSnapshotTool.Current.MergeDiffFile(ref cme, ZlpPathHelper.GetDirectoryPathNameFromFilePath(snapshotPathT1));
            }

            // The output is named after the machine, for example PC01.cme inside cmePath, so each
            // run on the same machine targets the same file.
            var snapPath = ZlpPathHelper.Combine(cmePath, Environment.MachineName + ".cme");
            // The document is serialised without indentation. The regex then removes every
            // whitespace run between a > and the next <, which also drops whitespace-only text
            // between tags: "<a>  <b/></a>" becomes "<a><b/></a>".
            var xmlDataAsString = cme.ToString(SaveOptions.DisableFormatting);
            var reg = new Regex(">\\s+<");
            xmlDataAsString = reg.Replace(xmlDataAsString, @"><");

            // A file left from an earlier run is deleted before the new one is written.
            if (ZlpIOHelper.FileExists(snapPath))
            {
                ZlpIOHelper.DeleteFile(snapPath);
            }

            ZlpIOHelper.WriteAllText(snapPath, xmlDataAsString);

            //remove *.exe from CurrentUser\Windows -- removing script of exclusiv starting of snapshots comparer
            var runOnceKeyUser = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true);
            // OpenSubKey returns null when the RunOnce key does not exist. It is opened writable
            // so that the value can be deleted.
            if (runOnceKeyUser != null)
            {
                // The value is deleted only if present, because DeleteValue throws for a name that
                // does not exist.
                if (runOnceKeyUser.GetValueNames().Contains("MsiGenStartup"))
                    runOnceKeyUser.DeleteValue("MsiGenStartup");
            }

            //очистка папки с результатами сравнивания
            CleanUp(ZlpPathHelper.GetFullPath(snapshotPathT1), false);

            // The snapshot files are deleted only after the CME has been written, so any earlier
            // return or exception keeps them.
            ZlpIOHelper.DeleteFile(snapshotPathT2);
            ZlpIOHelper.DeleteFile(snapshotPathT1);

            if (Log != null) Log.Info(Messages.GetText("CME_OK"));
        }

        /// <summary>
        /// Removes the txt_files folder under the given path and, when withCreation is true,
        /// recreates it empty. It returns the folder path either way.
        /// </summary>
        private static string CleanUp(string snapshotDirPath, bool withCreation)
        {
            var txtFilesPath = ZlpPathHelper.Combine(snapshotDirPath, @"txt_files");

            if (ZlpIOHelper.DirectoryExists(txtFilesPath))
            {
                var attrInf = new ZlpDirectoryInfo(txtFilesPath);
                foreach (var nFile in attrInf.GetFiles())
                {
                    // Attributes are reset to Normal first, so read-only or hidden files can be
                    // deleted.
                    nFile.Attributes = FileAttributes.Normal;
                    nFile.Delete();
                }
                // Only top-level files were deleted one by one. The recursive delete removes any
                // subfolders and the folder itself.
                ZlpIOHelper.DeleteDirectory(txtFilesPath, true);
            }

            if (withCreation)
                ZlpIOHelper.CreateDirectory(txtFilesPath);

            return txtFilesPath;
        }

        /// <summary>
        /// Cleans folder with snapshot id 1 or 2 or file CME.
        /// </summary>
        /// <param name="snapshotDirPath"></param>
        /// <param name="snapshotId"></param>
        public static void CleanUp(string snapshotDirPath, int snapshotId)
        {
            // Any exception is caught and logged at debug level, so a failed delete silently skips
            // the remaining steps and the caller sees no error.
            try
            {
                // Id 0 cleans both snapshots plus the shared working files, id 1 or 2 cleans only
                // that snapshot, and any other id deletes nothing.
                if (snapshotId == 1 || snapshotId == 0)
                {
                    // snapshot file
                    var snapshotT1 = CreateSnapshotPath(snapshotDirPath, 1);
                    if (ZlpIOHelper.FileExists(snapshotT1))
                        ZlpIOHelper.DeleteFile(snapshotT1);

                    // permission file
                    var permissionT1 = CreateSnapshotPemissionPath(snapshotDirPath, 1);
                    if (ZlpIOHelper.FileExists(permissionT1))
                        ZlpIOHelper.DeleteFile(permissionT1);

                    // The txt_files folder is removed together with snapshot 1, in the same way as
                    // the private CleanUp overload.
                    var txtFilesPath = ZlpPathHelper.Combine(snapshotDirPath, @"txt_files");
                    if (ZlpIOHelper.DirectoryExists(txtFilesPath))
                    {
                        var attrInf = new ZlpDirectoryInfo(txtFilesPath);
                        foreach (var nFile in attrInf.GetFiles())
                        {
                            nFile.Attributes = FileAttributes.Normal;
                            nFile.Delete();
                        }
                        ZlpIOHelper.DeleteDirectory(txtFilesPath, true);
                    }
                }

                if (snapshotId == 2 || snapshotId == 0)
                {
                    // snapshot file
                    var snapshotT2 = CreateSnapshotPath(snapshotDirPath, 2);
                    if (ZlpIOHelper.FileExists(snapshotT2))
                        ZlpIOHelper.DeleteFile(snapshotT2);

                    // permission file
                    var permissionT2 = CreateSnapshotPemissionPath(snapshotDirPath, 2);
                    if (ZlpIOHelper.FileExists(permissionT2))
                        ZlpIOHelper.DeleteFile(permissionT2);

                    // The journal, the INF file, the cab file list and the icon folder are removed
                    // only for a full clean with id 0.
                    if (snapshotId == 0)
                    {
                        var journalPath = ZlpPathHelper.Combine(snapshotDirPath, @"filelist.ddf");
                        if (ZlpIOHelper.FileExists(journalPath)) ZlpIOHelper.DeleteFile(journalPath);

                        var infPath = GeneralConfiguration.InfFileLocation;
                        if (ZlpIOHelper.FileExists(infPath)) ZlpIOHelper.DeleteFile(infPath);

                        var fileListCab = ZlpPathHelper.Combine(snapshotDirPath, @"FileListForCab");
                        if (ZlpIOHelper.DirectoryExists(fileListCab))
                        {
                            var attrInf = new ZlpDirectoryInfo(fileListCab);
                            foreach (var nFile in attrInf.GetFiles())
                            {
                                nFile.Attributes = FileAttributes.Normal;
                                nFile.Delete();
                            }
                            ZlpIOHelper.DeleteDirectory(fileListCab, true);
                        }

                        var path = ZlpPathHelper.Combine(snapshotDirPath, @"ico_files");
                        // Returning early here skips nothing, because the icon folder is the last
                        // item to clean.
                        if (!ZlpIOHelper.DirectoryExists(path)) return;

                        var attrInf2 = new ZlpDirectoryInfo(path);
                        foreach (var nFile in attrInf2.GetFiles())
                        {
                            nFile.Attributes = FileAttributes.Normal;
                            nFile.Delete();
                        }
                        ZlpIOHelper.DeleteDirectory(path, true);
                    }
                }
            }
            catch (Exception e)
            {
                var message = e.Message + "\\n" + e.StackTrace;
                if (Log != null) Log.Debug(message);
            }
        }

        #region getting value from Windows registry

        /// <summary>
        /// The "value" element is used to export one value from the windows registry.
        /// Where type is one of the enumerated values:
        /// MsMd_REG_SZ, MsMd_REG_EXPAND_SZ, MsMd_REG_MULTI_SZ, 
        /// MsMd_REG_DWORD, MsMd_REG_QWORD, MsMd_REG_BINARY, MsMd_REG_NONE, MsMd_REG_STR
        /// and tiff is value length for binary values and is optional for non binary registry values.
        /// </summary>
        private static XElement GetRegistryValue(int snapshotId, RegistryKey regKey, string valueName)
        {
            // Null arguments throw before the try block, so the catches below do not swallow them.
            if (regKey == null) throw new ArgumentNullException("regKey");
            if (valueName == null) throw new ArgumentNullException("valueName");

            // Notes:
            // 1. value name has to be in lower case, due to of case insenatuve item comparison is used
            //    notation @ or "(Por Default)", which is not denoted by MS in XSD, is not used too,
            //    because in this case is impossible to distingiush Default 
            //    and empty value by case insensitive names comparison. 
            // 6. Property "incl" we use to include nodes for installation at comparering stage. 
            //    For example, we can compare environmental variable: <env_vars>\<user>\var, 
            //    but don't include it at designing stage

            bool isEnc = false;
            // result contains part of req result, which should be promoted
            var result = new XElement("value", new XAttribute("name", string.IsNullOrEmpty(valueName) ? "@" : valueName),
                new XAttribute("id", valueName.ToLower()),
                new XAttribute("si", snapshotId)
                );

            // value collects the element text. It stays empty for binary and unknown kinds, and
            // whenever a string is replaced by a checksum.
            var value = string.Empty;
            try
            {
                // GetValueKind throws when the value does not exist. The general catch then logs
                // it, and the element is returned with only name, id and si.
                var type = regKey.GetValueKind(valueName);
                switch (type)
                {
                    case RegistryValueKind.Binary:
                        result.SetAttributeValue("type", (int)RegistryValueKind.Binary);
                        // Binary data is stored only as a checksum in cs, never as text.
                        result.Add(new XAttribute("cs", CreateCheckSum((byte[])regKey.GetValue(valueName))));
                        break;
                    case RegistryValueKind.DWord:
                        result.SetAttributeValue("type", (int)RegistryValueKind.DWord);
                        // Numbers are written in decimal through string concatenation; for
                        // example, a DWORD of 255 becomes "255".
                        value = regKey.GetValue(valueName) + string.Empty;
                        break;
                    case RegistryValueKind.QWord:
                        result.SetAttributeValue("type", (int)RegistryValueKind.QWord);
                        value = regKey.GetValue(valueName) + string.Empty;
                        break;
                    case RegistryValueKind.ExpandString:
                        result.SetAttributeValue("type", (int)RegistryValueKind.ExpandString);
                        // The string is read unexpanded, so %VAR% references are kept as stored
                        // rather than resolved for this machine.
                        value = ((string)regKey.GetValue(valueName, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames));
                        // A string longer than SnapshotConfiguration.MaxRegStringVal characters is
                        // replaced by a checksum of its UTF-16 bytes, and no text is kept.
                        if (value.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            result.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(value))));
                            value = string.Empty;
                        }
                        else
                        {
                            // A string within the limit may come back Base64 encoded, in which
                            // case isEnc is set.
                            value = FormatByStringPattern(value, out isEnc);
                        }
                        break;
                    case RegistryValueKind.MultiString:
                        result.SetAttributeValue("type", (int)RegistryValueKind.MultiString);

                        var rezultArray = (string[])regKey.GetValue(valueName);
                        for (int i = 0; i < rezultArray.Length; i++)
                        {
                            // Square brackets are escaped so that the [~] separator cannot be read
                            // as data: "[" becomes "[\[]" and "]" becomes "[\]]". Example:
                            // {"a[1]","b"} gives "a[\[]1[\]][~]b".
                            var str = Regex.Replace(rezultArray[i], @"[\[\]]", bracket => bracket.Value == "[" ? @"[\[]" : @"[\]]");
                            if (i != 0) value += @"[~]";
                            value += str;
                        }
                        // The length limit is checked against the joined and escaped text, not the
                        // raw strings.
                        if (value.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            result.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(value))));
                            value = string.Empty;
                        }
                        else
                        {
                            value = FormatByStringPattern(value, out isEnc);
                        }
                        break;
                    case RegistryValueKind.Unknown:
                        {
                            // Unknown kinds are read again through the native API. The hive is
                            // split off the key name: "HKEY_CURRENT_USER\Software\X" gives hkey
                            // "HKEY_CURRENT_USER" and keName "Software\X". A name without a
                            // backslash makes Substring throw, and the general catch logs it.
                            string keName = regKey.Name.Substring(regKey.Name.IndexOf('\\') + 1);

                            var hkey = regKey.Name.Substring(0, regKey.Name.IndexOf('\\'));

                            // These are the standard Win32 predefined handles: 0x80000001 is
                            // HKEY_CURRENT_USER, 0x80000002 is HKEY_LOCAL_MACHINE and 0x80000003
                            // is HKEY_USERS. Any other hive name keeps the HKEY_LOCAL_MACHINE
                            // default.
                            var longPtr = new UIntPtr(0x80000002);  //default HKEY_LOCAL_MACHINE
                            switch (hkey.ToUpper())
                            {
                                case "HKEY_LOCAL_MACHINE":
                                    longPtr = new UIntPtr(0x80000002);
                                    break;
                                case "HKEY_CURRENT_USER":
                                    longPtr = new UIntPtr(0x80000001);
                                    break;
                                case "HKEY_USERS":
                                    longPtr = new UIntPtr(0x80000003);
                                    break;
                            }

                            UIntPtr phkResult;
                            // Access mask 1 is KEY_QUERY_VALUE, which is enough to read values.
                            var ret = Win32Api.RegOpenKeyEx(longPtr, keName, 0, 1, out phkResult);
                            if (ret == Win32Api.ERROR_SUCCESS)
                            {
                                uint valType = 0;
                                // lpcbData is in-out: the buffer size in bytes going in, and the
                                // number of bytes written coming back.
                                uint lpcbData = 4096;
                                byte[] lpData = new byte[lpcbData];
                                ret = Win32Api.RegQueryValueEx(phkResult, valueName, 0, out valType,
                                    lpData, ref lpcbData);
                                // Any failure of the query, including data larger than the
                                // 4096-byte buffer, leaves the element without type and cs.
                                if (ret == Win32Api.ERROR_SUCCESS)
                                {
                                    // The buffer is trimmed to the returned byte count before the
                                    // checksum, and the raw Win32 type number is stored as type.
                                    Array.Resize(ref lpData, (int)lpcbData);
                                    result.Add(new XAttribute("cs",
                                        CreateCheckSum(lpData)));
                                    result.SetAttributeValue("type", (int)valType);
                                }
                                // The handle is closed only on the path where RegOpenKeyEx
                                // succeeded.
                                Win32Api.RegCloseKey(phkResult);
                            }
                            break;
                        }
                    default:
                        // String, and every kind not handled above, is recorded with the String
                        // type number.
                        result.SetAttributeValue("type", (int)RegistryValueKind.String);
                        value = (string)regKey.GetValue(valueName);
                        if (value.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            result.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(value))));
                            value = string.Empty;
                        }
                        else
                        {
                            value = FormatByStringPattern(value, out isEnc);
                        }
                        break;
                }
                // Text is set only when non-empty, so a checksum-only or empty value gives an
                // element with no content.
                if (!string.IsNullOrEmpty(value)) result.Value = value;
                // enc="1" marks the text as Base64 of UTF-16 bytes.
                if (isEnc) result.Add(new XAttribute("enc", 1));
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // Access-denied values are logged as warnings, and the element built so far is
                // still returned.
                if (Log != null) Log.Warn(ex.Message);
            }
            catch(Exception ex)
            {
                if (Log != null) Log.Error(ex.Message + "\\n" + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Every byte is XORed into one number, so the result lies in 0..255 and does not depend on
        /// byte order. It is printed as 16 hex digits: {0x12, 0x34} gives 0x26, written
        /// "0000000000000026". An empty array gives sixteen zeros.
        /// </summary>
        private static string CreateCheckSum(byte[] bytes)
        {
            var xor = 0;
            for (var ii = 0; ii < bytes.Length; ii++)
            {
                xor = xor ^ bytes[ii]; // ^ is XOR    
            }
            return xor.ToString("X16");
        }

        /// <summary>
        /// Returns the value Base64 encoded when it matches the pattern, otherwise the value itself.
        /// </summary>
        private static string FormatByStringPattern(string strFrom, out bool isEnc)
        {
            string retVal;
            // PatternRe decides which strings are encoded. Encoding.Unicode gives UTF-16
            // little-endian bytes, so "ab" becomes 61 00 62 00 and then "YQBiAA==".
            if (PatternRe.Match(strFrom).Success)
            {
                retVal = Convert.ToBase64String(Encoding.Unicode.GetBytes(strFrom));
                isEnc = true;
            }
            else
            {
                isEnc = false;
                retVal = strFrom;
            }
            return retVal;
        }

        #endregion

        #region different type of snapshots (Snapshots pool)

        /// <summary>
        /// Comparing Files and Folders of Local Drives
        /// </summary>
        /// <param name="first">First container.</param>
        /// <param name="second">Second container.</param>
        /// <returns></returns>
        private static XContainer CompareLocalDrives(XContainer first, XContainer second)
        {
            // Takes the localdrives section from each snapshot. The node from the second snapshot
            // is what the caller gets back.
            var xf = first.Element("localdrives");
            var xs = second.Element("localdrives");

            // Nested dir containers go through CompareContainers, whose callback compares the file
            // leaves of the two containers it is given.
            CompareContainers(xf, xs, "dir", (x, y) =>
            {
                CompareLeaves(x, y, "file", new FileNodeComparer());
            });

            // Files that sit directly under localdrives, outside any dir, are compared by this
            // separate call.
            CompareLeaves(xf, xs, "file", new FileNodeComparer());

            return xs;
        }

        /// <summary>
        /// Comparing Mapped Network Drives
        /// </summary>
        /// <param name="first">First container.</param>
        /// <param name="second">Second container.</param>
        /// <returns></returns>
        private static XContainer CompareMappedNetworkDrives(XContainer first, XContainer second)
        {
            var xf = first.Element("mappedNetworkDrives");
            var xs = second.Element("mappedNetworkDrives");

            // Mapped drives are flat leaves, so only CompareLeaves with the drive comparer is
            // needed.
            CompareLeaves(xf, xs, "drive", new MappedNetworkDriveNodeComparer());

            return xs;
        }

        /// <summary>
        /// Comparing Enviroment Variables
        /// </summary>
        /// <param name="first">First container.</param>
        /// <param name="second">Second container.</param>
        /// <returns></returns>
        private static XContainer CompareEnvVars(XContainer first, XContainer second)
        {
            var xf = first.Element("env_vars");
            var xs = second.Element("env_vars");

            // The machine and user groups are compared only when both snapshots have env_vars.
            // Each group is compared only with the same group, so a machine variable is never
            // paired with a user variable.
            if (xf != null && xs != null)
            {
                CompareLeaves(xf.Element("machine"), xs.Element("machine"), "var", new EnvVarNodeComparer());
                CompareLeaves(xf.Element("user"), xs.Element("user"), "var", new EnvVarNodeComparer());
            }

            // xs is returned as found, which is null when the second snapshot has no env_vars.
            return xs;

        }

        /// <summary>
        /// Comparing Services
        /// </summary>
        /// <param name="first">First container.</param>
        /// <param name="second">Second container.</param>
        /// <returns></returns>
        private static XContainer CompareServices(XContainer first, XContainer second)
        {
            var xf = first.Element("services");
            var xs = second.Element("services");

            // Services are flat leaves under one section, compared with the service comparer.
            CompareLeaves(xf, xs, "service", new ServiceNodeComparer());
            return xs;
        }

        /// <summary>
        /// Comparing Printres present only at T2 
        /// Comparing Printer Drivers present only at T2
        /// </summary>
        /// <param name="first">First container.</param>
        /// <param name="second">Second container.</param>
        /// <returns></returns>
        private static XContainer ComparePrinters(XContainer first, XContainer second)
        {
            var printersNodeName = "printers";
            var xf = first.Element(printersNodeName);
            var xs = second.Element(printersNodeName);

            // Printers and printer drivers share the printers section but use separate leaf names
            // and comparers, so the two kinds are never compared with each other.
            CompareLeaves(xf, xs, "printer", new PrinterNodeComparer());
            CompareLeaves(xf, xs, "printer_driver", new PrinterDriverNodeComparer());

            return xs;
        }

        /// <summary>
        /// Comparing Network Connections and Adapters present only at T2 
        /// </summary>
        /// <param name="first">First container.</param>
        /// <param name="second">Second container.</param>
        /// <returns></returns>
        private static XContainer CompareNetworkConnectionsAndAdapters(XContainer first, XContainer second)
        {
            var networkNodeName = "networkConnectionsAndAdapters";
            var xf = first.Element(networkNodeName);
            var xs = second.Element(networkNodeName);

            // Connections and adapters share one section and are compared in two passes, each with
            // its own leaf name and comparer.
            CompareLeaves(xf, xs, "netConnection", new NetworkConnectionNodeComparer());
            CompareLeaves(xf, xs, "netAdapter", new NetworkAdapterNodeComparer());

            return xs;
        }

        /// <summary>
        /// Comparing Registry
        /// </summary>
        /// <param name="first">First container.</param>
        /// <param name="second">Second container.</param>
        /// <returns></returns>
        private static XContainer CompareRegistries(XContainer first, XContainer second)
        {
            var xf = first.Element("registry");
            var xs = second.Element("registry");

            // Registry keys nest as containers, and the callback compares the value leaves of each
            // key pair it receives.
            CompareContainers(xf, xs, "key", (x, y) =>
            {
                CompareLeaves(x, y, "value", new RegistryNodeComparer());
            });

            // Values that sit directly under the registry section, outside any key, are compared
            // by this separate call.
            CompareLeaves(xf, xs, "value", new RegistryNodeComparer());

            return xs;
        }
        #endregion
    }
}
