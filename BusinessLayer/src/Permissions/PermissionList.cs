using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using Microsoft.Win32;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// Root of the XML snapshot. File entries serialize under "localdrives" as "filedir" items, and
    /// registry keys under "registry" as "key" items.
    /// </summary>
    [XmlRoot("permissions")]
    public class PermissionList
    {
        private bool aborted;
        private static readonly string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");

        /// <summary>
        /// Both lists start empty so that the scan threads and the XML serializer can add to them
        /// without null checks.
        /// </summary>
        public PermissionList()
        {
            FileSystemPermissions = new List<PermissionObjectFile>();
            RegistryPermissions = new List<PermissionObjectRegistry>();
        }

        [XmlArray("localdrives")]
        [XmlArrayItem("filedir")]
        public List<PermissionObjectFile> FileSystemPermissions { get; set; }

        [XmlArray("registry")]
        [XmlArrayItem("key")]
        public List<PermissionObjectRegistry> RegistryPermissions { get; set; }

        /// <summary>
        /// Blocks until the file system walk and the registry walk have both finished. The two run
        /// in parallel on separate tasks.
        /// </summary>
        public void Scan()
        {
            // Resets the abort flag, so an abort from an earlier scan does not end this one at
            // once.
            aborted = false;
            SnapshotConfiguration.PermissionsSnapshot.State = SnapshotConfiguration.ScanState.Scanning;
            var t1 = Task.Factory.StartNew(ThreadFileSystem);
            var t2 = Task.Factory.StartNew(ThreadRegistry);
            Task.WaitAll(t1, t2);
            // The state becomes Completed only when neither the global abort nor this instance's
            // abort was raised during either walk. Otherwise it goes back to None.
            SnapshotConfiguration.PermissionsSnapshot.State = !SnapshotConfiguration.AbortSnapshoting && !aborted
                                                                  ? SnapshotConfiguration.ScanState.Complete
                                                                  : SnapshotConfiguration.ScanState.None;
        }

        /// <summary>
        /// Walks only fixed drives. Removable, network and optical drives are not snapshotted.
        /// </summary>
        private void ThreadFileSystem()
        {
            FileSystemPermissions.Clear();

            var directories = new LinkedList<PermissionObjectFile>();

            var rootDirs = DriveInfo.GetDrives();
            foreach (var rootDir in rootDirs)
            {
                if (rootDir.DriveType == DriveType.Fixed)
                {
                    FileSystemPermissions.AddRange(GetRightsList(rootDir.RootDirectory));
                }
            }
            FileSystemPermissions.AddRange(directories);
        }

        /// <summary>
        /// The registry walk covers HKEY_LOCAL_MACHINE only.
        /// </summary>
        private void ThreadRegistry()
        {
            RegistryPermissions.Clear();
            RegistryPermissions.AddRange(GetRightsList(Registry.LocalMachine));
        }

        /// <summary>
        /// Returns a flat, depth-first list: the directory itself, then its files, then each
        /// subdirectory's entries in turn. Entries with no rules are left out.
        /// </summary>
        private List<PermissionObjectFile> GetRightsList(DirectoryInfo dir)
        {
            // Checked on every call. Once aborted is set, all remaining recursion on this thread
            // returns empty lists quickly.
            if (SnapshotConfiguration.AbortSnapshoting ||
                !SnapshotConfiguration.PermissionsSnapshot.IsSelected || aborted)
            {
                aborted = true;
                return new List<PermissionObjectFile>();
            }

            // The current user's profile folder and everything below it are skipped.
            if (userProfile.Equals(dir.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                return new List<PermissionObjectFile>();
            }

            var node = new List<PermissionObjectFile>();

            var d = GetPermissions.Directory(dir);
            if (d.FileSystemPermissions.Count > 0)
            {
                node.Add(d);
            }
            // If file enumeration fails, for example with access denied, the files of this
            // directory are dropped, but its subdirectories are still walked.
            try
            {
                foreach (var file in dir.EnumerateFiles())
                {
                    if (SnapshotConfiguration.AbortSnapshoting ||
                        !SnapshotConfiguration.PermissionsSnapshot.IsSelected || aborted)
                    {
                        aborted = true;
                        return new List<PermissionObjectFile>();
                    }
                    var f = GetPermissions.File(file);
                    if (f.FileSystemPermissions.Count > 0)
                    {
                        node.Add(f);
                    }
                }
            }
            catch { }
            try
            {
                foreach (var subDir in dir.EnumerateDirectories())
                {
                    // A failure inside one subtree loses only that subtree. Its siblings are still
                    // scanned.
                    try
                    {
                        node.AddRange(GetRightsList(subDir));
                    }
                    catch { }
                }
            }
            catch { }
            return node;
        }

        /// <summary>
        /// Recursive registry walk that opens each subkey read-only, with the same abort and
        /// per-subtree failure handling as the directory walk.
        /// </summary>
        private List<PermissionObjectRegistry> GetRightsList(RegistryKey key)
        {
            if (SnapshotConfiguration.AbortSnapshoting ||
                !SnapshotConfiguration.PermissionsSnapshot.IsSelected || aborted)
            {
                aborted = true;
                return new List<PermissionObjectRegistry>();
            }

            var node = new List<PermissionObjectRegistry>();

            var r = GetPermissions.RegKey(key);
            if (r.RegistryPermissions.Count > 0)
            {
                node.Add(r);
            }
            try
            {
                foreach (var subKey in key.GetSubKeyNames())
                {
                    try
                    {
                        using (var child = key.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            node.AddRange(GetRightsList(child));
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return node;
        }
    }
}
