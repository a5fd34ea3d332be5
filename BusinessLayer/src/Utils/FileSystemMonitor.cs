using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Watches folders while an installation is captured and reports the Windows Installer
    /// packages (*.msi) and the installer logs (MSI*.log) that appear there. A package is copied at
    /// once into the copy folder, because setup programs often delete the package they unpacked
    /// when they are done; a log stays where it is.
    /// </summary>
    public class FileSystemMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly FileSystemMonitor instance = new FileSystemMonitor();

        private readonly object syncRoot = new object();

        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        private readonly List<FoundFile> foundFiles = new List<FoundFile>();

        private string copyFolder;

        /// <summary>
        /// A package or log found while monitoring. OriginalPath is where it appeared, TempPath the
        /// copy that is read later (for a log the original itself). The product properties are
        /// filled in when the package is read.
        /// </summary>
        public class FoundFile
        {
            public bool IsMsi { get; set; }

            /// <summary>
            /// Whether TempPath holds a complete copy of the file.
            /// </summary>
            public bool IsCopied { get; set; }

            /// <summary>
            /// Whether the cabinets beside the original package were copied to its copy.
            /// </summary>
            public bool IsCabsRechecked { get; set; }

            public string OriginalPath { get; set; }

            public string OriginalName { get; set; }

            public string TempPath { get; set; }

            public string ProductCode { get; set; }

            public string UpgradeCode { get; set; }

            public string ProductName { get; set; }

            public string Manufacturer { get; set; }

            public string ProductVersion { get; set; }

            public string ProductLanguage { get; set; }
        }

        public static FileSystemMonitor Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Whether folders are watched, between StartMonitoring and StopMonitoring.
        /// </summary>
        public bool IsMonitoring
        {
            get
            {
                lock (syncRoot)
                {
                    return watchers.Count > 0;
                }
            }
        }

        /// <summary>
        /// Raised, on a watcher thread, once for each new package.
        /// </summary>
        public event Action<FoundFile> MsiFileAdded;

        /// <summary>
        /// Raised, on a watcher thread, once for each new installer log.
        /// </summary>
        public event Action<FoundFile> LogFileAdded;

        /// <summary>
        /// Starts watching the folders and their subfolders; folders that do not exist are
        /// skipped. Packages are copied into copyFolder, which is created when needed and is not
        /// watched itself. Monitoring that runs already is stopped first, and the files found by it
        /// are forgotten.
        /// </summary>
        public void StartMonitoring(IEnumerable<string> folders, string copyFolder)
        {
            StopMonitoring();
            lock (syncRoot)
            {
                foundFiles.Clear();
                this.copyFolder = ZlpPathHelper.GetFullPath(copyFolder);
                foreach (string folder in folders.Where(folder => !string.IsNullOrEmpty(folder) && ZlpIOHelper.DirectoryExists(folder)))
                {
                    var watcher = new FileSystemWatcher(folder)
                                      {
                                          IncludeSubdirectories = true,
                                          NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                                      };
                    watcher.Created += OnFileEvent;
                    watcher.Changed += OnFileEvent;
                    watcher.Renamed += OnFileEvent;
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                    Log.InfoFormat("Monitoring '{0}' for installer packages and logs.", folder);
                }
            }
        }

        /// <summary>
        /// Stops watching. The copies stay where they are.
        /// </summary>
        public void StopMonitoring()
        {
            lock (syncRoot)
            {
                foreach (FileSystemWatcher watcher in watchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                watchers.Clear();
            }
        }

        /// <summary>
        /// Takes a package that was created or changed: a new one is copied and reported through
        /// MsiFileAdded; for one found before, the copy is made again, so that a copy taken while
        /// the package was still being written is completed.
        /// </summary>
        public void AddMsiFile(FileSystemEventArgs args)
        {
            string path = args.FullPath;
            if (IsInCopyFolder(path))
            {
                return;
            }

            FoundFile file;
            bool isNew;
            lock (syncRoot)
            {
                file = foundFiles.FirstOrDefault(item => item.IsMsi && string.Equals(item.OriginalPath, path, StringComparison.OrdinalIgnoreCase));
                isNew = file == null;
                if (isNew)
                {
                    string name = ZlpPathHelper.GetFileNameFromFilePath(path);
                    string folder = FileSystemHelper.GetNewUniqFolderName(ZlpPathHelper.Combine(copyFolder ?? ZlpPathHelper.GetDirectoryPathNameFromFilePath(path),
                                                                                                  FileSystemHelper.GetFileNameWithoutExtension(name)));
                    file = new FoundFile { IsMsi = true, OriginalPath = path, OriginalName = name, TempPath = ZlpPathHelper.Combine(folder, name) };
                    foundFiles.Add(file);
                }
            }

            // Changes come in bursts; one copy at a time per package.
            lock (file)
            {
                file.IsCopied = CopyFile(file.OriginalPath, file.TempPath);
            }

            if (isNew)
            {
                Log.InfoFormat("Installer package found: '{0}'.", path);
                Action<FoundFile> handler = MsiFileAdded;
                if (handler != null)
                {
                    handler(file);
                }
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs args)
        {
            try
            {
                string extension = ZlpPathHelper.GetExtension(args.FullPath);
                if (string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
                {
                    AddMsiFile(args);
                }
                else if (string.Equals(extension, ".log", StringComparison.OrdinalIgnoreCase) &&
                         ZlpPathHelper.GetFileNameFromFilePath(args.FullPath).StartsWith("MSI", StringComparison.OrdinalIgnoreCase))
                {
                    AddLogFile(args.FullPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Can not take '{0}': {1}", args.FullPath, ex.Message), ex);
            }
        }

        /// <summary>
        /// Windows Installer writes its log while it runs, so the log is read in place.
        /// </summary>
        private void AddLogFile(string path)
        {
            if (IsInCopyFolder(path))
            {
                return;
            }

            FoundFile file;
            lock (syncRoot)
            {
                if (foundFiles.Any(item => !item.IsMsi && string.Equals(item.OriginalPath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                file = new FoundFile { IsMsi = false, IsCopied = true, OriginalPath = path, OriginalName = ZlpPathHelper.GetFileNameFromFilePath(path), TempPath = path };
                foundFiles.Add(file);
            }

            Log.InfoFormat("Installer log found: '{0}'.", path);
            Action<FoundFile> handler = LogFileAdded;
            if (handler != null)
            {
                handler(file);
            }
        }

        private bool IsInCopyFolder(string path)
        {
            return !string.IsNullOrEmpty(copyFolder) && ZlpPathHelper.GetFullPath(path).StartsWith(copyFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies a file that another process may still hold open. False when it cannot be read
        /// (gone, or locked for reading); the next change of the file tries again.
        /// </summary>
        private static bool CopyFile(string source, string destination)
        {
            try
            {
                string folder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(destination);
                if (!ZlpIOHelper.DirectoryExists(folder))
                {
                    ZlpIOHelper.CreateDirectory(folder);
                }
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    input.CopyTo(output);
                }
                return true;
            }
            catch (IOException ex)
            {
                Log.WarnFormat("Can not copy '{0}' to '{1}': {2}", source, destination, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.WarnFormat("Can not copy '{0}' to '{1}': {2}", source, destination, ex.Message);
            }
            return false;
        }
    }
}
