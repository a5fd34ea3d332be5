/*
 * View model for a configuration dialog. The constructor copies values from the static
 * GeneralConfiguration and SnapshotConfiguration into bindable properties. It turns three lists of
 * RegExpData into editable RegularExpression rows, using the strings "Inclusion" and "Exclusion",
 * and then scans the profile and exclusion folders to fill the Profiles and ExcLists collections.
 * Save copies everything back in the reverse direction, switches the UI culture and persists the
 * per-user settings. The ThinApp properties are the exception: they read and write
 * GeneralConfiguration directly, so a change to them takes effect without Save.
 */
using System.Linq;
using System.Security;
using System.Windows;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;

namespace MSIGeneratorWPF.BAL.DataModels
{
    #region Using Directives

    using PACE.Common.Logging;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows.Interactivity;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Configurations;
    using TranslationByMarkupExtension;
    using ZetaLongPaths;

    #endregion

    public class ConfigurationViewModel : BaseModel
    {
        public bool InvalidPathes = false;
        private DispatchedObservableCollection<Profile> profiles;
        private bool checkCurrentMachineExclusion;
        
        private string exclusionFolder;
        private uint maxRegStringVal;
        private uint maxIniFileSize;
        private string profileFolder;
        private Profile selectedDefaultProfile;
        private string selectedLanguage;
        private bool isSaveButtonEnabled = true;
        private Profile selectedProfile;
        private ExcList selectedExcList;
        private string snapShotFolder;
        private bool profileFolderSetFocus;
        private bool exclusionFolderSetFocus;
        private bool exclPathVisible;
        /// <summary>
        /// These hold the RegExpData lists taken from SnapshotConfiguration at construction. Save
        /// empties and refills them from the edited rows, then assigns them back to the
        /// configuration.
        /// </summary>
        private List<SnapshotConfiguration.RegExpData> _iniFileRegExps;
        private List<SnapshotConfiguration.RegExpData> _appendedFileRegExps;
        private List<SnapshotConfiguration.RegExpData> _appSettingRegExps;
        private string packageFolder;
        /// <summary>
        /// These are the editable rows the dialog binds to. Being readonly, they must be created in
        /// the constructor, which builds them from the lists above.
        /// </summary>
        private readonly DispatchedObservableCollection<RegularExpression> appSettingRegExps;
        private readonly DispatchedObservableCollection<RegularExpression> iniFileRegExps;
        private readonly DispatchedObservableCollection<RegularExpression> appendedFileRegExps;
        private readonly DispatchedObservableCollection<ExcList> excLists;
        private bool scanPermissions;
        private bool monitoringMsi;
        private bool isPackageFolderError;
        private bool isProfileFolderError;
        private bool isSnapshotFolderError;
        private bool isExclusionFolderError;
        private bool isSelectedDefaultProfileError;
        public bool RestartOnExit;

        public string PackageFolder
        {
            get { return packageFolder; }
            // Equal values are ignored, so the log entry and the change notification both happen
            // only on a real change.
            set
            {
                if (value != packageFolder)
                {
                    Logger.Log(LogLevel.Debug, $"[UserAction] Setting PackageFolder property to:{value} old:{packageFolder}");

                    packageFolder = value;
                    OnPropertyChanged("PackageFolder");
                }
            }
        }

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

        public string[] Languages
        {
            // The list of choices is the names of the Language enum. Save matches the chosen name
            // against fixed strings to pick a culture.
            get { return Enum.GetNames(typeof(Language)); }
        }
        public bool IsCopy
        {
            get;
            set;
        }
        public bool IsAdd
        {
            get;
            set;
        }

        

        public DispatchedObservableCollection<Profile> Profiles
        {
            get { return profiles; }
            // The setter raises no change notification. If it assigns null, the next
            // UpdateProfiles throws inside its try block, and that exception is only logged.
            set { profiles = value; }
        }

        public Profile SelectedProfile
        {
            get { return selectedProfile; }
            set
            {
                selectedProfile = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedProfile"));
            }
        }

