/*
 * Drives the packaging-method selection screen. It fills a fixed five-row feature table and
 * exposes commands to create a blank project from a template, start monitoring, start snapshot
 * mode, go back to the home screen or close. The monitoring and snapshot commands both turn the
 * command parameter into ExternalSnapshotTool.PackagingMethod and fetch SelectModeNewWrapper_v3_0
 * from Pools. Both then call FirstSnapshotPrepareStart, which resets the shared
 * GeneralConfiguration values and starts the first snapshot. State passes between screens through
 * static configuration classes and the wrappers and windows held in Pools. IsButtonsEnabled is
 * cleared when a command starts and set back to true whenever the window's visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using MSIGeneratorWPF.Utils;
using ZetaLongPaths;
using System.IO;
using System.Text.RegularExpressions;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class SelectPackagingMetodWrapper : BasicWrapper
    {
        /// <summary>
        /// Read-only reference built once in the constructor. Each row holds a localized feature
        /// text and two flags, set as marked in the constructor comments.
        /// </summary>
        readonly DispatchedObservableCollection<ListViewSelectPackagingMethodFeatures> listViewData;
        bool isButtonsEnabled;

        public SelectPackagingMetodWrapper()
        {
            // The fifth row is the only one whose second flag is false; the fourth is the only one
            // whose first flag is false.
            listViewData = new DispatchedObservableCollection<ListViewSelectPackagingMethodFeatures>
                               {
                                   new ListViewSelectPackagingMethodFeatures(Messages.GetText("listViewPack_Method_feature1"), true, true),//Yes, Yes
                                   new ListViewSelectPackagingMethodFeatures(Messages.GetText("listViewPack_Method_feature2"), true, true),//Yes, Yes
                                   new ListViewSelectPackagingMethodFeatures(Messages.GetText("listViewPack_Method_feature3"), true, true),//Yes, Yes
                                   new ListViewSelectPackagingMethodFeatures(Messages.GetText("listViewPack_Method_feature4"), false, true),//No, Yes
                                   new ListViewSelectPackagingMethodFeatures(Messages.GetText("listViewPack_Method_feature5"), true, false)                    
                               };
        }

        /// <summary>
        /// Each read of a command property builds a new BaseCommand around the private handler.
        /// </summary>
        public ICommand MonitoringCommand
        {
            get
            {
                return new BaseCommand(MonitoringCommandExecute);
            }
        }

        public ICommand SnapshotCommand
        {
            get
            {
                return new BaseCommand(SnapshotCommandExecute);
            }
        }

        public ICommand ClosePoolCommand { get { return new BaseCommand(Close); } }

        public ICommand NewMgpCommand { get { return new BaseCommand(CreateNewMgp); } }

        /// <summary>
        /// Creates a project folder holding a copy of the template .mgp, locks it, then switches to
        /// the CreateMSI_v3_0 screen. Each failing check returns early with nothing shown.
        /// </summary>
        private void CreateNewMgp(Object param)
        {
            SelectModeNewWrapper_v3_0 selectWrapper = Pools.GetWrapper(FormName.SelectModeNew_v3_0) as SelectModeNewWrapper_v3_0;
            if (selectWrapper == null)
                return;

            // Falls back to "diffFile" only when no name is set, before the name is made unique
            // below.
            if (string.IsNullOrEmpty(GeneralConfiguration.PackageName))
                GeneralConfiguration.PackageName = "diffFile";
            GeneralConfiguration.IsShowPackageNameWarning = true;
            // The unique name from SelectModeNewWrapper_v3_0 replaces PackageName and is passed to
            // the dialog as its default text.
            GeneralConfiguration.PackageName = selectWrapper.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);

            // The first pattern matches any non-empty single-line name. The second matches any one
            // of the characters Windows forbids in file names. Each is passed with its own message
            // key.
            MsgBoxWPFWrapper.Result res = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("CREATE_MGP_TITLE"),
                                                                       Messages.GetText("CREATE_MGP_TEXT"),
                                                                       true, true, new Regex("^.+$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant), Messages.GetText("WarningToolTipAutomaticaly"),
                                                                       new Regex(@"[<>:""/\\\|\?\*]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant), Messages.GetText("ProjectPathWarning"),
                                                                       null, null, Messages.GetText("MessageBtnCreate"), GeneralConfiguration.PackageName);
            if (res.ButtonClicked != MessageBoxResult.OK)
                return;

            // Worked example: a text of "MyApp" gives projDir = PerUserPackage\MyApp and projPath
            // = PerUserPackage\MyApp\MyApp.mgp.
            string projFileName = res.Text + ".mgp";
            string projDir = Path.Combine(GeneralConfiguration.PerUserPackage, res.Text);
            string projPath = Path.Combine(projDir, projFileName);

            string templateProjPath = GeneralConfiguration.NewMgpTemplatePath;

            // An existing folder with that name is refused before anything is created, so an
            // existing project is never overwritten.
            if (ZlpIOHelper.DirectoryExists(projDir))
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("INVALID_PROJECT_TITLE"), 
                                             Messages.GetText("INVALID_PROJECT_TEXT"));
                return;
            }

            // The folder is created first because the copy needs it. The true argument lets the
            // copy overwrite a file of the same name. Any exception is logged and reported as a
            // permissions problem.
            try
            {
                ZlpIOHelper.CreateDirectory(projDir);
                ZlpIOHelper.CopyFile(templateProjPath, projPath, true);
            }
            catch (Exception exc)
            {
                Log.Error("Can't create blank project", exc);
                MsgBoxWPFWrapper.ShowMessage("Cant't create project!", 
                                             string.Format("Please check your permissions to folder: '{0}'.", projDir));
                return;
            }

            using (new OverrideCursor(Cursors.Wait))
            {
                string diffPath = projPath;
                // If the lock on the new .mgp cannot be taken, the file is reported as open and
                // the screen does not change.
                if(!GeneralConfiguration.TrySetDiffFileMutex(diffPath))
                {
                    Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), diffPath);
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), 
                                                 string.Format(Messages.GetText("FILE_IS_OPENED"), diffPath));
                    return;
                }

                // DiffFileLocation is set only after the lock succeeds; the next screen is shown
                // before this one is hidden.
                GeneralConfiguration.DiffFileLocation = diffPath;
                Pools.Show(FormName.CreateMSI_v3_0);
                Window forms = Pools.Forms[FormName.SelectPackagingMetod];
                forms.Hide();

                CreateMSIWrapper_v3_0 createMSIWrap = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
                if (createMSIWrap == null)
                    return;

                // Moves the new project to the top of the recent list first, so the refreshed list
                // on the create screen includes it.
                selectWrapper.SetNewestPathOfDiffFileOnTop(projPath);
                createMSIWrap.UpdateRecentProjectsList();
            }
        }

        public ICommand BackToHomeScreenCommand
        {
            get
            {
                return new BaseCommand(BackToHomeScreen);
            }
        }

        /// <summary>
        /// Unlike the Header setters, this raises the notification on every assignment, even when
        /// the value has not changed.
        /// </summary>
        public bool IsButtonsEnabled
        {
            get
            {
                return isButtonsEnabled;
            }
            set
            {
                isButtonsEnabled = value;
                OnPropertyChanged("IsButtonsEnabled");
            }
        }

        public DispatchedObservableCollection<ListViewSelectPackagingMethodFeatures> ListViewData
        {
            get
            {
                return listViewData;
            }
        }

        /// <summary>
        /// Runs on both show and hide and re-enables the buttons each time. The progress reset and
        /// flag clearing happen only when the window becomes visible.
        /// </summary>
        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            IsButtonsEnabled = true;
            bool v = (Boolean) args.NewValue;
            if (v == false) return;

            BusinessLayer.Common.Configurations.SnapshotConfiguration.ProgressState.Reset();
            GeneralConfiguration.FillPackageTypeInWaitingForUserForm = false;
        }
        /// <summary>
        /// Begins monitoring mode. The parameter's string form must parse as a PackagingMethodEnum
        /// value; otherwise NotSupportedException is thrown and the buttons stay disabled.
        /// </summary>
        private void MonitoringCommandExecute(Object args)
        {
            IsButtonsEnabled = false;
            BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.PackagingMethodEnum packagingMethodEnum;
            if(args == null ||
                !Enum.TryParse(args.ToString(), out packagingMethodEnum))
            {
                throw new NotSupportedException("Not supported pacjaging method " + args);
            } 
            // Stored statically before the wrapper checks, so it stays set even if a later check
            // returns early.
            ExternalSnapshotTool.PackagingMethod = packagingMethodEnum;

            SelectModeNewWrapper_v3_0 selectModeWrapp = Pools.GetWrapper(FormName.SelectModeNew_v3_0) as SelectModeNewWrapper_v3_0;
            if (selectModeWrapp == null)
                return;
            GeneralConfiguration.IsSysTracer = false;

            // The waiting screen's wrapper is required because its monitoring flag is set at the
            // end.
            WaitingForUserActionWrapper waitWrap = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;

            if (waitWrap == null)
                return;


            Mouse.OverrideCursor = Cursors.Wait;
            // Makes sure the snapshot folder exists before old files are removed from it.
            if (!ZlpIOHelper.DirectoryExists(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder))
            {
                ZlpIOHelper.CreateDirectory(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder);
            }

            //Cleaning before started new monitoring
            if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn")))
                ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn"));

            if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "snapshot2.mgsn")))
                ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "snapshot2.mgsn"));

            if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "monitoring.xml")))
                ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "monitoring.xml"));
            FirstSnapshotPrepareStart(selectModeWrapp);
            Mouse.OverrideCursor = Cursors.Wait;

            // Set after the first snapshot has been started; the snapshot command sets this same
            // flag to false.
            waitWrap.MonitoringWrapper.IsMonitoringStarted = true;
        }

        /// <summary>
        /// CancelAsync only asks the busy worker to stop. AbortSnapshoting is also set before the
        /// pool is closed, so running snapshot code can see the abort.
        /// </summary>
        private void Close(Object args)
        {
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
                Pools.BackgroundWorker.CancelAsync();
            using (new OverrideCursor(Cursors.Wait))
            {
                BusinessLayer.Common.Configurations.SnapshotConfiguration.AbortSnapshoting = true;
                Pools.Close();
            }
        }

        /// <summary>
        /// Begins snapshot mode. The parameter is parsed as in the monitoring command. The extra
        /// Snap1Existing check can stop the flow, and in that case it re-enables the buttons
        /// itself.
        /// </summary>
        private void SnapshotCommandExecute(Object args)
        {
            IsButtonsEnabled = false;
            BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool.PackagingMethodEnum packagingMethodEnum;
            if (args == null ||
                !Enum.TryParse(args.ToString(), out packagingMethodEnum))
            {
                throw new NotSupportedException("Not supported pacjaging method " + args);
            }
            ExternalSnapshotTool.PackagingMethod = packagingMethodEnum;

            SelectModeNewWrapper_v3_0 selectModeWrapp = Pools.GetWrapper(FormName.SelectModeNew_v3_0) as SelectModeNewWrapper_v3_0;
            if (selectModeWrapp == null)
                return;
            GeneralConfiguration.IsSysTracer = false;
            if (!selectModeWrapp.Snap1Existing())
            {
                IsButtonsEnabled = true;
                return;
            }
            // The scanned-resource list is cleared before the first snapshot so results from an
            // earlier run are not mixed in.
            BusinessLayer.Common.Configurations.SnapshotConfiguration.ResetScannedResourceList();

            FirstSnapshotPrepareStart(selectModeWrapp);

            WaitingForUserActionWrapper waitWrap = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (waitWrap == null)
                return;

            // Marks this as a snapshot session rather than monitoring, then shows the installation
            // monitoring screen and hides this one.
            waitWrap.MonitoringWrapper.IsMonitoringStarted = false;
            using (new OverrideCursor(Cursors.Wait))
            {
                Pools.Show(FormName.InstallationMonitoring);
                Window forma = Pools.Forms[FormName.SelectPackagingMetod];
                forma.Hide();
            }
        }

        /// <summary>
        /// While the background worker is busy, this only requests cancellation and stays on this
        /// screen. Otherwise it switches to the home screen. AbortSnapshoting is set in both cases.
        /// </summary>
        private void BackToHomeScreen(Object args)
        {
            SelectModeNewWrapper_v3_0 selectWrapper = Pools.GetWrapper(FormName.SelectModeNew_v3_0) as SelectModeNewWrapper_v3_0;
            if (selectWrapper != null)
            {
                selectWrapper.RemoveRunOnceKey();
            }

            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
                Pools.BackgroundWorker.CancelAsync();
            else
            {
                Pools.Show(FormName.SelectMode);
                Window formToHide = Pools.Forms[FormName.SelectPackagingMetod];
                formToHide.Hide();
            }
            
            BusinessLayer.Common.Configurations.SnapshotConfiguration.AbortSnapshoting = true;
        }

        /// <summary>
        /// Shared setup for both modes: clears the run-once key, records the start time, resets
        /// package settings and starts the first snapshot.
        /// </summary>
        private void FirstSnapshotPrepareStart(SelectModeNewWrapper_v3_0 selectModeWrapp)
        {
            selectModeWrapp.RemoveRunOnceKey();
            GeneralConfiguration.ProccesStartTime = DateTime.Now;

            // A static package name, when set, takes priority. Otherwise an empty name becomes
            // "diffFile". Either way the name is then made unique inside PackageFolder.
            if (!string.IsNullOrEmpty(GeneralConfiguration.StaticPackageName))
                GeneralConfiguration.PackageName = GeneralConfiguration.StaticPackageName;

            if (string.IsNullOrEmpty(GeneralConfiguration.PackageName))
                GeneralConfiguration.PackageName = "diffFile";
            GeneralConfiguration.IsShowPackageNameWarning = true;
            GeneralConfiguration.PackageName = selectModeWrapp.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);
            // Clears the location, install path and packaging-directory choice left from any
            // earlier project, so the new session does not reuse them.
            GeneralConfiguration.DiffFileLocation = String.Empty;
            GeneralConfiguration.InstallPath = String.Empty;
            GeneralConfiguration.UsePackDir = false;
            GeneralConfiguration.Option = "1";

            if (GeneralConfiguration.IsRebooted)
                GeneralConfiguration.IsRebooted = false;

            string path = BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder;
            // A Win32Exception goes to the dedicated handler, and any other failure shows a
            // generic message. Both return without starting a snapshot.
            if (!ZlpIOHelper.DirectoryExists(path))
            {
                try
                {
                    ZlpIOHelper.CreateDirectory(path);
                }
                catch (System.ComponentModel.Win32Exception win32Exception)
                {
                    CreatingDirectoryErrorHandle(win32Exception);
                    return;
                }
                catch
                {
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("createmsi_gbCantCreateMSIPath"),
                                                 string.Format(Messages.GetText("CreateDirectoryError"), path));
                    return;
                }
            }

            BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder = path;
            // The snapshot facade reports through the installation monitoring wrapper, so nothing
            // starts if that wrapper is missing.
            InstallationMonitoringWrapper imonWrap = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
            if (imonWrap == null)
                return;
            using (new OverrideCursor(Cursors.Wait))
            {
                GeneralConfiguration.IsSysTracer = false;
                // The completion flag is cleared before CreateSnapshot runs, so the monitoring
                // screen does not treat an earlier snapshot as finished.
                imonWrap.IsSnapShotComplited = false;
                SnapshotFacade snapF = new SnapshotFacade(imonWrap);
                snapF.CreateSnapshot(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, 1, true);
            }
        }

    }
}
