/*
 * Holds the top-level drive directories of a captured file tree, stored as the "localdrives" XML
 * element, and answers queries by walking each drive's TDirectory subtree in list order.
 * Enumeration, counting, search, copy and move all start at Drives and descend through
 * subdirectories. A static counter shared by every instance is zeroed by CopyTo, MoveTo and
 * GetLockedFiles and raised only through FilesProcessed_Rise, so FilesProcessed reflects the
 * latest of those operations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using join2objType = System.Collections.Generic.KeyValuePair<BusinessLayer.TreeProcessing.ImportExport.TFile, string>;
using ZetaLongPaths;
using BusinessLayer.Configurations;


namespace BusinessLayer.TreeProcessing.ImportExport
{
    [XmlRoot("localdrives")]
    public class TLocalDrives : Utils.Interfaces.IPostDeserialize
    {
        /// <summary>
        /// Static, so one count is shared by all instances; being private, it changes only through
        /// the reset points here and FilesProcessed_Rise.
        /// </summary>
        private static uint filesprocessed;

        //Constructors
        public TLocalDrives()
        {
            // Starts empty so counting and enumeration work on a new instance.
            Drives = new List<TDirectory>();
        }

        //Properties
        
        public static uint FilesProcessed
        {
            get { return filesprocessed; }
        }

        [XmlElement("dir")]
        public List<TDirectory> Drives { get; set; }

        public uint IncludedFilesCount
        {
            get
            {
                // Sum of per-drive counts; an empty Drives list gives 0.
                uint count = 0;
                foreach (TDirectory dir in Drives)
                {
                    count += dir.IncludedFilesCount;
                }
                
                return count;
            }
        }

        public Dictionary<State, uint> FilesInfo(IncExcl type)
        {
            Dictionary<State, uint> filesInfo = new Dictionary<State,uint>();

            // All four entries are seeded with 0 so that incrementing them during the walk finds
            // the key; reading a missing Dictionary key throws KeyNotFoundException.
            filesInfo[State.All] = 0;
            filesInfo[State.Added] = 0;
            filesInfo[State.Changed] = 0;
            filesInfo[State.Removed] = 0;

            // Every drive adds into the same dictionary, so the totals cover all drives for the
            // given type.
            foreach (var d in Drives)
                d.IncrementFilesInfo(ref filesInfo, type);

            return filesInfo;
        }

        [XmlAttribute("cp1_path")]
        public string OriginalFilesDir { get; set; }
        
        // Static methods
        public static string ExpandPath(string path)
        {
            // Only a path starting with ".\" (ordinal, backslash only) is resolved, against the
            // folder of GeneralConfiguration.DiffFileLocation; for example ".\files\a.txt" with
            // "D:\work\diff.xml" becomes "D:\work\files\a.txt". Any other path is returned
            // unchanged.
            if (path.StartsWith(@".\", StringComparison.Ordinal)){
                string dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);
                string result = ZlpPathHelper.Combine(dir, path.Remove(0, 2));
                return result;
            }
            return path;
        }

        public static void FilesProcessed_Reset()
        {
            filesprocessed = 0;
        }

        // Methods

        public ReadOnlyCollection<TDirectory> GetAllDirectories(Func<TDirectory, bool> condition = null)
        {
            // Pre-order: each drive comes before its subdirectories. The condition only decides
            // whether a drive is added; its subdirectories are still collected when the drive
            // fails it.
            List<TDirectory> allDirs = new List<TDirectory>();
            foreach (TDirectory dir in Drives)
            {
                if (condition == null || condition.Invoke(dir))
                    allDirs.Add(dir);
                allDirs.AddRange(dir.GetAllSubdirectories(condition));
            }
            return allDirs.AsReadOnly();
        }

        public ReadOnlyCollection<TFile> GetAllFiles(Func<TFile,bool> condition = null)
        {
            List<TFile> allFiles = new List<TFile>();
            foreach (TDirectory dir in Drives)
                allFiles.AddRange(dir.GetAllFiles(condition));
            return allFiles.AsReadOnly();
        }

        public ReadOnlyCollection<String> GetAllDirectoriesPaths(Func<TDirectory, bool> condition = null)
        {
            // Same order and filtering as GetAllDirectories, mapped to FullPath.
            return GetAllDirectories(condition).Select(directory => directory.FullPath).ToList().AsReadOnly();
        }
        
        public bool CopyTo(string path, bool overwrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null)
        {
            // &= does not short-circuit, so every drive is processed after a failure and the
            // result is true only if all succeed; no drives gives true.
            bool result = true;
            filesprocessed = 0;
            if (errlist != null)
                errlist.Clear();
            foreach (TDirectory dir in Drives)
            {
                result &= dir.CopyTo(path, overwrite, errlist, IncExcl.Include, false);
            }
            return result;
        }

        public bool MoveTo(string path, bool overwrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null)
        {
            // Same pattern as CopyTo: counter reset, error list cleared, every drive moved
            // regardless of earlier failures.
            bool result = true;
            filesprocessed = 0;
            if (errlist != null)
                errlist.Clear();
            foreach (TDirectory dir in Drives)
            {
                result &= dir.MoveTo(path, overwrite, errlist, IncExcl.Include, false);
            }
            return result;
        }

        public bool CreateDrive(char driveletter)
        {
            var dir = new TDirectory();
            // The letter plus a colon, e.g. 'c' gives Name and ID "c:".
            dir.Name = driveletter + ":";
            dir.ID = dir.Name.ToLower();
            dir.IsVisibleIncl = true;
            // Case-insensitive check: "C:" and "c:" collide, and nothing is added.
            foreach(var drv in Drives)
            {
                if (drv.Name.ToLower() == dir.Name.ToLower())
                    return false;
            }
            Drives.Add(dir);
            return true;
        }

        public TDirectory CreateDriveNew(char driveletter)
        {
            // Same as CreateDrive, but returns the new directory, or null on a duplicate, and
            // leaves IsVisibleIncl untouched.
            var dir = new TDirectory();
            dir.Name = driveletter + ":";
            dir.ID = dir.Name.ToLower();
            foreach (var drv in Drives)
            {
                if (drv.Name.ToLower() == dir.Name.ToLower())
                    return null;
            }
            Drives.Add(dir);
            return dir;
        }

        public ObservableCollection<KeyValuePair<TFile, string>> GetLockedFiles(ObservableCollection<KeyValuePair<TFile, string>> filesList = null, IncExcl included = IncExcl.Include)
        {
            // A supplied list is appended to, not cleared.
            ObservableCollection<KeyValuePair<TFile, string>> tmpfileslist =
                filesList ?? new ObservableCollection<KeyValuePair<TFile, string>>();
            filesprocessed = 0;
            foreach (var dir in Drives)
            {
                // Each drive receives the list returned by the previous one, so results
                // accumulate.
                tmpfileslist = dir.GetLockedFiles(tmpfileslist, included);
            }
            return tmpfileslist;
        }

        public void PostDeserialized()
        {
            foreach (var d in Drives)
                d.PostDeserialized();
        }

        public ReadOnlyCollection<TFile> GetFiles()
        {
            if (Drives == null)
                return (new List<TFile>()).AsReadOnly();
            // Unlike GetAllFiles, this reads Files and SubDirectories directly with no filter.
            return GetFiles(Drives).AsReadOnly();
        }

        public TDirectory FindDirectoryByPath(string fullPath)
        {
            TDirectory result;
            foreach (TDirectory dir in Drives)
            {
                result = FindDirectoryByPath(dir, fullPath);
                if (result != null) return result;
            }

            return null;
        }

        private TDirectory FindDirectoryByPath(TDirectory dir, string fullPath)
        {
            // Depth-first and case-insensitive: this directory first, then each subdirectory
            // subtree in order; the first match wins.
            if (dir.FullPath.Equals(fullPath, StringComparison.InvariantCultureIgnoreCase))
                return dir;

            TDirectory result;
            foreach (TDirectory subdir in dir.SubDirectories)
            {
                result = FindDirectoryByPath(subdir, fullPath);
                if (result != null) return result;
            }

            return null;
        }

        public ReadOnlyCollection<TShortcut> GetShortcuts()
        {
            // Only shortcut-typed files with a non-null Shortcut and Parsed equal to 1 contribute.
            IEnumerable<TShortcut> shortcuts = GetFiles()
                .Where(file => file.Type == FileType.Shortcut && file.Shortcut != null && file.Parsed == 1)
                .Select(file => file.Shortcut);

            return shortcuts.ToList().AsReadOnly();
        }


        internal static void FilesProcessed_Rise()
        {
            filesprocessed += 1;
        }

        private List<TFile> GetFiles(List<TDirectory> dirs)
        {
            var result = new List<TFile>();
            foreach (var dir in dirs)
            {
                // A directory's own files precede its subdirectories' files.
                result.AddRange(dir.Files);
                result.AddRange(GetFiles(dir.SubDirectories));
            }

            return result;
        }

    }
}
