/*
 * Builds MSI packages, and MST transforms against a vendor MSI, on a BackgroundWorker, then
 * restores the capture file and the wizard UI. CreateMsi and the parameterless BuildMsi each put a
 * new worker into Pools.BackgroundWorker, and the handlers read that worker for IsBusy and
 * CancellationPending. The parameterless BuildMsi hands its custom properties to the worker
 * through the static properties field. The build worker saves TemporaryExclude marks for
 * merge-module resources into the diff file before TablesManager parses it. Both completed
 * handlers restore those marks first, after every run, including cancelled and failed ones. The
 * MSI itself comes from TablesManager's Parse, Fill and Persist, called in that order.
 */
namespace MSIGeneratorWPF.BAL
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Media;

    using BusinessLayer;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Configurations;
    using BusinessLayer.DiffModel;
    using BusinessLayer.Tables;
    using BusinessLayer.TreeProcessing.ImportExport;
    using BusinessLayer.Utils;

    using log4net;

    using MSIGeneratorWPF.BAL.Wrappers;
    using MSIGeneratorWPF.Configurations;
    using MSIGeneratorWPF.Licensing;

    using ZetaLongPaths;

    #endregion

    /// <summary>
    ///     A class which has a method to create MSI package.
    /// </summary>
    public class MsiMaker
    {
        #region Static Fields

        /// <summary>
        ///     The log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Fields

        /// <summary>
        /// List of custom properties.
        /// </summary>
        private static Dictionary<string, string> properties;

        #endregion

        #endregion

        #region static

        /// <summary>
        /// Generates MSI installer package using custom windows arguments.
        /// </summary>
        /// <param name="input">
        /// The input.
        /// </param>
        public static void CreateMsi(CreateMSIInput input)
        {
            // Only a failure while setting up or starting the worker is caught here. It is logged
            // and not rethrown, so the caller gets no sign that the build did not start.
            try
            {
                // A fresh worker replaces the shared one in Pools, so the handlers below see the
                // most recently started build. WorkerSupportsCancellation lets CancelAsync set
                // CancellationPending, but of the two work handlers only
                // BackgroundWorkerBuildMsiDoWork checks it.
                Pools.BackgroundWorker = new System.ComponentModel.BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerDoWork;
                // input reaches BackgroundWorkerDoWork as e.Argument. The work runs on a
                // thread-pool thread, so that handler's writes to GeneralConfiguration happen off
                // the UI thread.
                Pools.BackgroundWorker.RunWorkerAsync(input);
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Generates MSI installer package.
        /// </summary>
        /// <param name="propsList">
        /// The properties list.
        /// </param>
        public static void BuildMsi(Dictionary<string, string> propsList = null)
        {
            try
            {
                // Kept in a static field because the worker is started without an argument.
                // BackgroundWorkerBuildMsiDoWork reads it when calling Fill, and null is allowed.
                properties = propsList;
                // Same worker setup as CreateMsi, but wired to the BuildMsi handlers, which take
                // their paths from GeneralConfiguration.
                Pools.BackgroundWorker = new System.ComponentModel.BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerBuildMsiDoWork;
                Pools.BackgroundWorker.RunWorkerAsync();
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerBuildMsiRunWorkerCompleted;
            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Generates MSI installer package using properties.
        /// </summary>
        /// <param name="profilePath">Path to profile.</param>
        /// <param name="diffFileLocation">Path to capture file.</param>
        /// <param name="msiFileName">Path to result msi file.</param>
        /// <param name="templatesPath">Path to templates.</param>
        /// <param name="propsList">List of custom properties.</param>
        public static void BuildMsi(string profilePath, string diffFileLocation, string msiFileName, string templatesPath = null, Dictionary<string, string> propsList = null)
        {
            try
            {
                // Both settings go into shared configuration and are not reset here, so they stay
                // in effect afterwards. For example, BackgroundWorkerBuildMsiRunWorkerCompleted
                // calls AutoClose whenever IsSilenceMode is true.
                GeneralConfiguration.IsSilenceMode = true;
                GeneralConfiguration.PackageType = PackageType.Msi;
                // With an empty profile path, the current ProfilesFolder and DefaultProfileName
                // are kept, and that profile is the one loaded below.
                if (!string.IsNullOrEmpty(profilePath))
                {
                    // For example, a profilePath of C:\Profiles\Office.xml gives the folder
                    // C:\Profiles. The profile name comes from the same file name.
                    GeneralConfiguration.ProfilesFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(profilePath);
                    GeneralConfiguration.DefaultProfileName = FileSystemHelper.GetFileNameWithoutExtension(profilePath);
                }

                GeneralConfiguration.DiffFileLocation = diffFileLocation;
                GeneralConfiguration.MsiFileName = msiFileName;
                ProfileConfiguration.SetCurrentPropfile(new ProfileConfiguration(GeneralConfiguration.DefaultProfileName));
                TargetConfig.Load(GeneralConfiguration.DiffFileLocation);

                // Parse, Fill and Persist run synchronously with a null worker, so this pass has
                // no worker to poll for cancellation. templatesPath goes only to Persist and
                // propsList only to Fill.
                TablesManager manager = new TablesManager();
                manager.Parse(diffFileLocation, null, null);
                manager.Fill(null, propsList);
                manager.Persist(msiFileName, null, templatesPath, false);
            }
            catch (Exception e)
            {
                // Any exception, including one from Parse, Fill or Persist, is logged and
                // swallowed, so callers cannot tell from this method whether the package was
                // written.
                log.Error(e.Message, e);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The background worker run worker completed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void BackgroundWorkerRunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Runs before the status check, so the capture file is restored even when the run was
            // cancelled or failed.
            IncludeTemporaryExcludedResources(GeneralConfiguration.DiffFileLocation);
            if (e.Cancelled || e.Error != null)
            {
                return;
            }

            // IsBusy is already false when RunWorkerCompleted is raised, so this re-enables the
            // CreateMSI wrapper. After a cancel or error it is left untouched.
            Pools.GetWrapper(FormName.CreateMSI).IsEnabled = !Pools.BackgroundWorker.IsBusy;
        }

        /// <summary>
        /// The background worker do work.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void BackgroundWorkerDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // The trial limits of the editor's build hold here too: an unlicensed project over
                // them is not built. They count the project that TablesManager then builds.
                CreateMSIInput input = (CreateMSIInput)e.Argument;
                // Set before anything else so the completed handler restores exclusions in this
                // same file.
                GeneralConfiguration.DiffFileLocation = input.DiffFileLocation;
                // A model that is already loaded is kept. The file is read only when no model is
                // set.
                GeneralConfiguration.DiffFileModel = GeneralConfiguration.DiffFileModel ?? new TSerializer<DiffFile>().Load(input.DiffFileLocation);
                TordadexLicense.CheckLicense();
                if (LicenseChecker.IsOverLimits(new LicenseFormWrapper()))
                {
                    // Setting Cancel makes e.Cancelled true in BackgroundWorkerRunWorkerCompleted,
                    // which then skips re-enabling the wrapper.
                    e.Cancel = true;
                    return;
                }

                // The overload runs synchronously on this worker thread and catches its own
                // exceptions. A failed build therefore does not reach the catch below, and the run
                // ends without Cancel set.
                BuildMsi(CmdArgs.profileName, input.DiffFileLocation, input.MsiFileName);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                // An exception before the build, such as a failed load of the diff file, cancels
                // the run instead of arriving as e.Error.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The background worker run worker completed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void BackgroundWorkerBuildMsiRunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Must run whatever the result, because ExcludeSelectedMsmResources may already have
            // saved TemporaryExclude marks into the diff file before the build stopped.
            IncludeTemporaryExcludedResources(GeneralConfiguration.DiffFileLocation);

            // The worker logs and rethrows its exceptions, so both a cancel and a failed build
            // reach this branch.
            if (e.Cancelled || e.Error != null)
            {
                // On failure the wizard returns to its editable state: Create and Cancel are
                // enabled, Close is disabled and the progress group is hidden. In auto or silent
                // mode, AutoClose is then called with false.
                if (Pools.Forms[FormName.CreateMSI] is CreateMSI)
                {
                    var form = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                    if (form == null)
                    {
                        return;
                    }

                    form.btnBack.IsEnabled = true;
                    form.btnCreate.IsEnabled = true;
                    form.btnCreateAppV.IsEnabled = form.UseAppV;
                    form.btnClose.IsEnabled = false;
                    form.btnCancel.IsEnabled = true;
                    form.GroupBox_1.IsEnabled = true;
                    form.GroupBox_2.IsEnabled = true;
                    form.gbMSICreation.Visibility = System.Windows.Visibility.Collapsed;
                    if (GeneralConfiguration.AutoMode || GeneralConfiguration.IsSilenceMode)
                    {
                        form.AutoClose(false);
                    }

                    return;
                }
            }

            // IsBusy is false once the completed event is raised, so this enables the CreateMSI
            // wrapper.
            Pools.GetWrapper(FormName.CreateMSI).IsEnabled = !Pools.BackgroundWorker.IsBusy;
            // Without the CreateMSI form, a failed or cancelled build reaches this line too, so
            // finish mode is set only for a build that succeeded.
            if (!e.Cancelled && e.Error == null) GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.MSICreated;
            // Success state: Close is enabled, Cancel is disabled, and in auto or silent mode
            // AutoClose is passed true.
            if (Pools.Forms[FormName.CreateMSI] is CreateMSI)
            {
                var form = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                if (form == null)
                {
                    return;
                }

                form.btnClose.IsEnabled = true;
                form.btnCancel.IsEnabled = false;
                form.btnCreate.IsEnabled = true;
                form.btnCreateAppV.IsEnabled = form.UseAppV;
                form.btnBack.IsEnabled = true;
                form.GroupBox_1.IsEnabled = true;
                form.GroupBox_2.IsEnabled = true;
                form.gbMSICreation.Visibility = System.Windows.Visibility.Collapsed;
                if (GeneralConfiguration.AutoMode || GeneralConfiguration.IsSilenceMode)
                {
                    form.AutoClose(true);
                }
            }

            // Only in the new design are the v3.0 wrapper's running flag and DiffFile.IsChanged
            // cleared. This block is also reached after a failed run when no CreateMSI form is
            // open.
            if (GeneralConfiguration.NewDesigned)
            {
                var aptVWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
                if (aptVWrapper != null)
                {
                    aptVWrapper.CreatePackageIsRunning = false;
                    DiffFile.IsChanged = false;
                }
            }

            var sp = new SoundPlayer();
            sp.Play();
        }

        /// <summary>
        /// The background worker do work.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void BackgroundWorkerBuildMsiDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Both wrappers are looked up, and NewDesigned picks whose license event to wait
                // on. The wait blocks this worker thread until that event is set.
                CreateMSIWrapper createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                CreateMSIWrapper_v3_0 newUIWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
                if (createMsiWrapper != null && !GeneralConfiguration.NewDesigned)
                {
                    createMsiWrapper.CheckForLicenseResetEvent.Wait();
                }

                if (newUIWrapper != null && GeneralConfiguration.NewDesigned)
                {
                    newUIWrapper.CheckForLicenseResetEventNewDesign.Wait();
                }

                // The cancel flag is read only after the wait, so a license dialog closed with
                // cancel stops the build before any exclusion is saved or any table is built.
                if (LicenseFormWrapper.IsCancel)
                {
                    e.Cancel = true;
                    return;
                }

                TargetConfig.Load(GeneralConfiguration.DiffFileLocation);
                if (createMsiWrapper != null && !GeneralConfiguration.NewDesigned)
                {
                    // Runs on the worker thread while IsBusy is true, so the old-design wrapper is
                    // disabled for the duration of the build.
                    createMsiWrapper.IsEnabled = !Pools.BackgroundWorker.IsBusy;
                }

                TablesManager m;

                // Parse reads the diff file from disk, so the TemporaryExclude marks must be saved
                // before it runs.
                ExcludeSelectedMsmResources(GeneralConfiguration.DiffFileLocation);

                m = new TablesManager();
                // CancellationPending is checked after each phase. Setting e.Cancel lets the
                // completed handler see Cancelled and put the wizard back.
                m.Parse(GeneralConfiguration.DiffFileLocation, null, Pools.BackgroundWorker);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                m.Fill(Pools.BackgroundWorker, properties);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                m.Persist(GeneralConfiguration.MsiFileName, Pools.BackgroundWorker, null, false);
                // Unlike the earlier checks, this one does not return. In MstOfMsi mode the
                // transform pass below therefore still starts, and it stops at its first check.
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                }

                // In MstOfMsi mode a second TablesManager builds a transform. The vendor MSI is
                // parsed first, then the diff file, and PersistMst writes to the .mst path derived
                // from MsiFileName.
                if (GeneralConfiguration.RezultType == GeneralConfiguration.MsiType.MstOfMsi)
                {
                    // Without a vendor MSI path, only an info message is logged. The MSI written
                    // above stays, and the run completes as a success.
                    if (string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName))
                    {
                        log.Info(Messages.GetText("EMPTY_VENDOR_MSI_PATH"));
                        return;
                    }

                    // For example, C:\Out\App.msi becomes C:\Out\App.mst. The shared MsiFileName
                    // keeps the .mst path after this run.
                    GeneralConfiguration.MsiFileName = ZlpPathHelper.ChangeExtension(GeneralConfiguration.MsiFileName, ".mst");
                    string vendorMsiPath = GeneralConfiguration.VendorMsiFileName;
                    string diffPath = GeneralConfiguration.MsiFileName;

                    // TargetConfig is reloaded and a new TablesManager is used, so the transform
                    // pass starts from fresh tables.
                    TargetConfig.Load(GeneralConfiguration.DiffFileLocation);
                    m = new TablesManager();
                    m.ParseMsi(vendorMsiPath, null, Pools.BackgroundWorker, GeneralConfiguration.LogFileForVendoMsi);
                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    m.Parse(GeneralConfiguration.DiffFileLocation, null, Pools.BackgroundWorker);
                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Custom properties reach only the MSI pass; the transform is filled with
                    // null.
                    m.Fill(Pools.BackgroundWorker, null);
                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    m.PersistMst(vendorMsiPath, diffPath, Pools.BackgroundWorker);
                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                // Rethrown so that RunWorkerCompleted receives it as e.Error.
                throw;
            }
        }

        private static void ExcludeSelectedMsmResources(string diffFile)
        {
            if (!IsScanForMsmEnabled())
            {
                return;
            }

            // Each enabled item loads, edits and saves the whole diff file, so three enabled items
            // mean three load and save cycles on the same file. Disabled items leave their
            // resources in the build.
            foreach (var msm in MsmWrapper.MsmItems)
            {
                if (msm.IsEnabled)
                {
                    ExcludeResources(msm, diffFile);
                }
            }
        }

        private static void ExcludeResources(FoundMsmItem msm, string diffFile)
        {
            TSerializer<DiffFile> serializer = new TSerializer<DiffFile>();
            DiffFile diff = serializer.Load(diffFile);
            ExcludeFiles(msm, diff);
            ExcludeRegistries(msm, diff);
            serializer.Save(diff, diffFile);
        }

        private static void ExcludeFiles(FoundMsmItem msm, DiffFile diff)
        {
            ReadOnlyCollection<TFile> files = diff.LocalDrives.GetFiles();
            foreach (var file in msm.Files)
            {
                // Entries flagged IsInMsm or IsLeavedInPackage are skipped and keep their current
                // state.
                if (file.IsInMsm || file.IsLeavedInPackage)
                {
                    continue;
                }

                // The path is rebuilt as Location + \ + Name and compared with ordinal,
                // case-sensitive Equals. For example, C:\App plus a.dll matches only C:\App\a.dll
                // in the same casing, and only the first match is marked.
                TFile diffFile = files.FirstOrDefault(item => item.FullPath.Equals(file.Location + "\\" + file.Name));
                if (diffFile != null)
                {
                    diffFile.Included = IncExcl.TemporaryExclude;
                }
            }
        }

        private static void ExcludeRegistries(FoundMsmItem msm, DiffFile diff)
        {
            var regKeys = diff.Registry.GetAllKeys(null);
            var regValues = diff.Registry.GetValues();
            foreach (var reg in msm.Registries)
            {
                if (reg.IsInMsm || reg.IsLeavedInPackage)
                {
                    continue;
                }

                if (!reg.IsValue)
                {
                    // The text before the first backslash, the root, is dropped, and each
                    // candidate's own root name is put in front. A key with the same path under
                    // any root therefore matches, ignoring case. For example,
                    // HKEY_LOCAL_MACHINE\SOFTWARE\App leaves SOFTWARE\App. With no backslash the
                    // index is -1, and the whole text is kept.
                    int index = reg.Key.IndexOf('\\');
                    string regKeyPath = reg.Key.Substring(index + 1);
                    TRegKey diffKey =
                        regKeys.FirstOrDefault(
                            item =>
                            item.FullPath.Equals(item.Root.Name + "\\" + regKeyPath, StringComparison.InvariantCultureIgnoreCase));
                    if (diffKey != null)
                    {
                        diffKey.Included = IncExcl.TemporaryExclude;
                    }
                }
                else
                {
                    // Values use the same root stripping on their parent key and must also match
                    // the value name, ignoring case. Only the first match is marked.
                    int index = reg.Key.IndexOf('\\');
                    string regKeyPath = reg.Key.Substring(index + 1);
                    TRegValue diffValue =
                        regValues.FirstOrDefault(
                            item =>
                            item.ParentKey.FullPath.Equals(
                                item.ParentKey.Root.Name + "\\" + regKeyPath,
                                StringComparison.InvariantCultureIgnoreCase)
                            && item.Name.Equals(reg.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (diffValue != null)
                    {
                        diffValue.Included = IncExcl.TemporaryExclude;
                    }
                }
            }
        }

        private static bool IsScanForMsmEnabled()
        {
            try
            {
                ProfileSettingsWrapper wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
                // Scanning counts as on only when the profile settings wrapper exists and has
                // ScanForMsm set. A missing wrapper or any exception counts as off.
                if (wrapper != null) return wrapper.ScanForMsm;
                return false;
            }
            catch (Exception ex)
            {
                log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), System.Environment.NewLine, ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Every item still marked TemporaryExclude, excluded for merge modules by
        /// ExcludeSelectedMsmResources, is set back to included; the user's own exclusions stay.
        /// </summary>
        private static void IncludeTemporaryExcludedResources(string diffFile)
        {
            TSerializer<DiffFile> serializer = new TSerializer<DiffFile>();
            DiffFile diff = serializer.Load(diffFile);
            IncludeTemporaryExcludedFiles(diff);
            IncludeTemporaryExcludedRegistries(diff);
            serializer.Save(diff, diffFile);
        }

        private static void IncludeTemporaryExcludedFiles(DiffFile diff)
        {
            var files = diff.LocalDrives.GetFiles();
            foreach (var file in files)
            {
                if (file.Included != IncExcl.TemporaryExclude)
                {
                    continue;
                }

                file.IsIncluded = true;
            }
        }

        private static void IncludeTemporaryExcludedRegistries(DiffFile diff)
        {
            // Starts at each root key; IncludeTemporaryExcluded descends through the subkeys and
            // values below it.
            var regKeys = diff.Registry.RootKeys;
            foreach (var regKey in regKeys)
            {
                IncludeTemporaryExcluded(regKey);
            }
        }

        /// <summary>
        /// Walks the registry tree depth-first, one level of recursion per key level, restoring
        /// keys and values marked TemporaryExclude.
        /// </summary>
        private static void IncludeTemporaryExcluded(TRegKey key)
        {
            if (key.Included == IncExcl.TemporaryExclude)
            {
                key.IsIncluded = true;
            }

            foreach (var reg in key.Values)
            {
                if (reg.Included == IncExcl.TemporaryExclude)
                {
                    reg.IsIncluded = true;
                }
            }

            foreach (var regKey in key.SubKeys)
            {
                IncludeTemporaryExcluded(regKey);
            }
        }
        #endregion
    }
}
