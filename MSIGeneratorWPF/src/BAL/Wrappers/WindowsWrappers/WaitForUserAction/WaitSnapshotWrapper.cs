/*
 * Drives the waiting screen of a capture through the snapshot notification callbacks. Starting a
 * snapshot clears the collected install log and records the shared background worker. The second
 * finished snapshot configures a SnapshotFacade and starts comparing the snapshots into a diff
 * file, and the finished diff is checked against the log for errors before the context moves on.
 * The cancel and error paths remove the run-once key. State is shared through static configuration
 * and the Pools registry, so Pools.BackgroundWorker must be set before CompareStarted or
 * SnapshotStarted runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Snapshots;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.UI.Windows;
using PACE.Common.Logging;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Messaging;
using System.Windows.Controls;
using MSIGeneratorWPF.Utils;
using System.Collections.Generic;
using System.Linq;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    public class WaitSnapshotWrapper : BasicWrapper, INotifySnapshotProcess
    {
        /// <summary>
        /// Collects monitoring events broadcast over the messenger. The log is cleared at each
        /// snapshot start and scanned for errors once the diff file exists.
        /// </summary>
        readonly System.Collections.ObjectModel.Collection<InstallationMonitoringLogEvent> _installLog;
        private WaitingForUserActionModel _model;
        private ContextWaitForUserActionWrapper _context;

        public ContextWaitForUserActionWrapper Context
        {
            get { return _context; }
            set
            {
                _context = value;
                OnPropertyChanged("Context");
            }
        }

        public WaitSnapshotWrapper(WaitingForUserActionModel model, ContextWaitForUserActionWrapper context)
        {
            _model = model;
            _context = context;
            _installLog = new System.ComponentModel.BindingList<InstallationMonitoringLogEvent>();
            Messenger.Default.Register<InstallationMonitoringLogEvent>(this, obj => _installLog.Add(obj));
        }

        #region INotifySnapshotProcess Members

        /// <summary>
        /// Disables the screen while the shared background worker is busy. Pools.BackgroundWorker
        /// must already be set, as the overload below ensures.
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
        /// The first Error entry in the log marks the context as failed, uses that entry's step as
        /// the error text and resets the progress flags. With no error, the compare is marked
        /// complete and the context advances.
        /// </summary>
        public void DiffFileCreated(string diffFilePath)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("SecondProgressBarText"));
            GeneralConfiguration.DiffFileLocation = diffFilePath;
            Context.HasError = false;
                foreach (var installLog in _installLog)
                {
                    if (installLog.Type == BasicLogEvent.LogType.Error)
                    {
                        Context.HasError = true;
                        Context.ErrorText = installLog.Step;
                        Context.IsProcessStarted = false;
                        Context.IsSnapShotComplited = false;
                        break;
                    }
                }
                        if (!Context.HasError)
                        {
                            Context.IsCompareComplited = true;
                            Context.GoNext();
                        }
                        // Runs whether or not an error was found. Files in the snapshot folder
                        // named after the documentation generator file are moved next to the diff
                        // file under the package name, each keeping its extension; for example, a
                        // .html file becomes <diff folder>\MyPkg.html. A failed move is logged and
                        // the remaining files are still moved.
                        if (GeneralConfiguration.StartICMCreator)
                        {
                            foreach (var docu in ZetaLongPaths.ZlpIOHelper.GetFiles(SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.DefaultDocuGeneratorFile + ".*"))
                            {
                                try
                                {
                                    var newName = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) + @"\" +
                                        GeneralConfiguration.PackageName + ZetaLongPaths.ZlpPathHelper.GetExtension(docu.FullName);

                                    ZetaLongPaths.ZlpIOHelper.MoveFile(docu.FullName, newName);

                                }
                                catch (Exception e)
                                {
                                    Logger.Log(LogLevel.Error, "Couldn't move file." + e.Message, e);
                                }
                            }
                        }
        }

        /// <summary>
        /// Hides the waiting window rather than closing it, then shows the mode selection form.
        /// </summary>
        public void ProcessCanceled()
        {
            Helper.RemoveRunOnceKey();

            #region kill main window

            if (Pools.Forms.ContainsKey(FormName.WaitingForUserAction))
                {
                    var window = Pools.Forms[FormName.WaitingForUserAction] as InstallAndConfigureWindow;
                    if (window != null)
                    {
                        window.Hide();
                    }
                }

            #endregion

            Pools.Show(FormName.SelectMode);
        }

        /// <summary>
        /// Removes only the run-once key; the error itself is not reported here.
        /// </summary>
        public void ProcessError(Exception error)
        {
            Helper.RemoveRunOnceKey();
        }

        /// <summary>
        /// This wrapper takes the snapshots of a capture and compares them into a diff file; it
        /// starts no current-machine exclusion, so there is nothing to go on with.
        /// </summary>
        public void CmeCreated()
        {
        }

        /// <summary>
        /// Every snapshot marks the context complete and applies exclusions, but only snapshot 2
        /// starts the comparison. The facade gets this wrapper as its notifier, so CompareStarted
        /// and DiffFileCreated report back here. The exclusion list and both option sets are handed
        /// to the facade before CompareSnapshots runs.
        /// </summary>
        public void SnapshotCreated(int snapshotId)
        {
            Context.IsSnapShotComplited = true;
            Context.SetExclusions();
            if (snapshotId == 2)
            {
                Helper.RemoveRunOnceKey();

                SnapshotFacade snapshotFacade = new SnapshotFacade(this);

                //import exclusion list
                snapshotFacade.SetExclusionList(Context._exclusionList);

                //import app settings options
                snapshotFacade.SetAppSettingsOptions(ConfigurationUtils.CreateAppSettingsOptions(ProfileConfiguration.CurrentProfile));

                //import shortcut exclusion options
                snapshotFacade.SetShortcutExclusionOptions(ConfigurationUtils.CreateShortcutExclusionOptions(ProfileConfiguration.CurrentProfile));

                // A diff path is derived only when none is set and a package name exists; for
                // example, folder C:\Pkgs with name App gives C:\Pkgs\App\App.mgp. When the
                // select-mode wrapper is a SelectModeWrapper, the name first passes through
                // Helper.DefaultNotExistingName.
                if (string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) && !string.IsNullOrEmpty(GeneralConfiguration.PackageName))
                {
                    if (Pools.GetWrapper(FormName.SelectMode) is SelectModeWrapper)
                    {
                        GeneralConfiguration.PackageName = Helper.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);
                    }

                    GeneralConfiguration.DiffFileLocation = ZetaLongPaths.ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName,
                        GeneralConfiguration.PackageName + ".mgp");
                }

                //Specify path to the exclusion file, which will be created to the user machine
                string exclusionFilePath = ZetaLongPaths.ZlpPathHelper.Combine(GeneralConfiguration.StandardExclusionFilesFolder, Environment.MachineName + ".cme");

                snapshotFacade.CompareSnapshots(SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.DiffFileLocation, exclusionFilePath);
            }
        }

        /// <summary>
        /// Clearing the log means the later error check sees only events from this run.
        /// </summary>
        public void SnapshotStarted(int snapshotId)
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            _installLog.Clear();
        }

        #endregion

        /// <summary>
        /// Records the worker, then shifts ProccesStartTime so that the elapsed time shown by the
        /// monitoring wrapper carries on from its ProcessTime text.
        /// </summary>
        public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker)
        {
            Pools.BackgroundWorker = snapshotWorker;
            SnapshotStarted(snapshotId);

            var installationMonitoringWrapper = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;

            if (installationMonitoringWrapper != null)
            {
                // If there is no text yet, it is computed as hh:mm:ss from the current start time,
                // so the shift below leaves the start time nearly unchanged.
                if (installationMonitoringWrapper.ProcessTime == null)
                {
                    TimeSpan span = DateTime.Now - GeneralConfiguration.ProccesStartTime;
                    installationMonitoringWrapper.ProcessTime = String.Format("{0}:{1}:{2}",
                        span.Hours.ToString("D2", System.Globalization.CultureInfo.InvariantCulture),
                        span.Minutes.ToString("D2", System.Globalization.CultureInfo.InvariantCulture),
                        span.Seconds.ToString("D2", System.Globalization.CultureInfo.InvariantCulture));
                }

                // The parts are hours, minutes and seconds, and a two-part text is read as minutes
                // and seconds. For "05:30", "00" is prepended and the start time becomes now minus
                // 5 minutes 30 seconds. A non-numeric part makes Int32.Parse throw.
                List<string> c = installationMonitoringWrapper.ProcessTime.Split(':').ToList();
                if (c.Count() == 2)
                    c.Insert(0, "00");

                DateTime timeToSet = DateTime.Now;
                timeToSet = timeToSet.AddHours(-Int32.Parse(c[0]));
                timeToSet = timeToSet.AddMinutes(-Int32.Parse(c[1]));
                GeneralConfiguration.ProccesStartTime = timeToSet.AddSeconds(-Int32.Parse(c[2]));

                // A thread runs only once, so each start makes a new one, unless one is still running.
                if (!_model.ProgressThread.IsAlive)
                    (_model.ProgressThread = new System.Threading.Thread(_model.UpdateProgress)).Start();
            }
        }
    }
}
