/*
 * Runs the wizard step that waits while the user runs an installer, then hands control to the
 * installation monitoring window. The handlers share state through GeneralConfiguration,
 * SnapshotConfiguration and Pools, from which each one fetches the WaitingForUserActionWrapper
 * that is also bound as DataContext. With MSI monitoring on, ContentRendered starts the
 * FileSystemMonitor on temp, profile and installer folders, and Next, Back and Closed stop it and
 * disable MSI logging. Next (for option "1") builds an exclusion list from the checked lists plus
 * the tool's own folders. For options "1" and "3" it then copies checked found packages into the
 * snapshot folder, settles any earlier second snapshot and starts a new one.
 */
namespace MSIGeneratorWPF
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;

    using BusinessLayer.Common.Configurations;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Common.Utils;
    using BusinessLayer.Configurations;
    using BusinessLayer.Snapshots;
    using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
    using BusinessLayer.Snapshots.Snapshots;
    using BusinessLayer.Snapshots.Snapshots.Filtering;
    using BusinessLayer.Utils;

    using MSIGeneratorWPF.BAL;
    using MSIGeneratorWPF.BAL.ValidationRules;
    using MSIGeneratorWPF.BAL.Wrappers;

    using log4net;

    using Forms = System.Windows.Forms;

    /// <summary>
    /// Interaction logic for WaitingForUserAction.xaml
    /// </summary>
    [Obsolete("This form is not used anymore.")]
    public partial class WaitingForUserAction : Window
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Indicates whether the WaitingForUserAction form is canceled.
        /// </summary>
        private bool _isCancelled;

        /// <summary>
        /// Indicates whether the installation was run.
        /// </summary>
        private bool _isInstallRun;

        /// <summary>
        /// Holds running process.
        /// </summary>
        private Process proc;

        /// <summary>
        /// Initializes a new instance of the WaitingForUserAction  class.
        /// </summary>
        public WaitingForUserAction()
        {
            try
            {
                this.InitializeComponent();

                // Option "3" switches the window to the alternate panel layout, and the same value
                // later makes Next take the "excl" path, which skips building an exclusion list.
                string option = GeneralConfiguration.Option;
                if (option.CompareTo("3") == 0)
                {
                    this.SetVisibility(true);
                }

                // After a reboot, going back would leave the post-reboot flow, so the Back button
                // is hidden.
                if (GeneralConfiguration.IsRebooted)
                {
                    this.btnBack.Visibility = Visibility.Hidden;
                }

                // The same wrapper instance is fetched again from Pools by the other handlers, so
                // bindings and code-behind see one FoundFiles collection.
                this.DataContext = Pools.GetWrapper(FormName.WaitingForUserAction);

                this._isCancelled = false;
                // With option "3" the install counts as already run, which suppresses the
                // RUNINSTALL prompt in btnNext_Click.
                this._isInstallRun = option == "3";
            }
            catch (Exception ex)
            {
                // Any failure while building the window is shown to the user rather than thrown,
                // so the window may open partly initialised.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles the Cancel click event.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="args">The arguments</param>
        private void btnCancel_Click(object sender, RoutedEventArgs args)
        {
            // The flag is set before Pools.Close so that Window_Closed, if it runs for this
            // window, returns before saving package name and install path.
            this._isCancelled = true;

            if (Pools.BackgroundWorker != null)
            {
                // CancelAsync is only requested on a busy worker; the worker itself must check for
                // the cancellation.
                if (Pools.BackgroundWorker.IsBusy)
                {
                    Pools.BackgroundWorker.CancelAsync();
                }
            }

            Pools.Close();
        }

        /// <summary>
        /// Handles the Closed event.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="args">The event data</param>
        private void Window_Closed(object sender, EventArgs args)
        {
            // Closing by any route stops the file system monitor and MSI logging, as Next and Back
            // also do, so monitoring never outlives this window through those paths.
            if (SnapshotConfiguration.MonitoringMsi)
            {
                FileSystemMonitor.Instance.StopMonitoring();
                RegistryHelper.DisableMsiLogging();
            }

            // In monitoring-only mode the checked found files are copied synchronously here
            // (unlike Next, which copies on tasks) and the found list is persisted before the
            // window finishes closing.
            if (GeneralConfiguration.IsOnlyMonitoring)
            {
                var wrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
                if (wrapper == null)
                {
                    return;
                }

                if (wrapper.FoundFiles.Any())
                {
                    foreach (var item in wrapper.FoundFiles.Where(item => item.IsChecked))
                    {
                        this.CopyMonitoringFiles(
                            item,
                            SnapshotConfiguration.SnapShotFolder);
                    }

                    wrapper.WaitingForUserActionModel.PersistFoundList();
                }
            }

            // A cancelled window keeps the previously saved per-user configuration untouched.
            if (this._isCancelled)
            {
                return;
            }

            GeneralConfiguration.PackageName = this.tbxPackageName.Text.Trim();
            GeneralConfiguration.InstallPath = this.tbxInstallPath.Text.Trim();
            GeneralConfiguration.SavePerUserConfig();

            Pools.Close();
        }

        /// <summary>
        /// Handles the Next click event.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="args">The arguments</param>
        private void btnNext_Click(object sender, RoutedEventArgs args)
        {
            // Monitoring stops before any checks below, so it is already off even if the user
            // later declines the prompt or the package name is rejected.
            if (SnapshotConfiguration.MonitoringMsi)
            {
                FileSystemMonitor.Instance.StopMonitoring();
                RegistryHelper.DisableMsiLogging();
            }

            var frm = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (frm == null)
            {
                return;
            }

            var installFrm = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
            if (installFrm != null)
            {
                string option = GeneralConfiguration.Option;
                // Only options "1" and "3" start the second snapshot; any other option just hides
                // the window at the end.
                if (option == "1" || option == "3")
                {
                    string processOption = "msi";
                    if (option == "3")
                    {
                        processOption = "excl";
                    }
                    else
                    {
                        // The prompt appears only when app execution checking is on, the installer
                        // was not started from this window, there was no reboot and nothing was
                        // found; answering anything other than Yes leaves the window open.
                        if (GeneralConfiguration.CheckAppExec && !this._isInstallRun && !GeneralConfiguration.IsRebooted
                            && frm.FoundFiles.Count == 0)
                        {
                            if (MessageBox.Show(Messages.GetText("RUNINSTALL"), Messages.GetText("WARNING"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                            {
                                return;
                            }
                        }

                        GeneralConfiguration.PackageName = this.tbxPackageName.Text.Trim();
                        GeneralConfiguration.InstallPath = this.tbxInstallPath.Text.Trim();

                        // The ICM creator is stopped before validation, so it stays stopped even
                        // if the package name check below returns early.
                        frm.Context.StopICMCreator();

                        // The pattern matches a pipe, colon, backslash, slash or tilde anywhere in
                        // the package name; a match shows the error panel and blocks the step.
                        Regex rgx = new Regex(@"[|\:\\/~]");
                        if (processOption.CompareTo("msi") == 0 && rgx.IsMatch(GeneralConfiguration.PackageName))
                        {
                            this.gbError.Visibility = Visibility.Visible;
                            return;
                        }

                        this.gbError.Visibility = Visibility.Hidden;

                        // Fallback rule: when no list is checked, only the list named
                        // BaseExclusionList is used; for example with three unchecked lists only
                        // that one is added, and with one checked list only the checked one is
                        // added.
                        bool hasNotChecked = frm.Context.ExcLists.Where(i => i.IsChecked).Count() <= 0;
                        ExclusionList exclist = new ExclusionList();
                        foreach (ExcList item in frm.Context.ExcLists)
                        {
                            if (item.IsChecked || (!item.IsChecked && hasNotChecked && item.Name.CompareTo("BaseExclusionList") == 0))
                            {
                                exclist.AddFile(item.Path);
                            }
                        }

                        // The trailing backslash is trimmed so the StartsWith checks below compare
                        // plain folder prefixes; for example a base directory "C:\Tool\" becomes
                        // "C:\Tool".
                        string Appfolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                        // The tool's own folder is excluded with a pattern anchored at both ends,
                        // so only that directory entry itself matches the pattern.
                        exclist.Add(
                            "directory",
                            ExlusionListItemType.Exclusion,
                            @"^" + PathUtils.ReplaceRegexSpecialSymbols(Appfolder) + @"$",
                            string.Empty,
                            string.Empty);

                        var snapshotFolder = !string.IsNullOrEmpty(SnapshotConfiguration.SnapShotFolder) ? Path.GetFullPath(SnapshotConfiguration.SnapShotFolder) : "";
                        // The snapshot folder is excluded only when it lies outside the tool's
                        // folder, and its pattern is anchored only at the start, so subfolders
                        // match as well.
                        if (!string.IsNullOrEmpty(snapshotFolder) && !snapshotFolder.StartsWith(Appfolder))
                        {
                            exclist.Add(
                                "directory",
                                ExlusionListItemType.Exclusion,
                                @"^" + PathUtils.ReplaceRegexSpecialSymbols(snapshotFolder),
                                string.Empty,
                                string.Empty);
                        }

                        // The log is excluded as a single file: the directory pattern is the full
                        // log path and the name pattern is the application log file name anchored
                        // at both ends; it is skipped when the path already falls under the tool
                        // or snapshot folder.
                        var logFilePath = Path.GetFullPath(ProfileConfiguration.CurrentProfile.PathToLog);
                        if (!logFilePath.StartsWith(Appfolder))
                        {
                            if (string.IsNullOrEmpty(snapshotFolder) || (!string.IsNullOrEmpty(snapshotFolder) && !logFilePath.StartsWith(snapshotFolder)))
                            {
                                exclist.Add(
                                    "file",
                                    ExlusionListItemType.Exclusion,
                                    @"^" + PathUtils.ReplaceRegexSpecialSymbols(logFilePath),
                                    "^" + GeneralConfiguration.AppLogFileName + "$",
                                    string.Empty);
                            }
                        }

                        // The diff file's folder is excluded only when it is not already covered
                        // by the tool folder, the log path or the snapshot folder, so no duplicate
                        // rule is added.
                        var diffPath = !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation) : "";
                        if (!string.IsNullOrEmpty(diffPath) && !diffPath.StartsWith(Appfolder) && !diffPath.StartsWith(logFilePath))
                        {
                            if (string.IsNullOrEmpty(snapshotFolder) || (!string.IsNullOrEmpty(snapshotFolder) && !diffPath.StartsWith(snapshotFolder)))
                            {
                                exclist.Add(
                                    "directory",
                                    ExlusionListItemType.Exclusion,
                                    @"^" + PathUtils.ReplaceRegexSpecialSymbols(diffPath),
                                    string.Empty,
                                    string.Empty);
                            }
                        }

                        // The finished list is handed to the monitoring window before the snapshot
                        // is created, so the snapshot run can use it.
                        installFrm.SetExclusionList(exclist);
                    }

                    #region Copy logs and msi

                    if (SnapshotConfiguration.MonitoringMsi && frm.FoundFiles.Any())
                    {
                        foreach (var sourceFile in frm.FoundFiles.Where(item => item.IsChecked))
                        {
                            // Each checked file is copied on its own task that is started but not
                            // awaited, so the next steps run while copying is still in progress.
                            Task copyTask = new Task((file) => this.CopyMonitoringFiles(file as MonitoringFile, SnapshotConfiguration.SnapShotFolder), sourceFile);
                            copyTask.Start();
                        }
                    }

                    #endregion

                    installFrm.SnapInfo = Messages.GetText("SNAP2CRT_LABEL");
                    installFrm.StartTimer();
                    this.btnBack.IsEnabled = false;

                    // An earlier second snapshot is settled (kept or removed, possibly via a
                    // dialog) before a new one is started in the same folder.
                    Snap2Existing();

                    // snap2 creator thread
                    SnapshotFacade larryTheCreator = new SnapshotFacade(installFrm);
                    // The facade reports through the monitoring window passed to it; the number 2
                    // selects the second snapshot, matching the snapshot2.xml checked in
                    // Snap2Existing.
                    larryTheCreator.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 2, true);
                    Pools.Show(FormName.InstallationMonitoring);
                }
            }

            // Hide runs on every path that reaches here, including when the monitoring wrapper is
            // missing or the option is neither "1" nor "3".
            this.Hide();
        }

        /// <summary>
        /// Handles the ContentRendered event: the window follows the packages found while the
        /// installation runs, and with MSI monitoring on the file system monitor starts on the
        /// folders an installation unpacks to (Next, Back and Closed stop it).
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="args">The event data</param>
        private void Window_ContentRendered(object sender, EventArgs args)
        {
            var frm = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (frm != null)
            {
                // From here on, every change to the found list goes through
                // FoundFilesCollectionChanged.
                frm.FoundFiles.CollectionChanged += this.FoundFilesCollectionChanged;
            }

            if (SnapshotConfiguration.MonitoringMsi)
            {
                // Found packages are written under a found_files subfolder of the snapshot folder.
                FileSystemMonitor.Instance.StartMonitoring(this.GetMonitoringList(), Path.Combine(SnapshotConfiguration.SnapShotFolder, "found_files"));
            }
        }

        /// <summary>
        /// Whenever a change leaves the found list non-empty, the window brings the monitoring tab
        /// (index 1) to the front so the user sees the packages; emptying the list leaves the
        /// selection unchanged.
        /// </summary>
        private void FoundFilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var frm = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (frm != null)
            {
                if (frm.FoundFiles.Count > 0)
                {
                    this.tabFilerMonitor.SelectedIndex = 1;
                    this.monitoringTab.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Copies one found item into dir, overwriting same-named files: a log goes to
        /// package_logs, while a package goes to its own folder under vendors_msi together with its
        /// extracted files and log. TempPath is then repointed at the copies and the found list
        /// persisted. Errors are only logged, so callers continue regardless.
        /// </summary>
        private void CopyMonitoringFiles(MonitoringFile file, string dir)
        {
            string logDir = dir + @"\package_logs";
            string msiDir = dir + @"\vendors_msi";
            try
            {
                if (file.IsLog)
                {
                    if (!Directory.Exists(logDir))
                    {
                        Directory.CreateDirectory(logDir);
                    }

                    // The destination name comes from the log's original path while the bytes are
                    // read from OriginalLogPath.
                    string destFileName = logDir + @"\" + Path.GetFileName(file.FoundLogFile.OriginalPath);
                    if (File.Exists(destFileName))
                    {
                        File.Delete(destFileName);
                    }

                    File.Copy(file.OriginalLogPath, destFileName);
                    file.FoundLogFile.TempPath = destFileName;
                }
                else if (file.IsMsi)
                {
                    if (!Directory.Exists(msiDir))
                    {
                        Directory.CreateDirectory(msiDir);
                    }

                    // Each package gets its own folder named after the package without extension;
                    // for example "setup.msi" goes to vendors_msi\setup, or to a new name from
                    // FileSystemHelper.GetNewUniqFolderName when that folder exists.
                    string compDir = msiDir + @"\" + Path.GetFileNameWithoutExtension(file.FoundMsiFile.OriginalName);
                    if (!Directory.Exists(compDir))
                    {
                        Directory.CreateDirectory(compDir);
                    }
                    else
                    {
                        compDir = FileSystemHelper.GetNewUniqFolderName(compDir);
                        Directory.CreateDirectory(compDir);
                    }

                    string destFileName = compDir + @"\" + Path.GetFileName(file.FoundMsiFile.OriginalPath);
                    if (File.Exists(destFileName))
                    {
                        File.Delete(destFileName);
                    }

                    File.Copy(file.FoundMsiFile.TempPath, destFileName);

                    // msi-files folder
                    string filesFolder = Path.GetDirectoryName(file.FoundMsiFile.TempPath) + @"\" + Path.GetFileName(file.FoundMsiFile.TempPath) + "_files";
                    if (Directory.Exists(filesFolder))
                    {
                        string[] files = Directory.GetFiles(filesFolder);
                        foreach (string f in files)
                        {
                            string destPath = compDir + @"\" + Path.GetFileName(f);
                            if (File.Exists(destPath))
                            {
                                File.Delete(destPath);
                            }

                            File.Copy(f, destPath);
                        }
                    }

                    // A package's own log is copied into the package folder rather than into
                    // package_logs.
                    if (file.HasLog)
                    {
                        string logDestFileName = compDir + @"\" + Path.GetFileName(file.FoundLogFile.OriginalPath);
                        if (File.Exists(logDestFileName))
                        {
                            File.Delete(logDestFileName);
                        }

                        File.Copy(file.OriginalLogPath, logDestFileName);
                        file.FoundLogFile.TempPath = logDestFileName;
                    }

                    // TempPath is reassigned last, after every copy that depends on the old
                    // temporary location has finished.
                    file.FoundMsiFile.TempPath = destFileName;
                }

                var wrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
                if (wrapper == null)
                {
                    return;
                }

                // The list is persisted after each copy so the stored list records the new
                // TempPath values.
                wrapper.WaitingForUserActionModel.PersistFoundList();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Handles the Install Path Field - For seletecing install file.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="args">The arguments</param>
        private void btnInstallPath_Click(object sender, RoutedEventArgs args)
        {
            string folder = this.tbxInstallPath.Text;
            if (string.IsNullOrEmpty(folder))
            {
                // With no path typed yet, the dialog opens in the application's base directory.
                folder = AppDomain.CurrentDomain.BaseDirectory;
            }

            Forms.OpenFileDialog openFileDialog = new Forms.OpenFileDialog
                                                      {
                                                          Title = Messages.GetText("INSTALL_FILE"),
                                                          InitialDirectory = folder,
                                                          Filter = "Installation Files|*.msi;*.exe;*.bat;*.cmd;*.vbs"
                                                      };
            Forms.DialogResult result = openFileDialog.ShowDialog();
            // Only an OK result changes the text box; the change also triggers
            // tbxInstallPath_TextChanged validation.
            if (result == Forms.DialogResult.OK)
            {
                this.tbxInstallPath.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Starts the chosen installer, elevated when the reported OS version is 6 or higher: .msi
        /// through msiexec /i, .vbs through cscript, anything else directly. In silence mode its
        /// exit advances the wizard. Launch failures are ignored.
        /// </summary>
        private void btnRunInstall_Click(object sender, RoutedEventArgs args)
        {
            if (string.IsNullOrEmpty(this.tbxInstallPath.Text))
            {
                return;
            }

            // The flag is set before launching, so even a launch that fails suppresses the
            // RUNINSTALL prompt on Next.
            this._isInstallRun = true;

            //Get OS version
            double OSVersion = 5.1;
            // The query text comes from the configured WMI select named WQLOperatingSystem;
            // without it the default version 5.1 is kept and no elevation is requested.
            var _selects = SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo("WQLOperatingSystem") == 0);
            if (_selects != null && _selects.Count() > 0)
            {
                ManagementObjectSearcher objsearcher = new ManagementObjectSearcher(_selects.FirstOrDefault().Select);
                var vselect = objsearcher.Get();
                foreach (ManagementObject mo in vselect)
                {
                    object ver = mo["Version"];
                    if (ver != null)
                    {
                        try
                        {
                            // Only major and minor are kept; for example "10.0.19041" becomes
                            // "10.0", which parses to 10.0 and leads to runas below. Unparseable
                            // values keep the previous version, and with several results the last
                            // one wins.
                            string[] parts = ver.ToString().Split('.');
                            string majorMinor = parts.Length > 1 ? parts[0] + "." + parts[1] : parts[0];
                            OSVersion = Convert.ToDouble(majorMinor, CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            this.proc = new Process();

            // Elevated rights are needed for the process that is creating snapshots
            if (OSVersion >= 6)
            {
                this.proc.StartInfo.Verb = "runas";
            }

            string extension = Path.GetExtension(this.tbxInstallPath.Text);
            try
            {
                // Path.GetExtension keeps the original case, so an extension such as ".MSI" does
                // not match these cases and takes the default branch.
                switch (extension)
                {
                    case ".msi":
                        this.proc.EnableRaisingEvents = false;
                        this.proc.StartInfo.FileName = "msiexec.exe";
                        this.proc.StartInfo.Arguments = @"/i " + '"' + this.tbxInstallPath.Text + '"';
                        this.proc.Start();
                        break;
                    case ".vbs":
                        this.proc.EnableRaisingEvents = false;
                        this.proc.StartInfo.FileName = "cscript.exe";
                        this.proc.StartInfo.Arguments = '"' + this.tbxInstallPath.Text + '"';
                        this.proc.Start();
                        break;
                    default:
                        this.proc.EnableRaisingEvents = false;
                        this.proc.StartInfo.FileName = this.tbxInstallPath.Text;
                        this.proc.Start();
                        break;
                }

                // The Exited handler is attached after Start, and EnableRaisingEvents is turned on
                // only here, so only silence mode reacts to the installer's exit.
                if (GeneralConfiguration.IsSilenceMode)
                {
                    this.proc.EnableRaisingEvents = true;
                    this.proc.Exited += this.proc_Exited;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trigger next step when running process is exited.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="args">The arguments</param>
        private void proc_Exited(object sender, EventArgs args)
        {
            // Exited is raised off the UI thread, so the call into btnNext_Click is marshalled
            // onto the window's dispatcher; null sender and args are passed, which that handler
            // does not read.
            Action act =
                delegate
                    {
                        this.btnNext_Click(null, null);
                    };
            this.Dispatcher.Invoke(act);
        }

        private void btnReboot_Click(object sender, RoutedEventArgs args)
        {
            // Passes /r to the system shutdown command, which restarts the machine.
            Process.Start("ShutDown", "/r");
        }

        private void btnBack_Click(object sender, RoutedEventArgs args)
        {
            if (SnapshotConfiguration.MonitoringMsi)
            {
                FileSystemMonitor.Instance.StopMonitoring();
                RegistryHelper.DisableMsiLogging();
            }

            // Disabling Back blocks a second click while cleanup runs.
            this.btnBack.IsEnabled = false;

            //remove snapshot.xml
            SnapshotManager.CleanUp(SnapshotConfiguration.SnapShotFolder, 1);
            // Both the built-in snapshot manager and the external tool clean up snapshot 1, so the
            // first snapshot is discarded on going back.
            ExternalSnapshotTool.Current.CleanUp(SnapshotConfiguration.SnapShotFolder, 1);

            // Back to Select Mode form
            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.None;
            Pools.Show(FormName.SelectMode);

            this.Hide();
        }

        #region Methods

        /// <summary>
        /// The snap 2 existing.
        /// </summary>
        private static void Snap2Existing()
        {
            // useVss is computed before the file check, so it reflects whether the external tool
            // holds a second snapshot for this folder.
            bool useVss = ExternalSnapshotTool.Current.Use
                          && ExternalSnapshotTool.Current.IsSnapshotCreated(SnapshotConfiguration.SnapShotFolder, 2);

            string file = Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot2.xml");
            // A missing or empty snapshot2.xml means no usable earlier snapshot; only the external
            // tool's data for snapshot 2 is cleaned before returning.
            if (
                !File.Exists(file) || new FileInfo(file).Length <= 0)
            {
                ExternalSnapshotTool.Current.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);
                return;
            }

            SnapshotManager snapManager = new SnapshotManager();
            // The XML is validated only when the external tool is not in use; an invalid file is
            // cleaned by the snapshot manager alone.
            if (!useVss && !snapManager.ValidateGeneratorSnapShot(file))
            {
                SnapshotManager.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);
                return;
            }

            // A true dialog result keeps the existing second snapshot; false or no result removes
            // it through both cleaners.
            bool? result = Pools.ShowDialog(FormName.ContinuedProcess);
            if (result.HasValue && result.Value)
            {
                return;
            }

            SnapshotManager.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);
            ExternalSnapshotTool.Current.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);
        }

        /// <summary>
        /// Switches between the install layout and the alternate layout selected by isCme. In the
        /// alternate layout the reboot state picks the half: before a reboot spCME1, Back and
        /// Reboot are shown and Next is collapsed, while after a reboot spCME2 and Next are shown
        /// and Back and Reboot are collapsed. In either layout Back is shown and enabled only
        /// before a reboot.
        /// </summary>
        public void SetVisibility(bool isCme)
        {
            if (isCme)
            {
                this.spInstall.Visibility = Visibility.Hidden;
                spCME.Visibility = Visibility.Visible;
                spCME1.Visibility = GeneralConfiguration.IsRebooted ? Visibility.Collapsed : Visibility.Visible;
                spCME2.Visibility = !GeneralConfiguration.IsRebooted ? Visibility.Collapsed : Visibility.Visible;
                btnBack.Visibility = GeneralConfiguration.IsRebooted ? Visibility.Collapsed : Visibility.Visible;
                btnBack.IsEnabled = !GeneralConfiguration.IsRebooted;
                btnNext.Visibility = !GeneralConfiguration.IsRebooted ? Visibility.Collapsed : Visibility.Visible;
                btnReboot.Visibility = GeneralConfiguration.IsRebooted ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                this.spInstall.Visibility = Visibility.Visible;
                spCME.Visibility = Visibility.Hidden;
                spCME1.Visibility = Visibility.Hidden;
                spCME2.Visibility = Visibility.Hidden;
                btnBack.Visibility = GeneralConfiguration.IsRebooted ? Visibility.Collapsed : Visibility.Visible;
                btnBack.IsEnabled = !GeneralConfiguration.IsRebooted;
                btnNext.Visibility = Visibility.Visible;
                btnReboot.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        /// <summary>
        /// Next is re-enabled only when both error panels are hidden; this handler clears its own
        /// panel first, then asks HasOtherPathOrFileNameErrors about the package name panel.
        /// </summary>
        private void tbxInstallPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (PathAndFileNameValidator.HasInvalidPathChars(tbxInstallPath.Text))
            {
                sp_InvalidInstallPath.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
            }
            else
            {
                sp_InvalidInstallPath.Visibility = Visibility.Hidden;
                if (!HasOtherPathOrFileNameErrors())
                {
                    btnNext.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The panels act as the shared error state between the two text handlers; for example a
        /// bad package name keeps gbError visible, so fixing the install path alone leaves Next
        /// disabled.
        /// </summary>
        bool HasOtherPathOrFileNameErrors()
        {
            // if true, at least one error exists that is related to path or file name
            if (gbError.Visibility == Visibility.Visible)
            {
                return true;
            }

            if (sp_InvalidInstallPath.Visibility == Visibility.Visible)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A valid name is written to GeneralConfiguration on each change, so the configuration
        /// follows the text box even before Next is pressed.
        /// </summary>
        private void tbxPackageName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (PathAndFileNameValidator.HasInvalidFileNameChars(tbxPackageName.Text))
            {
                gbError.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
            }
            else
            {
                gbError.Visibility = Visibility.Hidden;
                GeneralConfiguration.PackageName = this.tbxPackageName.Text.Trim();

                if (!HasOtherPathOrFileNameErrors())
                {
                    btnNext.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the folders handed to the file system monitor: the machine-level temp variable is
        /// added as read, while the user profile and the installer's own folder are added only when
        /// they exist. For example "D:\setup\app.msi" adds "D:\setup".
        /// </summary>
        private List<string> GetMonitoringList()
        {
            List<string> dirs = new List<string>();

            var envTemp = Environment.GetEnvironmentVariable("temp", EnvironmentVariableTarget.Machine);

            dirs.Add(envTemp);

            var pathUserDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(pathUserDir) && Directory.Exists(pathUserDir))
            {
                dirs.Add(pathUserDir);
            }

            if (!string.IsNullOrEmpty(this.tbxInstallPath.Text))
            {
                string pathInstallDir = Path.GetDirectoryName(this.tbxInstallPath.Text);
                if (!string.IsNullOrEmpty(pathInstallDir) && Directory.Exists(pathInstallDir))
                {
                    dirs.Add(pathInstallDir);
                }
            }

            return dirs;
        }

        /// <summary>
        /// Opens the hyperlink's local file with its associated program when the file exists; Close
        /// releases this Process object without waiting for the program.
        /// </summary>
        private void OpenLogFile(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink)
            {
                var hyperlink = sender as Hyperlink;
                var url = hyperlink.NavigateUri;
                if (File.Exists(url.LocalPath))
                {
                    var proc = new Process {StartInfo = {FileName = url.LocalPath}};

                    proc.Start();
                    proc.Close();
                }
            }
        }
    }
}
