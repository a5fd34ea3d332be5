/*
 * Lets the user choose one of five work modes and, when Next is pressed, writes the choice into
 * shared static configuration and starts the matching flow. The modes are creating a first
 * snapshot for MSI building, loading an existing diff file into the CreateMSI form, taking a
 * standalone system snapshot, or comparing two snapshot folders. The window's state lives in a
 * SelectModeWrapper that BAL.Pools hands out under FormName.SelectMode; the constructor binds it
 * and btnNext_Click and btnSelectFile_Click look it up again by the same key. Settings other forms
 * read are kept in BC.GeneralConfiguration (the BC and BL.Configurations aliases name the same
 * class) and in SnapshotConfiguration. Text-box validators show or hide warning panels and toggle
 * btnNext. HasOtherPathOrFileNameErrors reads the visibility of those panels, so the panels double
 * as the record of which field is currently invalid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BAL = MSIGeneratorWPF.BAL;
using BL = BusinessLayer;
using BC = BusinessLayer.Configurations;
namespace MSIGeneratorWPF
{
    /// <summary>
    /// SelectMode.xaml
    /// </summary>

    [Obsolete("This form is not in use anymore.")]
    public partial class SelectMode : Window

    {
        /// <summary>
        /// Builds the window and fills its fields from configuration. Any exception from the steps
        /// below is only shown in a message box, so the window can be left partly filled.
        /// </summary>
        public SelectMode()
        {
            try
            {
                // The wrapper is assigned before InitializeComponent, so child elements inherit it
                // as their DataContext as soon as the XAML tree is built.
                DataContext = BAL.Pools.GetWrapper(BAL.FormName.SelectMode);
                InitializeComponent();
                // When no usable profile file is found, the normal Next and Cancel buttons and the
                // general panel are replaced by the profile panel with only a Close button.
                if (!IsProfileExists())
                {
                    btnNext.IsEnabled = false;
                    btnNext.Visibility = Visibility.Collapsed;
                    btnCancel.IsEnabled = false;
                    btnCancel.Visibility = Visibility.Collapsed;
                    sp_General.Visibility = Visibility.Collapsed;
                    sp_Profile.Visibility = Visibility.Visible;
                    btnClose.IsEnabled = true;
                    btnClose.Visibility = Visibility.Visible;

                }

                // Checkbox and path fields start from the stored configuration values; the
                // tooltips mirror the path text so long paths can still be read.
                cbAutoInst.IsChecked = BL.Configurations.GeneralConfiguration.AutoInstall;
                cbPackDir.IsChecked = BL.Configurations.GeneralConfiguration.UsePackDir;

                tbxMSIPath.Text = BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder;
                ttMSIPath.Content = tbxMSIPath.Text;
                cbPermissions.IsChecked = BL.Common.Configurations.SnapshotConfiguration.ScanPermissions;

                // A fixed default base name; btnNext_Click appends a timestamp to it in the
                // standalone snapshot mode.
                tbSnapshotName.Text = "Snapshot";
                tbxSnapshotFolder.Text = BL.Common.Configurations.SnapshotConfiguration.SnapShotFolderSysTracer;
                ttSnapshotFolder.Content = tbxSnapshotFolder.Text;
            }
            catch (Exception e)
            {
                // Only the message is shown; the exception is not rethrown, so the window still
                // opens.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Runs the selected mode. The mode blocks are tested in the order 1 or 3, then 2, 4 and 5,
        /// and each is an independent if, so every flag that is set gets its block run. An early
        /// return leaves the window shown with a warning visible; Hide is reached only when no
        /// block returned.
        /// </summary>
        public void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // The wrapper is fetched straight from the pool dictionary and cast, so a missing or
            // differently typed entry ends the click with no effect.
            BAL.Wrappers.SelectModeWrapper uiObjects = BAL.Pools.Wrappers[BAL.FormName.SelectMode] as BAL.Wrappers.SelectModeWrapper;
            if (uiObjects == null) return;
            // The diff-file check runs before any configuration is reset, so an invalid file
            // leaves all global settings as they were and only disables Next.
            if (uiObjects.Option2)
                if (!BL.Snapshots.Snapshots.SnapshotManager.isDiffFile(editDiffFile.Text) || !BL.Snapshots.Snapshots.SnapshotManager.IsCorrectDiffFormat(editDiffFile.Text))
                {
                    tbFileNotDiffFile.Visibility = Visibility.Visible;
                    gbFileNotDiffFile.Visibility = Visibility.Visible;
                    btnNext.IsEnabled = false;
                    return;
                }

            // Per-run values are cleared first, so modes that do not set PackageName, InstallPath,
            // AutoInstall or UsePackDir leave them empty or false rather than carrying over a
            // previous run's values.
            BC.GeneralConfiguration.ProccesStartTime = DateTime.Now;
            BC.GeneralConfiguration.PackageName = "";
            BC.GeneralConfiguration.InstallPath = "";
            BC.GeneralConfiguration.AutoInstall = false;
            BC.GeneralConfiguration.UsePackDir = false;
            // Each set flag overwrites Option, so the last true flag wins; if Option1 and Option3
            // were both set, Option would end as "3".
            if (uiObjects.Option1) BC.GeneralConfiguration.Option = "1";
            if (uiObjects.Option2) BC.GeneralConfiguration.Option = "2";
            if (uiObjects.Option3) BC.GeneralConfiguration.Option = "3";
            if (uiObjects.Option4) BC.GeneralConfiguration.Option = "4";
            if (uiObjects.Option5) BC.GeneralConfiguration.Option = "5";
            // Any earlier reboot flag is cleared at the start of a new run.
            if (BC.GeneralConfiguration.IsRebooted)
                BC.GeneralConfiguration.IsRebooted = false;

            // Options 1 and 3 share the first-snapshot path; only Option1 also checks the machine
            // exclusion file and reads the package fields.
            if (uiObjects.Option1 || uiObjects.Option3)
            {
                // The machine exclusion file is named after the computer, e.g. machine PC01 gives
                // StandardExclusionFilesFolder\PC01.cme. If it is missing, the first click shows
                // the warning, switches the radio to option 3 and stops. A second click gets past
                // this check because the warning panel is then visible.
                if (uiObjects.Option1 && BC.GeneralConfiguration.CheckCurrentMachineExclusion)
                {
                    string cmeFile = System.IO.Path.Combine(BC.GeneralConfiguration.StandardExclusionFilesFolder, Environment.MachineName + ".cme");
                    if (!System.IO.File.Exists(cmeFile) && gbWarning.Visibility != System.Windows.Visibility.Visible)
                    {
                        // Show keeps the window visible so the user can react to the warning
                        // instead of it being hidden at the end of the click.
                        Show();
                        gbWarning.Visibility = System.Windows.Visibility.Visible;
                        brbOption3.IsChecked = true;
                        return;
                    }
                }


                if (uiObjects.Option1)
                {
                    // When a package directory is requested without a package name, the preset
                    // expander is opened and the name box focused. Because the cme test is
                    // repeated, this only stops the run when that file is missing and the warning
                    // is hidden. With CheckCurrentMachineExclusion on, the block above would
                    // already have returned, so in practice this happens only when that setting is
                    // off.
                    if (cbPackDir.IsChecked.Value && string.IsNullOrEmpty(tbxPackageName.Text.Trim()))
                    {
                        string cmeFile = System.IO.Path.Combine(BC.GeneralConfiguration.StandardExclusionFilesFolder, Environment.MachineName + ".cme");
                        if (!System.IO.File.Exists(cmeFile) && gbWarning.Visibility != System.Windows.Visibility.Visible)
                        {
                            Show();
                            expPreset.IsExpanded = true;
                            tbxPackageName.Focus();
                            return;
                        }
                    }
                }

                // Works out the snapshot folder. It starts from the configured folder and uses the
                // MSI path box instead when that box is not blank. The package name is appended
                // when UsePackDir is on, e.g. D:\Snaps with package App gives D:\Snaps\App. The
                // folder is created if missing and written back to SnapShotFolder, which
                // Snap1Existing and CreateSnapshot then read.
                if (uiObjects.Option1)
                {
                    string snapshotPath = BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder;
                    BC.GeneralConfiguration.PackageName = tbxPackageName.Text.Trim();
                    BC.GeneralConfiguration.InstallPath = tbxInstallPath.Text.Trim();
                    // Convert.ToBoolean on a nullable bool turns an indeterminate checkbox into
                    // false.
                    BC.GeneralConfiguration.AutoInstall = Convert.ToBoolean(cbAutoInst.IsChecked);
                    BC.GeneralConfiguration.UsePackDir = Convert.ToBoolean(cbPackDir.IsChecked);
                    if (!string.IsNullOrEmpty(tbxMSIPath.Text.Trim()))
                        snapshotPath = tbxMSIPath.Text.Trim();

                    if (BC.GeneralConfiguration.UsePackDir && !string.IsNullOrEmpty(BC.GeneralConfiguration.PackageName))
                    {
                        snapshotPath = System.IO.Path.Combine(snapshotPath, BC.GeneralConfiguration.PackageName);
                    }
                    if (!System.IO.Directory.Exists(snapshotPath))
                        System.IO.Directory.CreateDirectory(snapshotPath);
                    BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder = snapshotPath;
                }
                // When the permission option differs from the stored value, the per-user
                // snapshot.config is loaded and the first ScanPermissions element is replaced with
                // "True" or "False". The file is saved and the in-memory value updated so the next
                // comparison matches. XmlResolver is set to null so no external resources are
                // resolved while loading.
                if (uiObjects.Permission != BL.Common.Configurations.SnapshotConfiguration.ScanPermissions)
                {
                    string configLocation = System.IO.Path.Combine(BL.Common.Configurations.SnapshotConfiguration.PerUserStorage, "snapshot.config");
                    System.Xml.XmlDocument snapshotXml = new System.Xml.XmlDocument();
                    snapshotXml.XmlResolver = null;
                    snapshotXml.Load(configLocation);
                    snapshotXml.GetElementsByTagName("ScanPermissions")[0].InnerText = uiObjects.Permission.ToString();
                    snapshotXml.Save(configLocation);
                    BL.Common.Configurations.SnapshotConfiguration.ScanPermissions = uiObjects.Permission;
                }



                // Must run before CreateSnapshot; it either keeps an existing first snapshot in
                // SnapShotFolder or removes it.
                Snap1Existing();
                // The monitoring wrapper is marked as not being a system-tracer run, given to the
                // facade that creates the first snapshot in the folder chosen above, and its form
                // is then shown.
                var im = (BAL.Wrappers.InstallationMonitoringWrapper) BAL.Pools.GetWrapper(BAL.FormName.InstallationMonitoring);
                im.IsSysTracer = false;
                var sf = new BL.Snapshots.SnapshotFacade(im);
                sf.CreateSnapshot(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder, BL.Common.Enums.SnapshotOrder.First, true);
                BAL.Pools.Show(BAL.FormName.InstallationMonitoring);
            }

            // Diff-file mode: an empty location shows only the location warning, and an empty
            // file-type text shows only the type warning. In both cases the click stops with the
            // window visible.
            if (uiObjects.Option2)
            {
                string diff_file = uiObjects.DiffFileLocation;
                if (string.IsNullOrEmpty(diff_file))
                {
                    Show();
                    tbWarnLoc.Visibility = Visibility.Visible;
                    tbWarnType.Visibility = Visibility.Collapsed;
                    gbValid.Visibility = Visibility.Visible;
                    return;
                }

                if (string.IsNullOrEmpty(uiObjects.SelectedFileType.ToString()))
                {
                    Show();
                    tbWarnLoc.Visibility = Visibility.Collapsed;
                    tbWarnType.Visibility = Visibility.Visible;
                    gbValid.Visibility = Visibility.Visible;
                    return;
                }

                // The diff location is stored globally before CreateMSI is shown, so that form can
                // read it.
                BC.GeneralConfiguration.DiffFileLocation = diff_file;
                BAL.Pools.Show(BAL.FormName.CreateMSI);
                var im = (BAL.Wrappers.InstallationMonitoringWrapper)BAL.Pools.GetWrapper(BAL.FormName.InstallationMonitoring);
                im.IsSysTracer = false;
                // When a CreateMSI wrapper is in the pool at this point, ObjectsPreset is called
                // on the pooled CreateMSI form; a null or mistyped wrapper ends the click before
                // Hide.
                bool isExistedCreateMSI = BAL.Pools.Wrappers.ContainsKey(BAL.FormName.CreateMSI);
                var cm = BAL.Pools.GetWrapper(BAL.FormName.CreateMSI) as BAL.Wrappers.CreateMSIWrapper;
                if (cm == null) return;
                if (isExistedCreateMSI)
                    ((BAL.Pools.Forms[BAL.FormName.CreateMSI]) as CreateMSI).ObjectsPreset();
            }

            // Standalone snapshot mode. The permission setting is persisted the same way as for
            // options 1 and 3.
            if (uiObjects.Option4)
            {
                if (uiObjects.Permission != BL.Common.Configurations.SnapshotConfiguration.ScanPermissions)
                {
                    string configLocation = System.IO.Path.Combine(BL.Common.Configurations.SnapshotConfiguration.PerUserStorage, "snapshot.config");
                    System.Xml.XmlDocument snapshotXml = new System.Xml.XmlDocument();
                    snapshotXml.XmlResolver = null;
                    snapshotXml.Load(configLocation);
                    snapshotXml.GetElementsByTagName("ScanPermissions")[0].InnerText = uiObjects.Permission.ToString();
                    snapshotXml.Save(configLocation);
                    BL.Common.Configurations.SnapshotConfiguration.ScanPermissions = uiObjects.Permission;
                }
                // The base folder is the configured system-tracer folder unless the folder box
                // holds non-blank text.
                string snapshotPath = BL.Common.Configurations.SnapshotConfiguration.SnapShotFolderSysTracer;
                if (!string.IsNullOrEmpty(tbxSnapshotFolder.Text.Trim()))
                    snapshotPath = tbxSnapshotFolder.Text.Trim();
                // The name gets a timestamp suffix made of unpadded number parts, e.g. base
                // Snapshot with month 3, day 5, hour 14, minute 7 and second 9 gives
                // Snapshot_<year>_3_5_14_7_9.
                BC.GeneralConfiguration.PackageName = tbSnapshotName.Text.Trim() + '_' + String.Format("{0}_{1}_{2}_{3}_{4}_{5}",
                                                                                                                            DateTime.Now.Year,
                                                                                                                            DateTime.Now.Month,
                                                                                                                            DateTime.Now.Day,
                                                                                                                            DateTime.Now.Hour,
                                                                                                                            DateTime.Now.Minute,
                                                                                                                            DateTime.Now.Second);

                // The timestamped name becomes a subfolder, and SnapShotFolderSysTracer is
                // overwritten with it. The facade then creates the first snapshot there, with the
                // monitoring wrapper flagged as a system-tracer run.
                snapshotPath = System.IO.Path.Combine(snapshotPath, BC.GeneralConfiguration.PackageName);
                BL.Common.Configurations.SnapshotConfiguration.SnapShotFolderSysTracer = snapshotPath;
                var im = (BAL.Wrappers.InstallationMonitoringWrapper)BAL.Pools.GetWrapper(BAL.FormName.InstallationMonitoring);
                im.IsSysTracer = true;
                var sf = new BL.Snapshots.SnapshotFacade(im);
                sf.CreateSnapshot(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolderSysTracer, BL.Common.Enums.SnapshotOrder.First, true);
                BAL.Pools.Show(BAL.FormName.InstallationMonitoring);
            }

            // Compare mode needs both snapshot folder boxes filled; otherwise the not-exist
            // warning is shown and the click stops.
            if (uiObjects.Option5)
            {
                if (!string.IsNullOrEmpty(tbFirstSnapshotLocation.Text) && !string.IsNullOrEmpty(tbSecondSnapshotLocation.Text))
                    gbSnapshotNotExist.Visibility = Visibility.Collapsed;
                else
                {
                    gbSnapshotNotExist.Visibility = Visibility.Visible;
                    return;
                }

                // True only when no exclusion list is checked. For example, lists A (checked) and
                // BaseExclusionList (unchecked) load only A, while with nothing checked only
                // BaseExclusionList is loaded.
                bool isExclusionToCompare = (uiObjects.ExcLists.Where(i => i.IsChecked).Count() > 0) ? false : true;
                var el = new BL.Snapshots.ExclusionList();
                foreach (var item in uiObjects.ExcLists)
                {
                    if (item.IsChecked || (isExclusionToCompare == true && item.Name.CompareTo("BaseExclusionList") == 0))
                    {
                        el.AddFile(item.Path);
                    }
                }

                //exclude unnecessary files
                string appLocationPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(new []{'\\'});
                // The application directory, stripped of trailing backslashes and regex-escaped,
                // is added as an Inclusion-type directory item anchored with ^ and $, so the
                // pattern matches that exact path only.
                el.Add("directory",
                        BusinessLayer.Snapshots.Snapshots.Filtering.ExlusionListItemType.Inclusion,
                        "^" + BL.Common.Utils.PathUtils.ReplaceRegexSpecialSymbols(appLocationPath) + "$",
                        string.Empty,
                        string.Empty);


                // Full path of the configured snapshot folder, or an empty string when none is
                // set. The log and temporary-folder checks below use it.
                string snapshotPath1Folder= !string.IsNullOrEmpty(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder) ? System.IO.Path.GetFullPath(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder) : "";
                
                // The two compared folders are added with only a leading ^, so any path that
                // begins with them, including their subfolders, matches.
                el.Add("directory",
                        BusinessLayer.Snapshots.Snapshots.Filtering.ExlusionListItemType.Inclusion,
                        "^" + BL.Common.Utils.PathUtils.ReplaceRegexSpecialSymbols(tbFirstSnapshotLocation.Text),
                        string.Empty,
                        string.Empty);

                el.Add("directory",
                        BusinessLayer.Snapshots.Snapshots.Filtering.ExlusionListItemType.Inclusion,
                        "^" + BL.Common.Utils.PathUtils.ReplaceRegexSpecialSymbols(tbSecondSnapshotLocation.Text),
                        string.Empty,
                        string.Empty);

                // The log folder is added as a file item matching AppLogFileName. It is skipped
                // when the folder path starts with the application path or with the configured
                // snapshot folder.
                string programLogFolder = System.IO.Path.GetFullPath(BL.Configurations.ProfileConfiguration.CurrentProfile.PathToLog);
                if (!programLogFolder.StartsWith(appLocationPath))
                {
                    if (string.IsNullOrEmpty(snapshotPath1Folder)
                        || (!string.IsNullOrEmpty(snapshotPath1Folder)
                            && !programLogFolder.StartsWith(snapshotPath1Folder))
                    )
                        el.Add("file",
                            BusinessLayer.Snapshots.Snapshots.Filtering.ExlusionListItemType.Inclusion,
                            "^" + BL.Common.Utils.PathUtils.ReplaceRegexSpecialSymbols(programLogFolder),
                            "^" + BL.Configurations.GeneralConfiguration.AppLogFileName + "$",
                            string.Empty);
                }

                // The folder that holds the configured diff file is added as a directory item.
                // This happens only when that folder is set and does not start with the
                // application, log or snapshot folder paths.
                string temporaryFilesLocation = !string.IsNullOrEmpty(BL.Configurations.GeneralConfiguration.DiffFileLocation) ? System.IO.Path.GetDirectoryName(BL.Configurations.GeneralConfiguration.DiffFileLocation) : "";
                if (!string.IsNullOrEmpty(temporaryFilesLocation) 
                        && !temporaryFilesLocation.StartsWith(appLocationPath)
                        && !temporaryFilesLocation.StartsWith(programLogFolder)
                        )
                    if (string.IsNullOrEmpty(snapshotPath1Folder)
                        || (!string.IsNullOrEmpty(snapshotPath1Folder)
                            && !temporaryFilesLocation.StartsWith(snapshotPath1Folder))
                   )
                        el.Add("directory",
                        BusinessLayer.Snapshots.Snapshots.Filtering.ExlusionListItemType.Inclusion,
                        "^" + BL.Common.Utils.PathUtils.ReplaceRegexSpecialSymbols(temporaryFilesLocation),
                        string.Empty,
                        string.Empty);
                // The mode must be set before the monitoring form is shown or started below.
                BC.GeneralConfiguration.CurrentMode = BL.Configurations.GeneralConfiguration.ModeType.SecondSnapShotCreated; // required because when we bypass this form, we do it manually 

                // The monitoring wrapper gets the compare label text and the system-tracer flag.
                // Its timer and "CompareStarted" state are started only if the monitoring form
                // already exists in the pool.
                var im = (BAL.Wrappers.InstallationMonitoringWrapper) BAL.Pools.GetWrapper(BAL.FormName.InstallationMonitoring);
                im.SnapInfo = BL.Common.Messaging.Messages.GetText("COMPARE_LABEL");
                im.IsSysTracer = true;

                if (BAL.Pools.Forms.ContainsKey(BAL.FormName.InstallationMonitoring))
                {
                    im.StartTimer();
                    im.SetVisibility("CompareStarted");
                }
                
                // The exclusion list built above is handed to the facade before the comparison
                // starts.
                var sf = new BL.Snapshots.SnapshotFacade(im);
                sf.SetExclusionList(el);

                // The comparison output goes to a fixed SystemsnapshotDiff subfolder of the
                // per-user package storage, created on demand.
                string diffSnapshotFolder = BL.Common.Configurations.SnapshotConfiguration.PerUserPackage + "\\SystemsnapshotDiff";
                if (!System.IO.Directory.Exists(diffSnapshotFolder))
                    System.IO.Directory.CreateDirectory(diffSnapshotFolder);

                // The arguments are, in order: the first folder, the configured diff file
                // location, an empty string, the second folder and the output folder.
                sf.CompareSnapshots(tbFirstSnapshotLocation.Text, BC.GeneralConfiguration.DiffFileLocation, string.Empty, tbSecondSnapshotLocation.Text, diffSnapshotFolder);
                BAL.Pools.Show(BAL.FormName.InstallationMonitoring);
            }

            // The window is hidden, not closed, so the pooled instance keeps its field values for
            // a later return.
            Hide();
        }

        /// <summary>
        /// Decides what to do with an existing snapshot1.xml in SnapShotFolder. A missing or
        /// zero-length file leads to the external tool's cleanup and a return. A file the built-in
        /// validator rejects is cleaned up, unless an external tool made it. A valid file triggers
        /// the ContinuedProcess dialog, where true keeps the snapshot and any other answer removes
        /// it.
        /// </summary>
        private static void Snap1Existing()
        {
            string snapshotPath1 = System.IO.Path.Combine(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "snapshot1.xml");
            // The && short-circuits, so IsSnapshotCreated is queried only when the external tool
            // is enabled.
            bool isExternalSnapshot = BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.Current.Use &&
                                  BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.Current.IsSnapshotCreated(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder, 1);

            // The second File.Exists adds nothing new; the condition is simply "missing or empty".
            if (!System.IO.File.Exists(snapshotPath1) || (System.IO.File.Exists(snapshotPath1) && new System.IO.FileInfo(snapshotPath1).Length == 0))
            {
                BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.Current.CleanUp(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder, 0);
                return;
            }
            else
            {
                var sm = new BL.Snapshots.Snapshots.SnapshotManager();
                // Externally produced snapshots skip the built-in validation.
                if (!isExternalSnapshot && !sm.ValidateGeneratorSnapShot(snapshotPath1))
				{
					//Snapshot generator snap shot is invalid, clean up
					BL.Snapshots.Snapshots.SnapshotManager.CleanUp(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder, 0);
					return;
				}
                
                // ShowDialog returns a nullable bool; only an explicit true counts as choosing to
                // reuse the snapshot.
                var isShow = BAL.Pools.ShowDialog(BAL.FormName.ContinuedProcess);
                if (isShow.HasValue && isShow.Value)
                {
                    // When the kept snapshot was not made by the external tool, the tool is
                    // switched off so later steps use the built-in generator.
                    if (isExternalSnapshot == false)
                    {
                        BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.Current.Use = false;
                    }
                }//use existing snapshot
                else
                {
                    BL.Snapshots.SnapshotFacade.CleanUp(BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder);
                }
            }
        }

        /// <summary>
        /// Cancel, Close and closing the window all hand shutdown to BAL.Pools.Close.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BAL.Pools.Close();
        }

        /// <summary>
        /// Lets the user pick the diff file. The choice is written to the wrapper's
        /// DiffFileLocation rather than directly to editDiffFile.
        /// </summary>
        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog()
                          {
                              Filter = "XML Files(*.xml)|*.xml|All files(*.*)|*.*",
                              CheckFileExists = true,
                              InitialDirectory = string.IsNullOrEmpty(editDiffFile.Text) ? BL.Common.Configurations.SnapshotConfiguration.SnapShotFolder : editDiffFile.Text
                          };
            bool? result = ofd.ShowDialog();
            // Only a dialog result of true stores the path; cancel or null leaves the location
            // unchanged.
            if (result.GetValueOrDefault() && result.HasValue)
            {
                var uiObjects = BAL.Pools.Wrappers[BAL.FormName.SelectMode] as BAL.Wrappers.SelectModeWrapper;
                if (uiObjects != null)
                    uiObjects.DiffFileLocation = ofd.FileName;
            }
        }

        /// <summary>
        /// Radio handlers switch which group box is shown. The null checks are needed because
        /// Checked can fire while InitializeComponent is still building the tree, before the later
        /// named elements are assigned.
        /// </summary>
        private void brbOption1_Checked(object sender, RoutedEventArgs e)
        {
            if (btnNext != null)
                btnNext.IsEnabled = true;
            if (gbCreateMSI != null)
                gbCreateMSI.Visibility = Visibility.Visible;
            if (gbDiffFile != null)
                gbDiffFile.Visibility = Visibility.Collapsed;
            if (gbCreateSnapshot != null)
                gbCreateSnapshot.Visibility = Visibility.Collapsed;
            if (gbCompareSnapshot != null)
                gbCompareSnapshot.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Unlike the other radio handlers, this one leaves btnNext alone, so its state stays as
        /// the diff-file validation left it.
        /// </summary>
        private void option2_Checked(object sender, RoutedEventArgs e)
        {
            if (gbCreateMSI != null)
                gbCreateMSI.Visibility = Visibility.Collapsed;
            if (gbDiffFile != null)
                gbDiffFile.Visibility = Visibility.Visible;
            if (gbCreateSnapshot != null)
                gbCreateSnapshot.Visibility = Visibility.Collapsed;
            if (gbCompareSnapshot != null)
                gbCompareSnapshot.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Option 3 collapses all four option group boxes, since it needs no extra input.
        /// </summary>
        private void brbOption3_Checked(object sender, RoutedEventArgs e)
        {
            if (btnNext != null)
                btnNext.IsEnabled = true;
            if (gbCreateMSI != null)
                gbCreateMSI.Visibility = Visibility.Collapsed;
            if (gbDiffFile != null)
                gbDiffFile.Visibility = Visibility.Collapsed;
            if (gbCreateSnapshot != null)
                gbCreateSnapshot.Visibility = Visibility.Collapsed;
            if (gbCompareSnapshot != null)
                gbCompareSnapshot.Visibility = Visibility.Collapsed;
        }

        private void brbOption4_Checked(object sender, RoutedEventArgs e)
        {
            if (btnNext != null)
                btnNext.IsEnabled = true;
            if (gbCreateMSI != null)
                gbCreateMSI.Visibility = Visibility.Collapsed;
            if (gbDiffFile != null)
                gbDiffFile.Visibility = Visibility.Collapsed;
            if (gbCreateSnapshot != null)
                gbCreateSnapshot.Visibility = Visibility.Visible;
            if (gbCompareSnapshot != null)
                gbCompareSnapshot.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Next is enabled and then disabled again if the snapshot-missing warning from an earlier
        /// compare attempt is still visible. gbSnapshotNotExist is read without a null check.
        /// </summary>
        private void brbOption5_Checked(object sender, RoutedEventArgs e)
        {
            if (btnNext != null)
                btnNext.IsEnabled = true;
            if (gbSnapshotNotExist.Visibility != System.Windows.Visibility.Collapsed)
                btnNext.IsEnabled = false;
            if (gbCreateMSI != null)
                gbCreateMSI.Visibility = Visibility.Collapsed;
            if (gbDiffFile != null)
                gbDiffFile.Visibility = Visibility.Collapsed;
            if (gbCreateSnapshot != null)
                gbCreateSnapshot.Visibility = Visibility.Collapsed;
            if (gbCompareSnapshot != null)
                gbCompareSnapshot.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// With no default profile name set, it looks for default.profile in ProfilesFolder and, as
        /// a side effect, records "default" as the name when the file exists. With a name set, e.g.
        /// Work, it looks for Work.profile. It returns false only when the file it looks for is
        /// missing.
        /// </summary>
        private static bool IsProfileExists()
        {
            if (String.IsNullOrEmpty(BL.Configurations.GeneralConfiguration.DefaultProfileName))
            {
                string _profile = System.IO.Path.Combine(BL.Configurations.GeneralConfiguration.ProfilesFolder, "default.profile");
                if (!System.IO.File.Exists(_profile))
                {
                    return false;
                }
                else
                {
                    BL.Configurations.GeneralConfiguration.DefaultProfileName = "default";
                }

            }
            else
            {
                string _profile = System.IO.Path.Combine(BL.Configurations.GeneralConfiguration.ProfilesFolder, BL.Configurations.GeneralConfiguration.DefaultProfileName + ".profile");
                if (!System.IO.File.Exists(_profile))
                {
                    return false;
                }

            }
            return true;
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            BAL.Pools.Close();
        }
        /// <summary>
        /// Opens the configuration window with RestartOnExit turned off; a missing or mistyped
        /// wrapper does nothing.
        /// </summary>
        private void btnConfig_Click(object sender, RoutedEventArgs e)
        {
            BAL.Wrappers.ConfigurationWrapper_v3_0 cw = BAL.Pools.GetWrapper(BAL.FormName.Configuration_v3_0) as BAL.Wrappers.ConfigurationWrapper_v3_0;
            if (cw == null) return;
            cw.RestartOnExit = false;
            BAL.Pools.Show(BAL.FormName.Configuration_v3_0);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            BAL.Pools.Close();
        }

        /// <summary>
        /// Picks the installer to run, starting in the folder held in the install path box. The
        /// chosen file fills the box and its tooltip.
        /// </summary>
        private void btnInstallPath_Click(object sender, RoutedEventArgs e)
        {
            string defaultPath = tbxInstallPath.Text;
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Installation Files|*.msi;*.exe;*.bat;*.cmd;*.vbs",
                CheckFileExists = true,
                RestoreDirectory = true,
                Title = BL.Common.Messaging.Messages.GetText("INSTALL_FILE"),
                InitialDirectory = defaultPath
            };

            if (openFileDialog.ShowDialog().GetValueOrDefault() == true)
            {
                tbxInstallPath.Text = openFileDialog.FileName;
                ttInstallPath.Content = tbxInstallPath.Text;
            }
        }

        /// <summary>
        /// Clicking the label toggles the checkbox. Convert.ToBoolean treats an indeterminate state
        /// as false, so it becomes checked.
        /// </summary>
        private void tbAutoInst_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            bool check = Convert.ToBoolean(cbAutoInst.IsChecked);
            cbAutoInst.IsChecked = !check;
        }

        private void tbPackDir_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            bool check = Convert.ToBoolean(cbPackDir.IsChecked);
            cbPackDir.IsChecked = !check;
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog, preselecting the current MSI path; only OK copies
        /// the choice back.
        /// </summary>
        private void btnMSIPath_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = tbxMSIPath.Text.Trim();

            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = BL.Common.Messaging.Messages.GetText("SNAP_FOLDER"),
                SelectedPath = folderPath
            };
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxMSIPath.Text = folderBrowserDialog.SelectedPath;
                ttMSIPath.Content = tbxMSIPath.Text;
            }
        }

        /// <summary>
        /// Shows the package-directory warning while the package name is blank. Otherwise it uses
        /// Hidden, which keeps the warning's layout space, instead of Collapsed.
        /// </summary>
        private void cbPackDir_Checked(object sender, RoutedEventArgs e)
        {
            if (!cbPackDir.IsChecked.Value) return;
            if (string.IsNullOrEmpty(tbxPackageName.Text.Trim()))
            {
                tbWPackDir.Visibility = Visibility.Visible;
                return;
            }
            if (tbWPackDir.Visibility == System.Windows.Visibility.Visible)
                tbWPackDir.Visibility = Visibility.Hidden;
        }

        private void cbPackDir_Unchecked(object sender, RoutedEventArgs e)
        {
            if (cbPackDir.IsChecked.Value) return;
            if (tbWPackDir.Visibility == System.Windows.Visibility.Visible)
                tbWPackDir.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Invalid file-name characters show the warning and disable Next. Clearing them re-enables
        /// Next only when no other path panel is flagged; sp_InvalidCharset has just been
        /// collapsed, so in effect the install and MSI path panels decide.
        /// </summary>
        private void tbxPackageName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // handle WarningAboutIllCharSet
            if (BAL.ValidationRules.PathAndFileNameValidator.HasInvalidFileNameChars(tbxPackageName.Text))
            {
                sp_InvalidCharset.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
            }
            else
            {
                sp_InvalidCharset.Visibility = Visibility.Collapsed;

                if (!HasOtherPathOrFileNameErrors())
                {
                    btnNext.IsEnabled = true;
                }
            }



            //handle WarningAboutWorkingWithPackageDirectory
            if (!cbPackDir.IsChecked.Value) return;
            // The package-directory warning is updated only while the package directory checkbox
            // is on.
            if (string.IsNullOrEmpty(tbxPackageName.Text.Trim()))
            {
                tbWPackDir.Visibility = Visibility.Visible;
                return;
            }
            if (tbWPackDir.Visibility == System.Windows.Visibility.Visible)
                tbWPackDir.Visibility = Visibility.Hidden;
        }

        private void editDiffFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            //Hide the warning messages first
            //so that if one of the conditions are met, both warnings are cleared from the screen
            setCollapsedWarningMessage();
            // A path that is missing or points to a zero-length file shows the not-exist warning
            // and disables Next.
            if (!System.IO.File.Exists(editDiffFile.Text) || (System.IO.File.Exists(editDiffFile.Text) && new System.IO.FileInfo(editDiffFile.Text).Length == 0))
            {
                tbFileNotExist.Visibility = Visibility.Visible;
                gbFileNotExist.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
                return;
            }

            // Next is re-enabled here without consulting the path validation panels.
            if (btnNext.IsEnabled == false)
            {
                setCollapsedWarningMessage();
                btnNext.IsEnabled = true;
            }
        }

        /// <summary>
        ///  method to clear warnings/alert messages from screen when some problems are corrected.
        ///  SEE EXAMPLE: File don't exists ... ( is called in editDiffFile_TextChanged )
        /// </summary>
        private void setCollapsedWarningMessage()
        {

            // Clears both the not-exist warning and the not-a-diff-file warning set by
            // btnNext_Click.
            tbFileNotExist.Visibility = Visibility.Collapsed;
            gbFileNotExist.Visibility = Visibility.Collapsed;
            tbFileNotDiffFile.Visibility = Visibility.Collapsed;
            gbFileNotDiffFile.Visibility = Visibility.Collapsed;
        }

        private void tbxMSIPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same pattern as the package name: invalid path characters disable Next, and valid
            // text enables it only if no other tracked panel is visible.
            if (BAL.ValidationRules.PathAndFileNameValidator.HasInvalidPathChars(tbxMSIPath.Text))
            {
                sp_InvalidMSIPath.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
                return;
            }
            else
            {
                sp_InvalidMSIPath.Visibility = Visibility.Collapsed;

                if (!HasOtherPathOrFileNameErrors())
                {
                    btnNext.IsEnabled = true;
                }
            }
        }

        private void tbxInstallPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (BAL.ValidationRules.PathAndFileNameValidator.HasInvalidPathChars(tbxInstallPath.Text))
            {
                sp_InvalidInstallPath.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
                return;
            }
            else
            {
                sp_InvalidInstallPath.Visibility = Visibility.Collapsed;

                if (!HasOtherPathOrFileNameErrors())
                {
                    btnNext.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Checks only the package-name, install-path and MSI-path panels; the snapshot-folder and
        /// snapshot-name panels are not included.
        /// </summary>
        private bool HasOtherPathOrFileNameErrors()
        {
            if (sp_InvalidCharset.Visibility == Visibility.Visible)
                return true;
            if (sp_InvalidInstallPath.Visibility == Visibility.Visible)
                return true;
            if (sp_InvalidMSIPath.Visibility == Visibility.Visible)
                return true;

            return false;
        }

        private void tbStartICM_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            bool check = Convert.ToBoolean(cbStartICM.IsChecked);
            cbStartICM.IsChecked = !check;
        }

        private void tbPermissions_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The lifted ! operator leaves a null IsChecked as null, so a checkbox in the
            // indeterminate state does not toggle here.
            cbPermissions.IsChecked = !cbPermissions.IsChecked;
        }

        /// <summary>
        /// Invalid snapshot-folder characters disable Next. When the folder is valid, Next is
        /// re-enabled based on the three panels above, not on the snapshot-name panel.
        /// </summary>
        private void tbxSnapshotFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (BAL.ValidationRules.PathAndFileNameValidator.HasInvalidPathChars(tbxSnapshotFolder.Text))
            {
                sp_InvalidSnapshotFolder.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
                return;
            }
            else
            {
                sp_InvalidSnapshotFolder.Visibility = Visibility.Collapsed;

                if (!HasOtherPathOrFileNameErrors())
                {
                    btnNext.IsEnabled = true;
                }
            }

        }

        private void btnSnapshotFolder_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = tbxSnapshotFolder.Text.Trim();
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = BL.Common.Messaging.Messages.GetText("SNAP_FOLDER"),
                SelectedPath = folderPath
            };
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxSnapshotFolder.Text = folderBrowserDialog.SelectedPath;
                ttSnapshotFolder.Content = tbxSnapshotFolder.Text;
            }

        }

        /// <summary>
        /// For the snapshot name, Next is re-enabled only when the snapshot-folder panel is
        /// collapsed. A blank name shows the name warning, which is later hidden rather than
        /// collapsed.
        /// </summary>
        private void tbSnapshotName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (BAL.ValidationRules.PathAndFileNameValidator.HasInvalidFileNameChars(tbSnapshotName.Text))
            {
                sp_InvalidCharset1.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
            }
            else
            {
                sp_InvalidCharset1.Visibility = Visibility.Collapsed;

                if (sp_InvalidSnapshotFolder.Visibility == Visibility.Collapsed)
                {
                    btnNext.IsEnabled = true;
                }
            }

            //handle WarningAboutWorkingWithPackageDirectory
            if (string.IsNullOrEmpty(tbSnapshotName.Text.Trim()))
            {
                tbWPackDir1.Visibility = Visibility.Visible;
                return;
            }
            if (tbWPackDir1.Visibility == System.Windows.Visibility.Visible)
                tbWPackDir1.Visibility = Visibility.Hidden;
        }

        private void tbSnapshotLocation_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// One handler serves both compare-folder buttons, routed by the button's Name. The dialog
        /// result is ignored; the boxes are filled only when SelectedPath is not empty, which is
        /// its starting value, so cancelling a fresh dialog changes nothing.
        /// </summary>
        private void btnSnapshotLocation_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog()
                {
                    ShowNewFolderButton = false
                };


                folderBrowserDialog.ShowDialog();
                if (folderBrowserDialog.SelectedPath != string.Empty)
                {
                    if (btn.Name == "btnFirstSnapshotLocation")
                    {
                        tbFirstSnapshotLocation.Text = folderBrowserDialog.SelectedPath;
                        ttFirstSnapshotLocation.Content = tbFirstSnapshotLocation.Text;
                    }
                    if (btn.Name == "btnSecondSnapshotLocation")
                    {
                        tbSecondSnapshotLocation.Text = folderBrowserDialog.SelectedPath;
                        ttSecondSnapshotLocation.Content = tbSecondSnapshotLocation.Text;
                    }
                }
            }
        }

        private void tbCheckPermission_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // As with the permissions label, a null IsChecked stays null under the lifted !
            // operator.
            cbCheckPermission.IsChecked = !cbCheckPermission.IsChecked;
        }
    }
}
