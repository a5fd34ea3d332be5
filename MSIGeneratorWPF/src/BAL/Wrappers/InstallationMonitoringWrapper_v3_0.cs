/*
 * Backs the WPF window that takes a system snapshot and lets the user name it. Its bindable
 * properties mostly read and write the static GeneralConfiguration and SnapshotConfiguration, so
 * values set here are shared with other wrappers and survive hiding the window. CreateSnapshot
 * names the package from the machine name and the current time, then passes this wrapper to
 * SnapshotFacade. The INotifySnapshotProcess callbacks do the rest: SnapshotStarted stores the
 * worker in Pools and starts a thread that polls progress, and SnapshotCreated checks the waiting
 * form's log for errors and either shows the error or moves on through Next. Any change to
 * PackageName runs ValidatePackageName, which sets the warning flags that make up
 * IsNotificationPresent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Globalization;
using BusinessLayer.Snapshots;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;
using MSIGeneratorWPF.Utils;
using ZetaLongPaths;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using System.Dynamic;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Receives snapshot and compare callbacks through INotifySnapshotProcess and switches between
    /// forms through the shared Pools registry of forms, wrappers and the current background
    /// worker.
    /// </summary>
    public class InstallationMonitoringWrapper_v3_0 : BasicWrapper, INotifySnapshotProcess
    {
        #region Properties

        /// <summary>
        /// Default views over SnapshotConfiguration lists, rebuilt by GetScannedItems each time the
        /// window becomes visible.
        /// </summary>
        public ICollectionView LocalDrives { get; private set; }

        public ICollectionView RegistryRoots { get; private set; }

        public ICollectionView GeneratorScannedItems { get; private set; }

        /// <summary>
        /// Each command getter builds a new BaseCommand on every read, so every binding read gets a
        /// new instance wrapping the same private handler.
        /// </summary>
        public ICommand CreateSnapshotCommand
        {
            get { return new BaseCommand(new Action<object>(CreateSnapshot)); }
        }

        public ICommand CompareSnapshotsCommand
        {
            get { return new BaseCommand(new Action<object>(CompareSnapshots)); }
        }

        public ICommand CloseCommand
        {
            get
            {
                return new BaseCommand(new Action<object>(HideForm));
            }
        }

        public ICommand ClosePoolCommand
        {
            get
            {
                return new BaseCommand(new Action<object>(ClosePool));
            }
        }

        public ICommand NextCommand
        {
            get
            {
                return new BaseCommand(new Action<object>(Next));
            }
        }

        public ICommand DialogCommand
        {
            get { return new BaseCommand(new Action<object>(FileDialogCommand)); }
        }

        public ICommand DragInstallationFileCommand
        {
            get { return new BaseCommand(new Action<object>(DragInstallationFile)); }
        }

        /// <summary>
        /// Opens the configured documentation-generator URL through the shell; any failure to start
        /// it is swallowed so the window keeps running.
        /// </summary>
        public ICommand OpenDocuGeneratorSiteCommand
        {
            get
            {
                return new BaseCommand(new Action<object>(o =>
                    {
                        try
                        {
                            Process.Start(GeneralConfiguration.DocuGeneratorUrl);
                        }
                        catch { }
                    }));
            }
        }

        public string LastSavedSnaphotPath { get; set; }

        public ICommand RunExplorerAtCommand
        {
            get { return new BaseCommand(new Action<object>(RunExplorerAt)); }
        }

        /// <summary>
        /// Disables the window while the shared worker is busy, and clears the waiting form's
        /// monitoring log so that SnapshotCreated does not see errors left from an earlier run.
        /// </summary>
        public void SnapshotStarted(int snapshotId)
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            var waitingForUserActionWrapperV30 = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (waitingForUserActionWrapperV30 != null && waitingForUserActionWrapperV30.LogInstallationMonitoring != null)
                waitingForUserActionWrapperV30.LogInstallationMonitoring.Clear();
        }

        /// <summary>
        /// The worker is stored in Pools before the overload runs, because that overload reads
        /// Pools.BackgroundWorker.IsBusy.
        /// </summary>
        public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker)
        {
            Pools.BackgroundWorker = snapshotWorker;
            SnapshotStarted(snapshotId);
            // The polling thread reads the shared progress state every 200 ms and raises change
            // notifications only for values that moved, so bindings refresh even though the
            // progress values themselves raise no events.
            progressThread =
                new Thread(
                    () =>
                        {
                            var currentProgress = 0;
                            var progressMax = 0;
                            var scanItems = 0;

                            // The loop ends when SnapshotCreated sets IsSnapShotComplited, or when
                            // HideForm or ClosePool set the abort flag.
                            while (!IsSnapShotComplited && !SnapshotConfiguration.AbortSnapshoting)
                            {
                                // Only the count of scanning items is compared, so a change of
                                // item names at the same count is not announced here.
                                if(scanItems != SnapshotConfiguration.ProgressState.ScanningItems.Count())
                                {
                                    OnPropertyChanged("ProgressBarText");
                                    scanItems = SnapshotConfiguration.ProgressState.ScanningItems.Count();
                                }

                                if (currentProgress != ProgressCurrent)
                                {
                                    OnPropertyChanged("ProgressCurrent");
                                    OnPropertyChanged("ProgressBarText");
                                    currentProgress = ProgressCurrent;
                                }

                                if (progressMax != ProgressMaximum)
                                {
                                    OnPropertyChanged("ProgressMaximum");
                                    progressMax = ProgressMaximum;
                                }

                                // Elapsed time since process start, with hours shown only when
                                // nonzero: 75 seconds gives "01:15" and 3725 seconds gives
                                // "01:02:05".
                                var t = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
                                ProcessTime = (t.Hours == 0 ? string.Empty : t.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":")
                                    + t.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":"
                                    + t.Seconds.ToString("D2", CultureInfo.InvariantCulture);
                                Thread.Sleep(200);
                            }
                            // A last notification after the loop lets the text switch to the
                            // finished or aborting message.
                            OnPropertyChanged("ProgressBarText");
                        });

            progressThread.Start();
        }

        public string WindowTitle
        {
            get { return Messages.GetText("APP_NAME") + ": " + (GeneralConfiguration.IsSysTracer ? Messages.GetText("CREATE_SNAPSHOT") : Messages.GetText("FIRST_SYSTEM_SNAPSHOT")); }
        }

        /// <summary>
        /// The getter also sets IsIncorrectPackageName, checking in order: an empty name (both
        /// false), invalid file or path characters such as ':' (incorrect true), an existing folder
        /// under PackageFolder (exists true), and otherwise both false.
        /// </summary>
        public bool IsFolderExist
        {
            get
            {
                if (string.IsNullOrEmpty(PackageName))
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = false;
                }
                else if (PackageName.Any(ch => Path.GetInvalidFileNameChars().Contains(ch) || Path.GetInvalidPathChars().Contains(ch)))
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = true;
                }
                else if (
                    ZlpIOHelper.DirectoryExists(ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, PackageName)))
                {
                    isFolderExist = true;
                    IsIncorrectPackageName = false;
                }
                else
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = false;
                }

                return isFolderExist;
            }
        }

        /// <summary>
        /// Passes through to the static flag that ValidatePackageName sets to true whenever
        /// PackageName is empty.
        /// </summary>
        public bool IsShowPackageNameWarning
        {
            get
            {
                return BusinessLayer.Configurations.GeneralConfiguration.IsShowPackageNameWarning;
            }
            set
            {
                if (value != BusinessLayer.Configurations.GeneralConfiguration.IsShowPackageNameWarning)
                {
                    BusinessLayer.Configurations.GeneralConfiguration.IsShowPackageNameWarning = value;
                    OnPropertyChanged("IsShowPackageNameWarning");
                }
            }
        }

        /// <summary>
        /// The equality check matters because the polling thread writes every 200 ms but the text
        /// changes once a second, so about four of every five writes raise nothing.
        /// </summary>
        public string ProcessTime
        {
            get { return processTime; }
            set
            {
                if (processTime != value)
                {
                    processTime = value;
                    OnPropertyChanged("ProcessTime");
                }
            }
        }

        /// <summary>
        /// Raises a notification even when the value is unchanged; SnapshotCreated appends the DONE
        /// text to it.
        /// </summary>
        public string SnapInfo
        {
            get { return snapInfo; }
            set
            {
                snapInfo = value;
                OnPropertyChanged("SnapInfo");
            }
        }

        public bool IsSysTracer
        {
            get { return GeneralConfiguration.IsSysTracer; }
            set
            {
                if (value != GeneralConfiguration.IsSysTracer)
                {
                    GeneralConfiguration.IsSysTracer = value;
                    OnPropertyChanged("IsSysTracer");
                }
            }
        }

        /// <summary>
        /// CreateSnapshot sets this to false and SnapshotCreated sets it to true; the polling loop
        /// and ActualizeSnapshotName both read it.
        /// </summary>
        public bool IsSnapShotComplited
        {
            get { return isSnapShotComplited; }
            set
            {
                if (value != isSnapShotComplited)
                {
                    isSnapShotComplited = value;
                    OnPropertyChanged("IsSnapShotComplited");
                }
            }
        }

        public string InstallationFile
        {
            get { return GeneralConfiguration.InstallPath; }
            set
            {
                if (value != GeneralConfiguration.InstallPath)
                {
                    GeneralConfiguration.InstallPath = value;
                    OnPropertyChanged("InstallationFile");
                }
            }
        }

        public bool AutoInstall
        {
            get { return GeneralConfiguration.AutoInstall; }
            set
            {
                if (value != GeneralConfiguration.AutoInstall)
                {
                    GeneralConfiguration.AutoInstall = value;
                    OnPropertyChanged("AutoInstall");
                }
            }
        }

        public bool IsDockuGeneratorAvailible
        {
            get { return BusinessLayer.ExternalTools.ICMCreatorTool.Instance.IsAvailible; }
        }

        /// <summary>
        /// Unlike most setters here, this one writes and notifies even when the value is the same.
        /// </summary>
        public bool DockuGenerator
        {
            get { return GeneralConfiguration.StartICMCreator; }
            set
            {
                GeneralConfiguration.StartICMCreator = value;
                OnPropertyChanged("DockuGenerator");
            }
        }

        /// <summary>
        /// Only a real change stores the name and runs the full validation, which refreshes the
        /// warning flags and IsNotificationPresent.
        /// </summary>
        public string PackageName
        {
            get { return GeneralConfiguration.PackageName; }
            set
            {
                if (value != GeneralConfiguration.PackageName)
                {
                    GeneralConfiguration.PackageName = value;
                    OnPropertyChanged("PackageName");
                    ValidatePackageName();
                }
            }
        }

        public bool IsIncorrectPackageName
        {
            get { return isIncorrectPackageName; }
            set
            {
                if (value != isIncorrectPackageName)
                {
                    isIncorrectPackageName = value;
                    OnPropertyChanged("IsIncorrectPackageName");
                }
            }
        }

        public string SnapShotPath
        {
            get { return SnapshotConfiguration.SnapShotFolderSysTracer; }
        }

        /// <summary>
        /// The progress values read the live shared progress state and raise no notifications
        /// themselves; the polling thread announces their changes.
        /// </summary>
        public int ProgressCurrent
        {
            get { return SnapshotConfiguration.ProgressState.FinishedNum; }
        }

        public int ProgressMaximum
        {
            get { return SnapshotConfiguration.ProgressState.TotalSnapshotNum; }
        }

        /// <summary>
        /// Checked in priority order: abort shows the cleanup process name, then the finished text,
        /// then a plain "Scanning ..." while no items are active, and otherwise the item names
        /// joined with commas after the Scanning text.
        /// </summary>
        public string ProgressBarText
        {
            get
            {
                if (SnapshotConfiguration.AbortSnapshoting)
                {
                    return SnapshotConfiguration.DeletingTrashProcess.Name;
                }
                if (SnapshotConfiguration.ProgressState.IsSnapshotFinished)
                {
                    return Messages.GetText("Snapshot_is_done");
                }
                if (!SnapshotConfiguration.ProgressState.ScanningItems.Any())
                {
                    return Messages.GetText("Scanning") + " ...";
                }
                return Messages.GetText("Scanning") + string.Join(", ", SnapshotConfiguration.ProgressState.ScanningItems.Select(item => item.Name));
            }
        }

        public bool HasError
        {
            get { return hasError; }
            set
            {
                if (value != hasError)
                {
                    hasError = value;
                    OnPropertyChanged("HasError");
                }
            }
        }

        public string ErrorText
        {
            get { return errorText; }
            set
            {
                if (value != errorText)
                {
                    errorText = value;
                    OnPropertyChanged("ErrorText");
                }
            }
        }

        /// <summary>
        /// Set by ValidatePackageName when a snapshot file with the same name already exists in the
        /// snapshot folder.
        /// </summary>
        public bool IsSnapshotNameNotUnique
        {
            get { return isSnapshotNameNotUnique; }
            set
            {
                if (!value.Equals(isSnapshotNameNotUnique))
                {
                    isSnapshotNameNotUnique = value;
                    OnPropertyChanged("IsSnapshotNameNotUnique");
                }
            }
        }

        public bool IsSnapshotNameTooLong
        {
            get { return isSnapshotNameTooLong; }
            set
            {
                if (!value.Equals(isSnapshotNameTooLong))
                {
                    isSnapshotNameTooLong = value;
                    OnPropertyChanged("IsSnapshotNameTooLong");
                }
            }
        }

        /// <summary>
        /// True if any one of the five conditions holds. It raises no event on its own;
        /// ValidatePackageName announces it after updating the flags.
        /// </summary>
        public bool IsNotificationPresent
        {
            get
            {
                return string.IsNullOrEmpty(GeneralConfiguration.PackageName) ||
                       IsIncorrectPackageName ||
                       IsShowPackageNameWarning ||
                       IsSnapshotNameTooLong ||
                       IsSnapshotNameNotUnique; 
            }
        }

        #endregion

        #region Implementing INotifySnapshotProcess
        /// <summary>
        /// Re-enables the form, marks completion and resets the error. If the waiting wrapper is
        /// missing it returns before enabling the packaging buttons. The first Error entry in the
        /// log sets the error text, clears the log and returns, so neither Next nor the RunOnce key
        /// is reached.
        /// </summary>
        public void SnapshotCreated(int snapshotId)
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            SnapInfo = SnapInfo + " " + Messages.GetText("DONE");
            OnPropertyChanged("ProgressBarText");
            IsSnapShotComplited = true;
            Mouse.OverrideCursor = null;
            HasError = false;
            var waitingForUserActionWrapperV30 = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;

            if (waitingForUserActionWrapperV30 == null)
                return;

            var selectPackagingMetodWrapper = Pools.GetWrapper(FormName.SelectPackagingMetod) as SelectPackagingMetodWrapper;
            if (selectPackagingMetodWrapper != null)
                selectPackagingMetodWrapper.IsButtonsEnabled = true;

            foreach (CommonLog type in waitingForUserActionWrapperV30.LogInstallationMonitoring)
            {
                if (type.Type == LogType.Error)
                {
                    HasError = true;
                    ErrorText = type.StepForShow;
                    waitingForUserActionWrapperV30.LogInstallationMonitoring.Clear();
                    return;
                }
            }

            // HasError was reset at the top and the error loop returns early, so this point is
            // reached only without errors; in SysTracer mode the user stays on this form.
            if (!HasError && !GeneralConfiguration.IsSysTracer)
                Next(null);

            // For the first snapshot of an interactive, non-SysTracer MSI flow, a RunOnce entry is
            // written so that Windows starts the application again at the next logon with the "-s2
            // msi" arguments.
            if (snapshotId == 1 && !GeneralConfiguration.IsSilenceMode && !GeneralConfiguration.AutoMode &&
                !GeneralConfiguration.IsSysTracer && BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.PackagingMethod == BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.PackagingMethodEnum.MSI)
            {
                CreateRunOnceKey("msi");
            }
        }

        /// <summary>
        /// Same pattern as SnapshotStarted: the overload stores the compare worker in Pools first,
        /// then the enabled state follows its busy flag.
        /// </summary>
        public void CompareStarted()
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
        }

        public void CompareStarted(BackgroundWorker compareWorker)
        {
            Pools.BackgroundWorker = compareWorker;
            CompareStarted();
        }

        /// <summary>
        /// Empty implementations of interface callbacks; this form reacts to neither.
        /// </summary>
        public void CmeCreated()
        {
        }

        public void DiffFileCreated(string diffFilePath)
        {
        }
        #endregion

        /// <summary>
        /// Renames the last saved SysTracer snapshot to match the current package name. It returns
        /// true, letting the caller go on, when there is nothing to rename or the name is empty,
        /// invalid, flagged or too long, and returns false only when the user cancels the overwrite
        /// prompt.
        /// </summary>
        public bool ActualizeSnapshotName()
        {
            if (!IsSnapShotComplited || !IsSysTracer || string.IsNullOrEmpty(GeneralConfiguration.PackageName) || IsIncorrectPackageName ||
                IsShowPackageNameWarning || IsSnapshotNameTooLong)
                return true;

            var newLastSaved = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolderSysTracer,
                                            GeneralConfiguration.PackageName + ".mgsn");

            // Paths are compared in lower case, so "C:\Snaps\A.mgsn" and "c:\snaps\a.mgsn" count
            // as the same file and nothing is moved.
            if (ZlpIOHelper.FileExists(GeneralConfiguration.LastSysTracerSavedSnapshotPath) &&
                !newLastSaved.ToLower().Equals(GeneralConfiguration.LastSysTracerSavedSnapshotPath.ToLower()))
            {
                MsgBoxWPFWrapper.Result result = null;

                // An existing file with the target name is deleted only after the user confirms;
                // Cancel stops the caller's whole action.
                if (ZlpIOHelper.FileExists(newLastSaved))
                {
                    result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"),
                                                      string.Format(Messages.GetText("SnapshotNameOverwriteText"),
                                                                    PackageName),
                                                      false, true);

                    if (result.ButtonClicked == MessageBoxResult.Cancel)
                        return false;

                    ZlpIOHelper.DeleteFile(newLastSaved);
                }

                // After the move the stored path is updated, so later calls compare against the
                // new name and do not rename again.
                ZlpIOHelper.MoveFile(GeneralConfiguration.LastSysTracerSavedSnapshotPath, newLastSaved);
                GeneralConfiguration.LastSysTracerSavedSnapshotPath = newLastSaved;
            }

            return true;
        }

        #region Private methods

        /// <summary>
        /// Any edited name of the previous snapshot is applied first; then a new name is built from
        /// the machine name and the time fields without zero padding, so a month of 3 and a minute
        /// of 7 appear as "3" and "7".
        /// </summary>
        private void CreateSnapshot(object args)
        {
            if (!ActualizeSnapshotName())
                return;

            var targetFileName = SnapshotConfiguration.SnapShotFolderSysTracer;
            GeneralConfiguration.PackageName = Environment.MachineName + "_" + string.Format("{0}_{1}_{2}_{3}_{4}_{5}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            // The name is written to GeneralConfiguration directly, bypassing the PackageName
            // setter, so the notification and validation are raised here by hand.
            OnPropertyChanged("PackageName");
            ValidatePackageName();
            targetFileName = ZlpPathHelper.Combine(targetFileName, GeneralConfiguration.PackageName + ".mgsn");
            // The path is recorded before the snapshot starts so that ActualizeSnapshotName can
            // later rename this file when the user edits the name.
            GeneralConfiguration.LastSysTracerSavedSnapshotPath = targetFileName;
            GeneralConfiguration.IsSysTracer = true;
            IsSnapShotComplited = false;

            var snapFacade = new SnapshotFacade(this);
            snapFacade.CreateSnapshot(targetFileName, 1, false);

            OnPropertyChanged("SnapShotPath");
        }

        /// <summary>
        /// Applies any pending rename, then shows the waiting form and hides this one; a cancelled
        /// overwrite prompt keeps the user here.
        /// </summary>
        private void CompareSnapshots(object args)
        {
            if (!ActualizeSnapshotName())
                return;

            Pools.Show(FormName.WaitingForUserAction);
            var waitForm = Pools.Forms[FormName.InstallationMonitoring_v3_0];
            waitForm.Hide();
        }

        /// <summary>
        /// While a worker is busy this only asks it to cancel and the form stays open; otherwise
        /// the form is hidden and mode selection is shown. In both cases the abort flag is set,
        /// which also ends the polling thread.
        /// </summary>
        private void HideForm(object args)
        {
            if (!ActualizeSnapshotName())
                return;

            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
                Pools.BackgroundWorker.CancelAsync();
            else
            {
                if (Pools.Forms.ContainsKey(FormName.InstallationMonitoring_v3_0))
                {
                    var frm = Pools.Forms[FormName.InstallationMonitoring_v3_0];
                    frm.Hide();
                }
                Pools.Show(FormName.SelectModeNew_v3_0);
            }


            SnapshotConfiguration.AbortSnapshoting = true;
        }

        /// <summary>
        /// Cancels any running worker and sets the abort flag before closing every pooled form,
        /// without asking about renaming.
        /// </summary>
        private void ClosePool(object args)
        {
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
                Pools.BackgroundWorker.CancelAsync();

            SnapshotConfiguration.AbortSnapshoting = true;
            Pools.Close();
        }

        /// <summary>
        /// Saves the scanned resource list and the per-user settings before switching forms. The
        /// wait cursor is restored when the OverrideCursor is disposed at the end of the using
        /// block.
        /// </summary>
        private void Next(object args)
        {
            using (new OverrideCursor(Cursors.Wait))
            {
                SnapshotConfiguration.SaveScannedResourceList(null);
                GeneralConfiguration.SavePerUserConfig();

                Window waitForm;
                if (Pools.Forms.TryGetValue(FormName.InstallationMonitoring_v3_0, out waitForm))
                    waitForm.Hide();

                // The packaging form is hidden only if it is visible, and the cursor override is
                // reset along with it.
                if (Pools.Forms.TryGetValue(FormName.SelectPackagingMetod, out waitForm) && waitForm.IsVisible)
                {
                    waitForm.Hide();
                    Mouse.OverrideCursor = null;
                }

                Pools.Show(FormName.WaitingForUserAction);
            }
        }

        /// <summary>
        /// The checks run in order: a non-empty string, then an existing folder, then the pending
        /// rename, so Explorer shows the snapshot under its current name.
        /// </summary>
        private void RunExplorerAt(object args)
        {
            var folder = args as string;

            if (string.IsNullOrEmpty(folder))
                return;

            if (!ZlpIOHelper.DirectoryExists(folder))
                return;

            if (!ActualizeSnapshotName())
                return;


            var start = new Process();
            start.StartInfo.FileName = "explorer.exe";
            // The folder is quoted so that paths containing spaces reach Explorer as one argument.
            start.StartInfo.Arguments = "\"" + folder + "\"";
            start.Start();

            // Close releases only this Process object; the Explorer window it started keeps
            // running.
            start.Close();
        }

        /// <summary>
        /// Stores the list in the public _exclusionList field.
        /// </summary>
        public void SetExclusionList(ExclusionList exclusionList)
        {
            _exclusionList = exclusionList;
        }


        /// <summary>
        /// The dialog opens at the current installation file if one is set, and otherwise at the
        /// snapshot folder, and accepts only existing files of the listed script and installer
        /// types.
        /// </summary>
        private void FileDialogCommand(object args)
        {
            var dlg = new OpenFileDialog
                          {
                              Filter = "Installation Files|*.msi;*.exe;*.bat;*.cmd;*.vbs",
                              CheckFileExists = true,
                              InitialDirectory = String.IsNullOrEmpty(InstallationFile) ? SnapshotConfiguration.SnapShotFolder : InstallationFile
                          };

            var result = dlg.ShowDialog();
            if (result == true)
            {
                InstallationFile = dlg.FileName;

                // While the name warning is shown, the package name is derived from the chosen
                // file. Both values are then copied to the waiting form's wrapper so the two forms
                // agree.
                if (IsShowPackageNameWarning)
                    PackageName = BusinessLayer.Utils.FileSystemHelper.GetFileNameWithoutExtension(InstallationFile);

                if (Pools.Wrappers.ContainsKey(FormName.WaitingForUserAction))
                {
                    var wrapper = Pools.Wrappers[FormName.WaitingForUserAction] as WaitingForUserActionWrapper;
                    if (wrapper != null)
                    {
                        wrapper.PackageName = PackageName;
                        wrapper.InstallationFile = InstallationFile;
                    }
                }
            }
        }

        /// <summary>
        /// Same name derivation as the dialog path, but the waiting form's wrapper is not updated
        /// here.
        /// </summary>
        private void DragInstallationFile(object args)
        {
            InstallationFile = BaseDragFunctionality(args);
            if (IsShowPackageNameWarning)
                PackageName = BusinessLayer.Utils.FileSystemHelper.GetFileNameWithoutExtension(InstallationFile);
        }
        #endregion

        #region INotifySnapshotProcess Members

        /// <summary>
        /// Removes the RunOnce entry through the SelectModeNew wrapper, hides the monitoring and
        /// packaging forms if they are registered, resets the cursor, and returns to the v3_0 mode
        /// selection.
        /// </summary>
        public void ProcessCanceled()
        {
            var selectModeNewWrapper = Pools.GetWrapper(FormName.SelectModeNew) as SelectModeNewWrapper;
            if (selectModeNewWrapper != null)
                selectModeNewWrapper.RemoveRunOnceKey();

            if (Pools.Forms.ContainsKey(FormName.InstallationMonitoring_v3_0))
            {
                var installationMonitoring = Pools.Forms[FormName.InstallationMonitoring_v3_0] as InstallationMonitoring;
                if (installationMonitoring != null)
                    installationMonitoring.Hide();
            }

            if (Pools.Forms.ContainsKey(FormName.SelectPackagingMetod))
            {
                var packaging = Pools.Forms[FormName.SelectPackagingMetod] as SelectPackagingMethod;
                if (packaging != null)
                {
                    Mouse.OverrideCursor = null;
                    packaging.Hide();
                }
            }

            Pools.Show(FormName.SelectModeNew_v3_0);
        }

        /// <summary>
        /// Only the RunOnce entry is removed, this time through the v3_0 mode-selection wrapper;
        /// the visible forms are left as they are.
        /// </summary>
        public void ProcessError(Exception error)
        {
            var selectModeNewWrapper = Pools.GetWrapper(FormName.SelectModeNew_v3_0) as SelectModeNewWrapper_v3_0;
            if (selectModeNewWrapper != null)
                selectModeNewWrapper.RemoveRunOnceKey();
        }
        #endregion

        /// <summary>
        /// Acts only when the window becomes visible: it clears the error, rebuilds the collection
        /// views, and re-announces properties whose values live in static configuration and may
        /// have changed while the window was hidden.
        /// </summary>
        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            bool isVisible = (bool)args.NewValue;
            if (!isVisible)
                return;
            HasError = false;
            OnPropertyChanged("WindowTitle");
            OnPropertyChanged("InstallationFile");
            OnPropertyChanged("AutoInstall");
            GetScannedItems();
            OnPropertyChanged("IsSysTracer");
            OnPropertyChanged("SnapShotPath");
            OnPropertyChanged("DockuGenerator");
            OnPropertyChanged("PackageName");
            OnPropertyChanged("IsShowPackageNameWarning");
            OnPropertyChanged("IsFolderExist");
        }

        private Thread progressThread;
        public ExclusionList _exclusionList;
        /// <summary>
        /// Cached result written only by the IsFolderExist getter.
        /// </summary>
        private bool isFolderExist;
        private string processTime;
        private string snapInfo;
        private bool isSnapShotComplited;
        private bool isIncorrectPackageName;
        private bool hasError;
        private string errorText;
        private bool isSnapshotNameNotUnique;
        private bool isSnapshotNameTooLong;
        private Timer processTimer;

        /// <summary>
        /// Starts a timer that calls Tick once a second, after a first delay of one second.
        /// </summary>
        private void ProcessTimer()
        {
            processTimer = new Timer(Tick, "go", 1000, 1000);
        }

        private void StopProcessTimer()
        {
            processTimer.Dispose();
        }

        /// <summary>
        /// Builds a command line of the quoted executable path, "-s2", the workflow option, then
        /// the quoted snapshot folder, profile name and package name, and stores it under the
        /// MsiGenStartup value name, replacing any earlier entry.
        /// </summary>
        public void CreateRunOnceKey(string workFlowOption)
        {
            BusinessLayer.Configurations.GeneralConfiguration.TrySetCreatePackageMutex();
            var runOnceKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true);
            var value = "\"" + ZlpPathHelper.GetFullPath(AppDomain.CurrentDomain.BaseDirectory) + "MSIGenerator.exe\""
                    + " -s2"
                    + " " + workFlowOption
                    + " " + '"' + SnapshotConfiguration.SnapShotFolder + '"'
                    + " " + '"' + GeneralConfiguration.DefaultProfileName + '"'
                    + " " + '"' + GeneralConfiguration.PackageName + '"';
            // OpenSubKey returns null when the key does not exist, so the key is created in that
            // case before the value is written.
            if (runOnceKey != null)
            {
                runOnceKey.SetValue("MsiGenStartup", value, RegistryValueKind.String);
            }
            else
            {
                runOnceKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce");
                runOnceKey.SetValue("MsiGenStartup", value, RegistryValueKind.String);
            }
        }

        private void Tick(object data)
        {
            // The first 8 characters of the TimeSpan text hold hours, minutes and seconds:
            // 00:01:15.1234567 becomes "00:01:15".
            ProcessTime = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime).ToString().Substring(0, 8);
        }

        /// <summary>
        /// Always raises a notification, even when the value is unchanged.
        /// </summary>
        public string SnapTime
        {
            get { return snapTime; }
            set
            {
                snapTime = value;
                OnPropertyChanged("SnapTime");
            }
        }

        private string snapTime;

        #region Package name validation rules

        /// <summary>
        /// The flag is first forced to false and then set from the name, so an empty name that was
        /// already flagged still raises a change. The uniqueness check runs only when the snapshot
        /// folder exists and is case-insensitive, so "App" matches "app.mgsn".
        /// </summary>
        public void ValidatePackageName()
        {
            IsShowPackageNameWarning = false;
            IsShowPackageNameWarning = string.IsNullOrEmpty(PackageName);

            if (ZlpIOHelper.DirectoryExists(SnapShotPath))
            {
                var availibleSnapshots = ZlpIOHelper.GetFiles(SnapShotPath);
                IsSnapshotNameNotUnique =
                    availibleSnapshots.Any(item => item.Name.ToLower().Equals(PackageName.ToLower() + ".mgsn"));
            }

            // Compares the length against the configured maximum for file and folder names.
            IsSnapshotNameTooLong = PackageName.Length > GeneralConfiguration.MaxLenghtFileFolderName;

            // Re-announcing IsFolderExist makes bindings re-read its getter, which is the code
            // that refreshes IsIncorrectPackageName.
            OnPropertyChanged("IsFolderExist");
            OnPropertyChanged("PackageName");
            var isNotificationPresent = IsNotificationPresent;
            OnPropertyChanged("IsNotificationPresent");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Yields three fixed items, created anew each time the sequence is enumerated.
        /// </summary>
        private IEnumerable<SnapshotConfiguration.ScannedItem> ScannedItemsByGenerator()
        {
            yield return new SnapshotConfiguration.ScannedItem(SnapshotConfiguration.PermissionsSnapshot);
            yield return new SnapshotConfiguration.ScannedItem(SnapshotConfiguration.ServicesSnapshot);
            yield return new SnapshotConfiguration.ScannedItem(SnapshotConfiguration.DevicesSnapshot);
        }

        /// <summary>
        /// Builds fresh default views over the shared drive and registry lists and announces them;
        /// the generator items view is rebuilt over a new sequence.
        /// </summary>
        private void GetScannedItems()
        {
            LocalDrives = CollectionViewSource.GetDefaultView(SnapshotConfiguration.LocalDrives);
            RegistryRoots = CollectionViewSource.GetDefaultView(SnapshotConfiguration.RegistryRoots);
            OnPropertyChanged("LocalDrives");
            OnPropertyChanged("RegistryRoots");
            GeneratorScannedItems = CollectionViewSource.GetDefaultView(ScannedItemsByGenerator());
        }

        #endregion
    }
}
