/*
 * Backs a WPF window where the user picks an installation file, names a package and takes a system
 * snapshot, mostly by reading and writing the static GeneralConfiguration and
 * SnapshotConfiguration and raising change notifications for bindings. CreateSnapshot generates a
 * default package name and hands this object to SnapshotFacade as its progress callback.
 * SnapshotStarted then runs a polling thread that re-raises progress properties until
 * SnapshotCreated marks completion or an abort flag is set. SnapshotCreated scans the
 * WaitingForUserAction wrapper's log for errors, then may move to the next window and write a
 * RunOnce registry entry. Before most commands leave the window, ActualizeSnapshotName renames the
 * last saved snapshot file to the current package name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.Win32;
using System.Windows;
using BusinessLayer.Utils;
using BusinessLayer;
using BusinessLayer.Configurations;
using System.ComponentModel;
using MSIGeneratorWPF.Utils;
using System.Windows.Data;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Snapshots;
using BusinessLayer.ExternalTools;
using ZetaLongPaths;
using BusinessLayer.Common.Configurations;
using System.Windows.Input;
using System.Globalization;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Implements INotifySnapshotProcess so that SnapshotFacade, which CreateSnapshot builds with
    /// this object, can report start, completion, cancellation and errors back to the window.
    /// </summary>
    public class InstallationMonitoringNewWrapper : BasicWrapper, INotifySnapshotProcess
    {
        /// <summary>
        /// Polling thread created anew for each snapshot in SnapshotStarted; it ends when
        /// IsSnapShotComplited or SnapshotConfiguration.AbortSnapshoting becomes true.
        /// </summary>
        private Thread progressThread;       
        /// <summary>
        /// Holds the result of the last IsFolderExist evaluation; the getter recomputes it on every
        /// read, so it is never used as a cache.
        /// </summary>
        private bool isFolderExist;
        private string processTime;
        private string snapInfo;
        private bool isSnapShotComplited;
        /// <summary>
        /// Written as a side effect of the IsFolderExist getter, so it is refreshed whenever a
        /// binding re-reads IsFolderExist.
        /// </summary>
        private bool isIncorrectPackageName;
        private bool hasError;
        private string errorText;
        private bool isSnapshotNameNotUnique;
        private bool isSnapshotNameTooLong;
        private System.Threading.Timer processTimer;
        private string snapTime;

        #region [ Properties ]

        /// <summary>
        /// Replaced by GetScannedItems each time the window becomes visible.
        /// </summary>
        public ICollectionView LocalDrives { get; private set; }

        public ICollectionView RegistryRoots { get; private set; }

        public ICollectionView GeneratorScannedItems { get; private set; }
        #endregion
        #region [ Commands ]

        /// <summary>
        /// Each read returns a new BaseCommand, so a binding holds whichever instance it read last.
        /// </summary>
        public System.Windows.Input.ICommand CreateSnapshotCommand
        {
            get
            {
                return new BaseCommand(CreateSnapshot);
            }
        }

        public System.Windows.Input.ICommand CompareSnapshotsCommand
        {
            get
            {
                return new BaseCommand(CompareSnapshots);
            }
        }

        public System.Windows.Input.ICommand CloseCommand
        {
            get
            {
                return new BaseCommand(HideForm);
            }
        }

        public System.Windows.Input.ICommand ClosePoolCommand
        {
            get
            {
                return new BaseCommand(ClosePool);
            }
        }

        public System.Windows.Input.ICommand NextCommand
        {
            get
            {
                return new BaseCommand(Next);
            }
        }

        public System.Windows.Input.ICommand DialogCommand
        {
            get
            {
                return new BaseCommand(FileDialogCommand);
            }
        }

        public System.Windows.Input.ICommand DragInstallationFileCommand
        {
            get
            {
                return new BaseCommand(DragInstallationFile);
            }
        }

        public System.Windows.Input.ICommand OpenDocuGeneratorSiteCommand
        {
            get
            {
                return new BaseCommand((o) =>
                                            {
                                                try
                                                {
                                                    // Process.Start with a URL opens it through the
                                                    // shell's default handler; the catch keeps a failed
                                                    // launch from reaching the UI.
                                                    Process.Start(BusinessLayer.Configurations.GeneralConfiguration.DocuGeneratorUrl);
                                                }
                                                catch(Exception)
                                                {
                                                    // Catch any exception started browser
                                                }
                                            });
            }
        }


        public string LastSavedSnaphotPath { get; set; }

        /// <summary>
        /// The command parameter is taken as the folder to open; RunExplorerAt ignores anything
        /// that is not an existing directory path string.
        /// </summary>
        public System.Windows.Input.ICommand RunExplorerAtCommand
        {
            get
            {
                return new BaseCommand(RunExplorerAt);
            }
        }

        #endregion
        #region INotifySnapshotProcess Members


        /// <summary>
        /// Pools.BackgroundWorker must already be set here because its IsBusy is read without a
        /// null check; the two-argument overload assigns it first.
        /// </summary>
        public void SnapshotStarted(int snapshotId)
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;

            var localWrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (localWrapper != null)
            {
                if (localWrapper.LogInstallationMonitoring != null)
                {
                    // Clearing the shared log here means SnapshotCreated's error scan sees only
                    // entries written during this snapshot run.
                    localWrapper.LogInstallationMonitoring.Clear();
                }
            }           
        }
        public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker)
        {
            // Stored before calling SnapshotStarted(int) because that overload reads
            // Pools.BackgroundWorker.IsBusy.
            Pools.BackgroundWorker = snapshotWorker;
            SnapshotStarted(snapshotId);
            progressThread = new Thread(() =>
            {
                // The previous values start at zero, so the first pass raises notifications as
                // soon as any count is non-zero.
                int prevProgressCurrent = 0, prevProgressMaximum = 0, prevAmountOfScannedItem = 0;
                // HideForm and ClosePool set AbortSnapshoting, and SnapshotCreated sets
                // IsSnapShotComplited; either one ends this loop and the thread.
                while (!this.IsSnapShotComplited && !SnapshotConfiguration.AbortSnapshoting)
                {
                    // Only the item count is compared, so a change in which items are being
                    // scanned at an unchanged count does not refresh the bar text here.
                    if (prevAmountOfScannedItem != SnapshotConfiguration.ProgressState.ScanningItems.Count())
                    {
                        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProgressBarText"));
                        prevAmountOfScannedItem = SnapshotConfiguration.ProgressState.ScanningItems.Count();
                    }
                    if (prevProgressCurrent != ProgressCurrent)
                    {
                        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProgressCurrent"));
                        // The bar text is refreshed together with the counter so that it follows
                        // each finished step.
                        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProgressBarText"));
                        prevProgressCurrent = ProgressCurrent;
                    }
                    if (prevProgressMaximum != ProgressMaximum)
                    {
                        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProgressMaximum"));
                        prevProgressMaximum = ProgressMaximum;
                    }
                    // Elapsed time since GeneralConfiguration.ProccesStartTime, formatted with the
                    // hours part left out when it is zero: 1 h 2 min 5 s gives "01:02:05", and 3
                    // min 7 s gives "03:07".
                    TimeSpan localTime = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
                    this.ProcessTime = 
                        (localTime.Hours == 0 ? string.Empty : localTime.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":") +
                        localTime.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" + localTime.Seconds.ToString("D2", CultureInfo.InvariantCulture);


                    // Polls five times a second; ProcessTime raises its notification only when the
                    // text changes, so in practice about once a second.
                    System.Threading.Thread.Sleep(200);
                }
                // One last refresh after the loop so the bar shows the finished text or the abort
                // process name.
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProgressBarText"));
            });
            progressThread.Start();
        }
        #endregion

        #region [ Properties ]
        public string WindowTitle
        {
            get
            {
                return Messages.GetText("APP_NAME") + ": " + (GeneralConfiguration.IsSysTracer ? Messages.GetText("CREATE_SNAPSHOT") : Messages.GetText("FIRST_SYSTEM_SNAPSHOT"));
            }
        }

        /// <summary>
        /// Besides the result, this getter sets IsIncorrectPackageName. An empty name gives false
        /// with no error, and a name containing an invalid file or path character (for example ':'
        /// in "My:App") gives false with IsIncorrectPackageName true. A valid name gives true only
        /// if that folder already exists under GeneralConfiguration.PackageFolder.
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
                else if (ZlpIOHelper.DirectoryExists(ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, PackageName)))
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
        /// Stored in the shared GeneralConfiguration, so the flag outlives this window and is also
        /// read by ActualizeSnapshotName and the file-selection commands.
        /// </summary>
        public bool IsShowPackageNameWarning
        {
            get
            {
                return GeneralConfiguration.IsShowPackageNameWarning;
            }
            set
            {
                if (value != GeneralConfiguration.IsShowPackageNameWarning)
                {
                    GeneralConfiguration.IsShowPackageNameWarning = value;
                    OnPropertyChanged("IsShowPackageNameWarning");
                }
            }
        }

        /// <summary>
        /// Written from the polling thread and by Tick; equal values are ignored, so repeated polls
        /// within the same second raise nothing.
        /// </summary>
        public string ProcessTime
        {
            get
            {
                return this.processTime;
            }
            set
            {
                if (this.processTime != value)
                {
                    this.processTime = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProcessTime"));
                }
            }
        }

        /// <summary>
        /// Raises a notification on every assignment, even when the value is unchanged.
        /// </summary>
        public string SnapInfo
        {
            get
            {
                return this.snapInfo;
            }
            set
            {
                this.snapInfo = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SnapInfo"));
            }
        }

        public bool IsSysTracer
        {
            get
            {
                return GeneralConfiguration.IsSysTracer;
            }
            set
            {
                if (value != GeneralConfiguration.IsSysTracer)
                {
                    GeneralConfiguration.IsSysTracer = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsSysTracer"));
                }
            }
        }

        /// <summary>
        /// Read by the polling thread's loop condition, so setting it to true stops progress
        /// polling.
        /// </summary>
        public bool IsSnapShotComplited
        {
            get
            {
                return this.isSnapShotComplited;
            }
            set
            {
                if (value != this.isSnapShotComplited)
                {
                    this.isSnapShotComplited = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsSnapShotComplited"));
                }
            }
        }

        public string InstallationFile
        {
            get
            {
                return GeneralConfiguration.InstallPath;
            }
            set
            {
                if (value != GeneralConfiguration.InstallPath)
                {
                    GeneralConfiguration.InstallPath = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("InstallationFile"));
                }
            }
        }

        public bool AutoInstall
        {
            get
            {
                return GeneralConfiguration.AutoInstall;
            }
            set
            {
                if (value != GeneralConfiguration.AutoInstall)
                {
                    GeneralConfiguration.AutoInstall = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("AutoInstall"));
                }
            }
        }

        /// <summary>
        /// Comes from the ICMCreatorTool singleton and raises no notification of its own; bindings
        /// see changes only when something re-raises this name.
        /// </summary>
        public bool IsDockuGeneratorAvailible
        {
            get
            {
                return ICMCreatorTool.Instance.IsAvailible;
            }
        }

        /// <summary>
        /// Unlike most setters here, this one raises the notification even when the value is
        /// unchanged.
        /// </summary>
        public bool DockuGenerator
        {
            get
            {
                return GeneralConfiguration.StartICMCreator;
            }
            set
            {
                GeneralConfiguration.StartICMCreator = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("DockuGenerator"));
            }
        }

        /// <summary>
        /// A changed name triggers ValidatePackageName, which recomputes the empty, uniqueness and
        /// length flags.
        /// </summary>
        public string PackageName
        {
            get
            {
                return GeneralConfiguration.PackageName;
            }
            set
            {
                if (value != BusinessLayer.Configurations.GeneralConfiguration.PackageName)
                {
                    BusinessLayer.Configurations.GeneralConfiguration.PackageName = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PackageName"));
                    ValidatePackageName();                    
                }
            }
        }

        public bool IsIncorrectPackageName
        {
            get
            {
                return isIncorrectPackageName;
            }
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
            get
            {
                return SnapshotConfiguration.SnapShotFolderSysTracer;
            }
        }

        /// <summary>
        /// ProgressCurrent and ProgressMaximum are plain pass-throughs; their notifications come
        /// only from the polling thread.
        /// </summary>
        public int ProgressCurrent
        {
            get
            {
                return SnapshotConfiguration.ProgressState.FinishedNum;
            }
        }

        public int ProgressMaximum
        {
            get
            {
                return SnapshotConfiguration.ProgressState.TotalSnapshotNum;
            }
        }
        /// <summary>
        /// Cases are checked in priority order: abort shows the trash-deletion process name, then
        /// the finished text, then "Scanning ..." when no item is active. Otherwise the active item
        /// names are joined with ", " and appended directly to the localized Scanning text, so
        /// items Files and Registry give that text followed by "Files, Registry".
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
                    return Messages.GetText("Snapshot_is_done");
                if (!SnapshotConfiguration.ProgressState.ScanningItems.Any())
                    return Messages.GetText("Scanning")+" ...";
                return Messages.GetText("Scanning") + string.Join(", ", SnapshotConfiguration.ProgressState.ScanningItems.Select(item => item.Name));
            }
        }

        /// <summary>
        /// Reset to false in SnapshotCreated and VisibleChange, and set to true only when
        /// SnapshotCreated finds an error log entry.
        /// </summary>
        public bool HasError
        {
            get
            {
                return hasError;
            }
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
            get
            {
                return errorText;
            }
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
        /// Set by ValidatePackageName when a file named PackageName + ".mgsn" already exists in the
        /// snapshot folder, compared case-insensitively.
        /// </summary>
        public bool IsSnapshotNameNotUnique
        {
            get
            {
                return isSnapshotNameNotUnique;
            }
            set
            {
                if(!value.Equals(isSnapshotNameNotUnique))
                {
                    isSnapshotNameNotUnique = value;
                    OnPropertyChanged("IsSnapshotNameNotUnique");
                }
            }
        }

        public bool IsSnapshotNameTooLong
        {
            get
            {
                return isSnapshotNameTooLong;
            }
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
        /// Computed from five conditions and has no backing field, so its notification has to be
        /// raised explicitly, which ValidatePackageName does.
        /// </summary>
        public bool IsNotificationPresent
        {
            get
            {
                return string.IsNullOrEmpty(GeneralConfiguration.PackageName) || IsIncorrectPackageName ||IsShowPackageNameWarning || IsSnapshotNameTooLong || IsSnapshotNameNotUnique;
            }
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// The order of steps matters. Setting IsSnapShotComplited ends the polling thread, and the
        /// cursor override is cleared before any early return. The first error log entry stops
        /// processing, and the log is cleared so the same error is not reported twice. Only
        /// error-free, non-SysTracer runs move on through Next.
        /// </summary>
        public void SnapshotCreated(int snapshotId)
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            SnapInfo = SnapInfo + " " + Messages.GetText("DONE");
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProgressBarText"));
            this.IsSnapShotComplited = true;
            Mouse.OverrideCursor = null;

            HasError = false;
            var localWrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (localWrapper == null)
            {
                return;
            }
            // Assumes the log collection is non-null, unlike SnapshotStarted, which checks it
            // before clearing.
            foreach (var snapshotLog in localWrapper.LogInstallationMonitoring)
            {
                if (snapshotLog.Type == LogType.Error)
                {
                    HasError = true;
                    ErrorText = snapshotLog.StepForShow;
                    localWrapper.LogInstallationMonitoring.Clear();
                    return;
                }
            }

            if (!HasError && !BusinessLayer.Configurations.GeneralConfiguration.IsSysTracer)
            {
                Next(null);
            }

            // Id 1 is the value CreateSnapshot passes. Because CreateSnapshot also forces
            // IsSysTracer to true, a snapshot started from this window's command skips both Next
            // and the RunOnce entry.
            if (snapshotId == 1)
            {
                if (!GeneralConfiguration.IsSilenceMode 
                    && !GeneralConfiguration.AutoMode 
                    && !GeneralConfiguration.IsSysTracer)
                {
                    // Writes the "msi" workflow RunOnce entry only in interactive, non-silent,
                    // non-auto, non-SysTracer runs.
                    CreateRunOnceKey("msi");
                }
            }
        }

        public void CompareStarted()
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
        }

        /// <summary>
        /// Same ordering as SnapshotStarted: the worker is stored before CompareStarted reads its
        /// IsBusy.
        /// </summary>
        public void CompareStarted(BackgroundWorker compareWorker)
        {
            Pools.BackgroundWorker = compareWorker;
            this.CompareStarted();
        }

        public void CmeCreated()
        {
        }

        public void DiffFileCreated(string diffFilePath)
        {
        }

        /// <summary>
        /// Returns false only when the user cancels an overwrite prompt; callers then abort their
        /// action. It returns true without renaming when no SysTracer snapshot has completed or the
        /// current name has a pending warning. Otherwise it moves the last saved file to
        /// PackageName + ".mgsn" in the SysTracer snapshot folder. For example, ...\PC1_x.mgsn with
        /// package "Office" moves to ...\Office.mgsn and becomes the new saved path, so a repeated
        /// call finds equal paths and does nothing.
        /// </summary>
        public bool ActualizeSnapshotName()
        {
            if (!IsSnapShotComplited ||
                !IsSysTracer ||
                string.IsNullOrEmpty(GeneralConfiguration.PackageName) ||
                IsIncorrectPackageName ||
                IsShowPackageNameWarning ||
                IsSnapshotNameTooLong)
            {
                return true;
            }

            var renamedSnapshotPath = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolderSysTracer, GeneralConfiguration.PackageName + ".mgsn");
            MsgBoxWPFWrapper.Result overwriteRersult = null;
            // Paths are compared case-insensitively so that a name differing only in letter case
            // from the saved file is not treated as a rename.
            if (ZlpIOHelper.FileExists(GeneralConfiguration.LastSysTracerSavedSnapshotPath) && !renamedSnapshotPath.ToLower().Equals(GeneralConfiguration.LastSysTracerSavedSnapshotPath.ToLower()))
            {
                if (ZlpIOHelper.FileExists(renamedSnapshotPath))
                {
                    overwriteRersult = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"),
                        string.Format(Messages.GetText("SnapshotNameOverwriteText"), PackageName),
                        showCancelButton: true);
                    // Any result other than Cancel is treated as consent to replace the existing
                    // file.
                    if (overwriteRersult.ButtonClicked == System.Windows.MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                    else
                    {
                        // The existing target is deleted first so the following move does not
                        // collide with it.
                        ZlpIOHelper.DeleteFile(renamedSnapshotPath);
                    }
                }
                ZlpIOHelper.MoveFile(GeneralConfiguration.LastSysTracerSavedSnapshotPath, renamedSnapshotPath);
                GeneralConfiguration.LastSysTracerSavedSnapshotPath = renamedSnapshotPath;
            }
            return true;
        }

        private void CreateSnapshot(object args)
        {
            // Take into account changing in packagename or snapshotname
            if (!ActualizeSnapshotName())
            {
                return;
            }
            var snapshotPath = SnapshotConfiguration.SnapShotFolderSysTracer;
            // The default name is the machine name plus unpadded time parts joined by underscores;
            // at 9:05:07 the name ends in "_9_5_7".
            GeneralConfiguration.PackageName = Environment.MachineName + "_" + string.Format(@"{0}_{1}_{2}_{3}_{4}_{5}",
                System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day,
                System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);
            // Assigned through GeneralConfiguration rather than the PackageName property, so the
            // notification and validation are triggered by hand here.
            OnPropertyChanged("PackageName");
            ValidatePackageName();
            snapshotPath = ZlpPathHelper.Combine(snapshotPath, GeneralConfiguration.PackageName + ".mgsn");
            // Recorded now so a later ActualizeSnapshotName can rename this file once the snapshot
            // is done.
            GeneralConfiguration.LastSysTracerSavedSnapshotPath = snapshotPath;
            GeneralConfiguration.IsSysTracer = true;

            // Reset before the facade starts so the polling loop in SnapshotStarted runs.
            IsSnapShotComplited = false;
            SnapshotFacade snapFacade = new SnapshotFacade(this);
            snapFacade.CreateSnapshot(snapshotPath, 1, false);
            OnPropertyChanged("SnapShotPath");

        }

        private void CompareSnapshots(object args)
        {
            // Take into account changing in packagename or snapshotname
            if (!ActualizeSnapshotName())
            {
                return;
            }
            // Shows the next window before hiding this one.
            Pools.Show(FormName.WaitingForUserAction);
            var wrapper = Pools.Forms[FormName.InstallationMonitoringNew] as Window;
            wrapper.Hide();
        }

        /// <summary>
        /// While a worker is busy, this only requests cancellation and the window stays open;
        /// otherwise it hides the window and returns to mode selection. In both cases
        /// AbortSnapshoting is set, which stops the polling thread and switches the bar text to the
        /// trash-deletion process.
        /// </summary>
        private void HideForm(object args)
        {
            if (!ActualizeSnapshotName())
            {
                return;
            }

            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            else
            {
                if (Pools.Forms.ContainsKey(FormName.InstallationMonitoringNew))
                {
                    var wrapper = Pools.Forms[FormName.InstallationMonitoringNew] as Window;
                    wrapper.Hide();
                }
                Pools.Show(FormName.SelectModeNew_v3_0);

            }
            SnapshotConfiguration.AbortSnapshoting = true;
            
        }

        private void ClosePool(object args)
        {
            // We don't need to check actualize of snapshot name, if snapshot was cancelled we do not care of it's name anymore

            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            SnapshotConfiguration.AbortSnapshoting = true;
            // The abort flag is set before Pools.Close so the polling thread stops on its next
            // pass.
            Pools.Close();
        }

        private void Next(object args)
        {
            // The wait cursor is restored when the OverrideCursor object is disposed at the end of
            // the block, even if saving throws.
            using (new OverrideCursor(Cursors.Wait))
            {
                // Scanned resources and per-user settings are saved before the window switch so
                // the next window reads the current state.
                SnapshotConfiguration.SaveScannedResourceList(null);
                GeneralConfiguration.SavePerUserConfig();
                var wrapper = Pools.Forms[FormName.InstallationMonitoringNew] as InstallationMonitoringNew;
                if (wrapper != null)
                {
                    wrapper.Hide();
                }
                Pools.Show(FormName.WaitingForUserAction);
            }
        }

        private void RunExplorerAt(object args)
        {
            // A null, non-string or empty parameter, or a folder that does not exist, ends the
            // command before any rename or process start.
            var folderToRun = args as string;
            if (string.IsNullOrEmpty(folderToRun))
            {
                return;
            }
            
            if (!ZlpIOHelper.DirectoryExists(folderToRun))
            {
                return;
            }
            // Take into account changing in packagename or snapshotname
            if (!ActualizeSnapshotName())
            {
                return;
            }
            Process p = new Process();
            p.StartInfo.FileName = "explorer.exe";
            // The path is quoted so folders with spaces reach explorer as a single argument.
            p.StartInfo.Arguments = "\"" + folderToRun + "\"";
            p.Start();
            // Close frees this Process object's resources; explorer keeps running.
            p.Close();
        }

        private void FileDialogCommand(object args)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "Installation Files|*.msi;*.exe;*.bat;*.cmd;*.vbs";
            fileDialog.CheckFileExists = true;

            // Starts in the snapshot folder when no installation file has been chosen yet.
            fileDialog.InitialDirectory = string.IsNullOrEmpty(this.InstallationFile) ? SnapshotConfiguration.SnapShotFolder : this.InstallationFile;
            if (fileDialog.ShowDialog() == true)
            {
                this.InstallationFile = fileDialog.FileName;
                // The package name is taken from the chosen file only while the empty-name warning
                // is shown, so a name the user typed is kept; "C:\Setup\Foo.msi" gives "Foo".
                if (this.IsShowPackageNameWarning)
                {
                    PackageName = FileSystemHelper.GetFileNameWithoutExtension(InstallationFile);
                }
                // The WaitingForUserAction wrapper is updated only if it has already been created,
                // so it shows the same package and file.
                if (Pools.Wrappers.ContainsKey(FormName.WaitingForUserAction))
                {
                    var localWrapper = Pools.Wrappers[FormName.WaitingForUserAction] as WaitingForUserActionWrapper;
                    if (localWrapper != null)
                    {
                        localWrapper.PackageName = this.PackageName;
                        localWrapper.InstallationFile = this.InstallationFile;
                    }
                }
            }
        }

        private void DragInstallationFile(object args)
        {
            // The path comes from BaseDragFunctionality; the package name is derived from it under
            // the same warning rule as FileDialogCommand.
            this.InstallationFile = this.BaseDragFunctionality(args);

            if (this.IsShowPackageNameWarning)
            {
                PackageName = FileSystemHelper.GetFileNameWithoutExtension(InstallationFile);
            }
        }


        #region INotifySnapshotProcess Members

        /// <summary>
        /// Removes the RunOnce entry through the SelectModeNew wrapper, then hides this window and
        /// returns to mode selection.
        /// </summary>
        public void ProcessCanceled()
        {
            var wrapper = Pools.GetWrapper(FormName.SelectModeNew) as SelectModeNewWrapper;
            if (wrapper != null)
            {
                wrapper.RemoveRunOnceKey();
            }

            if (Pools.Forms.ContainsKey(FormName.InstallationMonitoringNew))
            {
                var window = Pools.Forms[FormName.InstallationMonitoringNew] as InstallationMonitoringNew;
                if (window != null)
                {
                    window.Hide();
                }
            }
            Pools.Show(FormName.SelectModeNew_v3_0);
        }

        /// <summary>
        /// Only the RunOnce entry is removed; the window and its state are left as they are.
        /// </summary>
        public void ProcessError(Exception error)
        {
            var wrapper = Pools.GetWrapper(FormName.SelectModeNew) as SelectModeNewWrapper;
            if (wrapper != null)
            {
                wrapper.RemoveRunOnceKey();
            }
        }

        #endregion

        /// <summary>
        /// Runs only when the window becomes visible. It resets the error and rebuilds the
        /// scanned-item views, then re-raises every property backed by the shared configuration,
        /// which may have changed while the window was hidden.
        /// </summary>
        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            var isVisible = (bool)args.NewValue;
            if(!isVisible)
            {
                return;
            }

            this.HasError = false;
            this.OnPropertyChanged("WindowTitle");
            this.OnPropertyChanged("InstallationFile");
            this.OnPropertyChanged("AutoInstall");
            GetScannedItems();
            this.OnPropertyChanged("IsSysTracer");
            this.OnPropertyChanged("SnapShotPath");
            this.OnPropertyChanged("DockuGenerator");
            this.OnPropertyChanged("PackageName");
            this.OnPropertyChanged("IsShowPackageNameWarning");
            // Re-reading IsFolderExist also refreshes IsIncorrectPackageName as a side effect of
            // its getter.
            this.OnPropertyChanged("IsFolderExist");
        }
        #endregion

        private void ProcessTimer()
        {
            // The first tick fires after one second and then every second on a thread-pool thread.
            processTimer = new System.Threading.Timer(Tick, "go", 1000, 1000);
        }

        private void StopProcessTimer()
        {
            processTimer.Dispose();
        }
        public void CreateRunOnceKey(string workFlowOption)
        {
            // Takes the create-package mutex before the RunOnce entry is written.
            GeneralConfiguration.TrySetCreatePackageMutex();

            // Windows runs values under the current user's RunOnce key once, at the next logon,
            // and then removes them.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true);
            // Builds a command line of the form "<base dir>MSIGenerator.exe" -s2 <workflow>
            // "<snapshot folder>" "<profile>" "<package>"; each path-like argument is quoted so
            // that spaces survive.
            string value = "\"" + ZlpPathHelper.GetFullPath(AppDomain.CurrentDomain.BaseDirectory) + "MSIGenerator.exe\" -s2" + " " + workFlowOption + " " + '"' + SnapshotConfiguration.SnapShotFolder + '"' + " " + '"' + GeneralConfiguration.DefaultProfileName + '"' + " " + '"' + GeneralConfiguration.PackageName + '"';
            if (rk != null)
            {
                rk.SetValue("MsiGenStartup", value, RegistryValueKind.String);
            }
            else
            {
                // If the RunOnce key cannot be opened for writing, it is created and the same
                // value is written.
                rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
                rk.SetValue("MsiGenStartup", value, RegistryValueKind.String);
            }
        }

        private void Tick(object data)
        {
            // TimeSpan's default text starts with hh:mm:ss, so "00:01:05.1234567" becomes
            // "00:01:05".
            this.ProcessTime = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime).ToString().Substring(0, 8);
        }

        public string SnapTime
        {
            get
            {
                return this.snapTime;
            }
            set
            {
                this.snapTime = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SnapTime"));
            }
        }

        #region [ Methods ]
        public void ValidatePackageName()
        {
            // Setting false first means that a true result which is already true still passes
            // through a false-to-true change and raises two notifications.
            IsShowPackageNameWarning = false;
            IsShowPackageNameWarning = string.IsNullOrEmpty(PackageName);
            // Uniqueness is checked only when the snapshot folder exists; otherwise the previous
            // flag value is kept. "Office" clashes with an existing "OFFICE.mgsn" because both
            // sides are lowercased.
            if (ZlpIOHelper.DirectoryExists(SnapShotPath))
            {
                var files = ZlpIOHelper.GetFiles(SnapShotPath);
                IsSnapshotNameNotUnique = files.Any(item => item.Name.ToLower().Equals(PackageName.ToLower() + ".mgsn"));
            }
            // Compares the bare name length, without the ".mgsn" extension, to the configured
            // maximum.
            IsSnapshotNameTooLong = PackageName.Length > GeneralConfiguration.MaxLenghtFileFolderName;
            OnPropertyChanged("IsFolderExist");
            OnPropertyChanged("PackageName");
            var tst = IsNotificationPresent;
            OnPropertyChanged("IsNotificationPresent");
            return;
        }

        /// <summary>
        /// A fixed set of three items — permissions, services and devices — listed next to drives
        /// and registry roots.
        /// </summary>
        IEnumerable<BusinessLayer.Common.Configurations.SnapshotConfiguration.ScannedItem> ScannedItemsByGenerator()
        {
            yield return new BusinessLayer.Common.Configurations.SnapshotConfiguration.ScannedItem(BusinessLayer.Common.Configurations.SnapshotConfiguration.PermissionsSnapshot);
            yield return new BusinessLayer.Common.Configurations.SnapshotConfiguration.ScannedItem(BusinessLayer.Common.Configurations.SnapshotConfiguration.ServicesSnapshot);
            yield return new BusinessLayer.Common.Configurations.SnapshotConfiguration.ScannedItem(BusinessLayer.Common.Configurations.SnapshotConfiguration.DevicesSnapshot);
        }

        private void GetScannedItems()
        {
            // GetDefaultView returns the shared default view of each static collection, so sorting
            // or filtering it affects every binding to the same source.
            LocalDrives = CollectionViewSource.GetDefaultView(BusinessLayer.Common.Configurations.SnapshotConfiguration.LocalDrives);
            RegistryRoots = CollectionViewSource.GetDefaultView(BusinessLayer.Common.Configurations.SnapshotConfiguration.RegistryRoots);
            // The iterator yields new ScannedItem objects on each enumeration.
            GeneratorScannedItems = CollectionViewSource.GetDefaultView(ScannedItemsByGenerator());
        }
        #endregion
    }
}