        public ExcList SelectedExcList { get { return selectedExcList; } set { selectedExcList = value;OnPropertyChanged(new PropertyChangedEventArgs("SelectedExcList")); } }

        public bool CheckCurrentMachineExclusion
        {
            get
            { return checkCurrentMachineExclusion; }
            set
            {
                checkCurrentMachineExclusion = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CheckCurrentMachineExclusion"));
            }
        }

        public string ThinAppFolderPath
        {
            // This property stores nothing locally. Reads and writes go straight to
            // GeneralConfiguration, so a new folder applies at once rather than on Save.
            get { return GeneralConfiguration.SelectedThinAppFolderPath; }
            set
            {
                GeneralConfiguration.SelectedThinAppFolderPath = value;
                OnPropertyChanged("ThinAppFolderPath");
            }
        }

        public string StandartCheckBoxPath
        {
            get { return GeneralConfiguration.StandartThinAppFolderPath; }
        }

        public bool IsErrorThinAppPathNotVisible
        {
            get
            {
                // The test runs on each read and always looks in the standard ThinApp folder,
                // never the custom one. It returns true when the exe is missing there. No change
                // notification is ever raised for this value.
                if(!File.Exists(Path.Combine(GeneralConfiguration.StandartThinAppFolderPath, GeneralConfiguration.ThinAppExeFileName)))
                {
                    return true;
                }
                else
                {
                    return false;
                }
                
            }
        }

        public bool IsCustomThinAppFolder
        {
            get
            {
                // The value is inverted: the configuration stores whether the standard path is
                // used, and this property exposes whether a custom one is. Setting true therefore
                // stores false.
                return !GeneralConfiguration.IsUseStandartThinAppPath;
            }
            set
            {
                GeneralConfiguration.IsUseStandartThinAppPath = !value;
                OnPropertyChanged("IsCustomThinAppFolder");
            }
        }

        public string ThinAppExeFileName
        {
            get { return GeneralConfiguration.ThinAppExeFileName; }
        }

        public string ProfileFolder
        {
            get { return profileFolder; }
            set
            {
                // Unlike PackageFolder, this setter logs and notifies on every assignment,
                // including one with an unchanged value. It does not rescan the folder; call
                // UpdateProfiles afterwards to reload Profiles.
                Logger.Log(LogLevel.Debug, $"[UserAction] Setting ProfileFolder property to:{value} old:{profileFolder}");

                profileFolder = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProfileFolder"));
            }
        }

        public string ExclusionFolder
        {
            get { return exclusionFolder; }
            set
            {
                // Setting this does not reload ExcLists; UpdateExcList must be called afterwards
                // for the new folder to take effect.
                Logger.Log(LogLevel.Debug, $"[UserAction] Setting ExclusionFolder property to:{value} old:{exclusionFolder}");

                exclusionFolder = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ExclusionFolder"));
            }
        }

        public string SnapShotFolder
        {
            get { return snapShotFolder; }
            set
            {
                Logger.Log(LogLevel.Debug, $"[UserAction] Setting SnapShotFolder property to:{value} old:{snapShotFolder}");

                snapShotFolder = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SnapShotFolder"));
            }
        }

        public uint MaxIniFileSize
        {
            get { return maxIniFileSize; }
            // The value is an unsigned integer, so a negative size cannot be stored. It is kept
            // here and written to SnapshotConfiguration only by Save.
            set
            {
                maxIniFileSize = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MaxIniFileSize"));
            }
        }

        public bool IsThinAppExefileNotExists
        {
            get
            {
                // The check uses the currently selected ThinApp folder, which can be the custom
                // one. It is recomputed on each read, and the constructor raises its change
                // notification once so bindings read it initially.
                FileInfo fi = new FileInfo(Path.Combine(ThinAppFolderPath,ThinAppExeFileName));
                return !fi.Exists;
            }
        }

      

