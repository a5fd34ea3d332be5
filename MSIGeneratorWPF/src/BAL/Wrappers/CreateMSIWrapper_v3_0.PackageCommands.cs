/*
 * Handles the project and build commands of the package creation screen: opening and saving the
 * diff project, launching an MSI or MST build or an App-V export, opening the result in an editor,
 * and the help-menu links. BuildPackage drives the main path. It resolves the output and project
 * paths and saves through SavePackage, then starts the elapsed-time ticker. It resets the shared
 * licence and MSM events before handing ShowLicenseWindow and ShowMsmWindow to their checkers and
 * calling StartCreatePackage. The fields isSaved and mgpIsReadOnly carry SavePackage's outcome
 * into BuildPackage, and StartCreatePackage checks paths with IsPathValid and IsMsiMstLocked and
 * collects properties with GetPropertyList before calling the MSI or MST maker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Xml.Serialization;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Configurations.CustomConfig;
using BusinessLayer.DiffModel;
using BusinessLayer.ExternalTools;
using BusinessLayer.MsmPool;
using MsmApply = BusinessLayer.MsmPool.MsmApply;
using BusinessLayer.Utils;
using Microsoft.Win32;
using MSIGeneratorWPF.Licensing;
using MSIGeneratorWPF.Utils;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using FileAccess = ZetaLongPaths.Native.FileAccess;
using FileShare = ZetaLongPaths.Native.FileShare;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSIWrapper_v3_0 : BasicWrapper
    {
        #region Private methods
        /// <summary>
        /// Switches the screen to another project file. The file's mutex is taken first so one
        /// project file is not opened twice. The previous location is kept so that a load the form
        /// flags through CreateMsiNewFormHasProblem can be rolled back by reloading the earlier
        /// project.
        /// </summary>
        private void OpenPackageByPath(string fileName)
        {

            if (!GeneralConfiguration.TrySetDiffFileMutex(fileName))
            {
                Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), fileName);                
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), string.Format(Messages.GetText("FILE_IS_OPENED"), fileName));
                return;
            }
            using (new OverrideCursor(Cursors.Wait))
            {

                // The earlier location is saved before the global path is overwritten, as it is
                // the only way back if the new project fails to load.
                previousDiffFileLocation = GeneralConfiguration.DiffFileLocation;
                GeneralConfiguration.DiffFileLocation = fileName;
                UpdateCreateMsiNewForm();
                if (GeneralConfiguration.CreateMsiNewFormHasProblem)
                {
                    GeneralConfiguration.DiffFileLocation = previousDiffFileLocation;

                    // The mutex is tried again for the restored project before it is reloaded; if
                    // it is not granted, the home screen is shown instead of reloading.
                    if (!GeneralConfiguration.TrySetDiffFileMutex(GeneralConfiguration.DiffFileLocation))
                    {
                        Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), GeneralConfiguration.DiffFileLocation);                        
                        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), string.Format(Messages.GetText("FILE_IS_OPENED"), GeneralConfiguration.DiffFileLocation));
                        HomeScreen(null);
                        return;
                    }

                    UpdateCreateMsiNewForm();                   
                    
                }
                else
                {
                    // Only a clean load clears the changed flag; after a rollback the flag is left
                    // as it was.
                    DiffFile.IsChanged = false;
                }

                // The recent-projects list is refreshed only when the select-mode wrapper exists
                // in the pool. The current location, either the new file or the restored one after
                // a rollback, is moved to the top.
                var wrapper = Pools.GetWrapper(FormName.SelectModeNew) as SelectModeNewWrapper;
                if (wrapper != null)
                {
                    wrapper.SetNewestPathOfDiffFileOnTop(GeneralConfiguration.DiffFileLocation);
                    UpdateRecentProjectsList();
                }
            }
        }

        /// <summary>
        /// Persists the MSI files detected during monitoring to FoundFilesFilePath. Returns without
        /// writing when the waiting form is not in the pool, because its model does the path
        /// conversion.
        /// </summary>
        private void SaveFoundFileXml()
        {

            var form = Pools.Wrappers[FormName.WaitingForUserAction] as WaitingForUserActionWrapper;
            if (form == null)
            {
                return;
            }

            // Only entries flagged IsAddedDuringMonitoring are written; other detected entries are
            // left out of the file.
            var file = new DispatchedObservableCollection<MonitoringFile>();
            foreach (var item in ApplicationWrapper.DetectedMsi)
            {
                if (item.IsAddedDuringMonitoring)
                {
                    file.Add(item);
                }
            }
            // The serializer is built from the collection's runtime type, so the XML root is a
            // DispatchedObservableCollection of MonitoringFile.
            var serializer = new XmlSerializer(file.GetType());
            string dir = GeneralConfiguration.GetPersistDir();
            string path = GeneralConfiguration.FoundFilesFilePath;

            if (!ZlpIOHelper.DirectoryExists(dir))
            {
                ZlpIOHelper.CreateDirectory(dir);
            }

            // The old file is deleted first because the handle below is opened with CreateNew,
            // which fails when the file already exists.
            if (ZlpIOHelper.FileExists(path))
            {
                ZlpIOHelper.DeleteFile(path);
            }
            // Paths are made relative before writing and absolute again afterwards, so the file
            // stores relative paths while the items in memory end with absolute ones.
            form.WaitingForUserActionModel.MakeRelativePath(ref file);
            var fileInfo = new ZlpFileInfo(path);
            // A native handle is created through the long-path library and wrapped in a FileStream
            // for the serializer. Disposing both closes the file before the paths are converted
            // back.
            using (var fileHandle = fileInfo.CreateHandle(
                CreationDisposition.CreateNew,
                FileAccess.GenericWrite,
                FileShare.Read))
            using (var stream = new FileStream(fileHandle, System.IO.FileAccess.ReadWrite))
            {
                serializer.Serialize(stream, file);
            }

            form.WaitingForUserActionModel.MakeAbsolutePath(ref file);
        }

        /// <summary>
        /// Saves the project to DiffFileLocation and records the result in isSaved, which
        /// BuildPackage checks before building. When CheckForInstallDir returns false nothing is
        /// saved and isSaved stays false.
        /// </summary>
        private void SavePackage(object args)
        {
            // Both flags are reset at the start, so a read-only state from an earlier attempt is
            // cleared when this save gets through.
            isSaved = false;
            mgpIsReadOnly = false;

            if (ApplicationWrapper.CheckForInstallDir())
            {
                try
                {
                    SerializeDifModel(GeneralConfiguration.DiffFileLocation);
                }
                catch (System.ComponentModel.Win32Exception win32Ex)
                {
                    //catch exception "Access is denied" 
                    if (win32Ex.NativeErrorCode == 5)
                    {
                        // Access denied marks the project read-only and refreshes the title;
                        // BuildPackage then refuses to build until a later save succeeds. Any
                        // other Win32 error is rethrown.
                        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("createmsi_gbCantCreateMSIPath"), Messages.GetText("ProjectFileReadOnly"));
                        mgpIsReadOnly = true;
                        OnPropertyChanged("WindowTitle");
                        return;
                    }
                    throw;
                }

                // The permissions-tab choice is copied into the profile, and the found-files list
                // is written, only after the project file was saved without error.
                ProfileConfiguration.CurrentProfile.ApplyToMsiType = PermissionsTabWrapper.SelectedApplyToMsi;
                
                SaveFoundFileXml();

                isSaved = true;
                // Clearing IsChanged and raising WindowTitle lets the title reflect the saved
                // state.
                DiffFile.IsChanged = false;
                OnPropertyChanged("WindowTitle");
            }
        }

        /// <summary>
        /// Writes the project model to a path picked in a dialog. DiffFileLocation, IsChanged and
        /// isSaved are not touched, so the screen keeps working on the earlier project file.
        /// </summary>
        private void SavePackageAs(object args)
        {
            if (ApplicationWrapper.CheckForInstallDir())
            {
                // The dialog starts in the snapshot folder when no project location is set,
                // otherwise at the current project location.
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog { Filter = "Project files|*.xml", 
                    CheckFileExists = false,
                    InitialDirectory = string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder : GeneralConfiguration.DiffFileLocation
                };

                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    SerializeDifModel(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Serializes diffModel as a DiffFile with TSerializer. Errors from the write are not
        /// caught here; SavePackage handles access denied.
        /// </summary>
        private void SerializeDifModel(string savePath)
        {
            var tSer = new TSerializer<DiffFile>();
            tSer.Save(diffModel, savePath);
        }

        /// <summary>
        /// Reads the ScanForMsm option from the profile settings wrapper. A missing wrapper or any
        /// exception gives false, and the exception is logged, so a failure skips the MSM scan
        /// rather than stopping the build.
        /// </summary>
        private bool IsScanForMsmEnabled()
        {
            try
            {
                var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
                if (wrapper != null)
                {
                    return wrapper.ScanForMsm;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Callback handed to MsmChecker.CheckForMsm. It shows the merge-module form only when
        /// MsmWrapper holds found items, then acts on the button flags read after Pools.Show
        /// returns.
        /// </summary>
        private void ShowMsmWindow()
        {
            if (MsmWrapper.MsmItems.Count > 0)
            {
                Pools.Show(FormName.Msm);

                // Disable turns the scan off in the profile settings and persists it, so
                // IsScanForMsmEnabled returns false on later builds.
                if (MsmWrapper.DisableClicked)
                {
                    var profileSettings = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
                    if (profileSettings != null)
                    {
                        profileSettings.ScanForMsm = false;
                        profileSettings.Persist();
                    }
                }
                else if (MsmWrapper.ApplyClicked)
                {
                    // Apply rebuilds the selection from scratch. Each enabled item becomes
                    // PoolPath plus a backslash plus Name, e.g. PoolPath C:\Pool and Name a.msm
                    // give C:\Pool\a.msm.
                    MsmApply.SelectedMsmItems.Msms.Clear();
                    foreach (FoundMsmItem msm in MsmWrapper.MsmItems)
                    {
                        if (msm.IsEnabled == true)
                        {
                            MsmApply.SelectedMsmItems.Msms.Add(msm.PoolPath + @"\" + msm.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Callback handed to LicenseChecker.CheckLicense. When the licence form is set to show on
        /// start it is always shown. Otherwise it appears only for an unlicensed copy with at least
        /// one included-item count over its limit, and in the other case IsCancel is set to false.
        /// </summary>
        private void ShowLicenseWindow()
        {
            if (LicenseFormWrapper.IsShowingOnStart == false)
            {
                var licenseForm = Pools.GetWrapper(FormName.LicenseForm) as LicenseFormWrapper;
                // Without the licence wrapper in the pool nothing is shown and IsCancel is left
                // unchanged.
                if (licenseForm == null)
                {
                    return;
                }

                if (!TordadexLicense.Details.IsLicensed &&
                    (licenseForm.IncludedFilesOverLimit || licenseForm.IncludedRegistriesOverLimit ||
                     licenseForm.IncludedShortcutsOverLimit || licenseForm.IncludedPermissionsOverLimit
                     || licenseForm.IncludedMsmOverLimit))
                {
                    Pools.Show(FormName.LicenseForm);
                }
                else
                {
                    LicenseFormWrapper.IsCancel = false;
                }
            }
            else
            {
                Pools.Show(FormName.LicenseForm);
            }

        }

        /// <summary>
        /// Starts the elapsed-time ticker that feeds ProgressTime during a build. It measures from
        /// GeneralConfiguration.ProccesStartTime, which BuildPackage sets just before calling this.
        /// </summary>
        private void ProgressTimeChanging()
        {
            // A previous ticker that has neither completed nor been cancelled is waited on before
            // TokenSource is replaced, so only one ticker writes ProgressTime at a time.
            if (ProgressTimeTask != null &&
                ProgressTimeTask.Status != TaskStatus.RanToCompletion &&
                ProgressTimeTask.Status != TaskStatus.Canceled)
            {
                ProgressTimeTask.Wait();
            }

            TokenSource = new CancellationTokenSource();
            CancellationToken ct = TokenSource.Token;
            ProgressTimeTask = new Task(() =>
                {
                    ct.ThrowIfCancellationRequested();

                    while (true)
                    {
                        TimeSpan span = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
                        // Hours appear only when non-zero, and each part is two invariant digits:
                        // 1 h 5 min 9 s gives 01:05:09, and 0 h 5 min 9 s gives 05:09.
                        // TimeSpan.Hours runs 0 to 23, so whole days are not shown.
                        ProgressTime = (span.Hours == 0 ? string.Empty : span.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":")
                            + span.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":"
                            + span.Seconds.ToString("D2", CultureInfo.InvariantCulture);
                        // The loop ends only through TokenSource cancellation, checked on each
                        // pass after ProgressTime is updated. The 500 ms sleep keeps the seconds
                        // display current without busy looping.
                        if (ct.IsCancellationRequested)
                        {
                            return;
                        }
                        Thread.Sleep(500);
                    }

                }, ct);
            // The task is created cold and started here, so TokenSource and ProgressTimeTask are
            // both assigned before the loop runs.
            ProgressTimeTask.Start();
        }

        /// <summary>
        /// Entry point of the build command. The steps run in order: normalize the output path,
        /// select the first tab and clear the log, locate and save the project, and start the
        /// timer. It then branches to App-V, App-V 5 or MSI/MST building.
        /// </summary>
        private void BuildPackage(object args)
        {
            if (ApplicationWrapper != null && !string.IsNullOrWhiteSpace(ApplicationWrapper.MsiFilePath))
            {
                // A bare file name with no backslash is placed next to the project file. It gets
                // .msi unless it already ends in .msi, .wsi, .cab or .msm: with project
                // C:\Proj\p.xml, App becomes C:\Proj\App.msi and App.cab becomes C:\Proj\App.cab.
                if (ApplicationWrapper.MsiFilePath.Contains('\\') == false)
                {
                    string msiFilePath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation).TrimEnd('\\') + "\\" + ApplicationWrapper.MsiFilePath;
                    string[] lstExt = { ".msi", ".wsi", ".cab", ".msm" };
                    if (!lstExt.Any(ext => msiFilePath.EndsWith(ext, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        msiFilePath += ".msi";
                    }
                    ApplicationWrapper.MsiFilePath = msiFilePath;
                }
            }
            MainTabControlSelectedIndex = 0;

            ApplicationWrapper.IsPackageCreationTabSelected = true;
            LogCreateMSI.Clear();

            // A project path that no longer exists is retried under PackageFolder in a folder
            // named after the file, so p.xml becomes PackageFolder\p\p.xml. If that is also
            // missing, the build stops with a log error.
            if (!ZlpIOHelper.FileExists(GeneralConfiguration.DiffFileLocation))
            {
                GeneralConfiguration.DiffFileLocation = ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, FileSystemHelper.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation), ZlpPathHelper.GetFileNameFromFilePath(GeneralConfiguration.DiffFileLocation));

            }

            if (!(ZlpIOHelper.FileExists(GeneralConfiguration.DiffFileLocation)))
            {
                LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Error, "Couldn't find file:" + GeneralConfiguration.DiffFileLocation, string.Empty));
                return;
            }
            // A project found read-only by an earlier save blocks the build before another save is
            // tried.
            if (mgpIsReadOnly)
            {
                LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Error, Messages.GetText("ReadOnlyMGPFileInfo"), string.Empty));
                return;
            }
            // The project is saved before every build. A failed or skipped save leaves isSaved
            // false and ends the command here.
            SavePackage(null);

            if (!isSaved)
            {
                return;
            }
            GeneralConfiguration.ProccesStartTime = DateTime.Now;
            ProgressTimeChanging();
            CreatePackageIsRunning = true;
           
            // App-V packaging bypasses the MSI path: it starts the external tool or logs that it
            // is missing, then clears the running flag right away and returns.
            if (ApplicationWrapper.IsAppvChecked)
            {
                if (AppvTool.Instance.IsAvailible)
                {
                    if (string.IsNullOrEmpty(ApplicationWrapper.AppvAssertDir))
                    {
                        LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Error, "The Assert Dir is not set.", string.Empty));
                        CreatePackageIsRunning = false;
                        return;
                    }
                    AppvTool.Instance.Start(ApplicationWrapper.AppvAssertDir, ApplicationWrapper.AppvPackageFolder, ApplicationWrapper.AppvPackageName);
                }
                else
                {
                    LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Error, "App-V Generator is not installed.", string.Empty));
                }

                CreatePackageIsRunning = false;
                return;
            }


            GeneralConfiguration.MsiCodePageConflict = false;
            // Product and upgrade codes are generated before the profile check, so they are set
            // even when the build stops for the profile.
            ApplicationWrapper.GenerateProductCodeAndUpgradeCode();

            // A SelectedProfile of -1 stops the build with no log entry.
            if (ApplicationWrapper.SelectedProfile == -1)
            {
                CreatePackageIsRunning = false;                
                return;
            }
            // The locked-file list form is shown before any file info is read. If CopyCancelsed is
            // set afterwards, the build is aborted.
            Pools.Show(FormName.LockedFileList);

            if (LockedFileListWrapper.CopyCancelsed)
            {
                CreatePackageIsRunning = false;
                return;
            }


            SetVisibility(null, true, false);
            UpdateIsCheckedForShortcut();
            // InclFileInfo and ExclFileInfo are refreshed from the model's local drives on each
            // build, after shortcut flags are updated.
            InclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Include);
            ExclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Exclude);

            if (ApplicationWrapper.IsAppv5Checked)
            {
                // The App-V 5 target path gets .appv appended when its extension differs, e.g. Pkg
                // becomes Pkg.appv.
                string appv5Path = ZlpPathHelper.Combine(GeneralConfiguration.AppVGenerator.Appv5PackageFolder, GeneralConfiguration.AppVGenerator.Appv5PackageName);
                if (!string.Equals(ZlpPathHelper.GetExtension(appv5Path), ".appv"))
                {
                    appv5Path += ".appv";
                }

                // The App-V 5 worker waits on the same licence step as the MSI build.
                CheckForLicenseResetEventNewDesign.Reset();
                LicenseChecker.CheckLicense(ShowLicenseWindow);
                DataModels.AppV5Maker.BuildAppV5
                    (
                        diffModel,
                        appv5Path,
                        PackageContextManager.Instance.GetContext()
                    );

            }
            else
            {
                // The MSM selection is cleared on every MSI/MST build, so an earlier build's
                // selection does not carry over unless ShowMsmWindow fills it again.
                MsmApply.SelectedMsmItems.Reset();
                if (IsScanForMsmEnabled())
                {
                    //reset the event so that the method waits
                    CheckForMsmResetEventNewDesign.Reset();
                    MsmChecker.CheckForMsm(ShowMsmWindow);
                }

                var msg = new CommonLog(FormName.CreateMSI, LogType.Info, Messages.GetText("LicenseChecking"), string.Empty);
                LogCreateMSI.Insert(0, msg);

                //reset the event so that the method waits
                CheckForLicenseResetEventNewDesign.Reset();
                LicenseChecker.CheckLicense(ShowLicenseWindow);

                // Only this branch dispatches the MSI or MST build; the App-V 5 branch builds
                // through AppV5Maker instead.
                StartCreatePackage();
            }
        }

        

        /// <summary>
        /// Only requests cancellation. A log entry is added and the pool's background worker, when
        /// busy, is asked to stop; CreatePackageIsRunning and the timer are not changed here.
        /// </summary>
        private void CancelBuildPackage(object args)
        {
            CommonLog log = new CommonLog(FormName.CreateMSI, LogType.Info, Messages.GetText("CANCELLATION_PENDING"), string.Empty);
            LogCreateMSI.Insert(0, log);
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Opens the built package in an editor, or the MST when MST output is checked. The
        /// registered MSI editor tool is tried first. Otherwise the .msi file association is
        /// followed: the default value of HKCR\.msi names a class key whose shell verbs MSI Editor
        /// and then edit are tried in that order.
        /// </summary>
        private void OpenMsiEditorPackage(object args)
        {
            string path = ApplicationWrapper.MsiFilePath;
            if (ApplicationWrapper.IsMstChecked)
            {
                path = ApplicationWrapper.MstFilePath;
            }

            if (MsiEditorTool.Instance.IsAvailible)
            {
                MsiEditorTool.Instance.Start(path);
                return;
            }

            object subkeyValue = null;
            var rootRegistryKey = Registry.ClassesRoot.OpenSubKey(".msi");
            // Any missing key or value along the chain returns with no message. The warning
            // appears only when the chain reaches shell but neither verb launches.
            if (rootRegistryKey == null)
            {
                return;
            }
            subkeyValue = rootRegistryKey.GetValue(string.Empty);
            if (subkeyValue == null)
            {
                return;
            }

            var keyForOpen = Registry.ClassesRoot.OpenSubKey(subkeyValue.ToString());
            if (keyForOpen == null)
            {
                return;
            }

            var shell = keyForOpen.OpenSubKey("shell");
            if (shell == null)
            {
                return;
            }

            #region Msi editor
            var msiEditor = shell.OpenSubKey("MSI Editor");
            if (msiEditor != null)
            {
                if (EditPackage(ReadCommandFromVerb(msiEditor), path))
                {
                    return;
                }
            }
            #endregion

            #region Edit
            var edit = shell.OpenSubKey("edit");
            if (edit != null)
            {
                if (EditPackage(ReadCommandFromVerb(edit), path))
                {
                    return;
                }
            }
            #endregion

            MsgBoxWPFWrapper.ShowMessage("Warning", "There is no application installed on your computer that can open package for editing.");
        }

        /// <summary>
        /// Launches the executable named in a verb's command line, with the package path as its
        /// only quoted argument. The executable is the text between the first pair of double
        /// quotes, so "C:\Tools\ed.exe" "%1" gives C:\Tools\ed.exe. An unquoted command line has no
        /// second part, the indexing throws, and the catch returns false, as it does when the start
        /// fails.
        /// </summary>
        private bool EditPackage(string commandLine, string pathForOpen)
        {
            if (string.IsNullOrEmpty(commandLine))
            {
                return false;
            }

            try
            {
                var exeParts = commandLine.Split(new[] { '"' });
                var exeBin = exeParts[1];

                if (ZlpIOHelper.FileExists(exeBin))
                {
                    // The rest of the registered command line, including its placeholder, is
                    // ignored. The process runs directly without the shell, in the editor's
                    // folder.
                    var cmdLaunchProcess = new Process
                        {
                            StartInfo =
                                {
                                    FileName = exeBin,
                                    Arguments = string.Format("\"{0}\"", pathForOpen),
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    WorkingDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(exeBin)
                                }
                        };
                    cmdLaunchProcess.Start();
                    Log.Info(string.Format("Run MSI Editor from {0} for path {1}", exeBin, pathForOpen));
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Returns the default value of the verb's command subkey, or an empty string when the
        /// subkey or value is missing, which EditPackage treats as not launched.
        /// </summary>
        private string ReadCommandFromVerb(RegistryKey key)
        {
            var cmd = key.OpenSubKey("command");
            if (cmd == null)
            {
                return string.Empty;
            }

            var defVal = cmd.GetValue(string.Empty);
            if (defVal != null)
            {
                return defVal.ToString();
            }
            return string.Empty;
        }

        private void Option(object args)
        {
            Pools.Show(FormName.Configuration_v3_0);
        }

        /// <summary>
        /// Looks up a help-menu entry by id in the configuration section. A missing entry or an
        /// empty Uri gives an empty string, which is passed to ShowUrl as is.
        /// </summary>
        private string LoadUriFromConfig(string itemId)
        {
            var section = HelpMenuConfiguration.GetSection();
            HelpMenuItemElement element = section.Items[itemId];
            return element != null && !string.IsNullOrEmpty(element.Uri) ? element.Uri : string.Empty;
        }

        /// <summary>
        /// The help-menu commands below differ only in the configuration id they pass;
        /// DownloadNewVersion reads its address from GeneralConfiguration instead.
        /// </summary>
        private void ProductPage(object args)
        {
            ShowUrl(LoadUriFromConfig("ProductPage"));
        }

        private void EmailToSupport(object args)
        {
            ShowUrl(LoadUriFromConfig("SupportEmail"));
        }

        private void BuyNow(object args)
        {
            ShowUrl(LoadUriFromConfig("BuyNow"));
        }

        private void FullEvaluation(object args)
        {
            ShowUrl(LoadUriFromConfig("FullEvaluation"));
        }

        private void GettingStartedGuide(object args)
        {
            ShowUrl(LoadUriFromConfig("StartedGuid"));
        }

        private void LicenseAgreement(object args)
        {
            ShowUrl(LoadUriFromConfig("License"));
        }

        private void ApsOpen(object args)
        {
            ShowUrl(LoadUriFromConfig("APSShortcut"));
        }

        private void SupportForum(object args)
        {
            ShowUrl(LoadUriFromConfig("SupportForum"));
        }

        private void DownloadNewVersion(object args)
        {
            ShowUrl(GeneralConfiguration.DownloadProductUrl);
        }

        private void About(object args)
        {
            Pools.ShowDialog(FormName.AboutBox);
        }

        /// <summary>
        /// Opens the popup passed as the command parameter; any other parameter is ignored.
        /// </summary>
        private void FilterOpen(object args)
        {
            var popup = args as System.Windows.Controls.Primitives.Popup;
            if (popup != null)
            {
                popup.IsOpen = true;
            }
        }

        /// <summary>
        /// Checks an output path before building. Each failure is raised as an exception whose
        /// message becomes an error entry in LogCreateMSI; CreatePackageIsRunning is then cleared
        /// and false is returned. The exceptions in these checks are thrown only for the Msi and
        /// Mst package types.
        /// </summary>
        private bool IsPathValid(string path)
        {
            try
            {
                // Characters from Path.GetInvalidPathChars, and also '?', count as invalid.
                if (path.Any(ch => Path.GetInvalidPathChars().Contains(ch) || ch == '?'))
                {
                    if (GeneralConfiguration.PackageType == PackageType.Msi)
                    {
                        throw new ArgumentException("Path to MSI is invalid");
                    }
                    if (GeneralConfiguration.PackageType == PackageType.Mst)
                    {
                        throw new ArgumentException("Path to MST is invalid");
                    }
                }

                string dirName = ZlpPathHelper.GetDirectoryPathNameFromFilePath(path);                
              
                // A path with no folder part is resolved against the project file's folder into
                // MsiFileName. A folder that does not exist is created, so this check can create
                // the output folder.
                if (string.IsNullOrEmpty(dirName))
                {
                    GeneralConfiguration.MsiFileName = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) + @"\" + path;
                }
                else if (!ZlpIOHelper.DirectoryExists(dirName))
                {
                    ZlpIOHelper.CreateDirectory(dirName);
                }

                // An empty file name part is rejected.
                string fileName = FileSystemHelper.GetFileNameWithoutExtension(path);
                if (string.IsNullOrEmpty(fileName))
                {
                    if (GeneralConfiguration.PackageType == PackageType.Msi)
                    {
                        throw new ArgumentException("Path to MSI is invalid");
                    }
                    if (GeneralConfiguration.PackageType == PackageType.Mst)
                    {
                        throw new ArgumentException("Path to MST is invalid");
                    }
                }

                // An existing output file must open for exclusive read/write; otherwise it counts
                // as locked and the build stops.
                if (ZlpIOHelper.FileExists(path) && IsMsiMstLocked(path))
                {
                    if (GeneralConfiguration.PackageType == PackageType.Msi)
                    {
                        throw new Exception("MSI file is Locked");
                    }
                    if (GeneralConfiguration.PackageType == PackageType.Mst)
                    {
                        throw new Exception("MST file is Locked");
                    }
                }


            }
            catch (Exception ex)
            {
                LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Error, ex.Message, string.Empty));
                CreatePackageIsRunning = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the install folder and builds by package type. Msi and Wsi go to MsiMaker with all
        /// project properties. Mst goes to MstMaker once the base MSI has been resolved and
        /// checked.
        /// </summary>
        private void StartCreatePackage()
        {
            GeneralConfiguration.InstallDir = ApplicationWrapper.SelectedInstallDir;

            if (GeneralConfiguration.PackageType == PackageType.Msi || GeneralConfiguration.PackageType == PackageType.Wsi)
            {
                GeneralConfiguration.MsiFileName = ApplicationWrapper.MsiFilePath;
                if (!IsPathValid(GeneralConfiguration.MsiFileName))
                {
                    return;
                }

                Dictionary<string, string> propertyList = GetPropertyList();
                MsiMaker.BuildMsi(propertyList);
            }

            if (GeneralConfiguration.PackageType == PackageType.Mst)
            {
                GeneralConfiguration.MsiFileName = ApplicationWrapper.MstFilePath;
                string msiFilePath;
                string mstFilePath = null;

                // When monitoring detected MSI files, the selected one supplies the base MSI from
                // its temp copy, plus its log's temp path when it has a log. Otherwise the
                // configured vendor MSI is the base.
                MonitoringFile monFile = ApplicationWrapper.DetectedMsi.Any() ? ApplicationWrapper.DetectedMsi[ApplicationWrapper.SelectedDetectedMsi] : null;
                if (monFile != null)
                {
                    msiFilePath = monFile.FoundMsiFile.TempPath;
                    if (monFile.HasLog)
                    {
                        mstFilePath = monFile.FoundLogFile.TempPath;
                    }
                }
                else
                {
                    msiFilePath = GeneralConfiguration.VendorMsiFileName;
                }

                // The configured vendor MSI must be set and readable under shared read access,
                // even when a detected MSI will be the base.
                if (string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName))
                {
                    LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Error, "Basic MSI is not set", string.Empty));
                    CreatePackageIsRunning = false;
                    return;
                }
                if (IsMsiMstLocked(GeneralConfiguration.VendorMsiFileName, true))
                {
                    LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Error, "Basic MSI is locked", string.Empty));
                    CreatePackageIsRunning = false;
                    return;
                }

                if (!IsPathValid(GeneralConfiguration.MsiFileName))
                {
                    return;
                }

                // VendorMsiFileName is overwritten with the chosen base only after the checks
                // pass. Its file name then selects which vendor-specific properties
                // GetPropertyList keeps.
                GeneralConfiguration.VendorMsiFileName = msiFilePath;
                Dictionary<string, string> propertyList = GetPropertyList(ZlpPathHelper.GetFileNameFromFilePath(GeneralConfiguration.VendorMsiFileName));

                // Product identity and disabled features are copied from the current vendor MSI
                // info into global configuration before MstMaker runs.
                GeneralConfiguration.CurrentMstProductInfo = new GeneralConfiguration.MstProductInfo()
                {
                    Manufacturer = ApplicationWrapper.CurrentVendorMsiInfo.Manufacturer,
                    ProductLanguage = ApplicationWrapper.CurrentVendorMsiInfo.ProductLanguage,
                    ProductName = ApplicationWrapper.CurrentVendorMsiInfo.ProductName,
                    ProductVersion = ApplicationWrapper.CurrentVendorMsiInfo.ProductVersion,
                    ProductCode = ApplicationWrapper.CurrentVendorMsiInfo.ProductCode,
                    UpgradeCode = ApplicationWrapper.CurrentVendorMsiInfo.UpgradeCode
                };

                GeneralConfiguration.Temp.DisabledFeatures = new HashSet<string>(ApplicationWrapper.CurrentVendorMsiInfo.DisabledFeatures);
                MstMaker.BuildMst(msiFilePath, ApplicationWrapper.MstFilePath, mstFilePath, propertyList);
            }
        }

        /// <summary>
        /// Reports whether a file cannot be opened. By default it needs read/write with no sharing,
        /// so any other open handle counts as a lock; with readOnly it needs read access and lets
        /// others read. Any exception, including a missing file or access denied, returns true.
        /// </summary>
        private bool IsMsiMstLocked(string path, bool readOnly = false)
        {
            try
            {
                var fileHandle = ZlpIOHelper.CreateFileHandle(path,
                                                                CreationDisposition.OpenExisting,
                                                                readOnly
                                                                    ? FileAccess.GenericRead
                                                                    : (FileAccess.GenericRead | FileAccess.GenericWrite),
                                                                readOnly ? FileShare.Read : FileShare.None);

                // The handle is only a probe: wrapping it in a FileStream and disposing that
                // closes it at once.
                using (var fs = new FileStream(fileHandle, readOnly ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite))
                {
                    fs.Close();
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the name-to-value map of project properties for a build. Properties with an empty
        /// name are skipped. VendorMSI-type properties are kept only when their MSI matches
        /// vendorMSIName ignoring case; a null name is treated as empty. A later property with the
        /// same name overwrites an earlier one.
        /// </summary>
        private Dictionary<string, string> GetPropertyList(string vendorMSIName = null)
        {
            if (vendorMSIName == null)
            {
                vendorMSIName = string.Empty;
            }

            var properties = new Dictionary<string, string>();

            foreach (var prop in diffModel.AppSettings.Properties)
            {
                if (!string.IsNullOrEmpty(prop.Name) &&
                    (prop.Type != PropertyFound.PropertyFoundType.VendorMSI ||
                     prop.MSI.Equals(vendorMSIName, StringComparison.OrdinalIgnoreCase)))
                {
                    properties[prop.Name] = prop.Value;
                }
            }

            return properties;
        }

        /// <summary>
        /// Collects the checked modified properties of a monitored file after calling
        /// LoadProperties(false). For duplicate names the first checked entry wins, and a null file
        /// gives an empty map.
        /// </summary>
        private Dictionary<string, string> GetProperties(MonitoringFile monFile)
        {
            var properties = new Dictionary<string, string>();
            if (monFile != null)
            {
                monFile.LoadProperties(false);
                foreach (var prop in monFile.ModifiedProperties)
                {
                    if (prop.IsChecked && !properties.ContainsKey(prop.Name))
                    {
                        properties.Add(prop.Name, prop.NewValue);
                    }
                }
            }
            return properties;
        }

        #endregion
    }
}
