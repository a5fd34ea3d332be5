/*
 * Checks whether the current diff file goes over the unlicensed limits for included files,
 * registry entries, shortcuts, permissions and merge modules, and exposes each result as a
 * bindable flag. The constructor runs UpdateRestrictions, which loads the diff model from
 * GeneralConfiguration and compares its counts with the constants. The getters for files,
 * registries, shortcuts and permissions return false whenever TordadexLicense.Details.IsLicensed
 * is true, so a license hides those limits without recomputing them. The MSM flag is not masked
 * this way. IsShowingOnStart and IsCancel are static, so all instances share them.
 */
using System.ComponentModel;
using System.Linq;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.Licensing;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// This form allows to view/update license and exceeded limits.
    /// </summary>
    public class LicenseFormWrapper : BasicWrapper
    {
        /// <summary>
        /// Each limit is checked with a strict greater-than: 100 included files is allowed, while
        /// 101 sets the flag.
        /// </summary>
        private const int MaxFiles = 100;
        private const int MaxRegestries = 100;
        /// <summary>
        /// For example, 4 included shortcuts exceed this limit and 3 do not.
        /// </summary>
        private const int MaxShortcut = 3;
        private const int MaxPermissions = 1;
        private const int MaxMsm = 0;

        private bool includedFilesOverLimit = false;
        private bool includedRegistriesOverLimit = false;
        private bool includedShortcutsOverLimit = false;
        private bool includedPermissionsOverLimit = false;
        private bool includedMsmOverLimit = false;

        public static bool IsShowingOnStart { get; set; }
        public static bool IsCancel { get; set; }
        public LicenseFormWrapper()
        {
            UpdateRestrictions();
        }

        // view only license links
        public bool IsBuyNowAvailable => true;
        public string BuyNowUrl => IsBuyNowAvailable ? GeneralConfiguration.BuyNowLink : string.Empty;
        public string FullEvaluationUrl => IsBuyNowAvailable ? GeneralConfiguration.PaceCommonConfiguration.EvaluationUrl : string.Empty;

        public bool IncludedFilesOverLimit
        {
            // The backing field keeps the computed value even under a license, because only this
            // getter masks it. If the license state changes later, the flag reappears without
            // UpdateRestrictions being run again.
            get => TordadexLicense.Details.IsLicensed == false ? includedFilesOverLimit : false;
            set
            {
                includedFilesOverLimit = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IncludedFilesOverLimit"));
            }
        }

        public bool IncludedRegistriesOverLimit
        {
            get => TordadexLicense.Details.IsLicensed == false ? includedRegistriesOverLimit : false;
            set
            {
                includedRegistriesOverLimit = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IncludedRegistriesOverLimit"));
            }
        }

        public bool IncludedShortcutsOverLimit
        {
            get => TordadexLicense.Details.IsLicensed == false ? includedShortcutsOverLimit : false;
            set
            {
                includedShortcutsOverLimit = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IncludedShortcutsOverLimit"));
            }
        }

        public bool IncludedPermissionsOverLimit
        {
            get => TordadexLicense.Details.IsLicensed == false ? includedPermissionsOverLimit : false;
            set
            {
                includedPermissionsOverLimit = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IncludedPermissionsOverLimit"));
            }
        }

        public bool IncludedMsmOverLimit
        {
            // Unlike the other limit flags, this one is returned whether or not the product is
            // licensed.
            get => includedMsmOverLimit;
            set
            {
                includedMsmOverLimit = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IncludedMsmOverLimit"));
            }
        }
        public bool PermissionLicense => !TordadexLicense.Details.IsLicensed; //when Licensed =true, limit are removed



        public void UpdateRestrictions()
        {
            // IsCancel is set to true on every call, before the file check, so it is set even when
            // no diff file exists.
            IsCancel = true;
            // With no diff file the flags keep their earlier values, which are false on a new
            // instance.
            if (!ZlpIOHelper.FileExists(GeneralConfiguration.DiffFileLocation))
            {
                return;
            }

            var diff =  GeneralConfiguration.DiffFileModel;
            
            if (diff != null)
            {
                IncludedFilesOverLimit = diff.LocalDrives.IncludedFilesCount > MaxFiles;
                IncludedRegistriesOverLimit = diff.Registry.IncludedRegistriesCount > MaxRegestries;
                // Only shortcuts whose link file is marked Include count toward the limit.
                var shortcatsCount = diff.LocalDrives.GetShortcuts().Count(el => el.LnkFile.Included == IncExcl.Include);
                IncludedShortcutsOverLimit = shortcatsCount > MaxShortcut;

                // Permissions and merge modules are always reset to not over limit, whatever the
                // diff contains.
                IncludedPermissionsOverLimit = false;

                IncludedMsmOverLimit = false;
            }
        }
    }
}
