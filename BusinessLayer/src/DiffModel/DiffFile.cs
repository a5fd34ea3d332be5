/*
 * Root of the XML diff document, holding the captured drives, registry, permissions, network,
 * environment, printer, service and product differences plus the application settings and target
 * machine configuration. After loading, PostDeserialized finishes child setup, relinks the
 * application settings to registry, INI and shortcut items and then clears the change flag.
 * FillAppSettings rebuilds the settings from a profile. GetNonStandardSubdirs walks included
 * directories to find those not covered by the machine configuration's custom directories, and
 * ExcludePermsForExclResources hands excluded directories, files and registry keys to the
 * permission list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel.AppSettings;
using BusinessLayer.DiffModel.EnvVars;
using BusinessLayer.DiffModel.NetConn;
using BusinessLayer.DiffModel.Printers;
using BusinessLayer.Permissions;
using BusinessLayer.ThinAppDiffParser;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils.Interfaces;
using BusinessLayer.Utils.MachineConfiguration;
using MSILayer;

namespace BusinessLayer.DiffModel
{
    [XmlRoot("diffFile")]
    public class DiffFile : IPostDeserialize
    {
        public DiffFile()
        {
            AppSettings = new AppSettings.AppSettings();
            NetworkConnectionsAndAdapters = new NetworkConnectionsAndAdapters();
            MappedNetworkDrives = new List<NetworkDrive>();
            EnvironmentVariables = new EnvironmentVariables();
            PrintersAndPrinterDrivers = new PrintersAndPrinterDrivers();
            Services = new List<Service>();
            Products = new List<ProductInfo>();
            MachineConfig = new MachineConfiguration();
        }

        /// <summary>
        /// Static, so one flag for the whole process: BasicItem sets it on construction and on
        /// include changes, and AppSettings.ReloadPredefinedProperties saves and restores it.
        /// </summary>
        public static bool IsChanged { get; set; }

        [XmlAttribute("machineArch")]
        public MachineArchitecture Architecture { get; set; }

        [XmlIgnore]
        public bool Is64Bit
        {
            // Any architecture other than x64 reads as 32-bit, and setting false always stores
            // x86.
            get { return Architecture == MachineArchitecture.x64; }
            set { Architecture = value ? MachineArchitecture.x64 : MachineArchitecture.x86; }
        }

        [XmlElement("localdrives")]
        public TLocalDrives LocalDrives { get; set; }

        [XmlElement("registry")]
        public TRegistry Registry { get; set; }

        [XmlElement("permissions")]
        public PermissionDifferenceList Permissions { get; set; }

        [XmlElement("networkConnectionsAndAdapters")]
        public NetworkConnectionsAndAdapters NetworkConnectionsAndAdapters { get; set; }

        [XmlArray("mappedNetworkDrives")]
        [XmlArrayItem("drive")]
        public List<NetworkDrive> MappedNetworkDrives { get; set; }

        [XmlElement("env_vars")]
        public EnvironmentVariables EnvironmentVariables { get; set; }

        [XmlElement("printers")]
        public PrintersAndPrinterDrivers PrintersAndPrinterDrivers { get; set; }

        [XmlArray("services")]
        [XmlArrayItem("service")]
        public List<Service> Services { get; set; }

        [XmlElement("product")]
        public List<ProductInfo> Products { get; set; }

        [XmlElement("INSTALLDIR")]
        public string InstallDir { get; set; }
        
        [XmlElement("AppSettings")]
        public AppSettings.AppSettings AppSettings { get; set; }

        [XmlElement("targetconfig")]
        public MachineConfiguration MachineConfig { get; set; }

        [XmlElement("summary")]
        public SummaryInfo Summary { get; set; }

        /// <summary>
        /// The ThinApp settings of the project; null when it has none (it is then not written).
        /// </summary>
        public ThinAppParams ThinAppParams { get; set; }

        public void PostDeserialized()
        {
            // Drives and registry are finished before ReLink, which walks their values, files and
            // shortcuts.
            if (LocalDrives != null)
            {
                LocalDrives.PostDeserialized();
            }

            if (Registry != null)
            {
                Registry.PostDeserialized();
            }

            if (AppSettings != null)
            {
                AppSettings.ReLink(Registry, LocalDrives);
            }

            if (EnvironmentVariables != null)
            {
                EnvironmentVariables.PostDeserialized();
            }

            // Cleared last because deserialization constructs BasicItem objects, each of which
            // sets the flag.
            IsChanged = false;
        }

        public void FillAppSettings(ProfileConfiguration profile, IEnumerable<Dictionary<string, string>> msiLogs)
        {
            // A fresh instance replaces the old one, so no earlier properties survive into Fill.
            AppSettings = new AppSettings.AppSettings();
            AppSettings.Fill(profile, Registry, LocalDrives, msiLogs);
        }

        /// <summary>
        /// Gets LowLevel subdirs not currently placed in <see cref="MachineConfiguration"/>.
        /// </summary>
        /// <param name="depth">Max depth up to that not standard folders will be searched.</param>
        public List<TDirectory> GetNonStandardSubdirs(int depth)
        {
            // Its path, or an empty string when absent, is passed down to stop descending inside
            // the user profile.
            MachineDirectory userProfileDir = MachineConfig.CustomDirectories.FirstOrDefault(directory => directory.DirId == "UserProfileFolder");
            
            List<TDirectory> nonStandardSubdirs = new List<TDirectory>();
            foreach (TDirectory drive in LocalDrives.Drives.Where(drive => drive.IsIncluded && drive.State != State.Removed))
            {
                // Each included, non-removed drive starts the recursion at depth 1, so depth 2
                // means its subdirectories may still be descended into.
                nonStandardSubdirs.AddRange(GetNonStandardSubdirs(drive, 1, depth, userProfileDir == null ? string.Empty : userProfileDir.FullPath));
            }
            return nonStandardSubdirs;
        }

        /// <summary>
        /// Gets LowLevel subdirs not currently placed in <see cref="MachineConfiguration"/>.
        /// </summary>
        /// <param name="dir"><see cref="TDirectory"/> that is currently processed.</param>
        /// <param name="depth">Current depth of search, starting from <see cref="LocalDrives"/>.</param>
        /// <param name="maxDepth">Max depth up to that not standard folders will be searched.</param>
        /// <param name="userProfile">Path to user profile to check not standard folders under Documents and Settings folder.</param>
        private List<TDirectory> GetNonStandardSubdirs(TDirectory dir, int depth, int maxDepth, string userProfile = null)
        {
            List<TDirectory> nonStandardSubdirs = new List<TDirectory>();

            int nextDepth;

            foreach (TDirectory directory in dir.SubDirectories
                .Where(directory => directory.IsIncluded && directory.State != State.Removed))
            {
                nextDepth = depth + 1;

                // A subdirectory is standard when some custom directory's path starts with its
                // path, case-insensitively, so both a custom directory and any ancestor of one
                // count as standard and are not listed.
                if (!MachineConfig.CustomDirectories.Any(machineDirectory => machineDirectory.FullPath.StartsWith(directory.FullPath, System.StringComparison.InvariantCultureIgnoreCase)))
                {
                    nonStandardSubdirs.Add(directory);
                }
                else
                {
                    // Reaching a standard folder resets the depth budget to 1 for it only.
                    nextDepth = 1;
                }

                // With maxDepth 2, a non-standard C:\Foo under drive C:\ gets nextDepth 2 and is
                // descended; its non-standard child C:\Foo\Bar gets 3, so it is listed but not
                // descended.
                if (nextDepth <= maxDepth)
                {
                    // The test is on the directory being scanned, so subdirectories directly under
                    // a path inside the user profile are still listed but never descended into.
                    if (string.IsNullOrEmpty(userProfile) || !dir.FullPath.StartsWith(userProfile, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        nonStandardSubdirs.AddRange(GetNonStandardSubdirs(directory, nextDepth, maxDepth, userProfile));
                    }
                }
            }

            return nonStandardSubdirs;
        }

        public void ExcludePermsForExclResources()
        {
            if (Permissions == null)
            {
                return;
            }

            // Not-included items are collected regardless of State, and only after the null check,
            // since without permission differences there is nothing to exclude.
            var excludedDirs = LocalDrives.GetAllDirectories(directory => !directory.IsIncluded);
            var excludedFiles = LocalDrives.GetAllFiles(file => !file.IsIncluded);
            var excludedRegKeys = Registry.GetAllKeys(key => !key.IsIncluded);

            Permissions.ExcludePermsForExclResources(excludedDirs, excludedFiles, excludedRegKeys);
        }
    }
}
