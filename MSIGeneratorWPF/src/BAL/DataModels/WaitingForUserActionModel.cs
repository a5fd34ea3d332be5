/*
 * Tracks installer packages (.msi) and installer logs found while monitoring, kept in the current
 * package context's FoundFiles collection. UpdateStatus drives the work. Under one lock it reads
 * each found log for the product path it names and joins that log to a matching package entry. It
 * asks the file system monitor to add packages whose temp copy is missing or smaller than the
 * original, marks copied packages as installed once Windows Installer knows their product code,
 * and starts background cab copies for packages being installed. LoadFoundList and
 * PersistFoundList read and write the collection as XML, turning temp paths relative to the
 * persist folder on write and back to absolute afterwards. GetMonitoringList builds the folders to
 * watch without nested duplicates.
 */
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.ExternalTools;
using BusinessLayer.Utils;
using MSILayer;
using MSIGeneratorWPF.BAL.Wrappers;
using PACE.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class WaitingForUserActionModel
    {
        /// <summary>
        /// Guards LoadFoundList, PersistFoundList and UpdateStatus. A C# lock can be re-entered by
        /// the thread that holds it, so UpdateStatus and GetValue can call PersistFoundList while
        /// already inside it.
        /// </summary>
        private readonly object updateFoundFilesSync = new object();

        private const string RegExpProductPattern = @"/*/*/*/*/*/*/* Product: (.*)";

        /// <summary>
        /// The collection lives in the current package context, not in this model, so the setter
        /// replaces the context's collection and every reader sees the new one.
        /// </summary>
        public DispatchedObservableCollection<MonitoringFile> FoundFiles
        {
            get
            {
                return PackageContextManager.Instance.GetContext().FoundFiles;
            }
            set
            {
                PackageContextManager.Instance.GetContext().FoundFiles = value;
            }
        }

        /// <summary>
        /// Thread for progress bar.
        /// </summary>
        public Thread ProgressThread = null;

        /// <summary>
        /// What the progress thread runs; each start makes a new thread of it, as a thread runs once.
        /// </summary>
        public ThreadStart UpdateProgress;

        public void CopyCabFiles(MonitoringFile file)
        {
            // The flag is set before the copy, so it stays set even if the copy throws.
            // UpdateStatus uses it to start the cab copy only until the flag is set.
            file.FoundMsiFile.IsCabsRechecked = true;
            FileSystemHelper.CopyTempMsiCabs(file.FoundMsiFile.OriginalPath, file.FoundMsiFile.TempPath);
        }

        public void DoStartIcmCreator()
        {
            ICMCreatorTool.Instance.Start();
        }

        public void DoStopIcmCreator()
        {
            ICMCreatorTool.Instance.StopRecording();
        }

        /// <summary>
        /// Returns from FoundFiles list foundPath and flag that need making temp copy of file (not from Temp folder).
        /// </summary>
        /// <param name="originalName">Long path name file.</param>
        /// <returns>foundPath.</returns>
        public MonitoringFile GetFoundMsiFile(string originalName, ref bool needUpdate)
        {
            // Both paths are turned into their long form before comparing, so a short 8.3 name and
            // its long name count as the same file.
            var name = new StringBuilder(255);
            BusinessLayer.Common.Utils.Win32Api.GetLongPathName(originalName, name, name.Capacity);

            foreach (var file in FoundFiles)
            {
                if (file.IsMsi)
                {
                    var nameTemp = new StringBuilder(255);
                    BusinessLayer.Common.Utils.Win32Api.GetLongPathName(file.OriginalMsiPath, nameTemp, nameTemp.Capacity);
                    // Only entries whose temp copy and original both exist can match; when either
                    // file is missing the scan goes on to the next entry.
                    if (nameTemp.ToString().Equals(name.ToString(), StringComparison.OrdinalIgnoreCase) &&
                        ZlpIOHelper.FileExists(file.TempMsiPath) && ZlpIOHelper.FileExists(file.OriginalMsiPath))
                    {
                        // A temp copy at least as large as the original counts as complete. For
                        // example, temp 3 MB and original 3 MB returns the entry with needUpdate
                        // false; temp 1 MB and original 3 MB returns null with needUpdate true.
                        if (new ZlpFileInfo(file.TempMsiPath).Length >= new ZlpFileInfo(file.OriginalMsiPath).Length)
                        {
                            needUpdate = false;
                            return file;
                        }

                        needUpdate = true;
                        return null;
                    }
                }
            }

            // With no match, needUpdate keeps whatever value the caller passed in.
            return null;
        }

        /// <summary>
        /// Gets list of monitoring paths.
        /// </summary>
        /// <returns>path list.</returns>
        public List<string> GetMonitoringList()
        {
            var pathList = new List<string>();

            // The machine-wide temp folder always becomes the first entry and is added directly,
            // without the nesting check in AddNewPathInMonitoringList.
            string userTempEnvPath = Environment.GetEnvironmentVariable("temp", EnvironmentVariableTarget.Machine);
            pathList.Add(userTempEnvPath);

            string userprofile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (!string.IsNullOrEmpty(userprofile) && ZlpIOHelper.DirectoryExists(userprofile))
            {
                AddNewPathInMonitoringList(pathList, userprofile);
            }

            string currentEnvPath = Environment.GetEnvironmentVariable("temp", EnvironmentVariableTarget.User);

            // The user temp folder is skipped when it is unset or exactly equal to the machine
            // one. Otherwise the helper drops it if it lies under the user profile already listed.
            if (currentEnvPath != null && currentEnvPath != userTempEnvPath)
            {
                AddNewPathInMonitoringList(pathList, currentEnvPath);
            }

            return pathList;
        }

        /// <summary>
        /// Gets long path msi from log.
        /// </summary>
        /// <param name="logPath">Log folder.</param>
        /// <returns>msiPath.</returns>
        public string GetMsiFromLog(string logPath)
        {
            Regex reg = new Regex(RegExpProductPattern);
            try
            {
                // FileShare.ReadWrite lets the log be read while another process still holds it
                // open for writing.
                using (StreamReader sr = new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        Match match = reg.Match(line);
                        // Only the first matching line counts; later product lines are never read.
                        if (match.Success)
                        {
                            string msiPath = match.Groups[1].Value;
                            var nameTemp = new StringBuilder(255);
                            MSIAPI.GetLongPathName(msiPath, nameTemp, nameTemp.Capacity);
                            string temp = nameTemp.ToString();
                            // If the long-path conversion yields nothing, the path exactly as
                            // written in the log is returned instead.
                            return string.IsNullOrEmpty(temp) ? msiPath : temp;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "error while parsing log file", ex);
                return null;
            }
            // Reached when no line matches; callers treat null and empty alike as "no product
            // found".
            return null;
        }

        public bool IsMsiInstalled(FileSystemMonitor.FoundFile msiItem)
        {
            try
            {
                // Package properties are read from the temp copy, not the original. Only
                // properties still empty on the item are filled, so values set earlier are kept.
                using (var msiFacade = Facade.CreateFacade(msiItem.TempPath, true))
                {
                    if (msiFacade == null)
                    {
                        Logger.Log(LogLevel.Error, Messages.GetText("FAILED_OPEN_MSI"), msiItem.TempPath);
                        // The throw lands in the catch below, so a package that cannot be opened
                        // is reported as not installed.
                        throw new Exception();
                    }

                    if (string.IsNullOrEmpty(msiItem.ProductCode))
                    {
                        msiItem.ProductCode = msiFacade.GetProperty("ProductCode");
                    }

                    if (string.IsNullOrEmpty(msiItem.UpgradeCode))
                    {
                        msiItem.UpgradeCode = msiFacade.GetProperty("UpgradeCode");
                    }

                    if (string.IsNullOrEmpty(msiItem.ProductName))
                    {
                        msiItem.ProductName = msiFacade.GetProperty("ProductName");
                    }

                    if (string.IsNullOrEmpty(msiItem.Manufacturer))
                    {
                        msiItem.Manufacturer = msiFacade.GetProperty("Manufacturer");
                    }

                    if (string.IsNullOrEmpty(msiItem.ProductVersion))
                    {
                        msiItem.ProductVersion = msiFacade.GetProperty("ProductVersion");
                    }
                    if (string.IsNullOrEmpty(msiItem.ProductLanguage))
                    {
                        msiItem.ProductLanguage = msiFacade.GetProperty("ProductLanguage");
                    }
                }

                var size = 0;
                // A null buffer with size 0 asks only whether the product is registered, without
                // reading the value.
                var msiState = MSIAPI.MsiGetProductInfo(msiItem.ProductCode, "InstallSource", null, ref size);

                // Every return code other than unknown product, errors included, is treated as
                // installed.
                return (int)msiState != 1605; //ERROR_UNKNOWN_PRODUCT = 1605
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads list of found MonitoringFiles from found_files.xml
        /// </summary>
        public void LoadFoundList()
        {
            try
            {
                // The old entries are cleared before the lock is taken and before the file is
                // known to exist, so a missing or unreadable file leaves the list empty.
                FoundFiles.Clear();
                lock (updateFoundFilesSync)
                {
                    XmlSerializer ser = new XmlSerializer(FoundFiles.GetType());
                    var fullName = GeneralConfiguration.FoundFilesFilePath;
                    // Fallback location: the configured file's folder, then a subfolder named
                    // after the diff file with "_files" appended, then the found-files name. For
                    // example, a diff file "app.diff" leads to "<folder>\app_files\<name>".
                    if (!ZlpIOHelper.FileExists(fullName))
                    {
                        //try to find found_files.xml in log folder
                        fullName = ZlpPathHelper.GetDirectoryPathNameFromFilePath(fullName) + @"\" +
                                   FileSystemHelper.GetFileNameWithoutExtension(
                                       GeneralConfiguration.DiffFileLocation) + "_files" + @"\" +
                                   GeneralConfiguration.FoundFilesFileName;
                    }
                    if (ZlpIOHelper.FileExists(fullName))
                    {
                        var file = new ZlpFileInfo(fullName);
                        using (FileStream fs = new FileStream(file.CreateHandle(ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.Read))
                        {
                            // Deserializing replaces the context's collection rather than filling
                            // the cleared one.
                            FoundFiles = ser.Deserialize(fs) as DispatchedObservableCollection<MonitoringFile>;

                            if (FoundFiles != null)
                            {
                                foreach (var file1 in FoundFiles)
                                {
                                    // Every entry read from disk is flagged as added during
                                    // monitoring.
                                    file1.IsAddedDuringMonitoring = true;
                                }
                            }

                            var foundFiles = FoundFiles;
                            // Relative temp paths are resolved against the folder the XML was
                            // actually read from, which may be the fallback folder rather than the
                            // persist folder.
                            MakeAbsolutePath(ref foundFiles, ZlpPathHelper.GetDirectoryPathNameFromFilePath(fullName));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "Error while LoadFoundList", e);
            }
        }

        /// <summary>
        /// Items are changed in place; the ref parameter is never reassigned. Only temp paths
        /// beginning with "." are rewritten, and the default base is the persist folder.
        /// </summary>
        public void MakeAbsolutePath(ref DispatchedObservableCollection<MonitoringFile> list, string path = null)
        {
            if (path == null)
            {
                path = GeneralConfiguration.GetPersistDir();
            }

            foreach (var item in list)
            {
                if (item.IsMsi &&
                    !string.IsNullOrEmpty(item.FoundMsiFile.TempPath) &&
                    item.FoundMsiFile.TempPath.StartsWith("."))
                {
                    item.FoundMsiFile.TempPath = item.FoundMsiFile.TempPath.Remove(0, 1);
                    // The leading "." is swapped for the base, so ".\pkg\a.msi" with base
                    // "C:\persist" becomes "C:\persist\pkg\a.msi". This assumes the relative form
                    // made by MakeRelativePath.
                    item.FoundMsiFile.TempPath = path + item.FoundMsiFile.TempPath;
                }

                if (item.HasLog &&
                    !string.IsNullOrEmpty(item.FoundLogFile.TempPath) &&
                    item.FoundLogFile.TempPath.StartsWith("."))
                {
                    item.FoundLogFile.TempPath = item.FoundLogFile.TempPath.Remove(0, 1);
                    item.FoundLogFile.TempPath = path + item.FoundLogFile.TempPath;
                }
            }
        }

        /// <summary>
        /// Inverse of MakeAbsolutePath. Temp paths outside the persist folder stay absolute, and
        /// the prefix test ignores case.
        /// </summary>
        public void MakeRelativePath(ref DispatchedObservableCollection<MonitoringFile> list)
        {
            foreach (var item in list)
            {
                var dir = GeneralConfiguration.GetPersistDir();

                if (item.IsMsi &&
                    !string.IsNullOrEmpty(item.FoundMsiFile.TempPath) &&
                    item.FoundMsiFile.TempPath.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                {
                    item.FoundMsiFile.TempPath = item.FoundMsiFile.TempPath.Remove(0, dir.Length);
                    // "C:\persist\pkg\a.msi" with persist folder "C:\persist" becomes
                    // ".\pkg\a.msi", which MakeAbsolutePath turns back.
                    item.FoundMsiFile.TempPath = "." + item.FoundMsiFile.TempPath;
                }

                if (item.HasLog &&
                    !string.IsNullOrEmpty(item.FoundLogFile.TempPath) &&
                    item.FoundLogFile.TempPath.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                {
                    item.FoundLogFile.TempPath = item.FoundLogFile.TempPath.Remove(0, dir.Length);
                    item.FoundLogFile.TempPath = "." + item.FoundLogFile.TempPath;
                }
            }
        }

        public void PersistFoundList()
        {
            try
            {
                lock (updateFoundFilesSync)
                {
                    XmlSerializer ser = new XmlSerializer(FoundFiles.GetType());
                    var folder = GeneralConfiguration.GetPersistDir();
                    var fullName = GeneralConfiguration.FoundFilesFilePath;

                    if (!ZlpIOHelper.DirectoryExists(folder))
                    {
                        ZlpIOHelper.CreateDirectory(folder);
                    }

                    if (ZlpIOHelper.FileExists(fullName))
                    {
                        // File.OpenWrite does not truncate an existing file, so without this
                        // delete a shorter list would leave old bytes at the end of the XML.
                        ZlpIOHelper.DeleteFile(fullName);
                    }

                    var relativeFiles = FoundFiles;
                    // This changes the entries of the live collection, not a copy. They stay
                    // relative until MakeAbsolutePath below runs, and the lock keeps the other
                    // lock users from seeing them in between.
                    MakeRelativePath(ref relativeFiles);
                    using (Stream file = File.OpenWrite(fullName))
                    {
                        ser.Serialize(file, FoundFiles);
                    }
                    var absoluteFiles = FoundFiles;
                    // If serialization throws, this line is skipped and the entries keep their
                    // relative paths.
                    MakeAbsolutePath(ref absoluteFiles);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "Error in persisting found_files.xml: " + e.Message, e);
            }
        }

        public void UpdateStatus(object data)
        {
            try
            {
                lock (updateFoundFilesSync)
                {
                    if (!FoundFiles.Any())
                    {
                        return;
                    }
                    // Logs are handled first, because GetValue may join a log to its package and
                    // set the package to Installing, which the loops below act on. The ToList
                    // snapshot keeps GetValue's removals from breaking the enumeration.
                    var logFiles = FoundFiles.Where(item => item.IsLog).ToList();
                    GetValue(logFiles);

                    var files = FoundFiles.Where(item => item.IsMsi).ToList();

                    foreach (var file in files)
                    {
                        // Raised on every pass so that listeners read these values again, since
                        // the files on disk may have changed since the last pass.
                        file.OnPropertyChanged("IsCopied");
                        file.OnPropertyChanged("IsCorrupted");

                        var need = false;

                        var fileState = GetFoundMsiFile(file.OriginalMsiPath, ref need);
                        // A copied package whose temp copy has fallen behind the original is
                        // re-queued as a change, so the monitor copies it again.
                        if ((fileState == null) && need && file.FoundMsiFile.IsCopied)
                        {
                            FileSystemMonitor.Instance.AddMsiFile(new FileSystemEventArgs(WatcherChangeTypes.Changed,
                                ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.OriginalMsiPath),
                                ZlpPathHelper.GetFileNameFromFilePath(file.OriginalMsiPath)));
                        }
                    }

                    foreach (var msi in FoundFiles)
                    {
                        if (msi.IsMsi && (msi.State != MonitoringFile.MsiState.Installed) && msi.FoundMsiFile.IsCopied && IsMsiInstalled(msi.FoundMsiFile))
                        {
                            msi.State = MonitoringFile.MsiState.Installed;
                            // Written at once so the installed state survives a restart.
                            // Membership does not change here, so the enumeration goes on safely.
                            PersistFoundList();
                        }

                        // Once IsCabsRechecked is set, the package is not queued for a cab copy
                        // again.
                        if (msi.IsMsi && (msi.State == MonitoringFile.MsiState.Installing) && !msi.FoundMsiFile.IsCabsRechecked)
                        {
                            Action<object> action = (object sourceFile) =>
                            {
                                CopyCabFiles(sourceFile as MonitoringFile);
                            };

                            MonitoringFile source = msi;
                            // The entry is passed as the task state, and the copy runs off this
                            // thread, so the lock is not held while cabs are copied.
                            Task taskInstallCab = new Task(action, source);
                            taskInstallCab.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// For each found log, finds the product path it names. It then either asks the monitor to
        /// add the package or, when the package entry already exists with a complete temp copy,
        /// merges the log into that entry.
        /// </summary>
        private void GetValue(IEnumerable<MonitoringFile> logFiles)
        {
            foreach (var file in logFiles)
            {
                file.OnPropertyChanged("IsCopied");
                file.OnPropertyChanged("IsCorrupted");
                var msiLogPath = GetMsiFromLog(file.OriginalLogPath);

                if (!string.IsNullOrEmpty(msiLogPath))
                {
                    bool need = false;
                    var msiFile = GetFoundMsiFile(msiLogPath, ref need);
                    if (msiFile == null)
                    {
                        var folder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(msiLogPath);
                        var file1 = ZlpPathHelper.GetFileNameFromFilePath(msiLogPath);
                        if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(file1) && !string.Equals(folder, file1)) //если path is valid
                        {
                            // "Changed" is used when an entry exists but its temp copy is smaller
                            // than the original, so it gets copied again; otherwise the package is
                            // reported as newly created.
                            FileSystemMonitor.Instance.AddMsiFile(new FileSystemEventArgs(need
                                    ? WatcherChangeTypes.Changed
                                    : WatcherChangeTypes.Created,
                                folder, file1));
                        }
                    }
                    else
                    {
                        // The log moves onto the package entry, and the standalone log entry is
                        // removed so it is not processed again on the next pass.
                        msiFile.FoundLogFile = file.FoundLogFile;

                        msiFile.State = MonitoringFile.MsiState.Installing;
                        FoundFiles.Remove(file);
                        PersistFoundList();
                    }
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Keeps the list free of nested folders. Entries inside the new path are removed
        /// (case-sensitive test), and the new path is added only if no entry already contains it
        /// (case-insensitive test). For example, with "C:\Users\a" listed, adding
        /// "C:\Users\a\AppData\Local\Temp" changes nothing.
        /// </summary>
        private void AddNewPathInMonitoringList(List<string> list, string path)
        {
            foreach (var el in new List<string>(list.Where(el => el.StartsWith(path))))
            {
                list.Remove(el);
            }

            if (!list.Any(el => path.StartsWith(el, true, System.Globalization.CultureInfo.InvariantCulture)))
            {
                list.Add(path);
            }
        }

        #endregion
    }
}
