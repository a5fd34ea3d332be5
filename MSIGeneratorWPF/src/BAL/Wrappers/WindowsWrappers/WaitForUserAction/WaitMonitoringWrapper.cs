using System;
using System.Threading;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL.DataModels;
using PACE.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    /// <summary>
    /// The part of the wait screen that watches the installation for vendor packages and installer
    /// logs. While monitoring is on and MSI monitoring is configured, Windows Installer writes its
    /// logs, the file system monitor copies the packages that appear, and the found list is brought
    /// up to date every second until the file system monitor is stopped.
    /// </summary>
    public class WaitMonitoringWrapper : BasicWrapper
    {
        /// <summary>
        /// The folder under the snapshot folder that the monitor copies the packages to.
        /// </summary>
        private const string CopyFolderName = "found_files";

        private readonly WaitingForUserActionModel model;
        private readonly ContextWaitForUserActionWrapper context;
        private bool isMonitoringStarted;
        private Timer updateTimer;

        public WaitMonitoringWrapper(WaitingForUserActionModel model, ContextWaitForUserActionWrapper context)
        {
            this.model = model;
            this.context = context;
        }

        /// <summary>
        /// Whether the installation is captured by monitoring; turning it on starts the monitoring
        /// and turning it off stops it.
        /// </summary>
        public bool IsMonitoringStarted
        {
            get { return isMonitoringStarted; }
            set
            {
                if (value == isMonitoringStarted)
                {
                    return;
                }
                if (value)
                {
                    StartMonitoring();
                }
                else
                {
                    StopMonitoring();
                }
            }
        }

        /// <summary>
        /// Stops updating the found list. The file system monitor and the installer logging are
        /// stopped by the caller, which knows whether MSI monitoring was on.
        /// </summary>
        public void StopMonitoring()
        {
            StopTimer();
            isMonitoringStarted = false;
            OnPropertyChanged("IsMonitoringStarted");
        }

        /// <summary>
        /// Copies a found file into the folder: a log alone into package_logs, a package into a
        /// folder of its own under vendors_msi, with its log beside it. The entry then points at the
        /// copies and the found list is saved.
        /// </summary>
        public void CopyMonitoringFiles(MonitoringFile file, string folder)
        {
            try
            {
                if (file.IsLog)
                {
                    string logFolder = ZlpPathHelper.Combine(folder, "package_logs");
                    file.FoundLogFile.TempPath = CopyInto(file.OriginalLogPath, logFolder, file.FoundLogFile.OriginalName);
                }
                else if (file.IsMsi)
                {
                    string msiFolder = FileSystemHelper.GetNewUniqFolderName(ZlpPathHelper.Combine(folder, "vendors_msi", FileSystemHelper.GetFileNameWithoutExtension(file.MsiName)));
                    string msiCopy = CopyInto(file.TempMsiPath, msiFolder, file.MsiName);
                    FileSystemHelper.CopyTempMsiCabs(file.TempMsiPath, msiCopy);
                    if (file.HasLog)
                    {
                        file.FoundLogFile.TempPath = CopyInto(file.OriginalLogPath, msiFolder, file.FoundLogFile.OriginalName);
                    }
                    file.FoundMsiFile.TempPath = msiCopy;
                }
                model.PersistFoundList();
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Can't copy {0}", file.IsMsi ? file.TempMsiPath : file.OriginalLogPath);
            }
        }

        private void StartMonitoring()
        {
            isMonitoringStarted = true;
            OnPropertyChanged("IsMonitoringStarted");
            if (context.IsSysTracer || !SnapshotConfiguration.MonitoringMsi)
            {
                return;
            }

            RegistryHelper.EnableMsiLogging();
            FileSystemMonitor.Instance.StartMonitoring(model.GetMonitoringList(), ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, CopyFolderName));
            updateTimer = new Timer(UpdateFoundFiles, null, 1000, 1000);
        }

        private void UpdateFoundFiles(object data)
        {
            if (!FileSystemMonitor.Instance.IsMonitoring)
            {
                StopTimer();
                return;
            }
            model.UpdateStatus(data);
        }

        private void StopTimer()
        {
            Timer timer = Interlocked.Exchange(ref updateTimer, null);
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        private static string CopyInto(string source, string folder, string name)
        {
            if (!ZlpIOHelper.DirectoryExists(folder))
            {
                ZlpIOHelper.CreateDirectory(folder);
            }
            string destination = ZlpPathHelper.Combine(folder, name);
            ZlpIOHelper.CopyFile(source, destination, true);
            return destination;
        }
    }
}
