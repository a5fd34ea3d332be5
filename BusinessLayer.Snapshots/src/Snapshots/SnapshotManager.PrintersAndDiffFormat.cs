using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.DiffModel;
using BusinessLayer.Utils;
using ZetaLongPaths;
using log4net;

namespace BusinessLayer.Snapshots.Snapshots
{
    public partial class SnapshotManager
    {
        #region Constructor,variables,nested item

        private static readonly Regex PatternRe = new Regex(@"[^\w\s\t\[\]~\.\,\;\:\\\^{}_\-+=`!@#$%*\(\)?/""|]+");
        private static readonly Regex LnkFilesRe = new Regex(@"\.lnk$");

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Regex rxVersion = new Regex(@"\b(?<Major>\d+)\.(?<Minor>\d+)(\.\d+){0,2}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        public class SnapshotSemaphor
        {
            public bool FileSystemScan { get; set; }
            public bool FileSystemPermissionScan { get; set; }
            public bool RegistryScan { get; set; }
            public bool RegistryPermissionScan { get; set; }
            public bool IsFileSystemScan { get { return this.FileSystemScan || this.FileSystemPermissionScan; } }
            public bool IsRegistryScan { get { return this.RegistryScan || this.RegistryPermissionScan; } }
        }

        /// <summary>
        /// For tests
        /// </summary>
        public static CultureInfo FormattingCulture = CultureInfo.InvariantCulture;

        #endregion Constructor,variables,nested item

        /// <summary>
        /// Marks each registry key and value of the diff file that belongs to a printer or printer
        /// driver with the same incl flag as the device, then saves the file back in place. Does
        /// nothing when the file is absent.
        /// </summary>
        public void RegPrintersNodesIncl(string diffFilePath)
        {
            if (!ZlpIOHelper.FileExists(diffFilePath))
                return;

            #region Load diff file

            XDocument diff;
            using (var xtr = new XmlTextReader(diffFilePath))
            {
                diff = XDocument.Load(xtr, LoadOptions.None);
                xtr.Close();
            }

            string keyLmSystemPrinters = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers\".ToLower();
            string keyLmSoftPrinters = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\".ToLower();
            string keyCuSoftDevices = @"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\Devices\".ToLower();
            string keyUSoftDevices = @"HKEY_USERS\.DEFAULT\Software\Microsoft\Windows NT\CurrentVersion\Devices\".ToLower();
            string keyCuSoftPrnPorts = @"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\PrinterPorts\".ToLower();
            string keyUSoftPrnPorts = @"HKEY_USERS\.DEFAULT\Software\Microsoft\Windows NT\CurrentVersion\PrinterPorts\".ToLower();

            // get registry printer sections
            var regs = from reg in diff.Descendants("key")
                       let regPath = string.Join("\\", (from e in reg.AncestorsAndSelf("key") select e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower()
                       let fullPath = regPath.EndsWith(@"\") ? regPath : regPath + @"\"
                       where new string[] {
                           keyLmSystemPrinters, 
                           keyLmSoftPrinters, 
                           keyCuSoftDevices,
                           keyUSoftDevices,
                           keyCuSoftPrnPorts,
                           keyUSoftPrnPorts
                       }.Any(prefix => fullPath.StartsWith(prefix))
                       select reg;
            #endregion Load diff file

            // Printers
            foreach (XElement printer in diff.Descendants("printer"))
            {
                string name = printer.Attribute("name").Value;
                string incl = printer.Attribute("incl").Value;

                // Every printer is tested against every selected key, so the cost grows with
                // printers times matching keys.
                foreach (XElement reg in regs)
                {
                    string regKey = (string.Join("\\", (from e in reg.AncestorsAndSelf("key")
                                                        select e.Attribute("path").Value.TrimEnd('\\')).
                                                        ToArray().Reverse()).
                                                        ToLower());

                    // Same trailing backslash rule as in the query, so the comparisons below can
                    // use prefix plus name plus "\".
                    regKey += (regKey.EndsWith(@"\") == false ? @"\" : "");

                    // check key - to object

                    if (regKey.CompareTo((keyLmSystemPrinters + name + @"\").ToLower()) == 0)
                    {
                        if (reg.Attribute("incl").Value != incl)
                            PrinterRegNodeSet(reg, incl, "key");
                        continue;
                    }

                    // key check
                    if (regKey.CompareTo((keyLmSoftPrinters + name + @"\").ToLower()) == 0)
                    {
                        if (reg.Attribute("incl").Value != incl)
                            PrinterRegNodeSet(reg, incl, "key");
                        continue;
                    }

                    // Under Devices and PrinterPorts the printer is a value named after it, not a
                    // key, so only that value is switched.
                    if (regKey.CompareTo(keyCuSoftDevices) == 0)
                        if (reg.HasElements)
                        {
                            var vals = (from val in (reg.Elements("value")).
                                        Where(val => val.Attribute("name").Value.CompareTo(name) == 0)
                                        select val);
                            // Only the first value with the printer's name is changed; the names
                            // are compared with case.
                            if (vals.Count() > 0)
                            {
                                if (vals.FirstOrDefault().Attribute("incl").Value != incl)
                                    PrinterRegNodeSet(vals.FirstOrDefault(), incl, "value");
                                continue;
                            }
                        }

                    if (regKey.CompareTo(keyUSoftDevices) == 0)
                        if (reg.HasElements)
                        {
                            var vals = (from val in (reg.Elements("value")).
                                        Where(val => val.Attribute("name").Value.CompareTo(name) == 0)
                                        select val);
                            if (vals.Count() > 0)
                            {
                                if (vals.FirstOrDefault().Attribute("incl").Value != incl)
                                    PrinterRegNodeSet(vals.FirstOrDefault(), incl, "value");
                                continue;
                            }
                        }

                    if (regKey.CompareTo(keyCuSoftPrnPorts) == 0)
                        if (reg.HasElements)
                        {
                            var vals = (from val in (reg.Elements("value")).
                                        Where(val => val.Attribute("name").Value.CompareTo(name) == 0)
                                        select val);
                            if (vals.Count() > 0)
                            {
                                if (vals.FirstOrDefault().Attribute("incl").Value != incl)
                                    PrinterRegNodeSet(vals.FirstOrDefault(), incl, "value");
                                continue;
                            }
                        }

                    if (regKey.CompareTo(keyUSoftPrnPorts) == 0)
                        if (reg.HasElements)
                        {
                            var vals = (from val in (reg.Elements("value")).
                                        Where(val => val.Attribute("name").Value.CompareTo(name) == 0)
                                        select val);
                            if (vals.Count() > 0)
                                if (vals.FirstOrDefault().Attribute("incl").Value != incl)
                                    PrinterRegNodeSet(vals.FirstOrDefault(), incl, "value");
                        }
                }
            }

            // Printer drivers

            string keyLmSysVer3 = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-3\".ToLower();
            string keyLmSysMonitors = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Monitors\".ToLower();

            // Same lazy selection as for printers, limited to the Version-3 drivers branch and the
            // print monitors branch.
            regs = from reg in diff.Descendants("key")
                   let regPath = string.Join("\\", (from e in reg.AncestorsAndSelf("key") select e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower()
                   let fullPath = regPath.EndsWith(@"\") ? regPath : regPath + @"\"
                   where (new string[] { keyLmSysVer3, keyLmSysMonitors }).Any(prefix => fullPath.StartsWith(prefix))
                   select reg;

            foreach (XElement driver in diff.Descendants("printer_driver"))
            {

                string name = driver.Attribute("name").Value;
                string incl = driver.Attribute("incl").Value;

                foreach (XElement reg in regs)
                {
                    string key = (string.Join("\\", (from e in reg.AncestorsAndSelf("key")
                                                     select e.Attribute("path").Value.TrimEnd('\\')).
                                                     ToArray().Reverse())
                                                     .ToLower());

                    key += (key.EndsWith(@"\") == false ? @"\" : "");

                    // The key that is named exactly like the driver matches directly.
                    string k = (keyLmSysVer3 + name + @"\").ToLower();

                    if (key.CompareTo(k) == 0)
                    {
                        if (reg.Attribute("incl").Value != incl)
                            PrinterRegNodeSet(reg, incl, "key");
                        continue;
                    }

                    // The key's own last path segment is used as a driver name prefix too.
                    // Example: driver "hp laserjet 4" matches key "...\Version-3\hp laserjet\"
                    // when that key holds "hp laserjet".
                    string driverPath = reg.Attribute("path").Value.ToLower();
                    k = (keyLmSysVer3 + driverPath + @"\").ToLower();
                    if (key.CompareTo(k) == 0 && name.ToLower().StartsWith(driverPath))
                    {
                        if (reg.Attribute("incl").Value != incl)
                            PrinterRegNodeSet(reg, incl, "key");
                        continue;
                    }

                    k = (keyLmSysMonitors + name + @"\").ToLower();
                    if (key.CompareTo(k) == 0)
                    {
                        if (reg.Attribute("incl").Value != incl)
                            PrinterRegNodeSet(reg, incl, "key");
                        continue;
                    }

                    k = (keyLmSysMonitors + driverPath + @"\").ToLower();
                    if (key.CompareTo(k) == 0 && name.ToLower().StartsWith(driverPath))
                        if (reg.Attribute("incl").Value != incl)
                            PrinterRegNodeSet(reg, incl, "key");
                }
            }

            // save results
            diff.Save(diffFilePath);
        }

        /// <summary>
        /// Sets incl on a node. When including, it also sets every ancestor that has an incl
        /// attribute, so an included child never sits under an excluded parent. For a key it then
        /// sets all its values and recurses into its subkeys. Excluding never touches the parents.
        /// </summary>
        private static void PrinterRegNodeSet(XElement regs, string incl, string element)
        {
            // node itself
            regs.Attribute("incl").Value = incl;

            // set parents
            if (incl.CompareTo("1") == 0 && regs.Parent != null && regs.Parent.Attribute("incl") != null && regs.Parent.Attribute("incl").Value.CompareTo(incl) != 0)
                for (XElement parent = regs.Parent; parent.Attribute("incl") != null && parent.Attribute("incl").Value.CompareTo(incl) != 0; parent = parent.Parent)
                {
                    parent.Attribute("incl").Value = incl;
                }

            // Values have no children, so nothing more to do.
            if (element.CompareTo("value") == 0)
                return;

            if (!regs.HasElements)
                return;

            // values
            foreach (XElement val in regs.Elements("value"))
            {
                val.Attribute("incl").Value = incl;
            }

            // keys
            foreach (XElement key in regs.Elements("key"))
            {
                PrinterRegNodeSet(key, incl, "key");
            }
        }

        private readonly static HashSet<string> RelativeExclList = new HashSet<string>(new[]
                                                                                      {
                                                                                          "System Volume Information",
                                                                                          "RECYCLER"
                                                                                      });

        private readonly static HashSet<string> AbsExclList = new HashSet<string>();

		/// <summary>
		/// True only when the file loads as XML and has a root element named diffFile. Load errors
		/// are logged at debug level and give false.
		/// </summary>
		public static bool isDiffFile(string path) {
			XDocument snapshot = null;
			try {
				snapshot = XDocument.Load(path);
			} catch (Exception e) {
				String details = e.Message + "\\n" + e.StackTrace;
				Log.Debug(details);
			}
			if (snapshot != null) {
				XElement diffFileElem = snapshot.Element("diffFile");
				if (diffFileElem != null) return true;
			}
			return false;
		}

        /// <summary>
        /// True when the file can be deserialized as a DiffFile. Any exception is logged and gives
        /// false.
        /// </summary>
        public static bool IsCorrectDiffFormat(string diffPath)
        {
            var serializer = new TSerializer<DiffFile>();
            try
            {
                serializer.Load(diffPath);
            }
            catch(Exception e)
            {
                var details = e.Message + "\n" + e.StackTrace;
                Log.Debug(details);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renames each file in the folder whose name without extension ends in digits so those
        /// digits become the snapshot id. Example: "reg12.xml" with id 7 becomes "reg7.xml".
        /// </summary>
        private void ActualizeSnapshotFileNames(string folderPath, int snapshotId)
        {
            if (!ZlpIOHelper.DirectoryExists(folderPath))
            {
                return;
            }

            var files = ZlpIOHelper.GetFiles(folderPath);
            if (files.Length == 0)
            {
                return;
            }

            foreach (var fileInfo in files)
            {
                var fileName = ZlpPathHelper.GetFileNameWithoutExtension(fileInfo.FullName);
                var extension = ZlpPathHelper.GetExtension(fileInfo.FullName);
                // A file name with no characters before the extension would throw here.
                var digit = fileName[fileName.Length-1];
                int digitInt;
                if (int.TryParse(digit.ToString(CultureInfo.InvariantCulture), out digitInt))
                {
                    // The whole run of trailing digits is replaced by the snapshot id.
                    fileName = Regex.Replace(fileName, @"\d+$", snapshotId.ToString(CultureInfo.InvariantCulture));
                    string newFilePath = ZlpPathHelper.Combine(folderPath, fileName + extension);
                    // The move fails if a file with the new name is already there.
                    ZlpIOHelper.MoveFile(fileInfo.FullName, newFilePath);
                }
            }
        }

        private delegate void CompareLeavesFunction(XElement first, XElement second);
    }
}
