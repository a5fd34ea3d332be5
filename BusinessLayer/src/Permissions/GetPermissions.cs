/*
 * Turns the access-control lists of directories, files and registry keys into permission objects.
 * Only explicit Allow rules are kept, not inherited ones. Rules are skipped when their identity is
 * in the configured avoided groups or when the converted rule carries no rights. The overloads
 * taking a DirectoryInfo, FileInfo or RegistryKey read the ACL themselves and return an empty
 * object when it cannot be read. HasModifyRule reports whether a rights value includes any
 * write-type access.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using BusinessLayer.Common.Configurations;

namespace BusinessLayer.Permissions
{
    public static class GetPermissions
    {
        public static PermissionObjectFile Directory(string directoryPath, DirectorySecurity dirSecurity)
        {
            PermissionObjectFile pObj = new PermissionObjectFile(directoryPath, PermissonType.Directory);
            // The arguments request explicit rules only, not inherited ones, with identities as
            // SIDs so they can be compared with the configured group list.
            AuthorizationRuleCollection dirRuleCollection = dirSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));

            foreach (FileSystemAccessRule dirFsRule in dirRuleCollection)
            {
                if (IsIgnoredSID(dirFsRule.IdentityReference)) continue;
                if (dirFsRule.AccessControlType == AccessControlType.Deny) continue;
                PermissionRuleFile pRule = new PermissionRuleFile(dirFsRule);
                // Skips rules whose rights reduce to nothing once converted.
                if (pRule.Rights == 0) continue;
                pObj.FileSystemPermissions.Add(pRule);
            }
            return pObj;
        }

        /// <summary>
        /// A directory that does not exist, or whose ACL cannot be read for any reason, gives an
        /// object with no permissions rather than an exception.
        /// </summary>
        public static PermissionObjectFile Directory(DirectoryInfo dir)
        {
            PermissionObjectFile pObj = new PermissionObjectFile(dir.FullName, PermissonType.Directory);
            if (!dir.Exists) return pObj;
            DirectorySecurity dirSecurity;
            try
            {
                dirSecurity = dir.GetAccessControl();
            }
            catch
            {
                return pObj;
            }
            return Directory(dir.FullName, dirSecurity);
        }

        public static PermissionObjectFile File(string filePath, FileSecurity fileSecurity)
        {
            PermissionObjectFile pObj = new PermissionObjectFile(filePath, PermissonType.File);
            AuthorizationRuleCollection fileRuleCollection = fileSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));

            foreach (FileSystemAccessRule fileFsRule in fileRuleCollection)
            {
                if (IsIgnoredSID(fileFsRule.IdentityReference)) continue;
                if (fileFsRule.AccessControlType == AccessControlType.Deny) continue;
                PermissionRuleFile pRule = new PermissionRuleFile(fileFsRule);
                if (pRule.Rights == 0) continue;
                pObj.FileSystemPermissions.Add(pRule);
            }
            return pObj;
        }

        /// <summary>
        /// Same handling as the DirectoryInfo overload: a missing or unreadable file gives an empty
        /// permission object.
        /// </summary>
        public static PermissionObjectFile File(FileInfo file)
        {
            PermissionObjectFile pObj = new PermissionObjectFile(file.FullName, PermissonType.File);
            if (!file.Exists) return pObj;
            FileSecurity fileSecurity;
            try
            {
                fileSecurity = file.GetAccessControl();
            }
            catch
            {
                return pObj;
            }
            return File(file.FullName, fileSecurity);
        }

        public static PermissionObjectRegistry RegKey(string keyPath, RegistrySecurity registrySecurity)
        {
            PermissionObjectRegistry permObj = new PermissionObjectRegistry(keyPath);
            AuthorizationRuleCollection keyRuleCollection = registrySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));

            foreach (RegistryAccessRule keyFsRule in keyRuleCollection)
            {
                if (IsIgnoredSID(keyFsRule.IdentityReference)) continue;
                if (keyFsRule.AccessControlType == AccessControlType.Deny) continue;
                PermissionRuleRegistry pRule = new PermissionRuleRegistry(keyFsRule);
                if (pRule.Rights == 0) continue;
                permObj.RegistryPermissions.Add(pRule);
            }
            return permObj;
        }

        /// <summary>
        /// The key's ToString name serves as the path. There is no existence check; any failure to
        /// read the ACL gives an empty object.
        /// </summary>
        public static PermissionObjectRegistry RegKey(Microsoft.Win32.RegistryKey key)
        {
            PermissionObjectRegistry permObj = new PermissionObjectRegistry(key.ToString());
            RegistrySecurity keySecurity;
            try
            {
                keySecurity = key.GetAccessControl();
            }
            catch
            {
                return permObj;
            }
            return RegKey(key.ToString(), keySecurity);
        }

        /// <summary>
        /// HasFlag needs every bit of a flag, so composite flags such as Modify or FullControl
        /// match only when fully present. Single bits such as WriteData, Delete or AppendData match
        /// on their own. For example, ReadAndExecute plus WriteData returns true through WriteData.
        /// </summary>
        public static bool HasModifyRule(FileSystemRights rights)
        {
            return rights.HasFlag(FileSystemRights.Write) ||
                   rights.HasFlag(FileSystemRights.WriteData) ||
                   rights.HasFlag(FileSystemRights.Delete) ||
                   rights.HasFlag(FileSystemRights.DeleteSubdirectoriesAndFiles) ||
                   rights.HasFlag(FileSystemRights.AppendData) ||
                   rights.HasFlag(FileSystemRights.AppendData) ||
                   rights.HasFlag(FileSystemRights.Modify) ||
                   rights.HasFlag(FileSystemRights.FullControl);
        }

        /// <summary>
        /// Same rule for registry rights: any single write-type bit such as SetValue or
        /// CreateSubKey is enough, while WriteKey and FullControl need all of their bits.
        /// </summary>
        public static bool HasModifyRule(RegistryRights rights)
        {
            return rights.HasFlag(RegistryRights.CreateSubKey) ||
                   rights.HasFlag(RegistryRights.SetValue) ||
                   rights.HasFlag(RegistryRights.Delete) ||
                   rights.HasFlag(RegistryRights.WriteKey) ||
                   rights.HasFlag(RegistryRights.FullControl);
        }

        /// <summary>
        /// Matches the SID string, such as "S-1-5-18", against the configured list of avoided
        /// groups.
        /// </summary>
        private static bool IsIgnoredSID(IdentityReference sid)
        {
            return SnapshotConfiguration.AvoidedPermissionGroups.Contains(sid.Value);
        }
    }
}