        public uint MaxRegStringVal
        {
            get { return maxRegStringVal; }
            set
            {
                maxRegStringVal = value;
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

        public bool MonitoringMsi
        {
            get
            {
                return monitoringMsi;
            }
            set
            {
                // Only a real change raises PropertyChanged, so re-setting the same value causes
                // no UI refresh.
                if (monitoringMsi != value)
                {
                    monitoringMsi = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("MonitoringMsi"));
                }
            }
        }

        public string SelectedLanguage
        {
            get { return selectedLanguage; }
            set
            {
                selectedLanguage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedLanguage"));
            }
        }

        public Profile SelectedDefaultProfile
        {
            get { return selectedDefaultProfile; }
            set
            {
                // The null-conditional operators let a null profile be logged, which happens when
                // UpdateProfiles finds no match for the default name.
                Logger.Log(LogLevel.Debug, $"[UserAction] Setting SelectedDefaultProfile property to:{value?.Name} old:{selectedDefaultProfile?.Name}");

                selectedDefaultProfile = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedDefaultProfile"));
            }
        }

        public bool IsPackageFolderError
        {
            get { return isPackageFolderError; }
            set
            {
                // The error flags below and IsSaveButtonEnabled share one pattern: they notify
                // only when the value actually changes.
                if (value != isPackageFolderError)
                {
                    isPackageFolderError = value;
                    OnPropertyChanged("IsPackageFolderError");
                }
            }
        }
        public bool IsProfileFolderError
        {
            get { return isProfileFolderError; }
            set
            {
                if (value != isProfileFolderError)
                {
                    isProfileFolderError = value;
                    OnPropertyChanged("IsProfileFolderError");
                }
            }
        }
        public bool IsSnapshotFolderError
        {
            get { return isSnapshotFolderError; }
            set
            {
                if (value != isSnapshotFolderError)
                {
                    isSnapshotFolderError = value;
                    OnPropertyChanged("IsSnapshotFolderError");
                }
            }
        }
        public bool IsExclusionFolderError
        {
            get { return isExclusionFolderError; }
            set
            {
                if (value != isExclusionFolderError)
                {
                    isExclusionFolderError = value;
                    OnPropertyChanged("IsExclusionFolderError");
                }
            }
        }
        public bool IsSelectedDefaultProfileError
        {
            get { return isSelectedDefaultProfileError; }
            set
            {
                if (value != isSelectedDefaultProfileError)
                {
                    isSelectedDefaultProfileError = value;
                    OnPropertyChanged("IsSelectedDefaultProfileError");
                }
            }
        }
        public bool IsSaveButtonEnabled
        {
            get { return isSaveButtonEnabled; }
            set
            {
                if (value != isSaveButtonEnabled)
                {
                    isSaveButtonEnabled = value;
                    OnPropertyChanged("IsSaveButtonEnabled");
                }
            }
        }

        public bool IsProfileFolderSetFocus
        {
            get { return profileFolderSetFocus; }
            set
            {
                profileFolderSetFocus = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsProfileFolderSetFocus"));
            }
        }

        public bool ExclusionFolderSetFocus
        {
            get { return exclusionFolderSetFocus; }
            set { exclusionFolderSetFocus = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ExclusionFolderSetFocus"));

            }
        }

        public bool FileSizeErrorVisible
        {
            get { return fileSizeErrorVisible; }
            // The value is stored in the auto-property fileSizeErrorVisible at the end of the
            // class, which is public and settable on its own without raising a notification.
            set { fileSizeErrorVisible = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FileSizeErrorVisible"));

            }
        }

        public bool ExclPathVisible
        {
            get { return exclPathVisible; }
            set { exclPathVisible = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ExclPathVisible"));

            }
        }

        public ConfigurationViewModel()
        {
            // Values are assigned through the properties, so their setters log and notify even
            // during construction. ProfileFolder and ExclusionFolder must be set before
            // UpdateProfiles and UpdateExcList, which read them.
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
            // The collections are created here, before the Update calls, because those calls Clear
            // and Add on them.
            profiles = new DispatchedObservableCollection<Profile>();
            excLists = new DispatchedObservableCollection<ExcList>();
            _iniFileRegExps = SnapshotConfiguration.IniFileRegExps;
            _appendedFileRegExps = SnapshotConfiguration.AppendedFileRegExps;
            _appSettingRegExps = SnapshotConfiguration.AppSettingRegExp;
            appSettingRegExps = new DispatchedObservableCollection<RegularExpression>();
            foreach (SnapshotConfiguration.RegExpData d in _appSettingRegExps)
            {
                // Each RegExpData becomes a row whose inclusion flag is shown as text. For
                // example, IsInclusion false gives "Exclusion", and Save maps that back to false.
                appSettingRegExps.Add(new RegularExpression(RegExpType.AppSettings, d.IsInclusion ? "Inclusion" : "Exclusion", d.AppliedTo, d.Value, d.Description));
            }

            iniFileRegExps = new DispatchedObservableCollection<RegularExpression>();
            foreach (SnapshotConfiguration.RegExpData d in _iniFileRegExps)
            {
                iniFileRegExps.Add(new RegularExpression(RegExpType.IniFile, d.IsInclusion ? "Inclusion" : "Exclusion", d.AppliedTo, d.Value, d.Description));
            }
            appendedFileRegExps = new DispatchedObservableCollection<RegularExpression>();
            foreach (SnapshotConfiguration.RegExpData d in _appendedFileRegExps)
            {
                appendedFileRegExps.Add(new RegularExpression(RegExpType.AppendedFile, d.IsInclusion ? "Inclusion" : "Exclusion",d.AppliedTo, d.Value, d.Description));
            }

            // These calls run last, after all folder properties are set. Any exception they raise
            // is logged and does not abort construction.
            UpdateProfiles();
            UpdateExcList();
            this.RestartOnExit = false;
            OnPropertyChanged("IsThinAppExefileNotExists");

           
        }

       
        /// <summary>
        /// Updating the profile names
        /// </summary>
        public void UpdateProfiles()
        {

                try
                {
                    // The list is cleared first so that repeated calls do not pile up duplicates.
                    // If enumeration fails partway, the profiles added so far stay in the list.
                    this.Profiles.Clear();
                    foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(this.ProfileFolder, "*.profile"))
                    {
                        this.Profiles.Add(new Profile(file.FullName));
                    }
                    // If no profiles are found, SelectedDefaultProfile keeps its previous value.
                    // If profiles exist but none has the configured default name, FirstOrDefault
                    // yields null and the selection is cleared.
                    if (this.Profiles.Count > 0)
                    {
                        this.SelectedDefaultProfile = this.Profiles.FirstOrDefault(profile => profile.Name == GeneralConfiguration.DefaultProfileName);
                    }
                }
                catch (Exception exc)
                {
                    // Every exception from scanning or parsing profile files lands here and is
                    // only logged. The caller gets no indication of failure.
                    Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, exc.Message, exc.StackTrace);
                }

            

        }

