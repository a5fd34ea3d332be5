/*
 * Drives the window shown while a packaging run waits on the user. It starts the installer,
 * collects the MSI and log files that a file-system monitor reports, takes the second snapshot or
 * compares two chosen snapshots, and reports progress. Reported files enter the shared package
 * context's FoundFiles list through FileAdded. UpdateStatus pairs log entries with their MSI
 * entries, while SetupFinished and Compare hand the snapshot work to a SnapshotFacade built on
 * SnapshotWrapper. Much of the state lives in the static GeneralConfiguration,
 * SnapshotConfiguration and ProfileConfiguration classes, so many setters here write straight
 * through to them. A thread started in Compare polls the shared progress state and raises change
 * notifications until the compare finishes or the abort flag is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.ExternalTools;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Utils;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers.Helpers;
using MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction;
using MSIGeneratorWPF.Utils;
using PACE.Common.Logging;
using PACE.Common.MessageBox;
using TranslationByMarkupExtension;
using ZetaLongPaths;
// ReSharper disable All

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    ///   <para>Represents the state of updating found item list</para>
    /// </summary>
    public class WaitingForUserActionWrapper : BasicWrapper
    {
        /// <summary>
        ///   <para>Represents the file name of command line interpreter</para>
        /// </summary>
        private const string Cscript = "cscript.exe";

        /// <summary>
        ///   <para>Represents the file name of msi installer</para>
        /// </summary>
        private const string MsiExec = "msiexec.exe";

        /// <summary>
        ///   <para>Represents string to lock when adding a msi file</para>
        /// </summary>
        private static readonly object lockAddObj = new object();

        /// <summary>
        ///   <para>Represents string to lock when update Found Files array</para>
        /// </summary>
        private static readonly object updateFoundFilesSync = new object();

        /// <summary>
        ///   <para>Represents code page value</para>
        /// </summary>
        private string codePage;

        /// <summary>
        ///   <para>Folder for difference package for external binding</para>
        /// </summary>
        private string difFileFolderForBinding = string.Empty;

        /// <summary>
        ///   <para>Folder for difference package folder path</para>
        /// </summary>
        private string difFileFolderPath = string.Empty;

        /// <summary>
        ///   <para>Differene name</para>
        /// </summary>
        private string difFileName = string.Empty;

        /// <summary>
        ///   <para>Results folder</para>
        /// </summary>
        private string diffFileLocation = GeneralConfiguration.DiffFileLocation;

        /// <summary>
        ///   <para>Represents a state of difference file location</para>
        /// </summary>
        private bool diffFileLocationIsValid = true;

        /// <summary>
        ///   <para>Represents a value indicating if different file is in xml format.</para>
        /// </summary>
        private bool diffFileIsXml;

        /// <summary>
        /// Index of the filter for the detected MSI list; FoundFilesCollectionChanged moves it to 1
        /// once any found file exists.
        /// </summary>
        private int filterDetectMsiIndex;

        /// <summary>
        ///   <para>Represents a flag indicating if first snapshot location is valid</para>
        /// </summary>
        private bool firstSnapshotLocationIsValid;

        /// <summary>
        ///   <para>Represents a value indicating if difference file exists</para>
        /// </summary>
        private bool isDiffFileExists;

        /// <summary>
        /// Holds the result that the IsFolderExist getter computes again on each read.
        /// </summary>
        private bool isFolderExist;

        /// <summary>
        /// Backing field for IsIncorrectPackageName; it is set as a side effect of reading
        /// IsFolderExist when the package name holds a character that is invalid in file or path
        /// names.
        /// </summary>
        private bool isIncorrectPackageName;

        /// <summary>
        ///   <para>Represents a context of showing form</para>
        /// </summary>
        private ContextWaitForUserActionWrapper context;

        /// <summary>
        /// Elapsed-time text shown during a compare, written every 200 ms by the loop in
        /// UpdateProgressProperties as mm:ss, or as hh:mm:ss once an hour has passed.
        /// </summary>
        private string secondProcessTime;

        /// <summary>
        ///   <para>Represents a flag indicating if second snapshot location is valid</para>
        /// </summary>
        private bool secondSnapshotLocationIsValid;

        /// <summary>
        ///   <para>Represents setup is loading</para>
        /// </summary>
        private bool setupIsLoading;

        /// <summary>
        ///   <para>Represents selected detected msi id</para>
        /// </summary>
        private int selectedDetectedMsi = -1;

        /// <summary>
        ///   <para>Represents selected first snapshot state</para>
        /// </summary>
        private int selectedFirstSnapshot = -1;

        /// <summary>
        ///   <para>Represents selected detected msi page</para>
        /// </summary>
        private int selectedIndexCodePage = -1;

        /// <summary>
        ///   <para>Represents selected profile state</para>
        /// </summary>
        private int selectedProfile = -1;

        /// <summary>
        ///   <para>Represents selected second snapshot state</para>
        /// </summary>
        private int selectedSecondSnapshot = -1;

        /// <summary>
        ///   <para>Represents snapshot list</para>
        /// </summary>
        private DispatchedObservableCollection<ZlpFileInfo> snapShotList = new DispatchedObservableCollection<ZlpFileInfo>();

        /// <summary>
        ///   <para>Represents update transform add files state</para>
        /// </summary>
        private bool transformUpdateAddFiles;

        /// <summary>
        ///   <para>Represents update transform add registry state</para>
        /// </summary>
        private bool transformUpdateAddRegistry;

        /// <summary>
        ///   <para>Represents update transform  features state</para>
        /// </summary>
        private bool transformUpdateFeatures;

        /// <summary>
        ///   <para>Represents update transform properties state</para>
        /// </summary>
        private bool transformUpdateProperties;

        /// <summary>
        ///   <para>Represents update transform update files state</para>
        /// </summary>
        private bool transformUpdateUpdateFiles;

        /// <summary>
        ///   <para>Represents update transform update regsitry state</para>
        /// </summary>
        private bool transformUpdateUpdateRegistry;

        /// <summary>
        ///   <para>Represents update file founds timer</para>
        /// </summary>
        private Timer updateFoundFilesTimer;

        /// <summary>
        ///   <para>Represents a value indication if worning different file is visible</para>
        /// </summary>
        private bool worningDiffFileVisibility;

        /// <summary>
        ///   <para>Initializes a new instance of the <see cref="WaitingForUserActionWrapper" /> class.</para>
        /// </summary>
        public WaitingForUserActionWrapper()
        {
            // Profiles start empty; UpdateProfileList fills them from the per-user profiles folder
            // later, during SetupFinished or OpenSettings.
            Profiles = new DispatchedObservableCollection<Profile>();

            // DetectedMsi and FoundFiles belong to the package context from PackageContextManager,
            // not to this instance, so a new wrapper clears whatever an earlier one left there.
            this.DetectedMsi.Clear();

            this.FoundFiles.Clear();

            this.context = new ContextWaitForUserActionWrapper();

            // The Context property returns the field just assigned, so UpdateExcList runs on the
            // new context before the monitoring and snapshot wrappers receive it.
            Context.UpdateExcList();

            // MSI and log discoveries both go to the same FileAdded handler, which tells them
            // apart by FoundFile.IsMsi.
            FileSystemMonitor.Instance.MsiFileAdded += this.FileAdded;
            FileSystemMonitor.Instance.LogFileAdded += this.FileAdded;

            this.WaitingForUserActionModel = new WaitingForUserActionModel();
            // The progress of the second snapshot and of the compare is polled on a thread of its own.
            this.WaitingForUserActionModel.UpdateProgress = this.UpdateProgress;
            // The thread is created here but not started; Compare is where the progress thread
            // gets started.
            this.WaitingForUserActionModel.ProgressThread = new Thread(this.UpdateProgress);

            // The monitoring and snapshot wrappers get the same model and context instances as
            // this wrapper, so state changed through one of them is seen by the others.
            this.MonitoringWrapper = new WaitMonitoringWrapper(this.WaitingForUserActionModel, Context);

            this.SnapshotWrapper = new WaitSnapshotWrapper(this.WaitingForUserActionModel, Context);
        }

        /// <summary>
        ///   <para>Gets or sets context</para>
        /// </summary>
        public ContextWaitForUserActionWrapper Context
        {
            get
            {
                return this.context;
            }

            set
            {
                this.context = value;
                this.OnPropertyChanged("Context");
            }
        }

        /// <summary>
        ///   <para>Gets a command for back to home screen</para>
        /// </summary>
        public ICommand BackToHomeScreenCommand
        {
            get
            {
                // Each read of a command property builds a new BaseCommand around the private
                // handler, and no command instance is cached.
                return new BaseCommand(this.BackToHomeScreen);
            }
        }

        /// <summary>
        ///   <para>Gets a value indicting if it is possible to perform a compare action</para>
        /// </summary>
        public bool CanCompare
        {
            get
            {
                // True only when both snapshot paths have a directory part, the result path passed
                // the checks in UpdateLocations, and DifFileName fits the length limit. The
                // snapshot flags start false and the result flag starts true, so nothing can be
                // compared until both snapshots are chosen. The setters of those paths raise
                // CanCompare themselves.
                return this.firstSnapshotLocationIsValid && this.secondSnapshotLocationIsValid
                       && this.diffFileLocationIsValid && !this.IsPackageNameTooLong;
            }
        }

        /// <summary>
        ///   <para>Gets a command to close form</para>
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                return new BaseCommand(this.HideForm);
            }
        }

        /// <summary>
        ///   <para>Gets a command for closing pool</para>
        /// </summary>
        public ICommand ClosePoolCommand
        {
            get
            {
                return new BaseCommand(this.ClosePool);
            }
        }

        /// <summary>
        ///   <para>Gets or sets code page index</para>
        /// </summary>
        public string CodePage
        {
            get
            {
                return this.codePage;
            }

            set
            {
                try
                {
                    // The equality guard stops re-entry: setting SelectedIndexCodePage below calls
                    // back into this setter with the same string, and that call then does nothing.
                    if (value != this.codePage)
                    {
                        this.codePage = value;

                        int valueNumb;
                        // Maps the code page number to its position in CodePageList's key order,
                        // the same order SelectedIndexCodePage uses with ElementAt. Example: if
                        // the keys enumerate as 437, 850, 1252 and value is "1252", the index
                        // becomes 2. A value that is not a listed number gives -1.
                        if (int.TryParse(this.codePage, out valueNumb) && this.CodePageList.ContainsKey(valueNumb))
                        {
                            this.SelectedIndexCodePage =
                                Array.IndexOf(this.CodePageList.Keys.ToArray(), valueNumb);
                        }
                        else
                        {
                            this.SelectedIndexCodePage = -1;
                        }

                        // Persists the value to the selected profile's file and to the in-memory
                        // current profile. An exception here, such as one from int.Parse on a
                        // non-number or from indexing Profiles with -1, lands in the catch. The
                        // catch keeps the new field value and only raises the notification.
                        ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, "CodePage", value);
                        ProfileConfiguration.CurrentProfile.CodePage = int.Parse(value);
                        this.OnPropertyChanged("CodePage");
                    }
                }
                catch
                {
                    this.OnPropertyChanged("CodePage");
                }
            }
        }

        /// <summary>
        ///   <para>Gets a code pages list</para>
        /// </summary>
        public Dictionary<int, string> CodePageList
        {
            get
            {
                return SnapshotConfiguration.CodePageList;
            }
        }

        /// <summary>
        ///   <para>Gets a command to compare</para>
        /// </summary>
        public ICommand CompareCommand
        {
            get
            {
                return new BaseCommand(this.Compare);
            }
        }

        /// <summary>
        ///   <para>Gets a detected msi list</para>
        /// </summary>
        public DispatchedObservableCollection<MonitoringFile> DetectedMsi
        {
            get
            {
                // Fetched from the package context on every read, so the list is shared with any
                // other code that uses that context; FoundFiles works the same way.
                return PackageContextManager.Instance.GetContext().DetectedMsi;
            }
        }

        /// <summary>
        ///   <para>Gets dialog command</para>
        /// </summary>
        public ICommand DialogCommand
        {
            get
            {
                return new BaseCommand(this.FileDialogCommand);
            }
        }

        /// <summary>
        ///   <para>Gets or sets folder for difference package for external binding</para>
        /// </summary>
        public string DifFileFolderForBinding
        {
            get
            {
                return this.difFileFolderForBinding;
            }

            set
            {
                if (this.difFileFolderForBinding != value)
                {
                    this.difFileFolderForBinding = value;

                    this.OnPropertyChanged("DifFileFolderForBinding");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets folder for difference package folder path</para>
        /// </summary>
        public string DifFileFolderPath
        {
            get
            {
                return this.difFileFolderPath;
            }

            set
            {
                // Changing the folder, or the name below, rebuilds DiffFileLocation as
                // folder\name\name.mgp. The DiffFileLocation setter then derives the validity
                // flags again in UpdateLocations.
                if (!this.difFileFolderPath.Equals(value))
                {
                    this.difFileFolderPath = value;

                    this.RebuildDifLocationPath();

                    this.OnPropertyChanged("DifFileFolderPath");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets differene name</para>
        /// </summary>
        public string DifFileName
        {
            get
            {
                return this.difFileName;
            }

            set
            {
                if (!this.difFileName.Equals(value))
                {
                    this.difFileName = value;

                    this.RebuildDifLocationPath();

                    this.OnPropertyChanged("DifFileName");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets a value indicating if different file is in xml format.</para>
        /// </summary>
        public bool DiffFileIsXml
        {
            get
            {
                return this.diffFileIsXml;
            }

            set
            {
                if (value == this.diffFileIsXml)
                {
                    return;
                }

                this.diffFileIsXml = value;
                this.OnPropertyChanged("DiffFileIsXml");
            }
        }

        /// <summary>
        ///   <para>Gets or sets results folder</para>
        /// </summary>
        public string DiffFileLocation
        {
            get
            {
                return this.diffFileLocation;
            }

            set
            {
                // Only a changed value is stored. UpdateLocations then splits it back into the
                // name and folder fields and raises the dependent notifications, including
                // DiffFileLocation itself through UpdateBindings.
                if (value == this.diffFileLocation)
                {
                    return;
                }

                this.diffFileLocation = value;
                this.UpdateLocations();
            }
        }

        /// <summary>
        ///   <para>Gets or sets we should run ICM Creator or not</para>
        /// </summary>
        public bool DockuGenerator
        {
            get
            {
                return GeneralConfiguration.StartICMCreator;
            }

            set
            {
                // The flag is written to configuration first, so RunInstallation, which reads
                // GeneralConfiguration.StartICMCreator, sees the same choice. The creator is also
                // started or stopped right away.
                GeneralConfiguration.StartICMCreator = value;

                if (value)
                {
                    this.WaitingForUserActionModel.DoStartIcmCreator();
                }
                else
                {
                    this.WaitingForUserActionModel.DoStopIcmCreator();
                }

                this.OnPropertyChanged(new PropertyChangedEventArgs("DockuGenerator"));
            }
        }

        /// <summary>
        ///   <para>Gets a command for drag installation file</para>
        /// </summary>
        public ICommand DragInstallationFileCommand
        {
            get
            {
                return new BaseCommand(this.DragInstallationFile);
            }
        }

        public int FilterDetectMsiIndex
        {
            get
            {
                return this.filterDetectMsiIndex;
            }

            set
            {
                if (value != this.filterDetectMsiIndex)
                {
                    this.filterDetectMsiIndex = value;
                    this.OnPropertyChanged("FilterDetectMsiIndex");
                }
            }
        }

        /// <summary>
        ///   <para>Gets a command to finish monitoring</para>
        /// </summary>
        public ICommand FinishMonitoring
        {
            get
            {
                return new BaseCommand(this.SetupFinished);
            }
        }

        /// <summary>
        ///   <para>Gets or sets a first snapshot location</para>
        /// </summary>
        public string FirstSnapshotLocation
        {
            get
            {
                return GeneralConfiguration.FirstSnapshotLocation;
            }

            set
            {
                if (value == GeneralConfiguration.FirstSnapshotLocation)
                {
                    return;
                }

                GeneralConfiguration.FirstSnapshotLocation = value;
                string dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(value);
                // A path counts as valid when it has a directory part: "D:\Snaps\snapshot1.mgsn"
                // passes, while a bare "snapshot1.mgsn" or an empty string does not. Whether the
                // file exists is not checked here.
                this.firstSnapshotLocationIsValid = !string.IsNullOrEmpty(dir);

                this.OnPropertyChanged("CanCompare");
                this.OnPropertyChanged(new PropertyChangedEventArgs("FirstSnapshotLocation"));
            }
        }

        /// <summary>
        ///   <para>Gets a found file list</para>
        /// </summary>
        public DispatchedObservableCollection<MonitoringFile> FoundFiles
        {
            get
            {
                return PackageContextManager.Instance.GetContext().FoundFiles;
            }
        }

        /// <summary>
        ///   <para>Gets or sets installation file</para>
        /// </summary>
        public string InstallationFile
        {
            get
            {
                return GeneralConfiguration.InstallPath;
            }

            set
            {
                // Writes straight to configuration with no equality guard, so every assignment
                // raises the change.
                GeneralConfiguration.InstallPath = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("InstallationFile"));
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if difference file is exists</para>
        /// </summary>
        public bool IsDiffFileExists
        {
            get
            {
                return this.isDiffFileExists;
            }

            set
            {
                if (value != this.isDiffFileExists)
                {
                    this.isDiffFileExists = value;
                    this.OnPropertyChanged("IsDiffFileExists");
                }
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if ICM creator is availible</para>
        /// </summary>
        public bool IsDockuGeneratorAvailible
        {
            get
            {
                return ICMCreatorTool.Instance.IsAvailible;
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if package folder is exist</para>
        /// </summary>
        public bool IsFolderExist
        {
            get
            {
                // Reading this getter also sets IsIncorrectPackageName. The checks run in order:
                // an empty name gives false with no error; a character invalid in a file or path
                // name gives false and flags the name; otherwise the result is whether
                // PackageFolder\PackageName exists. Example: "App?" is flagged because '?' is an
                // invalid file name character.
                if (string.IsNullOrEmpty(this.PackageName))
                {
                    this.isFolderExist = false;
                    this.IsIncorrectPackageName = false;
                }
                else if (this.PackageName.Any(ch => Path.GetInvalidFileNameChars().Contains(ch) || Path.GetInvalidPathChars().Contains(ch)))
                {
                    this.isFolderExist = false;
                    this.IsIncorrectPackageName = true;
                }
                else if (ZlpIOHelper.DirectoryExists(this.PackagePath))
                {
                    this.isFolderExist = true;
                    this.IsIncorrectPackageName = false;
                }
                else
                {
                    this.isFolderExist = false;
                    this.IsIncorrectPackageName = false;
                }

                return this.isFolderExist;
            }
        }

        public bool IsIncorrectMstFileName
        {
            get
            {
                // Stored on the shared package context, like MstFileName and MstFilePath, so the
                // value lives beyond this wrapper.
                return PackageContextManager.Instance.GetContext().IsIncorrectMstFileName;
            }

            set
            {
                PackageContextManager.Instance.GetContext().IsIncorrectMstFileName = value;
                this.OnPropertyChanged("IsIncorrectMstFileName");
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if package folder is exist</para>
        /// </summary>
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
                    this.OnPropertyChanged("IsIncorrectPackageName");
                }
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if any notification messages is present</para>
        /// </summary>
        public bool IsNotificationPresent
        {
            get
            {
                return this.IsValidationProblemsPresent();
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if difference package folder is exist</para>
        /// </summary>
        public bool IsPackageFolderExist
        {
            get
            {
                return ZlpIOHelper.DirectoryExists(this.DifFileFolderForBinding);
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if different package name is too long</para>
        /// </summary>
        public bool IsPackageNameTooLong
        {
            get
            {
                // Compares only DifFileName, the bare package name, with the configured maximum.
                return this.DifFileName.Length > GeneralConfiguration.MaxLenghtFileFolderName;
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if different package path is too long</para>
        /// </summary>
        public bool IsPackagePathTooLong
        {
            get
            {
                // Uses the same maximum as the name check but measures the whole result path, with
                // folder and file included.
                return this.DiffFileLocation.Length > GeneralConfiguration.MaxLenghtFileFolderName;
            }
        }

        /// <summary>
        ///   <para>Gets or sets a value indicating if package name warning is shown</para>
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
                    this.OnPropertyChanged("IsShowPackageNameWarning");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sjets monitoring wrapper</para>
        /// </summary>
        public WaitMonitoringWrapper MonitoringWrapper { get; set; }

        /// <summary>
        ///   <para>Gets or sets mst file name</para>
        /// </summary>
        public string MstFileName
        {
            get
            {
                return PackageContextManager.Instance.GetContext().MstFileName;
            }

            set
            {
                PackageContextManager.Instance.GetContext().MstFileName = value;
                this.OnPropertyChanged("MstFileName");
            }
        }

        /// <summary>
        ///   <para>Gets or sets mst file path</para>
        /// </summary>
        public string MstFilePath
        {
            get
            {
                return PackageContextManager.Instance.GetContext().MstFilePath;
            }

            set
            {
                PackageContextManager.Instance.GetContext().MstFilePath = value;
                this.OnPropertyChanged("MstFilePath");
            }
        }

        /// <summary>
        ///   <para>Gets a command for next</para>
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return new BaseCommand(this.Next);
            }
        }

        /// <summary>
        ///   <para>Gets or sets docugenerator site link</para>
        /// </summary>
        public ICommand OpenDocuGeneratorSiteCommand
        {
            get
            {
                return new BaseCommand(
                    o =>
                    {
                        PaceMessageBox.Show(Messages.GetText("DocuGeneratorRequiredDilogMessage"));
                    });
            }
        }

        /// <summary>
        ///   <para>Gets a command for open log file</para>
        /// </summary>
        public ICommand OpenLogFileCommand
        {
            get
            {
                return new BaseCommand(this.OpenLogFile);
            }
        }

        /// <summary>
        ///   <para>Gets a command for opening settings</para>
        /// </summary>
        public ICommand OpenSettingsCommand
        {
            get
            {
                return new BaseCommand(this.OpenSettings);
            }
        }

        /// <summary>
        ///   <para>Gets or sets package name</para>
        /// </summary>
        public string PackageName
        {
            get
            {
                return GeneralConfiguration.PackageName;
            }

            set
            {
                GeneralConfiguration.PackageName = value;
                // When packaging by snapshot and the pool holds an InstallationMonitoringWrapper,
                // its CreateRunOnceKey("msi") is called again after the new name has been written
                // to configuration.
                var mWrapper = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
                if (mWrapper != null && ExternalSnapshotTool.PackagingMethod == ExternalSnapshotTool.PackagingMethodEnum.Snapshotting)
                {
                    mWrapper.CreateRunOnceKey("msi");
                }

                this.OnPropertyChanged(new PropertyChangedEventArgs("PackageName"));
                // Setting false before the real value forces a notification even when the warning
                // was already shown and stays shown, because the setter ignores equal values.
                // Example: starting from true, assigning false and then true raises two changes
                // instead of none.
                this.IsShowPackageNameWarning = false;
                this.IsShowPackageNameWarning = string.IsNullOrEmpty(this.PackageName);

                // IsFolderExist and PackagePath properties combine and raise each other
                // PackagePath based on GeneralConfiguration.PackageName and GeneralConfiguration.PackageFolder
                // IsFolderExist raise when package folder changed
                // So we need notify about IsFolderExist changed when PackageName changed
                this.OnPropertyChanged(nameof(this.IsFolderExist));

                // in the end notify about PackagePath changed
                this.OnPropertyChanged(nameof(this.PackagePath));
            }
        }

        /// <summary>
        ///   <para>Gets a package path</para>
        /// </summary>
        public string PackagePath
        {
            get
            {
                return ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);
            }
        }

        /// <summary>
        ///   <para>Gets or sets profiles list</para>
        /// </summary>
        public DispatchedObservableCollection<Profile> Profiles { get; set; }

        /// <summary>
        ///   <para>Gets a progress current</para>
        /// </summary>
        public int ProgressCurrent
        {
            get
            {
                // In sys tracer mode only compare work is counted; otherwise the snapshot and
                // compare counts add up. Example: with 40 of 100 snapshot items and 10 of 50
                // compare items done, this gives 50 of 150 outside sys tracer mode and 10 of 50
                // inside it.
                return Context.IsSysTracer ? SnapshotConfiguration.ProgressState.FinishedCompareNum : SnapshotConfiguration.ProgressState.FinishedNum + SnapshotConfiguration.ProgressState.FinishedCompareNum;
            }
        }

        /// <summary>
        ///   <para>Gets a progress maximum</para>
        /// </summary>
        public int ProgressMaximum
        {
            get
            {
                return Context.IsSysTracer ? SnapshotConfiguration.ProgressState.TotalCompareNum : SnapshotConfiguration.ProgressState.TotalSnapshotNum + SnapshotConfiguration.ProgressState.TotalCompareNum;
            }
        }

        /// <summary>
        ///   <para>Gets a command for run installation</para>
        /// </summary>
        public ICommand RunCommand
        {
            get
            {
                return new BaseCommand(this.RunInstallation);
            }
        }

        /// <summary>
        ///   <para>Gets a command for run explorer at location</para>
        /// </summary>
        public ICommand RunExplorerAtComboBoxCommand
        {
            get
            {
                return new BaseCommand(this.RunExplorerAtComboBox);
            }
        }

        /// <summary>
        ///   <para>Gets a command for run explorer at location</para>
        /// </summary>
        public ICommand RunExplorerAtCommand
        {
            get
            {
                return new BaseCommand(this.RunExplorerAt);
            }
        }

        /// <summary>
        ///   <para>Gets or sets second progress text box value</para>
        /// </summary>
        public string SecondProcessTime
        {
            get
            {
                return this.secondProcessTime;
            }

            set
            {
                if (value != this.secondProcessTime)
                {
                    this.secondProcessTime = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("SecondProcessTime"));
                }
            }
        }

        /// <summary>
        ///   <para>Gets a second progress bar text</para>
        /// </summary>
        public string SecondProgressBarText
        {
            get
            {
                // Until the snapshot phase is marked complete, the text describes scanning; after
                // that it describes comparing. Compare sets IsSnapShotComplited to true before it
                // starts, so a compare run goes straight to the comparing texts. When items are
                // being scanned, their names are joined with ", " after the label.
                if (!Context.IsSnapShotComplited)
                {
                    if (SnapshotConfiguration.ProgressState.IsSnapshotFinished)
                    {
                        return Messages.GetText("Snapshot_is_done");
                    }

                    return !SnapshotConfiguration.ProgressState.ScanningItems.Any()
                        ? Messages.GetText("Scanning") + " ..."
                        : Messages.GetText("Scanning")
                        + string.Join(", ", SnapshotConfiguration.ProgressState.ScanningItems.Select(item => item.Name));
                }

                if (Context.IsCompareComplited)
                {
                    return Messages.GetText("Comparing_is_done");
                }

                return !SnapshotConfiguration.ProgressState.ScanningItems.Any()
                           ? Messages.GetText("Comparing") + " ..."
                           : Messages.GetText("Comparing")
                           + string.Join(", ", SnapshotConfiguration.ProgressState.ScanningItems.Select(item => item.Name));
            }
        }

        /// <summary>
        ///   <para>Gets or sets a second snapshot location</para>
        /// </summary>
        public string SecondSnapshotLocation
        {
            get
            {
                return GeneralConfiguration.SecondSnapshotLocation;
            }

            set
            {
                if (value == GeneralConfiguration.SecondSnapshotLocation)
                {
                    return;
                }

                GeneralConfiguration.SecondSnapshotLocation = value;
                string dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(value);
                // Uses the same rule as FirstSnapshotLocation: the path needs a directory part.
                this.secondSnapshotLocationIsValid = dir != null && !string.IsNullOrEmpty(dir);

                this.OnPropertyChanged("CanCompare");
                this.OnPropertyChanged(new PropertyChangedEventArgs("SecondSnapshotLocation"));
            }
        }

        /// <summary>
        ///   <para>Gets a command for select basic msi file</para>
        /// </summary>
        public ICommand SelectBasicMsiFileCommand
        {
            get
            {
                return new BaseCommand(this.SelectBasicMsiFile);
            }
        }

        /// <summary>
        ///   <para>Gets or sets selected detected msi id</para>
        /// </summary>
        public int SelectedDetectedMsi
        {
            get
            {
                return this.selectedDetectedMsi;
            }

            set
            {
                if (value != this.selectedDetectedMsi)
                {
                    // -1 means no MSI is chosen: the MST fields and the vendor name are cleared,
                    // and the index is stored without a change notification.
                    if (value == -1)
                    {
                        this.MstFilePath = string.Empty;
                        this.MstFileName = string.Empty;
                        GeneralConfiguration.VendorMsiFileName = string.Empty;
                        this.selectedDetectedMsi = value;
                        return;
                    }

                    bool userIncorrectMstFileName;
                    try
                    {
                        // This must run before VendorMsiFileName is overwritten below, because it
                        // compares the current MST name with the previously chosen MSI. When both
                        // are set and their base names differ, the user has typed a name of their
                        // own, and that name is kept. Example: vendor "setup.msi" with MST
                        // "custom.mst" keeps "custom.mst", while MST "setup.mst" is replaced.
                        userIncorrectMstFileName = !string.IsNullOrEmpty(this.MstFileName) &&
                            !string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) &&
                            !FileSystemHelper.GetFileNameWithoutExtension(this.MstFileName).
                            Equals(FileSystemHelper.GetFileNameWithoutExtension(GeneralConfiguration.VendorMsiFileName));
                    }
                    catch (Exception ex)
                    {
                        // A failed name comparison is logged and treated as no custom name, so the
                        // MST name is rebuilt from the new MSI.
                        userIncorrectMstFileName = false;
                        Logger.Log(LogLevel.Error, ex.Message, ex);
                    }

                    this.selectedDetectedMsi = value;

                    // The index is not range-checked here; value must point into DetectedMsi.
                    GeneralConfiguration.VendorMsiFileName = this.DetectedMsi[this.SelectedDetectedMsi].FoundMsiFile.TempPath;

                    // The MST path is the MSI's temp path with the extension swapped:
                    // "C:\T\app.msi" gives "C:\T\app.mst". The name becomes "app.mst" unless the
                    // user's own name is kept.
                    this.MstFilePath = ZlpPathHelper.ChangeExtension(GeneralConfiguration.VendorMsiFileName, ".mst");

                    this.MstFileName = userIncorrectMstFileName ? this.MstFileName : ZlpPathHelper.GetFileNameFromFilePath(this.MstFilePath);

                    this.OnPropertyChanged("SelectedDetectedMsi");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets selected first snapshot id</para>
        /// </summary>
        public int SelectedFirstSnapshot
        {
            get
            {
                return this.selectedFirstSnapshot;
            }

            set
            {
                if (value != this.selectedFirstSnapshot)
                {
                    this.selectedFirstSnapshot = value;
                    // Out-of-range indexes, including -1, are stored but leave
                    // FirstSnapshotLocation as it was. A valid index copies that list entry's full
                    // path through the validating setter; SelectedSecondSnapshot below does the
                    // same for the second path.
                    if (this.selectedFirstSnapshot > -1 && this.selectedFirstSnapshot <= this.SnapShotList.Count - 1)
                    {
                        this.FirstSnapshotLocation = this.SnapShotList[value].FullName;
                    }

                    this.OnPropertyChanged(new PropertyChangedEventArgs("SelectedFirstSnapshot"));
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets selected detected msi page</para>
        /// </summary>
        public int SelectedIndexCodePage
        {
            get
            {
                return this.selectedIndexCodePage;
            }

            set
            {
                if (value != this.selectedIndexCodePage)
                {
                    this.selectedIndexCodePage = value;

                    // -1 leaves CodePage untouched. Any other index makes the key at that position
                    // the CodePage, whose setter saves it to the profile. That setter calls back
                    // here with the same index, which the guard ignores.
                    if (this.selectedIndexCodePage != -1)
                    {
                        this.CodePage = this.CodePageList.Keys.ElementAt(this.selectedIndexCodePage).ToString(CultureInfo.InvariantCulture);
                    }

                    this.OnPropertyChanged("SelectedIndexCodePage");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets selected profile id</para>
        /// </summary>
        public int SelectedProfile
        {
            get
            {
                return this.selectedProfile;
            }

            set
            {
                if (value == this.selectedProfile)
                {
                    return;
                }

                this.selectedProfile = value;
                // The change is raised before the -1 exit, so clearing the selection still updates
                // the view.
                this.OnPropertyChanged("SelectedProfile");

                if (value == -1)
                {
                    return;
                }

                // Choosing a profile makes it the default by name, loads it as the current
                // ProfileConfiguration, saves the per-user configuration and copies its values
                // into the transform and code page properties. Those setters write each changed
                // value back to the same profile file, since SelectedProfile already points to it.
                GeneralConfiguration.DefaultProfileName = this.Profiles[value].Name;
                ProfileConfiguration.SetCurrentPropfile(new ProfileConfiguration(GeneralConfiguration.DefaultProfileName));
                GeneralConfiguration.SavePerUserConfig();
                this.LoadProfilesData();
            }
        }

        /// <summary>
        ///   <para>Gets or sets selected second snapshot state</para>
        /// </summary>
        public int SelectedSecondSnapshot
        {
            get
            {
                return this.selectedSecondSnapshot;
            }

            set
            {
                if (value != this.selectedSecondSnapshot)
                {
                    this.selectedSecondSnapshot = value;
                    if (this.selectedSecondSnapshot > -1 && this.selectedSecondSnapshot <= this.SnapShotList.Count - 1)
                    {
                        this.SecondSnapshotLocation = this.SnapShotList[value].FullName;
                    }

                    this.OnPropertyChanged(new PropertyChangedEventArgs("SelectedSecondSnapshot"));
                }
            }
        }

        /// <summary>
        ///   <para>Gets a command for setuP finish</para>
        /// </summary>
        public ICommand SetupFinishedCommand
        {
            get
            {
                return new BaseCommand(this.SetupFinished);
            }
        }

        /// <summary>
        ///   <para>Gets a value indicating if setup is loading</para>
        /// </summary>
        public bool SetupIsLoading
        {
            get
            {
                return this.setupIsLoading;
            }

            set
            {
                if (value != this.setupIsLoading)
                {
                    this.setupIsLoading = value;
                    this.OnPropertyChanged("SetupIsLoading");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets snapshot list</para>
        /// </summary>
        public DispatchedObservableCollection<ZlpFileInfo> SnapShotList
        {
            get
            {
                return this.snapShotList;
            }

            set
            {
                // Replacing the list raises the change but does not reset SelectedFirstSnapshot or
                // SelectedSecondSnapshot, which keep their old indexes.
                this.snapShotList = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("SnapShotList"));
            }
        }

        /// <summary>
        ///   <para>Gets or sets snapshot wrapper</para>
        /// </summary>
        public WaitSnapshotWrapper SnapshotWrapper { get; set; }

        /// <summary>
        ///   <para>Gets a command for sys tracer</para>
        /// </summary>
        public ICommand SysTracerDialogCommand
        {
            get
            {
                return new BaseCommand(this.SysTracerDialog);
            }
        }

        /// <summary>
        ///   <para>Gets a temporary uri</para>
        /// </summary>
        public string TempUri
        {
            get
            {
                return "C:\\Temp";
            }
        }

        /// <summary>
        ///   <para>Gets or sets update transform add files state</para>
        /// </summary>
        public bool TransformUpdateAddFiles
        {
            get
            {
                return this.transformUpdateAddFiles;
            }

            set
            {
                if (value != this.transformUpdateAddFiles)
                {
                    this.transformUpdateAddFiles = value;
                    // Needs SelectedProfile to index Profiles. Each change is saved to the profile
                    // file under the property's name and mirrored into the current profile's
                    // TransformUpdateOptions under its TransformUpdate key. The five sibling
                    // properties below follow the same pattern with their own keys.
                    ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, "TransformUpdateAddFiles", value.ToString(CultureInfo.InvariantCulture));
                    ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.AddFiles] = value;
                    this.OnPropertyChanged("TransformUpdateAddFiles");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets update transform add registry state</para>
        /// </summary>
        public bool TransformUpdateAddRegistry
        {
            get
            {
                return this.transformUpdateAddRegistry;
            }

            set
            {
                if (value != this.transformUpdateAddRegistry)
                {
                    this.transformUpdateAddRegistry = value;
                    ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, "TransformUpdateAddRegistry", value.ToString(CultureInfo.InvariantCulture));
                    ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.AddRegistry] = value;
                    this.OnPropertyChanged("TransformUpdateAddRegistry");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets update transform features state</para>
        /// </summary>
        public bool TransformUpdateFeatures
        {
            get
            {
                return this.transformUpdateFeatures;
            }

            set
            {
                if (value != this.transformUpdateFeatures)
                {
                    this.transformUpdateFeatures = value;
                    ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, "TransformUpdateFeatures", value.ToString(CultureInfo.InvariantCulture));
                    ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Features] = value;
                    this.OnPropertyChanged("TransformUpdateFeatures");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets update transform properties state</para>
        /// </summary>
        public bool TransformUpdateProperties
        {
            get
            {
                return this.transformUpdateProperties;
            }

            set
            {
                if (value != this.transformUpdateProperties)
                {
                    this.transformUpdateProperties = value;
                    ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, "TransformUpdateProperties", value.ToString(CultureInfo.InvariantCulture));
                    ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Properties] = value;
                    this.OnPropertyChanged("TransformUpdateProperties");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets update transform update files state</para>
        /// </summary>
        public bool TransformUpdateUpdateFiles
        {
            get
            {
                return this.transformUpdateUpdateFiles;
            }

            set
            {
                if (value != this.transformUpdateUpdateFiles)
                {
                    this.transformUpdateUpdateFiles = value;
                    ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, "TransformUpdateUpdateFiles", value.ToString(CultureInfo.InvariantCulture));
                    ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateFiles] = value;
                    this.OnPropertyChanged("TransformUpdateUpdateFiles");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets update transform update registry state</para>
        /// </summary>
        public bool TransformUpdateUpdateRegistry
        {
            get
            {
                return this.transformUpdateUpdateRegistry;
            }

            set
            {
                if (value != this.transformUpdateUpdateRegistry)
                {
                    this.transformUpdateUpdateRegistry = value;
                    ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, "TransformUpdateUpdateRegistry", value.ToString(CultureInfo.InvariantCulture));
                    ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateRegistry] = value;
                    this.OnPropertyChanged("TransformUpdateUpdateRegistry");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets waiting for user action model</para>
        /// </summary>
        public WaitingForUserActionModel WaitingForUserActionModel { get; set; }

        /// <summary>
        ///   <para>Gets window title</para>
        /// </summary>
        public string WindowTitle
        {
            get
            {
                // Any packaging method other than snapshotting or monitoring gets the
                // compare-snapshots title.
                switch (ExternalSnapshotTool.PackagingMethod)
                {
                    case ExternalSnapshotTool.PackagingMethodEnum.Snapshotting:
                        return Messages.GetText("CreatePackageSnapshottingTitle");
                    case ExternalSnapshotTool.PackagingMethodEnum.Monitoring:
                        return Messages.GetText("CreatePackageMonitoringTitle");
                    default:
                        return Messages.GetText("CreatePackageCompareSnapshotsTitle");
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets a value indication if worning different file is visible</para>
        /// </summary>
        public bool WorningDiffFileVisibility
        {
            get
            {
                return this.worningDiffFileVisibility;
            }

            set
            {
                if (value != this.worningDiffFileVisibility)
                {
                    this.worningDiffFileVisibility = value;
                    this.OnPropertyChanged("WorningDiffFileVisibility");
                }
            }
        }

        /// <summary>
        ///   <para>Run explorer at.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>String argument.</para>
        /// </param>
        public void RunExplorerAt(object args)
        {
            string s = args as string;

            // Null, a non-string or an empty string opens nothing.
            if (string.IsNullOrEmpty(s))
            {
                return;
            }

            // An empty name part marks s as a folder. Otherwise the folder is everything up to and
            // including the last backslash. When s has no backslash, the folder of the saved
            // result path is used instead.
            string file = ZlpPathHelper.GetFileNameFromFilePath(s);
            string dir;
            if (string.IsNullOrEmpty(file)) //// this is a folder
            {
                file = string.Empty;
                dir = s;
            }
            else
            {
                int intPrefixLength = s.LastIndexOf('\\');

                if (intPrefixLength != -1)
                {
                    dir = s.Substring(0, intPrefixLength + 1);
                }
                else
                {
                    dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) + "\\";
                }
            }

            // A name without an extension is taken to be a folder and appended. Example:
            // "D:\Pkg\App" gives file "App" and dir "D:\Pkg\", which becomes "D:\Pkg\App". For
            // "D:\Pkg\App\App.mgp" the name keeps its extension, so dir stays "D:\Pkg\App\".
            if (file == FileSystemHelper.GetFileNameWithoutExtension(s))
            {
                dir = ZlpPathHelper.Combine(dir, file);
            }

            // Climbs to the nearest existing ancestor, and stops once the parent of the current
            // path equals the path itself. Example: if only "D:\Pkg" exists, "D:\Pkg\App\Sub"
            // climbs to "D:\Pkg".
            while (!ZlpIOHelper.DirectoryExists(dir))
            {
                dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(
                    dir);

                if (string.Equals(dir, 
                    ZlpPathHelper.GetDirectoryPathNameFromFilePath(dir)))
                {
                    break;
                }
            }

            // Explorer opens only when something along the way exists. With an existing file it is
            // started with /select, so that file is highlighted; otherwise the nearest existing
            // folder is shown. Close releases the process handle without waiting for Explorer.
            if (ZlpIOHelper.DirectoryExists(s) || ZlpIOHelper.DirectoryExists(dir) || ZlpIOHelper.FileExists(s))
            {
                var process = new Process();
                process.StartInfo.FileName = "explorer.exe";
                string filePath = ZlpPathHelper.Combine(dir, file);
                if (file != string.Empty && ZlpIOHelper.FileExists(filePath))
                {
                    process.StartInfo.Arguments = "/select," + filePath;
                }
                else
                {
                    process.StartInfo.Arguments = dir;
                }

                process.Start();
                process.Close();
            }
        }

        /// <summary>
        ///   <para>Updates file status.</para>
        /// </summary>
        /// <param name="data">
        ///   <para>Passing data</para>
        /// </param>
        public void UpdateStatus(object data)
        {
            try
            {
                // Holds updateFoundFilesSync for the whole pass, so two passes never interleave.
                // Logs go first: ProcessLogFole attaches a log to its MSI entry and removes the
                // log entry, so the MSI pass and CopyFoundFiles then see the paired entries. Any
                // exception is logged and the pass ends.
                lock (updateFoundFilesSync)
                {
                    if (!this.FoundFiles.Any())
                    {
                        return;
                    }

                    // ToList takes a copy, so ProcessLogFole can remove entries from FoundFiles
                    // while it loops over this list.
                    List<MonitoringFile> logFiles = this.FoundFiles.Where(item => item.IsLog).ToList();
                    this.ProcessLogFole(logFiles);

                    List<MonitoringFile> msiFiles = this.FoundFiles.Where(item => item.IsMsi).ToList();
                    this.UpdateMsiFilesProperty(msiFiles);

                    this.CopyFoundFiles();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message);
            }
        }

        /// <summary>
        ///   <para>Shap 2 existing.</para>
        /// </summary>
        /// <returns>
        ///   <para>Returns value indicating if it is possible to re-create</para>
        /// </returns>
        private static bool Snap2Existing()
        {
            // Prepares for a fresh second snapshot. A non-empty snapshot2.mgsn from an earlier run
            // is deleted, and a failed delete is only logged. Otherwise the snapshot tool's
            // CleanUp runs for snapshot 2 in the snapshot folder. Both paths return true, and the
            // wait cursor shows during the file work.
            var snapshotFile2 = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot2.mgsn");
            if (ZlpIOHelper.FileExists(snapshotFile2) && new ZlpFileInfo(snapshotFile2).Length > 0)
            {
                using (new OverrideCursor(Cursors.Wait))
                {
                    try
                    {
                        ZlpIOHelper.DeleteFile(snapshotFile2);
                    }
                    catch
                    {
                        Logger.Log(LogLevel.Error, "Can't delete existing snapshot: " + snapshotFile2);
                    }
                }

                return true;
            }

            using (new OverrideCursor(Cursors.Wait))
            {
                ExternalSnapshotTool.Current.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);
            }

            return true;
        }

        /// <summary>
        ///   <para>Backs to home screen.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void BackToHomeScreen(object args)
        {
            // Undoes what a run set up, in order: the ICM creator, the run-once key, and then file
            // monitoring and MSI logging, but only when monitoring MSIs outside sys tracer mode.
            // Next comes the monitoring wrapper. The abort flag ends the loop in
            // UpdateProgressProperties before the select-mode form is shown and this one hidden.
            this.Context.StopICMCreator();
            Helper.RemoveRunOnceKey();
            if (!this.Context.IsSysTracer && SnapshotConfiguration.MonitoringMsi)
            {
                FileSystemMonitor.Instance.StopMonitoring();
                RegistryHelper.DisableMsiLogging();
            }

            this.MonitoringWrapper.StopMonitoring();

            SnapshotConfiguration.AbortSnapshoting = true;
            //Pool to select mode
            Pools.Show(FormName.SelectMode);
            Pools.Forms[FormName.WaitingForUserAction].Hide();
        }

        /// <summary>
        ///   <para>Closes pool.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void ClosePool(object args)
        {
            // A busy pool worker only receives a cancellation request, which it must check for
            // itself. The abort flag is set either way before the pool closes.
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }

            SnapshotConfiguration.AbortSnapshoting = true;
            Pools.Close();
        }

        /// <summary>
        ///   <para>Compare differest snapshots.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void Compare(object args)
        {
            Logger.Log(LogLevel.Debug, string.Format("[UserAction] Comparing snapshots {0} {1}", this.FirstSnapshotLocation, this.SecondSnapshotLocation));

            // Rebuilds DiffFileLocation from the current folder and name first, so the existence
            // check and the paths below use fresh values.
            this.RebuildDifLocationPath();

            // IsDiffFileExists is true when the result file's folder exists. The user either
            // confirms the overwrite or cancels; on confirm, the old result file is deleted before
            // the compare writes a new one.
            if (this.IsDiffFileExists)
            {
                MsgBoxWPFWrapper.Result result =
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"),
                    string.Format(Messages.GetText("ProjectNameOverwriteText"), this.DifFileName),
                 false, true, null, null, null, null, null, null, null, null);
                if (result.ButtonClicked == MessageBoxResult.Cancel)
                {
                    return;
                }

                ZlpIOHelper.DeleteFile(this.DiffFileLocation);
            }

            try
            {
                // Creates the result folder if it is missing. On failure the path is rebuilt, the
                // bindings are refreshed and an error is shown, and the compare does not start.
                string fileFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(
                    this.diffFileLocation);
                if (!ZlpIOHelper.DirectoryExists(fileFolder))
                {
                    ZlpIOHelper.CreateDirectory(fileFolder);
                }
            }
            catch
            {
                this.RebuildDifLocationPath();
                this.UpdateBindings();

                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"),
                    Messages.GetText("ProjectDifferenceFolderCannotBeCreatedText"),
                    false, false, null, null, null, null, null, null, null, null);

                return;
            }

            this.UpdateBindings();
            // The chosen path is stored in configuration because CompareSnapshots below reads it
            // from there.
            GeneralConfiguration.DiffFileLocation = this.DiffFileLocation;

            // IsSnapShotComplited is set to true because a compare has no snapshot phase, so
            // SecondProgressBarText shows the comparing texts. IsCompareComplited false keeps the
            // progress loop running. The start time is set before the thread starts, so the
            // elapsed time counts from here.
            this.Context.HasError = false;
            this.Context.IsProcessStarted = true;
            this.Context.IsSnapShotComplited = true;
            this.Context.IsCompareComplited = false;
            GeneralConfiguration.ProccesStartTime = DateTime.Now;

            // A thread runs only once, so each start makes a new one, unless one is still running.
            if (!this.WaitingForUserActionModel.ProgressThread.IsAlive)
            {
                (this.WaitingForUserActionModel.ProgressThread = new Thread(this.UpdateProgress)).Start();
            }

            // Exclusions and profile options are handed to the facade before CompareSnapshots is
            // called. The same DiffFileLocation value goes into two of its argument positions.
            this.Context.SetExclusions();
            var snapshotFacade = new SnapshotFacade(this.SnapshotWrapper);

            snapshotFacade.SetExclusionList(this.Context._exclusionList);
            snapshotFacade.SetAppSettingsOptions(ConfigurationUtils.CreateAppSettingsOptions(ProfileConfiguration.CurrentProfile));
            snapshotFacade.SetShortcutExclusionOptions(ConfigurationUtils.CreateShortcutExclusionOptions(ProfileConfiguration.CurrentProfile));
            snapshotFacade.CompareSnapshots(this.FirstSnapshotLocation, GeneralConfiguration.DiffFileLocation, string.Empty, this.SecondSnapshotLocation, GeneralConfiguration.DiffFileLocation);
        }

        /// <summary>
        ///   <para>Copies found files</para>
        /// </summary>
        private void CopyFoundFiles()
        {
            // Called under updateFoundFilesSync from UpdateStatus. A copied MSI that the model
            // reports as installed is marked Installed, and the list is persisted. An MSI still
            // Installing whose cabinets are not yet rechecked gets a background task that copies
            // its cab files; that task is not awaited.
            foreach (var file in this.FoundFiles)
            {
                if (file.IsMsi && file.State != MonitoringFile.MsiState.Installed && file.FoundMsiFile.IsCopied && this.WaitingForUserActionModel.IsMsiInstalled(file.FoundMsiFile))
                {
                    file.State = MonitoringFile.MsiState.Installed;
                    this.WaitingForUserActionModel.PersistFoundList();
                }

                if (file.IsMsi && file.State == MonitoringFile.MsiState.Installing && !file.FoundMsiFile.IsCabsRechecked)
                {
                    var rescanCabFilesTask = new Task(sourceFile => this.WaitingForUserActionModel.CopyCabFiles(sourceFile as MonitoringFile), file);
                    rescanCabFilesTask.Start();
                }
            }
        }

        /// <summary>
        ///   <para>Copies found files.</para>
        /// </summary>
        private void CopyFoundFiles(out string oldLocationFoundFiles)
        {
            // Only checked entries are copied. For an MSI with a log, its properties are captured
            // into VendorMSIsProperties under MsiName before copying, replacing any earlier entry
            // with the same name.
            IEnumerable<MonitoringFile> files = this.FoundFiles.Where(item => item.IsChecked);

            foreach (var file in files)
            {
                if (file.IsMsi && file.HasLog)
                {
                    SnapshotConfiguration.VendorMSIsProperties[file.MsiName] = file.GetPropertiesBeforeCopying(true, true);
                }

                // Each copy runs as its own unawaited task into the persist folder, so this method
                // returns before the copies finish.
                var copyFilesTask = new Task(sourceFile => this.MonitoringWrapper.CopyMonitoringFiles(sourceFile as MonitoringFile, GeneralConfiguration.GetPersistDir()), file);
                copyFilesTask.Start();
            }

            // The found-files list in the snapshot folder is deleted, and its path is handed back
            // through the out parameter.
            oldLocationFoundFiles = Path.Combine(SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.FoundFilesFileName);
            if (ZlpIOHelper.FileExists(oldLocationFoundFiles))
            {
                ZlpIOHelper.DeleteFile(oldLocationFoundFiles);
            }
        }

        /// <summary>
        ///   <para>Drags installation file</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void DragInstallationFile(object args)
        {
            // The package name follows the dropped file's base name: "D:\Setup\App.msi" gives
            // "App".
            this.InstallationFile = this.BaseDragFunctionality(args);
            this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
        }

        /// <summary>
        ///   <para>Files add event</para>
        /// </summary>
        /// <param name="file">
        ///   <para>Found file.</para>
        /// </param>
        private void FileAdded(FileSystemMonitor.FoundFile file)
        {
            // Runs when the file-system monitor reports an MSI or a log. New entries start
            // checked, so they are included both when found files are copied and when detected
            // MSIs are listed.
            var newFile = new MonitoringFile { IsChecked = true };
            if (file.IsMsi)
            {
                newFile.FoundMsiFile = file;
            }
            else
            {
                newFile.FoundLogFile = file;
            }

            // lockAddObj is static, so adds from every instance are serialized, and each add is
            // persisted at once.
            lock (lockAddObj)
            {
                this.FoundFiles.Add(newFile);
                this.WaitingForUserActionModel.PersistFoundList();
            }
        }

        /// <summary>
        ///   <para>Opens file dialog.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void FileDialogCommand(object args)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Installation Files(msi;exe;bat;cmd;vbs)|*.msi;*.exe;*.bat;*.cmd;*.vbs|All files (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = string.IsNullOrEmpty(this.InstallationFile) ? SnapshotConfiguration.SnapShotFolder : this.InstallationFile
            };

            // Only an explicit OK updates the installation file; the package name is then taken
            // from that file's base name.
            bool? result = openFileDialog.ShowDialog();

            if (result != null && result == true)
            {
                this.InstallationFile = openFileDialog.FileName;
                this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
            }
        }

        /// <summary>
        ///   <para>Fills detected msi list.</para>
        /// </summary>
        private void FillDetectedMsiList()
        {
            // Rebuilds DetectedMsi from the checked MSI entries in FoundFiles. With none, the list
            // stays empty and no MSI is selected here.
            this.DetectedMsi.Clear();
            var includedMsi = this.FoundFiles.Where(item => item.IsMsi && item.IsChecked).ToList();
            if (includedMsi.Any())
            {
                this.LoadMsiProperties(includedMsi);
            }
        }

        /// <summary>
        ///   <para>Finds profiles.</para>
        /// </summary>
        /// <returns>
        ///   <para>Returns value indicating if it finds profiles</para>
        /// </returns>
        private bool FindProfiles()
        {
            try
            {
                // Used when the per-user profiles folder has no profiles. The first file in the
                // application's Profiles folder whose extension is exactly ".profile" is copied
                // into the per-user folder, overwriting any existing copy, then added and
                // selected. Only that one profile is copied.
                foreach (var file in ZlpIOHelper.GetFiles(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles"), "*.*"))
                {
                    string extensionOfFile = ZlpPathHelper.GetExtension(file.FullName);
                    string nameOfFile = ZlpPathHelper.GetFileNameFromFilePath(file.FullName);

                    if (extensionOfFile != null && extensionOfFile.Equals(".profile") && nameOfFile != null)
                    {
                        ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder, nameOfFile), true);
                        this.Profiles.Add(new Profile(ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder, nameOfFile)));
                        this.SelectedProfile = 0; ////default profile
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, the selection is cleared and true is returned, so
                // UpdateProfileList stops without picking a profile.
                Logger.Log(LogLevel.Error, ex.Message, ex);
                this.SelectedProfile = -1;
                return true;
            }

            // False means no file in the application folder had the extension; UpdateProfileList
            // then goes on to select by name in an empty list.
            return false;
        }

        /// <summary>
        ///   <para>Event for changed collection.</para>
        /// </summary>
        /// <param name="sender">
        ///   <para>Passing sender.</para>
        /// </param>
        /// <param name="e">
        ///   <para>Passing NotifyCollectionChangedEventArgs.</para>
        /// </param>
        private void FoundFilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Switches the detected-MSI filter to index 1 once FoundFiles holds anything; an empty
            // list leaves the filter as it is.
            if (this.FoundFiles.Any())
            {
                this.FilterDetectMsiIndex = 1;
            }
        }

        /// <summary>
        ///   <para>Hides pool.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void HideForm(object args)
        {
            // While the pool worker is busy, it is only asked to cancel and the select-mode form
            // is not shown; otherwise the select-mode form is shown. The abort flag is set in both
            // cases.
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            else
            {
                Pools.Show(FormName.SelectMode);
            }

            SnapshotConfiguration.AbortSnapshoting = true;
        }

        /// <summary>
        ///   <para>Checks if validation problem are present.</para>
        /// </summary>
        /// <returns>
        ///   <para>Returns value indicating if it is.</para>
        /// </returns>
        private bool IsValidationProblemsPresent()
        {
            // Any one of these conditions shows the notification area. DiffFileIsXml mirrors the
            // extension check in UpdateLocations, so a result path that does not end in .xml or
            // .mgp counts as a problem.
            return
                !this.DiffFileIsXml ||
                this.IsDiffFileExists ||
                this.WorningDiffFileVisibility ||
                this.IsPackageNameTooLong ||
                this.IsPackagePathTooLong;
        }

        /// <summary>
        ///   <para>Loads msi properties.</para>
        /// </summary>
        /// <param name="includedMsi">
        ///   <para>Represents included msi lists.</para>
        /// </param>
        /// <returns>
        ///   <para>Msi file.</para>
        /// </returns>
        private MonitoringFile LoadMsiProperties(List<MonitoringFile> includedMsi)
        {
            // Every checked MSI is marked as added during monitoring and appended to DetectedMsi.
            foreach (var el in includedMsi)
            {
                el.IsAddedDuringMonitoring = true;
                this.DetectedMsi.Add(el);
            }

            // The preferred pick is the first copied, uncorrupted MSI that has a log; failing
            // that, the first copied, uncorrupted one. The vendor name is set before the
            // selection, so the SelectedDetectedMsi setter compares any typed MST name with this
            // MSI. Returns null when nothing qualifies, which leaves the selection as it was.
            MonitoringFile msiFile = this.DetectedMsi.FirstOrDefault(el => el.IsCopied && el.HasLog && !el.IsCorrupted);
            if (msiFile == null)
            {
                msiFile = this.DetectedMsi.FirstOrDefault(el => el.IsCopied && !el.IsCorrupted);
            }

            if (msiFile != null)
            {
                msiFile.LoadProperties(false);
                GeneralConfiguration.VendorMsiFileName = msiFile.FoundMsiFile.TempPath;
                this.SelectedDetectedMsi = this.DetectedMsi.IndexOf(msiFile);
            }

            return msiFile;
        }

        /// <summary>
        ///   <para>Loads profiles data.</para>
        /// </summary>
        private void LoadProfilesData()
        {
            // Copies the current profile into the bound properties. Each setter saves back to the
            // selected profile's file only when the value differs from its field.
            this.TransformUpdateProperties = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Properties];
            this.TransformUpdateFeatures = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Features];
            this.TransformUpdateUpdateFiles = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateFiles];
            this.TransformUpdateAddFiles = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.AddFiles];
            this.TransformUpdateAddRegistry = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.AddRegistry];
            this.TransformUpdateUpdateRegistry = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateRegistry];

            // Old profiles do not have Code Page property
            this.CodePage = ProfileConfiguration.CurrentProfile.CodePage.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///   <para>Monitoring checked.</para>
        /// </summary>
        private void MonitoringChecked()
        {
            // Ends MSI monitoring: the monitor stops, MSI logging is turned off, the update timer
            // is disposed if one was created, and checked found files are handed to background
            // copy tasks.
            FileSystemMonitor.Instance.StopMonitoring();
            RegistryHelper.DisableMsiLogging();

            if (this.updateFoundFilesTimer != null)
            {
                this.updateFoundFilesTimer.Dispose();
            }

            if (this.FoundFiles.Any())
            {
                string oldLocationFoundFiles;
                this.CopyFoundFiles(out oldLocationFoundFiles);
            }
        }

        /// <summary>
        ///   <para>Moves next.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void Next(object args)
        {
            this.Context.GoNext();
        }

        /// <summary>
        ///   <para>Opens log file.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void OpenLogFile(object args)
        {
        }

        /// <summary>
        ///   <para>Opens setting.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void OpenSettings(object args)
        {
            // After the settings form is shown, the profile list is read again and the current
            // profile's values are copied in again. LoadProfilesData is called explicitly because
            // selecting the same index again reloads nothing.
            Pools.Show(FormName.ProfileSettings);
            this.UpdateProfileList();
            this.LoadProfilesData();
        }

        /// <summary>
        ///   <para>Package folder exist.</para>
        /// </summary>
        /// <param name="folderPackagePath">
        ///   <para>Passing folder package path.</para>
        /// </param>
        /// <returns>
        ///   <para>Returns value indicating if it is exist.</para>
        /// </returns>
        private MsgBoxWPFWrapper.Result PackageFolderExist(string folderPackagePath)
        {
            // Asks whether to replace an existing package folder. On OK the folder is deleted with
            // its contents, and a failed deletion shows the error. The clicked result is returned
            // in every case, so the caller stops only on Cancel.
            MsgBoxWPFWrapper.Result result = MsgBoxWPFWrapper.ShowMessage(
                ResxTranslationProvider.TranslateFromResource("Package_exists"),
                string.Format(ResxTranslationProvider.TranslateFromResource("PackageAlreadyExist"), PackageName),
                 false, true, null, null, null, null, null, null, null, null);
            if (result.ButtonClicked == MessageBoxResult.OK)
            {
                try
                {
                    ZlpIOHelper.DeleteDirectory(folderPackagePath, true);
                }
                catch (Exception ex)
                {
                    //// something is holding a lock on the directory
                    MsgBoxWPFWrapper.ShowMessage(ResxTranslationProvider.TranslateFromResource("folderCannotBedel"), string.Format(ResxTranslationProvider.TranslateFromResource("FoldercanbeDelFilelock"), folderPackagePath, ex.Message),
                        false, false, null, null, null, null, null, null, null, null);
                    return result;
                }
            }
            else
            {
                return result;
            }

            return result;
        }

        /// <summary>
        ///   <para>Processes log files.</para>
        /// </summary>
        /// <param name="logFiles">
        ///   <para>Log file list.</para>
        /// </param>
        private void ProcessLogFole(List<MonitoringFile> logFiles)
        {
            foreach (var file in logFiles)
            {
                // Raises IsCopied and IsCorrupted so the list view picks up values that changed
                // since the last pass.
                file.OnPropertyChanged("IsCopied");
                file.OnPropertyChanged("IsCorrupted");
                // The model reads the log to find which MSI it belongs to. A log that names no MSI
                // stays in the list and is tried again on the next pass.
                string idtOriginalMsiPath = this.WaitingForUserActionModel.GetMsiFromLog(file.OriginalLogPath);
                if (string.IsNullOrEmpty(idtOriginalMsiPath))
                {
                    continue;
                }

                bool isDir = false;
                MonitoringFile el = this.WaitingForUserActionModel.GetFoundMsiFile(idtOriginalMsiPath, ref isDir);
                // If that MSI is not yet in the list, it is reported to the monitor as a file
                // event: Changed when the lookup reported a directory, Created otherwise. The
                // report is skipped when the folder or name part is empty or both are equal. The
                // log entry stays until a later pass finds the MSI.
                if (el == null)
                {
                    string dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(idtOriginalMsiPath);
                    string file2 = ZlpPathHelper.GetFileNameFromFilePath(idtOriginalMsiPath);

                    if (!(string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file2)))
                    {
                        if (!string.Equals(dir, file2))
                        {
                            FileSystemMonitor.Instance.AddMsiFile(
                                new FileSystemEventArgs(
                                    isDir ? WatcherChangeTypes.Changed : WatcherChangeTypes.Created,
                                    dir,
                                    file2));
                        }
                    }

                    continue;
                }

                // A known MSI takes over the log and is marked Installing; the separate log entry
                // is then removed and the list persisted. Installing entries later get their cab
                // files rechecked in CopyFoundFiles.
                el.FoundLogFile = file.FoundLogFile;

                el.State = MonitoringFile.MsiState.Installing;
                this.FoundFiles.Remove(file);
                this.WaitingForUserActionModel.PersistFoundList();
            }
        }

        /// <summary>
        ///   <para>Rebuilds difference location path</para>
        /// </summary>
        private void RebuildDifLocationPath()
        {
            // if nothing is written in this.difFileName it is very corner case and we mustn't add ".mgp" to the end.
            string defExt = ".mgp";
            if (string.IsNullOrEmpty(this.difFileName))
            {
                defExt = string.Empty;
            }

            // Example: folder "D:\Out" and name "App" give "D:\Out\App\App.mgp". Assigning through
            // the DiffFileLocation property runs UpdateLocations only when the path changed; the
            // extra notification covers the unchanged case.
            this.DiffFileLocation = ZlpPathHelper.Combine(this.DifFileFolderPath, this.DifFileName, this.DifFileName + defExt);
            this.OnPropertyChanged("DiffFileLocation");
        }

        /// <summary>
        ///   <para>Run explorer.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Parsing args.</para>
        /// </param>
        private void RunExplorerAtComboBox(object args)
        {
            string s = args as string;
            // With no path given, the sys tracer snapshot folder is opened instead.
            if (string.IsNullOrEmpty(s))
            {
                s = SnapshotConfiguration.SnapShotFolderSysTracer;
            }

            this.RunExplorerAt(s);
        }

        /// <summary>
        ///   <para>Runs installation.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void RunInstallation(object args)
        {
            // With no installation file chosen, nothing runs.
            if (string.IsNullOrEmpty(this.InstallationFile))
            {
                return;
            }

            Logger.Log(LogLevel.Debug, string.Format("[UserAction] Running installation {0}", this.InstallationFile));

            // The ICM creator is started first when the configuration asks for it.
            if (GeneralConfiguration.StartICMCreator)
            {
                this.WaitingForUserActionModel.DoStartIcmCreator();
            }

            var runInstallWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            // RunWorkerCompleted runs on the synchronization context captured when RunWorkerAsync
            // was called. In silent mode it goes straight on into SetupFinished, then clears
            // SetupIsLoading.
            runInstallWorker.RunWorkerCompleted += (a, d) =>
            {
                if (GeneralConfiguration.IsSilenceMode)
                {
                    Action action = () => this.SetupFinished(null);
                    Dispatcher.CurrentDispatcher.Invoke(action);
                }

                this.SetupIsLoading = false;
            };
            runInstallWorker.DoWork += (a, d) =>
            {
                // Runs on a worker thread. A package name still equal to the generated default is
                // replaced by the installer's base name, while a name the user typed is kept.
                this.SetupIsLoading = true;
                if (string.Compare(GeneralConfiguration.PackageName, GeneralConfiguration.GeneratedPackageName, StringComparison.InvariantCulture) == 0)
                {
                    this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
                }

                int os = Environment.OSVersion.Version.Major;
                Logger.Log(LogLevel.Debug, "Running installation. OS version from system is:{0}", Environment.OSVersion.Version);

                var process = new Process();
                // From OS major version 6 on, the runas verb asks Windows to elevate the started
                // process.
                if (os >= 6)
                {
                    process.StartInfo.Verb = "runas";
                }

                string extension = ZlpPathHelper.GetExtension(this.InstallationFile);
                try
                {
                    // Dispatch is by exact, case-sensitive extension: ".msi" goes through msiexec
                    // /i, ".vbs" through cscript, and everything else, including ".MSI", is
                    // started directly. The path is quoted in the first two cases.
                    switch (extension)
                    {
                        case ".msi":
                            process.EnableRaisingEvents = false;
                            process.StartInfo.FileName = MsiExec;
                            process.StartInfo.Arguments = "/i " + "\"" + this.InstallationFile + "\"";
                            process.Start();
                            break;
                        case ".vbs":
                            process.EnableRaisingEvents = false;
                            process.StartInfo.FileName = Cscript;
                            process.StartInfo.Arguments = "\"" + this.InstallationFile + "\"";
                            process.Start();
                            break;
                        default:
                            process.EnableRaisingEvents = false;
                            process.StartInfo.FileName = this.InstallationFile;
                            process.Start();
                            break;
                    }

                    // Blocks the worker until the started process exits, so completion fires only
                    // after the installer ends. A failure to start or wait is logged, and the
                    // worker still completes.
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, ex.Message, ex);
                }
            };

            runInstallWorker.RunWorkerAsync();
        }

        /// <summary>
        ///   <para>Selects basic msi file.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void SelectBasicMsiFile(object args)
        {
            // Works on copies, so the MST fields and the selection change only when
            // AddNewBasicMsiFile reports success. The selection is set last, so its setter sees
            // the new MST name.
            string newFileMstPath = this.MstFilePath;
            string newFileMstName = this.MstFileName;
            int newDetId = this.SelectedDetectedMsi;

            if (this.Context.AddNewBasicMsiFile(this.DetectedMsi, ref newFileMstPath, ref newFileMstName, ref newDetId, false))
            {
                this.MstFilePath = newFileMstPath;
                this.MstFileName = newFileMstName;
                this.SelectedDetectedMsi = newDetId;
            }
        }

        /// <summary>
        ///   <para>Setup is finished.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing args.</para>
        /// </param>
        private void SetupFinished(object args)
        {
            // Runs when the user reports that setup is done, or automatically in silent mode. The
            // steps are ordered: clear the old second snapshot, make sure the package folder can
            // be created, then stop monitoring and start the second snapshot.
            this.Context.HasError = false;

            if (!Snap2Existing())
            {
                return;
            }

            // The package folder is PackageFolder\PackageName, the same value as PackagePath. An
            // existing folder triggers the replace prompt, and Cancel stops here.
            string folderPackagePath = ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);

            // check if folderPackagePath is empty (only when creating new package)
            if (ZlpIOHelper.DirectoryExists(folderPackagePath) &&
                this.PackageFolderExist(folderPackagePath).ButtonClicked == MessageBoxResult.Cancel)
            {
                return;
            }

            try
            {
                // A Win32Exception goes to CreatingDirectoryErrorHandle, and any other failure
                // shows a generic message naming the path. In both cases no snapshot is taken.
                ZlpIOHelper.CreateDirectory(folderPackagePath);
            }
            catch (Win32Exception ex)
            {
                this.CreatingDirectoryErrorHandle(ex);
                return;
            }
            catch
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("createmsi_gbCantCreateMSIPath"), string.Format(Messages.GetText("CreateDirectoryError"), folderPackagePath),
                false, false, null, null, null, null, null, null, null, null);
                return;
            }

            // Vendor properties are cleared before MonitoringChecked, which fills them again for
            // checked MSIs that have logs.
            SnapshotConfiguration.VendorMSIsProperties.Clear();

            // Example: folder "D:\Pkgs\App" and name "App" give "D:\Pkgs\App\App.mgp" as the
            // result path.
            GeneralConfiguration.DiffFileLocation = ZlpPathHelper.Combine(folderPackagePath, GeneralConfiguration.PackageName + ".mgp");

            Helper.RemoveRunOnceKey();
            if (SnapshotConfiguration.MonitoringMsi)
            {
                this.MonitoringChecked();
            }

            // IsSnapShotComplited false makes SecondProgressBarText show the scanning texts for
            // this run.
            this.Context.StopICMCreator();
            this.Context.IsProcessStarted = true;
            this.Context.IsSnapShotComplited = false;
            this.Context.IsCompareComplited = false;
            GeneralConfiguration.FillPackageTypeInWaitingForUserForm = true;

            // Profiles and detected MSIs are refreshed before the second snapshot starts;
            // CreateSnapshot is given snapshot number 2 in the snapshot folder.
            this.UpdateProfileList();
            this.FillDetectedMsiList();

            var snapshotFacade = new SnapshotFacade(this.SnapshotWrapper);
            snapshotFacade.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 2, true);
        }

        /// <summary>
        ///   <para>Opens sys tracer.</para>
        /// </summary>
        /// <param name="args">
        ///   <para>Passing argument.</para>
        /// </param>
        private void SysTracerDialog(object args)
        {
            // The argument names the target: "DiffFile", "First", "Second" or "DiffFolder".
            // Anything else does nothing.
            string str = args as string;
            if (str == null)
            {
                return;
            }

            if (string.Equals(str, "DiffFile"))
            {
                // CheckFileExists is off, so a new result file name may be typed. The dialog
                // starts in the existing result file's folder, or in the package folder when that
                // file does not exist.
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Project files|*.mgp; *.xml|All files(*.*)|*.*",
                    InitialDirectory = !ZlpIOHelper.FileExists(this.DiffFileLocation) ?
                                                                GeneralConfiguration.PackageFolder :
                                                                ZlpPathHelper.GetDirectoryPathNameFromFilePath(this.DiffFileLocation),
                    CheckPathExists = true,
                    CheckFileExists = false,
                    AddExtension = true
                };

                bool? dialogResult = openFileDialog.ShowDialog();
                if (dialogResult != true)
                {
                    return;
                }

                // Setting DiffFileLocation runs UpdateLocations, which splits the path back into
                // name and folder and checks it.
                this.DiffFileLocation = openFileDialog.FileName;
            }
            else if (string.Equals(str, "First") || string.Equals(str, "Second"))
            {
                string initialDirectory;

                // Snapshot files are picked with the Windows Forms dialog, one file at a time.
                var openFileDialog = new System.Windows.Forms.OpenFileDialog { Multiselect = false, Filter = "Snapshot files|*.mgsn" };

                if (args.ToString().Equals("First"))
                {
                    initialDirectory = string.Empty;
                    if (!string.IsNullOrEmpty(this.FirstSnapshotLocation))
                    {
                        initialDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(this.FirstSnapshotLocation);
                    }

                    // Starts in the folder of the current snapshot, or in the sys tracer snapshot
                    // folder when none is set.
                    openFileDialog.InitialDirectory = string.IsNullOrEmpty(initialDirectory) ? SnapshotConfiguration.SnapShotFolderSysTracer : initialDirectory;
                    openFileDialog.Title = Messages.GetText("SnapshotSelectionDialog1");
                }

                if (args.ToString().Equals("Second"))
                {
                    initialDirectory = string.Empty;
                    if (!string.IsNullOrEmpty(this.SecondSnapshotLocation))
                    {
                        initialDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(this.SecondSnapshotLocation);
                    }

                    openFileDialog.InitialDirectory = string.IsNullOrEmpty(initialDirectory) ? SnapshotConfiguration.SnapShotFolderSysTracer : initialDirectory;
                    openFileDialog.Title = Messages.GetText("SnapshotSelectionDialog2");
                }

                if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                if (args.ToString().Equals("First"))
                {
                    var snapShotFile = new ZlpFileInfo(openFileDialog.FileName);

                    // The picked file is appended to SnapShotList and selected by its index, which
                    // sets FirstSnapshotLocation through SelectedFirstSnapshot. "Second" does the
                    // same below for the second path.
                    this.SnapShotList.Add(snapShotFile);
                    this.SelectedFirstSnapshot = this.SnapShotList.IndexOf(snapShotFile);
                }

                // The "First" case ends here; only "Second" goes on.
                if (!args.ToString().Equals("Second"))
                {
                    return;
                }

                var el = new ZlpFileInfo(openFileDialog.FileName);
                this.SnapShotList.Add(el);
                this.SelectedSecondSnapshot = this.SnapShotList.IndexOf(el);
            }
            else
            {
                if (!string.Equals(str, "DiffFolder"))
                {
                    return;
                }

                // A folder picker from the Windows API Code Pack, starting at the current result
                // folder. The chosen folder becomes DifFileFolderPath, which rebuilds
                // DiffFileLocation.
                var folderDialog = new CommonOpenFileDialog { IsFolderPicker = true, InitialDirectory = this.difFileFolderForBinding, Title = Messages.GetText("SnapshotSelectFolderDialog") };
                if (folderDialog.ShowDialog() == CommonFileDialogResult.Ok && !string.IsNullOrEmpty(folderDialog.FileName))
                {
                    this.DifFileFolderPath = folderDialog.FileName;
                }
            }
        }

        /// <summary>
        ///   <para>Updates bindings.</para>
        /// </summary>
        private void UpdateBindings()
        {
            // Raises changes for the properties computed from the result path fields, since those
            // either have no setters or were written through their fields. It is called at the end
            // of UpdateLocations and from Compare.
            this.OnPropertyChanged("CanCompare");
            this.OnPropertyChanged("DiffFileLocation");
            this.OnPropertyChanged("DifFileFolderPath");
            this.OnPropertyChanged("DifFileName");
            this.OnPropertyChanged("IsNotificationPresent");
            this.OnPropertyChanged("IsPackageNameTooLong");
            this.OnPropertyChanged("IsPackagePathTooLong");
            this.OnPropertyChanged("IsPackageFolderExist");
        }

        /// <summary>
        ///   <para>Updates locations.</para>
        /// </summary>
        private void UpdateLocations()
        {
            try
            {
                // Splits diffFileLocation back into the name and folder fields. Example:
                // "D:\Out\App\App.mgp" gives difFileName "App", difFileFolderPath "D:\Out" and
                // DifFileFolderForBinding "D:\Out\App". The fields are written directly because
                // the DifFileName and DifFileFolderPath setters would call RebuildDifLocationPath
                // and re-enter here. A path that is an existing folder only becomes the binding
                // folder.
                bool isDir = ZlpIOHelper.DirectoryExists(this.diffFileLocation);

                string fileName = ZlpPathHelper.GetFileNameFromFilePath(this.diffFileLocation);
                string dirName = ZlpPathHelper.GetDirectoryPathNameFromFilePath(this.diffFileLocation);

                if (!fileName.Equals(dirName) && !isDir)
                {
                    this.difFileName = ZlpPathHelper.GetFileNameWithoutExtension(fileName);
                    this.difFileFolderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(dirName);
                    this.DifFileFolderForBinding = dirName;
                }
                else
                {
                    this.DifFileFolderForBinding = this.diffFileLocation;
                }

                this.IsDiffFileExists = false;

                // The path is valid only with a .xml or .mgp extension, compared case-sensitively,
                // and DiffFileIsXml mirrors that result. For a valid path, IsDiffFileExists
                // reports whether the result file's folder exists.
                string ext = ZlpPathHelper.GetExtension(this.diffFileLocation);
                this.diffFileLocationIsValid = ext != null && (ext.Equals(".xml") || ext.Equals(".mgp"));
                this.DiffFileIsXml = this.diffFileLocationIsValid;

                if (this.diffFileLocationIsValid)
                {
                    this.IsDiffFileExists = ZlpIOHelper.DirectoryExists(dirName);
                }

                this.WorningDiffFileVisibility = false;

                // For the character checks, the folder part runs from the third character up to
                // and including the last backslash, which skips a drive prefix such as "D:" that
                // the ':' test would otherwise flag. Example: "D:\Out\App\App.mgp" gives folder
                // "\Out\App\" and name "App.mgp". A bad character in either part shows the warning
                // and marks the path invalid.
                int divider = this.diffFileLocation.LastIndexOf("\\", StringComparison.Ordinal);
                string path = string.Empty;
                if (divider != -1)
                {
                    path = this.diffFileLocation.Substring(2, divider - 1);
                }

                string name = this.diffFileLocation.Substring(divider + 1);
                if (!string.IsNullOrEmpty(path)
                    && path.Any(ch => Path.GetInvalidPathChars().Contains(ch) || ch == '*' || ch == '/' || ch == ':' || ch == '?')
                    || !string.IsNullOrEmpty(name) && name.Any(ch => Path.GetInvalidFileNameChars().Contains(ch)))
                {
                    this.WorningDiffFileVisibility = true;
                    this.diffFileLocationIsValid = false;
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing marks the path invalid, shows the warning and is
                // logged; the bindings are still refreshed after the catch.
                this.diffFileLocationIsValid = false;
                this.WorningDiffFileVisibility = true;
                this.IsDiffFileExists = false;
                Logger.Log(LogLevel.Error, ex.Message, ex);
            }

            this.UpdateBindings();
        }

        /// <summary>
        ///   <para>Updates msi files property.</para>
        /// </summary>
        /// <param name="msiFiles">
        ///   <para>Passing msi files.</para>
        /// </param>
        private void UpdateMsiFilesProperty(List<MonitoringFile> msiFiles)
        {
            foreach (var file in msiFiles)
            {
                // it's necessary to update properties on ui
                file.OnPropertyChanged("IsCopied");
                file.OnPropertyChanged("IsCorrupted");

                // When the model cannot match the MSI's original path to a found file but reports
                // that path as a directory, and the MSI was already copied, the path is fed to the
                // monitor again as a Changed event.
                bool isDir = false;
                if (this.WaitingForUserActionModel.GetFoundMsiFile(file.OriginalMsiPath, ref isDir) == null)
                {
                    if (isDir && file.FoundMsiFile.IsCopied)
                    {
                        FileSystemMonitor.Instance.AddMsiFile(
                            new FileSystemEventArgs(
                                WatcherChangeTypes.Changed,
                                ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.OriginalMsiPath),
                                ZlpPathHelper.GetFileNameFromFilePath(file.OriginalMsiPath)));
                    }
                }
            }
        }

        /// <summary>
        ///   <para>Updates profile.</para>
        /// </summary>
        private void UpdateProfileList()
        {
            // The list is rebuilt from every *.profile file in the per-user folder. When that
            // folder has none, FindProfiles copies one from the application folder and selects it,
            // and the method ends here.
            this.Profiles.Clear();
            foreach (var profileFile in ZlpIOHelper.GetFiles(GeneralConfiguration.ProfilesFolder, "*.profile"))
            {
                this.Profiles.Add(new Profile(profileFile.FullName));
            }

            if (!this.Profiles.Any() && this.FindProfiles())
            {
                return;
            }

            // Selects the profile named by DefaultProfileName. No match gives IndexOf(null) = -1,
            // which falls back to the first profile. Selecting a different index loads that
            // profile through the SelectedProfile setter.
            this.SelectedProfile = this.Profiles.IndexOf(this.Profiles.FirstOrDefault(el => el.Name == GeneralConfiguration.DefaultProfileName));

            if (this.SelectedProfile == -1 && this.Profiles.Any())
            {
                this.SelectedProfile = 0;
            }
        }

        /// <summary>
        ///   <para>Updates progress properties.</para>
        /// </summary>
        /// <param name="current">
        ///   <para>Passing current value.</para>
        /// </param>
        /// <param name="max">
        ///   <para>Passing max value.</para>
        /// </param>
        /// <param name="scanningItems">
        ///   <para>Passing scanning items.</para>
        /// </param>
        private void UpdateProgressProperties(out int current, out int max, out int scanningItems)
        {
            // Runs on the progress thread until the compare completes or the abort flag is set.
            // Each 200 ms pass raises only the values that changed since the last pass, comparing
            // against the locals, so during idle periods only the elapsed time changes.
            current = 0;
            max = 0;
            scanningItems = 0;
            while (!this.Context.IsCompareComplited && !SnapshotConfiguration.AbortSnapshoting)
            {
                if (scanningItems != SnapshotConfiguration.ProgressState.ScanningItems.Count())
                {
                    this.OnPropertyChanged(new PropertyChangedEventArgs("SecondProgressBarText"));
                    scanningItems = SnapshotConfiguration.ProgressState.ScanningItems.Count();
                }

                if (current != this.ProgressCurrent)
                {
                    this.OnPropertyChanged(new PropertyChangedEventArgs("SecondProgressBarText"));
                    this.OnPropertyChanged(new PropertyChangedEventArgs("ProgressCurrent"));
                    current = this.ProgressCurrent;
                }

                if (max != this.ProgressMaximum)
                {
                    this.OnPropertyChanged(new PropertyChangedEventArgs("ProgressMaximum"));
                    max = this.ProgressMaximum;
                }

                Thread.Sleep(200);
                TimeSpan ts = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
                // Example: 1 h 2 min 5 s gives "01:02:05", and 3 min 7 s gives "03:07".
                this.SecondProcessTime = (ts.Hours == 0 ? string.Empty : ts.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":")
                         + ts.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" + ts.Seconds.ToString("D2", CultureInfo.InvariantCulture);
            }
        }

        public void WindowLoaded(object sender, RoutedEventArgs args)
        {
            // Starts the installer automatically on load when AutoInstall is set, except after a
            // reboot.
            if (!GeneralConfiguration.IsRebooted && GeneralConfiguration.AutoInstall)
            {
                this.RunInstallation(null);
            }
        }

        /// <summary>
        ///   <para>Updates progress properties until comparing ends</para>
        /// </summary>
        private void UpdateProgress()
        {
            // Entry point of the progress thread; the out values are discarded.
            int current;
            int max;
            int scanningItems;
            this.UpdateProgressProperties(out current, out max, out scanningItems);
        }
    }
}
