/*
 * A view model for a settings dialog. The constructor copies values from GeneralConfiguration and
 * SnapshotConfiguration into bindable properties. It turns the three stored regex lists into
 * editable RegularExpression rows, and scans the profile and exclusion folders to fill their
 * collections. Persist reverses this: it writes the properties back, switches the UI culture,
 * refreshes the license message on the pooled configuration form and saves the per-user settings.
 * It then rebuilds the regex lists from the edited rows. Persist relies on the collections built
 * in the constructor, and the regex part runs only when a SelectMode wrapper is pooled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using log4net;
using log4net.Config;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class ConfigurationWrapper_v3_0 : BasicWrapper
    {
        public string ProfileFolderSet;
        public string ExclusionFolderSet;
        public bool RestartOnExit;

        /// <summary>
        /// Each read creates a new BaseCommand bound to RunExplorerAt, so no command instance is
        /// shared between bindings.
        /// </summary>
        public ICommand RunExplorerAtCommand
        {
            get { return new BaseCommand(RunExplorerAt); }
        }

        /// <summary>
        /// Expects the command parameter to be a path string; a non-string, null or empty parameter
        /// does nothing. Explorer is started with "/select,&lt;path&gt;", so it opens the
        /// containing folder with that item highlighted. Close then releases the local Process
        /// handle without waiting for Explorer or ending it.
        /// </summary>
        private void RunExplorerAt(object args)
        {
            var path = args as string;
            if (string.IsNullOrEmpty(path))
            return;
            
            var startInfo = new ProcessStartInfo
                                {
                                    FileName = "explorer.exe",
                                    Arguments = "/select," + path,
                                };
            var pro = new Process() {StartInfo = startInfo};
            pro.Start();
            pro.Close();
        }

        private string packageFolder;
        /// <summary>
        /// Unlike most setters in this class, this one raises PropertyChanged only when the value
        /// actually changes.
        /// </summary>
        public string PackageFolder
        {
            get
            {
                return packageFolder;
            }
            set
            {
                if (value != packageFolder)
                {
                    packageFolder = value;
                    OnPropertyChanged("PackageFolder");
                }
            }
        }
        /// <summary>
        /// These four collections are readonly and created only in the constructor. Views bind to
        /// these same instances, so refreshes clear and refill them instead of replacing them.
        /// </summary>
        private readonly DispatchedObservableCollection<RegularExpression> appSettingRegExps;
        private readonly DispatchedObservableCollection<RegularExpression> iniFileRegExps;
        private readonly DispatchedObservableCollection<RegularExpression> appendedFileRegExps;
        private readonly DispatchedObservableCollection<ExcList> excLists;

        public DispatchedObservableCollection<RegularExpression> AppSettingRegExps
        {
            get { return appSettingRegExps; }
        }

        public DispatchedObservableCollection<RegularExpression> IniFileRegExps
        {
            get { return iniFileRegExps; }
        }

        public DispatchedObservableCollection<RegularExpression> AppendedFileRegExps
        {
            get { return appendedFileRegExps; }
        }

        public DispatchedObservableCollection<ExcList> ExcLists
        {
            get { return excLists; }
        }

        /// <summary>
        /// SelectedLanguage holds one of these enum names as a string. Persist maps only "English"
        /// and "German" to a culture; any other name falls back to en-US.
        /// </summary>
        public string[] Languages
        {
            get
            {
                return Enum.GetNames(typeof(Language));
            }
        }

        public bool IsCopy { get; set; }

        public bool IsAdd { get; set; }

        private bool scanPermissions;
        private bool monitoringMsi;

        private DispatchedObservableCollection<Profile> _profiles;

        /// <summary>
        /// The setter swaps the backing collection without raising PropertyChanged, and
        /// UpdateProfiles fills whichever collection _profiles holds at that moment.
        /// </summary>
        public DispatchedObservableCollection<Profile> Profiles
        {
            get
            {
                return _profiles;
            }
            set
            {
                _profiles = value;
            }
        }

        public bool InvalidPathes;
        /// <summary>
        /// Clears the collection and adds one Profile for each "*.profile" file found in
        /// ProfileFolder by ZlpIOHelper. It then selects the profile whose Name equals
        /// GeneralConfiguration.DefaultProfileName, or null if none matches. When the folder yields
        /// no profiles, SelectedDefaultProfile keeps its previous value. Any exception is logged
        /// and swallowed, so the collection is left with whatever was added before the failure, or
        /// empty if the folder scan itself threw.
        /// </summary>
        public void UpdateProfiles()
        {
            try
            {
                _profiles.Clear();
                var files = ZlpIOHelper.GetFiles(ProfileFolder, "*.profile");
                foreach (ZlpFileInfo t in files)
                {
                    _profiles.Add(new Profile(t.FullName));
                }
                if(_profiles.Count>0)
                {
                    SelectedDefaultProfile = _profiles.FirstOrDefault(p => p.Name == GeneralConfiguration.DefaultProfileName);
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
            }
        }
        /// <summary>
        /// Same clear-and-rescan pattern for "*.exl" files in ExclusionFolder, but no selection is
        /// made afterwards. Errors are logged and leave a partly filled or empty collection.
        /// </summary>
        public void UpdateExcList()
        {
            try
            {
                excLists.Clear();
                var files = ZlpIOHelper.GetFiles(ExclusionFolder, "*.exl");
                foreach (ZlpFileInfo t in files)
                {
                    excLists.Add(new ExcList(t.FullName));
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
            }
        }

        private Profile _selectedProfile;
        private ExcList _selectedExcList;
        private bool _checkCurrentMachineExclusion;
        private string _exclusionFolder;
        private uint _maxRegStringVal;
        private uint _maxIniFileSize;
        private string _snapShotFolder;
        private string _profileFolder;
        /// <summary>
        /// These hold the RegExpData lists read from SnapshotConfiguration. The constructor uses
        /// them as the source for the rows, and Persist clears and refills these same list objects
        /// before assigning them back.
        /// </summary>
        private List<SnapshotConfiguration.RegExpData> _iniFileRegExps;
        private List<SnapshotConfiguration.RegExpData> _appendedFileRegExps;
        private List<SnapshotConfiguration.RegExpData> _appSettingRegExps;
        
        private Profile _selectedDefaultProfile;
        private string _selectedLanguage;

        /// <summary>
        /// The command parameter is ignored; every execution rescans ProfileFolder and reselects
        /// the default profile.
        /// </summary>
        public ICommand RefreshProfilesCommand { get { return new BaseCommand(param => UpdateProfiles()); } }
        
        /// <summary>
        /// This setter and the simple setters below it raise PropertyChanged on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public Profile SelectedProfile
        {
            get
            {
                return _selectedProfile;
            }
            set
            {
                _selectedProfile = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedProfile"));
            }
        }

        public ExcList SelectedExcList
        {
            get
            {
                return _selectedExcList;
            }
            set
            {
                _selectedExcList = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedExcList"));
            }
        }

        public bool CheckCurrentMachineExclusion
        {
            get
            {
                return _checkCurrentMachineExclusion;
            }
            set
            {
                _checkCurrentMachineExclusion = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CheckCurrentMachineExclusion"));
            }
        }

        public string ProfileFolder
        {
            get
            {
                return _profileFolder;
            }
            set
            {
                _profileFolder = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProfileFolder"));
            }
        }

        public String ExclusionFolder
        {
            get
            {
                return _exclusionFolder;
            }
            set
            {
                _exclusionFolder = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ExclusionFolder"));
            }
        }
        public string SnapShotFolder
        {
            get
            {
                return _snapShotFolder;
            }
            set
            {
                _snapShotFolder = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SnapShotFolder"));
            }
        }
        public uint MaxIniFileSize
        {
            get
            {
                return _maxIniFileSize;
            }
            set
            {
                _maxIniFileSize = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MaxIniFileSize"));
            }
        }
        public uint MaxRegStringVal
        {
            get
            {
                return _maxRegStringVal;
            }
            set
            {
                _maxRegStringVal = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MaxRegStringVal"));
            }
        }
        public bool ScanPermissions
        {
            get
            {
                return scanPermissions;
            }
            set
            {
                scanPermissions = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ScanPermissions"));
            }
        }
        /// <summary>
        /// Notifies only on a real change, like PackageFolder.
        /// </summary>
        public bool MonitoringMsi
        {
            get { return monitoringMsi; }
            set
            {
                if (monitoringMsi != value)
                {
                    monitoringMsi = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("MonitoringMsi"));
                }
            }
        }

        public string SelectedLanguage
        {
            set
            {
                _selectedLanguage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedLanguage"));
            }
            get
            {
                return _selectedLanguage;
            }
        }
        public Profile SelectedDefaultProfile
        {
            set
            {
                _selectedDefaultProfile = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedDefaultProfile"));
            }
            get
            {
                return _selectedDefaultProfile;
            }
        }

        /// <summary>
        /// These error flags are not set anywhere in this class. Each raises PropertyChanged only
        /// when its value flips.
        /// </summary>
        private bool isPackageFolderError;
        public bool IsPackageFolderError
        {
            get
            {
                return this.isPackageFolderError;
            }

            set
            {
                if (value != this.isPackageFolderError)
                {
                    this.isPackageFolderError = value;
                    this.OnPropertyChanged("IsPackageFolderError");
                }
            }
        }

        private bool isProfileFolderError;
        public bool IsProfileFolderError
        {
            get
            {
                return this.isProfileFolderError;
            }

            set
            {
                if (value != this.isProfileFolderError)
                {
                    this.isProfileFolderError = value;
                    this.OnPropertyChanged("IsProfileFolderError");
                }
            }
        }

        private bool isSnapshotFolderError;
        public bool IsSnapshotFolderError
        {
            get
            {
                return this.isSnapshotFolderError;
            }

            set
            {
                if (value != this.isSnapshotFolderError)
                {
                    this.isSnapshotFolderError = value;
                    this.OnPropertyChanged("IsSnapshotFolderError");
                }
            }
        }

        private bool isExclusionFolderError;
        public bool IsExclusionFolderError
        {
            get
            {
                return this.isExclusionFolderError;
            }

            set
            {
                if (value != this.isExclusionFolderError)
                {
                    this.isExclusionFolderError = value;
                    this.OnPropertyChanged("IsExclusionFolderError");
                }
            }
        }

        private bool isSelectedDefaultProfileError;
        public bool IsSelectedDefaultProfileError
        {
            get
            {
                return this.isSelectedDefaultProfileError;
            }

            set
            {
                if (value != this.isSelectedDefaultProfileError)
                {
                    this.isSelectedDefaultProfileError = value;

                    this.OnPropertyChanged("IsSelectedDefaultProfileError");
                }
            }
        }
        /// <summary>
        /// Starts as true, so saving is allowed until some other code clears the flag.
        /// </summary>
        private bool isSaveButtonEnabled = true;

        public bool IsSaveButtonEnabled
        {
            get
            {
                return this.isSaveButtonEnabled;
            }

            set
            {
                if (value != this.isSaveButtonEnabled)
                {
                    this.isSaveButtonEnabled = value;
                    this.OnPropertyChanged("IsSaveButtonEnabled");
                }
            }
        }

        /// <summary>
        /// Loads every setting, builds the editable rows and scans the folders. The order of steps
        /// matters, because each folder scan needs its folder property and its collection in place
        /// first.
        /// </summary>
        public ConfigurationWrapper_v3_0()
            : base()
        {
            try
            {
                // Scalar settings are assigned through their property setters, so PropertyChanged
                // fires for each one during construction.
                InvalidPathes = false;
                PackageFolder = GeneralConfiguration.PackageFolder;
                SnapShotFolder = SnapshotConfiguration.SnapShotFolderSysTracer;
                MaxIniFileSize = SnapshotConfiguration.MaxIniFileSize;
                MaxRegStringVal = SnapshotConfiguration.MaxRegStringVal;
                ScanPermissions = SnapshotConfiguration.ScanPermissions;
                MonitoringMsi = SnapshotConfiguration.MonitoringMsi;
                ProfileFolder = GeneralConfiguration.ProfilesFolder;
                SelectedLanguage = GeneralConfiguration.CurrentUICulture;
                ExclusionFolder = GeneralConfiguration.StandardExclusionFilesFolder;
                CheckCurrentMachineExclusion = GeneralConfiguration.CheckCurrentMachineExclusion;
                // These collections must exist before UpdateProfiles and UpdateExcList run below,
                // otherwise the Clear calls there would fail.
                _profiles=new DispatchedObservableCollection<Profile>();
                excLists = new DispatchedObservableCollection<ExcList>();
                _iniFileRegExps = SnapshotConfiguration.IniFileRegExps;
                _appendedFileRegExps = SnapshotConfiguration.AppendedFileRegExps;
                _appSettingRegExps = SnapshotConfiguration.AppSettingRegExp;
                appSettingRegExps = new DispatchedObservableCollection<RegularExpression>();
                foreach (SnapshotConfiguration.RegExpData exp in _appSettingRegExps)
                {
                    // The IsInclusion flag becomes the text "Inclusion" or "Exclusion" for
                    // display. Persist turns it back by comparing with "Inclusion", so a row whose
                    // text is anything else is saved as an exclusion. For example, true gives
                    // "Inclusion" here and true again on save.
                    appSettingRegExps.Add(new RegularExpression(RegExpType.AppSetting, exp.IsInclusion ? "Inclusion" : "Exclusion", exp.AppliedTo, exp.Value, exp.Description));
                }
                iniFileRegExps = new DispatchedObservableCollection<RegularExpression>();
                foreach (SnapshotConfiguration.RegExpData exp in _iniFileRegExps)
                {
                    iniFileRegExps.Add(new RegularExpression(RegExpType.IniFiles, exp.IsInclusion ? "Inclusion" : "Exclusion", exp.AppliedTo, exp.Value, exp.Description));
                }
                appendedFileRegExps = new DispatchedObservableCollection<RegularExpression>();
                foreach (SnapshotConfiguration.RegExpData exp in _appendedFileRegExps)
                {
                    appendedFileRegExps.Add(new RegularExpression(RegExpType.AppendedFiles, exp.IsInclusion ? "Inclusion" : "Exclusion", exp.AppliedTo, exp.Value, exp.Description));
                }
                // Runs after ProfileFolder, ExclusionFolder and both collections are set; each
                // call catches and logs its own errors.
                UpdateProfiles();
                UpdateExcList();
                RestartOnExit = false;
            }
            catch (Exception e)
            {
                Log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);

                // Only an exception whose inner exception is UnauthorizedAccessException is
                // rethrown, wrapped in a new one. Every other exception, including a direct
                // UnauthorizedAccessException, is logged and swallowed. The object is then left
                // with only the fields set before the failing step.
                if (e.InnerException is System.UnauthorizedAccessException)
                {
                    throw new UnauthorizedAccessException("No access to configs", e);
                }
            }
        }
        /// <summary>
        /// Writes the dialog values back in a fixed order: general settings first, then the culture
        /// switch, the license message and the general save. Snapshot settings follow, and the
        /// regex lists come last.
        /// </summary>
        public override void Persist()
        {
            GeneralConfiguration.PackageFolder = PackageFolder;
            GeneralConfiguration.ProfilesFolder = ProfileFolder;
            // With no default profile selected, the previously stored DefaultProfileName stays as
            // it was.
            if (SelectedDefaultProfile != null)
            {
                GeneralConfiguration.DefaultProfileName = SelectedDefaultProfile.Name;
            }
            GeneralConfiguration.CurrentUICulture = SelectedLanguage;
            // Switches on the value just stored and sets both the message lookup culture and the
            // markup translation manager, so text from either source uses the same language.
            switch (GeneralConfiguration.CurrentUICulture)
            {
                case "English":
                    Messages.SetCultureIfno(new CultureInfo("en-US"));
                    TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage = new CultureInfo("en-US");
                    break;
                case "German":
                    Messages.SetCultureIfno(new CultureInfo("de-DE"));
                    TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage = new CultureInfo("de-DE");
                    break;
                default:
                    Messages.SetCultureIfno(new CultureInfo("en-US"));
                    TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage = new CultureInfo("en-US");
                    break;
            }

            // The license message is refreshed only if the Configuration_v3_0 form is in the pool
            // and its msigenCtrl DataContext is a ProductDetails; otherwise this step is skipped.
            Configuration_v3_0 confiruration = Pools.Forms.ContainsKey(FormName.Configuration_v3_0) ? Pools.Forms[FormName.Configuration_v3_0] as Configuration_v3_0 : null;
            if (confiruration != null)
            {
                Licensing.ProductDetails details = confiruration.msigenCtrl.DataContext as Licensing.ProductDetails;
                if (details != null)
                {
                    details.UpdateLicenseMessage();
                }
            }
            
            GeneralConfiguration.StandardExclusionFilesFolder = ExclusionFolder;
            GeneralConfiguration.CheckCurrentMachineExclusion = CheckCurrentMachineExclusion;
            
            // The general per-user settings are saved here, before the snapshot settings are
            // touched. A failure in ProfileConfiguration.Save is only logged, so the snapshot part
            // still runs.
            GeneralConfiguration.SavePerUserConfig();
            try
            {
                ProfileConfiguration.Save();
            }
            catch (Exception e)
            {
                Log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
            }

            SnapshotConfiguration.SnapShotFolderSysTracer = SnapShotFolder;
            // The capture folder is derived by joining the root with a backslash; for example, a
            // root "C:\Snap" and folder name "Capture" give "C:\Snap\Capture".
            SnapshotConfiguration.SnapShotFolder = SnapshotConfiguration.SnapShotFolderSysTracer + @"\" + SnapshotConfiguration.SetupCaptureFolderName;
            SnapshotConfiguration.MaxIniFileSize = MaxIniFileSize;
            SnapshotConfiguration.MaxRegStringVal = MaxRegStringVal;
            SnapshotConfiguration.ScanPermissions = ScanPermissions;
            SnapshotConfiguration.MonitoringMsi = MonitoringMsi;
            
            // If no SelectMode wrapper is pooled, the method returns here. The snapshot values
            // above are assigned, but the regex lists are not rebuilt and
            // SnapshotConfiguration.SavePerUserConfig is not called.
            SelectModeWrapper selectMode = Pools.GetWrapper(FormName.SelectMode) as SelectModeWrapper;
            if (selectMode == null)
            {
                return;
            }
            selectMode.Permission = SnapshotConfiguration.ScanPermissions;
            // Each list is cleared and rebuilt from the edited rows. Rows deleted in the view
            // therefore disappear, and the order follows the row order.
            _iniFileRegExps.Clear();
            foreach (RegularExpression exp in IniFileRegExps)
            {
                bool isInclusion = exp.Incl.CompareTo("Inclusion") == 0;
                _iniFileRegExps.Add(new SnapshotConfiguration.RegExpData(isInclusion, exp.AppliedTo, exp.RegExp, exp.Description));
            }
            _appendedFileRegExps.Clear();
            foreach (RegularExpression exp in AppendedFileRegExps)
            {
                bool isInclusion = exp.Incl.CompareTo("Inclusion") == 0;
                _appendedFileRegExps.Add(new SnapshotConfiguration.RegExpData(isInclusion, exp.AppliedTo, exp.RegExp,exp.Description));
            }
            _appSettingRegExps.Clear();
            foreach (RegularExpression exp in AppSettingRegExps)
            {
                bool isInclusion = exp.Incl.CompareTo("Inclusion") == 0;
                _appSettingRegExps.Add(new SnapshotConfiguration.RegExpData(isInclusion, exp.AppliedTo, exp.RegExp,exp.Description));
            }
            // Assigns the rebuilt lists back and reloads the app-setting expressions from them
            // before saving, so the reload sees the new rows.
            SnapshotConfiguration.IniFileRegExps = _iniFileRegExps;
            SnapshotConfiguration.AppendedFileRegExps = _appendedFileRegExps;
            SnapshotConfiguration.AppSettingRegExp = _appSettingRegExps;
            SnapshotConfiguration.ReloadAppSettingsRegExps();
            SnapshotConfiguration.SavePerUserConfig();
        }
    }
}