        public void UpdateExcList()
        {

            try
            {
                // Clearing and reloading follow the same pattern as UpdateProfiles, except that no
                // default exclusion list is selected afterwards.
                this.excLists.Clear();
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles( this.ExclusionFolder, "*.exl"))
                {
                    this.excLists.Add(new ExcList(file.FullName));
                }
            
            }
            catch (Exception exc)
            {
                Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, exc.Message, exc.StackTrace);
            }


        }
        /// <summary>
        /// Saving the configuration
        /// </summary>
        public void Save()
        {
            GeneralConfiguration.PackageFolder = this.PackageFolder;
            GeneralConfiguration.ProfilesFolder = this.ProfileFolder;
            // When no default profile is selected, the stored default name is left unchanged
            // instead of being cleared.
            if (this.SelectedDefaultProfile != null)
            {
                GeneralConfiguration.DefaultProfileName = this.SelectedDefaultProfile.Name;
            }
            GeneralConfiguration.CurrentUICulture = this.SelectedLanguage;
            // Mapping works as follows: "English" gives en-US, "German" gives de-DE, and any other
            // value, including null, falls to the default branch and gives en-US. Both the message
            // texts and the TranslationManager language are switched, so the UI can change without
            // a restart.
            switch (GeneralConfiguration.CurrentUICulture)
            {
                case "English":
                    Messages.SetCultureIfno(new CultureInfo("en-US")); TranslationManager.Instance.CurrentLanguage = new CultureInfo("en-US");
                    break;
                case "German":
                    Messages.SetCultureIfno(new CultureInfo("de-DE")); TranslationManager.Instance.CurrentLanguage = new CultureInfo("de-DE");
                    break;
                default:
                    Messages.SetCultureIfno(new CultureInfo("en-US")); TranslationManager.Instance.CurrentLanguage = new CultureInfo("en-US");
                    break;
            }

            GeneralConfiguration.StandardExclusionFilesFolder = this.ExclusionFolder;
            GeneralConfiguration.CheckCurrentMachineExclusion = this.CheckCurrentMachineExclusion;
            // General settings are persisted before the profile configuration is saved. A failure
            // in ProfileConfiguration.Save below is only logged and does not stop the snapshot
            // settings from being written.
            GeneralConfiguration.SavePerUserConfig();
            try
            {
                ProfileConfiguration.Save();
            }
            catch (Exception exc)
            {
                Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, exc.Message, exc.StackTrace);
            }
                SnapshotConfiguration.SnapShotFolderSysTracer = this.SnapShotFolder;

                //Concatenate  SetupCapture folder for BACKWARD COMPATIBILITY
                SnapshotConfiguration.SnapShotFolder = SnapshotConfiguration.SnapShotFolderSysTracer + "\\" + SnapshotConfiguration.SetupCaptureFolderName;

                SnapshotConfiguration.MaxIniFileSize = this.MaxIniFileSize;
                SnapshotConfiguration.MaxRegStringVal = this.MaxRegStringVal;
                SnapshotConfiguration.ScanPermissions = this.ScanPermissions;
                SnapshotConfiguration.MonitoringMsi = this.MonitoringMsi;

                // The list is cleared before refilling, so deleted rows disappear and the saved
                // order follows the row order.
                _iniFileRegExps.Clear();
                foreach (RegularExpression r in this.iniFileRegExps)
                {
                    // Only the exact text "Inclusion" counts as an inclusion; any other text saves
                    // as an exclusion. A row whose Incl is null throws here, and Save does not
                    // catch that exception.
                    bool isInclusion = r.Incl.CompareTo("Inclusion") == 0 ? true : false;
                    _iniFileRegExps.Add(new SnapshotConfiguration.RegExpData(isInclusion,  r.AppliedTo, r.RegExp, r.Description));
                }

                _appendedFileRegExps.Clear();
                foreach (RegularExpression r in this.appendedFileRegExps)
                {
                    bool isInclusion = r.Incl.CompareTo("Inclusion") == 0 ? true : false;
                    _appendedFileRegExps.Add(new SnapshotConfiguration.RegExpData(isInclusion, r.AppliedTo, r.RegExp, r.Description));
                }

                _appSettingRegExps.Clear();
                foreach (RegularExpression r in this.appSettingRegExps)
                {
                    bool isInclusion = r.Incl.CompareTo("Inclusion") == 0 ? true : false;
                    _appSettingRegExps.Add(new SnapshotConfiguration.RegExpData(isInclusion, r.AppliedTo, r.RegExp, r.Description));
                }

                // The refilled lists are assigned back before ReloadAppSettingsRegExps and
                // SavePerUserConfig run, so both see the edited expressions.
                SnapshotConfiguration.IniFileRegExps = _iniFileRegExps;
                SnapshotConfiguration.AppendedFileRegExps = _appendedFileRegExps;
                SnapshotConfiguration.AppSettingRegExp = _appSettingRegExps;

                SnapshotConfiguration.ReloadAppSettingsRegExps();
                
                SnapshotConfiguration.SavePerUserConfig();
            
         

        }

        /// <summary>
        /// This public auto-property backs FileSizeErrorVisible. Setting it directly raises no
        /// change notification.
        /// </summary>
        public bool fileSizeErrorVisible { get; set; }

    }
}
