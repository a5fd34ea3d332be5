/*
 * Drives the installation-monitoring window: it starts snapshots and comparisons, shows their
 * progress and elapsed time, and moves the user on to the next window when a step ends. Commands
 * call SnapshotFacade, which reports back through the INotifySnapshotProcess callbacks
 * (SnapshotStarted, SnapshotCreated, CompareStarted, DiffFileCreated, CmeCreated, ProcessCanceled,
 * ProcessError). Most state lives in the static GeneralConfiguration and SnapshotConfiguration and
 * in Pools (windows, wrappers and the running BackgroundWorker), so most getters read through to
 * them instead of caching. A polling thread runs until the snapshot is marked complete or aborted,
 * and a one-second timer runs until a completion, cancel or error callback stops it. In automatic
 * mode the callbacks chain a comparison after snapshot 2 and then close the window with a result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.ExternalTools;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Utils;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using PACE.Common;
using PACE.Common.MessageBox;
using MSIGeneratorWPF.Utils;
using ZetaLongPaths;
using MessageBox = System.Windows.MessageBox;

namespace MSIGeneratorWPF.BAL.Wrappers
{
	public class InstallationMonitoringWrapper : BasicWrapper, INotifySnapshotProcess
	{
		#region Fields
		/// <summary>
		/// Receives every InstallationMonitoringLogEvent sent through the default messenger;
		/// SnapshotCreated looks for the first Error entry here, and SnapshotStarted empties it so
		/// entries from an earlier run cannot count.
		/// </summary>
		private readonly Collection<InstallationMonitoringLogEvent> installLog;
		/// <summary>
		/// Polls progress while a snapshot runs; it is created anew by each SnapshotStarted call
		/// that passes a worker.
		/// </summary>
		private Thread progressThread;
		private bool isFolderExist;
		private string processTime;
		private string snapInfo;
		private bool isSnapShotComplited;
		private bool isIncorrectPackageName;
		private bool hasError;
		private string errorText;
		private bool isSnapshotNameNotUnique;
		private bool isSnapshotNameTooLong;
		/// <summary>
		/// Drives Tick once a second between StartTimer and StopTimer; null while no step is being
		/// timed.
		/// </summary>
		private Timer processTimer;
		/// <summary>
		/// Given by SetExclusionList and handed to the facade only when an automatic run compares
		/// snapshots after snapshot 2.
		/// </summary>
		private ExclusionList exclusionList;
		/// <summary>
		/// Id of the running snapshot: SnapshotCreated checks for 1 and 2, and AutoClose picks the
		/// snapshot-2 close only for 2.
		/// </summary>
		private int snapshotId;
		#endregion

		#region Public Properties
		public ICollectionView LocalDrives { get; private set; }

		public ICollectionView RegistryRoots { get; private set; }

		public ICollectionView GeneratorScannedItems { get; private set; }

		#endregion

		#region Commands

		/// <summary>
		/// Each read of a command property builds a new BaseCommand around the handler.
		/// </summary>
		public ICommand CreateSnapshotCommand { get { return new BaseCommand(CreateSnapshot); } }

		public ICommand CompareSnapshotsCommand { get { return new BaseCommand(CompareSnapshots); } }

		public ICommand CloseCommand { get { return new BaseCommand(HideForm); } }

		public ICommand ClosePoolCommand { get { return new BaseCommand(ClosePool); } }

		public ICommand NextCommand { get { return new BaseCommand(Next); } }

		public ICommand DialogCommand { get { return new BaseCommand(FileDialogCommand); } }

		public InstallationMonitoringWrapper()
		{
			// Declared as Collection but built as a BindingList, so additions also raise
			// list-change events.
			this.installLog = new BindingList<InstallationMonitoringLogEvent>();
			// The registration is process-wide: an event sent from any thread or class while this
			// wrapper is registered is appended.
			Messenger.Default.Register<InstallationMonitoringLogEvent>(this,
			                                                           obj => installLog.Add(obj));
		}

		public ICommand DragInstallationFileCommand
		{
			get { return new BaseCommand(DragInstallationFile); }
		}

		public ICommand OpenDocuGeneratorSiteCommand
		{
			get
			{
				return new BaseCommand(o =>
				                       PaceMessageBox.Show(Messages.GetText("DocuGeneratorRequiredDilogMessage")));
			}
		}

		public string LastSavedSnaphotPath { get; set; }

		public ICommand RunExplorerAtCommand { get { return new BaseCommand(RunExplorerAt); } }

		public void SnapshotStarted(int snapshotId)
		{
			// Pools.BackgroundWorker must already be set, because its IsBusy is read here; the
			// window is enabled only while that worker is idle.
			this.snapshotId = snapshotId;
			IsEnabled = !Pools.BackgroundWorker.IsBusy;
			this.installLog.Clear();
		}

		public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker)
		{
			// Stored first so that SnapshotStarted(int), HideForm and ClosePool see this worker.
			Pools.BackgroundWorker = snapshotWorker;

			SnapshotStarted(snapshotId);
			// A new Thread is a foreground thread by default, so the process keeps running until
			// this loop ends. Every 200 ms it compares the shared progress with the last values it
			// saw and raises PropertyChanged only for what changed, which keeps the bindings from
			// being flooded.
			this.progressThread = new Thread(() =>
			                                 {
			                                 	int lastProgressCurrent = 0;
			                                 	int lastProgressMaximum = 0;
			                                 	int lastScanCount = 0;
			                                 	while (!IsSnapShotComplited
			                                 	       && !SnapshotConfiguration.AbortSnapshoting)
			                                 	{
			                                 		// Count() walks the whole ScanningItems sequence, so
			                                 		// it is read again after the notification to store
			                                 		// the latest count.
			                                 		if (lastScanCount !=
			                                 		    SnapshotConfiguration.ProgressState.ScanningItems.Count())
			                                 		{
			                                 			OnPropertyChanged(new PropertyChangedEventArgs("ProgressBarText"));
			                                 			lastScanCount =
			                                 				SnapshotConfiguration.ProgressState.ScanningItems.Count();
			                                 		}

			                                 		if (lastProgressCurrent != ProgressCurrent)
			                                 		{
			                                 			OnPropertyChanged(new PropertyChangedEventArgs("ProgressCurrent"));
			                                 			OnPropertyChanged(new PropertyChangedEventArgs("ProgressBarText"));
			                                 			lastProgressCurrent = ProgressCurrent;
			                                 		}
			                                 		if (lastProgressMaximum != ProgressMaximum)
			                                 		{
			                                 			OnPropertyChanged(new PropertyChangedEventArgs("ProgressMaximum"));
			                                 			lastProgressMaximum = ProgressMaximum;
			                                 		}

			                                 		// t.Hours is only the hour part of the span, so
			                                 		// whole days are not shown. At 1 h 5 min 7 s this
			                                 		// gives "01:05:07"; at 0 h 5 min 7 s the hours are
			                                 		// left out and it gives "05:07".
			                                 		TimeSpan t = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
			                                 		ProcessTime =
			                                 			(t.Hours == 0 ? string.Empty : t.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":")
			                                 			+ t.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":"
			                                 			+ t.Seconds.ToString("D2", CultureInfo.InvariantCulture);
			                                 		Thread.Sleep(200);
			                                 	}
			                                 	// Raised once more after the loop ends, so the label
			                                 	// switches to the done text or to the deleting text.
			                                 	OnPropertyChanged(new PropertyChangedEventArgs("ProgressBarText"));
			                                 });
			progressThread.Start();
		}

		public string WindowTitle
		{
			get
			{
				if (!GeneralConfiguration.IsSysTracer)
				{
					return Messages.GetText("FIRST_SYSTEM_SNAPSHOT");
				}
				return Messages.GetText("CREATE_SNAPSHOT");
			}
		}

		/// <summary>
		/// The getter also sets IsIncorrectPackageName. An empty name gives false and not
		/// incorrect. A name with any invalid file or path character (for example "a/b") gives
		/// false and incorrect. Otherwise it reports whether PackageFolder\&lt;PackageName&gt;
		/// exists.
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
		/// Persisted in GeneralConfiguration; ValidatePackageName sets it to true exactly when
		/// PackageName is empty.
		/// </summary>
		public bool IsShowPackageNameWarning
		{
			get { return GeneralConfiguration.IsShowPackageNameWarning; }
			set
			{
				if (value != GeneralConfiguration.IsShowPackageNameWarning)
				{
					GeneralConfiguration.IsShowPackageNameWarning = value;
					OnPropertyChanged("IsShowPackageNameWarning");
				}
			}
		}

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
					OnPropertyChanged(new PropertyChangedEventArgs("ProcessTime"));
				}
			}
		}

		/// <summary>
		/// Raises on every set, even when the text is unchanged, unlike the guarded setters.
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
				OnPropertyChanged(new PropertyChangedEventArgs("SnapInfo"));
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
					OnPropertyChanged(new PropertyChangedEventArgs("IsSysTracer"));
				}
			}
		}

		/// <summary>
		/// The polling thread stops once this is true, and ActualizeSnapshotName renames only while
		/// it is true.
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
					OnPropertyChanged(new PropertyChangedEventArgs("IsSnapShotComplited"));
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
					OnPropertyChanged(new PropertyChangedEventArgs("InstallationFile"));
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
					OnPropertyChanged(new PropertyChangedEventArgs("AutoInstall"));
				}
			}
		}

		public bool IsDockuGeneratorAvailible
		{
			get { return ICMCreatorTool.Instance.IsAvailible; }
		}

		/// <summary>
		/// Raises on every set, with no equality check.
		/// </summary>
		public bool DockuGenerator
		{
			get { return GeneralConfiguration.StartICMCreator; }
			set
			{
				GeneralConfiguration.StartICMCreator = value;
				OnPropertyChanged(new PropertyChangedEventArgs("DockuGenerator"));
			}
		}

		/// <summary>
		/// Validation runs only after a real change, so setting the same name again leaves the
		/// warning flags as they are.
		/// </summary>
		public string PackageName
		{
			get { return GeneralConfiguration.PackageName; }
			set
			{
				if (value != GeneralConfiguration.PackageName)
				{
					GeneralConfiguration.PackageName = value;
					OnPropertyChanged(new PropertyChangedEventArgs("PackageName"));
					ValidatePackageName();
				}
			}
		}

		public bool IsIncorrectPackageName
		{
			get
			{
				return this.isIncorrectPackageName;
			}
			set
			{
				if (value != this.isIncorrectPackageName)
				{
					this.isIncorrectPackageName = value;
					OnPropertyChanged("IsIncorrectPackageName");
				}
			}
		}

		public string SnapShotPath
		{
			get { return SnapshotConfiguration.SnapShotFolderSysTracer; }
		}

		/// <summary>
		/// Read by the polling thread, which raises ProgressCurrent when FinishedNum moves.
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
		/// An abort takes priority over a finished snapshot, and a finished snapshot over the
		/// scanning list. The names of the items being scanned are joined with ", " and appended
		/// straight after the Scanning text.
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
				return !SnapshotConfiguration.ProgressState.ScanningItems.Any()
				       	? Messages.GetText("Scanning") + " ..."
				       	: Messages.GetText("Scanning")
				       	  + string.Join(", ", SnapshotConfiguration.ProgressState.ScanningItems.Select(item => item.Name));
			}
		}

		public bool HasError
		{
			get
			{
				return this.hasError;
			}
			set
			{
				if (value != this.hasError)
				{
					this.hasError = value;
					OnPropertyChanged("HasError");
				}
			}
		}

		public string ErrorText
		{
			get
			{
				return this.errorText;
			}
			set
			{
				if (value != this.errorText)
				{
					this.errorText = value;
					OnPropertyChanged("ErrorText");
				}
			}
		}

		public bool IsSnapshotNameNotUnique
		{
			get
			{
				return isSnapshotNameNotUnique;
			}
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
		/// True while the name is empty or any of the four name flags is set; ValidatePackageName
		/// raises it after it recomputes them.
		/// </summary>
		public bool IsNotificationPresent
		{
			get
			{
				return string.IsNullOrEmpty(GeneralConfiguration.PackageName) || IsIncorrectPackageName
				       || IsShowPackageNameWarning || IsSnapshotNameTooLong || IsSnapshotNameNotUnique;
			}
		}
		#endregion
		#region INotifySnapshotProcess Members

		/// <summary>
		/// The completion steps come first (the DONE mark, the timer, the cursor, the error flag),
		/// so every later branch, including the early returns, leaves the window in its finished
		/// state.
		/// </summary>
		public void SnapshotCreated(int snapshotId)
		{
			IsEnabled = !Pools.BackgroundWorker.IsBusy;
			SnapInfo = SnapInfo + " " + Messages.GetText("DONE");
            OnPropertyChanged(new PropertyChangedEventArgs("ProgressBarText"));

			IsSnapShotComplited = true;
			StopTimer();

			Mouse.OverrideCursor = null;//Change cursor to default
			HasError = false;
			// An automatic run (-a1, -snapshot) ends with its snapshot; after snapshot 2 (-a2) the
			// snapshots are compared first, filtered by the exclusion list that the run merged.
			if (GeneralConfiguration.AutoMode && snapshotId == 2)
			{
				// The comparison reports back through DiffFileCreated, which closes the automatic
				// run, so the method returns without calling AutoClose here.
				var facade = new SnapshotFacade(this);
				facade.SetExclusionList(exclusionList);
				facade.CompareSnapshots(SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.DiffFileLocation, string.Empty);
				return;
			}
			if (GeneralConfiguration.AutoMode)
			{
				AutoClose(true);
				return;
			}
			// The rest of the method runs only when the WaitingForUserAction wrapper in Pools is a
			// WaitingForUserActionWrapper; otherwise the SelectMode buttons are not re-enabled.
			if (!(Pools.GetWrapper(FormName.WaitingForUserAction) is WaitingForUserActionWrapper))
				return;
			var select = Pools.GetWrapper(FormName.SelectMode) as SelectModeWrapper;
			if (select != null)
			{
				select.IsButtonsEnabled = true;
			}
			// Only the first Error entry counts: its Step becomes the error text, the log is
			// cleared, and the method returns before Next and before any RunOnce entry is written.
			foreach (InstallationMonitoringLogEvent logEvent in installLog)
			{
				if (logEvent.Type == InstallationMonitoringLogEvent.LogType.Error)
				{
					HasError = true;
					ErrorText = logEvent.Step;
					installLog.Clear();
					return;
				}
			}

			// Only outside SysTracer mode does a finished snapshot move straight on to the
			// waiting-for-user window; in SysTracer mode the window stays open so the snapshot can
			// be renamed or compared.
			if(!HasError && !GeneralConfiguration.IsSysTracer)
				Next(null);

			// After the first snapshot of an interactive, non-SysTracer run with the Immediately
			// packaging method, a RunOnce entry with the "msi" option is written. This runs after
			// Next has already switched windows.
			if(snapshotId==1 && !GeneralConfiguration.IsSilenceMode && !GeneralConfiguration.AutoMode && !GeneralConfiguration.IsSysTracer)
				if(ExternalSnapshotTool.PackagingMethod == ExternalSnapshotTool.PackagingMethodEnum.Immediately)
					CreateRunOnceKey("msi");
				
		}

		public void CompareStarted()
		{
			// Keeps the window disabled while the stored worker is busy.
			IsEnabled = !Pools.BackgroundWorker.IsBusy;
		}

        public void CompareStarted(BackgroundWorker compareWorker)
        {
            Pools.BackgroundWorker = compareWorker;
            CompareStarted();
        }

		/// <summary>
		/// In automatic mode this ends the run that SnapshotCreated chained after snapshot 2;
		/// because snapshotId is still 2, AutoClose takes the snapshot-2 close.
		/// </summary>
		public void DiffFileCreated(string diffFilePath)
		{
			StopTimer();
			if (GeneralConfiguration.AutoMode)
			{
				AutoClose(true);
			}
		}

		/// <summary>
		/// Ends an automatic run: the window writes result.ok or result.failed and closes the
		/// program, beside the snapshots after snapshot 1, beside the diff file after snapshot 2.
		/// </summary>
		private void AutoClose(bool isOk)
		{
			// If the registered window is not an InstallationMonitoring, nothing is written and
			// nothing closes.
			var window = Pools.Forms[FormName.InstallationMonitoring] as InstallationMonitoring;
			if (window == null)
			{
				return;
			}
			if (snapshotId == 2)
			{
				window.AutoClose2(isOk);
			}
			else
			{
				window.AutoClose1(isOk);
			}
		}

		/// <summary>
		/// The current-machine exclusion is written: the run is over, so its clock stops and the
		/// create-package lock and the resume entry go.
		/// </summary>
		public void CmeCreated()
		{
			StopTimer();
			IsEnabled = !Pools.BackgroundWorker.IsBusy;
			SnapInfo = SnapInfo + " " + Messages.GetText("DONE");
			Mouse.OverrideCursor = null;
			Helper.RemoveRunOnceKey();
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// Once the user edits the name of a finished SysTracer snapshot, the saved .mgsn file is
		/// renamed to &lt;PackageName&gt;.mgsn. It returns false only when the user cancels the
		/// overwrite of an existing file, and callers then stop. It returns true without renaming
		/// while the snapshot is unfinished, outside SysTracer mode, or while any name check fails.
		/// For example, a last saved file "...\Host.mgsn" and the name "App" move the file to
		/// "...\App.mgsn".
		/// </summary>
		public bool ActualizeSnapshotName()
		{
			if (!IsSnapShotComplited || !IsSysTracer || string.IsNullOrEmpty(GeneralConfiguration.PackageName)
			    || IsIncorrectPackageName || IsShowPackageNameWarning || IsSnapshotNameTooLong)
				return true;
			string newFilePath = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolderSysTracer, GeneralConfiguration.PackageName + ".mgsn");
			// The paths are compared in lower case, so a change in case alone is not treated as a
			// new name. The rename is also skipped when the last saved file no longer exists.
			if (ZlpIOHelper.FileExists(GeneralConfiguration.LastSysTracerSavedSnapshotPath) && !newFilePath.ToLower().Equals(GeneralConfiguration.LastSysTracerSavedSnapshotPath.ToLower()))
			{
				if (ZlpIOHelper.FileExists(newFilePath))
				{
					if (MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), String.Format(Messages.GetText("SnapshotNameOverwriteText"), PackageName)).ButtonClicked == MessageBoxResult.Cancel)
					{
						return false;
					}
					// The existing target is deleted first, so the move below can use that name.
					ZlpIOHelper.DeleteFile(newFilePath);
				}
				ZlpIOHelper.MoveFile(GeneralConfiguration.LastSysTracerSavedSnapshotPath, newFilePath);
				GeneralConfiguration.LastSysTracerSavedSnapshotPath = newFilePath;
			}
			return true;
		}

		/// <summary>
		/// The previous snapshot's name is settled first, because the name is then overwritten with
		/// a generated one.
		/// </summary>
		void CreateSnapshot(object args)
		{
			if(!ActualizeSnapshotName())
				return;
			var resultPath = SnapshotConfiguration.SnapShotFolderSysTracer;
			// The date and time parts are not zero-padded, so 9:05:03 gives the ending "_9_5_3".
			GeneralConfiguration.PackageName = Environment.MachineName + "_" + string.Format("{0}_{1}_{2}_{3}_{4}_{5}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
			OnPropertyChanged("PackageName");
			// Recomputes the uniqueness, length and warning flags for the generated name.
			ValidatePackageName();
			resultPath = ZlpPathHelper.Combine(resultPath, GeneralConfiguration.PackageName + ".mgsn");

			// Recorded so that a later ActualizeSnapshotName call can rename this file once the
			// user edits the name.
			GeneralConfiguration.LastSysTracerSavedSnapshotPath = resultPath;
			GeneralConfiguration.IsSysTracer = true;

			// Cleared before the facade starts, so the polling thread and the rename guard treat
			// the run as active.
			IsSnapShotComplited = false;

			new SnapshotFacade(this).CreateSnapshot(resultPath, 1);
			OnPropertyChanged("SnapShotPath");
		}

		void CompareSnapshots(object args)
		{
			// Any pending rename is applied before leaving this window.
			if (!ActualizeSnapshotName())
				return;
			Pools.Show(FormName.WaitingForUserAction);
			Pools.Forms[FormName.InstallationMonitoring].Hide();
		}

		void HideForm(object args)
		{
			if (!ActualizeSnapshotName())
				return;
			// While a worker runs it is only asked to cancel and the window stays open; with no
			// active worker the view goes back to SelectMode.
			if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
			{
				Pools.BackgroundWorker.CancelAsync();
			}
			else
			{
				if (Pools.Forms.ContainsKey(FormName.InstallationMonitoring))
					Pools.Forms[FormName.InstallationMonitoring].Hide();
				Pools.Show(FormName.SelectMode);
			}
			// Set in both branches; it ends the polling loop and switches ProgressBarText to the
			// deleting-process name.
			SnapshotConfiguration.AbortSnapshoting = true;
		}

		void ClosePool(object args)
		{
			if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
			{
				Pools.BackgroundWorker.CancelAsync();
			}
			SnapshotConfiguration.AbortSnapshoting = true;
			// Unlike HideForm, this skips the rename step and closes all pooled windows.
			Pools.Close();
		}

		public void ProcessCanceled()
		{
			StopTimer();
			// Removes any resume entry, such as the one written by CreateRunOnceKey, so a
			// cancelled run does not restart at logon.
			Helper.RemoveRunOnceKey();
			if (Pools.Forms.ContainsKey(FormName.InstallationMonitoring))
			{
				var form = Pools.Forms[FormName.InstallationMonitoring];
				if (form != null)
				{
					form.Hide();
				}
			}
			Pools.Show(FormName.SelectMode);
		}

		public void ProcessError(Exception error)
		{
			StopTimer();
			Helper.RemoveRunOnceKey();
			// Only automatic runs react beyond stopping the timer; they close with a failed
			// result.
			if (GeneralConfiguration.AutoMode)
			{
				AutoClose(false);
			}
		}

		void Next(object args)
		{
			// The wait cursor covers the saves and the window switch.
			using (new OverrideCursor(Cursors.Wait))
			{
				// The scanned-resource list and the per-user settings are saved before any window
				// changes, so the next window starts from them.
				SnapshotConfiguration.SaveScannedResourceList();
				GeneralConfiguration.SavePerUserConfig();

				Window window;
				if (Pools.Forms.TryGetValue(FormName.InstallationMonitoring, out window))
				{
					window.Hide();
				}
				// SelectMode and SelectPackagingMetod are hidden only when they are visible.
				if (Pools.Forms.TryGetValue(FormName.SelectMode, out window) && window.IsVisible)
				{
					window.Hide();
					Mouse.OverrideCursor = null;
				}
				if (Pools.Forms.TryGetValue(FormName.SelectPackagingMetod, out window) && window.IsVisible)
				{
					window.Hide();
					Mouse.OverrideCursor = null;
				}
			    Pools.Show(FormName.WaitingForUserAction);
			}
		}

		/// <summary>
		/// Does nothing unless args is a path to an existing directory; a pending rename is applied
		/// first, so Explorer shows the final file name.
		/// </summary>
		void RunExplorerAt(object args)
		{
			var arguments = args as string;

			if (string.IsNullOrEmpty(arguments))
				return;

			if (!ZlpIOHelper.DirectoryExists(arguments))
				return;
			if(!ActualizeSnapshotName())
				return;
			var process = new Process { StartInfo = { FileName = "explorer.exe", Arguments = arguments } };
			process.Start();
			// Close only releases this process object; the Explorer window keeps running.
			process.Close();
		}

		public void SetExclusionList(ExclusionList exclusionList)
		{
			this.exclusionList = exclusionList;
		}

		/// <summary>
		/// The dialog starts in the current installation file's location, or in the snapshot folder
		/// when none is set.
		/// </summary>
		void FileDialogCommand(object args)
		{
			//install path
			var dialog = new OpenFileDialog
					   {
						 Filter = "Installation Files|*.msi;*.exe;*.bat;*.cmd;*.vbs",
						 CheckFileExists = true,
						 InitialDirectory = string.IsNullOrEmpty(InstallationFile)
											  ? SnapshotConfiguration.SnapShotFolder
											  : InstallationFile
					   };
			var result = dialog.ShowDialog();
			if (result.HasValue && result.Value)
			{
				InstallationFile = dialog.FileName;
				// The package name follows the chosen file's name without extension and also
				// becomes the generated package name.
				PackageName = FileSystemHelper.GetFileNameWithoutExtension(InstallationFile);
				GeneralConfiguration.GeneratedPackageName = PackageName;
				
				// The waiting-for-user wrapper gets the same name and file, so both windows agree.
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

		void DragInstallationFile(object args)
		{
			InstallationFile = BaseDragFunctionality(args);
			// The drop replaces the package name only while the empty-name warning is shown, so a
			// name the user typed is kept.
			if(IsShowPackageNameWarning)
				PackageName = FileSystemHelper.GetFileNameWithoutExtension(InstallationFile);
		}

		#endregion

		#region Override Methods

		public void VisibleChange(DependencyPropertyChangedEventArgs args)
		{
			// Runs only when the window becomes visible; hiding does nothing.
			if (!(bool)args.NewValue)
			{
				return;
			}
			HasError = false;
			OnPropertyChanged("WindowTitle");
			
			OnPropertyChanged("InstallationFile");
			OnPropertyChanged("AutoInstall");

			// The drive and registry views are rebuilt before the remaining properties are raised.
			GetScannedItems();
			
			OnPropertyChanged("IsSysTracer");
			OnPropertyChanged("SnapShotPath");
			OnPropertyChanged("DockuGenerator");
			OnPropertyChanged("PackageName");
			OnPropertyChanged("IsShowPackageNameWarning");
			// Raising IsFolderExist makes its getter run again, which also refreshes
			// IsIncorrectPackageName.
			OnPropertyChanged("IsFolderExist");
		}
		#endregion

		public void CreateRunOnceKey(string workFlowOption)
		{
			// The create-package lock is taken before the resume entry is written.
			GeneralConfiguration.TrySetCreatePackageMutex();
			RegistryKey runOnce =
				Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce",
				                                true);
			// The value has the form "<base dir>MSIGenerator.exe" -s2 <option> "<snapshot folder>"
			// "<profile>" "<package>"; for example "C:\App\MSIGenerator.exe" -s2 msi "D:\Snaps"
			// "Default" "App". BaseDirectory normally ends with a separator, so the exe name is
			// joined directly.
			string link = "\"" + ZlpPathHelper.GetFullPath(AppDomain.CurrentDomain.BaseDirectory) + "MSIGenerator.exe\" -s2" + " " +
						  workFlowOption + " " + '"' + SnapshotConfiguration.SnapShotFolder + '"' + " " + '"' +
						  GeneralConfiguration.DefaultProfileName + '"' + " " + '"' +
						  GeneralConfiguration.PackageName + '"';
			// OpenSubKey returns null when the RunOnce key is missing, so the key is created in
			// that case; Windows runs the value once at the next logon and then removes it.
			if (runOnce != null)
			{
				runOnce.SetValue("MsiGenStartup", link, RegistryValueKind.String);
			}
			else
			{
				runOnce = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
				runOnce.SetValue("MsiGenStartup", link, RegistryValueKind.String);
			}
		}

		private string snapTime;
		public string SnapTime
		{
			get
			{
				return this.snapTime;
			}
			set
			{
				this.snapTime = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SnapTime"));
			}
		}

		/// <summary>
		/// The folder the current-machine exclusion (&lt;machine name&gt;.cme) is written to: the
		/// standard exclusion folder, where a capture looks for it. It is created when missing.
		/// </summary>
		public static string CreateCmePath()
		{
			// The directory is created only when missing, so callers always get an existing
			// folder.
			string cmePath = GeneralConfiguration.StandardExclusionFilesFolder;
			if (!ZlpIOHelper.DirectoryExists(cmePath))
			{
				ZlpIOHelper.CreateDirectory(cmePath);
			}
			return cmePath;
		}

		/// <summary>
		/// Sets the window up for the next step: "Snap1Clear" before the first snapshot,
		/// "Snap2Clear" before the second, "CompareStarted" when two snapshots are compared. What
		/// the last step showed (its time, its error, its done mark) is cleared.
		/// </summary>
		public void SetVisibility(string state)
		{
			HasError = false;
			ErrorText = string.Empty;
			SnapTime = string.Empty;
			// Null rather than empty, so the next time string written by Tick always differs and
			// raises ProcessTime.
			ProcessTime = null;
			// Only the two snapshot states reset the completion flag and the label;
			// "CompareStarted" and any other state just get the clearing above.
			switch (state)
			{
				case "Snap1Clear":
					IsSnapShotComplited = false;
					SnapInfo = Messages.GetText(Messages.SNAP1CRT_LABEL);
					break;
				case "Snap2Clear":
					IsSnapShotComplited = false;
					SnapInfo = Messages.GetText(Messages.SNAP2CRT_LABEL);
					break;
			}
		}

		/// <summary>
		/// Shows the time since the process started in ProcessTime, once a second, until the step
		/// ends.
		/// </summary>
		public void StartTimer()
		{
			// Any earlier timer is disposed first, so only one timer ticks at a time; a due time
			// of 0 fires the first tick at once.
			StopTimer();
			processTimer = new Timer(Tick, null, 0, 1000);
		}

		private void StopTimer()
		{
			// Calling this with no timer running does nothing, so completion, cancel and error
			// paths can all call it.
			if (processTimer != null)
			{
				processTimer.Dispose();
				processTimer = null;
			}
		}

		/// <summary>
		/// Hours are left out while they are zero, as in the snapshot progress.
		/// </summary>
		private void Tick(object data)
		{
			// Runs on a thread-pool thread and uses the same format as the polling thread.
			TimeSpan t = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
			ProcessTime = (t.Hours == 0 ? string.Empty : t.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":")
						  + t.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":"
						  + t.Seconds.ToString("D2", CultureInfo.InvariantCulture);
		}

		public void ValidatePackageName()
		{
			// Setting false and then the real value forces a change notification even when the
			// warning was already on.
			IsShowPackageNameWarning = false;
			IsShowPackageNameWarning = string.IsNullOrEmpty(PackageName);
			// The uniqueness flag is recomputed only when the snapshot folder exists; the match
			// ignores case, so "App" matches "app.MGSN".
			if(ZlpIOHelper.DirectoryExists(SnapShotPath))
				IsSnapshotNameNotUnique = ZlpIOHelper.GetFiles(SnapShotPath, "*.*").Any(item => item.Name.ToLower().Equals(PackageName.ToLower() + ".mgsn"));
			// PackageName must not be null here, since its Length is read; for example, with a
			// limit of 10 an 11-character name sets the flag.
			IsSnapshotNameTooLong = PackageName.Length > GeneralConfiguration.MaxLenghtFileFolderName;
			OnPropertyChanged("IsFolderExist");
			OnPropertyChanged("PackageName");
			OnPropertyChanged("IsNotificationPresent");
		}

		/// <summary>
		/// Yields the three fixed items (permissions, services, devices) that are always scanned,
		/// whatever the user selects.
		/// </summary>
		private IEnumerable<SnapshotConfiguration.ScannedItem> ScannedItemsByGenerator()
		{
			yield return new SnapshotConfiguration.ScannedItem(SnapshotConfiguration.PermissionsSnapshot);
			yield return new SnapshotConfiguration.ScannedItem(SnapshotConfiguration.ServicesSnapshot);
			yield return new SnapshotConfiguration.ScannedItem(SnapshotConfiguration.DevicesSnapshot);
		}

		/// <summary>
		/// GetDefaultView returns the same view for the same source collection, so the drive and
		/// registry views keep their current item and sort across calls.
		/// </summary>
		void GetScannedItems()
		{
			LocalDrives = CollectionViewSource.GetDefaultView(SnapshotConfiguration.LocalDrives);
			RegistryRoots = CollectionViewSource.GetDefaultView(SnapshotConfiguration.RegistryRoots);

			OnPropertyChanged("LocalDrives");
			OnPropertyChanged("RegistryRoots");
			GeneratorScannedItems = CollectionViewSource.GetDefaultView(ScannedItemsByGenerator());
		}
	}
}
