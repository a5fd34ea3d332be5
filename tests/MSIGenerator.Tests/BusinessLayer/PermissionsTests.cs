/*
 * Checks that GetPermissions keeps only explicit allow rules of groups that are not avoided, and
 * that PermissionDifferenceList reports changed and added rules between two saved snapshots.
 * Reading real ACLs gives objects without rules under Mono, so the rules are built in memory as
 * DirectorySecurity and FileSecurity objects. Each test instance creates its own temp folder and
 * deletes it in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Permissions;
using BusinessLayer.Utils;
using Xunit;

namespace MSIGenerator.Tests.BusinessLayer
{
    public class PermissionsTests : IDisposable
    {
        /// <summary>
        /// These are the well-known SIDs of the built-in Users group, Everyone, LocalSystem and
        /// Creator Owner.
        /// </summary>
        private const string Users = "S-1-5-32-545";
        private const string Everyone = "S-1-1-0";
        private const string LocalSystem = "S-1-5-18";
        private const string CreatorOwner = "S-1-3-0";
        /// <summary>
        /// FileSystemRights has no named member for this bit, so a rule built with it carries
        /// generic rights only.
        /// </summary>
        private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-perms-" + Guid.NewGuid().ToString("N"));

        public PermissionsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Every rule built here inherits to child containers without propagation flags, and is an
        /// allow rule unless a type is given.
        /// </summary>
        private static FileSystemAccessRule Rule(string sid, FileSystemRights rights, AccessControlType type = AccessControlType.Allow)
        {
            return new FileSystemAccessRule(new SecurityIdentifier(sid), rights, InheritanceFlags.ContainerInherit, PropagationFlags.None, type);
        }

        /// <summary>
        /// Wraps permission objects in a PermissionList, the shape a snapshot file is saved and
        /// loaded in.
        /// </summary>
        private static PermissionList Snapshot(params PermissionObjectFile[] objects)
        {
            var list = new PermissionList();
            list.FileSystemPermissions.AddRange(objects);
            return list;
        }

        [Fact]
        public void GetPermissions_KeepsExplicitAllowRules_AndTwoSnapshotsGiveTheirDifference()
        {
            var file = Path.Combine(_folder, "app.ini");
            File.WriteAllText(file, "[s]");

            // Mono cannot read a folder's or file's ACL (GetAccessControl throws
            // PlatformNotSupportedException), which gives an object without rules.
            var read = GetPermissions.Directory(new DirectoryInfo(_folder));
            Assert.Equal(PermissonType.Directory, read.Type);
            Assert.Empty(read.FileSystemPermissions);
            Assert.Empty(GetPermissions.File(new FileInfo(file)).FileSystemPermissions);

            // Rules in memory, as the folder's ACL before and after the installation.
            var before = new DirectorySecurity();
            before.AddAccessRule(Rule(Users, FileSystemRights.ReadAndExecute));
            var after = new DirectorySecurity();
            after.AddAccessRule(Rule(Users, FileSystemRights.Modify));
            after.AddAccessRule(Rule(Everyone, FileSystemRights.Write, AccessControlType.Deny));
            after.AddAccessRule(Rule(CreatorOwner, GenericAll));
            after.AddAccessRule(Rule(LocalSystem, FileSystemRights.FullControl));
            var fileSecurity = new FileSecurity();
            // The file rule is built without inheritance flags, as befits a file.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(Users), FileSystemRights.Read, AccessControlType.Allow));

            PermissionObjectFile folderAfter;
            // AvoidedPermissionGroups is static and shared. LocalSystem is added only around this
            // read and removed in finally, so other tests never see it.
            SnapshotConfiguration.AvoidedPermissionGroups.Add(LocalSystem);
            try
            {
                // This overload takes the security object in place of reading the folder's ACL
                // from disk.
                folderAfter = GetPermissions.Directory(_folder, after);
            }
            finally
            {
                SnapshotConfiguration.AvoidedPermissionGroups.Remove(LocalSystem);
            }
            // The deny rule, the rule with generic rights only (none kept) and the avoided group
            // are left out.
            var kept = Assert.Single(folderAfter.FileSystemPermissions);
            Assert.Equal(Users, kept.SID);
            Assert.Equal(FileSystemRights.Modify, kept.Rights);
            Assert.Equal(InheritanceFlags.ContainerInherit, kept.Inherit);

            // The snapshots go through their files, as the snapshot and the comparison pass them.
            var serializer = new TSerializer<PermissionList>();
            var first = Path.Combine(_folder, "permission_snapshot_1.xml");
            var second = Path.Combine(_folder, "permission_snapshot_2.xml");
            // The first snapshot holds the folder with Users granted ReadAndExecute. The second
            // holds the folder with Users granted Modify, plus the file with Users granted Read.
            serializer.Save(Snapshot(GetPermissions.Directory(_folder, before)), first);
            serializer.Save(Snapshot(folderAfter, GetPermissions.File(file, fileSecurity)), second);
            // Both snapshots are loaded back from disk, so the comparison also covers what
            // serialization keeps.
            var difference = new PermissionDifferenceList(serializer.Load(first), serializer.Load(second));

            // The folder's Users rule appears once as Changed and keeps both rights:
            // ReadAndExecute before, Modify after.
            var folder = difference.FileSystemPermissions.Single(item => item.Type == PermissonType.Directory);
            var changed = Assert.Single(folder.Rules);
            Assert.Equal(State.Changed, changed.State);
            Assert.Equal(FileSystemRights.ReadAndExecute, changed.OldRights);
            Assert.Equal(FileSystemRights.Modify, changed.Rights);
            // The file is in the second snapshot only, so its one rule is reported as Added.
            var added = Assert.Single(difference.FileSystemPermissions.Single(item => item.Type == PermissonType.File).Rules);
            Assert.Equal(State.Added, added.State);
            Assert.Equal(FileSystemRights.Read, added.Rights);
        }
    }
}
