/*
 * Loads the snapshot settings from two files and exposes them as static properties. The static
 * constructor calls LoadConfiguration, which reads the default snapshot.config in the application
 * base directory and then calls LoadPerUserConfig. LoadPerUserConfig applies a per-user
 * snapshot.config from local application data on top and calls LoadScannedResourceList. That
 * method builds the ScannedItem steps that SnapshotProgress counts for progress reporting.
 * CheckFileRegExp and CheckAppSettingRegExp accept a value only when some inclusion rule matches
 * and no exclusion rule does, while SavePerUserConfig and SaveScannedResourceList write the
 * current selections back to the per-user file. All state is static and shared, so the order of
 * loading decides which values exist when each later step runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using ZetaLongPaths;
using Microsoft.Win32;

namespace BusinessLayer.Common.Configurations
{
    public static class SnapshotConfiguration
    {
        #region Counstructors

        /// <summary>
        /// The three collections are created before LoadConfiguration runs. That method clears
        /// AvoidedPermissionGroups and, through ReloadAppSettingsRegExps, AppSettingsRegExps, so
        /// creating them afterwards would either throw or replace values that had already been
        /// loaded.
        /// </summary>
        static SnapshotConfiguration()
        {
            // Set first because LoadConfiguration and LoadPerUserConfig append this name to the
            // snapshot folder path when they build SnapShotFolder.
            SetupCaptureFolderName = "SetupCapture";
            try
            {
                // OpenSubKey returns null for a missing key and GetValue returns null for a
                // missing value. Either case makes the next line throw, which sends control to the
                // fallback path in the catch block.
                var shellFolders = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", false);
                DocumentsFolder = shellFolders.GetValue("Personal").ToString();
            }
            catch
            {
                // Fallback when the shell-folder lookup fails: the user profile, then Documents,
                // then a fixed subfolder.
                DocumentsFolder = ZlpPathHelper.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "MSI Generator");
            }
            VendorMSIsProperties = new SortedDictionary<string, SortedDictionary<string, string>>();
            AvoidedPermissionGroups = new HashSet<string>();
            AppSettingsRegExps = new List<AppSettingsRegExp>();
            // Must come last in the constructor, because it fills the properties that were
            // initialised above it.
            LoadConfiguration();
        }

        #endregion Counstructors

        #region Class definitions

        /// <summary>
        /// Progress of one ScannedItem. SnapshotProgress counts an item as done only when it is
        /// Complete.
        /// </summary>
        public enum ScanState
        {
            None,
            Scanning,
            Complete,
            Error
        }

        /// <summary>
        /// The kind of work a ScannedItem stands for. SnapshotProgress keeps Comparing apart from
        /// all other kinds, and IsScanFinished looks only at LocalDrive, Registry, Permissions,
        /// Services and Devices.
        /// </summary>
        public enum SnapshotStepType : byte
        {
            Unknown,
            LocalDrive,
            Registry,
            Permissions,
            Services,
            Devices,
            Comparing,
            Zipping,
            Deleting
        }

        /// <summary>
        /// One selectable step of a snapshot or a comparison. It raises PropertyChanged for
        /// IsSelected and State so that listeners can follow both selection and progress.
        /// </summary>
        public class ScannedItem : INotifyPropertyChanged
        {
            private ScanState state;

            private bool isSelected;

            public ScannedItem()
            {
            }

            /// <summary>
            /// A new item with the values of the given one, for a list of its own.
            /// </summary>
            public ScannedItem(ScannedItem item)
            {
                Name = item.Name;
                Description = item.Description;
                // Writes the backing fields directly, so making the copy raises no
                // PropertyChanged. The copy also starts with no subscribers, because the event is
                // not copied.
                isSelected = item.IsSelected;
                state = item.State;
                SnapshotPath = item.SnapshotPath;
                Type = item.Type;
            }

            public string Name { get; set; }
            public string Description { get; set; }

            /// <summary>
            /// Only local drives show their description. A drive named "C:" with the description
            /// "Local Disk" displays as "C: (Local Disk)", and an empty description leaves just
            /// "C:". Every other type shows Name alone.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    switch (Type)
                    {
                        case SnapshotStepType.Unknown:
                            return Name;
                        case SnapshotStepType.LocalDrive:
                            return Name +
                                   (string.IsNullOrEmpty(Description)
                                        ? string.Empty
                                        : " (" + Description + ")");
                        case SnapshotStepType.Registry:
                            return Name;
                        default:
                            return Name;
                    }
                }
            }

            public bool IsSelected
            {
                get
                {
                    return isSelected;
                }
                set
                {
                    // Assigning the value the property already holds raises no event, so repeated
                    // assignments during loading do not notify listeners.
                    if (value != isSelected)
                    {
                        isSelected = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("IsSelected"));
                    }
                }
            }

            public ScanState State
            {
                get
                {
                    return state;
                }
                set
                {
                    // As with IsSelected, only a real change of state raises PropertyChanged.
                    if (value != state)
                    {
                        state = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("State"));
                    }
                }
            }

            public string SnapshotPath { get; set; }

            public SnapshotStepType Type { get; set; }

            /// <summary>
            /// Public, so callers can raise the event for any property name. The null check skips
            /// the call when nobody has subscribed.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Aggregates the ScannedItems of one snapshot run. The finished flags and counters are
        /// computed from selection and state each time they are read, and nothing is cached.
        /// </summary>
        public class SnapshotProgress
        {
            /// <summary>
            /// The step kinds that make up the scanning phase. Comparing, Zipping, Deleting and
            /// Unknown are not in this set.
            /// </summary>
            private static readonly HashSet<SnapshotStepType> scanningStepTypes = new HashSet<SnapshotStepType>
                                                                                      {
                                                                                          SnapshotStepType.Devices,
                                                                                          SnapshotStepType.Registry,
                                                                                          SnapshotStepType.Permissions,
                                                                                          SnapshotStepType.Services,
                                                                                          SnapshotStepType.LocalDrive
                                                                                      };

            public SnapshotProgress()
            {
                ScannedItems = new List<ScannedItem>();
            }

            public bool IsScanFinished
            {
                get
                {
                    // True when no selected scanning step is still short of Complete. Unselected
                    // items and items of other kinds never hold it back, so with nothing selected
                    // the result is true.
                    return !ScannedItems.Any(item => item.IsSelected && scanningStepTypes.Contains(item.Type) && item.State != ScanState.Complete);
                }
            }

            public bool IsSnapshotFinished
            {
                get
                {
                    // Compares two counts taken over the same filter. For example, 9 selected
                    // non-comparing items of which 9 are Complete gives true. The zipping and
                    // deleting steps count here along with the scanning steps.
                    return TotalSnapshotNum == FinishedNum;
                }
            }

            /// <summary>
            /// Holds the same objects as LocalDrives, RegistryRoots and the static step properties,
            /// so a change made through either side is seen through the other.
            /// </summary>
            public List<ScannedItem> ScannedItems { get; private set; }

            /// <summary>
            /// Creation, Archiving, Deletion count
            /// </summary>
            public int TotalSnapshotNum
            {
                get
                {
                    // Counts selected items of every kind except Comparing, so the zipping and
                    // deleting steps are included next to the scanning steps.
                    return ScannedItems.Count(item => item.IsSelected && item.Type != SnapshotStepType.Comparing);
                }
            }

            /// <summary>
            /// Creation, Archiving, Deletion Finished Count
            /// </summary>
            public int FinishedNum
            {
                // Uses the same filter as TotalSnapshotNum plus the Complete state, which is what
                // lets IsSnapshotFinished compare the two directly.
                get
                {
                    return ScannedItems.Count(item => item.IsSelected && item.State == ScanState.Complete && item.Type != SnapshotStepType.Comparing);
                }
            }

            public int TotalCompareNum
            {
                get
                {
                    // Comparison steps are counted apart from the snapshot steps, so progress of
                    // the comparing phase can be reported on its own.
                    return ScannedItems.Count(item => item.IsSelected && item.Type == SnapshotStepType.Comparing);
                }
            }

            public int FinishedCompareNum
            {
                get
                {
                    // The finished counterpart of TotalCompareNum; selected Comparing items in
                    // Complete state.
                    return ScannedItems.Count(item => item.IsSelected && item.State == ScanState.Complete && item.Type == SnapshotStepType.Comparing);
                }
            }

            public IEnumerable<ScannedItem> ScanningItems
            {
                get
                {
                    // Ignores IsSelected, so any item currently in the Scanning state is returned.
                    // The query is lazy and is evaluated only when enumerated.
                    return ScannedItems.Where(item => item.State == ScanState.Scanning);
                }
            }

            public void Reset()
            {
                // Only State is reset. Selections stay as they are, so a new run reuses the same
                // choices.
                foreach (ScannedItem item in ScannedItems)
                {
                    item.State = ScanState.None;
                }
            }
        }

        #endregion Class definitions

        #region Constants

        /// <summary>
        /// Used when the default configuration has no MaxIniFileSize value that parses as a uint.
        /// </summary>
        private const uint DefaultMaxIniFilesize = 65535;
        /// <summary>
        /// Used when the default configuration has no MaxRegStringVal value that parses as a uint.
        /// </summary>
        private const uint DefaultMaxRegStringVal = 2048;

        #endregion Constants

        #region Members

        /// <summary>
        /// Root element of the default configuration file, kept so that GetConfigurationNode can
        /// hand out its children. It stays null when that file is missing or has no root.
        /// </summary>
        private static XElement _configRoot;
        /// <summary>
        /// Nodes that asked for their configuration through GetConfigurationNode, in the order they
        /// asked. SaveNodes later lets each of them write its element back.
        /// </summary>
        private static LinkedList<IConfigurationNode> _configurationNodes = new LinkedList<IConfigurationNode>();

        #endregion Members

        #region Properties

        /// <summary>
        /// Compiled app-setting rules that ReloadAppSettingsRegExps builds from AppSettingRegExp.
        /// Only entries whose pattern compiled and whose AppliedTo parsed are in this list.
        /// </summary>
        public static List<AppSettingsRegExp> AppSettingsRegExps { get; private set; }

        /// <summary>
        /// Filled by LoadConfiguration from Printers/KeysForExclude. When that section yields no
        /// keys, three built-in registry paths are used instead.
        /// </summary>
        public static List<string> PrinterKeysForExclude { get; set; }

        /// <summary>
        /// char sets that will convert if edit INI
        /// </summary>
        public static Dictionary<int, string> CodePageList { get; set; }

        /// <summary>
        /// Dictionary of Company names
        /// </summary>
        public static SortedDictionary<string, SortedDictionary<string, string>> VendorMSIsProperties { get; private set; }

        /// <summary>
        /// SIDs read from Permissions/AvoidedGroups in the default file. Because this is a set, a
        /// repeated SID is kept only once.
        /// </summary>
        public static HashSet<string> AvoidedPermissionGroups { get; private set; }

        #region Scanned Results

        /// <summary>
        /// Rebuilt by LoadScannedResourceList each time it runs. It holds the same ScannedItem
        /// objects as LocalDrives, RegistryRoots and the step properties below.
        /// </summary>
        public static SnapshotProgress ProgressState { get; private set; }

        /// <summary>
        /// Filled by ListLocalDrives from the WMI query named WQLLocalDrives, with every drive
        /// selected until the stored selection is applied.
        /// </summary>
        public static List<ScannedItem> LocalDrives { get; private set; }

        /// <summary>
        /// Always the three roots HKLM, HKCU and HKU\.DEFAULT, each selected until the stored
        /// selection is applied.
        /// </summary>
        public static List<ScannedItem> RegistryRoots { get; private set; }

        public static List<ScannedItem> CompareSteps
        {
            get
            {
                // Builds a new list on every read, so adding to it or removing from it leaves
                // ProgressState unchanged. The items inside the list are the shared objects.
                return ProgressState.ScannedItems.Where(item => item.Type == SnapshotStepType.Comparing).ToList();
            }
        }

        public static bool AbortSnapshoting { get; set; }
        /// <summary>
        /// These items are created by LoadScannedResourceList and also placed in
        /// ProgressState.ScannedItems. SavePerUserConfig and SaveScannedResourceList store the
        /// IsSelected of the permissions, services and devices items.
        /// </summary>
        public static ScannedItem DevicesSnapshot { get; private set; }
        public static ScannedItem ServicesSnapshot { get; private set; }
        public static ScannedItem PermissionsSnapshot { get; private set; }
        public static ScannedItem MsiGenComparing { get; private set; }
        public static ScannedItem PermissionsComparing { get; private set; }
        public static ScannedItem FileRegistryComparing { get; private set; }
        public static ScannedItem FilteringProcess { get; private set; }
        public static ScannedItem ZippingProcess { get; private set; }
        public static ScannedItem DeletingTrashProcess { get; private set; }

        #endregion Scanned Results

        /// <summary>
        /// The SysTracer folder plus SetupCaptureFolderName. LoadConfiguration sets it, and
        /// LoadPerUserConfig sets it again.
        /// </summary>
        public static string SnapShotFolder { get; set; }

        public static string SetupCaptureFolderName { get; set; }

        // path for Snapshot of SysTrace 
        public static string SnapShotFolderSysTracer { get; set; }

        public static string SySTracerSnapShotFolder1 { get; set; }

        public static string SySTracerSnapShotFolder2 { get; set; }

        /// <summary>
        /// Resolved by PathUtils.NormilizePath from the MsiShortcutFolder element of the default
        /// file.
        /// </summary>
        public static string MsiShortcutFolder { get; set; }

        /// <summary>
        /// Gets or sets the max size of the ini file to monitor.
        /// </summary>
        /// <value>The max size of the ini file.</value>
        public static uint MaxIniFileSize { get; set; }

        /// <summary>
        /// Gets or sets the max size of registry string value.
        /// </summary>
        /// <value>The max size of registry string value.</value>
        public static uint MaxRegStringVal { get; set; }

        // SnapShot Reg Exps
        public static List<RegExpData> IniFileRegExps { get; set; }

        /// <summary>
        /// Rules of type "appended", read from the default file only. The per-user file does not
        /// override them.
        /// </summary>
        public static List<RegExpData> AppendedFileRegExps { get; set; }

        /// <summary>
        /// Raw app-setting rules. They take effect only after ReloadAppSettingsRegExps compiles
        /// them into AppSettingsRegExps.
        /// </summary>
        public static List<RegExpData> AppSettingRegExp { get; set; }

        /// <summary>
        /// Rules of type "binary", read from the default file only.
        /// </summary>
        public static List<RegExpData> BinaryFileRegExps { get; set; }

        /// <summary>
        /// Named WQL queries from the WQLs section. ListLocalDrives looks up the one named
        /// WQLLocalDrives.
        /// </summary>
        public static List<WmiSelect> WmiSelects { get; set; }

        #region ScanRules

        /// <summary>
        /// True only when the default file's ScanPermissions element reads "true" in any letter
        /// case.
        /// </summary>
        public static bool ScanPermissions { get; set; }

        /// <summary>
        /// Taken from the default file, then overridden by a MonitoringMsi value in the per-user
        /// file that parses as a bool.
        /// </summary>
        public static bool MonitoringMsi { get; set; }
        #endregion ScanRules

        #region Per User Configuration

        /// <summary>
        /// Set once, by the static constructor, from the shell-folder registry value or from the
        /// fallback path.
        /// </summary>
        public static string DocumentsFolder { get; private set; }

        public static string PerUserPackage
        {
            get
            {
                // Computed on each read from DocumentsFolder and a fixed subfolder. Both loaders
                // place the default Snapshots folder under it.
                return ZlpPathHelper.Combine(DocumentsFolder, "MSI Generator");
            }
        }

        public static string PerUserStorage
        {
            get
            {
                // Local application data plus a fixed subfolder. The per-user snapshot.config is
                // read from this folder and written to it.
                var directoryStorage =
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                return ZlpPathHelper.Combine(directoryStorage, "MSI Generator");
            }
        }

        #endregion Per User Configuration



        #endregion Properties

        #region Methods

        /// <summary>
        /// One file or app-setting rule as read from configuration. IsInclusion chooses include or
        /// exclude, AppliedTo names what the pattern is tested against, and Value is the pattern
        /// text, which is not compiled yet.
        /// </summary>
        public class RegExpData
        {
            public RegExpData(bool isIncl, string apply, string value, string description)
            {
                IsInclusion = isIncl;
                AppliedTo = apply;
                Value = value;
                Description = description;
            }

            public bool IsInclusion { get; private set; }

            public string AppliedTo { get; private set; }

            public string Value { get; private set; }

            public string Description { get; private set; }
        }

        /// <summary>
        /// A named WMI query string taken from the WQLs section.
        /// </summary>
        public class WmiSelect
        {
            public WmiSelect(string name, string select)
            {
                Name = name;
                Select = select;
            }

            public string Name { get; private set; }

            public string Select { get; private set; }
        }

        /// <summary>
        /// The compiled form of an app-setting rule, as used by CheckAppSettingRegExp.
        /// </summary>
        public class AppSettingsRegExp
        {
            public AppSettingsRegExp(RegExpType type, ActionType incl, AppliedToTypeForAppSetting appliedTo, string regExp, string group = null, string description = null)
            {
                Type = type;
                Incl = incl;
                AppliedTo = appliedTo;
                try
                {
                    // An invalid pattern throws ArgumentException, which is swallowed here. The
                    // object is still built, with RegExp left null, so callers must check RegExp
                    // before using it.
                    RegExp = new Regex(regExp, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }
                catch (ArgumentException)
                {
                }
                Group = group;
                Description = description;
                // Group falls back to Description when it is null or empty, so rules created with
                // an empty group are grouped by their description.
                if (string.IsNullOrEmpty(Group))
                {
                    Group = Description;
                }
            }

            public string Group { get; private set; }

            [Obsolete("Should be used Group - not Description")]
            public string Description { get; private set; }

            public RegExpType Type { get; private set; }

            public ActionType Incl { get; private set; }

            public AppliedToTypeForAppSetting AppliedTo { get; private set; }

            public Regex RegExp { get; private set; }
        }

        /// <summary>
        /// Rebuilds AppSettingsRegExps from AppSettingRegExp. LoadConfiguration calls it for the
        /// default rules, and LoadPerUserConfig calls it again after replacing them.
        /// </summary>
        public static void ReloadAppSettingsRegExps()
        {
            // Cleared even when AppSettingRegExp is null or empty, in which case the compiled list
            // simply ends up empty.
            AppSettingsRegExps.Clear();
            if (AppSettingRegExp != null && AppSettingRegExp.Any())
            {
                foreach (var regExp in AppSettingRegExp)
                {
                    AppliedToTypeForAppSetting appliedToType;
                    // Enum.TryParse is case-sensitive here and also accepts numeric text. An
                    // AppliedTo that names no enum member drops the rule.
                    if (Enum.TryParse(regExp.AppliedTo, out appliedToType))
                    {
                        // The RegExpData flag becomes the ActionType that CheckAppSettingRegExp
                        // filters on.
                        var actionType = regExp.IsInclusion ? ActionType.Inclusion : ActionType.Exclusion;
                        var summon = new AppSettingsRegExp(RegExpType.AppSetting,
                                                actionType,
                                                appliedToType,
                                                regExp.Value,
                                                string.Empty,
                                                regExp.Description);
                        // Rules whose pattern failed to compile are left out, so
                        // CheckAppSettingRegExp never meets a null RegExp.
                        if (summon.RegExp != null)
                        {
                            AppSettingsRegExps.Add(summon);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when at least one inclusion rule for applyTo matches and no exclusion
        /// rule for it does. Example: an inclusion "^app" with an exclusion "debug" gives true for
        /// "AppName" but false for "AppDebug". With no inclusion rules for that target the result
        /// is false.
        /// </summary>
        public static bool CheckAppSettingRegExp(AppliedToTypeForAppSetting applyTo, string value)
        {
            bool result = false;
            bool isExcludeMatch = false;
            bool isIncludeMatch = false;
            var inclusions =
                AppSettingsRegExps.Where(
                    exps => exps.Incl == ActionType.Inclusion && exps.AppliedTo == applyTo);
            foreach (var exps in inclusions)
            {
                var regExp = exps.RegExp;
                // The value is lower-cased with the current culture before matching, on top of the
                // IgnoreCase option the pattern was compiled with.
                var match = regExp.Match(value.ToLower()).Success;
                if (match)
                {
                    isIncludeMatch = true;
                    // The first matching inclusion is enough, and the remaining rules are not
                    // tried.
                    break;
                }
            }

            var exclusions =
                AppSettingsRegExps.Where(
                    exps => exps.Incl == ActionType.Exclusion && exps.AppliedTo == applyTo);
            foreach (var exps in exclusions)
            {
                var regExp = exps.RegExp;
                var match = regExp.Match(value.ToLower()).Success;
                if (match)
                {
                    isExcludeMatch = true;
                    break;
                }
            }

            // An exclusion match always wins over an inclusion match.
            if (isExcludeMatch == false)
            {
                if (isIncludeMatch)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Marked obsolete as an error, so any call to it fails to compile. It edits the existing
        /// per-user file in place rather than rebuilding it.
        /// </summary>
        [Obsolete("Use SavePerUserConfig", true)]
        public static void Save()
        {
            if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
            {
                ZlpIOHelper.CreateDirectory(PerUserStorage);
            }
            string configPath = ZlpPathHelper.Combine(PerUserStorage, "snapshot.config");
            XmlDocument document = new XmlDocument();
            // XmlDocument.Load throws when the file is missing, so this method expects an existing
            // file that already contains each element looked up below.
            document.Load(configPath);
            XmlNode onlyOneNode = document.GetElementsByTagName("SnapShotFolder")[0];
            onlyOneNode.InnerText = SnapShotFolderSysTracer;
            onlyOneNode = document.GetElementsByTagName("MsiShortcutFolder")[0];
            onlyOneNode.InnerText = MsiShortcutFolder;
            onlyOneNode = document.GetElementsByTagName("MaxIniFileSize")[0];
            onlyOneNode.InnerText = MaxIniFileSize.ToString(CultureInfo.InvariantCulture);
            onlyOneNode = document.GetElementsByTagName("MaxRegStringVal")[0];
            onlyOneNode.InnerText = MaxRegStringVal.ToString(CultureInfo.InvariantCulture);

            onlyOneNode = document.GetElementsByTagName("ScanPermissions")[0];
            onlyOneNode.InnerText = ScanPermissions.ToString(CultureInfo.InvariantCulture);

            // MonitoringMsi is the only setting here that is added when absent; the other elements
            // are expected to exist already.
            var monitoringMsiNode = document.GetElementsByTagName("MonitoringMsi");

            if (monitoringMsiNode[0] != null)
                document.GetElementsByTagName("MonitoringMsi")[0].InnerText = MonitoringMsi.ToString(CultureInfo.InvariantCulture);
            else
            {
                XmlElement monitoringMsiElement = document.CreateElement("MonitoringMsi");
                monitoringMsiElement.InnerText = MonitoringMsi.ToString(CultureInfo.InvariantCulture);
                document.DocumentElement.AppendChild(monitoringMsiElement);
            }


            // File section
            XmlNode onlyOneElement = document.GetElementsByTagName("FilesRegExp")[0];
            // RemoveAll drops both the children and the attributes of FilesRegExp before all three
            // rule lists are written back.
            onlyOneElement.RemoveAll();

            // ini
            foreach (RegExpData file in IniFileRegExps)
            {
                XmlElement newElement = document.CreateElement("file");
                newElement.SetAttribute("type", "ini");
                newElement.SetAttribute("incl", file.IsInclusion.ToString(CultureInfo.InvariantCulture));
                newElement.SetAttribute("apply", file.AppliedTo);
                newElement.SetAttribute("value", file.Value);
                newElement.SetAttribute("description", file.Description);
                onlyOneElement.AppendChild(newElement);
            }

            // appended
            foreach (RegExpData file in AppendedFileRegExps)
            {
                XmlElement newElement = document.CreateElement("file");
                newElement.SetAttribute("type", "appended");
                newElement.SetAttribute("incl", file.IsInclusion.ToString(CultureInfo.InvariantCulture));
                newElement.SetAttribute("apply", file.AppliedTo);
                newElement.SetAttribute("value", file.Value);
                newElement.SetAttribute("description", file.Description);
                onlyOneElement.AppendChild(newElement);
            }

            //binary
            foreach (RegExpData file in BinaryFileRegExps)
            {
                XmlElement newElement = document.CreateElement("file");
                newElement.SetAttribute("type", "binary");
                newElement.SetAttribute("incl", file.IsInclusion.ToString(CultureInfo.InvariantCulture));
                newElement.SetAttribute("apply", file.AppliedTo);
                newElement.SetAttribute("value", file.Value);
                newElement.SetAttribute("description", file.Description);
                onlyOneElement.AppendChild(newElement);
            }


            // Lets each node registered through GetConfigurationNode write its own element before
            // the document is saved.
            SaveNodes(document);
            document.Save(configPath);

            // Called after the save because it loads the file from disk again. If it ran earlier,
            // its ScannedResources changes would be overwritten when this document is saved.
            SaveScannedResourceList(configPath);
        }

        /// <summary>
        /// Writes the per-user file from scratch, so only the elements built below are kept.
        /// ScanPermissions, MsiShortcutFolder and the appended and binary rules are not written. It
        /// reads RegistryRoots, LocalDrives and the permission, service and device items, so
        /// LoadScannedResourceList must have run first, and PerUserStorage must already exist.
        /// </summary>
        public static void SavePerUserConfig()
        {
            var userConfigPath = ZlpPathHelper.Combine(PerUserStorage, "snapshot.config");
            var xDoc = new XDocument();
            xDoc.Add(new XElement("configuration"));
            if (xDoc.Root == null)
            {
                return;
            }
            // The SnapShotFolder element stores the SysTracer folder, which LoadPerUserConfig
            // reads back into SnapShotFolderSysTracer.
            var tag = new XElement("SnapShotFolder") { Value = SnapShotFolderSysTracer };
            xDoc.Root.Add(tag);

            tag = new XElement("MonitoringMsi",
                MonitoringMsi.ToString(CultureInfo.InvariantCulture));
            xDoc.Root.Add(tag);

            tag = new XElement("MaxIniFileSize");
            tag.Value = MaxIniFileSize.ToString(CultureInfo.InvariantCulture);
            xDoc.Root.Add(tag);

            tag = new XElement("MaxRegStringVal");
            tag.Value = MaxRegStringVal.ToString(CultureInfo.InvariantCulture);
            xDoc.Root.Add(tag);

            tag = new XElement("FilesRegExp");
            XElement node;
            // Only ini rules are written. This matches LoadPerUserConfig, which reads only type
            // "ini" back from this file.
            foreach (RegExpData file in IniFileRegExps)
            {
                node = new XElement("file");
                node.SetAttributeValue("type", "ini");
                // XAttribute formats a bool as "true" or "false", which bool.TryParse in
                // LoadPerUserConfig accepts.
                node.SetAttributeValue("incl", file.IsInclusion);
                node.SetAttributeValue("apply", file.AppliedTo);
                node.SetAttributeValue("value", file.Value);
                // A null description is stored as an empty attribute rather than dropping the
                // attribute.
                node.SetAttributeValue("description", file.Description ?? string.Empty);

                tag.Add(node);
            }
            xDoc.Root.Add(tag);
            #region AppSettings
            tag = new XElement("AppSettingsRegExp");
            XElement appSetting;
            // AppSettingRegExp is created by LoadConfiguration. Type is always written as
            // "AppSetting" because LoadRegExpDataFromXml skips entries that have no Type.
            foreach (var regExpData in AppSettingRegExp)
            {
                appSetting = new XElement("AppSetting");
                appSetting.SetAttributeValue("Type", "AppSetting");
                // Written as the exact words LoadRegExpDataFromXml compares against; only
                // "Inclusion" reads back as an inclusion rule.
                appSetting.SetAttributeValue("Action", regExpData.IsInclusion ? "Inclusion" : "Exclusion");
                appSetting.SetAttributeValue("AppliedTo", regExpData.AppliedTo);
                appSetting.SetAttributeValue("RegExp", regExpData.Value);
                appSetting.SetAttributeValue("Description", regExpData.Description ?? string.Empty);
                tag.Add(appSetting);
            }

            xDoc.Root.Add(tag);
            #endregion
            tag = new XElement("ScannedResources");
            // "*" means every root is selected. Otherwise the selected names are joined with
            // spaces: with HKLM and HKCU selected the value is "HKLM HKCU". With none selected the
            // joined text is empty, and LoadScannedResourceList reads an empty value back as all
            // selected.
            if (RegistryRoots.Any(item => !item.IsSelected))
            {
                var reg = from root in RegistryRoots
                          where root.IsSelected
                          select root.Name;

                tag.SetAttributeValue("registry", string.Join(" ", reg));
            }
            else
            {
                tag.SetAttributeValue("registry", "*");
            }

            // Drives follow the same rule; for example "C: D:" is stored when a third drive is
            // deselected.
            if (LocalDrives.Any(item => !item.IsSelected))
            {
                var localDrv = from root in LocalDrives
                               where root.IsSelected
                               select root.Name;

                tag.SetAttributeValue("localdrives", string.Join(" ", localDrv));
            }
            else
            {
                tag.SetAttributeValue("localdrives", "*");
            }

            // XAttribute writes these as "true" or "false". On load, only "false" in any letter
            // case deselects an item.
            tag.SetAttributeValue("permissions", PermissionsSnapshot.IsSelected);
            tag.SetAttributeValue("services", ServicesSnapshot.IsSelected);
            tag.SetAttributeValue("devices", DevicesSnapshot.IsSelected);

            xDoc.Root.Add(tag);
            xDoc.Save(userConfigPath);
        }

        /// <summary>
        /// Selects everything only when neither drives nor registry roots have anything selected,
        /// and leaves any partial selection untouched. When both lists are empty, the All checks
        /// pass but nothing changes.
        /// </summary>
        public static void ResetScannedResourceList()
        {
            if (LocalDrives.All(el => el.IsSelected == false))
            {
                if (RegistryRoots.All(el => el.IsSelected == false))
                {
                    LocalDrives.ForEach(el => el.IsSelected = true);
                    RegistryRoots.ForEach(el => el.IsSelected = true);
                }
            }
        }

        /// <summary>
        /// Updates only the ScannedResources element of an existing settings file, which defaults
        /// to the per-user file. The file must exist, since XmlDocument.Load throws otherwise.
        /// </summary>
        public static void SaveScannedResourceList(string setingsFilePath = null)
        {
            XmlDocument document = new XmlDocument();
            document.Load(setingsFilePath ?? ZlpPathHelper.Combine(PerUserStorage, "snapshot.config"));

            XmlNode node;
            // When the element is missing it is appended under the document element, so a file
            // without it gains it on save.
            if ((node = document.SelectSingleNode("/configuration/ScannedResources")) == null)
            {
                node = document.DocumentElement.AppendChild(document.CreateElement("ScannedResources"));
            }

            XmlElement element = node as XmlElement;

            // Having nothing selected in either list is stored as "*" for both, the same as having
            // everything selected, so loading restores a full selection.
            if (RegistryRoots.All(item => !item.IsSelected)
                && LocalDrives.All(item => !item.IsSelected)
                )
            {
                element.SetAttribute("registry", "*");
                element.SetAttribute("localdrives", "*");
            }
            else
            {
                // From here at least one list has a selection. Each list is written as "*" when
                // fully selected, or as its selected names joined by spaces, such as "HKLM HKCU"
                // with HKU\.DEFAULT deselected. A list with nothing selected gets an empty value,
                // which also loads back as all selected.
                if (RegistryRoots.All(item => item.IsSelected))
                {
                    element.SetAttribute("registry", "*");
                }
                else
                {
                    IEnumerable<string> registryKeys = from key in RegistryRoots
                                                       where key.IsSelected
                                                       select key.Name;
                    element.SetAttribute("registry", string.Join(" ", registryKeys));
                }

                if (LocalDrives.All(item => item.IsSelected))
                {
                    element.SetAttribute("localdrives", "*");
                }
                else
                {
                    IEnumerable<string> drives = from drive in LocalDrives
                                                 where drive.IsSelected
                                                 select drive.Name;
                    element.SetAttribute("localdrives", string.Join(" ", drives));
                }
            }

            // bool.ToString gives "True" or "False". The loader compares against "false" ignoring
            // case, so either form reads back correctly.
            element.SetAttribute("permissions", PermissionsSnapshot.IsSelected.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("services", ServicesSnapshot.IsSelected.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("devices", DevicesSnapshot.IsSelected.ToString(CultureInfo.InvariantCulture));

            document.Save(setingsFilePath ?? ZlpPathHelper.Combine(PerUserStorage, "snapshot.config"));
        }

        /// <summary>
        /// Clears and refills the existing list instead of replacing it, so anyone holding a
        /// reference to the list sees the current items.
        /// </summary>
        private static void ListRegistryRoots()
        {
            if (RegistryRoots == null)
            {
                RegistryRoots = new List<ScannedItem>();
            }

            RegistryRoots.Clear();

            // These names must match the words stored in ScannedResources, because loading
            // compares them exactly.
            RegistryRoots.Add(new ScannedItem { Name = "HKLM", IsSelected = true, Type = SnapshotStepType.Registry });
            RegistryRoots.Add(new ScannedItem { Name = "HKCU", IsSelected = true, Type = SnapshotStepType.Registry });
            RegistryRoots.Add(new ScannedItem { Name = @"HKU\.DEFAULT", IsSelected = true, Type = SnapshotStepType.Registry });
        }

        /// <summary>
        /// Runs the WQL query named WQLLocalDrives and adds one selected LocalDrive item for each
        /// result that has a Name. LoadConfiguration must have filled WmiSelects first.
        /// </summary>
        private static void ListLocalDrives()
        {
            if (LocalDrives == null)
            {
                LocalDrives = new List<ScannedItem>();
            }

            LocalDrives.Clear();

            // The name lookup is ordinal, so the case must match exactly.
            IEnumerable<WmiSelect> queryEnum = from wql in WmiSelects
                                               where wql.Name.Equals("WQLLocalDrives", StringComparison.Ordinal)
                                               select wql;

            WmiSelect query = queryEnum.FirstOrDefault();
            // Without that query the drive list stays empty.
            if (query == null)
            {
                return;
            }

            // The LINQ query below is deferred; the WMI search actually runs when AddRange
            // enumerates it.
            ManagementObjectSearcher mos = new ManagementObjectSearcher(query.Select);
            var logicalDrives = from ManagementObject ld in mos.Get()
                                where ld["Name"] != null
                                select
                                    new ScannedItem
                                        {
                                            // Results with a null Name are filtered out above. A
                                            // null Description becomes an empty string, which
                                            // DisplayName then omits.
                                            Name = ld["Name"].ToString(),
                                            Description = ld["Description"] == null ? string.Empty : ld["Description"].ToString(),
                                            IsSelected = true,
                                            Type = SnapshotStepType.LocalDrive
                                        };

            LocalDrives.AddRange(logicalDrives);
        }

        /// <summary>
        /// Rebuilds ProgressState and every step item with all of them selected, then narrows the
        /// selection from the ScannedResources element of configXml. Items are added in a fixed
        /// order: drives, registry roots, permissions, devices, services, zipping, deleting, then
        /// the four comparing steps.
        /// </summary>
        private static void LoadScannedResourceList(XDocument configXml)
        {
            ProgressState = new SnapshotProgress();

            // ListLocalDrives depends on WmiSelects, so this must run after LoadConfiguration has
            // read the WQLs section.
            ListRegistryRoots();
            ListLocalDrives();

            foreach (ScannedItem drive in LocalDrives)
            {
                ProgressState.ScannedItems.Add(drive);
            }

            foreach (ScannedItem regRoot in RegistryRoots)
            {
                ProgressState.ScannedItems.Add(regRoot);
            }

            // These three items take their names from Messages by key, while the zipping, deleting
            // and comparing steps use fixed English names.
            PermissionsSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Permissions,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_PERMISSIONS"),
                IsSelected = true
            };
            DevicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Devices,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_DEVICES"),
                IsSelected = true
            };
            ServicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Services,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_SERVICES"),
                IsSelected = true
            };
            ZippingProcess = new ScannedItem
            {
                Type = SnapshotStepType.Zipping,
                IsSelected = true,
                State = ScanState.None,
                Name = "Saving snapshot"
            };
            DeletingTrashProcess = new ScannedItem
            {
                Type = SnapshotStepType.Deleting,
                IsSelected = true,
                State = ScanState.None,
                Name = "Deleting temporary files"
            };

            ProgressState.ScannedItems.Add(PermissionsSnapshot);
            ProgressState.ScannedItems.Add(DevicesSnapshot);
            ProgressState.ScannedItems.Add(ServicesSnapshot);
            ProgressState.ScannedItems.Add(ZippingProcess);
            ProgressState.ScannedItems.Add(DeletingTrashProcess);

            // The four Comparing items are counted by TotalCompareNum and FinishedCompareNum and
            // returned by CompareSteps, not by the snapshot counters.
            MsiGenComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Services and Devices"
            };
            PermissionsComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Permissions"
            };
            FileRegistryComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Files/Registry"
            };
            FilteringProcess = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Filtering"
            };

            ProgressState.ScannedItems.Add(MsiGenComparing);
            ProgressState.ScannedItems.Add(PermissionsComparing);
            ProgressState.ScannedItems.Add(FileRegistryComparing);
            ProgressState.ScannedItems.Add(FilteringProcess);

            // Without a configuration, every item stays selected.
            if (configXml == null || configXml.Root == null)
            {
                return;
            }

            XElement scannedResources = configXml.Root.Element("ScannedResources");
            if (scannedResources == null || (scannedResources.HasAttributes == false))
            {
                return;
            }

            XAttribute attribute = scannedResources.Attribute("registry");

            // A missing, empty or "*" attribute keeps all roots selected. Otherwise a root stays
            // selected only if its name appears exactly, so "HKLM HKCU" deselects HKU\.DEFAULT.
            if (attribute != null && (string.IsNullOrEmpty(attribute.Value) == false && attribute.Value.Trim() != "*"))
            {
                // Splits on spaces and tabs. Doubled separators produce empty entries, which match
                // no name.
                string[] registryKeys = attribute.Value.Split(new[] { ' ', '\t' });

                foreach (ScannedItem regRoot in RegistryRoots)
                {
                    // Contains on a string array compares case-sensitively, so "hklm" would not
                    // select HKLM.
                    regRoot.IsSelected = registryKeys.Contains(regRoot.Name);
                }
            }

            attribute = scannedResources.Attribute("localdrives");
            // Drives follow the same rule as registry roots.
            if (attribute != null && (string.IsNullOrEmpty(attribute.Value) == false && attribute.Value.Trim() != "*"))
            {
                string[] drives = attribute.Value.Split(new[] { ' ', '\t' });

                foreach (ScannedItem drive in LocalDrives)
                {
                    drive.IsSelected = drives.Contains(drive.Name);
                }
            }

            attribute = scannedResources.Attribute("permissions");
            // Selected unless the value is "false" in any letter case. A missing or empty
            // attribute, or any other text such as "no", leaves the item selected.
            PermissionsSnapshot.IsSelected = attribute == null || string.IsNullOrEmpty(attribute.Value) || (attribute.Value.Equals("false", StringComparison.OrdinalIgnoreCase) == false);
            attribute = scannedResources.Attribute("devices");
            DevicesSnapshot.IsSelected = attribute == null || string.IsNullOrEmpty(attribute.Value) || (attribute.Value.Equals("false", StringComparison.OrdinalIgnoreCase) == false);
            attribute = scannedResources.Attribute("services");
            ServicesSnapshot.IsSelected = attribute == null || string.IsNullOrEmpty(attribute.Value) || (attribute.Value.Equals("false", StringComparison.OrdinalIgnoreCase) == false);
        }

        /// <summary>
        /// Obsolete as an error, so no call to it can compile. Unlike the XDocument overload, it
        /// upper-cases the stored names, splits only on spaces and does not create the zipping and
        /// deleting steps.
        /// </summary>
        [Obsolete("Use variant with XML path", true)]
        private static void LoadScannedResourceList(string setingsFilePath)
        {
            ProgressState = new SnapshotProgress();

            ListRegistryRoots();
            ListLocalDrives();

            string[] filter;

            XmlDocument document = new XmlDocument();
            document.Load(setingsFilePath);

            XmlNode node = document.SelectSingleNode("/configuration/ScannedResources");

            XmlElement element = node as XmlElement;

            // A missing ScannedResources element, or a registry value of "*", selects every root.
            if (node == null || element.GetAttribute("registry") == "*")
            {
                foreach (ScannedItem regRoot in RegistryRoots)
                {
                    regRoot.IsSelected = true;
                }
            }
            else
            {
                // Upper-casing lets lower-case names in the file match "HKLM" or "HKCU"; the name
                // HKU\.DEFAULT is already upper case.
                string registryKeys = element.GetAttribute("registry").ToUpper(CultureInfo.InvariantCulture);
                filter = registryKeys.Split(' ');

                foreach (ScannedItem regRoot in RegistryRoots)
                {
                    regRoot.IsSelected = filter.Contains(regRoot.Name);
                }
            }

            if (node == null || element.GetAttribute("localdrives") == "*")
            {
                foreach (ScannedItem drive in LocalDrives)
                {
                    drive.IsSelected = true;
                }
            }
            else
            {
                string drives = element.GetAttribute("localdrives").ToUpper(CultureInfo.InvariantCulture);
                filter = drives.Split(' ');

                foreach (ScannedItem drive in LocalDrives)
                {
                    drive.IsSelected = filter.Contains(drive.Name);
                }
            }

            foreach (ScannedItem drive in LocalDrives)
            {
                ProgressState.ScannedItems.Add(drive);
            }

            foreach (ScannedItem regRoot in RegistryRoots)
            {
                ProgressState.ScannedItems.Add(regRoot);
            }

            PermissionsSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Permissions,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_PERMISSIONS")
            };
            DevicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Devices,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_DEVICES")
            };
            ServicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Services,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_SERVICES")
            };

            ProgressState.ScannedItems.Add(PermissionsSnapshot);
            ProgressState.ScannedItems.Add(DevicesSnapshot);
            ProgressState.ScannedItems.Add(ServicesSnapshot);

            // Selected when there is no element, or when the attribute is not "false" in any
            // letter case. GetAttribute returns an empty string for a missing attribute, which
            // also counts as selected.
            PermissionsSnapshot.IsSelected = node == null || (element.GetAttribute("permissions").ToLowerInvariant() != "false");
            DevicesSnapshot.IsSelected = node == null || (element.GetAttribute("devices").ToLowerInvariant() != "false");
            ServicesSnapshot.IsSelected = node == null || (element.GetAttribute("services").ToLowerInvariant() != "false");

            MsiGenComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Servisec and Devices"
            };
            PermissionsComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Permissions"
            };
            FileRegistryComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Files/Registry"
            };
            FilteringProcess = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Filtering"
            };

            ProgressState.ScannedItems.Add(MsiGenComparing);
            ProgressState.ScannedItems.Add(PermissionsComparing);
            ProgressState.ScannedItems.Add(FileRegistryComparing);
            ProgressState.ScannedItems.Add(FilteringProcess);
        }

        /// <summary>
        /// Returns the child of the default configuration root named by node.NodeName, or null when
        /// that element is missing. The node is also registered so that SaveNodes writes it back
        /// later. Before the default file has loaded, it returns null and registers nothing.
        /// </summary>
        public static XElement GetConfigurationNode(IConfigurationNode node)
        {
            if (_configRoot == null)
            {
                return null;
            }

            // Each call adds the node again, so a node that asks twice is also saved twice.
            _configurationNodes.AddLast(node);

            return _configRoot.Element(node.NodeName);
        }

        /// <summary>
        /// This method checks fileName and fileExt regExps occurance.
        /// </summary>
        /// <param name="type">type of file</param>
        /// <param name="fileName">file name with out full path</param>
        /// <param name="fileExt">file extension starts from point (.)</param>
        /// <returns>true if the file should be included and false - otherwise</returns>
        public static bool CheckFileRegExp(string type, string fileName, string fileExt)
        {
            // The type chooses the rule list: "ini", "appended" or "binary", and any other type
            // returns false. For each rule, an AppliedTo of exactly "FileName" tests the
            // lower-cased fileName, and every other AppliedTo tests the lower-cased fileExt.
            var isIncluded = false;
            // isIncludedByName ends up recording an exclusion match and isIncludedByExt an
            // inclusion match. The file is included only when there is an inclusion match and no
            // exclusion match.
            bool isIncludedByName = false;
            bool isIncludedByExt = false;
            switch (type)
            {
                case "ini":
                    #region ini
                    {//проверка на включение
                        // For ini files, rules whose AppliedTo starts with "Content" are skipped
                        // here. Appended and binary rules are not filtered this way.
                        var inclusionIni = IniFileRegExps.Where(exps => (exps.IsInclusion == true && exps.AppliedTo.StartsWith("Content") == false));
                        // Each call compiles a new Regex per rule, and only as far as Any
                        // enumerates. IgnorePatternWhitespace makes unescaped spaces in a pattern
                        // insignificant, and an invalid pattern throws ArgumentException out of
                        // this method.
                        var sectionRegexes = inclusionIni.Select(file => new
                                                                         {
                                                                             file,
                                                                             regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                                                                         });
                        // check file names
                        if (sectionRegexes.Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success).Any(reg => reg))
                        {
                            // Example: an inclusion rule with AppliedTo "FileExt" and the value
                            // "^\.ini$" matches a fileExt of ".INI" after lower-casing, so such a
                            // file is included unless an exclusion rule also matches.
                            isIncludedByExt = true;
                        }
                        //проверка на исключение
                        var exclusionsIni = IniFileRegExps.Where(exps => (exps.IsInclusion == false && exps.AppliedTo.StartsWith("Content") == false));
                        var exclexSectionRegexes = exclusionsIni.Select(file => new
                                                                                {
                                                                                    file,
                                                                                    regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                                                                                });
                        // check file names
                        if (exclexSectionRegexes.Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success).Any(reg => reg))
                        {
                            isIncludedByName = true;
                        }
                        //разрешение конфликтов
                        if (!isIncludedByName && isIncludedByExt)
                        {
                            // Reached only with an inclusion match and no exclusion match. For
                            // example, one rule including ".ini" and another excluding names that
                            // start with "desktop" leave desktop.ini out.
                            isIncluded = true;
                        }
                    }
                    break;
                #endregion

                case "appended":
                    #region appended
                    {//проверка на включение
                        // Appended rules use every entry in the list, whatever its AppliedTo, with
                        // the same include-unless-excluded logic as ini files.
                        var inclusionAppended = AppendedFileRegExps.Where(exps => exps.IsInclusion);
                        var appendedIniRegexes = inclusionAppended.Select(file => new
                                                                                      {
                                                                                          file,
                                                                                          regexp = new Regex(file.Value,
                                                                                              RegexOptions.IgnoreCase |
                                                                                              RegexOptions.IgnorePatternWhitespace)
                                                                                      });
                        //checking file names
                        if (appendedIniRegexes.Select(
                            e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                        {
                            isIncludedByExt = true;
                        }
                        //проверка на исключение
                        var exclusionAppended = AppendedFileRegExps.Where(exps => exps.IsInclusion == false);
                        var exclexAppendedRegexes = exclusionAppended.Select(file => new
                                                                                     {
                                                                                         file,
                                                                                         regexp = new Regex(file.Value,
                                                                                             RegexOptions.IgnoreCase |
                                                                                             RegexOptions.IgnorePatternWhitespace)
                                                                                     });
                        //checking file names
                        if (exclexAppendedRegexes.Select(
                            e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                        {
                            isIncludedByName = true;
                        }
                        if (!isIncludedByName && isIncludedByExt)
                        {
                            isIncluded = true;
                        }
                    }
                    break;
                #endregion
                case "binary":
                    #region binary
                    {//проверка на включение
                        // Binary rules follow the same logic over BinaryFileRegExps.
                        var inclusionBinary = BinaryFileRegExps.Where(exps => exps.IsInclusion);
                        var binaryRegexes = inclusionBinary.Select(file => new
                                                                               {
                                                                                   file,
                                                                                   regexp = new Regex(file.Value,
                                                                                       RegexOptions.IgnoreCase |
                                                                                       RegexOptions.IgnorePatternWhitespace)
                                                                               });
                        //checking file names
                        if (binaryRegexes.Select(
                            e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                        {
                            isIncludedByExt = true;
                        }
                        //проверка на исключение
                        var exclusionBinary = BinaryFileRegExps.Where(exps => exps.IsInclusion == false);
                        var exclexbinaryRegexes = exclusionBinary.Select(file => new
                                                                                     {
                                                                                         file,
                                                                                         regexp = new Regex(file.Value,
                                                                                             RegexOptions.IgnoreCase |
                                                                                             RegexOptions.IgnorePatternWhitespace)
                                                                                     });
                        //checking file names
                        if (exclexbinaryRegexes.Select(
                            e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                        {
                            isIncludedByName = true;
                        }
                        //разрешение конфликтов
                        if (!isIncludedByName && isIncludedByExt)
                        {
                            isIncluded = true;
                        }
                    }
                    break;
                    #endregion
            }

            // Unknown types fall through the switch and return false.
            return isIncluded;
        }

        /// <summary>
        /// Overrides the snapshot folder, MonitoringMsi, both size limits, the ini rules and the
        /// app-setting rules with values from the per-user file, then applies its ScannedResources
        /// selection. When the file is missing, it builds the default selection and writes a new
        /// user file from the values loaded so far.
        /// </summary>
        private static void LoadPerUserConfig(string path)
        {
            if (!ZlpIOHelper.FileExists(path))
            {
                // The cast picks the XDocument overload, since a bare null would fit both
                // overloads and the call would be ambiguous. Passing null leaves every item
                // selected.
                LoadScannedResourceList((XDocument)null);

                if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
                {
                    ZlpIOHelper.CreateDirectory(PerUserStorage);
                }
                // Runs after LoadScannedResourceList and the directory creation, because
                // SavePerUserConfig reads the scanned items and writes into PerUserStorage.
                SavePerUserConfig();

                return;
            }
            // XDocument.Load throws on malformed XML, and the exception leaves this method.
            var userConfiguration = XDocument.Load(path);
            if (userConfiguration.Root == null)
            {
                return;
            }

            // First reset to the default Snapshots folder, then replaced by a non-empty
            // SnapShotFolder element. SnapShotFolder is derived from the result, so "D:\Snaps"
            // gives "D:\Snaps\SetupCapture".
            SnapShotFolderSysTracer = PerUserPackage + "\\Snapshots";
            XElement snapShotFolder = userConfiguration.Root.Element("SnapShotFolder");
            if (snapShotFolder != null && !string.IsNullOrEmpty(snapShotFolder.Value))
            {
                SnapShotFolderSysTracer = snapShotFolder.Value;
            }
            SnapShotFolder = SnapShotFolderSysTracer + "\\" + SetupCaptureFolderName;

            XElement monitoringMsi = userConfiguration.Root.Element("MonitoringMsi");

            // bool.TryParse accepts "true" or "false" in any letter case. Any other text keeps the
            // value read from the default file.
            if (monitoringMsi != null && !string.IsNullOrEmpty(monitoringMsi.Value) && bool.TryParse(monitoringMsi.Value, out bool monitoring))
            {
                MonitoringMsi = monitoring;
            }

            XElement maxIniFileSize = userConfiguration.Root.Element("MaxIniFileSize");
            // Accepts only a value that fits in a uint under the invariant culture, such as
            // "131072". Values like "-1" or "4294967296" fail and keep the default-file value.
            if (maxIniFileSize != null && !string.IsNullOrEmpty(maxIniFileSize.Value) &&
                uint.TryParse(maxIniFileSize.Value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out uint iniMaximumSize))
            {
                MaxIniFileSize = iniMaximumSize;
            }

            XElement maxRegStringVal = userConfiguration.Root.Element("MaxRegStringVal");
            if (maxRegStringVal != null && !string.IsNullOrEmpty(maxRegStringVal.Value) &&
                uint.TryParse(maxRegStringVal.Value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out uint localMaximumValue))
            {
                MaxRegStringVal = localMaximumValue;
            }

            XElement files = userConfiguration.Root.Element("FilesRegExp");
            // A FilesRegExp element replaces the default ini rules even when it holds no entries,
            // so an empty element clears them. Appended and binary rules are not touched.
            if (files != null)
            {
                if (IniFileRegExps == null)
                {
                    IniFileRegExps = new List<RegExpData>();
                }

                IniFileRegExps.Clear();

                var configRegExps = from file in files.Elements("file").Select(node => new { node, attr = node.Attribute("type") })
                                    where (file.attr != null) && (file.attr.Value == "ini")
                                    select file.node;

                foreach (XElement file in configRegExps)
                {
                    var type = file.Attribute("incl");
                    // An entry is skipped unless incl parses as a bool and both apply and value
                    // are non-empty. The description may be missing.
                    if (type == null || string.IsNullOrEmpty(type.Value) || (!bool.TryParse(type.Value, out bool isInclusion)))
                    {
                        continue;
                    }

                    type = file.Attribute("apply");
                    if (type == null || string.IsNullOrEmpty(type.Value))
                    {
                        continue;
                    }
                    string apply = type.Value;

                    type = file.Attribute("value");
                    if (type == null || string.IsNullOrEmpty(type.Value))
                    {
                        continue;
                    }
                    string value = type.Value;

                    type = file.Attribute("description");
                    string description = string.Empty;
                    if (type != null)
                    {
                        description = type.Value;
                    }

                    RegExpData data = new RegExpData(isInclusion, apply, value, description);
                    IniFileRegExps.Add(data);
                }
            }
            XElement appSettingRegExp = userConfiguration.Root.Element("AppSettingsRegExp");
            // An empty AppSettingsRegExp element keeps the default entries. The replaced list is
            // compiled again here.
            if (appSettingRegExp != null && appSettingRegExp.HasElements)
            {
                // Created if needed and then cleared, so the user's entries replace the defaults
                // rather than adding to them.
                if (AppSettingRegExp == null)
                {
                    AppSettingRegExp = new List<RegExpData>();
                }
                AppSettingRegExp.Clear();
                foreach (XElement element in appSettingRegExp.Elements("AppSetting"))
                {
                    // Entries without a Type attribute come back as null and are left out.
                    RegExpData data = LoadRegExpDataFromXml(element);
                    if (data != null)
                    {
                        AppSettingRegExp.Add(data);
                    }
                }
                ReloadAppSettingsRegExps();
            }

            // Applies this file's ScannedResources selection. It is reached only when the file
            // loaded with a root element.
            LoadScannedResourceList(userConfiguration);
        }

        /// <summary>
        /// Gives every node registered through GetConfigurationNode its element under the document
        /// root, creating an empty element when one is missing, and lets the node fill it in.
        /// </summary>
        private static void SaveNodes(XmlDocument document)
        {
            XmlElement rootElement = document.DocumentElement;
            foreach (IConfigurationNode node in _configurationNodes)
            {
                // NodeName is used as an XPath relative to the root, so it must be a valid element
                // name.
                XmlElement element = rootElement.SelectSingleNode(node.NodeName) as XmlElement;

                if (element == null)
                {
                    element = document.CreateElement(node.NodeName);
                    rootElement.AppendChild(element);
                }

                node.SaveConfiguration(element);
            }
        }

        /// <summary>
        /// Reads the default snapshot.config from the application base directory, which sets the
        /// rule lists, limits and folders. It then calls LoadPerUserConfig to apply the user's file
        /// on top and reads the avoided permission groups. Without the default file nothing is
        /// read, not even the user file.
        /// </summary>
        private static void LoadConfiguration()
        {
            _configurationNodes.Clear();

            string defaultConfigPath = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "snapshot.config");
            string userConfigPath = ZlpPathHelper.Combine(PerUserStorage, "snapshot.config");

            if (!ZlpIOHelper.FileExists(defaultConfigPath))
            {
                return;
            }
            var document = XDocument.Load(defaultConfigPath);
            if (document.Root == null)
            {
                return;
            }
            // Kept for GetConfigurationNode only once the file has loaded with a root element.
            _configRoot = document.Root;

            SnapShotFolderSysTracer = PerUserPackage + "\\Snapshots";
            XElement snapShotFolder = document.Root.Element("SnapShotFolder");
            if (snapShotFolder != null && !string.IsNullOrEmpty(snapShotFolder.Value))
            {
                SnapShotFolderSysTracer = snapShotFolder.Value;
            }
            ZlpIOHelper.CreateDirectory(SnapShotFolderSysTracer);
            // SnapShotFolder is the SysTracer folder plus SetupCaptureFolderName, which is why the
            // constructor sets that name before calling this method.
            SnapShotFolder = SnapShotFolderSysTracer + "\\" + SetupCaptureFolderName;
            ZlpIOHelper.CreateDirectory(SnapShotFolder);

            XElement msiShortcutFolder = document.Root.Element("MsiShortcutFolder");
            // An absent MsiShortcutFolder element passes an empty string, together with the
            // relative path AdditionalTools\msiShortcut and the base directory.
            MsiShortcutFolder = PathUtils.NormilizePath(msiShortcutFolder != null ? msiShortcutFolder.Value : string.Empty, @"AdditionalTools\msiShortcut", AppDomain.CurrentDomain.BaseDirectory);

            XElement maxIniFileSize = document.Root.Element("MaxIniFileSize");
            // A missing element, or a value that is not a uint, falls back to the constant; for
            // example "abc" gives 65535.
            MaxIniFileSize = maxIniFileSize != null && uint.TryParse(maxIniFileSize.Value, out uint sizeIni) ? sizeIni : DefaultMaxIniFilesize;
            XElement maxRegStringVal = document.Root.Element("MaxRegStringVal");
            MaxRegStringVal = maxRegStringVal != null && uint.TryParse(maxRegStringVal.Value, out uint maxSize) ? maxSize : DefaultMaxRegStringVal;

            // All four rule lists are replaced here, so any earlier rules are gone before the file
            // is read.
            IniFileRegExps = new List<RegExpData>();
            AppendedFileRegExps = new List<RegExpData>();
            AppSettingRegExp = new List<RegExpData>();
            BinaryFileRegExps = new List<RegExpData>();
            XElement scanPermissions = document.Root.Element("ScanPermissions");
            // Only "true" in any letter case enables it; values such as "1" or "yes" leave it
            // false.
            ScanPermissions = (scanPermissions != null && scanPermissions.Value.ToLower() == "true") ? true : false;

            XElement monitoringMsi = document.Root.Element("MonitoringMsi");

            // The same rule, using a current-culture case-insensitive comparison.
            MonitoringMsi = (monitoringMsi != null && monitoringMsi.Value.Equals("true", StringComparison.CurrentCultureIgnoreCase));

            // create the Reg Exps vars
            XElement files = document.Root.Element("FilesRegExp");
            if (files != null && files.HasElements)
            {
                foreach (XElement file in files.Elements("file"))
                {
                    // Entries without a type are skipped. Types other than "ini", "appended" and
                    // "binary" are read but not stored.
                    XAttribute type = file.Attribute("type");
                    if (type != null && !string.IsNullOrEmpty(type.Value))
                    {
                        XAttribute incl = file.Attribute("incl");
                        XAttribute apply = file.Attribute("apply");
                        XAttribute value = file.Attribute("value");
                        XAttribute description = file.Attribute("description");
                        // bool.Parse throws FormatException for any text other than "true" or
                        // "false" in any letter case, and it surfaces from the static constructor
                        // as a TypeInitializationException. A missing incl means the rule is an
                        // exclusion.
                        bool isIncl = (incl != null && !string.IsNullOrEmpty(incl.Value)) && bool.Parse(incl.Value);
                        // Missing attributes become empty strings, so RegExpData never holds null
                        // when built here.
                        string annply = (apply != null && !string.IsNullOrEmpty(apply.Value)) ? apply.Value : string.Empty;
                        string val = (value != null && !string.IsNullOrEmpty(value.Value)) ? value.Value : string.Empty;
                        string desc = (description != null && !string.IsNullOrEmpty(description.Value)) ? description.Value : string.Empty;

                        // create a Reg Exp
                        if (type.Value.CompareTo("ini") == 0)
                        {
                            IniFileRegExps.Add(new RegExpData(isIncl, annply, val, desc));
                        }
                        else if (type.Value.CompareTo("appended") == 0)
                        {
                            AppendedFileRegExps.Add(new RegExpData(isIncl, annply, val, desc));
                        }
                        else if (type.Value.CompareTo("binary") == 0)
                        {
                            BinaryFileRegExps.Add(new RegExpData(isIncl, annply, val, desc));
                        }
                    }
                }
            }

            // Recreated so the list is non-null before the WQLs section is read.
            WmiSelects = new List<WmiSelect>();

            XElement wqls = document.Root.Element("WQLs");

            if (wqls == null)
            {
                return;
            }

            if (!wqls.HasElements)
            {
                return;
            }

            // Only wql elements with both a non-empty name and a non-empty select are kept; the
            // others are dropped without notice.
            foreach (XElement wql in wqls.Elements("wql").Where(w =>
                                                                {
                                                                    XAttribute nameAttr = w.Attribute("name");
                                                                    XAttribute selectAttr = w.Attribute("select");
                                                                    return nameAttr != null && selectAttr != null && (!string.IsNullOrEmpty(nameAttr.Value) && (!string.IsNullOrEmpty(selectAttr.Value)));
                                                                }))
            {
                WmiSelects.Add(new WmiSelect(wql.Attribute("name").Value, wql.Attribute("select").Value));
            }
            // The default app-setting rules. Entries without a Type are skipped by
            // LoadRegExpDataFromXml.
            XElement appSettingRegExp = document.Root.Element("AppSettingsRegExp");
            if (appSettingRegExp != null && appSettingRegExp.HasElements)
            {
                foreach (XElement element in appSettingRegExp.Elements("AppSetting"))
                {
                    RegExpData data = LoadRegExpDataFromXml(element);
                    if (data != null)
                    {
                        AppSettingRegExp.Add(data);
                    }
                }
            }

            // The compiled AppSettingsRegExps are built here from the default entries only. If
            // LoadPerUserConfig later replaces AppSettingRegExp, the compiled list still holds the
            // defaults until ReloadAppSettingsRegExps is called again, which LoadPerUserConfig does.
            ReloadAppSettingsRegExps();

            //тут загружается таблица кодировок и исключаемые ключи реистров для принтеров
            #region IniCharReplace

            CodePageList = new Dictionary<int, string>();
            // Maps code page numbers to descriptions. Ids that are not integers, and entries
            // without a Description, are skipped. A repeated Id makes Dictionary.Add throw.
            XElement charSets = document.Root.Element("CodePageList");
            if (charSets != null && charSets.HasElements)
            {
                foreach (XElement chars in charSets.Elements("CodePage"))
                {
                    var codePage = chars.Attribute("Id");
                    if (codePage != null && (!string.IsNullOrEmpty(codePage.Value)))
                    {
                        int id;
                        if (int.TryParse(codePage.Value, out id))
                        {
                            var codePageName = chars.Attribute("Description");
                            if (codePageName != null)
                            {
                                CodePageList.Add(id, codePageName.Value);
                            }
                        }
                    }
                }
            }

            #endregion
            #region printerKeys
            PrinterKeysForExclude = new List<string>();
            XElement printers = document.Root.Element("Printers");
            if (printers != null)
            {
                XElement printerKeysElement = printers.Element("KeysForExclude");
                if (printerKeysElement != null && (printerKeysElement.HasElements))
                {
                    // Keeps only Key elements that have a non-empty value attribute.
                    IEnumerable<XAttribute> attributes = from key in printerKeysElement.Elements("Key")
                                                         let value = key.Attribute("value")
                                                         where value != null && (!string.IsNullOrEmpty(value.Value))
                                                         select value;
                    foreach (XAttribute attribute in attributes)
                    {
                        PrinterKeysForExclude.Add(attribute.Value);
                    }
                }
            }
            if (PrinterKeysForExclude.Count == 0)
            {
                //If printer keys are not defined in the configuration, default values are used.
                PrinterKeysForExclude.Add(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers\");
                PrinterKeysForExclude.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\");
                PrinterKeysForExclude.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Print\Printers\");
            }
            #endregion
            // Runs after all default-file rules and WmiSelects exist, because the user file
            // overrides some of them and LoadScannedResourceList needs the WQL queries.
            LoadPerUserConfig(userConfigPath);

            #region Permissions

            // Cleared before loading. The group SIDs come from the default file only and are read
            // after the user file has been applied.
            AvoidedPermissionGroups.Clear();
            XElement permissions = document.Root.Element("Permissions");

            if (permissions != null)
            {
                XElement avoidedGroups = permissions.Element("AvoidedGroups");
                if (avoidedGroups != null)
                {
                    foreach (var element in avoidedGroups.Elements("group"))
                    {
                        // SIDs are stored as written, with no check of their format.
                        var sid = element.Attribute("SID");
                        if (sid != null && (!string.IsNullOrEmpty(sid.Value)))
                        {
                            AvoidedPermissionGroups.Add(sid.Value);
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Turns one AppSetting element into a RegExpData, or returns null when Type is missing or
        /// empty. Action must be exactly "Inclusion", case-sensitive, to make an inclusion rule;
        /// anything else, including a missing Action, makes an exclusion. Missing AppliedTo, RegExp
        /// and Description become empty strings.
        /// </summary>
        private static RegExpData LoadRegExpDataFromXml(XElement element)
        {
            var type = element.Attribute("Type");
            if (type == null || string.IsNullOrEmpty(type.Value))
            {
                return null;
            }

            var action = element.Attribute("Action");
            var appliedTo = element.Attribute("AppliedTo");
            var regexp = element.Attribute("RegExp");
            var description = element.Attribute("Description");

            bool inclusion = false;
            if (action != null && (!string.IsNullOrEmpty(action.Value)))
            {
                inclusion = action.Value.Equals("Inclusion");
            }

            string apply = (appliedTo != null && !string.IsNullOrEmpty(appliedTo.Value)) ? appliedTo.Value : string.Empty;
            string regExp = (regexp != null && !string.IsNullOrEmpty(regexp.Value)) ? regexp.Value : string.Empty;
            string descr = (description != null && !string.IsNullOrEmpty(description.Value)) ? description.Value : string.Empty;

            // The Type value is only checked for presence and is not stored.
            // ReloadAppSettingsRegExps gives every rule RegExpType.AppSetting.
            return new RegExpData(inclusion, apply, regExp, descr);
        }

        #endregion Methods
    }
}
