/*
 * Keeps a snapshot of one machine's environment variables and directory mappings, which
 * XmlSerializer can write and read as a "targetconfig" element. Fill builds the snapshot from the
 * running system: it reads environment variables at machine, user and process scope, then reads
 * "path" entries from SystemData.MsiTemplate that match the current OS version and system type.
 * GetEnvironment then resolves a variable from the stored list. GetAllPath and GetTargetPath
 * rewrite a backslash path whose first segment is a stored directory id into that directory's full
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common.Utils;
using System.Diagnostics;
using System.Xml.Linq;
using BusinessLayer.Tables.Core.Directory;

namespace BusinessLayer.Utils.MachineConfiguration
{
    [XmlRoot("targetconfig")]
    public class MachineConfiguration
    {

        /// <summary>
        /// Both lists start out empty, so Fill and the lookup methods can run on a new instance
        /// without null checks.
        /// </summary>
        public MachineConfiguration()
        {
            if (CustomDirectories == null)
            {
                CustomDirectories = new List<MachineDirectory>();
                EnvironmentVariables = new List<MachineEnvironment>();
            }
        }

        [XmlArray("customdirs")]
        [XmlArrayItem("dir")]
        public List<MachineDirectory> CustomDirectories { get; set; }

        [XmlArray("envvars")]
        [XmlArrayItem("env")]
        public List<MachineEnvironment> EnvironmentVariables { get; set; }

        /// <summary>
        /// Environment variables are gathered before custom directories. Both steps only append to
        /// the lists, so calling Fill twice on one instance adds duplicate entries, and the lookups
        /// then return the first match.
        /// </summary>
        public void Fill()
        {
            FillEnvironmet();
            FillCustomDirectories();
        }

        /// <summary>
        /// Names are compared case-insensitively. With perMachine set, only the machine entry is
        /// used, and a missing variable gives an empty string. Otherwise the user entry wins over
        /// the machine entry, except for PATH, where both values are combined.
        /// </summary>
        public string GetEnvironment(string name, bool perMachine = false)
        {
            bool localMachine = name.Equals("PATH", StringComparison.OrdinalIgnoreCase);
            MachineEnvironment machine = EnvironmentVariables.FirstOrDefault(environment => !environment.IsPerUser && environment.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            string machineString = machine == null ? null : machine.Value;

            if (perMachine)
                return machineString ?? String.Empty;

            MachineEnvironment user = EnvironmentVariables.FirstOrDefault(environment => environment.IsPerUser && environment.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            string userString = user == null ? null : user.Value;

            // For PATH the machine value comes first: machine "C:\Windows" and user "C:\Tools"
            // give "C:\Windows;C:\Tools".
            if (localMachine && userString != null && machineString != null)
                return String.Join(";", new string[] { machineString, userString });
            // If only one scope has the variable, that value is returned; if neither has it, the
            // result is an empty string rather than null.
            return userString ?? machineString ?? String.Empty;
        }
        /// <summary>
        /// Returns the first mapping in CustomDirectories order. GetAllPath never returns an empty
        /// list, so an unmapped path comes back unchanged.
        /// </summary>
        public string GetTargetPath(string msiPath)
        {
            if (String.IsNullOrEmpty(msiPath))
                throw new ArgumentException("msiPath can not be null or empty", "msiPath");
            return GetAllPath(msiPath).FirstOrDefault();
        }

        public List<string> GetAllPath(string msiPath)
        {
            if (String.IsNullOrEmpty(msiPath))
                throw new ArgumentException("msiPath can not be null or empty", "msiPath");
            // Leading backslashes are removed first, and the split is made on that same string.
            string trimmedPath = msiPath.TrimStart(new char[] { '\\' });
            // Example: "\\APPDIR\sub\file.txt" becomes "APPDIR\sub\file.txt", which gives
            // firstElement "APPDIR" and remainig "sub\file.txt". A path with no further backslash
            // is all first element, with nothing remaining.
            int firstSection = trimmedPath.IndexOf('\\');
            string firstElement;
            string remainig;
            if (firstSection != -1)
            {
                firstElement = trimmedPath.Substring(0, firstSection);
                remainig = trimmedPath.Substring(firstSection + 1, trimmedPath.Length - firstSection - 1);
            }
            else
            {
                firstElement = trimmedPath;
                remainig = String.Empty;
            }
            // DirId is matched with case-sensitive equality. Every directory with that id
            // contributes one candidate path.
            List<MachineDirectory> otherSettingsPaths = CustomDirectories.Where(item => item.DirId.Equals(firstElement)).ToList();
            if (otherSettingsPaths.Any())
            {
                List<string> result = new List<string>();
                // A trailing backslash on FullPath is dropped so the join has exactly one
                // separator: FullPath "C:\Data\" and remainig "sub\file.txt" give
                // "C:\Data\sub\file.txt".
                foreach (MachineDirectory machineDirectory in otherSettingsPaths)
                    result.Add(machineDirectory.FullPath.TrimEnd(new char[] { '\\' }) + (!String.IsNullOrEmpty(remainig) ? @"\" + remainig : String.Empty));
                return result;
            }
            // With no matching id, the input is returned exactly as given, including any leading
            // backslashes.
            return new List<string>(new string[] { msiPath });
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison, the same as the match in GetAllPath.
        /// </summary>
        public bool IsCustomDir(string dirId)
        {
            return CustomDirectories.Any(directory => directory.DirId == dirId);
        }

        /// <summary>
        /// Machine entries are marked IsPerUser false and user entries true, so the same name can
        /// appear once per scope and GetEnvironment can tell them apart.
        /// </summary>
        private void FillEnvironmet()
        {
            System.Collections.IDictionary globalVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine);
            System.Collections.IDictionary userVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User);
            System.Collections.IDictionary localVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Process);
          
            foreach (object key in globalVariables.Keys)
            {
                EnvironmentVariables.Add(new MachineEnvironment()
                {
                    Name = key as String,
                    Value = globalVariables[key] as String,
                    IsPerUser = false
                });
            }

            foreach (object key in userVariables.Keys)
            {
                EnvironmentVariables.Add(new MachineEnvironment()
                {
                    Name = key as String,
                    Value = userVariables[key] as String,
                    IsPerUser = true

                });
            }

            foreach (object key in localVariables.Keys)
            {
                // A process-scope variable is added as a per-user entry only when no machine or
                // user entry already has that exact, case-sensitive name. This keeps variables
                // that exist only in the current process.
                if (!EnvironmentVariables.Any(item => item.Name.Equals((key as String))))
                    EnvironmentVariables.Add(new MachineEnvironment()
                    {
                        Name = key as String,
                        Value = localVariables[key] as String,
                        IsPerUser = true
                    });
            }
        }

        /// <summary>
        /// Each "path" element must sit under a parent that carries Directory_id and must itself
        /// have a "path" attribute. Matching entries are added as MachineDirectory objects in
        /// document order.
        /// </summary>
        private void FillCustomDirectories()
        {
            IEnumerable<XElement> pathElements = SystemData.MsiTemplate.Descendants("path");
            
            foreach (XElement path in pathElements)
            {
                var dir = path.Parent;
                if (dir != null)
                {
                    var dirAttr = dir.Attribute("Directory_id");
                    var pathAttr = path.Attribute("path");
                    if (dirAttr != null && pathAttr != null)
                    {
                        var minOsVer = path.Attribute("os_min_ver");
                        // Without os_min_ver or os_max_ver the range defaults to 0 through 10. The
                        // attribute text is turned into a comparable number by
                        // SystemData.OsVersionCalc, and that number is compared with
                        // SystemData.OsVersion.
                        var minOsVerCalc = minOsVer != null ? SystemData.OsVersionCalc(minOsVer.Value, 0) : 0;

                        var maxOsVer = path.Attribute("os_max_ver");
                        var maxOsVerCalc = maxOsVer != null ? SystemData.OsVersionCalc(maxOsVer.Value, 10) : 10;

                        var systemTypeAttr = path.Attribute("SystemType");
                        // SystemType is lowercased and defaults to "x86". It must then equal
                        // SystemData.SystemType exactly.
                        var systemType = systemTypeAttr != null ? systemTypeAttr.Value.ToLower() : "x86";

                        if (minOsVerCalc <= SystemData.OsVersion && maxOsVerCalc >= SystemData.OsVersion
                            && systemType == SystemData.SystemType)
                        {
                            string firstElement;
                            var pathIdAttr = path.Attribute("path_id");
                            if (pathIdAttr != null)
                                firstElement = pathIdAttr.Value;
                            else
                            {
                                var pathVal = path.Attribute("path");
                                if (pathVal == null)
                                    continue;
                                // Without path_id, the directory path comes from
                                // DirectoryParser.PathParser. If the parser returns the text
                                // unchanged, the entry is skipped.
                                firstElement = DirectoryParser.PathParser(pathVal.Value);
                                if (pathVal.Value.Equals(firstElement, StringComparison.Ordinal))
                                    continue;
                            }
                            // An empty path_id or parser result adds nothing.
                            if (!String.IsNullOrEmpty(firstElement))
                                CustomDirectories.Add(new MachineDirectory(dirAttr.Value, firstElement));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One directory mapping: DirId is matched against the first segment of a path, and FullPath
    /// replaces it.
    /// </summary>
    [XmlRoot("dir")]
    [DebuggerDisplay("CustomDir: \"{DirId}\"")]
    public class MachineDirectory
    {

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. The empty strings keep the
        /// string operations in GetAllPath from meeting null.
        /// </summary>
        public MachineDirectory()
        {
            DirId = String.Empty;
            FullPath = String.Empty;
        }

        public MachineDirectory(String dirId, String fullPath)
        {
            DirId = dirId;
            FullPath = fullPath;
        }

        [XmlAttribute("id")]
        public String DirId { get; set; }

        [XmlAttribute("path")]
        public String FullPath { get; set; }

        /// <summary>
        /// Runtime-only flag, excluded from the XML form.
        /// </summary>
        [XmlIgnore]
        public Boolean AlreadyUsed { get; set; }
    }

    /// <summary>
    /// One stored environment variable. The "user" attribute records whether it came from user
    /// scope (true) or machine scope (false).
    /// </summary>
    [XmlRoot("env")]
    public class MachineEnvironment
    {

        [XmlAttribute("id")]
        public String Name { get; set; }

        [XmlAttribute("value")]
        public String Value { get; set; }

        [XmlAttribute("user")]
        public Boolean IsPerUser { get; set; }
    }

}
