/*
 * Backs the start screen from which the user creates a package, opens an existing project, takes a
 * snapshot or compares snapshots; hovering over an option sets Info to a key naming it. Each
 * action shows another form through Pools and then hides this window, so Pools holds the only live
 * window instances. Opening a project follows a fixed order: claim the file with
 * TrySetDiffFileMutex, store the path in GeneralConfiguration.DiffFileLocation, show CreateMSINew,
 * then record the path in the recent-projects list. That list is kept in
 * GeneralConfiguration.LastTenSnaps as semicolon-separated paths, oldest first, and mirrored
 * newest first into SnapShotList for the combo box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots;
using Microsoft.Win32;
using MSIGeneratorWPF.Utils;
using ZetaLongPaths;
using SnapshotManager = BusinessLayer.Snapshots.Snapshots.SnapshotManager;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class SelectModeNewWrapper : BasicWrapper
    {
        #region Commands

        /// <summary>
        /// Every command getter here builds a new BaseCommand on each read, binding the button to
        /// one of the private handlers below.
        /// </summary>
        public System.Windows.Input.ICommand SelectModeNewFormIsLoadedCommand
        {
            get { return new BaseCommand(SelectModeNewFormIsLoaded); }
        }

        public System.Windows.Input.ICommand DownLoadNewVersionCommand
        {
            get { return new BaseCommand(DownLoadNewVersion); }
        }

        public System.Windows.Input.ICommand ClosePoolCommand
        {
            get { return new BaseCommand(ClosePool); }
        }

        public System.Windows.Input.ICommand MsiGeneratorInfoCommand
        {
            get { return new BaseCommand(MsiGeneratorInfo); }
        }

        public System.Windows.Input.ICommand CreatePackageInfoCommand
        {
            get { return new BaseCommand(CreatePackageInfo); }
        }

        public System.Windows.Input.ICommand EditPackageInfoCommand
        {
            get { return new BaseCommand(EditPackageInfo); }
        }

        public System.Windows.Input.ICommand CreateSnapshotInfoCommand
        {
            get { return new BaseCommand(CreateSnapshotInfo); }
        }

        public System.Windows.Input.ICommand CompareSnapshotsInfoCommand
        {
            get { return new BaseCommand(CompareSnapshotsInfo); }
        }

        public System.Windows.Input.ICommand CreatePackageCommand
        {
            get { return new BaseCommand(CreatePackage); }
        }

        public System.Windows.Input.ICommand EditPackageCommand
        {
            get { return new BaseCommand(EditPackage); }
        }

        public System.Windows.Input.ICommand EditPackageFromComboBoxCommand
        {
            get { return new BaseCommand(EditPackageFromComboBox); }
        }

        public System.Windows.Input.ICommand CreateSnapshotCommand
        {
            get { return new BaseCommand(CreateSnapshot); }
        }

        public System.Windows.Input.ICommand CompareSnapshotsCommand
        {
            get { return new BaseCommand(CompareSnapshots); }
        }

        #endregion

        #region Public

        public string NewVersionString
        {
            get { return GeneralConfiguration.NewVersionString; }
        }

        /// <summary>
        /// Flag determinies if new version of MSI Generator is available, or not 
        /// </summary>
        public bool IsNewVersionAvailable
        {
            get { return GeneralConfiguration.IsNewVersionAvailable; }
        }

        /// <summary>
        /// Gets or sets the snap shot list.
        /// </summary>
        /// <value>The snap shot list.</value>
        public DispatchedObservableCollection<ZlpFileInfo> SnapShotList
        {
            get { return this.snapShotList; }
            set
            {
                // The setter always raises the change notification, so it is meant to receive a
                // whole new collection, as UpdateSnapList does, rather than to be edited in place.
                snapShotList = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SnapShotList"));
            }
        }

        #endregion

        #region Notifying properties

        /// <summary>
        /// Holds a key naming the hovered option, not display text; the five hover commands each
        /// set one of these names.
        /// </summary>
        private string info = "MsiGeneratorInfo";

        /// <summary>
        /// Info property.
        /// </summary>
        public string Info
        {
            get { return this.info; }
            set
            {
                // Raises the notification only on a real change, so repeated hovers over the same
                // option do not refresh the panel.
                if (value != this.info)
                {
                    this.info = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("Info"));
                }
            }
        }

        /// <summary>
        /// Flag determines, is InfoPanel expanded or collapsed.
        /// </summary>
        public bool IsExpandedInfoPanel
        {
            get { return GeneralConfiguration.IsExpandedInfoPanel; }
            set
            {
                if (value != GeneralConfiguration.IsExpandedInfoPanel)
                {
                    // The new state is written to the per-user configuration at once, so it
                    // survives a restart without any explicit save elsewhere.
                    GeneralConfiguration.IsExpandedInfoPanel = value;
                    GeneralConfiguration.SavePerUserConfig();
                    OnPropertyChanged("IsExpandedInfoPanel");
                }
            }
        }

        /// <summary>
        /// Called at the start of EditPackage (both overloads), CreateSnapshot and
        /// CompareSnapshots, but not of CreatePackage. Releases CreatePackageMutex when one exists
        /// and removes the MsiGenStartup value from the current user's RunOnce key.
        /// </summary>
        public void RemoveRunOnceKey()
        {
            if (GeneralConfiguration.CreatePackageMutex != null)
            {
                GeneralConfiguration.CreatePackageMutex.Close();
            }

            // The key is opened writable because DeleteValue needs write access; OpenSubKey
            // returns null when the key is absent, which the check below allows for.
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true);
            if (regKey != null && regKey.GetValueNames().Contains("MsiGenStartup"))
            {
                regKey.DeleteValue("MsiGenStartup");
            }
        }

        #endregion

        #region Edit

        public void EditPackage(string msiGenProjectPath)
        {
            // When the path is reported as already open, nothing is changed: the RunOnce value
            // stays and DiffFileLocation is not set. The screen is shown first because this public
            // overload can be reached while the window is hidden.
            if (!GeneralConfiguration.TrySetDiffFileMutex(msiGenProjectPath))
            {
                Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath);
                Pools.Show(FormName.SelectModeNew);
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), string.Format(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath));
                return;
            }
            this.RemoveRunOnceKey();
            GeneralConfiguration.DiffFileLocation = msiGenProjectPath;
            Pools.Show(FormName.CreateMSINew);

            // Pools.Forms is indexed directly, so the SelectModeNew form must already be
            // registered in the pool before any of these handlers run.
            Window selectModeNew = Pools.Forms[FormName.SelectModeNew];
            selectModeNew.Hide();

            this.UpdateDataAfterOpenCreateMsiForm(msiGenProjectPath);
        }

        #endregion

        #region Update


        /// <summary>
        /// Moves fullPath to the end of the recent list. Example: stored "a;b;c" with fullPath "b"
        /// becomes "a;c;b"; with a new path "d" it becomes "a;b;c;d". Stored paths whose files no
        /// longer exist are dropped on every call, while fullPath itself is added without an
        /// existence check.
        /// </summary>
        public void SetNewestPathOfDiffFileOnTop(string fullPath)
        {
            string lastTenSnaps = GeneralConfiguration.LastTenSnaps;

            string[] listOfSnaps = lastTenSnaps.Split(';');
            var snapFileList =
                    (from pathToTheSnapshotFile in listOfSnaps
                     where ZlpIOHelper.FileExists(pathToTheSnapshotFile)
                     select new ZlpFileInfo(pathToTheSnapshotFile)).ToList();

            // Rearange list according the last uploaded snapshot
            if (!snapFileList.Any(snapFile => snapFile.FullName == fullPath))
            {
                snapFileList.Add(new ZlpFileInfo(fullPath));
            }
            else
            {
                int index = snapFileList.IndexOf(snapFileList.FirstOrDefault(el => el.FullName == fullPath));
                snapFileList.RemoveAt(index);
                snapFileList.Add(new ZlpFileInfo(fullPath));
            }

            // Check the number of last uploaded snapshots and remove less fresh pathes
            if (snapFileList.Count > 10)
            {
                // The oldest entries sit at the front. Example: eleven entries gives
                // RemoveRange(0, 1), which keeps the ten newest.
                snapFileList.RemoveRange(0, snapFileList.Count - 10);
            }

            GeneralConfiguration.LastTenSnaps = string.Join(";", snapFileList.Select(el => el.FullName));

            // Update the JumpList
            if (GeneralConfiguration.UpdateJumpList(System.Reflection.Assembly.GetEntryAssembly().Location))
            {
                Log.Info(Messages.GetText("JumpListUpdated"));
            }
            else
            {
                Log.Error(Messages.GetText("JumpListError"));
            }

            GeneralConfiguration.SavePerUserConfig();
        }

        #endregion 

        /// <summary>
        /// Runs on every visibility change but acts only when the window becomes visible. It resets
        /// snapshot progress, reloads the recent list from configuration and clears the
        /// package-type flag each time the screen returns.
        /// </summary>
        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            bool visible = (bool)args.NewValue;
            if (!visible)
            {
                return;
            }

            SnapshotConfiguration.ProgressState.Reset();

            this.UpdateSnapList();

            GeneralConfiguration.FillPackageTypeInWaitingForUserForm = false;
        }

        /// <summary>
        /// When an earlier open failed with access denied, the stored path is reported and the flag
        /// cleared before the open dialog is offered again. The cast to object selects the dialog
        /// overload instead of EditPackage(string).
        /// </summary>
        void SelectModeNewFormIsLoaded(object args)
        {
            if (GeneralConfiguration.IsAccessDenied)
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FailedToOpenFile"), string.Format("{0}: {1}", Messages.GetText("FailedToOpenFile"), GeneralConfiguration.PathToFileIsAccessDenied));
                GeneralConfiguration.IsAccessDenied = false;
                this.EditPackage((object)null);
            }
        }

        /// <summary>
        /// Returns only the free name, not the full path. Example: when directory\Pkg and
        /// directory\Pkg_1 exist, it returns "Pkg_2". The loop runs until a free name is found and
        /// has no upper bound on the suffix.
        /// </summary>
        public string DefaultNotExistingName(string directory, string subDirectory)
        {
            bool nameIsOk = false;
            string name = subDirectory;
            int i = 1;
            do
            {
                string path = ZlpPathHelper.Combine(directory, name);
                if (ZlpIOHelper.DirectoryExists(path))
                {
                    name = subDirectory + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    i++;
                }
                else
                {
                    nameIsOk = true;
                }
            } while (!nameIsOk);

            return name;
        }

        /// <summary>
        /// A running background job is asked to cancel, and ResetEventCancelled is set so that
        /// anything waiting on it is released, before Pools.Close shuts the forms.
        /// </summary>
        void ClosePool(object args)
        {
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
                SnapshotMaker.ResetEventCancelled.Set();
            }

            Pools.Close();
        }

        void MsiGeneratorInfo(object args)
        {
            this.Info = "MsiGeneratorInfo";
        }

        void CreatePackageInfo(object args)
        {
            this.Info = "CreatePackageInfo";
        }

        void EditPackageInfo(object args)
        {
            this.Info = "EditPackageInfo";
        }

        void CreateSnapshotInfo(object args)
        {
            this.Info = "CreateSnapshotInfo";
        }

        void CompareSnapshotsInfo(object args)
        {
            this.Info = "CompareSnapshotsInfo";
        }

        /// <summary>
        /// Only switches forms: the packaging-method form is shown and this screen hidden.
        /// </summary>
        void CreatePackage(object args)
        {
            Pools.Show(FormName.SelectPackagingMetod);

            Window selectModeNew = Pools.Forms[FormName.SelectModeNew];
            selectModeNew.Hide();
        }

        /// <summary>
        /// RemoveRunOnceKey runs before the dialog opens, so it takes effect even when the user
        /// cancels. The dialog starts in the folder of the last opened project, or in PackageFolder
        /// when none is stored, and filters for .mgp and .xml files.
        /// </summary>
        void EditPackage(object args)
        {
            this.RemoveRunOnceKey();
            var ofd = new Microsoft.Win32.OpenFileDialog
            { 
                 Filter = string.Format("{0}|*.mgp; *.xml|{1}(*.*)|*.*", Messages.GetText("PROJECT_FILES"), Messages.GetText("ALL_FILES")), 
                 CheckFileExists = true, 
                 InitialDirectory = string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
                                        ? GeneralConfiguration.PackageFolder
                                        : GeneralConfiguration.DiffFileLocation
            };

            // ShowDialog returns bool?; comparing with true treats both cancel and null as no
            // selection.
            if (ofd.ShowDialog() == true)
            {
                // Disposing OverrideCursor at the end of the using block restores the cursor on
                // every exit path, including the early returns.
                using (new OverrideCursor(System.Windows.Input.Cursors.Wait))
                {
                    string path = ofd.FileName;

                    // On failure this screen is still visible, so only the message is shown and
                    // nothing is recorded.
                    if (!GeneralConfiguration.TrySetDiffFileMutex(path))
                    {
                        Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), path);
                        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), string.Format(Messages.GetText("FILE_IS_OPENED"), path));
                        return;
                    }

                    GeneralConfiguration.DiffFileLocation = ofd.FileName;
                    Pools.Show(FormName.CreateMSINew);

                    Window selectModeNew = Pools.Forms[FormName.SelectModeNew];
                    selectModeNew.Hide();

                    this.UpdateDataAfterOpenCreateMsiForm(ofd.FileName);

                    // After UpdateDataAfterOpenCreateMsiForm only now we can get actual data from createMSiNewForm to update recent projects list 
                    CreateMSIWrapper createMsiNewWrapper = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSIWrapper;
                    if (createMsiNewWrapper == null)
                    {
                        return;
                    }
                    createMsiNewWrapper.UpdateRecentProjectsList();
                }
            }
        }

        /// <summary>
        /// Resets CreateMSINew to its home screen when that form was flagged as left in a bad
        /// state, then moves pathToFile to the newest position and reloads SnapShotList. All three
        /// open paths call it after showing CreateMSINew.
        /// </summary>
        private void UpdateDataAfterOpenCreateMsiForm(string pathToFile)
        {
            // If 'CreateMSiNew' form was left in bad state, then it's HomeScreen should be shown after opening it
            if (GeneralConfiguration.CreateMsiNewFormHasProblem)
            {
                CreateMSIWrapper createMsiWrapper = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSIWrapper;
                if (createMsiWrapper != null)
                {
                    createMsiWrapper.HomeScreen(null);
                }
            }

            this.SetNewestPathOfDiffFileOnTop(pathToFile);
            this.UpdateSnapList();
        }

        void EditPackageFromComboBox(object args)
        {
            // args is the combo box's selected index; -1 means nothing is selected, which also
            // happens when the list is replaced.
            int index = (int)args;
            if (index == -1)
            {
                return;
            }

            // Check is the file still exists, or was moved / deleted
            if (!ZlpIOHelper.FileExists(this.SnapShotList[index].FullName))
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("ProjectFileNotFoundText"));
                this.UpdateSnapList();
                return;
            }

            using (new OverrideCursor(System.Windows.Input.Cursors.Wait))
            {
                string path = SnapShotList[index].FullName;

                if (!GeneralConfiguration.TrySetDiffFileMutex(path))
                {
                    Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), path);
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), string.Format(Messages.GetText("FILE_IS_OPENED"), path));
                    // The list is rebuilt on this failure as well, before returning.
                    this.UpdateSnapList();
                    return;
                }

                GeneralConfiguration.DiffFileLocation = SnapShotList[index].FullName;
                Pools.Show(FormName.CreateMSINew);

                Window selectModeNew = Pools.Forms[FormName.SelectModeNew];
                selectModeNew.Hide();

                this.UpdateDataAfterOpenCreateMsiForm(SnapShotList[index].FullName);

                // After UpdateDataAfterOpenCreateMsiForm only now we can get actual data from createMSiNewForm to update recent projects list 
                CreateMSIWrapper createMsiNewWrapper = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSIWrapper;
                if (createMsiNewWrapper == null)
                {
                    return;
                }
                createMsiNewWrapper.UpdateRecentProjectsList();
            }
        }

        /// <summary>
        /// Names the snapshot MachineName_Year_Month_Day_Hour_Minute_Second.mgsn inside
        /// SnapShotFolderSysTracer, with unpadded parts, so 9:05:07 gives "9_5_7". PackageName and
        /// LastSysTracerSavedSnapshotPath are stored before the monitoring wrapper is looked up, so
        /// they stay set even when that lookup fails and the method returns.
        /// </summary>
        void CreateSnapshot(object args)
        {
            this.RemoveRunOnceKey();

            GeneralConfiguration.ProccesStartTime = DateTime.Now;

            string fullName = SnapshotConfiguration.SnapShotFolderSysTracer;
            GeneralConfiguration.PackageName = Environment.MachineName + "_" + string.Format("{0}_{1}_{2}_{3}_{4}_{5}", 
                DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            fullName = ZlpPathHelper.Combine(fullName, GeneralConfiguration.PackageName + ".mgsn");
            GeneralConfiguration.LastSysTracerSavedSnapshotPath = fullName;

            var installationMonitorWrapper = Pools.GetWrapper(FormName.InstallationMonitoringNew) as InstallationMonitoringNewWrapper;
            if (installationMonitorWrapper == null)
            {
                return;
            }

            GeneralConfiguration.IsSysTracer = true;

            // The completion flag is cleared before the snapshot starts, so the monitoring form
            // does not see an earlier run as finished.
            installationMonitorWrapper.IsSnapShotComplited = false;
            installationMonitorWrapper.ValidatePackageName();

            var snapshotCreator = new SnapshotFacade(installationMonitorWrapper);
            snapshotCreator.CreateSnapshot(fullName, 1, false);

            // The monitoring form is shown only after CreateSnapshot has been called on the
            // facade.
            Pools.Show(FormName.InstallationMonitoringNew);

            Window selectModeNew = Pools.Forms[FormName.SelectModeNew];
            selectModeNew.Hide();
        }

        /// <summary>
        /// Only sets SysTracer mode and moves to the waiting form; no snapshot work starts here.
        /// </summary>
        void CompareSnapshots(object args)
        {
            this.RemoveRunOnceKey();

            GeneralConfiguration.IsSysTracer = true;

            Pools.Show(FormName.WaitingForUserAction);

            Window selectModeNew = Pools.Forms[FormName.SelectModeNew];
            selectModeNew.Hide();
        }

        /// <summary>
        /// Checks is Snap1 Existing and valid.
        /// Show warning if bad Snap1 exists
        /// </summary>
        /// <returns></returns>
        public bool Snap1Existing()
        {
            // Returns true right away after cleaning the snapshot folder when snapshot1.mgsn is
            // missing or empty. Otherwise the ContinuedProcess dialog decides: true reuses the
            // existing snapshot through the external tool, null returns false, and false deletes
            // the file and returns true. A failed delete is only logged.
            var primarySnapshotPath = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn");
            if (!ZlpIOHelper.FileExists(primarySnapshotPath) || new ZlpFileInfo(primarySnapshotPath).Length <= 0)
            {
                using (new OverrideCursor(System.Windows.Input.Cursors.Wait))
                {
                    ExternalSnapshotTool.Current.CleanUp(SnapshotConfiguration.SnapShotFolder, 0);
                    return true;
                }
            }

            var sm = new SnapshotManager();

            bool? result = Pools.ShowDialog(FormName.ContinuedProcess);
            if (result.HasValue && result.Value)
            {
                ExternalSnapshotTool.Current.Use = true;
                return true;
            }
            if (!result.HasValue)
            {
                return false;
            }
            using (new OverrideCursor(System.Windows.Input.Cursors.Wait))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(primarySnapshotPath);
                }
                catch
                {
                    Log.Error("Can't delete existing snapshot: " + primarySnapshotPath);
                }
            }

            return true;
        }

        #region Private

        /// <summary>
        /// Starts empty so bindings have a collection before the first UpdateSnapList call.
        /// </summary>
        private DispatchedObservableCollection<ZlpFileInfo> snapShotList = new DispatchedObservableCollection<ZlpFileInfo>();

        /// <summary>
        /// Reads the stored recent list, keeps only paths whose files exist, and reverses it so the
        /// newest project is first. Example: "a;b;c" with b missing displays c, a.
        /// </summary>
        private void UpdateSnapList()
        {
            string lastTenSnaps = GeneralConfiguration.LastTenSnaps;

            List<ZlpFileInfo> listSnapList = (from pathToTheSnapshotFile in lastTenSnaps.Split(';') where ZlpIOHelper.FileExists(pathToTheSnapshotFile) select new ZlpFileInfo(pathToTheSnapshotFile)).ToList();
            listSnapList.Reverse();

            // A new collection is assigned through the property so the change notification fires
            // and the combo box rebinds.
            this.SnapShotList = new DispatchedObservableCollection<ZlpFileInfo>(listSnapList);
        }

        void DownLoadNewVersion(object args)
        {
            // Opens the configured download address through ShowUrl.
            ShowUrl(GeneralConfiguration.DownloadProductUrl);
        }

        #endregion
    }
}
