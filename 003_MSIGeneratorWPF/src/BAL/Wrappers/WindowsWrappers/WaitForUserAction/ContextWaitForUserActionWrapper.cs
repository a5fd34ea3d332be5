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
using PACE.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    /// <summary>
    /// The state that the parts of the wait screen share while an installation is captured or two
    /// snapshots are compared: how far the run got, its error, the exclusion lists to choose from
    /// and the exclusion rules the compare filters the diff with.
    /// </summary>
    public class ContextWaitForUserActionWrapper : BasicWrapper
    {
        private readonly DispatchedObservableCollection<ExcList> excLists = new DispatchedObservableCollection<ExcList>();
        private bool isSnapShotComplited;
        private bool isCompareComplited;
        private bool isProcessStarted;
        private bool hasError;
        private string errorText;

        /// <summary>
        /// The rules the next compare filters the diff with; made by SetExclusions or given by
        /// SetExclusionList.
        /// </summary>
        public ExclusionList _exclusionList;

        /// <summary>
        /// The exclusion list files (.exl) of the standard exclusion folder; the checked ones are
        /// used.
        /// </summary>
        public DispatchedObservableCollection<ExcList> ExcLists
        {
            get { return excLists; }
        }

        /// <summary>
        /// Whether two standalone snapshots are compared rather than an installation captured.
        /// </summary>
        public bool IsSysTracer
        {
            get { return GeneralConfiguration.IsSysTracer; }
            set
            {
                GeneralConfiguration.IsSysTracer = value;
                OnPropertyChanged("IsSysTracer");
            }
        }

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
        /// named BaseExclusionList when none is checked), and rules that keep the program's own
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

        public void SetExclusionList(ExclusionList exclusionList)
        {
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
        /// window has the diff file open already, the user is told so and the wait screen stays.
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
        }
    }
}
