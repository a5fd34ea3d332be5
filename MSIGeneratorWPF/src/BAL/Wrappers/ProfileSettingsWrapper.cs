/*
 * Builds the editable state for one MSI generator profile and saves it back. The constructor finds
 * the Configuration wrapper in Pools and loads a profile configuration: the base profile when
 * adding, or otherwise the profile selected on the Configuration, CreateMSI or
 * WaitingForUserAction form. Most flag and name properties read and write that configuration
 * object directly. Properties, summary info, shortcut filters, MSM pool locations and the list
 * selections are copied into local fields and collections at load, and only Persist writes them
 * back before calling ProfileManager.SaveProfile. The table flags (AppId, LocalClass, ProgId,
 * MIME, Extension, Verb) are linked, so setting one can change the others through their setters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using MsiGenerator.Configuration;
using MsiGenerator.Configuration.Enums;
using MSIGeneratorWPF.BAL.Controls;
using MSIGeneratorWPF.BAL.ValidationRules;
using PACE.Common.Logging;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class ProfileSettingsWrapper : BasicWrapper
    {
        private readonly DispatchedObservableCollection<RegularExpression> fileTypesRegExp;

        /// <summary>
        /// The loaded profile. Pass-through properties change it at once in memory, while the
        /// fields and collections below hold copies taken at load that only Persist writes back
        /// into it.
        /// </summary>
        private readonly IProfileConfiguration profileConfiguration;

        /// <summary>
        /// Editable copies of the profile's properties. Persist clears the configuration's
        /// Properties and rebuilds them from this collection in its current order.
        /// </summary>
        private readonly DispatchedObservableCollection<Property> properties;

        /// <summary>
        /// Shortcut filters converted from the profile's Shortcuts entries. Persist rebuilds the
        /// profile's Shortcuts from this collection alone.
        /// </summary>
        private readonly DispatchedObservableCollection<RegularExpression> shortcutRegExps;

        /// <summary>
        /// Keyed by SummaryId. The constructor adds all five keys before reading the profile, so
        /// the indexer lookups in Persist find an entry even when the profile supplies no values.
        /// </summary>
        private readonly Dictionary<SummaryId, SummaryInfo> summary;

        /// <summary>
        /// Template MSI path, resolved to an absolute path in the constructor and saved as
        /// ProfileTemplate by Persist.
        /// </summary>
        private string basicMSIPath;

        /// <summary>
        /// Set from the selected profile only when editing in place; when adding or copying it
        /// stays empty until the user types a name, which Persist then uses for the file name.
        /// </summary>
        private string profileName;

        private string profilePath;

        private MsmPoolLocationItem selectEditItem;

        /// <summary>
        /// Index into AdvertizingTypes. Persist casts it to ShortcutsParseType.
        /// </summary>
        private int selectedAdvertizingShortcutType;

        /// <summary>
        /// Text shown for the current code page, set by the SelectedIndexCodePageList setter from
        /// CodePageList.
        /// </summary>
        private string selectedCodePageDescription;

        /// <summary>
        /// Index into CompressTypes. The constructor loads it from CompressionType and Persist
        /// casts it back.
        /// </summary>
        private int selectedCompressType;

        /// <summary>
        /// Index into FeatureTypeForTransformList, cast to TransformFeatureBehavior in Persist.
        /// </summary>
        private int selectedFeatureTypeForTransform;

        private string selectedFile;

        /// <summary>
        /// Starts at -1 so the constructor's first assignment, even 0, differs from it and runs the
        /// setter that sets CodePage and SelectedCodePageDescription.
        /// </summary>
        private int selectedIndexCodePageList = -1;

        /// <summary>
        /// 0 means ServiceInstall table (Services true) and 1 means Registry table (Services
        /// false), in the same order as InstallServiceList.
        /// </summary>
        private int selectedInstallServer;

        private MsmPoolLocationItem selectedMsmPoolLocation;

        /// <summary>
        /// Index into PermissionCAPosition, cast to CustomActionPosition in Persist.
        /// </summary>
        private int selectedPermissionCAPosition;

        /// <summary>
        /// Profile being edited. It stays null in add mode, where the base profile is loaded
        /// instead.
        /// </summary>
        private Profile selectedProfile;

        private Property selectedProperty;

        private SummaryInfo selectedSummaryInfo;

        /// <summary>
        /// Defaults to "Complete" when the profile gives no name; the per-user name below defaults
        /// to "UserPart".
        /// </summary>
        private string transformFeaturePerMachineName;

        private string transformFeaturePerUserName;
        /// <summary>
        /// Created on first read of InfFileNameValidationRules.
        /// </summary>
        private System.Collections.ObjectModel.Collection<ValidationRule> infFileNamevalidationRules;
        /// <summary>
        /// Starts true and is rewritten by every ValidateInfFileName call.
        /// </summary>
        private bool hasNoInfFileNameValidationError = true;

        public ProfileSettingsWrapper()
        {
            // Any exception below is logged and not rethrown, so the wrapper can be left with
            // fields or collections only partly filled.
            try
            {
                this.ProfileName = string.Empty;

                this.properties = new DispatchedObservableCollection<Property>();

                this.fileTypesRegExp = new DispatchedObservableCollection<RegularExpression>();

                this.shortcutRegExps = new DispatchedObservableCollection<RegularExpression>();

                this.summary = new Dictionary<SummaryId, SummaryInfo>
                {
                    { SummaryId.Author, new SummaryInfo(SummaryId.Author.ToString(), string.Empty) },
                    { SummaryId.Comments, new SummaryInfo(SummaryId.Comments.ToString(), string.Empty) },
                    { SummaryId.Keywords, new SummaryInfo(SummaryId.Keywords.ToString(), string.Empty) },
                    { SummaryId.Subject, new SummaryInfo(SummaryId.Subject.ToString(), string.Empty) },
                    { SummaryId.Title, new SummaryInfo(SummaryId.Title.ToString(), string.Empty) }
                };

                // Filled from the profile's MSM pool locations further down and copied back by
                // Persist.
                this.MsmPoolList = new DispatchedObservableCollection<MsmPoolLocationItem>();

                // The Configuration form's model tells whether this is an add, a copy or an edit,
                // and may already hold the selected profile.
                var configWrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
                this.profileConfiguration = null;

                if (configWrapper != null)
                {
                    // Adding: the new profile starts as a copy of the base profile file,
                    // BaseProfileName + ".profile" in the machine profiles folder, and
                    // SelectedProfile stays null.
                    if (configWrapper.ConfigModel.IsAdd)
                    {
                        // a new one
                        this.profileConfiguration = ProfileManager.LoadProfile(Path.Combine(GeneralConfiguration.MachineProfilesFolder, GeneralConfiguration.BaseProfileName + ".profile"));
                    }
                    else
                    {
                        // Editing or copying: use the profile chosen on the Configuration form. If
                        // none is chosen, take it from the CreateMSI or WaitingForUserAction
                        // wrapper, depending on
                        // GeneralConfiguration.FillPackageTypeInWaitingForUserForm, by using that
                        // wrapper's SelectedProfile as an index into its Profiles.
                        var createApp = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

                        this.SelectedProfile = null;
                        if (configWrapper.ConfigModel.SelectedProfile != null)
                        {
                            this.SelectedProfile = configWrapper.ConfigModel.SelectedProfile;
                        }
                        else
                        {
                            if (GeneralConfiguration.FillPackageTypeInWaitingForUserForm == false)
                            {
                                this.SelectedProfile = createApp.ApplicationWrapper.Profiles[createApp.ApplicationWrapper.SelectedProfile];
                            }
                            else if (GeneralConfiguration.FillPackageTypeInWaitingForUserForm == true)
                            {
                                var wos = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
                                this.SelectedProfile = wos.Profiles[wos.SelectedProfile];
                            }
                        }
                    }
                }

                // When not adding, the configuration is loaded from the selected profile's file.
                if (this.profileConfiguration == null)
                {
                    this.profileConfiguration = ProfileManager.LoadProfile(this.SelectedProfile.Path);
                }

                // In add mode SelectedProfile is null, but the form is still filled from the base
                // profile.
                if (this.SelectedProfile != null || configWrapper.ConfigModel.IsAdd)
                {
                    // Only a plain edit keeps the existing name and path. Copy and add leave them
                    // for the user, so Persist writes a new file.
                    if (!configWrapper.ConfigModel.IsCopy && !configWrapper.ConfigModel.IsAdd)
                    {
                        this.ProfileName = this.SelectedProfile.Name;
                        this.ProfilePath = this.SelectedProfile.Path;
                    }

                    var template = this.profileConfiguration.ProfileTemplate;
                    // A rooted template is used as is. A relative one such as "Custom.msi" becomes
                    // BaseDirectory\Templates\Custom.msi. An empty template falls back to
                    // Templates\BasicClean.msi.
                    this.BasicMSIPath = !string.IsNullOrEmpty(template)
                                           ? Path.IsPathRooted(template)
                                                 ? template
                                                 : Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), template)
                                           : Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), "BasicClean.msi");

                    // Each enum value is cast to int and used as the index into its text array
                    // (CompressTypes, ApplyToMsiType, PermissionCAPosition, ...), so each array's
                    // order has to follow the enum values. Persist casts the indices back.
                    this.SelectedCompressType = (int)this.profileConfiguration.CompressionType;

                    this.SelectedApplyToMsi = (int)this.profileConfiguration.Permissions.SelectedApplyToMsi;

                    this.SelectedPermissionCAPosition = (int)this.profileConfiguration.Permissions.SelectedPermissionCaPosition;

                    this.SelectedFeatureTypeForTransform = (int)this.profileConfiguration.TransformFeatureBehavior;

                    // Derived from the configuration's Services flag. When Services is true the
                    // field is already 0 and the setter does nothing. When it is false the setter
                    // stores 1 and writes false back.
                    this.SelectedInstallServer = this.Services ? 0 : 1;

                    this.SelectedAdvertizingShortcutType = (int)this.profileConfiguration.ShortcutsParseType;

                    this.TransformFeaturePerMachineName = !string.IsNullOrEmpty(this.profileConfiguration.TransformPerMachineFeatureName) ? this.profileConfiguration.TransformPerMachineFeatureName : "Complete";

                    this.TransformFeaturePerUserName = !string.IsNullOrEmpty(this.profileConfiguration.TransformPerUserFeatureName) ? this.profileConfiguration.TransformPerUserFeatureName : "UserPart";

                    // New Property objects are created, so edits in the grid reach the
                    // configuration only through Persist.
                    foreach (var item in this.profileConfiguration.Properties)
                    {
                        this.properties.Add(new Property(item.Name, item.Value));
                    }

                    // Replaces the empty placeholders with the profile's summary values. The keys
                    // stay the same five.
                    this.summary[SummaryId.Author] = new SummaryInfo(SummaryId.Author.ToString(), this.profileConfiguration.SummaryInfo.Author);
                    this.summary[SummaryId.Comments] = new SummaryInfo(SummaryId.Comments.ToString(), this.profileConfiguration.SummaryInfo.Comments);
                    this.summary[SummaryId.Keywords] = new SummaryInfo(SummaryId.Keywords.ToString(), this.profileConfiguration.SummaryInfo.Keywords);
                    this.summary[SummaryId.Subject] = new SummaryInfo(SummaryId.Subject.ToString(), this.profileConfiguration.SummaryInfo.Subject);
                    this.summary[SummaryId.Title] = new SummaryInfo(SummaryId.Title.ToString(), this.profileConfiguration.SummaryInfo.Title);

                    foreach (var item in this.profileConfiguration.Shortcuts)
                    {
                        var configRegExpType = item.Type;
                        var configDescription = item.Description;
                        var configAppliedTo = item.AppliedTo;
                        var configRegExp = item.RegExp;
                        var configAction = item.Action;

                        // Entries without AppliedTo or RegExp are skipped. Because Persist
                        // rebuilds Shortcuts only from ShortcutRegExps, such entries are gone from
                        // the profile after the next save.
                        if (!string.IsNullOrEmpty(configAppliedTo) && !string.IsNullOrEmpty(configRegExp))
                        {
                            BusinessLayer.Common.RegExpType regExpType;

                            // Maps the configuration enum to the business-layer enum by name. Any
                            // value not listed here, StartMenuBlackList included, becomes
                            // StartMenuBlackList. Persist uses the same mapping in reverse.
                            switch (configRegExpType)
                            {
                                case MsiGenerator.Configuration.RegExpType.DirBlackList:
                                    regExpType = BusinessLayer.Common.RegExpType.DirBlackList;
                                    break;
                                case MsiGenerator.Configuration.RegExpType.StartMenuWhiteList:
                                    regExpType = BusinessLayer.Common.RegExpType.StartMenuWhiteList;
                                    break;
                                case MsiGenerator.Configuration.RegExpType.DesktopWhiteList:
                                    regExpType = BusinessLayer.Common.RegExpType.DesktopWhiteList;
                                    break;
                                case MsiGenerator.Configuration.RegExpType.QuickLaunchWhiteList:
                                    regExpType = BusinessLayer.Common.RegExpType.QuickLaunchWhiteList;
                                    break;
                                default:
                                    regExpType = BusinessLayer.Common.RegExpType.StartMenuBlackList;
                                    break;
                            }

                            // The action is passed as its enum name. Persist later parses that
                            // text (the Incl property) back into ActionType.
                            var regExp = new RegularExpression(regExpType, configAction.ToString(), configAppliedTo, configRegExp, configDescription);
                            // Entries whose RegExp comes back null from RegularExpression are not
                            // added, so they are also dropped on save.
                            if (regExp.RegExp != null)
                            {
                                this.ShortcutRegExps.Add(regExp);
                            }
                        }
                    }

                    foreach (var msmPoolLocation in this.profileConfiguration.MsmPoolLocations)
                    {
                        this.MsmPoolList.Add(new MsmPoolLocationItem { IsEnabled = msmPoolLocation.IsEnabled, Path = msmPoolLocation.Path });
                    }

                    // Finds the code page's position in the dictionary's key order. For example,
                    // with keys {1252, 65001} and CodePage 65001 the index is 1. A code page not
                    // in the list gives 0, and the setter then replaces CodePage with the first
                    // key.
                    this.SelectedIndexCodePageList = this.CodePageList.ContainsKey(this.CodePage) ? Array.IndexOf(this.CodePageList.Keys.ToArray(), this.CodePage) : 0;
                }

                // These defaults are written straight into the configuration, so they are saved
                // even if the user never opens those fields.
                if (string.IsNullOrEmpty(this.UserPartComponentName))
                {
                    this.UserPartComponentName = "CurrentUser";
                }

                if (string.IsNullOrEmpty(this.UserPartFeatureName))
                {
                    this.UserPartFeatureName = "UserPart";
                }
            }
            catch (Exception ex)
            {
                // error happens
                Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), new object[] { Environment.NewLine, ex.Message, ex.StackTrace });
            }
        }

        /// <summary>
        /// Like most bool and string properties here, it reads and writes the configuration
        /// directly and raises a change notification. The value is saved by the SaveProfile call in
        /// Persist.
        /// </summary>
        public bool AddActiveSetup
        {
            get
            {
                return this.profileConfiguration.IsAddActiveSetup;
            }

            set
            {
                this.profileConfiguration.IsAddActiveSetup = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("AddActiveSetup"));
            }
        }

        public bool AdministrativeImage
        {
            get
            {
                return this.profileConfiguration.IsAdminImage;
            }

            set
            {
                this.profileConfiguration.IsAdminImage = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("AdministrativeImage"));
            }
        }

        /// <summary>
        /// Position matters: the selected index is cast to ShortcutsParseType.
        /// </summary>
        public string[] AdvertizingTypes
        {
            get
            {
                return new string[] { "All shortcuts are advertised", "Only executable shortcuts are advertised", "All shortcuts are regular (non-advertised)" };
            }
        }

        /// <summary>
        /// Part of the linked table flags. Turning AppId off also turns LocalClass off. The early
        /// return when the value is unchanged is what ends the chains of setters calling each
        /// other, because each flag is stored before its linked flags are set.
        /// </summary>
        public bool AppId
        {
            get
            {
                return this.profileConfiguration.UseAppIdTable;
            }

            set
            {
                if (this.profileConfiguration.UseAppIdTable == value)
                {
                    return;
                }

                this.profileConfiguration.UseAppIdTable = value;

                if (!this.profileConfiguration.UseAppIdTable)
                {
                    this.LocalClass = false;
                }

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("AppId"));
            }
        }

        /// <summary>
        /// Texts come from ProfileConfiguration, and the selected index is cast to ApplyToMsiType
        /// in Persist.
        /// </summary>
        public string[] ApplyToMsiType
        {
            get
            {
                return BusinessLayer.Configurations.ProfileConfiguration.ApplyToMsiTexts;
            }
        }

        /// <summary>
        /// Also raises a change notification for Features, so anything bound to Features is read
        /// again after the template path changes.
        /// </summary>
        public string BasicMSIPath
        {
            get
            {
                return this.basicMSIPath;
            }

            set
            {
                this.basicMSIPath = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("BasicMSIPath"));

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Features"));
            }
        }

        public bool CheckForNET
        {
            get
            {
                return this.profileConfiguration.IsCheckForNetAssemblies;
            }

            set
            {
                this.profileConfiguration.IsCheckForNetAssemblies = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("CheckForNET"));
            }
        }

        /// <summary>
        /// Notifies only when the value changes. SelectedIndexCodePageList sets it from the key at
        /// the chosen index.
        /// </summary>
        public int CodePage
        {
            get
            {
                return this.profileConfiguration.CodePage;
            }

            set
            {
                if (value != this.profileConfiguration.CodePage)
                {
                    this.profileConfiguration.CodePage = value;
                    this.OnPropertyChanged("CodePage");
                }
            }
        }

        /// <summary>
        /// Shared list from SnapshotConfiguration. Its key enumeration order defines the indices
        /// used by SelectedIndexCodePageList and the constructor.
        /// </summary>
        public Dictionary<int, string> CodePageList
        {
            get
            {
                return SnapshotConfiguration.CodePageList;
            }
        }

        /// <summary>
        /// Index 0, 1 and 2 are stored as the matching CompressionType value by Persist.
        /// </summary>
        public string[] CompressTypes
        {
            get
            {
                return new[] { "Uncompressed", "Compressed in MSI", "Compressed in CAB" };
            }
        }

        /// <summary>
        /// A new command is built on each read. The command parameter is expected to be the
        /// properties grid.
        /// </summary>
        public ICommand DeletePropertyCommand
        {
            get
            {
                return new BaseCommand(this.DeleteProperty, this.DeletePropertyCanExecute);
            }
        }

        public bool ExcludeDesktop
        {
            get
            {
                return this.profileConfiguration.IsExcludeDesktopShortcuts;
            }

            set
            {
                this.profileConfiguration.IsExcludeDesktopShortcuts = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ExcludeDesktop"));
            }
        }

        public bool ExcludeEmptyUserFolder
        {
            get
            {
                return this.profileConfiguration.IsExcludeEmptyUserFolder;
            }

            set
            {
                this.profileConfiguration.IsExcludeEmptyUserFolder = value;

                this.OnPropertyChanged("ExcludeEmptyUserFolder");
            }
        }

        public bool ExcludeQuickLaunch
        {
            get
            {
                return this.profileConfiguration.IsExcludeQuickLaunchShortcuts;
            }

            set
            {
                this.profileConfiguration.IsExcludeQuickLaunchShortcuts = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ExcludeQuickLaunch"));
            }
        }

        public bool ExcludeUninstall
        {
            get
            {
                return this.profileConfiguration.IsExcludeUninstallShortcuts;
            }

            set
            {
                this.profileConfiguration.IsExcludeUninstallShortcuts = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ExcludeUninstall"));
            }
        }

        public bool ExcludeUserFolderFromRemoveFileTable
        {
            get
            {
                return this.profileConfiguration.IsExcludeUserFolderFromRemoveFileTable;
            }

            set
            {
                this.profileConfiguration.IsExcludeUserFolderFromRemoveFileTable = value;

                this.OnPropertyChanged("ExcludeUserFolderFromRemoveFileTable");
            }
        }

        /// <summary>
        /// Turning Extension on turns MIME on, which in turn turns LocalClass on. Turning it off
        /// clears Verb and MIME. Example: setting Extension false with MIME true sets MIME false,
        /// whose setter sets Extension false again and stops at the early return.
        /// </summary>
        public bool Extension
        {
            get
            {
                return this.profileConfiguration.UseExtensionTable;
            }

            set
            {
                if (this.profileConfiguration.UseExtensionTable == value)
                {
                    return;
                }

                this.profileConfiguration.UseExtensionTable = value;

                if (this.profileConfiguration.UseExtensionTable)
                {
                    this.MIME = true;
                }
                else
                {
                    this.Verb = false;
                    this.MIME = false;
                }

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Extension"));
            }
        }

        public string[] FeatureTypeForTransformList
        {
            get
            {
                return new[] { "Create new Feature", "Use existing" };
            }
        }

        public DispatchedObservableCollection<RegularExpression> FileTypesRegExp
        {
            get
            {
                return this.fileTypesRegExp;
            }
        }

        /// <summary>
        /// Index 0 sets Services true and index 1 sets it false, through SelectedInstallServer.
        /// </summary>
        public string[] InstallServiceList
        {
            get
            {
                return new[] { "ServiceInstall table", "Registry Table" };
            }
        }

        /// <summary>
        /// Turning LocalClass on forces AppId and ProgId on. Turning it off clears MIME and ProgId.
        /// ProgId's setter then tries to clear LocalClass again and returns at the equality guard.
        /// </summary>
        public bool LocalClass
        {
            get
            {
                return this.profileConfiguration.UseClassTable;
            }

            set
            {
                if (this.profileConfiguration.UseClassTable == value)
                {
                    return;
                }

                this.profileConfiguration.UseClassTable = value;

                if (this.profileConfiguration.UseClassTable)
                {
                    this.AppId = true;
                    this.ProgId = true;
                }
                else
                {
                    this.MIME = false;
                    this.ProgId = false;
                }

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("LocalClass"));
            }
        }

        /// <summary>
        /// Turning MIME on forces LocalClass (and through it AppId and ProgId) and Extension on.
        /// Turning it off clears Extension, which clears Verb.
        /// </summary>
        public bool MIME
        {
            get
            {
                return this.profileConfiguration.UseMimeTable;
            }

            set
            {
                if (this.profileConfiguration.UseMimeTable == value)
                {
                    return;
                }

                this.profileConfiguration.UseMimeTable = value;

                if (this.profileConfiguration.UseMimeTable)
                {
                    this.LocalClass = true;
                    this.Extension = true;
                }
                else
                {
                    this.Extension = false;
                }

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("MIME"));
            }
        }

        public DispatchedObservableCollection<MsmPoolLocationItem> MsmPoolList { get; private set; }

        public string[] NetAssempliesList
        {
            get
            {
                return new[] { "MsiAssembly Table", "Registry Table" };
            }
        }

        public bool OdbcDataSources
        {
            get
            {
                return this.profileConfiguration.UseOdbcDataSourceTable;
            }

            set
            {
                this.profileConfiguration.UseOdbcDataSourceTable = value;

                this.OnPropertyChanged("OdbcDataSources");
            }
        }

        /// <summary>
        /// Permission settings live in the configuration's Permissions object and are written there
        /// directly.
        /// </summary>
        public string PermissionCAName
        {
            get
            {
                return this.profileConfiguration.Permissions.PermissionCustomActionName;
            }

            set
            {
                this.profileConfiguration.Permissions.PermissionCustomActionName = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PermissionCAName"));
            }
        }

        /// <summary>
        /// Index order matches CustomActionPosition, since Persist casts
        /// SelectedPermissionCAPosition to it.
        /// </summary>
        public string[] PermissionCAPosition
        {
            get
            {
                return new[] { "Before InstallFinalize", "Before PublishProduct", "Before PublishFeatures", "Before PublishComponents" };
            }
        }

        public string PermissionComponentName
        {
            get
            {
                return this.profileConfiguration.Permissions.PermissionComponentName;
            }

            set
            {
                this.profileConfiguration.Permissions.PermissionComponentName = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PermissionComponentName"));
            }
        }

        public string PermissionInfFileLocation
        {
            get
            {
                return this.profileConfiguration.Permissions.PermissionInfFileLocation;
            }

            set
            {
                this.profileConfiguration.Permissions.PermissionInfFileLocation = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PermissionInfFileLocation"));
            }
        }

        public string PermissionInfFileName
        {
            get
            {
                return this.profileConfiguration.Permissions.PermissionInfFileName;
            }

            set
            {
                this.profileConfiguration.Permissions.PermissionInfFileName = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PermissionInfFileName"));
            }
        }

        /// <summary>
        /// Validation of the INF file name depends on this flag, so the setter validates the
        /// current name again to update HasNoInfFileNameValidationError. For example, switching
        /// generation on clears an earlier empty-name error.
        /// </summary>
        public bool UseIniFileGeneration
        {
            get
            {
                return this.profileConfiguration.Permissions.UseIniFileGeneration;
            }

            set
            {
                this.profileConfiguration.Permissions.UseIniFileGeneration = value;

                this.OnPropertyChanged("UseIniFileGeneration");
                ValidateInfFileName(this.PermissionInfFileName);
            }
        }

        /// <summary>
        /// Holds a single rule that delegates to ValidateInfFileName, so a binding can attach it
        /// while the check runs against this wrapper's current state.
        /// </summary>
        public System.Collections.ObjectModel.Collection<System.Windows.Controls.ValidationRule> InfFileNameValidationRules
        {
            get
            {
                return infFileNamevalidationRules ?? (infFileNamevalidationRules = new System.ComponentModel.BindingList<System.Windows.Controls.ValidationRule>() { new BindedValidationRule(ValidateInfFileName) });
            }
        }

        /// <summary>
        /// Checks the name only when UseIniFileGeneration is false; otherwise any value, null
        /// included, is valid. It rejects null, empty or whitespace text first, which also keeps
        /// null away from IsMatch, and then rejects any character returned by
        /// Path.GetInvalidFileNameChars. For example, "perm.inf" passes and "a|b.inf" fails. Each
        /// call also sets HasNoInfFileNameValidationError.
        /// </summary>
        private System.Windows.Controls.ValidationResult ValidateInfFileName(object value)
        {
            var inputValue = value as string;

            if (!UseIniFileGeneration)
            {
                if (string.IsNullOrEmpty(inputValue) || inputValue.Trim().Length == 0)
            {
                HasNoInfFileNameValidationError = false;
                return new System.Windows.Controls.ValidationResult(false, Messages.GetText("ProfilePermissionEditorFileNameShouldBeEntered"));
            }
            }

            // Builds a character class from the escaped invalid file-name characters, so a single
            // match anywhere fails the name.
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]");

            if (!UseIniFileGeneration && containsABadCharacter.IsMatch(inputValue))
            {
                HasNoInfFileNameValidationError = false;
                return new System.Windows.Controls.ValidationResult(false, Messages.GetText("ProfilePermissionEditorFileNameCharacters"));
            }

            HasNoInfFileNameValidationError = true;
            return new System.Windows.Controls.ValidationResult(true, null);
        }

        /// <summary>
        /// Result of the last INF name validation. It is set only by ValidateInfFileName and
        /// notifies only when it changes.
        /// </summary>
        public bool HasNoInfFileNameValidationError
        {
            get
            {
                return hasNoInfFileNameValidationError;
            }
            private set
            {
                if (this.hasNoInfFileNameValidationError != value)
                {
                    this.hasNoInfFileNameValidationError = value;
                    this.OnPropertyChanged("HasNoInfFileNameValidationError");
                }
            }
        }
        /// <summary>
        /// Persist uses it as the file name, ProfileName + ".profile", and compares it with
        /// SelectedProfile.Name to detect a rename.
        /// </summary>
        public string ProfileName
        {
            get
            {
                return this.profileName;
            }

            set
            {
                this.profileName = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProfileName"));
            }
        }

        /// <summary>
        /// Recomputed by Persist before saving. The value set from the selected profile only
        /// matters for a plain edit.
        /// </summary>
        public string ProfilePath
        {
            get
            {
                return this.profilePath;
            }

            set
            {
                this.profilePath = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProfilePath"));
            }
        }

        public string PathToLog
        {
            get
            {
                return this.profileConfiguration.PathToLog;
            }

            set
            {
                this.profileConfiguration.PathToLog = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PathToLog"));
            }
        }

        /// <summary>
        /// Turning ProgId on turns LocalClass on. Turning it off clears LocalClass and Extension,
        /// and through them MIME and Verb.
        /// </summary>
        public bool ProgId
        {
            get
            {
                return this.profileConfiguration.UseProgIdTable;
            }

            set
            {
                if (this.profileConfiguration.UseProgIdTable == value)
                {
                    return;
                }

                this.profileConfiguration.UseProgIdTable = value;

                if (this.profileConfiguration.UseProgIdTable)
                {
                    this.LocalClass = true;
                }
                else
                {
                    this.LocalClass = false;
                    this.Extension = false;
                }

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProgId"));
            }
        }

        public DispatchedObservableCollection<Property> Properties
        {
            get
            {
                return this.properties;
            }
        }

        /// <summary>
        /// Forwards the parameter to the WaitingForUserAction wrapper. Nothing happens when that
        /// wrapper is not in Pools.
        /// </summary>
        public ICommand RunAtCommand
        {
            get
            {
                return new BaseCommand(this.RunAt);
            }
        }

        public bool ScanForMsm
        {
            get
            {
                return this.profileConfiguration.IsScanForMsm;
            }

            set
            {
                this.profileConfiguration.IsScanForMsm = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ScanForMsm"));
            }
        }

        public MsmPoolLocationItem SelectEditItem
        {
            get
            {
                return this.selectEditItem;
            }

            set
            {
                this.selectEditItem = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectEditItem"));
            }
        }

        public int SelectedAdvertizingShortcutType
        {
            get
            {
                return this.selectedAdvertizingShortcutType;
            }

            set
            {
                this.selectedAdvertizingShortcutType = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedAdvertizingShortcutType"));
            }
        }

        /// <summary>
        /// Plain auto-property without change notification. It is loaded in the constructor, saved
        /// by Persist and copied to the permissions tab when the default profile is saved.
        /// </summary>
        public int SelectedApplyToMsi { get; set; }

        public string SelectedCodePageDescription
        {
            get
            {
                return this.selectedCodePageDescription;
            }

            set
            {
                if (this.selectedCodePageDescription != value)
                {
                    this.selectedCodePageDescription = value;
                    this.OnPropertyChanged("SelectedCodePageDescription");
                }
            }
        }

        public int SelectedCompressType
        {
            get
            {
                return this.selectedCompressType;
            }

            set
            {
                this.selectedCompressType = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedCompressType"));
            }
        }

        public int SelectedFeatureTypeForTransform
        {
            get
            {
                return this.selectedFeatureTypeForTransform;
            }

            set
            {
                if (this.selectedFeatureTypeForTransform != value)
                {
                    this.selectedFeatureTypeForTransform = value;
                    this.OnPropertyChanged("SelectedFeatureTypeForTransform");
                }
            }
        }

        public string SelectedFile
        {
            get
            {
                return this.selectedFile;
            }

            set
            {
                this.selectedFile = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedFile"));
            }
        }

        /// <summary>
        /// Turns a list index into a code page: the key at that position becomes CodePage and its
        /// text becomes SelectedCodePageDescription. The value must be between 0 and Count-1, since
        /// ElementAt throws for other indices.
        /// </summary>
        public int SelectedIndexCodePageList
        {
            get
            {
                return this.selectedIndexCodePageList;
            }

            set
            {
                if (this.selectedIndexCodePageList != value)
                {
                    this.selectedIndexCodePageList = value;
                    this.CodePage = this.CodePageList.Keys.ElementAt(value);
                    this.SelectedCodePageDescription = this.CodePageList[this.CodePage];

                    this.OnPropertyChanged("SelectedIndexCodePageList");
                }
            }
        }

        /// <summary>
        /// Only 0 and 1 change Services. Any other value is stored as the index without touching
        /// the configuration.
        /// </summary>
        public int SelectedInstallServer
        {
            get
            {
                return this.selectedInstallServer;
            }

            set
            {
                if (this.selectedInstallServer != value)
                {
                    this.selectedInstallServer = value;
                    if (this.selectedInstallServer == 0)
                    {
                        this.Services = true;
                    }
                    if (this.selectedInstallServer == 1)
                    {
                        this.Services = false;
                    }

                    this.OnPropertyChanged("SelectedInstallServer");
                }
            }
        }

        public MsmPoolLocationItem SelectedMsmPoolLocation
        {
            get
            {
                return this.selectedMsmPoolLocation;
            }

            set
            {
                this.selectedMsmPoolLocation = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedMsmPoolLocation"));
            }
        }

        public int SelectedPermissionCAPosition
        {
            get
            {
                return this.selectedPermissionCAPosition;
            }

            set
            {
                this.selectedPermissionCAPosition = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedPermissionCAPosition"));
            }
        }

        /// <summary>
        /// Profile chosen when the form opened. Persist reads its Name and Path when the profile is
        /// neither added nor copied.
        /// </summary>
        public Profile SelectedProfile
        {
            get
            {
                return this.selectedProfile;
            }

            set
            {
                this.selectedProfile = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedProfile"));
            }
        }

        public Property SelectedProperty
        {
            get
            {
                return this.selectedProperty;
            }

            set
            {
                this.selectedProperty = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedProperty"));
            }
        }

        public SummaryInfo SelectedSummaryInfo
        {
            get
            {
                return this.selectedSummaryInfo;
            }

            set
            {
                this.selectedSummaryInfo = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SelectedSummaryInfo"));
            }
        }

        /// <summary>
        /// Written by SelectedInstallServer as well as directly. Its getter is what the constructor
        /// uses to pick the initial install-service index.
        /// </summary>
        public bool Services
        {
            get
            {
                return this.profileConfiguration.UseServicesTable;
            }

            set
            {
                this.profileConfiguration.UseServicesTable = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Services"));
            }
        }

        public DispatchedObservableCollection<RegularExpression> ShortcutRegExps
        {
            get
            {
                return this.shortcutRegExps;
            }
        }

        /// <summary>
        /// Entries are replaced in the constructor, so anything bound to them should read through
        /// this dictionary after construction. Persist reads the Value of each of the five entries.
        /// </summary>
        public Dictionary<SummaryId, SummaryInfo> Summary
        {
            get
            {
                return this.summary;
            }
        }

        public string TransformFeaturePerMachineName
        {
            get
            {
                return this.transformFeaturePerMachineName;
            }

            set
            {
                if (this.transformFeaturePerMachineName != value)
                {
                    this.transformFeaturePerMachineName = value;

                    this.OnPropertyChanged("TransformFeaturePerMachineName");
                }
            }
        }

        public string TransformFeaturePerUserName
        {
            get
            {
                return this.transformFeaturePerUserName;
            }

            set
            {
                if (this.transformFeaturePerUserName != value)
                {
                    this.transformFeaturePerUserName = value;

                    this.OnPropertyChanged("TransformFeaturePerUserName");
                }
            }
        }

        /// <summary>
        /// This and the other TransformUpdate flags write to the configuration and notify only when
        /// the value actually changes.
        /// </summary>
        public bool TransformUpdateAddFiles
        {
            get
            {
                return this.profileConfiguration.IsTransformUpdateAddFiles;
            }

            set
            {
                if (value != this.profileConfiguration.IsTransformUpdateAddFiles)
                {
                    this.profileConfiguration.IsTransformUpdateAddFiles = value;
                    this.OnPropertyChanged("TransformUpdateAddFiles");
                }
            }
        }

        public bool TransformUpdateAddRegistry
        {
            get
            {
                return this.profileConfiguration.IsTransformUpdateAddRegistry;
            }

            set
            {
                if (value != this.profileConfiguration.IsTransformUpdateAddRegistry)
                {
                    this.profileConfiguration.IsTransformUpdateAddRegistry = value;
                    this.OnPropertyChanged("TransformUpdateAddRegistry");
                }
            }
        }

        public bool TransformUpdateFeatures
        {
            get
            {
                return this.profileConfiguration.IsTransformUpdateFeatures;
            }

            set
            {
                if (value != this.profileConfiguration.IsTransformUpdateFeatures)
                {
                    this.profileConfiguration.IsTransformUpdateFeatures = value;
                    this.OnPropertyChanged("TransformUpdateFeatures");
                }
            }
        }

        public bool TransformUpdateProperties
        {
            get
            {
                return this.profileConfiguration.IsTransformUpdateProperties;
            }

            set
            {
                if (value != this.profileConfiguration.IsTransformUpdateProperties)
                {
                    this.profileConfiguration.IsTransformUpdateProperties = value;
                    this.OnPropertyChanged("TransformUpdateProperties");
                }
            }
        }

        public bool TransformUpdateUpdateFiles
        {
            get
            {
                return this.profileConfiguration.IsTransformUpdateUpdateFiles;
            }

            set
            {
                if (value != this.profileConfiguration.IsTransformUpdateUpdateFiles)
                {
                    this.profileConfiguration.IsTransformUpdateUpdateFiles = value;
                    this.OnPropertyChanged("TransformUpdateUpdateFiles");
                }
            }
        }

        public bool TransformUpdateUpdateRegistry
        {
            get
            {
                return this.profileConfiguration.IsTransformUpdateUpdateRegistry;
            }

            set
            {
                if (value != this.profileConfiguration.IsTransformUpdateUpdateRegistry)
                {
                    this.profileConfiguration.IsTransformUpdateUpdateRegistry = value;
                    this.OnPropertyChanged("TransformUpdateUpdateRegistry");
                }
            }
        }

        /// <summary>
        /// Not part of the linked table flags. It changes only itself.
        /// </summary>
        public bool TypeLib
        {
            get
            {
                return this.profileConfiguration.UseTypeLibTable;
            }

            set
            {
                this.profileConfiguration.UseTypeLibTable = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("TypeLib"));
            }
        }

        public bool UseMSIFileHash
        {
            get
            {
                return this.profileConfiguration.UseMsiFileHashTable;
            }

            set
            {
                this.profileConfiguration.UseMsiFileHashTable = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("UseMSIFileHash"));
            }
        }

        /// <summary>
        /// The constructor sets it to "CurrentUser" when the loaded profile leaves it empty.
        /// UserPartFeatureName gets "UserPart" the same way.
        /// </summary>
        public string UserPartComponentName
        {
            get
            {
                return this.profileConfiguration.PerUserComponentName;
            }

            set
            {
                this.profileConfiguration.PerUserComponentName = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("UserPartComponentName"));
            }
        }

        public string UserPartFeatureName
        {
            get
            {
                return this.profileConfiguration.PerUserFeatureName;
            }

            set
            {
                this.profileConfiguration.PerUserFeatureName = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("UserPartFeatureName"));
            }
        }

        /// <summary>
        /// Its setter changes no other flag, but turning Extension off also clears Verb.
        /// </summary>
        public bool Verb
        {
            get
            {
                return this.profileConfiguration.UseVerbTable;
            }

            set
            {
                this.profileConfiguration.UseVerbTable = value;

                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Verb"));
            }
        }

        /// <summary>
        /// Saves the profile. It chooses the target path, copies every locally held value and
        /// collection back into the configuration, writes the file, adds the profile to the
        /// Configuration form's list if needed, and updates the CreateMSI form when the default
        /// profile is saved. It returns without saving when no Configuration wrapper is pooled.
        /// </summary>
        public override void Persist()
        {
            var configurationWrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;

            if (configurationWrapper == null)
            {
                return;
            }

            if (configurationWrapper != null)
            {
                // A new file is used for a copy, an add or a rename. For example, editing "Office"
                // renamed to "Office2" writes ProfileFolder\Office2.profile, while an edit that
                // keeps the name overwrites the selected profile's own path. The short-circuit
                // reads SelectedProfile.Name only in the plain-edit case, where SelectedProfile is
                // set.
                this.ProfilePath = configurationWrapper.ConfigModel.IsCopy || configurationWrapper.ConfigModel.IsAdd || this.SelectedProfile.Name.CompareTo(this.ProfileName) != 0
                    ? Path.Combine(configurationWrapper.ConfigModel.ProfileFolder, this.ProfileName + ".profile")
                    : this.SelectedProfile.Path;
            }
            else
            {
                this.ProfilePath = this.SelectedProfile.Path;
            }

            // Only values held outside the configuration need copying. The pass-through properties
            // have already written theirs.
            this.profileConfiguration.ProfileTemplate = this.BasicMSIPath;

            this.profileConfiguration.CompressionType = (MsiGenerator.Configuration.Enums.CompressionType)this.SelectedCompressType;
            this.profileConfiguration.Permissions.SelectedApplyToMsi = (MsiGenerator.Configuration.Enums.ApplyToMsiType)this.SelectedApplyToMsi;
            this.profileConfiguration.Permissions.SelectedPermissionCaPosition = (CustomActionPosition)this.SelectedPermissionCAPosition;

            this.profileConfiguration.Permissions.PermissionInfFileName = this.PermissionInfFileName;
            this.profileConfiguration.Permissions.UseIniFileGeneration = this.UseIniFileGeneration;
            this.profileConfiguration.TransformFeatureBehavior = (TransformFeatureBehavior)this.SelectedFeatureTypeForTransform;

            this.profileConfiguration.ShortcutsParseType = (ShortcutsParseType)this.SelectedAdvertizingShortcutType;

            this.profileConfiguration.TransformPerMachineFeatureName = this.TransformFeaturePerMachineName;
            this.profileConfiguration.TransformPerUserFeatureName = this.TransformFeaturePerUserName;

            // Clear-and-rebuild makes the saved properties match the grid exactly, including
            // deletions and the order left by SortProperty.
            this.profileConfiguration.Properties.Clear();

            foreach (var profileProperty in this.properties)
            {
                this.profileConfiguration.Properties.Add(new MsiGenerator.Configuration.ProfileProperty
                {
                    Name = profileProperty.Name,
                    Value = profileProperty.Value
                });
            }

            this.profileConfiguration.SummaryInfo.Author = this.summary[SummaryId.Author].Value;
            this.profileConfiguration.SummaryInfo.Comments = this.summary[SummaryId.Comments].Value;
            this.profileConfiguration.SummaryInfo.Keywords = this.summary[SummaryId.Keywords].Value;
            this.profileConfiguration.SummaryInfo.Subject = this.summary[SummaryId.Subject].Value;
            this.profileConfiguration.SummaryInfo.Title = this.summary[SummaryId.Title].Value;

            // Rebuilt from ShortcutRegExps. Entries lacking AppliedTo, RegExp or Incl are left out
            // of the saved profile.
            this.profileConfiguration.Shortcuts.Clear();

            foreach (var regularExpression in this.ShortcutRegExps)
            {
                if (!string.IsNullOrEmpty(regularExpression.AppliedTo) && !string.IsNullOrEmpty(regularExpression.RegExp) && !string.IsNullOrEmpty(regularExpression.Incl))
                {
                    MsiGenerator.Configuration.RegExpType type;

                    switch (regularExpression.Type)
                    {
                        case BusinessLayer.Common.RegExpType.DirBlackList:
                            type = MsiGenerator.Configuration.RegExpType.DirBlackList;
                            break;
                        case BusinessLayer.Common.RegExpType.StartMenuWhiteList:
                            type = MsiGenerator.Configuration.RegExpType.StartMenuWhiteList;
                            break;
                        case BusinessLayer.Common.RegExpType.DesktopWhiteList:
                            type = MsiGenerator.Configuration.RegExpType.DesktopWhiteList;
                            break;
                        case BusinessLayer.Common.RegExpType.QuickLaunchWhiteList:
                            type = MsiGenerator.Configuration.RegExpType.QuickLaunchWhiteList;
                            break;
                        default:
                            type = MsiGenerator.Configuration.RegExpType.StartMenuBlackList;
                            break;
                    }

                    // Incl must name an ActionType member, ignoring case. Any other text makes
                    // Enum.Parse throw ArgumentException out of Persist before SaveProfile runs.
                    this.profileConfiguration.Shortcuts.Add(new MsiGenerator.Configuration.ProfileShortcut
                                                                {
                                                                    Type = type,
                                                                    AppliedTo = regularExpression.AppliedTo,
                                                                    RegExp = regularExpression.RegExp,
                                                                    Description = regularExpression.Description,
                                                                    Action = (ActionType)Enum.Parse(typeof(ActionType), regularExpression.Incl, true)
                                                                });
                }
            }

            // MSM pool locations are copied back in list order with their enabled flags.
            this.profileConfiguration.MsmPoolLocations.Clear();

            foreach (var msmLocation in this.MsmPoolList)
            {
                this.profileConfiguration.MsmPoolLocations.Add(new MsmPoolLocation { IsEnabled = msmLocation.IsEnabled, Path = msmLocation.Path });
            }

            ProfileManager.SaveProfile(this.profileConfiguration, this.ProfilePath);

            if (configurationWrapper != null)
            {
                // Adds the profile to the Configuration form's list only if no entry has the same
                // name and path, so saving again adds no duplicate. An entry under an old name is
                // not removed here.
                var createdProfile = configurationWrapper.ConfigModel.Profiles.FirstOrDefault(x => x.Name == this.ProfileName && x.Path == this.ProfilePath);

                if (createdProfile == null)
                {
                    configurationWrapper.ConfigModel.Profiles.Add(new Profile(this.ProfileName, this.ProfilePath));
                }
            }

            // Saving the default profile (ordinal name match) also pushes apply-to-msi and summary
            // info into the open CreateMSI form. Null summary values become empty strings.
            if (string.Equals(this.ProfileName, GeneralConfiguration.DefaultProfileName))
            {
                var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

                // If the CreateMSI wrapper or its permissions tab is missing, the summary update
                // below is skipped as well.
                if (createMsiWrapper == null || createMsiWrapper.PermissionsTabWrapper == null)
                {
                    return;
                }

                createMsiWrapper.PermissionsTabWrapper.SelectedApplyToMsi = this.SelectedApplyToMsi;

                if (createMsiWrapper?.ApplicationWrapper?.TemplateSummaryInfo != null)
                {
                    createMsiWrapper.ApplicationWrapper.TemplateSummaryInfo.Title = this.Summary?[SummaryId.Title]?.Value ?? string.Empty;
                    createMsiWrapper.ApplicationWrapper.TemplateSummaryInfo.Author = this.Summary?[SummaryId.Author]?.Value ?? string.Empty;
                    createMsiWrapper.ApplicationWrapper.TemplateSummaryInfo.Subject = this.Summary?[SummaryId.Subject]?.Value ?? string.Empty;
                    createMsiWrapper.ApplicationWrapper.TemplateSummaryInfo.Comments = this.Summary?[SummaryId.Comments]?.Value ?? string.Empty;
                    createMsiWrapper.ApplicationWrapper.TemplateSummaryInfo.Keywords = this.Summary?[SummaryId.Keywords]?.Value ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Sorts by Name in place. The sorted items are copied into a new collection before Clear,
        /// because OrderBy is lazy and would otherwise read the emptied list. Refilling the same
        /// instance keeps existing bindings to Properties attached.
        /// </summary>
        public void SortProperty()
        {
            var newProperties = new DispatchedObservableCollection<Property>(this.properties.OrderBy(n => n.Name));
            this.properties.Clear();
            foreach (Property property in newProperties)
            {
                this.properties.Add(property);
            }
        }

        /// <summary>
        /// Removes the Property rows selected in the grid passed as the parameter, after a
        /// confirmation. OfType skips non-Property entries such as the new-row placeholder, and
        /// ToList takes a copy, so removing rows, which changes the grid's selection, does not
        /// disturb the loop.
        /// </summary>
        private void DeleteProperty(object args)
        {
            var actionInfo = args as DataGrid;

            if (actionInfo == null)
            {
                return;
            }

            List<Property> toRemoveDialogEntries = actionInfo.SelectedItems.OfType<Property>().ToList();

            if (!toRemoveDialogEntries.Any())
            {
                return;
            }

            // The message gets the count and the singular or plural word. For example, 1 selected
            // row uses PropertyText and 3 rows use PropertiesText.
            var message = string.Format(
                Messages.GetText("DeleteItemConfirmationText"),
                toRemoveDialogEntries.Count,
                (toRemoveDialogEntries.Count == 1) ? Messages.GetText("PropertyText") : Messages.GetText("PropertiesText"));

            var result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("Delete"), message);

            // Only Cancel aborts. Any other button result goes on to delete.
            if (result.ButtonClicked == System.Windows.MessageBoxResult.Cancel)
            {
                return;
            }

            foreach (var toRemoveDialogEntry in toRemoveDialogEntries)
            {
                this.Properties.Remove(toRemoveDialogEntry);
            }
        }

        /// <summary>
        /// Enables delete only for an MsiGenDataGrid parameter that is not in edit mode, when the
        /// list is not empty and at least one real row is selected. A selection made up only of the
        /// new-row placeholder does not count.
        /// </summary>
        private bool DeletePropertyCanExecute(object args)
        {
            var actionInfo = args as MsiGenDataGrid;

            if (actionInfo == null)
            {
                return false;
            }

            if (actionInfo.IsEditing)
            {
                return false;
            }

            if (this.Properties == null || this.Properties.Count == 0)
            {
                return false;
            }

            var selectedItems = actionInfo.SelectedItems;

            if (selectedItems.Count == 0)
            {
                return false;
            }

            if (selectedItems.Count == 1 && selectedItems[0] == System.Windows.Data.CollectionView.NewItemPlaceholder)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the WaitingForUserAction wrapper to open Explorer at the given target. Nothing
        /// happens if that wrapper is not available.
        /// </summary>
        private void RunAt(object obj)
        {
            var wos = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;

            if (wos == null)
            {
                return;
            }

            wos.RunExplorerAt(obj);
        }
    }
}
