/*
 * Backs the start screen where the user picks what to do next. Each public command is built on
 * first read and cached. Its handler opens an existing .mgp or .appv project, creates a blank
 * project from a template, starts a snapshot or monitoring run, or launches the tailoring wizard.
 * Handlers share state through the static GeneralConfiguration and SnapshotConfiguration settings
 * and through Pools, which hands out other screens' wrappers and shows or hides their forms. Every
 * path that opens a project tries the diff-file mutex before showing the CreateMSI form and hiding
 * this one. The region at the end serves the older mode selection window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using Microsoft.Win32;
using PACE.Common.Logging;
using System.Windows;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.UI;
using System.Text.RegularExpressions;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Utils;
using MSIGeneratorWPF.Utils;
using MSIGeneratorWPF.UI.Wizards;

namespace MSIGeneratorWPF.BAL.Wrappers
{
	public class SelectModeWrapper : BasicWrapper
	{
		/// <summary>
		/// Text shown in the info panel; it is replaced only through MsiGeneratorInfoCommand when
		/// that command gets a string argument.
		/// </summary>
		private string info = "MsiGeneratorInfo";
		/// <summary>
		/// Recent snapshot entries for the view; UpdateSnapList rebuilds it, and the whole
		/// collection is swapped through SnapShotList rather than edited in place.
		/// </summary>
		private DispatchedObservableCollection<ZetaLongPaths.ZlpFileInfo> snapShotList = new DispatchedObservableCollection<ZetaLongPaths.ZlpFileInfo>();

		/// <summary>
		/// Turned off when a monitoring or snapshot run starts, so the buttons cannot start a
		/// second run. VisibleChange turns it back on whenever the form's visibility changes.
		/// </summary>
		public bool IsButtonsEnabled
		{
			get { return isButtonsEnabled; }
			set
			{
				isButtonsEnabled = value;
				OnPropertyChanged("IsButtonsEnabled");
			}
		}

		private bool permission = SnapshotConfiguration.ScanPermissions;

		/// <summary>
		/// Whether the snapshots taken from here scan permissions; it starts as the snapshot
		/// settings have it, and the settings window sets it when they are saved.
		/// </summary>
		public bool Permission
		{
			get { return permission; }
			set
			{
				permission = value;
				OnPropertyChanged("Permission");
			}
		}

		private ICommand downLoadNewVersionCommand;
		private ICommand msiGeneratorInfoCommand;
		private ICommand selectModeNewFormIsLoadedCommand;
		private ICommand closePoolCommand;
		private ICommand editAppVCommand;
		private ICommand editMgpCommand;
		private ICommand createSnapshotCommand;
		private ICommand compareSnapshotsCommand;
		private ICommand openRecentProjectCommand;
		private ICommand createNewMgpCommand;
		private bool isButtonsEnabled = true;
		private ICommand monitoringCreatePackageCommand;
		private ICommand shveyaCommand;
		private ICommand snapshotCommand;

		public ICommand SelectModeNewFormIsLoadedCommand
		{
			// Each command is created once on first read and then reused, so bindings that read
			// the property twice get the same instance.
			get { return selectModeNewFormIsLoadedCommand ?? (selectModeNewFormIsLoadedCommand = new BaseCommand(SelectModeNewFormIsLoaded)); }
		}

		public ICommand DownLoadNewVersionCommand
		{
			get { return downLoadNewVersionCommand ?? (downLoadNewVersionCommand = new BaseCommand(DownLoadNewVersion)); }
		}

		public ICommand ClosePoolCommand
		{
			get { return closePoolCommand ?? (closePoolCommand = new BaseCommand(ClosePool)); }
		}

		public ICommand MsiGeneratorInfoCommand
		{
			get { return msiGeneratorInfoCommand ?? (msiGeneratorInfoCommand = new BaseCommand(MsiGeneratorInfo)); }
		}

		public ICommand ShveyaCommand
		{
			get { return shveyaCommand ?? (shveyaCommand = new BaseCommand(ShveyaCommandExecute)); }
		}


		/// <summary>
		/// Starts the license check on the CreateMSI wrapper, then waits for its result on a
		/// background worker so the UI thread is not blocked. The worker is stored in
		/// Pools.BackgroundWorker, so ClosePool can cancel it if the application is closed while it
		/// waits.
		/// </summary>
		private void ShveyaCommandExecute(object args)
		{
			CreateMSIWrapper createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
			createMsiWrapper.CheckLicense();

			Pools.BackgroundWorker = new BackgroundWorker()
			{
				WorkerSupportsCancellation = true
			};
			Pools.BackgroundWorker.DoWork += ProceedShveya;
			Pools.BackgroundWorker.RunWorkerCompleted += ShveyaCheckLicenceWorkerCompleted;
			Pools.BackgroundWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Runs off the UI thread. It blocks until the CreateMSI wrapper's license reset event is
		/// signalled, then marks the run cancelled if the license form was cancelled. When no
		/// CreateMSI wrapper is found, the wait is skipped and only the cancel flag is checked.
		/// </summary>
		private void ProceedShveya(object sender, DoWorkEventArgs e)
		{
			CreateMSIWrapper createMsiWrapper = (Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper);
			if (createMsiWrapper != null)
			{
				createMsiWrapper.CheckForLicenseResetEventNewDesign.Wait();
			}
			if (LicenseFormWrapper.IsCancel)
			{
				e.Cancel = true;
				return;
			}
		}

		/// <summary>
		/// Runs after the worker finishes. The wizard opens only when the license step was not
		/// cancelled; it opens as a modal dialog owned by the main window.
		/// </summary>
		static private void ShveyaCheckLicenceWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (!e.Cancelled)
			{
				var tailoringWizardWrapper = new TailoringWizard();
				var wizardBasicOptionsFormNew = new WizardWindowCore
				{
					DataContext = tailoringWizardWrapper,
					Owner = Application.Current.MainWindow
				};
				Logger.Log(LogLevel.Info, "[UserAction] Starting tailoring wizard");
				wizardBasicOptionsFormNew.ShowDialog();
			}
		}

		public ICommand EditMgpCommand
		{
			// Both edit commands share OpenPackage; the flag only narrows the file dialog's filter
			// to .mgp (true) or .appv (false).
			get { return editMgpCommand ?? (editMgpCommand = new BaseCommand(param => OpenPackage(true))); }
		}

		public ICommand EditAppVCommand
		{
			get { return editAppVCommand ?? (editAppVCommand = new BaseCommand(param => OpenPackage(false))); }
		}

		public ICommand CreateSnapshotCommand
		{
			get { return createSnapshotCommand ?? (createSnapshotCommand = new BaseCommand(CreateSnapshot)); }
		}

		public ICommand CompareSnapshotsCommand
		{
			get { return compareSnapshotsCommand ?? (compareSnapshotsCommand = new BaseCommand(CompareSnapshots)); }
		}

		public string NewVersionString
		{
			get { return GeneralConfiguration.NewVersionString; }
		}

		public bool IsNewVersionAvailable
		{
			get { return GeneralConfiguration.IsNewVersionAvailable; }
		}

		public DispatchedObservableCollection<ZetaLongPaths.ZlpFileInfo> SnapShotList
		{
			get { return snapShotList; }
			set
			{
				snapShotList = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SnapShotList"));
			}
		}

		/// <summary>
		/// Raises a change notification only when the value actually differs, so resending the same
		/// text does not refresh bindings.
		/// </summary>
		public string Info
		{
			get { return info; }
			set
			{
				if (value != info)
				{
					info = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Info"));
				}
			}
		}

		/// <summary>
		/// The value lives in GeneralConfiguration, and each real change is saved to the per-user
		/// configuration at once, so the panel state persists across sessions.
		/// </summary>
		public bool IsExpandedInfoPanel
		{
			get { return GeneralConfiguration.IsExpandedInfoPanel; }
			set
			{
				if (value != GeneralConfiguration.IsExpandedInfoPanel)
				{
					GeneralConfiguration.IsExpandedInfoPanel = value;
					GeneralConfiguration.SavePerUserConfig();
					OnPropertyChanged("IsExpandedInfoPanel");
				}
			}
		}

		/// <summary>
		/// Opens a known project path without a dialog. When the mutex is taken, only
		/// DiffFileLocation is set, so the path is treated as a project file rather than an .appv.
		/// When the mutex fails, the SelectMode form is shown again before the message so the user
		/// is left on this screen.
		/// </summary>
		public void EditPackage(string msiGenProjectPath)
		{
			if (GeneralConfiguration.TrySetDiffFileMutex(msiGenProjectPath))
			{                
				Helper.RemoveRunOnceKey();
				GeneralConfiguration.DiffFileLocation = msiGenProjectPath;
				Pools.Show(FormName.CreateMSI);
				Pools.Forms[FormName.SelectMode].Hide();
				UpdateDataAfterOpenCreateMsiForm(msiGenProjectPath);
			}
			else
			{
				Logger.Log(LogLevel.Warning, Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath);
				Pools.Show(FormName.SelectMode);
				MsgBoxWPFWrapper.ShowMessage(
						Messages.GetText("FILE_IS_OPENED_TITLE"),
						string.Format(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath),
						isToggleButtons: false,
						useMinWidthWorkAround: false,
						buttonOkText: null,
						validationRegex: null,
						validationForbiddenCharsRegex: null,
						tooltipData: null,
						titleBarImage: null,
						labelMessageText: null,
						btnNoText: null,
						cbMessageText: null);
			}
		}

		/// <summary>
		/// Buttons are re-enabled on every visibility change, whether the form is shown or hidden.
		/// The progress state, the snapshot list and the waiting-form flag are reset only when the
		/// new value is true, meaning the form became visible.
		/// </summary>
		public void VisibleChange(DependencyPropertyChangedEventArgs args)
		{
			IsButtonsEnabled = true;

			if (!(bool)args.NewValue) return;
			SnapshotConfiguration.ProgressState.Reset();
			SnapShotList = UpdateSnapList();
			GeneralConfiguration.FillPackageTypeInWaitingForUserForm = false;
		}

		/// <summary>
		/// When an earlier open failed with access denied, the failing path is reported once, the
		/// flag is cleared so it is not reported again, and the file dialog opens with both .appv
		/// and .mgp filters so the user can choose another file.
		/// </summary>
		void SelectModeNewFormIsLoaded(object args)
		{
			if(GeneralConfiguration.IsAccessDenied)
			{
				MsgBoxWPFWrapper.ShowMessage(
					Messages.GetText("FailedToOpenFile"),
					string.Format("{0}: {1}", Messages.GetText("FailedToOpenFile"), GeneralConfiguration.PathToFileIsAccessDenied),
					isToggleButtons: false,
					useMinWidthWorkAround: false,
					buttonOkText: null, 
					validationRegex: null, 
					validationForbiddenCharsRegex: null, 
					tooltipData: null, 
					titleBarImage: null, 
					labelMessageText: null, 
					btnNoText: null, 
					cbMessageText: null);
				GeneralConfiguration.IsAccessDenied = false;

				OpenPackage(null);
			}
		}

		/// <summary>
		/// A busy background worker is asked to cancel, and the snapshot maker's cancel event is
		/// set so a snapshot waiting on it can stop. Pools.Close runs whether or not a worker was
		/// busy.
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

		/// <summary>
		/// Non-string arguments, including null, are ignored and leave Info unchanged.
		/// </summary>
		void MsiGeneratorInfo(object args)
		{
			string param = args as string;
			if (param != null)
			{
				Info = param;
			}
		}

		/// <summary>
		/// A null isMgp lists both extensions in one filter; true or false lists only .mgp or
		/// .appv. The dialog starts in the last project's folder, or in the package folder when
		/// none is set.
		/// </summary>
		void OpenPackage(bool? isMgp)
		{
			Helper.RemoveRunOnceKey();
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Filter = isMgp != null ? string.Format("{0}|*{1}", Messages.GetText("PROJECT_FILES"), isMgp.Value ? ".mgp" : ".appv") : string.Format("{0}|*{1}; *{2}", Messages.GetText("PROJECT_FILES"), ".appv", ".mgp"),
				CheckFileExists = true,
				InitialDirectory = string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? GeneralConfiguration.PackageFolder : GeneralConfiguration.DiffFileLocation
			};

			var result = openFileDialog.ShowDialog();
			// ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
			// does nothing.
			if (result == true)
			{
				Logger.Log(LogLevel.Info, string.Format("[UserAction] Opening project {0}", openFileDialog.FileName));
				using (new OverrideCursor(Cursors.Wait))
				{
					string projectFileName = openFileDialog.FileName;
					// The mutex is tried before any location is stored, so a project held by
					// another instance leaves the current settings untouched.
					if (GeneralConfiguration.TrySetDiffFileMutex(projectFileName))
					{
						// Only one of AppvFileLocation and DiffFileLocation is set at a time, and
						// the other is cleared, so later code can tell which kind of file was
						// opened. The extension test ignores case here.
						if (openFileDialog.FileName.EndsWith(".appv", StringComparison.OrdinalIgnoreCase))
						{
							GeneralConfiguration.AppvFileLocation = openFileDialog.FileName;
							GeneralConfiguration.DiffFileLocation = null;
						}
						else
						{
							GeneralConfiguration.AppvFileLocation = null;
							GeneralConfiguration.DiffFileLocation = openFileDialog.FileName;
						}
						Pools.Show(FormName.CreateMSI);
						Pools.Forms[FormName.SelectMode].Hide();
						UpdateDataAfterOpenCreateMsiForm(openFileDialog.FileName);
						var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
						// If the CreateMSI wrapper is missing, the form switch has already
						// happened; only the recent-projects refresh is skipped.
						if (createMsiWrapper == null) return;
						createMsiWrapper.UpdateRecentProjectsList();
					}
					else
					{
						Logger.Log(LogLevel.Warning, Messages.GetText("FILE_IS_OPENED"), projectFileName);
						MsgBoxWPFWrapper.ShowMessage(
						Messages.GetText("FILE_IS_OPENED_TITLE"),
						string.Format(Messages.GetText("FILE_IS_OPENED"), projectFileName),
						isToggleButtons: false,
						useMinWidthWorkAround: false,
						buttonOkText: null,
						validationRegex: null,
						validationForbiddenCharsRegex: null,
						tooltipData: null,
						titleBarImage: null,
						labelMessageText: null,
						btnNoText: null,
						cbMessageText: null);
					}
				}
			}
		}

		/// <summary>
		/// Shared by the open paths after the CreateMSI form is shown. If that form reported a
		/// problem while loading, it is sent back to its home screen. The opened path is then moved
		/// to the top of the recent list, and the snapshot list is rebuilt.
		/// </summary>
		private void UpdateDataAfterOpenCreateMsiForm(string pathToFile)
		{
			if (GeneralConfiguration.CreateMsiNewFormHasProblem) //transferData is failed
			{
				var createMsiNewWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
				if (createMsiNewWrapper != null) createMsiNewWrapper.HomeScreen(null);
			}
			Helper.SetNewestPathOfDiffFileOnTop(pathToFile);
			SnapShotList = UpdateSnapList();
		}

		/// <summary>
		/// Builds a timestamped snapshot name from the machine name and date and time parts with no
		/// zero padding. For example, minute 5 and second 7 give "_5_7" at the end. The name is
		/// saved as the package name and the last SysTracer snapshot path. The capture is then
		/// started through the installation monitoring wrapper, and its form is shown.
		/// </summary>
		void CreateSnapshot(object args)
		{
			Helper.RemoveRunOnceKey();
			GeneralConfiguration.ProccesStartTime = DateTime.Now;
			string snapshotPath = SnapshotConfiguration.SnapShotFolderSysTracer;

			GeneralConfiguration.PackageName = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}",
				Environment.MachineName, DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
				DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
			snapshotPath = ZetaLongPaths.ZlpPathHelper.Combine(snapshotPath, GeneralConfiguration.PackageName + ".mgsn");

			Logger.Log(LogLevel.Info, string.Format("[UserAction] Creating snapshot {0}", snapshotPath));
			GeneralConfiguration.LastSysTracerSavedSnapshotPath = snapshotPath;
			InstallationMonitoringWrapper wrapper = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
			// Without the monitoring wrapper nothing is started, but PackageName and
			// LastSysTracerSavedSnapshotPath have already been changed above.
			if (wrapper == null) return;
			GeneralConfiguration.IsSysTracer = true;
			wrapper.IsSnapShotComplited = false;
			wrapper.ValidatePackageName();
		    var manager = new SnapshotFacade(wrapper);
			// Unlike the monitoring run, this passes a full .mgsn file path rather than the
			// snapshot folder.
			manager.CreateSnapshot(snapshotPath, 1);
			Pools.Show(FormName.InstallationMonitoring);
			Pools.Forms[FormName.SelectMode].Hide();
		}

		/// <summary>
		/// Only switches to the waiting form in SysTracer mode; the comparison itself runs from
		/// that form.
		/// </summary>
		void CompareSnapshots(object args)
		{
			Helper.RemoveRunOnceKey();
			BusinessLayer.Configurations.GeneralConfiguration.IsSysTracer = true;
			Pools.Show(FormName.WaitingForUserAction);
			Pools.Forms[FormName.SelectMode].Hide();
		}

		void DownLoadNewVersion(object args)
		{
			ShowUrl(GeneralConfiguration.DownloadProductUrl);
		}

		public ICommand OpenRecentProjectCommand
		{
			get { return openRecentProjectCommand ?? (openRecentProjectCommand = new BaseCommand(OpenRecentProject)); }
		}

		/// <summary>
		/// Ignores null, non-string and empty arguments. The file type is chosen before checking
		/// that the file exists, so a missing file still changes the stored locations. This
		/// extension test is case-sensitive, unlike OpenPackage, so a path ending in ".APPV" is
		/// stored as a project file.
		/// </summary>
		void OpenRecentProject(object args)
		{
			string pathToFile = args as string;
			if (pathToFile == null) return;
			if (pathToFile.IsNullOrEmpry()) return;
			Logger.Log(LogLevel.Info, string.Format("[UserAction] Opening recent project {0}", pathToFile));

			if (pathToFile.EndsWith(".appv"))
			{
				GeneralConfiguration.AppvFileLocation = pathToFile;
				GeneralConfiguration.DiffFileLocation = null;
			}
			else
			{
				GeneralConfiguration.AppvFileLocation = null;
				GeneralConfiguration.DiffFileLocation = pathToFile;
			}
			
			// A missing file is reported, and the snapshot list is rebuilt so the view reflects
			// the files that still exist.
			if (!ZetaLongPaths.ZlpIOHelper.FileExists(pathToFile))
			{
				MsgBoxWPFWrapper.ShowMessage(
					Messages.GetText("APP_NAME"),
					Messages.GetText("ProjectFileNotFoundText"),
					isToggleButtons: false,
					useMinWidthWorkAround: false,
					buttonOkText: null, 
					validationRegex: null, 
					validationForbiddenCharsRegex: null, 
					tooltipData: null, 
					titleBarImage: null, 
					labelMessageText: null, 
					btnNoText: null, 
					cbMessageText: null);
				SnapShotList = UpdateSnapList();
			}
			else
			{
				using (new OverrideCursor(Cursors.Wait))
				{
					if (GeneralConfiguration.TrySetDiffFileMutex(pathToFile))
					{
						Pools.Show(FormName.CreateMSI);
						Pools.Forms[FormName.SelectMode].Hide();
						UpdateDataAfterOpenCreateMsiForm(pathToFile);
						CreateMSIWrapper wrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
						if (wrapper == null) return;
						wrapper.UpdateRecentProjectsList();
					}
					else
					{
						Logger.Log(LogLevel.Warning, Messages.GetText("FILE_IS_OPENED"), GeneralConfiguration.DiffFileLocation);
						MsgBoxWPFWrapper.ShowMessage(
						Messages.GetText("FILE_IS_OPENED_TITLE"),
						string.Format(Messages.GetText("FILE_IS_OPENED"), GeneralConfiguration.DiffFileLocation),
						isToggleButtons: false,
						useMinWidthWorkAround: false,
						buttonOkText: null,
						validationRegex: null,
						validationForbiddenCharsRegex: null,
						tooltipData: null,
						titleBarImage: null,
						labelMessageText: null,
						btnNoText: null,
						cbMessageText: null);
						SnapShotList = UpdateSnapList();
					}
				}
			}
		}
		/// <summary>
		/// Splits the stored LastTenSnaps list on ';', keeps only the files that exist, and
		/// reverses the order so the last stored path comes first. For "a;b;c" with b missing, this
		/// gives [c, a]. A file info built from a fixed string is then inserted at index 0, and a
		/// null at index 0 ahead of it. The result is [null, fixed entry, c, a], so the view always
		/// receives those two items first.
		/// </summary>
		private static DispatchedObservableCollection<ZetaLongPaths.ZlpFileInfo> UpdateSnapList()
		{
			List<ZetaLongPaths.ZlpFileInfo> fileInfos =
				GeneralConfiguration.LastTenSnaps.Split(';').Where(ZetaLongPaths.ZlpIOHelper.FileExists).Select(path => new ZetaLongPaths.ZlpFileInfo(path)).ToList();
            fileInfos.Reverse();

            var rtfileInfo = new ZetaLongPaths.ZlpFileInfo("A7340B57-395A-426B-AEFA-C8E66EBD106F");
            fileInfos.Insert(0, rtfileInfo); 
            fileInfos.Insert(0, null);
			var result = new DispatchedObservableCollection<ZetaLongPaths.ZlpFileInfo>(fileInfos);
			return result;
		}

		public ICommand CreateNewMgpCommand
		{
			get { return createNewMgpCommand ?? (createNewMgpCommand = new BaseCommand(CreateNewMgp)); }
		}

		/// <summary>
		/// A missing package name falls back to "diffFile" and is passed through
		/// Helper.DefaultNotExistingName with the package folder before being offered in the
		/// dialog.
		/// </summary>
		void CreateNewMgp(object param)
		{
			if (string.IsNullOrEmpty(GeneralConfiguration.PackageName))
			{
				GeneralConfiguration.PackageName = "diffFile";
			}
			GeneralConfiguration.IsShowPackageNameWarning = true;

			GeneralConfiguration.PackageName = Helper.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);

			// The dialog's text entry is checked against two patterns: one requiring at least one
			// character, and one listing the characters <, >, :, ", /, \, |, ? and * that file
			// names cannot contain.
			MsgBoxWPFWrapper.Result result  = MsgBoxWPFWrapper.ShowMessage(
							Messages.GetText("CREATE_MGP_TITLE"),
							Messages.GetText("CREATE_MGP_TEXT"),
							true,
							true,
							new Regex("^.+$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
							Messages.GetText("WarningToolTipAutomaticaly"),
							new Regex("[<>:\"/\\\\\\|\\?\\*]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
							Messages.GetText("ProjectPathWarning"),
							null,
							null,
							Messages.GetText("MessageBtnCreate"),
							GeneralConfiguration.PackageName
							);
			if(result.ButtonClicked != MessageBoxResult.OK)
			{
				return;
			}

			// The entered text names both the folder and the file. For "App", the project is
			// PackageFolder\App\App.mgp.
			string projectFileName = string.Format("{0}{1}", result.Text, ".mgp");
			Logger.Log(LogLevel.Info, string.Format("[UserAction] Creating blank project {0}", projectFileName));

			string projectFolder = ZetaLongPaths.ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, result.Text);
			string path = ZetaLongPaths.ZlpPathHelper.Combine(projectFolder, projectFileName);
			string newMgpTemplatePath = GeneralConfiguration.NewMgpTemplatePath;
			// An existing folder of that name is refused outright, so an existing project is never
			// overwritten by the template.
			if (ZetaLongPaths.ZlpIOHelper.DirectoryExists(projectFolder))
			{
				MsgBoxWPFWrapper.ShowMessage(
					Messages.GetText("INVALID_PROJECT_TITLE"),
					Messages.GetText("INVALID_PROJECT_TEXT"),
					isToggleButtons: false,
					useMinWidthWorkAround: false,
					buttonOkText: null, 
					validationRegex: null, 
					validationForbiddenCharsRegex: null, 
					tooltipData: null, 
					titleBarImage: null, 
					labelMessageText: null, 
					btnNoText: null, 
					cbMessageText: null);
				return;
			}
			try
			{
				ZetaLongPaths.ZlpIOHelper.CreateDirectory(projectFolder);
				// The template is copied with overwrite allowed; the folder was just created, so
				// nothing existing is replaced.
				ZetaLongPaths.ZlpIOHelper.CopyFile(newMgpTemplatePath, path, true);
			}
			catch (Exception exception)
			{
				Logger.Log(LogLevel.Error, "Can't create blank project", exception);
				MsgBoxWPFWrapper.ShowMessage(
					"Can't create project!", 
					string.Format("Please check your permissions to folder: '{0}'.", projectFolder),
					isToggleButtons: false,
					useMinWidthWorkAround: false,
					buttonOkText: null, 
					validationRegex: null, 
					validationForbiddenCharsRegex: null, 
					tooltipData: null, 
					titleBarImage: null, 
					labelMessageText: null, 
					btnNoText: null, 
					cbMessageText: null);
				// On failure the folder may already have been created, and it is left in place.
				return;
			}
			using (new OverrideCursor(Cursors.Wait))
			{
				string pathToFile = path;
				// On success the new project goes to the top of the recent list, the template's
				// summary info is reloaded, and the project is saved at once through the CreateMSI
				// save command.
				if (GeneralConfiguration.TrySetDiffFileMutex(pathToFile))
				{
					GeneralConfiguration.DiffFileLocation = pathToFile;
					Pools.Show(FormName.CreateMSI);
					Pools.Forms[FormName.SelectMode].Hide();
					Helper.SetNewestPathOfDiffFileOnTop(path);
					CreateMSIWrapper createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
					if (createMsiWrapper != null)
					{
						createMsiWrapper.UpdateRecentProjectsList();
						createMsiWrapper.ApplicationWrapper.ReloadTemplateSummaryInfo(true);
						createMsiWrapper.SavePackageCommand.Execute(null);
					}
				}
				else
				{
					Logger.Log(LogLevel.Warning, Messages.GetText("FILE_IS_OPENED"), pathToFile);
					MsgBoxWPFWrapper.ShowMessage(
					   Messages.GetText("FILE_IS_OPENED_TITLE"),
					   string.Format(Messages.GetText("FILE_IS_OPENED"), pathToFile),
					   isToggleButtons: false,
					   useMinWidthWorkAround: false,
					   buttonOkText: null,
					   validationRegex: null,
					   validationForbiddenCharsRegex: null,
					   tooltipData: null,
					   titleBarImage: null,
					   labelMessageText: null,
					   btnNoText: null,
					   cbMessageText: null);
				}
			}
		}

		public ICommand MonitoringCreatePackageCommand
		{
			get { return monitoringCreatePackageCommand ?? (monitoringCreatePackageCommand = new BaseCommand(ExecuteMonitoringCreatePackageCommand)); }
		}

		/// <summary>
		/// Passes the fixed string "Monitoring", which must parse as a PackagingMethodEnum name or
		/// MonitoringCommandExecute throws.
		/// </summary>
		void ExecuteMonitoringCreatePackageCommand(object args)
		{
			MonitoringCommandExecute("Monitoring");
		}

		/// <summary>
		/// Disables the buttons before anything else, so the NotSupportedException thrown for an
		/// unparsable method leaves them disabled until the form's visibility next changes.
		/// </summary>
		void MonitoringCommandExecute(object args)
		{
			IsButtonsEnabled = false;

			ExternalSnapshotTool.PackagingMethodEnum packagingMethodFromString;
			if (args == null || !Enum.TryParse(args.ToString(), out packagingMethodFromString))
			{
				throw new NotSupportedException("Not supported pacjaging method " + args);
			}
			Logger.Log(LogLevel.Info, string.Format("[UserAction] Capturing Installation {0}", args));

			ExternalSnapshotTool.PackagingMethod = packagingMethodFromString;
			GeneralConfiguration.IsSysTracer = false;

			Mouse.OverrideCursor = Cursors.Wait;

			if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
			{
				ZetaLongPaths.ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);
			}

			// Removes the working files of an earlier run from the snapshot folder before the
			// first snapshot is taken.
			foreach (var file in files)
			{
				Helper.DeleteFile(ZetaLongPaths.ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, file));
			}
			FirstSnapshotPrepareStart();

			Mouse.OverrideCursor = Cursors.Wait;
			// Marks monitoring as started on the waiting form's monitoring wrapper; the snapshot
			// path below passes false instead.
			SetMonitoringStarted(true);
		}
		/// <summary>
		/// The first entry, "snapshot1.mgsn", is the file Snap1Existing inspects; all three are
		/// deleted when monitoring starts.
		/// </summary>
		private readonly string[] files = new[] { "snapshot1.mgsn", "snapshot2.mgsn", "monitoring.xml" };

		private void SetMonitoringStarted(bool value)
		{
			WaitingForUserActionWrapper wrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
			if (wrapper != null)
			{
				wrapper.MonitoringWrapper.IsMonitoringStarted = value;
			}
		}

		/// <summary>
		/// Prepares settings for a new capture, then starts the first snapshot into the snapshot
		/// folder. A non-empty StaticPackageName wins over the current name, and an empty name
		/// falls back to "diffFile" before DefaultNotExistingName is applied. The diff file
		/// location and install path are cleared, pack-dir use is turned off, Option is set to "1"
		/// and the reboot flag is cleared.
		/// </summary>
		private void FirstSnapshotPrepareStart()
		{
			Helper.RemoveRunOnceKey();
			GeneralConfiguration.ProccesStartTime = DateTime.Now;
			if (!string.IsNullOrEmpty(GeneralConfiguration.StaticPackageName))
			{               
				GeneralConfiguration.PackageName = GeneralConfiguration.StaticPackageName;
			}
			if (string.IsNullOrEmpty(GeneralConfiguration.PackageName))
			{
				GeneralConfiguration.PackageName = "diffFile";
			}
			GeneralConfiguration.IsShowPackageNameWarning = true;

			GeneralConfiguration.PackageName = Helper.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);

			// GeneratedPackageName keeps the name as computed here, separate from PackageName.
			GeneralConfiguration.GeneratedPackageName = GeneralConfiguration.PackageName;
			
			GeneralConfiguration.DiffFileLocation = string.Empty;
			GeneralConfiguration.InstallPath = string.Empty;
			GeneralConfiguration.UsePackDir = false;
			GeneralConfiguration.Option = "1";

			if (GeneralConfiguration.IsRebooted)
			{
				GeneralConfiguration.IsRebooted = false;
			}

			string snapshotFolderSave = SnapshotConfiguration.SnapShotFolder;

			if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(snapshotFolderSave))
			{
				ZetaLongPaths.ZlpIOHelper.CreateDirectory(snapshotFolderSave);
			}

			SnapshotConfiguration.SnapShotFolder = snapshotFolderSave;

			InstallationMonitoringWrapper wrapper = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
			// Without the monitoring wrapper, the settings above are already changed but no
			// snapshot is started.
			if (wrapper == null) return;
			using (new OverrideCursor(Cursors.Wait))
			{
				BusinessLayer.Configurations.GeneralConfiguration.IsSysTracer = false;
				wrapper.IsSnapShotComplited = false;

                var manager = new SnapshotFacade(wrapper);
                manager.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, true);

			}
		}

		/// <summary>
		/// Like the monitoring path, but an existing first snapshot is checked before anything
		/// else, and the user may cancel. On cancel the buttons are re-enabled and no settings
		/// beyond the packaging method and SysTracer flag change.
		/// </summary>
		void SnapshotCommandExecute(object args)
		{
			IsButtonsEnabled = false;
		
			ExternalSnapshotTool.PackagingMethodEnum packagingMethodFromString;
			if (args == null || !Enum.TryParse(args.ToString(), out packagingMethodFromString))
			{
				throw new NotSupportedException("Not supported pacjaging method " + args);
			}
			ExternalSnapshotTool.PackagingMethod = packagingMethodFromString;
			GeneralConfiguration.IsSysTracer = false;

			if (!Snap1Existing())
			{
				IsButtonsEnabled = true;
				return;
			};

			// Cleared before the new first snapshot is prepared, so resources from an earlier scan
			// do not carry into this run.
			SnapshotConfiguration.ResetScannedResourceList();

			// Creating SNAP1.
			FirstSnapshotPrepareStart();
			SetMonitoringStarted(false);
			using (new OverrideCursor(Cursors.Wait))
			{
				Pools.Show(FormName.InstallationMonitoring);
				Pools.Forms[FormName.SelectMode].Hide();
			}
		}

		/// <summary>
		/// Decides whether the snapshot run may go on; it returns false only when the user
		/// dismisses the continue dialog. A missing or zero-length snapshot1.mgsn triggers a
		/// cleanup of the snapshot folder. For the instrumentation-and-SysTracer method, the old
		/// file is deleted without asking. Otherwise the dialog decides: true keeps the file, null
		/// stops, and false deletes it.
		/// </summary>
		private bool Snap1Existing()
		{
			string snap1MsgsnFileName = ZetaLongPaths.ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, new List<string>(files).First());
			if (!ZetaLongPaths.ZlpIOHelper.FileExists(snap1MsgsnFileName) || new ZetaLongPaths.ZlpFileInfo(snap1MsgsnFileName).Length <= 0)
			{
				using (new OverrideCursor(Cursors.Wait))
				{
					ExternalSnapshotTool.Current.CleanUp(SnapshotConfiguration.SnapShotFolder);
				}
				return true;
			}
			
			if (ExternalSnapshotTool.PackagingMethod == ExternalSnapshotTool.PackagingMethodEnum.InstrumentationAndSysTracerMonitoring)
			{
				using (new OverrideCursor(Cursors.Wait))
				{
					// A failed delete is only logged, and the method still returns true, so the
					// run continues with the old file in place.
					try
					{
						ZetaLongPaths.ZlpIOHelper.DeleteFile(snap1MsgsnFileName);
					}
					catch
					{
						Logger.Log(LogLevel.Error, "Can't delete existing snapshot: " + snap1MsgsnFileName);
					}
				}
				return true;
			}

			// Pools.ShowDialog returns a nullable bool, and the three outcomes are handled
			// separately below.
			var dialogModeResult = Pools.ShowDialog(FormName.ContinuedProcess);

			if (dialogModeResult == true)
			{
				return true;
			}
			if (dialogModeResult == null)
			{
				return false;
			}

			using (new OverrideCursor(Cursors.Wait))
			{
				try
				{
					ZetaLongPaths.ZlpIOHelper.DeleteFile(snap1MsgsnFileName);
				}
				catch
				{
					Logger.Log(LogLevel.Error, "Can't delete existing snapshot: " + snap1MsgsnFileName);
				}
			}
			return true;
		}

		public ICommand SnapshotCommand
		{
			get { return snapshotCommand ?? (snapshotCommand = new BaseCommand(ExecuteSnapshotCommand)); }
		}

		void ExecuteSnapshotCommand(object args)
		{
			// Passes the fixed string "Snapshotting", which must parse as a PackagingMethodEnum
			// name or SnapshotCommandExecute throws.
			SnapshotCommandExecute("Snapshotting");
		}

		#region The old mode selection window (SelectMode.xaml)

		private bool option1 = true;
		private bool option2;
		private bool option3;
		private bool option4;
		private bool option5;
		private string diffFileLocation;
		private DispatchedObservableCollection<ExcList> excLists;

		/// <summary>
		/// Option 1: capture an installation into a new package (the one chosen at first).
		/// </summary>
		public bool Option1
		{
			get { return option1; }
			set { option1 = value; OnPropertyChanged("Option1"); }
		}

		/// <summary>
		/// Option 2: open an existing difference file.
		/// </summary>
		public bool Option2
		{
			get { return option2; }
			set { option2 = value; OnPropertyChanged("Option2"); }
		}

		/// <summary>
		/// Option 3: make the current-machine exclusion.
		/// </summary>
		public bool Option3
		{
			get { return option3; }
			set { option3 = value; OnPropertyChanged("Option3"); }
		}

		/// <summary>
		/// Option 4: take a standalone snapshot.
		/// </summary>
		public bool Option4
		{
			get { return option4; }
			set { option4 = value; OnPropertyChanged("Option4"); }
		}

		/// <summary>
		/// Option 5: compare two standalone snapshots.
		/// </summary>
		public bool Option5
		{
			get { return option5; }
			set { option5 = value; OnPropertyChanged("Option5"); }
		}

		/// <summary>
		/// The difference file that option 2 opens.
		/// </summary>
		public string DiffFileLocation
		{
			get { return diffFileLocation; }
			set { diffFileLocation = value; OnPropertyChanged("DiffFileLocation"); }
		}

		/// <summary>
		/// The index of the package type chosen for the difference file of option 2; the first type
		/// unless another is chosen.
		/// </summary>
		public int SelectedFileType { get; set; }

		/// <summary>
		/// The exclusion list files (.exl) of the standard exclusion folder that option 5 can
		/// compare with; read on first use.
		/// </summary>
		public DispatchedObservableCollection<ExcList> ExcLists
		{
			get
			{
				// Built once on first read. If the folder is missing, the list stays empty and is
				// not read again later, because the field is no longer null.
				if (excLists == null)
				{
					excLists = new DispatchedObservableCollection<ExcList>();
					if (ZetaLongPaths.ZlpIOHelper.DirectoryExists(GeneralConfiguration.StandardExclusionFilesFolder))
					{
						excLists.AddRange(ZetaLongPaths.ZlpIOHelper.GetFiles(GeneralConfiguration.StandardExclusionFilesFolder, "*.exl").Select(file => new ExcList(file.FullName)));
					}
				}
				return excLists;
			}
		}

		#endregion
	}
}
