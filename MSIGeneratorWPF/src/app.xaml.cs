/*
 * Runs the WPF application's startup. It first attaches crash handlers, merges resources, sets
 * culture and messages, repairs the project-file association and checks the runtime, then branches
 * on elevation. An elevated administrator process validates its working folders, wires handlers
 * onto the command classes' events, runs the command parsed from the arguments or opens the
 * mode-selection form, checks the license and shows the first window. A non-elevated process tries
 * to relaunch itself with the runas verb, or warns when UAC is off, and then exits. A background
 * update check pushes change notifications to whichever forms already exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using Microsoft.Win32;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations;
using MSIGeneratorWPF.Configurations.Commands;
using MSIGeneratorWPF.Licensing;
using MSIGeneratorWPF.UI.Windows;
using PACE.Common.Logging;
using PACE.Common.MessageBox;
using TranslationByMarkupExtension;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace MSIGeneratorWPF
{
    public partial class MSIGeneratorWPFApp : Application
    {
        private static Mutex silgleInstanceMutex;
        /// <summary>
        /// Set together with commandLineMGPFilePath when the arguments parse to an OpenDiffFile
        /// command; ShowStartWindow reads both to open that project instead of showing the main
        /// window.
        /// </summary>
        private bool launchMGPFileDirectly;
        private string commandLineMGPFilePath;

        public MSIGeneratorWPFApp()
        {
        }

        /// <summary>
        /// Queues a relaunch at the current user's next logon; Windows runs each RunOnce value once
        /// and then removes it. The command is built as "&lt;base folder&gt;MSIGenerator.exe" -s2
        /// &lt;option&gt; followed by the quoted snapshot folder, profile name and package name.
        /// With option msi and base folder C:\App\ it starts "C:\App\MSIGenerator.exe" -s2 msi and
        /// the three quoted values. The value name is fixed, so a later call replaces a pending
        /// one.
        /// </summary>
        private void CreateRunOnceKey(string workFlowOption)
        {
            RegistryKey runOnceKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true);
            string command = "\"" + ZlpPathHelper.GetFullPath(AppDomain.CurrentDomain.BaseDirectory) + "MSIGenerator.exe\" -s2"
                             + " " + workFlowOption
                             + " " + "\"" + SnapshotConfiguration.SnapShotFolder + "\""
                             + " " + "\"" + GeneralConfiguration.DefaultProfileName + "\""
                             + " " + "\"" + GeneralConfiguration.PackageName + "\"";
            // OpenSubKey returns null when the RunOnce key does not exist yet, so the key is
            // created below before the same value is written.
            if (runOnceKey != null)
            {
                runOnceKey.SetValue("MsiGenStartup", command, RegistryValueKind.String);
                return;
            }
            runOnceKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
            runOnceKey.SetValue("MsiGenStartup", command, RegistryValueKind.String);
        }

        private bool IsDotNet45()
        {
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }

        /// <summary>
        /// Starts the download and returns at once; CheckVersion handles the result when the
        /// download completes. Only errors thrown while starting the request are caught here, while
        /// download failures arrive in e.Error.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                WebClient client = new WebClient();
                client.DownloadStringCompleted += CheckVersion;
                client.DownloadStringAsync(new Uri(GeneralConfiguration.ProductPadUrl));
            }
            catch
            {
                Logger.Log(LogLevel.Error, Messages.GetText("CheckUpdateError"));
            }
        }

        /// <summary>
        /// Compares the first Program_Version element of the downloaded XML with the running
        /// assembly's version. Only a strictly greater version sets the update fields and raises
        /// notifications. A missing version element returns without logging, and a malformed
        /// version string throws inside the try and is logged as an update-check error.
        /// </summary>
        private void CheckVersion(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Logger.Log(LogLevel.Error, Messages.GetText("CheckUpdateError"), e.Error.Message);
                    return;
                }
                XmlDocument document = new XmlDocument();
                // Clearing the resolver stops the parser from fetching external DTDs or entities
                // referenced by the downloaded text.
                document.XmlResolver = null;
                document.LoadXml(e.Result);
                XmlNodeList versionNodes = document.GetElementsByTagName("Program_Version");
                XmlNodeList downloadUrlNodes = document.GetElementsByTagName("Primary_Download_URL");
                if (versionNodes.Count == 0)
                {
                    return;
                }
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version newVersion = new Version(versionNodes[0].InnerText);
                if (newVersion > currentVersion)
                {
                    GeneralConfiguration.IsNewVersionAvailable = true;
                    // The info panel is forced open so the notice is visible. When the feed has no
                    // Primary_Download_URL element, the previous download URL stays in place.
                    GeneralConfiguration.IsExpandedInfoPanel = true;
                    if (downloadUrlNodes.Count > 0)
                    {
                        GeneralConfiguration.DownloadProductUrl = downloadUrlNodes[0].InnerText;
                    }
                    GeneralConfiguration.NewVersionString = newVersion.ToString();
                    NotifyAllNeededProperty();
                }
                Logger.Log(LogLevel.Info, Messages.GetText("CheckUpdateSucces"));
            }
            catch
            {
                Logger.Log(LogLevel.Error, Messages.GetText("CheckUpdateError"), string.Empty);
            }
        }

        /// <summary>
        /// Raises change notifications so bound views pick up the version fields just set. Only
        /// forms already present in Pools are notified, and the productDetails resource is notified
        /// only when it exists as that type.
        /// </summary>
        private void NotifyAllNeededProperty()
        {
            if (Pools.Wrappers.ContainsKey(FormName.SelectMode))
            {
                SelectModeWrapper selectModeWrapper = Pools.GetWrapper(FormName.SelectMode) as SelectModeWrapper;
                if (selectModeWrapper != null)
                {
                    selectModeWrapper.OnPropertyChanged("IsNewVersionAvailable");
                    selectModeWrapper.OnPropertyChanged("NewVersionString");
                }
            }
            if (Pools.Wrappers.ContainsKey(FormName.CreateMSI))
            {
                CreateMSIWrapper createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                if (createMsiWrapper != null)
                {
                    createMsiWrapper.OnPropertyChanged("IsNewVersionAvailable");
                }
            }
            ProductDetails productDetails = Current.Resources["productDetails"] as ProductDetails;
            if (productDetails != null)
            {
                productDetails.FirePropertyChanged("IsNewVersionAvailable");
            }
        }

        /// <summary>
        /// Stores a fixed build date built from literal year, month and day strings; startup calls
        /// this just before GeneralConfiguration.CheckEarliestDate.
        /// </summary>
        private void SetBuildDate()
        {
            GeneralConfiguration.BuildTimeDate = new DateTime(int.Parse("2017"), int.Parse("2"), int.Parse("27")).Date;
        }

        /// <summary>
        /// The order matters. Crash handlers are attached first so failures in later steps are
        /// logged, and resources and the message provider are loaded before any window or
        /// Messages.GetText call. The runtime check comes before anything that opens normal forms.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            LoadCustomerResources();
            Initialize();
            Utils.DispatcherHelper.Initialize();
            if (!CheckDotNetVersion())
            {
                Shutdown(0);
                return;
            }
            // A -s2 start, the form CreateRunOnceKey writes, reschedules itself for the next logon
            // with the msi option when TrySetCreatePackageMutex returns false, then exits with
            // code 0.
            string[] args = e.Args;
            if (args.Length != 0 && args[0].Equals("-s2", StringComparison.OrdinalIgnoreCase) && !GeneralConfiguration.TrySetCreatePackageMutex())
            {
                CreateRunOnceKey("msi");
                Shutdown(0);
                return;
            }
            // The update flag is reset before the background check can set it, so a stored true
            // value is not shown for this run.
            GeneralConfiguration.IsNewVersionAvailable = false;
            SetBuildDate();
            GeneralConfiguration.CheckEarliestDate();
            // An elevated administrator process does the real work; any other process tries to
            // restart itself elevated and then exits.
            if (CheckAdmin())
            {
                try
                {
                    // Set to true on every elevated start; the non-elevated path sets it to false
                    // before asking for elevation.
                    if (!GeneralConfiguration.ShowAminUserInfo)
                    {
                        GeneralConfiguration.ShowAminUserInfo = true;
                    }
                    // The value is discarded; only the evaluation of the getter happens here.
                    _ = GeneralConfiguration.IsRebooted;
                    // The update check runs on a task so starting the network request does not
                    // hold up the rest of startup.
                    new Task(CheckForUpdates).Start();
                    if (!GeneralConfiguration.UpdateJumpList(Assembly.GetEntryAssembly().Location))
                    {
                        Logger.Log(LogLevel.Error, Messages.GetText("JumpListError"));
                    }
                    // When a required folder is missing or not writable, the configuration form
                    // opens instead and no command-line command runs. RegisterCommands must run
                    // before command.Execute, or the command would fire events with no handlers
                    // attached.
                    if (CheckPathes())
                    {
                        RegisterCommands();
                        try
                        {
                            ICmdLineCommand command = CmdArgs.Parse(e.Args);
                            // An OpenDiffFile command is not executed here. The first argument is
                            // remembered as the project path, and ShowStartWindow later passes it
                            // to SelectModeWrapper.EditPackage.
                            if (command is OpenDiffFile)
                            {
                                launchMGPFileDirectly = true;
                                commandLineMGPFilePath = e.Args[0];
                                Pools.Create(FormName.SelectMode);
                            }
                            else if (command != null)
                            {
                                command.Execute();
                            }
                            else
                            {
                                // No recognised command means a normal interactive start on the
                                // mode-selection form.
                                Pools.Create(FormName.SelectMode);
                            }
                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                            // Thrown while parsing or executing the command. The user is told, the
                            // error is logged and shutdown is requested with exit code -1.
                            PaceMessageBox.Show(Messages.GetText("APP_NAME"), Messages.GetText("START_ARGUMENT_RANGE"), PaceMessageBoxButtons.OK, PaceMessageBoxImage.Error);
                            Logger.Log(LogLevel.Fatal, ex.Message, ex);
                            Shutdown(-1);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Opens the configuration form so the paths can be fixed, and sets
                            // RestartOnExit on its model. A null wrapper returns early, which
                            // skips the license check and the start window.
                            Pools.Create(FormName.Configuration);
                            ConfigurationWrapper configurationWrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
                            if (configurationWrapper == null)
                            {
                                return;
                            }
                            configurationWrapper.ConfigModel.RestartOnExit = true;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            // Lack of access while opening the form is reported with the profiles
                            // folder path and ends with exit code -1.
                            MsgBoxWPFWrapper.ShowMessage("Fatal error!", string.Format("Error! No access to configs at: {0}", GeneralConfiguration.ProfilesFolder), false, false, null, null, null, null, null, null, null, null);
                            Logger.Log(LogLevel.Fatal, ex.Message, ex);
                            Shutdown(-1);
                        }
                    }

                    // A CheckHsLic value of "0" skips the license check entirely; any other value
                    // runs CheckLicense before the first window appears.
                    if (GeneralConfiguration.CheckHsLic == "0")
                    {
                        ShowStartWindow();
                    }
                    else if (CheckLicense())
                    {
                        ShowStartWindow();
                    }
                    else
                    {
                        Shutdown(-2);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception in the elevated path shows an error that includes the
                    // full log file path, built as the log folder, a backslash and the file name,
                    // and exits with code -2.
                    string message = string.Concat(Messages.GetText("START_ARGUMENT_EXCEPTION"), "\n", Logger.PathToLog, "\\" + Logger.GetLogFileName());
                    PaceMessageBox.Show(Messages.GetText("APP_NAME"), message, PaceMessageBoxButtons.OK, PaceMessageBoxImage.Error);
                    Logger.Log(LogLevel.Fatal, ex.Message, ex);
                    Shutdown(-2);
                }
            }
            else
            {
                // Cleared before elevation is attempted. It is set back to true only when
                // Process.Start throws, which includes the user declining the elevation prompt.
                if (GeneralConfiguration.ShowAminUserInfo)
                {
                    GeneralConfiguration.ShowAminUserInfo = false;
                    Thread.Sleep(100);
                }
                // An EnableLUA value of 0 means UAC is off, so no elevation prompt is possible and
                // the user is only warned. The loop repeats the message box until it returns OK.
                // Any other value, including -1 for a missing value, tries the runas relaunch.
                if (UacState() == 0)
                {
                    while (PaceMessageBox.Show(Messages.GetText("APP_UAC_TITLE"), Messages.GetText("APP_UAC_WARNING"), PaceMessageBoxButtons.OK, PaceMessageBoxImage.Warning) != PaceMessageBoxResult.OK)
                    {
                    }
                }
                else
                {
                    // The runas verb asks Windows to start the same executable elevated, and a
                    // verb only applies when UseShellExecute is true.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Environment.CurrentDirectory,
                        FileName = Process.GetCurrentProcess().MainModule.FileName,
                        Verb = "runas"
                    };
                    try
                    {
                        Process.Start(startInfo);
                    }
                    catch
                    {
                        GeneralConfiguration.ShowAminUserInfo = true;
                    }
                }
                // This non-elevated instance exits with code 0 whether or not the elevated copy
                // started.
                Shutdown(0);
            }
        }

        /// <summary>
        /// A remembered project path is opened through the SelectMode wrapper created during
        /// argument handling; otherwise MainWindow is shown. WPF sets MainWindow to the first
        /// window created on the UI thread unless it is assigned explicitly.
        /// </summary>
        private void ShowStartWindow()
        {
            if (launchMGPFileDirectly)
            {
                (Pools.GetWrapper(FormName.SelectMode) as SelectModeWrapper).EditPackage(commandLineMGPFilePath);
            }
            else
            {
                MainWindow.Show();
            }
        }

        /// <summary>
        /// Attaches handlers to the static BeforeExecute and OnExecute events of the command
        /// classes, so running a command first creates the forms it needs and then does its work.
        /// Handlers add up with +=, so calling this more than once would run each handler more than
        /// once.
        /// </summary>
        private void RegisterCommands()
        {
            // Once the CreateMSI form exists, builds an MSI from the configured diff file into the
            // configured MSI file name.
            CreateMsiFromExisting.BeforeExecute += () => Pools.Create(FormName.CreateMSI);
            CreateMsiFromExisting.OnExecute += () =>
                MsiMaker.CreateMsi(new CreateMSIInput(GeneralConfiguration.DiffFileLocation, GeneralConfiguration.MsiFileName));

            CreateSnapshot.BeforeExecute += () => Pools.Create(FormName.InstallationMonitoring);
            // Takes snapshot number 2 after applying the configured exclusion XML to the
            // monitoring wrapper, passing true as the third argument.
            CreateSnapshot.OnExecute += () =>
            {
                InstallationMonitoringWrapper monitoringWrapper = (InstallationMonitoringWrapper)Pools.GetWrapper(FormName.InstallationMonitoring);
                SnapshotFacade facade = new SnapshotFacade(monitoringWrapper);
                ExclusionList exclusionList = new ExclusionList();
                exclusionList.AddXml(GeneralConfiguration.ExclusionList);
                monitoringWrapper.SetExclusionList(exclusionList);
                facade.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 2, true);
            };

            ShowConfig.OnExecute += () => Pools.Create(FormName.Configuration);
            WaitingUserAction.OnExecute += () => Pools.Create(FormName.WaitingForUserAction);

            AutoSnapshoting.BeforeExecute += () => Pools.Create(FormName.InstallationMonitoring);
            // Deletes any earlier snapshot1.mgsn from the snapshot folder before creating snapshot
            // 1, so the previous first snapshot does not stay in place.
            AutoSnapshoting.OnExecute += () =>
            {
                SnapshotFacade facade = new SnapshotFacade((InstallationMonitoringWrapper)Pools.GetWrapper(FormName.InstallationMonitoring));
                string firstSnapshotPath = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn");
                if (ZlpIOHelper.FileExists(firstSnapshotPath))
                {
                    File.Delete(firstSnapshotPath);
                }
                facade.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, GeneralConfiguration.CopyFiles);
            };

            CreateSnapshot.BeforeExecute += () => Pools.Create(FormName.InstallationMonitoring);

            AutoSnapShot1.BeforeExecute += () => Pools.Create(FormName.InstallationMonitoring);
            AutoSnapShot1.OnExecute += () =>
                new SnapshotFacade((InstallationMonitoringWrapper)Pools.GetWrapper(FormName.InstallationMonitoring))
                    .CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, GeneralConfiguration.CopyFiles);

            AutoSnapShot2.BeforeExecute += () => Pools.Create(FormName.InstallationMonitoring);
            AutoSnapShot2.OnExecute += () =>
            {
                InstallationMonitoringWrapper monitoringWrapper = (InstallationMonitoringWrapper)Pools.GetWrapper(FormName.InstallationMonitoring);
                SnapshotFacade facade = new SnapshotFacade(monitoringWrapper);
                ExclusionList exclusionList = new ExclusionList();
                exclusionList.AddXml(GeneralConfiguration.ExclusionList);
                monitoringWrapper.SetExclusionList(exclusionList);
                facade.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 2, true);
            };

            AutoCreateMSI.BeforeExecute += () => Pools.Create(FormName.CreateMSI);
            // Relies on BeforeExecute having created the CreateMSI form. The indexer throws when
            // the entry is missing, and the as cast yields null when the entry has another type.
            AutoCreateMSI.OnExecute += () =>
                (Pools.Wrappers[FormName.CreateMSI] as CreateMSIWrapper).BuildPackageCommand.Execute(null);

            // Both forms are created and the start screen is hidden before the first snapshot is
            // taken.
            FullCircleForMsiGenerator.BeforeExecute += () =>
            {
                Pools.Create(FormName.InstallationMonitoring);
                Pools.Create(FormName.SelectMode);
                (Pools.Forms[FormName.SelectMode] as StartScreenWindow).Hide();
            };
            FullCircleForMsiGenerator.OnExecute += () =>
                new SnapshotFacade((InstallationMonitoringWrapper)Pools.GetWrapper(FormName.InstallationMonitoring))
                    .CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, true);

            SysTrace.BeforeExecute += () => Pools.Create(FormName.WaitingForUserAction);
            // Compares the two SysTracer snapshot folders into the diff file location after
            // excluding the tool's own folders and files from the comparison.
            SysTrace.OnExecute += () =>
            {
                WaitingForUserActionWrapper waitingWrapper = (WaitingForUserActionWrapper)Pools.GetWrapper(FormName.WaitingForUserAction);
                waitingWrapper.Context.IsSysTracer = true;
                SnapshotFacade facade = new SnapshotFacade(waitingWrapper.SnapshotWrapper);
                ExclusionList exclusionList = new ExclusionList();
                exclusionList.AddXml(GeneralConfiguration.ExclusionList);

                // The trailing backslash is trimmed so that the rule ^<escaped folder>$ matches
                // the application folder path exactly; the $ anchor keeps it from matching longer
                // paths.
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                exclusionList.Add("directory", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(appDirectory) + "$", string.Empty, string.Empty);

                string snapshotFolder = !string.IsNullOrEmpty(SnapshotConfiguration.SnapShotFolder) ? ZlpPathHelper.GetFullPath(SnapshotConfiguration.SnapShotFolder) : "";
                // These prefix rules have no $, so they exclude both SysTracer snapshot folders
                // and every path that starts with them.
                exclusionList.Add("directory", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(SnapshotConfiguration.SySTracerSnapShotFolder1), string.Empty, string.Empty);
                exclusionList.Add("directory", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(SnapshotConfiguration.SySTracerSnapShotFolder2), string.Empty, string.Empty);

                string logFolder = ZlpPathHelper.GetFullPath(Logger.PathToLog);
                // The log file gets its own rule only when the log folder lies outside both the
                // application folder and the configured snapshot folder. With the application in
                // C:\App and logs in C:\App\Logs, no rule is added; with logs in D:\Logs, a file
                // rule for ^D:\\Logs with name ^<log file name>$ is added.
                if (!logFolder.StartsWith(appDirectory))
                {
                    if (string.IsNullOrEmpty(snapshotFolder) || !logFolder.StartsWith(snapshotFolder))
                    {
                        exclusionList.Add("file", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(logFolder), "^" + Logger.GetLogFileName() + "$", string.Empty);
                    }
                }

                // The diff file's folder is excluded under the same conditions, and is also
                // skipped when it lies under the log folder or when no diff location is set.
                string diffFolder = !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : "";
                if (!string.IsNullOrEmpty(diffFolder) && !diffFolder.StartsWith(appDirectory) && !diffFolder.StartsWith(logFolder))
                {
                    if (string.IsNullOrEmpty(snapshotFolder) || !diffFolder.StartsWith(snapshotFolder))
                    {
                        exclusionList.Add("directory", ExlusionListItemType.Exclusion, "^" + PathUtils.ReplaceRegexSpecialSymbols(diffFolder), string.Empty, string.Empty);
                    }
                }

                // The same list is given to the waiting form's context and to the facade before
                // the comparison starts.
                waitingWrapper.Context.SetExclusionList(exclusionList);
                facade.SetExclusionList(exclusionList);
                facade.CompareSnapshots(SnapshotConfiguration.SySTracerSnapShotFolder1, GeneralConfiguration.DiffFileLocation, string.Empty, SnapshotConfiguration.SySTracerSnapShotFolder2, GeneralConfiguration.DiffFileLocation);
            };

            // Two handlers on the same event: the second reads the form the first creates. This
            // works only if the event invokes its handlers in the order they were added.
            AutoMonitoring.OnExecute += () => Pools.Create(FormName.WaitingForUserAction);
            AutoMonitoring.OnExecute += () => ((WaitingForUserActionWrapper)Pools.GetWrapper(FormName.WaitingForUserAction)).MonitoringWrapper.IsMonitoringStarted = true;
            OpenDiffFile.OnExecute += () => Pools.Create(FormName.CreateMSI);
        }

        /// <summary>
        /// An AppDomain unhandled exception cannot be marked handled, so this only logs it, opens
        /// the error report and requests exit code -2.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Log(LogLevel.Error, "MSI Generator has encountered an internal unhandled error.\n{0}", e.ExceptionObject);
            Utils.FeedbackHelper.ReportError();
            Shutdown(-2);
        }

        /// <summary>
        /// Marking the exception handled keeps WPF from rethrowing it, so the exit goes through
        /// Shutdown(-2). Silent and auto modes exit without calling FeedbackHelper.ReportError.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            Logger.Log(LogLevel.Error, "MSI Generator has encountered an internal error.", e.Exception);
            if (GeneralConfiguration.IsSilenceMode || GeneralConfiguration.AutoMode)
            {
                Shutdown(-2);
                return;
            }
            Utils.FeedbackHelper.ReportError();
            Shutdown(-2);
        }

        /// <summary>
        /// Reads the machine-wide EnableLUA policy. GetValue returns the -1 default when the value
        /// is missing and null when the key is missing, and any result that is not an int maps to
        /// -1. A DWORD value comes back as an int, so 0 or 1 passes through.
        /// </summary>
        private int UacState()
        {
            object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA", -1);
            if (value is int)
            {
                return (int)value;
            }
            return -1;
        }

        /// <summary>
        /// Sets the message provider before SetCulture and before any message lookup.
        /// </summary>
        private void Initialize()
        {
            Messages.SetMessageProvider(new Messaging.MsiGeneratorMessageProvider());
            SetCulture();
            CheckAssociations();
        }

        /// <summary>
        /// Checks the machine-wide registration: .mgp must map to MSIGeneratorProject, and that
        /// type must have a non-empty open command. Any missing key or value triggers registration.
        /// A missing default value makes ToString throw, and the catch also turns that into a
        /// registration. Registration writes per-user keys under
        /// HKEY_CURRENT_USER\SOFTWARE\Classes, which Windows merges into the classes view, so no
        /// elevation is needed.
        /// </summary>
        private void CheckAssociations()
        {
            bool needsRegistration = false;
            string exePath = AppDomain.CurrentDomain.BaseDirectory + "MSIGenerator.exe";
            string iconPath = AppDomain.CurrentDomain.BaseDirectory + "mgp.ico";
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\.mgp", false);
                if (key == null)
                {
                    needsRegistration = true;
                }
                else if (!key.GetValue(string.Empty).ToString().Equals("MSIGeneratorProject", StringComparison.OrdinalIgnoreCase))
                {
                    needsRegistration = true;
                }
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\MSIGeneratorProject\\shell\\Open\\command", false);
                if (key == null)
                {
                    needsRegistration = true;
                }
                else if (string.IsNullOrEmpty(key.GetValue(string.Empty).ToString()))
                {
                    needsRegistration = true;
                }
            }
            catch
            {
                needsRegistration = true;
            }
            if (!needsRegistration)
            {
                return;
            }
            try
            {
                // Each CreateSubKey result is checked, and a null result stops the rest of the
                // chain without logging; exceptions are logged.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Classes", true);
                if (key == null)
                {
                    return;
                }
                key = key.CreateSubKey(".mgp");
                if (key == null)
                {
                    return;
                }
                key.SetValue(string.Empty, "MSIGeneratorProject");
                // Classes is reopened because key now points at the .mgp subkey.
                key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Classes", true);
                if (key == null)
                {
                    return;
                }
                key = key.CreateSubKey("MSIGeneratorProject");
                if (key == null)
                {
                    return;
                }
                key.SetValue(string.Empty, "MSI Generator Project");
                RegistryKey iconKey = key.CreateSubKey("DefaultIcon");
                if (iconKey == null)
                {
                    return;
                }
                iconKey.SetValue(string.Empty, iconPath);
                key = key.CreateSubKey("shell");
                if (key == null)
                {
                    return;
                }
                key.SetValue(string.Empty, "Open");
                key = key.CreateSubKey("Open");
                if (key == null)
                {
                    return;
                }
                key.SetValue(string.Empty, "Open MSI Generator Project");
                key = key.CreateSubKey("command");
                if (key == null)
                {
                    return;
                }
                // The shell replaces %1 with the opened file's path, so opening a project starts
                // the executable with that path as its first argument.
                key.SetValue(string.Empty, "\"" + exePath + "\" \"%1\"");
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "CheckAssociations failed", ex);
            }
        }

        /// <summary>
        /// The translation provider reads resx resources under the given base name from the
        /// executing assembly, in the thread's current UI culture; the same culture is then passed
        /// to Messages.
        /// </summary>
        private void SetCulture()
        {
            TranslationManager.Instance.CurrentLanguage = Thread.CurrentThread.CurrentUICulture;
            TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider("MSIGeneratorWpf.Localization.Resources", Assembly.GetExecutingAssembly());
            Messages.SetCultureIfno(TranslationManager.Instance.CurrentLanguage);
        }

        /// <summary>
        /// Under UAC, a non-elevated administrator token does not count as being in the
        /// Administrators role, so this returns false and startup takes the relaunch path.
        /// </summary>
        private static bool CheckAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity == null)
            {
                return false;
            }
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Each required folder must exist and be writable. The checks stop at the first failure,
        /// and any exception counts as a failure. The templates folder is &lt;base
        /// folder&gt;\Templates when there is no current profile, otherwise the folder holding the
        /// profile's BasicMSIPath.
        /// </summary>
        public static bool CheckPathes()
        {
            try
            {
                if (!CheckSinglePath(GeneralConfiguration.ProfilesFolder))
                {
                    return false;
                }
                if (!CheckSinglePath(GeneralConfiguration.StandardExclusionFilesFolder))
                {
                    return false;
                }
                if (!CheckSinglePath(SnapshotConfiguration.SnapShotFolderSysTracer))
                {
                    return false;
                }
                if (!CheckSinglePath(GeneralConfiguration.PackageFolder))
                {
                    return false;
                }
                if (!CheckSinglePath(ProfileConfiguration.CurrentProfile == null
                        ? ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates")
                        : new ZlpFileInfo(ProfileConfiguration.CurrentProfile.BasicMSIPath).DirectoryName))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null, empty or non-existent paths fail without touching the disk; existing folders are
        /// tested by writing a file.
        /// </summary>
        private static bool CheckSinglePath(string path)
        {
            if (!string.IsNullOrEmpty(path) && ZlpIOHelper.DirectoryExists(path))
            {
                if (!CheckPathAccess(path))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tests write access by creating ___.___ in the folder with create-always, which replaces
        /// any file of that name, then writing two zero bytes, flushing and deleting it. Any
        /// exception, such as access denied or an invalid path, returns false.
        /// </summary>
        public static bool CheckPathAccess(string path)
        {
            try
            {
                string testFilePath = ZlpPathHelper.Combine(path, "___.___");
                using (FileStream stream = new FileStream(
                    ZlpIOHelper.CreateFileHandle(testFilePath, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read),
                    System.IO.FileAccess.ReadWrite))
                {
                    byte[] buffer = new byte[2];
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();
                }
                if (ZlpIOHelper.FileExists(testFilePath))
                {
                    ZlpIOHelper.DeleteFile(testFilePath);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// When the product is unlicensed but a serial key is stored, the update-license dialog is
        /// shown modally first. If it is still unlicensed afterwards and auto mode is off, the
        /// license form is shown, and cancelling it requests exit code 0. In auto mode no license
        /// form appears.
        /// </summary>
        public bool CheckLicense()
        {
            if (!TordadexLicense.Details.IsLicensed && !string.IsNullOrEmpty(GeneralConfiguration.SerialKey))
            {
                new UpdateYourLicense
                {
                    DataContext = new UpdateYourLicenseWrapper(),
                    ShowInTaskbar = true
                }.ShowDialog();
            }
            if (!TordadexLicense.Details.IsLicensed && !GeneralConfiguration.AutoMode)
            {
                Pools.Create(FormName.LicenseForm);
                LicenseFormWrapper.IsShowingOnStart = true;
                Pools.Show(FormName.LicenseForm);
                if (LicenseFormWrapper.IsCancel)
                {
                    Shutdown(0);
                }
            }
            return true;
        }

        /// <summary>
        /// Merges the compiled resource dictionary into the application resources. Startup calls
        /// this before any window is created, so lookups from those windows can find its entries.
        /// </summary>
        private void LoadCustomerResources()
        {
            MSIGeneratorWPF.Resources.TordadexResources customerResources = new MSIGeneratorWPF.Resources.TordadexResources();
            customerResources.InitializeComponent();
            ResourceDictionary dictionary = customerResources;
            Resources.MergedDictionaries.Add(dictionary);
        }

        /// <summary>
        /// Closes the static mutex handle when one is set.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (silgleInstanceMutex != null)
            {
                silgleInstanceMutex.Close();
            }
        }

        /// <summary>
        /// Returns true, letting startup continue, in four cases: the check is disabled in
        /// configuration, the OS build is 9200 or later, or the runtime version equals 4.0.30319.0
        /// or is at least 4.0.30319.233. For example, runtime 4.0.30319.1 on an older OS build
        /// fails every test, shows the framework-required dialog modally and returns false, and
        /// startup then calls Shutdown(0).
        /// </summary>
        private bool CheckDotNetVersion()
        {
            Version baseVersion = new Version(4, 0, 30319, 0);
            Version minimalVersion = new Version(4, 0, 30319, 233);
            if (!GeneralConfiguration.CheckNETVersion
                || Environment.OSVersion.Version.Build >= 9200
                || Environment.Version.CompareTo(baseVersion) == 0
                || Environment.Version.CompareTo(minimalVersion) >= 0)
            {
                return true;
            }
            new Tordadex.MsiEditor.Wpf.Views.NewNetFrameworkIsRequired
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            }.ShowDialog();
            return false;
        }
    }
}
