/*
 * Holds process-wide settings and run state as static members, loaded once by the static
 * constructor from the program's app config and then overridden by a per-user XML file under the
 * local application data folder. LoadConfiguration reads each app setting with its own fallback,
 * picks the profile, filter and package folders, and sets the UI culture. It then calls
 * LoadPerUserConfig, which applies saved user values and calls CopyPerUserData to create and seed
 * the per-user folders and rewrite the per-user file. FillTextFields runs last and fills the
 * localized text table that GetText searches. Beside this loaded state, the class offers helpers
 * for named mutexes, the taskbar jump list and the licensing date check, and many plain properties
 * that the rest of the program reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Shell;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using BusinessLayer.Utils.MsiTemplate;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using MSILayer;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using BusinessLayer.DiffModel;

namespace BusinessLayer.Configurations
{
    /// <summary>
    /// Every member is static, so all state here is shared by the whole process, and the class adds
    /// no synchronization around reads or writes.
    /// </summary>
    public static class GeneralConfiguration
    {
        /// <summary>
        /// Localized text entries read from the resource file by FillTextFields and searched by
        /// GetText; entries are only ever appended, during static construction.
        /// </summary>
        private static readonly List<TextField> TextFields;
        /// <summary>
        /// File name of the per-user config; it is set first in the static constructor because
        /// PerUserAppConfig combines it and LoadConfiguration already needs that path.
        /// </summary>
        private static readonly string AppConfigName;
        /// <summary>
        /// The app configuration opened by LoadConfiguration; only its AppSettings are read, and
        /// the two obsolete save methods reopen it on the per-user copy.
        /// </summary>
        private static Configuration config;
        /// <summary>
        /// Backing value for IsDiff64Bit, visible only while DiffFileModel is null.
        /// </summary>
        private static bool isDiff64Bit;
        /// <summary>
        /// Cache for CurrentMachineCustomDirectories; null until the first read.
        /// </summary>
        private static List<MachineDirectory> currentMachineCustomDirectories;

        /// <summary>
        /// Runs once before any member is used. DocumentsFolder and TextFields must exist before
        /// LoadConfiguration, since the PackageFolder default goes through PerUserPackage and
        /// FillTextFields appends to TextFields.
        /// </summary>
        static GeneralConfiguration()
        {
            AppConfigName = "MSI Generator.config";
            try
            {
                // Reads the Documents location from the per-user Shell Folders registry value; if
                // the key is absent OpenSubKey returns null, and a null key or value makes the
                // dereference throw into the catch.
                RegistryKey shellFolders = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", false);
                DocumentsFolder = shellFolders.GetValue("Personal").ToString();
            }
            catch
            {
                // Fallback for any failure of the registry read: a path built under the user
                // profile folder.
                DocumentsFolder = ZlpPathHelper.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "MSI Generator");
            }
            TextFields = new List<TextField>();
            // Everything else is loaded here; an exception escaping it would surface as a
            // TypeInitializationException on the first use of the class.
            LoadConfiguration();
        }

        /// <summary>
        /// Fixed at false; nothing in this class changes it.
        /// </summary>
        public static bool IsHighsystem
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Constant 240 on every read; nothing in this class consults it.
        /// </summary>
        public static int MaxLenghtFileFolderName
        {
            get { return 240; }
        }

        /// <summary>
        /// Run-time state that is never saved: the set starts empty when Temp is first touched, and
        /// nothing in this class writes to it.
        /// </summary>
        public static class Temp
        {
            static Temp()
            {
                DisabledFeatures = new HashSet<string>();
            }

            public static HashSet<string> DisabledFeatures { get; set; }
        }

        #region External

        /// <summary>
        /// Set to true if file access operation failed with error ERROR_ACCESS_DENIED
        /// </summary>
        public static bool IsAccessDenied { get; set; }
        /// <summary>
        /// Path to file for which access was denied
        /// </summary>
        public static string PathToFileIsAccessDenied { get; set; }

        /// <summary>
        /// All three dates start as today's date in LoadConfiguration; CheckDateFromInternet
        /// replaces TimeDateFromInternet, and CheckEarliestDate raises DateForLicensing from all of
        /// them.
        /// </summary>
        public static DateTime BuildTimeDate { get; set; }
        public static DateTime TimeDateFromInternet { get; set; }
        public static DateTime DateForLicensing { get; set; }

        /// <summary>
        /// Of this group only ProductPadUrl and BuyNowLink are loaded here, from app settings of
        /// the same names; the others stay null until assigned.
        /// </summary>
        public static string NewVersionString { get; set; }
        public static string DownloadProductUrl { get; set; }
        public static string ProductPadUrl { get; set; }
        public static string BuyNowLink { get; set; }
        public static bool IsNewVersionAvailable { get; set; }

        public static string MstFilePath { get; set; }

        /// <summary>
        /// AppV5KeyPath and SequencerKeyName come from app settings of the same names and are empty
        /// strings when the key is absent.
        /// </summary>
        public static string AppV5KeyPath { get; set; }

        public static string SequencerKeyName { get; set; }

        /// <summary>
        /// Filled lazily: the first read runs MachineConfiguration.Fill and caches its
        /// CustomDirectories list, and every later read returns that same list object, so changes
        /// on the machine after the first read are not picked up.
        /// </summary>
        public static List<MachineDirectory> CurrentMachineCustomDirectories
        {
            get
            {
                if (currentMachineCustomDirectories == null)
                {
                    MachineConfiguration machineConfiguration = new MachineConfiguration();
                    machineConfiguration.Fill();

                    currentMachineCustomDirectories = machineConfiguration.CustomDirectories;
                }

                return currentMachineCustomDirectories;
            }
        }

        public static bool FillPackageTypeInWaitingForUserForm { get; set; }

        public static bool IsDiff64Bit
        {
            // A loaded DiffFileModel wins over the stored value. For example, setting IsDiff64Bit
            // to true while DiffFileModel.Is64Bit is false still reads false; once DiffFileModel
            // is null the stored true becomes visible.
            get { return DiffFileModel != null ? DiffFileModel.Is64Bit : isDiff64Bit; }
            set { isDiff64Bit = value; }
        }

        public static MstProductInfo CurrentMstProductInfo { get; set; }
        /// <summary>
        /// Plain holder of product fields as strings with no validation; CurrentMstProductInfo
        /// stays null until assigned.
        /// </summary>
        public class MstProductInfo
        {
            public string ProductName { get; set; }

            public string Manufacturer { get; set; }

            public string ProductVersion { get; set; }

            public string ProductLanguage { get; set; }

            public string ProductCode { get; set; }

            public string UpgradeCode { get; set; }
        }

        public static bool CreateMsiNewFormHasProblem { get; set; }

        public static SummaryInfo ActualSummaryInfo { get; set; }
        /// <summary>
        /// Constant base name, the same on every read.
        /// </summary>
        public static string DefaultDocuGeneratorFile
        {
            get { return "DocuGeneratorResult"; }
        }
        #endregion External

        #region Used by MsiGeneratorService

        /// <summary>
        /// Defaults to a Packages folder under PerUserPackage, is replaced by a non-empty
        /// PackageFolder app setting and then by the per-user file, and CopyPerUserData tries to
        /// create it.
        /// </summary>
        public static string PackageFolder { get; set; }

        public static bool IsShowPackageNameWarning { get; set; }

        public static bool IsExpandedInfoPanel { get; set; }
        public static bool NewDesigned { get; set; }
        /// <summary>
        /// When non-null, this model decides IsDiff64Bit.
        /// </summary>
        public static DiffFile DiffFileModel { get; set; }

        public static int SelectedProfile { get; set; }
        /// <summary>
        /// Semicolon-separated list of file paths, loaded from settings as an empty string when
        /// absent and turned into jump list entries by UpdateJumpList.
        /// </summary>
        public static string LastTenSnaps { get; set; }
        public static bool IsSysTracer { get; set; }
        public static string FirstSnapshotLocation { get; set; }
        public static string SecondSnapshotLocation { get; set; }
        public static bool CopyFiles { get; set; }
        public static bool IsSilenceMode { get; set; }
        /// <summary>
        /// Compared against the constants in MsiType.
        /// </summary>
        public static int RezultType { get; set; }
        public static string InfFileLocation { get; set; }
        public static string ProfilesFolder { get; set; }
        public static string MsiFileName { get; set; }
        public static bool MsiCodePageConflict { get; set; }

        public static string VendorMsiFileName { get; set; }

        public static int VendorMsiCodePage { get; set; }

        public static string LogFileForVendoMsi { get; set; }
        /// <summary>
        /// The exe and folder names in this group fall back to built-in names only when their app
        /// setting is absent; a present but empty setting stays empty. The keys differ from the
        /// property names: AppvCreatorExe, AppvCreatorPath, ICMCreatorExe, ICMCreatorPath,
        /// MsiEditorExe and MsiEditorPath.
        /// </summary>
        public static string AppvGeneratorExe { get; set; }
        public static string AppvGeneratorDirName { get; set; }
        public static string DocuGeneratorExe { get; set; }
        public static string DocuGeneratorDirName { get; set; }
        public static string MsiEditorExe { get; set; }
        public static string MsiEditorDirName { get; set; }
        /// <summary>
        /// Loaded from the InstallPath app setting, empty when missing, and overridden by a
        /// non-empty per-user value.
        /// </summary>
        public static string InstallPath { get; set; }
        /// <summary>
        /// Taken from the PackageName app setting, or empty; the per-user file's PackageName key
        /// changes only StaticPackageName, not this property.
        /// </summary>
        public static string PackageName { get; set; }

        /// <summary>
        /// This static property always presents the package name (should be assigned by PackageConfiguration)
        /// </summary>
        public static string StaticPackageName { get; private set; }

        /// <summary>
        /// The unique package name chosen when a capture starts (PackageName made unique in the
        /// package folder).
        /// </summary>
        public static string GeneratedPackageName { get; set; }

        /// <summary>
        /// The project a new blank project is copied from: app setting "NewMgpTemplatePath"
        /// (relative to the program folder), else Templates\template.mgp there.
        /// </summary>
        public static string NewMgpTemplatePath { get; private set; }

        /// <summary>
        /// The local user guide that the help menu opens (app setting "UserGuide", relative to the
        /// program folder); empty when none is configured.
        /// </summary>
        public static string UserGuide { get; private set; }

        /// <summary>
        /// Whether the start checks the .NET Framework version (app setting "CheckNETVersion",
        /// on unless set to false).
        /// </summary>
        public static bool CheckNETVersion { get; private set; }

        /// <summary>
        /// Support e-mail, online help and evaluation page.
        /// </summary>
        public static PaceCommonConfiguration PaceCommonConfiguration { get; private set; }

        /// <summary>
        /// The support desk account that feedback and error reports are sent to.
        /// </summary>
        public static ZendeskCredentials ZendeskCredentials { get; private set; }

        /// <summary>
        /// AutoInstall, AutoMode and UsePackDir are false unless their app setting is non-empty and
        /// converts to true; the first two can also be overridden by the per-user file and are
        /// saved back to it.
        /// </summary>
        public static bool AutoInstall { get; set; }
        public static bool AutoMode { get; set; }
        public static bool UsePackDir { get; set; }
        public static XContainer ExclusionList { get; set; }
        /// <summary>
        /// Saved back by SavePerUserConfig, with null written as an empty string.
        /// </summary>
        public static string DefaultProfileName { get; set; }
        /// <summary>
        /// Either a label from settings or German/English picked from the installed UI culture;
        /// LoadConfiguration maps German to de-DE and every other label to en-US.
        /// </summary>
        public static string CurrentUICulture { get; set; }
        /// <summary>
        /// Saved by member name and parsed back case-insensitively; reset to None during load and
        /// left at None when the saved name does not parse.
        /// </summary>
        public static ModeType CurrentMode { get; set; }
        /// <summary>
        /// Folder holding filter files; LoadConfiguration chooses it and CopyPerUserData creates
        /// and seeds it.
        /// </summary>
        public static string StandardExclusionFilesFolder { get; set; }
        public static bool CheckCurrentMachineExclusion { get; set; }
        public static string Option { get; set; }
        /// <summary>
        /// Cleared to empty during load; once set, GetPersistDir uses its folder.
        /// </summary>
        public static string DiffFileLocation { get; set; }
        /// <summary>
        /// The App-V package (.appv) to open instead of a project; null when a project is opened.
        /// </summary>
        public static string AppvFileLocation { get; set; }
        /// <summary>
        /// Hold the named mutexes acquired by TrySetDiffFileMutex and TrySetCreatePackageMutex;
        /// each new successful acquisition closes the previous one first.
        /// </summary>
        public static Mutex DiffFileMutex { get; set; }
        public static Mutex CreatePackageMutex { get; set; }
        public static string EditedValue { get; set; }
        public static bool IsRebooted { get; set; }
        public static string WorkFlowOption { get; set; }
        /// <summary>
        /// Starts as an empty list after load.
        /// </summary>
        public static List<string> ProgramPropertyPath { get; set; }
        public static DateTime ProccesStartTime { get; set; }
        /// <summary>
        /// The three cab limits and ActionDelaySec get built-in defaults when their setting is
        /// missing, empty or not a number; see the try blocks in LoadConfiguration.
        /// </summary>
        public static ulong CabMaxFiles { get; set; }
        public static ulong CabMaxSize { get; set; }
        public static long CabsInsideMaxSize { get; set; }
        public static ulong ActionDelaySec { get; set; }
        public static bool CheckAppExec { get; set; }
        /// <summary>
        /// Empty string unless the CheckHsLic app setting is non-empty.
        /// </summary>
        public static string CheckHsLic { get; set; }
        public static string AppLogFileName { get; set; }

        /// <summary>
        /// Persisted under the key StartDocuGenerator, both in the app settings read and in the
        /// per-user file.
        /// </summary>
        public static bool StartICMCreator { get; set; }
        public static string LastSysTracerSavedSnapshotPath { get; set; }
        /// <summary>
        /// Backed by a marker file in PerUserStorage rather than a field: reading returns true
        /// while the file is absent, so the value survives restarts. Assigning false creates the
        /// folder and an empty marker file, assigning true deletes the file, and either assignment
        /// does nothing when the file is already in the wanted state.
        /// </summary>
        public static bool ShowAminUserInfo
        {
            get
            {
                string releaseFile = ZlpPathHelper.Combine(PerUserStorage, "MSIGEN3C3751606B40471FA420F64C7698810B");
                return !ZlpIOHelper.FileExists(releaseFile);
            }
            set
            {
                string releaseFile = ZlpPathHelper.Combine(PerUserStorage, "MSIGEN3C3751606B40471FA420F64C7698810B");
                if (!value)
                {
                    if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
                    {
                        ZlpIOHelper.CreateDirectory(PerUserStorage);
                    }

                    if (!ZlpIOHelper.FileExists(releaseFile))
                    {
                        // CreateAlways with full access yields an empty file; wrapping the handle
                        // in a FileStream and disposing it closes the handle so the file is not
                        // left open.
                        SafeFileHandle file = ZlpIOHelper.CreateFileHandle(releaseFile, CreationDisposition.CreateAlways,
                            FileAccess.GenericAll, FileShare.Read);
                        using (System.IO.FileStream fs = new System.IO.FileStream(file, System.IO.FileAccess.ReadWrite))
                        {
                            fs.Flush();
                            fs.Close();
                        }
                    }
                }
                else
                {
                    if (ZlpIOHelper.FileExists(releaseFile))
                    {
                        ZlpIOHelper.DeleteFile(releaseFile);
                    }
                }
            }
        }

        #region Paths for Packaging

        /// <summary>
        /// Documents folder plus a fixed subfolder; the default parent of PackageFolder.
        /// </summary>
        public static string PerUserPackage
        {
            get
            {
                return ZlpPathHelper.Combine(DocumentsFolder, "MSI Generator");
            }
        }

        /// <summary>
        /// Set once by the static constructor, from the registry or its fallback.
        /// </summary>
        public static string DocumentsFolder
        {
            get;
            private set;
        }
        /// <summary>
        /// Path to directory where users files locate(MSI Editor config, Snaphots and so on)
        /// </summary>
        public static string PerUserStorage
        {
            get
            {
                // LocalApplicationData is per user and not roaming; this path, and the ones built
                // on it below, is recomputed on every read.
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                return ZlpPathHelper.Combine(baseDir, "MSI Generator");
            }
        }

        /// <summary>
        /// Per-user profile and filter folders, used when no folder is configured and whenever the
        /// per-user config file does not exist yet.
        /// </summary>
        public static string DefaultPerUserProfilesFolder
        {
            get
            {
                return ZlpPathHelper.Combine(PerUserStorage, "Profiles");
            }
        }

        public static string DefaultPerUserFiltersFolder
        {
            get
            {
                return ZlpPathHelper.Combine(PerUserStorage, "Filters");
            }
        }
        
        /// <summary>
        /// Machine-wide copies beside the program under its base directory; CopyPerUserData seeds
        /// the per-user folders from them.
        /// </summary>
        public static string MachineProfilesFolder
        {
            get
            {
                return ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            }
        }

        public static string MachineExclusionFilesFolder
        {
            get
            {
                return ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters");
            }
        }

        /// <summary>
        /// Path to per-user locate application config file
        /// </summary>
        public static string PerUserAppConfig
        {
            // Per-user settings file written by SavePerUserConfig and read by LoadPerUserConfig.
            get { return ZlpPathHelper.Combine(PerUserStorage, AppConfigName); }
        }
        #endregion Paths for Packaging

        #endregion Used by MsiGeneratorService

        #region Used by MpiGeneratorInn

        /// <summary>
        /// A present app setting gives its value even when empty, an absent one gives empty, and a
        /// non-empty per-user value overrides both.
        /// </summary>
        public static string SerialKey { get; set; }
        public static PackageType PackageType { get; set; }

        /// <summary>
        /// Deserialized from Templates\msi_template.xml under the base directory; stays null when
        /// that file is absent.
        /// </summary>
        public static MsiTemplate MSITemplate { get; private set; }

        [Obsolete("Use ProfileConfiguration.CurrentProfile.TransformUpdateOptions")]
        public static bool IsMstOnlyUpdate { get; set; }

        /// <summary>
        /// Joins GetPersistDir and the fixed file name with a backslash, so it follows
        /// DiffFileLocation as soon as that is set.
        /// </summary>
        public static string FoundFilesFilePath { get { return GetPersistDir() + "\\" + FoundFilesFileName; } }
        public static string FoundFilesFileName { get { return "found_files.xml"; } }
        /// <summary>
        /// Property for Auto.cs(if user set any filters, then a snapshot will be created only for monitoring directories)
        /// </summary>
        public static bool IsOnlyMonitoring { get; set; }

        public static string InstallDir { get; set; }

        /// <summary>
        /// Each of these is an empty string when its app setting is missing.
        /// </summary>
        public static string AppvGeneratorUrl { get; private set; }
        public static string DocuGeneratorUrl { get; private set; }
        public static string BaseProfileName { get; private set; }

        #endregion Used by MpiGeneratorInn

        /// <summary>
        /// Update windows 7 jumpList
        /// </summary>
        /// <param name="appPath">Path to application</param>
        public static bool UpdateJumpList(string appPath)
        {
            // A null list counts as success with nothing to do; an empty string still goes through
            // and replaces the jump list with an empty one.
            if (LastTenSnaps == null) { return true; }
            try
            {
                // A new list is attached to the running WPF application before it is filled; any
                // exception here or below makes the method return false.
                JumpList jumpList = new JumpList();
                JumpList.SetJumpList(System.Windows.Application.Current, jumpList);
                // Keeps only paths that still exist, then reverses them so the last path in the
                // string is listed first. For example, a;b;c with b deleted gives entries c then
                // a.
                List<ZlpFileInfo> listOfLastSnaps = LastTenSnaps.Split(new[] { ';' }).Where(ZlpIOHelper.FileExists)
                                                     .Select(path => new ZlpFileInfo(path)).ToList();
                listOfLastSnaps.Reverse();
                // Each entry shows the file name as title and the full path as description, and
                // launches appPath with the path in quotes so a path with spaces stays one
                // argument.
                var items = listOfLastSnaps.Select(listOfLastSnap => new JumpTask
                {
                    Title = ZlpPathHelper.GetFileNameFromFilePath(listOfLastSnap.FullName),
                    Description = listOfLastSnap.FullName,
                    CustomCategory = "Recent",
                    ApplicationPath = appPath,
                    Arguments = string.Format("\"{0}\"", listOfLastSnap.FullName)
                }).Cast<JumpItem>().ToList();

                jumpList.JumpItems.AddRange(items);
                // Apply commits the items; the added entries are not shown without it.
                jumpList.Apply();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void CheckDateFromInternet()
        {
            // Blocks on a network time request and keeps only the date part; LoadConfiguration
            // runs it on a background task whose failure is not observed, so TimeDateFromInternet
            // then keeps today's date.
            TimeDateFromInternet = NTPClientHelper.NtpClient.GetNetworkTime().Date;
        }

        public static void CheckEarliestDate()
        {
            // Only ever raises DateForLicensing, to the latest of the internet date, the build
            // date and the last-write dates of two system files. For example, with
            // DateForLicensing on the 10th and a file written on the 12th it becomes the 12th,
            // while a file dated the 5th changes nothing.
            if (TimeDateFromInternet > DateForLicensing)
            {
                DateForLicensing = TimeDateFromInternet;
            }
            if (BuildTimeDate > DateForLicensing)
            {
                DateForLicensing = BuildTimeDate;
            }
            string[] locations = {
                                         ZlpPathHelper.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"bootstat.dat"),
                                         ZlpPathHelper.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"NTUSER.DAT")
                                     };
            // Max over the two files, each of which yields today's date if its info cannot be
            // read.
            DateTime earliestDate = locations.Select(CheckDateForFile).Max();
            if (earliestDate > DateForLicensing)
            {
                DateForLicensing = earliestDate;
            }
        }

        public static string GetPersistDir()
        {
            // DiffFileLocation takes priority; while it is empty, as after LoadConfiguration, the
            // snapshot folder from SnapshotConfiguration is used.
            if (!string.IsNullOrEmpty(DiffFileLocation))
            {
                return ZlpPathHelper.GetDirectoryPathNameFromFilePath(DiffFileLocation);
            }
            return SnapshotConfiguration.SnapShotFolder;
        }

        public static bool TrySetCreatePackageMutex()
        {
            // Requests initial ownership of a fixed-name mutex; createdNew is true only when this
            // call created it, which is the only case in which this process holds it.
            bool tryMutexResult;
            string mutexKey = "MSIGeneratorCreatePackage";
            var mutex = new Mutex(true, mutexKey, out tryMutexResult);
            // On success the old mutex is closed and the new one kept; on failure the new handle
            // is not stored and the caller just gets false.
            if (tryMutexResult == true)
            {
                if (CreatePackageMutex != null)
                {
                    CreatePackageMutex.Close();
                }
                CreatePackageMutex = mutex;
            }
            return tryMutexResult;
        }

        public static bool TrySetDiffFileMutex(string path)
        {
            bool tryMutexResult;
            // The name comes from the hash of the lower-cased path, so paths differing only in
            // case share one mutex; for example C:\Work\App and c:\work\app lower to the same
            // string and the same name. Invariant number formatting keeps the minus sign of a
            // negative hash independent of the current culture.
            string mutexKey = "MSIGenerator" + path.ToLowerInvariant().GetHashCode().ToString(CultureInfo.InvariantCulture.NumberFormat);
            var mutex = new Mutex(true, mutexKey, out tryMutexResult);
            if (tryMutexResult == true)
            {
                if (DiffFileMutex != null)
                {
                    DiffFileMutex.Close();
                }
                DiffFileMutex = mutex;
            }
            return tryMutexResult;
        }

        public static string GetText(string id)
        {
            // Linear search over TextFields: with duplicate ids the first entry loaded wins, and
            // an unknown id or an empty table, as when the resource file was missing, gives an
            // empty string.
            var resultItem = TextFields.Where(item => item.Id == id);
            if (!resultItem.Any()) return string.Empty;
            return resultItem.FirstOrDefault().Value;
        }

        /// <summary>
        /// Marked obsolete as an error, so any call fails to compile. It copies the current config
        /// to the per-user path if that file is missing, reopens that copy, adds or updates the one
        /// key, and saves all settings.
        /// </summary>
        [Obsolete("Is not valid anymore", true)]
        public static void SaveOneProperty(string propertyName, string propertyValue)
        {
            if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
            {
                ZlpIOHelper.CreateDirectory(PerUserStorage);
            }
            if (!ZlpIOHelper.FileExists(PerUserAppConfig))
            {
                // Seeding the per-user file from the loaded config makes the reopened copy start
                // with every existing key.
                config.SaveAs(PerUserAppConfig);
            }
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap { ExeConfigFilename = PerUserAppConfig };
            config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            if (config.AppSettings.Settings[propertyName] == null)
            {
                config.AppSettings.Settings.Add(propertyName, propertyValue);
            }
            else
            {
                config.AppSettings.Settings[propertyName].Value = propertyValue;
            }
            config.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// Also a compile error to call. Unlike SaveOneProperty it updates only keys already
        /// present in the per-user copy, except PackageFolder, which is added when missing.
        /// </summary>
        [Obsolete("Use SavePerUserConfig insted", true)]
        public static void Save()
        {
            if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
            {
                ZlpIOHelper.CreateDirectory(PerUserStorage);
            }
            if (!ZlpIOHelper.FileExists(PerUserAppConfig))
            {
                config.SaveAs(PerUserAppConfig);
            }
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap { ExeConfigFilename = PerUserAppConfig };
            config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            if (config.AppSettings.Settings["ProfilesFolder"] != null)
            {
                config.AppSettings.Settings["ProfilesFolder"].Value = ProfilesFolder;
            }
            if (config.AppSettings.Settings["DefaultProfileName"] != null)
            {
                config.AppSettings.Settings["DefaultProfileName"].Value = DefaultProfileName;
            }
            if (config.AppSettings.Settings["CurrentUICulture"] != null)
            {
                config.AppSettings.Settings["CurrentUICulture"].Value = CurrentUICulture;
            }
            if (config.AppSettings.Settings["StandardExclusionFilesFolder"] != null)
            {
                config.AppSettings.Settings["StandardExclusionFilesFolder"].Value = StandardExclusionFilesFolder;
            }
            if (config.AppSettings.Settings["CheckCurrentMachineExclusion"] != null)
            {
                config.AppSettings.Settings["CheckCurrentMachineExclusion"].Value = CheckCurrentMachineExclusion.ToString(CultureInfo.InvariantCulture);
            }
            if (config.AppSettings.Settings["PackageName"] != null)
            {
                config.AppSettings.Settings["PackageName"].Value = PackageName;
            }
            if (config.AppSettings.Settings["SerialKey"] != null)
            {
                config.AppSettings.Settings["SerialKey"].Value = SerialKey;
            }
            if (config.AppSettings.Settings["LastTenSnaps"] != null)
            {
                config.AppSettings.Settings["LastTenSnaps"].Value = LastTenSnaps;
            }
            if (config.AppSettings.Settings["PackageFolder"] != null)
            {
                config.AppSettings.Settings["PackageFolder"].Value = PackageFolder;
            }
            else
            {
                config.AppSettings.Settings.Add("PackageFolder", PackageFolder);
            }
            config.Save(ConfigurationSaveMode.Full);
        }

        public static void SavePerUserConfig()
        {
            // Rebuilds the per-user file from scratch on every call, so only the thirteen keys
            // written below survive; any other key in the old file, including PackageName, is
            // dropped.
            var settingsFile = new XDocument();
            settingsFile.Add(new XElement("configuration"));
            if (settingsFile.Root == null) return;
            settingsFile.Root.Add(new XElement("appSettings"));
            XElement configurationElement = settingsFile.Root.Element("appSettings");
            if (configurationElement == null) return;

            XElement newParameterElement;
            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "CurrentMode"));
            // XAttribute writes the enum by its member name and booleans as lowercase true or
            // false, which the Enum.TryParse and bool.TryParse calls in LoadPerUserConfig read
            // back.
            newParameterElement.Add(new XAttribute("value", CurrentMode));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "ProfilesFolder"));
            newParameterElement.Add(new XAttribute("value", ProfilesFolder));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "InstallPath"));
            newParameterElement.Add(new XAttribute("value", InstallPath));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "AutoMode"));
            newParameterElement.Add(new XAttribute("value", AutoMode));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "AutoInstall"));
            newParameterElement.Add(new XAttribute("value", AutoInstall));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "StartDocuGenerator"));
            // StartICMCreator is stored under the StartDocuGenerator key, matching the key read
            // back on load.
            newParameterElement.Add(new XAttribute("value", StartICMCreator));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "DefaultProfileName"));
            // DefaultProfileName stays null when neither the setting nor a default.profile exists;
            // the coalesce keeps XAttribute, which rejects a null value, from throwing.
            newParameterElement.Add(new XAttribute("value", DefaultProfileName ?? string.Empty));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "CurrentUICulture"));
            newParameterElement.Add(new XAttribute("value", CurrentUICulture));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "StandardExclusionFilesFolder"));
            newParameterElement.Add(new XAttribute("value", StandardExclusionFilesFolder));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "SerialKey"));
            newParameterElement.Add(new XAttribute("value", SerialKey));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "LastTenSnaps"));
            newParameterElement.Add(new XAttribute("value", LastTenSnaps));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "IsExpandedInfoPanel"));
            newParameterElement.Add(new XAttribute("value", IsExpandedInfoPanel));
            configurationElement.Add(newParameterElement);

            newParameterElement = new XElement("add");
            newParameterElement.Add(new XAttribute("key", "PackageFolder"));
            newParameterElement.Add(new XAttribute("value", PackageFolder));
            configurationElement.Add(newParameterElement);

            // The folder must exist before Save, which does not create missing directories.
            if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
            {
                ZlpIOHelper.CreateDirectory(PerUserStorage);
            }

            settingsFile.Save(PerUserAppConfig);
        }

        /// <summary>
        /// Returns the date part of the file's last write time; any exception gives today's date
        /// instead, so one unreadable file cannot make CheckEarliestDate fail.
        /// </summary>
        private static DateTime CheckDateForFile(string filePath)
        {
            try
            {
                var f = new ZlpFileInfo(filePath);
                return f.LastWriteTime.Date;
            }
            catch
            {
                return DateTime.Now.Date;
            }
        }

        /// <summary>
        /// Fills every setting in a fixed order: app settings first, each with a fallback, then the
        /// per-user file via LoadPerUserConfig, and the text table last. Later steps rely on
        /// earlier ones; DefaultProfileName, for example, looks inside the ProfilesFolder already
        /// chosen.
        /// </summary>
        private static void LoadConfiguration()
        {
            var templatePath = ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), "msi_template.xml");
            if (ZlpIOHelper.FileExists(templatePath))
            {
                var deserializer = new TSerializer<MsiTemplate>();
                MSITemplate = deserializer.Load(templatePath);
            }
            // A MSIGenerator.exe.config in the base directory is opened explicitly, so a process
            // whose own config file has another name still reads it; otherwise the running exe's
            // own config is used.
            if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSIGenerator.exe.config")))
            {
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap { ExeConfigFilename = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSIGenerator.exe.config") };
                config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            }
            else
            {
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            }
            
            KeyValueConfigurationElement profilesFolderConfiguration = config.AppSettings.Settings["ProfilesFolder"];
            string profilesFolder = null;
            if (profilesFolderConfiguration != null)
            {
                profilesFolder = EnvironmentVariables.TryToExpandEnvVar(profilesFolderConfiguration.Value);
            }

            // All three dates start at today; the task started next may replace
            // TimeDateFromInternet later, so code that reads it soon after startup can still see
            // today's date.
            TimeDateFromInternet = DateTime.Now.Date;
            BuildTimeDate = DateTime.Now.Date;
            DateForLicensing = DateTime.Now.Date;
            new Task(CheckDateFromInternet).Start();
            // An empty or missing setting falls back to the per-user profiles folder, and a folder
            // that does not exist falls back to the machine profiles folder. For example, with no
            // setting and no per-user folder yet, ProfilesFolder becomes the Profiles folder
            // beside the program, until CopyPerUserData resets it while no per-user config file
            // exists.
            ProfilesFolder = !string.IsNullOrEmpty(profilesFolder) ? profilesFolder : DefaultPerUserProfilesFolder;
            // Set machine profiles path
            if (!ZlpIOHelper.DirectoryExists(ProfilesFolder))
            {
                ProfilesFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            }

            // BaseProfileName checks the machine profiles folder, while DefaultProfileName below
            // checks the chosen ProfilesFolder; either stays null when its setting is empty and no
            // default.profile exists there.
            var baseProfileName = config.AppSettings.Settings["BaseProfileName"];
            if (baseProfileName != null && !string.IsNullOrEmpty(baseProfileName.Value))
            {
                BaseProfileName = baseProfileName.Value;
            }
            else
            {
                var filePath = ZlpPathHelper.Combine(MachineProfilesFolder, "default.profile");
                if (ZlpIOHelper.FileExists(filePath))
                {
                    BaseProfileName = "default";
                }
            }

            var defaultProfileName = config.AppSettings.Settings["DefaultProfileName"];
            if (defaultProfileName != null && !string.IsNullOrEmpty(defaultProfileName.Value))
            {
                DefaultProfileName = defaultProfileName.Value;
            }
            else
            {
                var filePath = ZlpPathHelper.Combine(ProfilesFolder, "default.profile");
                if (ZlpIOHelper.FileExists(filePath))
                {
                    DefaultProfileName = "default";
                }
            }

            var currentUICulture = config.AppSettings.Settings["CurrentUICulture"];
            // With no setting, the installed UI culture decides: exactly de-DE gives German, and
            // any other culture, such as de-AT, gives English.
            CurrentUICulture = currentUICulture != null && !string.IsNullOrEmpty(currentUICulture.Value) ? 
                currentUICulture.Value : (CultureInfo.InstalledUICulture.ToString() == "de-DE" ? "German" : "English");

            string pathToUICulture = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "en-US");
            // Sets the UI culture of the current thread only and picks the resource folder: de for
            // German, en-US for English and any unknown label. Both are chosen from the app
            // settings alone; a CurrentUICulture read later from the per-user file changes the
            // property but not this culture or the loaded texts.
            switch (CurrentUICulture)
            {
                case "English":
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                    break;
                case "German":
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                    pathToUICulture = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "de");
                    break;
                default:
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                    break;
            }

            var standardExclusionFilesFolder = config.AppSettings.Settings["StandardExclusionFilesFolder"];
            string exclusionPath = null;
            if (standardExclusionFilesFolder != null)
            {
                exclusionPath = EnvironmentVariables.TryToExpandEnvVar(standardExclusionFilesFolder.Value);
            }

            // Same fallbacks as ProfilesFolder: the setting, then the per-user Filters folder,
            // then the machine Filters folder when the chosen one does not exist.
            StandardExclusionFilesFolder = !string.IsNullOrEmpty(exclusionPath) ? exclusionPath : DefaultPerUserFiltersFolder;
            // Set machine folder for filters
            var standardExclusionDirectory = new ZlpDirectoryInfo(StandardExclusionFilesFolder);
            if (!standardExclusionDirectory.Exists)
            {
                StandardExclusionFilesFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters");
            }

            var checkCurrentMachineExclusion = config.AppSettings.Settings["CheckCurrentMachineExclusion"];
            // Boolean settings here are true only when present, non-empty and converting to true;
            // missing or empty means false.
            CheckCurrentMachineExclusion = checkCurrentMachineExclusion != null && !string.IsNullOrEmpty(checkCurrentMachineExclusion.Value) && Convert.ToBoolean(checkCurrentMachineExclusion.Value);

            var packageName = config.AppSettings.Settings["PackageName"];
            PackageName = packageName != null && !string.IsNullOrEmpty(packageName.Value) ? packageName.Value : string.Empty;
            // StaticPackageName starts equal to PackageName; the per-user file can later change it
            // alone.
            StaticPackageName = PackageName;

            var installPath = config.AppSettings.Settings["InstallPath"];
            InstallPath = installPath != null && !string.IsNullOrEmpty(installPath.Value) ? installPath.Value : string.Empty;

            var autoInstall = config.AppSettings.Settings["AutoInstall"];
            AutoInstall = autoInstall != null && !string.IsNullOrEmpty(autoInstall.Value) && Convert.ToBoolean(autoInstall.Value);
            var autoMode = config.AppSettings.Settings["AutoMode"];
            AutoMode = autoMode != null && !string.IsNullOrEmpty(autoMode.Value) && Convert.ToBoolean(autoMode.Value);
            DocuGeneratorExe = config.AppSettings.Settings["ICMCreatorExe"] == null ? "Docu Generator.exe" : config.AppSettings.Settings["ICMCreatorExe"].Value;
            DocuGeneratorDirName = config.AppSettings.Settings["ICMCreatorPath"] == null ? "Docu Generator" : config.AppSettings.Settings["ICMCreatorPath"].Value;
            var icmCreator = config.AppSettings.Settings["StartDocuGenerator"];
            StartICMCreator = icmCreator != null && !string.IsNullOrEmpty(icmCreator.Value) && Convert.ToBoolean(icmCreator.Value);

            var usePackDir = config.AppSettings.Settings["UsePackDir"];
            UsePackDir = usePackDir != null && !string.IsNullOrEmpty(usePackDir.Value) && Convert.ToBoolean(usePackDir.Value);

            var appVPath = config.AppSettings.Settings["AppVPath"];
            // Sets the path on the nested AppVGenerator class, defaulting to an AppVGenerator
            // folder beside the program.
            AppVGenerator.AppVPath = appVPath != null && !string.IsNullOrEmpty(appVPath.Value) ? appVPath.Value : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppVGenerator");
            var checkAppExecConfig = config.AppSettings.Settings["CheckAppExec"];
            CheckAppExec = checkAppExecConfig != null && !string.IsNullOrEmpty(checkAppExecConfig.Value) && Convert.ToBoolean(checkAppExecConfig.Value);
            var checkHsLic = config.AppSettings.Settings["CheckHsLic"];
            CheckHsLic = checkHsLic != null && !string.IsNullOrEmpty(checkHsLic.Value) ? checkHsLic.Value : string.Empty;
            var serialKey = config.AppSettings.Settings["SerialKey"];
            SerialKey = serialKey != null ? serialKey.Value : string.Empty;

            AppvGeneratorUrl = string.Empty;
            if (config.AppSettings.Settings["AppvGeneratorUrl"] != null)
            {
                AppvGeneratorUrl = config.AppSettings.Settings["AppvGeneratorUrl"].Value;
            }

            SequencerKeyName = string.Empty;
            if (config.AppSettings.Settings["SequencerKeyName"] != null)
            {
                SequencerKeyName = config.AppSettings.Settings["SequencerKeyName"].Value;
            }

            AppV5KeyPath = string.Empty;
            if (config.AppSettings.Settings["AppV5KeyPath"] != null)
            {
                AppV5KeyPath = config.AppSettings.Settings["AppV5KeyPath"].Value;
            }

            DocuGeneratorUrl = string.Empty;
            if (config.AppSettings.Settings["DocuGeneratorUrl"] != null)
            {
                DocuGeneratorUrl = config.AppSettings.Settings["DocuGeneratorUrl"].Value;
            }
            LastTenSnaps = string.Empty;
            if (config.AppSettings.Settings["LastTenSnaps"] != null)
            {
                LastTenSnaps = config.AppSettings.Settings["LastTenSnaps"].Value;
            }
            // Default first, then replaced by a non-empty PackageFolder setting; LoadPerUserConfig
            // may replace it again.
            PackageFolder = PerUserPackage + @"\Packages";
            var packageFolder = config.AppSettings.Settings["PackageFolder"];
            if (packageFolder != null && !string.IsNullOrEmpty(packageFolder.Value))
            {
                PackageFolder = packageFolder.Value;
            }
            
            // True when the key is absent, but a present empty value gives false.
            IsExpandedInfoPanel = true;
            if (config.AppSettings.Settings["IsExpandedInfoPanel"] != null)
            {
                var val = config.AppSettings.Settings["IsExpandedInfoPanel"].Value;
                IsExpandedInfoPanel = !string.IsNullOrEmpty(val) && Convert.ToBoolean(val);
            }

            var newMgpTemplatePath = config.AppSettings.Settings["NewMgpTemplatePath"];
            // The setting, or Templates\template.mgp when empty, is combined with the base
            // directory, so it is taken as relative to the program folder.
            NewMgpTemplatePath = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory,
                newMgpTemplatePath != null && !string.IsNullOrEmpty(newMgpTemplatePath.Value) ? newMgpTemplatePath.Value : ZlpPathHelper.Combine("Templates", "template.mgp"));
            var userGuide = config.AppSettings.Settings["UserGuide"];
            UserGuide = userGuide != null && !string.IsNullOrEmpty(userGuide.Value) ? ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, userGuide.Value) : string.Empty;
            var checkNetVersion = config.AppSettings.Settings["CheckNETVersion"];
            // Unlike the other flags this defaults to true: only a non-empty value that converts
            // to false turns it off.
            CheckNETVersion = checkNetVersion == null || string.IsNullOrEmpty(checkNetVersion.Value) || Convert.ToBoolean(checkNetVersion.Value);
            // Each support field is the app setting's value, or an empty string when the key is
            // absent.
            PaceCommonConfiguration = new PaceCommonConfiguration
            {
                SupportEmail = config.AppSettings.Settings["SupportEmail"] != null ? config.AppSettings.Settings["SupportEmail"].Value : string.Empty,
                HelpUrl = config.AppSettings.Settings["HelpUrl"] != null ? config.AppSettings.Settings["HelpUrl"].Value : string.Empty,
                EvaluationUrl = config.AppSettings.Settings["EvaluationUrl"] != null ? config.AppSettings.Settings["EvaluationUrl"].Value : string.Empty
            };
            ZendeskCredentials = new ZendeskCredentials
            {
                Url = config.AppSettings.Settings["ZendeskUrl"] != null ? config.AppSettings.Settings["ZendeskUrl"].Value : string.Empty,
                User = config.AppSettings.Settings["ZendeskUser"] != null ? config.AppSettings.Settings["ZendeskUser"].Value : string.Empty,
                Token = config.AppSettings.Settings["ZendeskToken"] != null ? config.AppSettings.Settings["ZendeskToken"].Value : string.Empty
            };

            ProductPadUrl = string.Empty;
            var productPadUrl = config.AppSettings.Settings["ProductPadUrl"];
            if (productPadUrl != null && !string.IsNullOrEmpty(productPadUrl.Value))
            {
                ProductPadUrl = productPadUrl.Value;
            }
            var buyNowLink = config.AppSettings.Settings["BuyNowLink"];
            BuyNowLink = buyNowLink != null ? buyNowLink.Value : string.Empty;
            
            AppvGeneratorExe = config.AppSettings.Settings["AppvCreatorExe"] == null ? "App-V Generator.exe" : config.AppSettings.Settings["AppvCreatorExe"].Value;
            AppvGeneratorDirName = config.AppSettings.Settings["AppvCreatorPath"] == null ? "App-V Generator" : config.AppSettings.Settings["AppvCreatorPath"].Value;
            MsiEditorExe = config.AppSettings.Settings["MsiEditorExe"] == null ? "MsiEditor.exe" : config.AppSettings.Settings["MsiEditorExe"].Value;
            MsiEditorDirName = config.AppSettings.Settings["MsiEditorPath"] == null ? "MSI Editor" : config.AppSettings.Settings["MsiEditorPath"].Value;

            // Run state is reset here, before LoadPerUserConfig, which may still set CurrentMode
            // from the saved file.
            Option = string.Empty;
            CurrentMode = ModeType.None;
            DiffFileLocation = string.Empty;
            MsiFileName = string.Empty;
            EditedValue = string.Empty;
            IsRebooted = false;
            WorkFlowOption = "msi";
            ProgramPropertyPath = new List<string>();

            // Each cab limit and the action delay use a try block: a missing key throws on .Value
            // and a non-numeric or out-of-range value throws in Convert, both landing on the
            // default. For example, CabMaxFiles set to abc, or absent, gives 10000.
            try
            {
                var cabMaxFiles = config.AppSettings.Settings["CabMaxFiles"].Value;
                CabMaxFiles = !string.IsNullOrEmpty(cabMaxFiles) ? Convert.ToUInt64(cabMaxFiles) : 10000;
            }
            catch (Exception)
            {
                CabMaxFiles = 10000;
            }

            try
            {
                var cabMaxSize = config.AppSettings.Settings["CabMaxSize"].Value;
                CabMaxSize = !string.IsNullOrEmpty(cabMaxSize) ? Convert.ToUInt64(cabMaxSize) : 2147483648;
            }
            catch (Exception)
            {
                CabMaxSize = 2147483648;
            }

            try
            {
                var cabsInsideMaxSize = config.AppSettings.Settings["CabsInsideMaxSize"].Value;
                // CabsInsideMaxSize is signed, so a negative value parses and is kept, whereas the
                // three unsigned settings fall back to their default on a negative value.
                CabsInsideMaxSize = !string.IsNullOrEmpty(cabsInsideMaxSize) ? Convert.ToInt64(cabsInsideMaxSize) : 1610612736;
            }
            catch (Exception)
            {
                CabsInsideMaxSize = 1610612736;
            }

            try
            {
                var actionDelaySec = config.AppSettings.Settings["ActionDelaySec"].Value;
                ActionDelaySec = !string.IsNullOrEmpty(actionDelaySec) ? Convert.ToUInt64(actionDelaySec) : 60;
            }
            catch (Exception)
            {
                ActionDelaySec = 60;
            }

            // Per-user values are applied after all app settings so they override them; this call
            // also creates and seeds the per-user folders.
            LoadPerUserConfig(PerUserAppConfig); 

            // Loaded last, from the folder picked by the culture switch above.
            FillTextFields(pathToUICulture);
        }

        private static void LoadPerUserConfig(string path)
        {
            // A missing file is handled as a first start: CopyPerUserData resets the folders to
            // the per-user defaults and seeds them, but gets false so no per-user file is written
            // yet.
            if (!ZlpIOHelper.FileExists(path))
            {
                CopyPerUserData(false);
                return;
            }

            XDocument settingsFile;
            try
            {
                settingsFile = XDocument.Load(path);
            }
            catch (System.Xml.XmlException)
            {
                // A file that is not well-formed XML is handled like a missing one, except that
                // the broken file stays on disk and, since it exists, the folders are not reset to
                // the defaults.
                CopyPerUserData(false);
                return;
            }
            // A file without a root or appSettings element returns early without calling
            // CopyPerUserData.
            if (settingsFile.Root == null) return;
            XElement configurationElement = settingsFile.Root.Element("appSettings");
            if (configurationElement == null) return;

            foreach (var element in configurationElement.Elements("add"))
            {
                var key = element.Attribute("key");
                var value = element.Attribute("value");

                // Entries with an empty key or value are skipped, so an empty value never clears
                // what the app settings set; unknown keys fall through the switch and are ignored.
                if (key == null || string.IsNullOrEmpty(key.Value) ||
                    value == null || string.IsNullOrEmpty(value.Value)) continue;
                switch (key.Value)
                {
                    case "CurrentMode":
                        // CurrentMode is reset before parsing, so an unparsable name leaves it at
                        // None; continue moves on to the next entry.
                        CurrentMode = ModeType.None;
                        ModeType result;
                        if (!Enum.TryParse(value.Value, true, out result))
                            continue;
                        CurrentMode = result;
                        break;
                    case "ProfilesFolder":
                        ProfilesFolder = value.Value;
                        break;
                    case "InstallPath":
                        InstallPath = value.Value;
                        break;
                    case "PackageName":
                        // Only StaticPackageName takes this value; PackageName keeps the app
                        // setting.
                        StaticPackageName = value.Value;
                        break;
                    case "AutoMode":
                        bool autoMode;
                        // An invalid boolean skips the entry and keeps the value from the app
                        // settings.
                        if (!bool.TryParse(value.Value, out autoMode))
                            continue;
                        AutoMode = autoMode;
                        break;
                    case "AutoInstall":
                        bool autoInstall;
                        if (!bool.TryParse(value.Value, out autoInstall))
                            continue;
                        AutoInstall = autoInstall;
                        break;
                    case "StartDocuGenerator":
                        bool icmCreator;
                        if (!bool.TryParse(value.Value, out icmCreator))
                            continue;
                        StartICMCreator = icmCreator;
                        break;
                    case "DefaultProfileName":
                        DefaultProfileName = value.Value;
                        break;
                    case "CurrentUICulture":
                        CurrentUICulture = value.Value;
                        break;
                    case "StandardExclusionFilesFolder":
                        StandardExclusionFilesFolder = value.Value;
                        break;
                    case "SerialKey":
                        SerialKey = value.Value;
                        break;
                    case "LastTenSnaps":
                        LastTenSnaps = value.Value;
                        break;
                    case "IsExpandedInfoPanel":
                        bool isExpanded;
                        // Unlike the other flags, an invalid value here sets the panel to false
                        // instead of keeping the earlier value.
                        if (!bool.TryParse(value.Value, out isExpanded))
                            isExpanded = false;
                        IsExpandedInfoPanel = isExpanded;
                        break;
                    case "PackageFolder":
                        PackageFolder = value.Value;
                        break;
                }
            }
            // After the values are applied, the folders are created and seeded and the file is
            // rewritten from the current values, which drops unknown keys.
            CopyPerUserData();
        }

        /// <summary>
        /// Makes sure the per-user folders exist and hold copies of the machine profiles and
        /// filters; each folder step has its own try block, so a failure is written to the console
        /// and the next step still runs.
        /// </summary>
        private static void CopyPerUserData(bool overwriteConfig = true)
        {
            // This call is outside the try blocks, so a failure to create PerUserStorage is not
            // caught in this method.
            ZlpIOHelper.CreateDirectory(PerUserStorage);

            // Copy profiles and filters files only during first run(the file wasn't created)
            if (!ZlpIOHelper.FileExists(PerUserAppConfig))
            {
                ProfilesFolder = DefaultPerUserProfilesFolder;
                StandardExclusionFilesFolder = DefaultPerUserFiltersFolder;
            }

            try
            {
                if (!string.IsNullOrEmpty(ProfilesFolder))
                {
                    ZlpIOHelper.CreateDirectory(ProfilesFolder);
                }
                // Machine profiles are copied on every call in which both folders exist.
                if (ZlpIOHelper.DirectoryExists(ProfilesFolder) && ZlpIOHelper.DirectoryExists(MachineProfilesFolder))
                {
                    FileSystemHelper.CopyFiles(MachineProfilesFolder, ProfilesFolder, false);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Can't create profiles folder. Path is unavailable");
            }

            try
            {
                if (!string.IsNullOrEmpty(PackageFolder))
                {
                    ZlpIOHelper.CreateDirectory(PackageFolder);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Can't create profiles folder. Path is unavailable");
            }

            try
            {
                if (!string.IsNullOrEmpty(StandardExclusionFilesFolder))
                {
                    ZlpIOHelper.CreateDirectory(StandardExclusionFilesFolder);
                }

                // Filters are seeded only while the filter folder has no files at all, and only
                // .exl files are copied, so edited filters are not replaced, but a folder emptied
                // completely is refilled on the next start.
                if (ZlpIOHelper.DirectoryExists(StandardExclusionFilesFolder) && ZlpIOHelper.DirectoryExists(MachineExclusionFilesFolder) && !ZlpIOHelper.GetFiles(StandardExclusionFilesFolder).Any())
                {
                    FileSystemHelper.CopyFiles(MachineExclusionFilesFolder, StandardExclusionFilesFolder, false, searchPattern:"*.exl");
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Can't create exclusions folder. Path is unavailable");
            }

            // The save is skipped when overwriteConfig is false and while the per-user file does
            // not exist yet.
            if (overwriteConfig && ZlpIOHelper.FileExists(PerUserAppConfig))
            {
                SavePerUserConfig();
            }
        }

        /// <summary>
        /// Reads MSIGenerator.resources.xml from the given culture folder into TextFields; returns
        /// false when the file or its root is missing, leaving the table empty so GetText returns
        /// empty strings.
        /// </summary>
        private static bool FillTextFields(string pathUiCulture)
        {
            string pathToResourcesFile = ZlpPathHelper.Combine(pathUiCulture, "MSIGenerator.resources.xml");
            if (!ZlpIOHelper.FileExists(pathToResourcesFile))
            {
                return false;
            }
            XDocument resourcesSettings;
            using (var textReader = new System.Xml.XmlTextReader(pathToResourcesFile))
            {
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                textReader.XmlResolver = null;
                resourcesSettings = XDocument.Load(textReader);
                textReader.Close();
            }
            if (resourcesSettings.Root == null) return false;
            foreach (var element in resourcesSettings.Root.Elements("item"))
            {
                var id = element.Attribute("id");
                var value = element.Attribute("value");

                // Items without a non-empty id are skipped; a missing or empty value becomes an
                // empty string, which GetText returns just as it does for an unknown id.
                if (id != null && !string.IsNullOrEmpty(id.Value))
                {
                    var idData = id.Value;
                    var valueData = value != null && !string.IsNullOrEmpty(value.Value) ? value.Value : string.Empty;

                    TextFields.Add(new TextField(idData, valueData));
                }
            }
            return true;
        }

        /// <summary>
        /// Only AppVPath is set in this class, by LoadConfiguration; the other paths and names stay
        /// null until assigned.
        /// </summary>
        public static class AppVGenerator
        {
            public static string AppVPath { get; set; }
            public static string AppvAssertDir { get; set; }
            public static string AppvPackageFolder { get; set; }
            public static string Appv5PackageFolder { get; set; }
            public static string AppvPackageName { get; set; }
            public static string Appv5PackageName { get; set; }
        }

        /// <summary>
        /// Immutable id and text pair; both are set only by the constructor.
        /// </summary>
        private class TextField
        {
            public TextField(string id, string value)
            {
                Id = id;
                Value = value;
            }

            public string Id { get; private set; }
            public string Value { get; private set; }
        }

        public enum ModeType
        {
            /// <summary>
            /// Values are saved by member name, not number, so renaming a member makes saved files
            /// load as None, while renumbering does not affect them.
            /// </summary>
            None = 0,
            FirstSnapShotCreated = 1,
            SecondSnapShotCreated = 2,
            DiffFileCreated = 3,
            MSICreated = 4,
            CmeFileCreated = 5,
            MsmChecked = 6,
            SysTracerSnapShotCreated = 7,
            MstCreated = 8,
            // The command-line run modes that CmdArgs.Parse sets.
            Auto = 9,
            ModAuto = 10,
            NoAuto = 11,
            Standard = 12
        }

        /// <summary>
        /// The values of <see cref="RezultType"/>: 2 builds a transform of the vendor package.
        /// </summary>
        public static class MsiType
        {
            /// <summary>
            /// RezultType holds a plain int, so it is compared with this constant rather than with
            /// an enum.
            /// </summary>
            public const int MstOfMsi = 2;
        }
    }
}
