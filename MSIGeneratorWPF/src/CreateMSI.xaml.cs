/*
 * Code-behind for the last wizard window, where the user picks the output path, the package type
 * and the vendor MSI, then builds the package or runs an external App-V generator. State passes
 * through the CreateMSIWrapper fetched from Pools, through static GeneralConfiguration values and
 * through other forms' wrappers. A build starts with btnCreate_Click, which validates paths and
 * sets _createMsi. It then shows the locked-file list, the MSM check and the license check, and
 * calls StartCreatePackage, which does nothing unless that flag is set. AutoClose reads the copied
 * application log and writes a result marker file. Cancel and window close both end in
 * Pools.Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Snapshots;
using static BusinessLayer.Utils.FileSystemMonitor;
using Microsoft.Win32;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.ValidationRules;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Licensing;
using BusinessLayer.Common.Configurations;
using TextBox = System.Windows.Controls.TextBox;
using MsmPool = BusinessLayer.MsmPool;

using System.Diagnostics;
namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for CreateMSI.xaml
    /// </summary>
    public partial class CreateMSI
    {
        #region Fields

        /// <summary>
        /// One logger for the class, named after the declaring type found by reflection.
        /// </summary>
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public bool IsNoProduct;

        public bool IsFiltered;

        /// <summary>
        /// Set to true by ObjectsPreset when the App-V generator executable is found.
        /// StartCreatePackage uses it to restore the App-V button when it bails out early.
        /// </summary>
        public bool UseAppV;

        /// <summary>
        /// When true, the next ObjectsPreset call only clears the flag and returns without
        /// presetting anything.
        /// </summary>
        private bool isObjectsPresetCalledFromConstructor;

        /// <summary>
        /// Set by btnCancel_Click so that Window_Closed returns at once and does not repeat the
        /// cleanup or call cancel a second time.
        /// </summary>
        private bool _isCancelled;

        /// <summary>
        /// Gate for StartCreatePackage. Only btnCreate_Click sets it. StartCreatePackage and
        /// btnProgProperties_Click clear it, so each Create click allows at most one build.
        /// </summary>
        private bool _createMsi;

        #endregion

        public delegate void ShowWindowDelegate();

        #region Constructor

        /// <summary>
        /// Any exception while building the window is shown in a message box and swallowed, so the
        /// window can be left partly set up.
        /// </summary>
        public CreateMSI()
        {
            try
            {
                IsNoProduct = false;
                IsFiltered = false;
                _isCancelled = false;
                UseAppV = false;
                InitializeComponent();

                // The window binds to the CreateMSI wrapper that Pools holds, the same one the
                // handlers below fetch with Pools.GetWrapper.
                DataContext = Pools.GetWrapper(FormName.CreateMSI);
                LogContextMenuCreator();

                TordadexLicense.Details.PropertyChanged += Details_PropertyChanged;
                (DataContext as CreateMSIWrapper).PropertyChanged += CreateMSI_PropertyChanged;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Builds the package the user chose: in silent mode the type comes from configuration,
        /// otherwise from the package-type combo. MSI output goes through MsiMaker and MST output
        /// through MstMaker. The controls are locked first so nothing can be changed during the
        /// build.
        /// </summary>
        public  void StartCreatePackage()
        {
            if (!_createMsi)
            {
                return;
            }
            // The flag is cleared before any work, so a repeated call without a new Create click
            // returns at the check above.
            _createMsi = false;
            btnCreate.IsEnabled = false;
            btnBack.IsEnabled = false;
            btnCreateAppV.IsEnabled = false;
            gbMSICreation.Visibility = Visibility.Visible;
            var mywrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            // Without a wrapper the controls are put back as they were. The App-V button goes back
            // to UseAppV rather than to enabled.
            if (mywrapper == null)
            {
                btnCreate.IsEnabled = true;
                btnCreateAppV.IsEnabled = UseAppV;
                btnBack.IsEnabled = true;
                gbMSICreation.Visibility = Visibility.Collapsed;
                return;
            }
            btnClose.IsEnabled = false;
            // AutoClose later puts result.ok or result.failed in this path's directory.
            GeneralConfiguration.MsiFileName = mywrapper.ResultFilePath;
            // The new instance is not kept, so only what its constructor does for the selected
            // profile has any effect. It needs SelectedProfile to be non-null.
            new ProfileConfiguration(mywrapper.SelectedProfile.Name);
            GroupBox_1.IsEnabled = false;
            GroupBox_2.IsEnabled = false;
            // Silent mode never reads the package-type combo and returns before the UI-driven
            // branches below.
            if (GeneralConfiguration.IsSilenceMode)
            {
                // A RezultType of 2 takes the MST path and also sets the wrapper's package type
                // index to 1.
                if (GeneralConfiguration.RezultType == 2)
                {
                    mywrapper.SelectedPackageType = 1;
                    // This may be null when nothing was detected. GetProperties then returns an
                    // empty dictionary, which leads to the fallback below.
                    var monitoringFile = mywrapper.DetectedMsi.FirstOrDefault();
                    var properties = GetProperties(monitoringFile);
                    // If no checked properties came from the detected MSI, a MonitoringFile is
                    // built from the vendor MSI and log paths in configuration and its properties
                    // are read instead. Both paths must be set for this.
                    if (properties.Count == 0 && !string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) && !string.IsNullOrEmpty(GeneralConfiguration.LogFileForVendoMsi))
                    {
                        var monFile = new MonitoringFile
                        {
                            FoundLogFile = new FoundFile
                            {
                                TempPath = GeneralConfiguration.LogFileForVendoMsi
                            },
                            FoundMsiFile = new FoundFile
                            {
                                TempPath = GeneralConfiguration.VendorMsiFileName
                            }
                        };
                        properties = GetProperties(monFile);
                    }
                    // The vendor MSI and log passed here always come from configuration, not from
                    // the detected MSI.
                    MstMaker.BuildMst(GeneralConfiguration.VendorMsiFileName, mywrapper.ResultFilePath, GeneralConfiguration.LogFileForVendoMsi, properties);
                }
                else
                {
                    // Any other result type builds an MSI. The vendor paths are filled from the
                    // first detected MSI only when none is configured. With no detected MSI, both
                    // become empty strings.
                    if (string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName))
                    {
                        var msi = mywrapper.DetectedMsi.FirstOrDefault();
                        GeneralConfiguration.VendorMsiFileName = msi != null ? msi.FoundMsiFile.TempPath : string.Empty;
                        GeneralConfiguration.LogFileForVendoMsi = msi != null ? msi.FoundLogFile.TempPath : string.Empty;
                    }
                    MsiMaker.BuildMsi(null);
                }
                return;
            }

            // The type is matched by comparing the combo's text with localised message text. The
            // two checks are separate ifs, and a WSI selection matches neither, so nothing is
            // built for it here.
            if (mywrapper.PackageType[mywrapper.SelectedPackageType] == Messages.GetText("MSI_TYPE"))
            {
                //arguments in case of MSI
                MsiMaker.BuildMsi(null);
            }
            if (mywrapper.PackageType[mywrapper.SelectedPackageType] == Messages.GetText("MST_TYPE"))
            {
                string vendorMsi;
                string privateLogForVendorMsi = null;
                // The selected detected MSI gives both the vendor path and, when it has a log, the
                // log path. Without a selection, the configured vendor MSI is used and the log
                // stays null.
                if (cbDetectedMsi.SelectedItem != null && cbDetectedMsi.SelectedItem is MonitoringFile)
                {
                    var monFile = cbDetectedMsi.SelectedItem as MonitoringFile;
                    vendorMsi = monFile.FoundMsiFile.TempPath;
                    if (monFile.HasLog)
                    {
                        privateLogForVendorMsi = monFile.FoundLogFile.TempPath;
                    }
                }
                else
                {
                    vendorMsi = GeneralConfiguration.VendorMsiFileName;
                }
                // The chosen vendor path is written back, so later steps such as AutoClose see the
                // same value.
                GeneralConfiguration.VendorMsiFileName = vendorMsi;
                var properties = new Dictionary<string, string>();
                // Properties are read only when the selection already has modified properties.
                // Otherwise an empty dictionary goes to BuildMst.
                if (cbDetectedMsi.SelectedItem != null && cbDetectedMsi.SelectedItem is MonitoringFile
                    && (cbDetectedMsi.SelectedItem as MonitoringFile).ModifiedProperties != null
                    && (cbDetectedMsi.SelectedItem as MonitoringFile).ModifiedProperties.Count > 0)
                {
                    properties = GetProperties(cbDetectedMsi.SelectedItem as MonitoringFile);
                }
                MstMaker.BuildMst(vendorMsi, mywrapper.ResultFilePath, privateLogForVendorMsi, properties);
            }
        }

        /// <summary>
        /// Prepares the window each time it is shown. It resets the buttons, turns on App-V only if
        /// its generator exists, recomputes the output path and lets the wrapper preset the diff
        /// values. The warning box is shown when the wrapper's Properties count is zero or less.
        /// </summary>
        public  void ObjectsPreset()
        {
            if (isObjectsPresetCalledFromConstructor)
            {
                isObjectsPresetCalledFromConstructor = false;
                return;
            }
            btnCreate.IsEnabled = true;
            btnClose.IsEnabled = false;


            //check for appv
            string pathToAppV = GeneralConfiguration.AppVGenerator.AppVPath;
            // The generator is looked up under a fixed file name inside the configured App-V
            // folder.
            string appVExe = Path.Combine(pathToAppV, "App-V Generator.exe");
            // UseAppV is only ever set to true here. A later call that finds no generator does not
            // clear it.
            if (System.IO.Directory.Exists(pathToAppV) && File.Exists(appVExe))
            {
                UseAppV = true;
                btnCreateAppV.IsEnabled = UseAppV;
            }
            SetMsiFilePath();

            var mywrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

            mywrapper.PresetDiffFileValues();

            // A positive Properties count skips the warning. This method never hides the warning
            // once it is shown.
            if (mywrapper.Properties > 0) return;


            gbWarning.Visibility = Visibility.Visible;


        }

        /// <summary>
        /// Validates the output path, the vendor MSI and the target folder, showing the matching
        /// message panel and stopping at the first failure. Then it either goes to the
        /// program-properties form or runs the pre-build checks and the build.
        /// </summary>
        public void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            // The license state is copied before the license check and the build read
            // CurrentConfiguration.
            CurrentConfiguration.IsLicensed = TordadexLicense.Details.IsLicensed;
            _createMsi = true;
            var myWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            GeneralConfiguration.InstallDir = myWrapper.SelectedInstallDir;
            // In auto mode, the configured file name replaces whatever path the user entered.
            if (GeneralConfiguration.AutoMode)
            {
                myWrapper.ResultFilePath = GeneralConfiguration.MsiFileName;
            }

            if (string.IsNullOrEmpty(myWrapper.ResultFilePath))
            {
                sp_InvalidMSIPath.Visibility = Visibility.Visible;
                return;
            }
            sp_InvalidMSIPath.Visibility = Visibility.Collapsed;
            // This brace-less if guards only the nested check. For any type other than MSI, a
            // vendor MSI path that does not exist shows its panel and stops here.
            if (myWrapper.PackageType[myWrapper.SelectedPackageType] != Messages.GetText("MSI_TYPE"))
            
                if (!File.Exists(myWrapper.VendorMsi))
                {
                    spInvalidVendorMsiPath.Visibility = Visibility.Visible;
                    return;
                }
            spInvalidVendorMsiPath.Visibility = Visibility.Collapsed;
            // For example, "C:\Out\app.msi" gives "C:\Out", which is created if missing. Failure
            // to create it shows the cannot-create panel.
            var folderWhereCreateMSI = Path.GetDirectoryName(myWrapper.ResultFilePath);

            if (!Directory.Exists(folderWhereCreateMSI))
            {
                try
                {
                    Directory.CreateDirectory(folderWhereCreateMSI);
                }
                catch (Exception)
                {
                    sp_CantCreateMSIPath.Visibility = Visibility.Visible;
                    return;
                }
                sp_CantCreateMSIPath.Visibility = Visibility.Collapsed;
            }
            else
            {
                sp_CantCreateMSIPath.Visibility = Visibility.Collapsed;
            }

            // A Properties count of 0 or more than 1 hides this window and opens the
            // program-properties form instead of building. For example, a count of 2 goes there,
            // while exactly 1 falls through to the block below.
            if (myWrapper != null && (myWrapper.Properties == 0 || myWrapper.Properties > 1))
            {
                Hide();
                Pools.Show(FormName.ProgrammProperties);
            }

            if (myWrapper.Properties == 1)
            {

                // In silent mode, files are marked for copying into the diff before the
                // locked-file list is shown. The flag is reset to false after the list.
                if (GeneralConfiguration.IsSilenceMode)
                {
                    myWrapper.CopyFilesToDiff = true;
                }
                Pools.Show(FormName.LockedFileList);

                // A cancelled copy stops before the MSM and license checks and leaves _createMsi
                // set.
                if (LockedFileListWrapper.CopyCancelsed)
                {
                    return;
                }

                myWrapper.CopyFilesToDiff = false;
                // The earlier MSM selection is reset, so ShowMsmWindow fills it only with this
                // run's choices.
                MsmPool.MsmApply.SelectedMsmItems.Reset();
                // The MSM scan runs only when the profile settings enable it. Its reset event is
                // reset first, and ShowMsmWindow is passed as the callback.
                if (IsScanForMsmEnabled())
                {
                    myWrapper.CheckForMsmResetEvent.Reset();
                    MsmChecker.CheckForMsm(ShowMsmWindow);
                }
                //block for license form
                myWrapper.CheckForLicenseResetEvent.Reset();

                // The license check gets ShowLicenseWindow as its callback, after the license
                // reset event has been reset.
                LicenseChecker.CheckLicense(ShowLicenseWindow);

                // The build is started only with a profile selected, because StartCreatePackage
                // reads SelectedProfile.Name.
                if (myWrapper.SelectedProfile != null)
                {

                    StartCreatePackage();
                }
            }
        }

        /// <summary>
        /// Reloads the file's properties and collects the checked ones by name. On duplicate names
        /// the first wins: checked entries INSTALLDIR=A and INSTALLDIR=B give A. A null file gives
        /// an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetProperties(MonitoringFile monFile)
        {
            var properties = new Dictionary<string, string>();
            if (monFile != null)
            {
                monFile.LoadProperties(false);
                foreach (var msiProperty in monFile.ModifiedProperties)
                {
                    if (msiProperty.IsChecked && !properties.ContainsKey(msiProperty.Name))
                    {
                        properties.Add(msiProperty.Name, msiProperty.NewValue);
                    }
                }
            }
            return properties;
        }

        /// <summary>
        /// When the license form is not already shown at start, it is skipped if the product is
        /// licensed or no included count is over its limit. IsCancel is then cleared so the build
        /// goes on. Otherwise the form is shown.
        /// </summary>
        private void ShowLicenseWindow()
        {
            if (!LicenseFormWrapper.IsShowingOnStart)
            {
                var licenseFormWrapper = Pools.GetWrapper(FormName.LicenseForm) as LicenseFormWrapper;
                // Without a license form wrapper, nothing is shown and IsCancel is left unchanged.
                if (licenseFormWrapper == null)
                {
                    return;
                }
                if (CurrentConfiguration.IsLicensed ||
                    (!licenseFormWrapper.IncludedFilesOverLimit && !licenseFormWrapper.IncludedRegistriesOverLimit &&
                    !licenseFormWrapper.IncludedShortcutsOverLimit && !licenseFormWrapper.IncludedPermissionsOverLimit &&
                    !licenseFormWrapper.IncludedMsmOverLimit))
                {
                    LicenseFormWrapper.IsCancel = false;
                    return;
                }
            }
            Pools.Show(FormName.LicenseForm);
        }

        /// <summary>
        /// Shows the MSM window only when merge modules were found. Disable turns scanning off in
        /// the profile and saves it. Apply rebuilds the selection from the enabled items.
        /// </summary>
        private void ShowMsmWindow()
        {

            if (MsmWrapper.MsmItems.Count > 0)
            {
                Pools.Show(FormName.Msm);

                if (MsmWrapper.DisableClicked)
                {
                    if (Pools.GetWrapper(FormName.ProfileSettings) is ProfileSettingsWrapper mythWrapper)
                    {
                        mythWrapper.ScanForMsm = false;
                        mythWrapper.Persist();
                    }
                }
                else if (MsmWrapper.ApplyClicked)
                {
                    MsmPool.MsmApply.SelectedMsmItems.Msms.Clear();
                    foreach (var item in MsmWrapper.MsmItems)
                    {
                        if (item.IsEnabled)
                        {
                            // Each entry is the pool path and the module name joined by a
                            // backslash, for example "C:\Pool" and "vc.msm" give "C:\Pool\vc.msm".
                            MsmPool.MsmApply.SelectedMsmItems.Msms.Add(item.PoolPath + "\\" + item.Name);
                        }
                    }
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Any error while reading the profile setting is logged and treated as scanning switched
        /// off.
        /// </summary>
        private bool IsScanForMsmEnabled()
        {
            try
            {
                if (Pools.GetWrapper(FormName.ProfileSettings) is ProfileSettingsWrapper myWrapper)
                {
                    return myWrapper.ScanForMsm;
                }
                return false;
            }
            catch (Exception e)
            {
                Log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Clears the package name and path and puts the cancel notice at the top of the log list.
        /// With no busy background worker, the pools close at once. Otherwise cancellation is only
        /// requested from the worker and the window stays open.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Log.Info(Messages.GetText("CANCELLATION_PENDING"));

            GeneralConfiguration.PackageName = "";
            GeneralConfiguration.InstallPath = "";
            var wrappper = Pools.Wrappers[FormName.CreateMSI];
            var log = new CommonLog(FormName.CreateMSI, LogType.Info, Messages.GetText("CANCELLATION_PENDING"), "");
            wrappper.LogInstallationMonitoring.Insert(0, log);
            // This must be set before Pools.Close, so that Window_Closed, if raised, skips its own
            // cleanup.
            _isCancelled = true;
            btnCancel.IsEnabled = false;
            if (Pools.BackgroundWorker == null || (Pools.BackgroundWorker != null && !Pools.BackgroundWorker.IsBusy))
            {
                btnBack.IsEnabled = false;
                Pools.Close();
            }
            else
            {
                Pools.BackgroundWorker.CancelAsync();
                btnCancel.IsEnabled = false;
            }
        }

        /// <summary>
        /// Closing while the cancel button is still enabled goes through btnCancel_Click instead of
        /// the cleanup here. Otherwise the package fields are cleared, per-user settings saved, any
        /// busy worker asked to cancel, and the snapshot folder cleaned before the pools close.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (_isCancelled)
            {
                return;
            }
            if (btnCancel.IsEnabled)
            {
                btnCancel_Click(null, null);
                return;
            }
            GeneralConfiguration.PackageName = "";
            GeneralConfiguration.InstallPath = "";
            GeneralConfiguration.SavePerUserConfig();
            //Call Cancel Asynch
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder);
            Pools.Close();
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            Pools.Show(FormName.ProfileSettings);
        }

        /// <summary>
        /// Clearing the flag makes StartCreatePackage do nothing until Create is clicked again.
        /// </summary>
        private void btnProgProperties_Click(object sender, RoutedEventArgs e)
        {
            _createMsi = false;
            Pools.Show(FormName.ProgrammProperties);
        }

        public void btnShortcuts_Click(object sender, RoutedEventArgs e)
        {
            Pools.Show(FormName.ShortcutList);
        }

        /// <summary>
        /// Lets the user pick a new folder for the output while keeping the file name. For example,
        /// with "C:\Out\app.msi" the dialog starts at "C:\Out", and choosing "D:\Pkg" gives
        /// "D:\Pkg\app.msi".
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var mywrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            string dirName = "";
            var msiFileName = mywrapper.ResultFilePath;
            // With no path yet, the dialog starts at the diff file location and the file name
            // stays empty, so the result is just the chosen folder.
            if (string.IsNullOrEmpty(msiFileName))
            {
                msiFileName = Path.GetFullPath(GeneralConfiguration.DiffFileLocation);
            }
            else
            {
                FileInfo fi = new FileInfo(msiFileName);
                // When no directory part can be taken, the whole text is kept as the name and the
                // dialog starts at the diff file location.
                if (string.IsNullOrEmpty(fi.DirectoryName))
                {
                    dirName = msiFileName;
                    msiFileName = Path.GetFullPath(GeneralConfiguration.DiffFileLocation);
                }
                else
                {
                    dirName = fi.Name;
                    msiFileName = fi.DirectoryName;
                }

            }
            var dialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = "Browse for MSI creation folder",
                SelectedPath = msiFileName
            };

            if (mywrapper.PackageType[mywrapper.SelectedPackageType] == Messages.GetText("MST_TYPE"))
            {
                dialog.Description = "Browse for MST creation folder";
            }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string fileName = dialog.SelectedPath;

                mywrapper.ResultFilePath = Path.Combine(fileName, dirName);
            }
        }

        /// <summary>
        /// Options "2" and "5" return to mode selection, and option "5" also resets the mode and
        /// the first-snapshot label. Other options drop the second snapshot, go back to the
        /// first-snapshot state and show the waiting form with its back button off. This window is
        /// hidden in every case.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            var mode = GeneralConfiguration.Option;
            var wrapper = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
            if ((mode.CompareTo("2") == 0) || (mode.CompareTo("5") == 0))
            {
                var worker = Pools.BackgroundWorker;
                if (mode.Equals("5"))
                {
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.None;
                    wrapper.SnapInfo = Messages.GetText("SNAP1CRT_LABEL");
                    wrapper.SetVisibility("Snap1Clear");
                }
                Pools.Show(FormName.SelectMode);
            }
            else
            {
                var worker = Pools.BackgroundWorker;
                wrapper.SetVisibility("Snap2Clear");
                // The 2 passed here limits the cleanup to the second snapshot, which matches the
                // FirstSnapShotCreated state set next.
                SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);
                GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.FirstSnapShotCreated;
                Pools.Show(FormName.WaitingForUserAction);
                var form = Pools.Forms[FormName.WaitingForUserAction] as WaitingForUserAction;
                form.btnBack.IsEnabled = false;
                // Option "1" calls SetVisibility(false) on the waiting form and every other option
                // calls SetVisibility(true).
                if (mode.CompareTo("1") == 0)
                {
                    form.SetVisibility(false);
                }
                else
                {
                    form.SetVisibility(true);
                }
            }
            Hide();
        }

        /// <summary>
        /// The diff type is set before FillTvItems so the tree is filled for files. The registry,
        /// service, printer, drive, connection and variable handlers below repeat this with their
        /// own type.
        /// </summary>
        public void btnFiles_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (wrapper == null)
            {
                return;
            }
            wrapper.FormType = DiffType.File;
            wrapper.FillTvItems();
            Pools.Show(FormName.IncExcFormNew);
        }

        public  void btnRegistry_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (wrapper == null)
            {
                return;
            }
            wrapper.FormType = DiffType.Registry;
            wrapper.FillTvItems();
            Pools.Show(FormName.IncExcFormNew);
        }

        private void btnServices_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (wrapper == null)
            {
                return;
            }
            wrapper.FormType = DiffType.Service;
            wrapper.FillTvItems();
            Pools.Show(FormName.IncExcFormNew);
        }

        private void btnPrinters_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (wrapper == null)
            {
                return;
            }
            wrapper.FormType = DiffType.Printer;
            wrapper.FillTvItems();
            Pools.Show(FormName.IncExcFormNew);
        }

        private void btnNetDrives_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (wrapper == null)
            {
                return;
            }
            wrapper.FormType = DiffType.NetworkDrive;
            wrapper.FillTvItems();
            Pools.Show(FormName.IncExcFormNew);
        }

        private void btnNetConns_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (wrapper == null)
            {
                return;
            }
            wrapper.FormType = DiffType.NetworkCon;
            wrapper.FillTvItems();
            Pools.Show(FormName.IncExcFormNew);
        }

        private void btnEnvVars_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (wrapper == null)
            {
                return;
            }
            wrapper.FormType = DiffType.EnvVar;
            wrapper.FillTvItems();
            Pools.Show(FormName.IncExcFormNew);
        }

        /// <summary>
        /// Starts the current profile's application log by its path as a process, leaving it to the
        /// system to open the file.
        /// </summary>
        private void cbLog_Click(object sender, RoutedEventArgs e)
        {
            var path = Path.Combine(ProfileConfiguration.CurrentProfile.PathToLog,
                GeneralConfiguration.AppLogFileName);
            var proc = new Process
            {
                EnableRaisingEvents = false,
                StartInfo = {FileName = path}
            };
            proc.Start();
        }

        private void btnAppSettings_Click(object sender, RoutedEventArgs e)
        {
            Pools.Show(FormName.AppSettings);
        }

        /// <summary>
        /// Runs the App-V generator on the diff file and blocks the UI thread in WaitForExit until
        /// it ends. For example, with DiffFileLocation "C:\Diff\app.xml" the arguments are -n "app"
        /// -c "C:\Diff\app.xml" -t template.msi.
        /// </summary>
        private void btnCreateAppV_Click(object sender, RoutedEventArgs e)
        {
            btnCreate.IsEnabled = false;
            btnBack.IsEnabled = false;
            btnCreateAppV.IsEnabled = false;
            gbMSICreation.Visibility = Visibility.Visible;
            btnClose.IsEnabled = false;
            GroupBox_1.IsEnabled = false;
            GroupBox_2.IsEnabled = false;
            try
            {
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                string appVexe = Path.Combine(GeneralConfiguration.AppVGenerator.AppVPath, "App-V Generator.exe");
                string arguments = "-n \"" + Path.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation) + "\" -c \"" + GeneralConfiguration.DiffFileLocation + "\" -t template.msi";
                proc.StartInfo.FileName = appVexe;
                proc.StartInfo.Arguments = arguments;
                proc.Start();
                proc.WaitForExit();
            }
            catch (Exception ex)
            {
                // Start failures are only logged. Control then falls through to the restore block
                // below.
                Log.ErrorFormat("{0}", ex.Message);
                Log.DebugFormat("{0}:\n {1}", ex.Message, ex.StackTrace);
            }
            // The controls are restored whether or not the generator ran. The cancel button is
            // left disabled.
            btnClose.IsEnabled = true;
            btnCancel.IsEnabled = false;
            btnCreate.IsEnabled = true;
            btnCreateAppV.IsEnabled = true;
            btnBack.IsEnabled = true;
            GroupBox_1.IsEnabled = true;
            GroupBox_2.IsEnabled = true;
            gbMSICreation.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The menu text shows a Ctrl+C hint, but the key combination itself is handled in
        /// KeyCombinations.
        /// </summary>
        private void LogContextMenuCreator()
        {
            var cm = new ContextMenu();
            // Copy Option
            var copyLog = new MenuItem
            {
                Header = Messages.GetText("LOG_CM") + "            Ctrl+C",
                Foreground = Brushes.DarkBlue
            };
            copyLog.Click += LogMenuItem_Click;
            cm.Items.Add(copyLog);
            ListView_1.ContextMenu = cm;
        }

        /// <summary>
        /// Copies the selected log rows, one line each, in the form "Type :: Step - Description".
        /// The description part is dropped when empty, so Info, "Copy" and "" give "Info :: Copy".
        /// Nothing is copied when no row is selected, and errors are ignored.
        /// </summary>
        private void LogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var items = ListView_1.SelectedItems;
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (CommonLog item in items)
                {
                    sb.AppendLine(item.Type + " :: " + item.Step + (string.IsNullOrEmpty(item.Description) ? "" : " - " + item.Description));
                }
                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    Clipboard.SetText(sb.ToString());
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only Control alone counts. Ctrl+Shift+C does not match because Modifiers must equal
        /// Control exactly.
        /// </summary>
        private void KeyCombinations(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers == ModifierKeys.Control) && (e.Key == Key.C))
            {
                LogMenuItem_Click(null, null);
            }

        }

        /// <summary>
        /// Writes result.ok or result.failed next to the result file. The decision comes from text
        /// in the application log copied there, and the isOk argument is always replaced by that
        /// check. An MSI succeeds on COMPLETED_OK. An MST succeeds on CREATE_MST or
        /// ERR_MST_NO_DATA. If any step throws, result.failed is written and the argument value
        /// decides how the window closes.
        /// </summary>
        public void AutoClose(bool isOk)
        {
            try
            {
                var mywrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                if (mywrapper == null)
                {
                    return;
                }
                // Both markers go in the result file's directory, taken from
                // GeneralConfiguration.MsiFileName, which StartCreatePackage set.
                var name = Path.Combine(Path.GetDirectoryName(GeneralConfiguration.MsiFileName), "result.ok");
                var desName = Path.Combine(Path.GetDirectoryName(GeneralConfiguration.MsiFileName), "result.failed");
                var appLogSequence = Path.Combine(ProfileConfiguration.CurrentProfile.PathToLog, GeneralConfiguration.AppLogFileName);
                var appLogSequenceAfter = Path.Combine(Path.GetDirectoryName(GeneralConfiguration.MsiFileName), GeneralConfiguration.AppLogFileName);
                // Any earlier copy is deleted first, so a failed copy leaves no stale log to read.
                // ReadAllText then throws, and result.failed is written.
                if (File.Exists(appLogSequenceAfter))
                {
                    File.Delete(appLogSequenceAfter);
                }
                MoveOfLockedFile(appLogSequence, appLogSequenceAfter);
                var fileContent = File.ReadAllText(appLogSequenceAfter);

                if (fileContent.Contains(Messages.GetText("COMPLETED_OK")) && GeneralConfiguration.PackageType == BusinessLayer.PackageType.Msi)
                {
                    isOk = true;
                }
                else if (fileContent.Contains(Messages.GetText("CREATE_MST")) && GeneralConfiguration.PackageType == BusinessLayer.PackageType.Mst)
                {
                    isOk = true;
                }
                else if (fileContent.Contains(Messages.GetText("ERR_MST_NO_DATA")) && GeneralConfiguration.PackageType == BusinessLayer.PackageType.Mst)
                {
                    isOk = true;
                }
                else
                {
                    isOk = false;
                }
                // Creates an empty marker and closes its handle at once. Only the name carries the
                // result.
                using (var result = File.Create(isOk ? name : desName)) { }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                try
                {
                    using (File.Create(Path.Combine(Path.GetDirectoryName(GeneralConfiguration.MsiFileName), "result.failed"))) { }
                }
                catch (Exception)
                {
                }
            }

            // A success closes the window through btnClose_Click. A failure, or an exception with
            // isOk false, closes the pools directly.
            if (isOk)
            {
                btnClose_Click(null, null);
            }
            else
            {
                Pools.Close();
            }
        }

        /// <summary>
        /// Copies a file that another process may still hold open, by reading it with
        /// FileShare.ReadWrite and writing the bytes to the destination, which is created or
        /// overwritten. The source stays in place. Returns false if opening, reading or writing
        /// fails, and also for an empty source.
        /// </summary>
        public static bool MoveOfLockedFile(string filePath, string destPath)
        {
            byte[] contents;
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int bytesToRead = (int)fs.Length;
                    contents = new byte[bytesToRead];

                    int byteWereRead; int byteReadCounter = 0;

                    // Read can return fewer bytes than asked, so the loop keeps reading until it
                    // returns 0. The buffer is sized from the length at open, so bytes added later
                    // are not copied.
                    while ((byteWereRead = fs.Read(contents, byteReadCounter, (bytesToRead - byteReadCounter))) > 0)
                    {
                        byteReadCounter += (byteWereRead);
                    }
                    fs.Flush();
                }
            }

            catch (Exception)
            {
                return false;
            }

            if (contents.Length <= 0) return false;

            try
            {
                using (FileStream fs = new FileStream(destPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    fs.Write(contents, 0, contents.Length);
                    fs.Flush();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void tbxMsiFileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox cb = (TextBox)sender;
            if (PathAndFileNameValidator.HasInvalidPathChars(cb.Text))
            {
                sp_InvalidMSIPath.Visibility = Visibility.Visible;
                btnCreate.IsEnabled = false;
            }
            else
            {
                sp_InvalidMSIPath.Visibility = Visibility.Collapsed;
                if (!HasOtherPathOrFileNameErrors())
                {
                    btnCreate.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Reports whether the invalid-path panel is showing.
        /// </summary>
        private bool HasOtherPathOrFileNameErrors()
        {
            if (sp_InvalidMSIPath.Visibility == Visibility.Visible)
                return true;

            return false;
        }

        /// <summary>
        /// Sets the output path's extension to match the package type. The path comes from the
        /// wrapper, then the configured MSI name, then the diff location. For example,
        /// "C:\Out\app.msi" with MST selected becomes "C:\Out\app.mst".
        /// </summary>
        public void SetMsiFilePath()
        {
            var myWrapper = (Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper);

            string filepath = myWrapper.ResultFilePath;

            if (string.IsNullOrEmpty(filepath))
            {
                if (!string.IsNullOrEmpty(GeneralConfiguration.MsiFileName))
                {
                    filepath = GeneralConfiguration.MsiFileName;
                }
                else
                {
                    filepath = GeneralConfiguration.DiffFileLocation;
                }
            }
            var oldExtension = System.IO.Path.GetExtension(filepath);
            // A path without an extension is left as it is and the wrapper is not updated.
            if (string.IsNullOrEmpty(oldExtension))
            {
                return;
            }
            var extension = string.Empty;
            // For MSI the extension is taken from the profile's base MSI path. A type that matches
            // none of the three checks gets an empty extension, which strips it.
            if (myWrapper.PackageType[myWrapper.SelectedPackageType] == Messages.GetText("MSI_TYPE"))
            {
                extension = System.IO.Path.GetExtension(ProfileConfiguration.CurrentProfile.BasicMSIPath);
            }
            if (myWrapper.PackageType[myWrapper.SelectedPackageType] == Messages.GetText("MST_TYPE"))
            {
                extension = ".mst";
            }
            if (myWrapper.PackageType[myWrapper.SelectedPackageType] == Messages.GetText("WSI_TYPE"))
            {
                extension = ".wsi";
            }
            myWrapper.ResultFilePath = filepath.Replace(oldExtension, extension);
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetMsiFilePath();
        }

        private void Details_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

        }

        private void CreateMSI_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Takes the checked MSI items found by the waiting form and puts them in place of the
        /// detected list. It then selects the first one, loads its properties and sets it as the
        /// vendor MSI. When none are checked, the existing list stays as it was.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cbMstOnlypdate.IsChecked = GeneralConfiguration.IsMstOnlyUpdate;
            var waitingForUserActionWrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (waitingForUserActionWrapper != null)
            {
                if (createMsiWrapper != null)
                {
                    waitingForUserActionWrapper.WaitingForUserActionModel.LoadFoundList();
                    var msiItems = waitingForUserActionWrapper.FoundFiles.Where(item => item.IsMsi && item.IsChecked).ToList();
                    if (msiItems.Any())
                    {
                        createMsiWrapper.DetectedMsi.Clear();
                        foreach (var item in msiItems)
                        {
                            createMsiWrapper.DetectedMsi.Add(item);
                        }
                        cbDetectedMsi.SelectedIndex = 0;
                        createMsiWrapper.DetectedMsi[0].LoadProperties(false);
                        createMsiWrapper.VendorMsi = createMsiWrapper.DetectedMsi[0].FoundMsiFile.TempPath;
                        // The configured vendor MSI is filled only when it is empty and the run is
                        // not silent.
                        if (string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) && !GeneralConfiguration.IsSilenceMode)
                        {
                            GeneralConfiguration.VendorMsiFileName = createMsiWrapper.DetectedMsi[0].FoundMsiFile.TempPath;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The permission form is shown only when its wrapper exists.
        /// </summary>
        public void btnPermiss_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.Permission) as PermissionWrapper;
            if (wrapper == null)
            {
                return;
            }
            Pools.Show(FormName.Permission);
        }

        private void cbPackageType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetMsiFilePath();
        }

        /// <summary>
        /// Lets the user pick a vendor MSI by hand. The dialog starts at the current vendor path or
        /// at the diff file's directory. The MSI filter and title are set only for MST. The chosen
        /// file goes to the front of the detected list as a checked entry with no log, and becomes
        /// the selection.
        /// </summary>
        private void btnVendorMsi_Click(object sender, RoutedEventArgs e)
        {
            var myWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            var vendorMsiPath = myWrapper.VendorMsi;
            if (string.IsNullOrEmpty(vendorMsiPath))
            {
                vendorMsiPath = Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation);
            }
            OpenFileDialog dialog = new OpenFileDialog
            {
                CheckFileExists = true,
                InitialDirectory = vendorMsiPath
            };
            if (myWrapper.PackageType[myWrapper.SelectedPackageType] == Messages.GetText("MST_TYPE"))
            {
                dialog.Filter = @"MSI Files(*.msi)|*.msi|All files(*.*)|*.*";
                dialog.Title = Messages.GetText("MST_FILE_DIALOG_DESCRIPTION");
            }


            if (dialog.ShowDialog() == true)
            {
                myWrapper.DetectedMsi.Insert(0,
                    new MonitoringFile { IsChecked = true, FoundMsiFile = new FoundFile {IsMsi = true, TempPath = dialog.FileName, OriginalPath = dialog.FileName, OriginalName = Path.GetFileName(dialog.FileName) } });
                cbDetectedMsi.SelectedIndex = 0;
            }
        }

        private void ButtonBrowseFirstFileClick(object sender, RoutedEventArgs e)
        {
            var f1 = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (f1 != null)
            {
                RunExplorerAt(f1.ResultFilePath);
            }
        }

        /// <summary>
        /// Opens Explorer at a path, selecting the file when it exists and otherwise opening the
        /// folder. Nothing starts unless the location or its folder exists. For example, an
        /// existing "C:\Out\app.msi" gives /select,"C:\Out\app.msi".
        /// </summary>
        private void RunExplorerAt(string location)
        {
            var fileName = Path.GetFileName(location);
            string directoryName = string.Empty;
            // A path ending in a separator has no file name, so the whole location is treated as
            // the folder.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = string.Empty;
                directoryName = location;
            }
            else
            {
                int pos = location.LastIndexOf('\\');
                if (pos != -1)
                {
                    directoryName = location.Substring(0, pos + 1);
                }
            }
            // A last part without an extension is treated as a folder and added to the directory,
            // so "C:\Out\pkg" opens "C:\Out\pkg".
            if (fileName == Path.GetFileNameWithoutExtension(location))
            {
                directoryName = Path.Combine(directoryName, fileName);
            }

            if (Directory.Exists(location) || Directory.Exists(directoryName) || File.Exists(location))
            {
                var proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = @"explorer.exe";
                var fileNameFull = Path.Combine(directoryName, fileName);
                if (fileName != string.Empty && File.Exists(fileNameFull))
                {
                    proc.StartInfo.Arguments = "/select,\"" + fileNameFull + "\"";
                }
                else
                {
                    proc.StartInfo.Arguments = "\"" + directoryName + "\"";
                }
                proc.Start();
                // Close only frees this Process object's handle, and Explorer keeps running.
                proc.Close();
            }
        }

        /// <summary>
        /// Shows the selected detected MSI's temporary copy in Explorer.
        /// </summary>
        private void ButtonBrowseThirdFileClick(object sender, RoutedEventArgs e)
        {
            if (cbDetectedMsi.SelectedItem != null)
            {
                var msim = cbDetectedMsi.SelectedItem as MonitoringFile;
                if (msim != null)
                {
                    RunExplorerAt(msim.FoundMsiFile.TempPath);
                }
            }
        }

        /// <summary>
        /// Changing the selected vendor MSI updates the wrapper and loads its properties again. The
        /// configuration is updated too, except in silent mode when a vendor MSI is already set.
        /// </summary>
        private void CbDetectedMsiSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbDetectedMsi.SelectedItem != null && cbDetectedMsi.SelectedItem is MonitoringFile)
            {
                var msim = cbDetectedMsi.SelectedItem as MonitoringFile;
                if (!GeneralConfiguration.IsSilenceMode || string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName))
                {
                    GeneralConfiguration.VendorMsiFileName = msim.FoundMsiFile.TempPath;
                }
                msim.LoadProperties(false);

                var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                if (createMsiWrapper != null)
                {
                    createMsiWrapper.VendorMsi = (cbDetectedMsi.SelectedItem as MonitoringFile).FoundMsiFile.TempPath;
                }
            }
        }

        private void cbMstOnlypdate_Checked(object sender, RoutedEventArgs e)
        {
            // An indeterminate check state counts as false.
            GeneralConfiguration.IsMstOnlyUpdate = cbMstOnlypdate.IsChecked == true;
        }

        /// <summary>
        /// Edits copies of the selected MSI's modified properties. The edited list replaces the
        /// original only when the dialog returns true, so cancelling leaves the original unchanged.
        /// </summary>
        private void ModifiedPropertiesButtonClick(object sender, RoutedEventArgs e)
        {
            if (cbDetectedMsi.SelectedItem != null && cbDetectedMsi.SelectedItem is MonitoringFile)
            {
                var properties = new DispatchedObservableCollection<MsiProperty>();
                foreach (var property in (cbDetectedMsi.SelectedItem as MonitoringFile).ModifiedProperties)
                {
                    properties.Add(property.Copy());
                }
                var wnd = new ModifiedProperties(properties);
                if (wnd.ShowDialog() == true)
                {
                    (cbDetectedMsi.SelectedItem as MonitoringFile).ModifiedProperties = wnd.Properties;
                }
            }
        }
    }
}
