using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction;
using MSILayer;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The editor's package tab: what the build makes (MSI, MST of a vendor MSI, App-V or App-V 5)
    /// and where, with which profile, the install folder, the product codes and the summary
    /// information of the package. The output paths and the MSIs found during the capture are
    /// shared with the capture screens through the package context.
    /// </summary>
    public class ApplicationTabWrapper : BasicWrapper
    {
        private readonly DiffFile diffModel;
        private int selectedProfile = -1;
        private int selectedDetectedMsi = -1;
        private bool isPackageCreationTabSelected;
        private bool isCheckedGenerateGUID;
        private VendorMsiInfo currentVendorMsiInfo;

        public ApplicationTabWrapper(DiffFile diffModel)
        {
            this.diffModel = diffModel;
            Profiles = new DispatchedObservableCollection<Profile>();
            InstallDirList = new DispatchedObservableCollection<string>();
            currentVendorMsiInfo = new VendorMsiInfo(GeneralConfiguration.VendorMsiFileName);

            UpdateProfileList();
            RefreshInstallDirList();

            // The package goes next to each project the editor loads, named after it, unless the
            // command line named it; the Package tab may change it for this project's build.
            MsiFilePath = !string.IsNullOrEmpty(GeneralConfiguration.MsiFileName)
                              ? GeneralConfiguration.MsiFileName
                              : Path.ChangeExtension(GeneralConfiguration.DiffFileLocation, Path.GetExtension(ProfileConfiguration.CurrentProfile.BasicMSIPath));

            // The App-V 5 package too; the App-V 5 panel may change its name and folder.
            Appv5PackageFolder = Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation);
            Appv5PackageName = Path.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation);

            if (DetectedMsi.Any())
            {
                SelectedDetectedMsi = 0;
            }

            ReloadTemplateSummaryInfo(false);
        }

        #region Package type

        public bool IsMsiChecked
        {
            get { return GeneralConfiguration.PackageType == PackageType.Msi || GeneralConfiguration.PackageType == PackageType.Wsi; }
            set { SetPackageType(value, PackageType.Msi); }
        }

        public bool IsMstChecked
        {
            get { return GeneralConfiguration.PackageType == PackageType.Mst; }
            set { SetPackageType(value, PackageType.Mst); }
        }

        public bool IsAppvChecked
        {
            get { return GeneralConfiguration.PackageType == PackageType.Appv; }
            set { SetPackageType(value, PackageType.Appv); }
        }

        public bool IsAppv5Checked
        {
            get { return GeneralConfiguration.PackageType == PackageType.Appv5; }
            set { SetPackageType(value, PackageType.Appv5); }
        }

        /// <summary>
        /// Set when the build starts, so that the tab with the build log is shown.
        /// </summary>
        public bool IsPackageCreationTabSelected
        {
            get { return isPackageCreationTabSelected; }
            set
            {
                if (isPackageCreationTabSelected != value)
                {
                    isPackageCreationTabSelected = value;
                    OnPropertyChanged("IsPackageCreationTabSelected");
                }
            }
        }

        #endregion

        #region MSI

        /// <summary>
        /// The MSI (or WSI) to build. A bare file name is placed next to the project at build
        /// time.
        /// </summary>
        public string MsiFilePath
        {
            get { return PackageContextManager.Instance.GetContext().MsiFilePath; }
            set
            {
                PackageContextManager.Instance.GetContext().MsiFilePath = value;
                OnPropertyChanged("MsiFilePath");
            }
        }

        /// <summary>
        /// With the box ticked the build gives the package a new product code and upgrade code;
        /// without it only missing codes are generated.
        /// </summary>
        public bool IsCheckedGenerateGUID
        {
            get { return isCheckedGenerateGUID; }
            set
            {
                if (isCheckedGenerateGUID != value)
                {
                    isCheckedGenerateGUID = value;
                    OnPropertyChanged("IsCheckedGenerateGUID");
                }
            }
        }

        /// <summary>
        /// The product code of the package: that of the product the build takes (the selected
        /// product of the project, else its first one).
        /// </summary>
        public string ProductCode
        {
            get { return Product == null ? string.Empty : Product.ProductCode; }
            set
            {
                if (Product != null)
                {
                    Product.ProductCode = value;
                    OnPropertyChanged("ProductCode");
                }
            }
        }

        public string UpgradeCode
        {
            get { return Product == null ? string.Empty : Product.UpgradeCode; }
            set
            {
                if (Product != null)
                {
                    Product.UpgradeCode = value;
                    OnPropertyChanged("UpgradeCode");
                }
            }
        }

        /// <summary>
        /// Run before each build: gives the product new codes when asked to, and fills in the codes
        /// the product lacks.
        /// </summary>
        public void GenerateProductCodeAndUpgradeCode()
        {
            if (Product == null)
            {
                return;
            }

            if (IsCheckedGenerateGUID || string.IsNullOrEmpty(Product.ProductCode))
            {
                ProductCode = NewGuid();
            }

            if (IsCheckedGenerateGUID || string.IsNullOrEmpty(Product.UpgradeCode))
            {
                UpgradeCode = NewGuid();
            }
        }

        private ProductInfo Product
        {
            get { return diffModel.Products.FirstOrDefault(product => product.Selected) ?? diffModel.Products.FirstOrDefault(); }
        }

        private static string NewGuid()
        {
            return Guid.NewGuid().ToString("B").ToUpperInvariant();
        }

        #endregion

        #region MST

        /// <summary>
        /// The MSIs found during the capture, any of which the transform can be built for.
        /// </summary>
        public DispatchedObservableCollection<MonitoringFile> DetectedMsi
        {
            get { return PackageContextManager.Instance.GetContext().DetectedMsi; }
        }

        /// <summary>
        /// Choosing a found MSI makes it the vendor MSI, names the transform after it and reads
        /// its product and features.
        /// </summary>
        public int SelectedDetectedMsi
        {
            get { return selectedDetectedMsi; }
            set
            {
                if (value == selectedDetectedMsi)
                {
                    return;
                }

                selectedDetectedMsi = value;
                if (value != -1)
                {
                    GeneralConfiguration.VendorMsiFileName = DetectedMsi[value].FoundMsiFile.TempPath;
                    MstFilePath = ZlpPathHelper.ChangeExtension(GeneralConfiguration.VendorMsiFileName, ".mst");
                    CurrentVendorMsiInfo = new VendorMsiInfo(GeneralConfiguration.VendorMsiFileName);
                }
                OnPropertyChanged("SelectedDetectedMsi");
            }
        }

        /// <summary>
        /// Lets the user pick a vendor MSI that the capture did not find, as the capture's wait
        /// screen does (<see cref="ContextWaitForUserActionWrapper.AddNewBasicMsiFile"/>); it is
        /// listed first and chosen.
        /// </summary>
        public ICommand SelectBasicMsiFileCommand
        {
            get { return new BaseCommand(SelectBasicMsiFile); }
        }

        private void SelectBasicMsiFile(object args)
        {
            string mstFilePath = MstFilePath;
            string mstFileName = null;
            int index = SelectedDetectedMsi;
            if (new ContextWaitForUserActionWrapper().AddNewBasicMsiFile(DetectedMsi, ref mstFilePath, ref mstFileName, ref index, false))
            {
                SelectedDetectedMsi = index;
            }
        }

        /// <summary>
        /// The transform to build.
        /// </summary>
        public string MstFilePath
        {
            get { return PackageContextManager.Instance.GetContext().MstFilePath; }
            set
            {
                PackageContextManager.Instance.GetContext().MstFilePath = value;
                OnPropertyChanged("MstFilePath");
            }
        }

        /// <summary>
        /// The product and features of the vendor MSI.
        /// </summary>
        public VendorMsiInfo CurrentVendorMsiInfo
        {
            get { return currentVendorMsiInfo; }
            private set
            {
                currentVendorMsiInfo = value;
                OnPropertyChanged("CurrentVendorMsiInfo");
            }
        }

        #endregion

        #region App-V

        public string AppvAssertDir
        {
            get { return GeneralConfiguration.AppVGenerator.AppvAssertDir; }
            set
            {
                GeneralConfiguration.AppVGenerator.AppvAssertDir = value;
                OnPropertyChanged("AppvAssertDir");
            }
        }

        public string AppvPackageFolder
        {
            get { return GeneralConfiguration.AppVGenerator.AppvPackageFolder; }
            set
            {
                GeneralConfiguration.AppVGenerator.AppvPackageFolder = value;
                OnPropertyChanged("AppvPackageFolder");
            }
        }

        public string AppvPackageName
        {
            get { return GeneralConfiguration.AppVGenerator.AppvPackageName; }
            set
            {
                GeneralConfiguration.AppVGenerator.AppvPackageName = value;
                OnPropertyChanged("AppvPackageName");
            }
        }

        /// <summary>
        /// Where the App-V 5 build writes its package (the folder and the name, ".appv" added).
        /// </summary>
        public string Appv5PackageFolder
        {
            get { return GeneralConfiguration.AppVGenerator.Appv5PackageFolder; }
            set
            {
                GeneralConfiguration.AppVGenerator.Appv5PackageFolder = value;
                OnPropertyChanged("Appv5PackageFolder");
            }
        }

        public string Appv5PackageName
        {
            get { return GeneralConfiguration.AppVGenerator.Appv5PackageName; }
            set
            {
                GeneralConfiguration.AppVGenerator.Appv5PackageName = value;
                OnPropertyChanged("Appv5PackageName");
            }
        }

        #endregion

        #region Profiles

        public DispatchedObservableCollection<Profile> Profiles { get; private set; }

        /// <summary>
        /// Choosing a profile makes it the user's default and the current profile of the build.
        /// -1 means none.
        /// </summary>
        public int SelectedProfile
        {
            get { return selectedProfile; }
            set
            {
                if (value == selectedProfile)
                {
                    return;
                }

                selectedProfile = value;
                OnPropertyChanged("SelectedProfile");

                if (value == -1)
                {
                    return;
                }

                GeneralConfiguration.DefaultProfileName = Profiles[value].Name;
                ProfileConfiguration.SetCurrentPropfile(new ProfileConfiguration(GeneralConfiguration.DefaultProfileName));
                GeneralConfiguration.SavePerUserConfig();
            }
        }

        /// <summary>
        /// Reads the profiles of the profiles folder again and selects the default profile, or the
        /// first one when the default is gone.
        /// </summary>
        public void UpdateProfileList()
        {
            Profiles.Clear();
            foreach (var profileFile in ZlpIOHelper.GetFiles(GeneralConfiguration.ProfilesFolder, "*.profile"))
            {
                Profiles.Add(new Profile(profileFile.FullName));
            }

            selectedProfile = -1;
            SelectedProfile = Profiles.IndexOf(Profiles.FirstOrDefault(profile => profile.Name == GeneralConfiguration.DefaultProfileName));
            if (SelectedProfile == -1 && Profiles.Any())
            {
                SelectedProfile = 0;
            }
        }

        #endregion

        #region Install folder

        /// <summary>
        /// The folders that can be the package's install folder (INSTALLDIR): an empty entry for
        /// none, then the included folders of the project below the standard ones.
        /// </summary>
        public DispatchedObservableCollection<string> InstallDirList { get; private set; }

        /// <summary>
        /// The install folder; it is stored with the project.
        /// </summary>
        public string SelectedInstallDir
        {
            get { return diffModel.InstallDir ?? string.Empty; }
            set
            {
                if (diffModel.InstallDir != value)
                {
                    diffModel.InstallDir = value;
                    DiffFile.IsChanged = true;
                    OnPropertyChanged("SelectedInstallDir");
                }
            }
        }

        /// <summary>
        /// Lists the install folder candidates again, after folders were included, excluded or
        /// created. The chosen folder stays chosen while it is a candidate.
        /// </summary>
        public void RefreshInstallDirList()
        {
            InstallDirList.Clear();
            InstallDirList.Add(string.Empty);
            foreach (var dir in diffModel.GetNonStandardSubdirs(2))
            {
                InstallDirList.Add(dir.FullPath);
            }
            OnPropertyChanged("SelectedInstallDir");
        }

        /// <summary>
        /// Checked before the project is saved: a chosen install folder that is no longer a
        /// candidate (it was excluded) is reported; OK clears the choice and goes on, Cancel
        /// stops.
        /// </summary>
        public bool CheckForInstallDir()
        {
            RefreshInstallDirList();
            string current = SelectedInstallDir;
            if (InstallDirList.Contains(current))
            {
                return true;
            }

            var result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("INSTALLDIR_EXCLUDED_TITLE"),
                                                      string.Format(Messages.GetText("INSTALLDIR_EXCLUDED"), current), false, true);
            if (result.ButtonClicked == MessageBoxResult.Cancel)
            {
                return false;
            }

            SelectedInstallDir = string.Empty;
            return true;
        }

        #endregion

        #region Summary information

        /// <summary>
        /// The summary information the package gets; it is stored with the project.
        /// </summary>
        public SummaryInfo TemplateSummaryInfo
        {
            get { return diffModel.Summary; }
        }

        /// <summary>
        /// Takes the summary information of the profile's template MSI, with the profile's own
        /// summary texts over it. Without overwrite a project that has its summary keeps it.
        /// </summary>
        public void ReloadTemplateSummaryInfo(bool overwrite)
        {
            if (diffModel.Summary != null && !overwrite)
            {
                return;
            }

            SummaryInfo summary = null;
            using (var facade = Facade.CreateFacade(ProfileConfiguration.CurrentProfile.BasicMSIPath, true))
            {
                if (facade != null)
                {
                    facade.GetSummaryInfo(out summary);
                }
            }

            if (summary == null)
            {
                return;
            }

            ProfileConfiguration.CurrentProfile.AddPredefinedSummaryInfoPropertiesFromProfile(summary);
            diffModel.Summary = summary;
            DiffFile.IsChanged = true;
            OnPropertyChanged("TemplateSummaryInfo");
        }

        #endregion

        /// <summary>
        /// Only one package type is checked at a time; unchecking leaves the type as it is.
        /// </summary>
        private void SetPackageType(bool isChecked, PackageType type)
        {
            if (!isChecked || GeneralConfiguration.PackageType == type)
            {
                return;
            }

            GeneralConfiguration.PackageType = type;
            OnPropertyChanged("IsMsiChecked");
            OnPropertyChanged("IsMstChecked");
            OnPropertyChanged("IsAppvChecked");
            OnPropertyChanged("IsAppv5Checked");
        }
    }
}
