using System;
using System.Linq;
using System.Windows;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.ExternalTools;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using BusinessLayer.Utils;
using Microsoft.Win32;
using MSIGeneratorWPF.Configurations.Commands;
using PACE.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    /// <summary>
    /// The state that the parts of the wait screen share while an installation is captured or two
    /// snapshots are compared: how far the run got, its error, the exclusion lists to choose from
    /// and the exclusion rules the compare filters the diff with (_exclusionList, made by
    /// SetExclusions or given by SetExclusionList). The snapshot state, the error and the rules are
    /// those of the monitoring wrapper it extends.
    /// </summary>
    public class ContextWaitForUserActionWrapper : InstallationMonitoringWrapper_v3_0
    {
        private readonly DispatchedObservableCollection<ExcList> excLists = new DispatchedObservableCollection<ExcList>();
        private bool isCompareComplited;
        private bool isProcessStarted;

        /// <summary>
        /// The exclusion list files (.exl) of the standard exclusion folder; the checked ones are
        /// used.
        /// </summary>
        public DispatchedObservableCollection<ExcList> ExcLists
        {
            get { return excLists; }
        }

        public bool IsCompareComplited
        {
            get { return isCompareComplited; }
            set
            {
                if (value != isCompareComplited)
                {
                    isCompareComplited = value;
                    OnPropertyChanged("IsCompareComplited");
                }
            }
        }

        public bool IsProcessStarted
        {
            get { return isProcessStarted; }
            set
            {
                if (value != isProcessStarted)
                {
                    isProcessStarted = value;
                    OnPropertyChanged("IsProcessStarted");
                }
            }
        }

        /// <summary>
        /// Reads the exclusion list files of the standard exclusion folder again.
        /// </summary>
        public void UpdateExcList()
        {
            try
            {
                excLists.Clear();
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(GeneralConfiguration.StandardExclusionFilesFolder, "*.exl"))
                {
                    excLists.Add(new ExcList(file.FullName));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Makes the rules of the next compare: those of the checked exclusion lists (of the list
        /// named BaseExclusionList when none is checked), those that the command line merged
        /// (GeneralConfiguration.ExclusionList), and rules that keep the program's own
        /// folders out of the diff: the program folder, the snapshot folder, the program's log file
        /// and the folder of the diff file, each only when an earlier rule does not cover it.
        /// </summary>
        public void SetExclusions()
        {
            var exclusionList = new ExclusionList();
            bool hasNotChecked = !excLists.Any(item => item.IsChecked);
            foreach (ExcList item in excLists.Where(item => item.IsChecked || (hasNotChecked && item.Name == "BaseExclusionList")))
            {
                exclusionList.AddFile(item.Path);
            }
            exclusionList.AddXml(GeneralConfiguration.ExclusionList);

            string appFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            exclusionList.Add("directory", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(appFolder) + "$", string.Empty, string.Empty);

            string snapshotFolder = !string.IsNullOrEmpty(SnapshotConfiguration.SnapShotFolder) ? ZlpPathHelper.GetFullPath(SnapshotConfiguration.SnapShotFolder) : string.Empty;
            if (!string.IsNullOrEmpty(snapshotFolder) && !snapshotFolder.StartsWith(appFolder))
            {
                exclusionList.Add("directory", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(snapshotFolder), string.Empty, string.Empty);
            }

            string logFolder = ZlpPathHelper.GetFullPath(Logger.PathToLog);
            if (!logFolder.StartsWith(appFolder) && (string.IsNullOrEmpty(snapshotFolder) || !logFolder.StartsWith(snapshotFolder)))
            {
                exclusionList.Add("file", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(logFolder), "^" + Logger.GetLogFileName() + "$", string.Empty);
            }

            string diffFolder = !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : string.Empty;
            if (!string.IsNullOrEmpty(diffFolder) && !diffFolder.StartsWith(appFolder) && !diffFolder.StartsWith(logFolder) &&
                (string.IsNullOrEmpty(snapshotFolder) || !diffFolder.StartsWith(snapshotFolder)))
            {
                exclusionList.Add("directory", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(diffFolder), string.Empty, string.Empty);
            }

            _exclusionList = exclusionList;
        }

        /// <summary>
        /// Tells the documentation generator, when it records the installation, to stop.
        /// </summary>
        public void StopICMCreator()
        {
            if (GeneralConfiguration.StartICMCreator)
            {
                ICMCreatorTool.Instance.StopRecording();
            }
        }

        /// <summary>
        /// Lets the user pick a vendor package that was not found while monitoring. It is added at
        /// the top of the detected packages (or, when listed already, chosen there) and becomes the
        /// vendor package; the transform goes beside it under its name, and keeps its file name when
        /// isMstFileNameKept is set. False when the user cancels.
        /// </summary>
        public bool AddNewBasicMsiFile(DispatchedObservableCollection<MonitoringFile> detectedMsi, ref string mstFilePath, ref string mstFileName, ref int selectedIndex, bool isMstFileNameKept)
        {
            var dialog = new OpenFileDialog
                             {
                                 Filter = "MSI files (*.msi)|*.msi",
                                 CheckFileExists = true,
                                 InitialDirectory = string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) ? SnapshotConfiguration.SnapShotFolder : ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.VendorMsiFileName)
                             };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            string msiPath = dialog.FileName;
            MonitoringFile file = detectedMsi.FirstOrDefault(item => item.IsMsi && string.Equals(item.TempMsiPath, msiPath, StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                file = new MonitoringFile
                           {
                               IsChecked = true,
                               FoundMsiFile = new FileSystemMonitor.FoundFile { IsMsi = true, IsCopied = true, OriginalPath = msiPath, TempPath = msiPath, OriginalName = ZlpPathHelper.GetFileNameFromFilePath(msiPath) }
                           };
                detectedMsi.Insert(0, file);
            }

            selectedIndex = detectedMsi.IndexOf(file);
            GeneralConfiguration.VendorMsiFileName = msiPath;
            mstFilePath = ZlpPathHelper.ChangeExtension(msiPath, ".mst");
            if (!isMstFileNameKept)
            {
                mstFileName = ZlpPathHelper.GetFileNameFromFilePath(mstFilePath);
            }
            return true;
        }

        /// <summary>
        /// Opens the diff file the run made in the editor and leaves the wait screen. When another
        /// window has the diff file open already, the user is told so and the wait screen stays. An
        /// unattended capture (-a4) then builds as an automatic build does (AutoCreateMSI), the
        /// package type and vendor MSI of its command line included; when the build is over, the
        /// result is written beside the snapshots and the program closes.
        /// </summary>
        public void GoNext()
        {
            string diffFile = GeneralConfiguration.DiffFileLocation;
            if (!GeneralConfiguration.TrySetDiffFileMutex(diffFile))
            {
                Logger.Log(LogLevel.Warning, Messages.GetText("FILE_IS_OPENED"), diffFile);
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), string.Format(Messages.GetText("FILE_IS_OPENED"), diffFile));
                return;
            }

            Helper.RemoveRunOnceKey();
            Pools.Show(FormName.CreateMSI);
            Window window;
            if (Pools.Forms.TryGetValue(FormName.WaitingForUserAction, out window))
            {
                window.Hide();
            }
            Helper.SetNewestPathOfDiffFileOnTop(diffFile);
            if (GeneralConfiguration.IsSilenceMode)
            {
                var editor = (CreateMSIWrapper)Pools.GetWrapper(FormName.CreateMSI);
                editor.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "CreatePackageIsRunning" && !editor.CreatePackageIsRunning)
                    {
                        (Pools.Forms[FormName.InstallationMonitoring] as InstallationMonitoring)?.AutoClose1(GeneralConfiguration.CurrentMode == GeneralConfiguration.ModeType.MSICreated || GeneralConfiguration.CurrentMode == GeneralConfiguration.ModeType.MstCreated);
                    }
                };
                new AutoCreateMSI().Execute();
            }
        }
    }
}
