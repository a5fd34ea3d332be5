/*
 * Turns a directory record plus a relative path into a full path. Special folders known to
 * DictionaryHolder resolve through the .NET known-folder lookup. Other names take the record's own
 * parent path, or an empty parent for names listed in MsiDirs, unless a fixed rule overrides it.
 * Fixed rules place the path under the Windows directory, the all-users profile, the user profile
 * or the TMP folder. The Windows directory comes from ShellFoldersResolver.WinDir.
 */
using System;
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using DataLayer;
using MSILayer;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory
{
    internal class PathResolver
    {
        /// <summary>
        /// Both profile paths are read once by the static constructor and stay fixed for the
        /// process; either is null if its environment variable is unset.
        /// </summary>
        private static readonly string _allUsersProfile;
        private static readonly string _userProfilePath;

        public static string UserProfilePath
        {
            get { return _userProfilePath; }
        }


        static PathResolver()
        {
            _allUsersProfile = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
            _userProfilePath = Environment.GetEnvironmentVariable("USERPROFILE");
        }

        /// <summary>
        /// Lookup is by the string form of DirectoryId. The SpecialFolders check wins over every
        /// rule below. The three switches have no case name in common, so at most one of them sets
        /// parentDir.
        /// </summary>
        public static string GetSpecDirPath(string fullPath, DirectoryRecord dir)
        {
            var dirName = dir.DirectoryId.ToString();

            if (DictionaryHolder.SpecialFolders.ContainsKey(dirName))
            {
                fullPath = ZlpPathHelper.Combine(Environment.GetFolderPath(DictionaryHolder.SpecialFolders[dirName]), fullPath);
                return fullPath;
            }

            // Directory names listed in MsiDirs start with an empty parent, so if no case below
            // matches they yield fullPath alone.
            var parentDir = !DictionaryHolder.MsiDirs.ContainsKey(dirName) ? dir.DefaultDir.Dir.PathName : string.Empty;

            switch (dirName)
            {
                case "WindowsFolder":
                    parentDir = ShellFoldersResolver.WinDir;
                    break;
                case "TemplateFolder":
                    parentDir = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "ShellNew");
                    break;
                case "WinSxS":
                    parentDir = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "WinSxS");
                    break;
                case "System16Folder":
                    parentDir = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "System");
                    break;
                case "FontsFolder":
                    // The incoming relative part is placed under the Fonts folder of the Windows
                    // directory.
                    parentDir = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "Fonts");
                    break;
                case "GAC":
                    parentDir = ZlpPathHelper.Combine(ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "assembly"), "GAC");
                    // The form with the trailing backslash must be stripped first: "Global
                    // Assembly Cache\Foo.dll" becomes "Foo.dll", whereas the reverse order would
                    // leave "\Foo.dll".
                    fullPath = fullPath.Replace("Global Assembly Cache\\", "");
                    fullPath = fullPath.Replace("Global Assembly Cache", "");
                    break;
            }

            switch (dirName)
            {
                case "AllUsersProfile":
                    parentDir = _allUsersProfile;
                    break;
                case "AdminToolsFolder":
                    parentDir = ZlpPathHelper.Combine(_allUsersProfile, @"Start Menu\Programs\Administrative Tools");
                    break;
            }

            switch (dirName)
            {
                case "TempFolder":
                    // TMP may be unset, giving a null parent that the combine step below turns
                    // into an empty string.
                    parentDir = Environment.GetEnvironmentVariable("TMP");
                    break;
                case "ProfilesFolder":
                    parentDir = UserProfilePath;
                    break;
                case "PrintHoodFolder":
                    parentDir = ZlpPathHelper.Combine(UserProfilePath, "PrintHood");
                    break;
                case "NetHoodFolder":
                    parentDir = ZlpPathHelper.Combine(UserProfilePath, "NetHood");
                    break;
                case "RecentFolder":
                    parentDir = ZlpPathHelper.Combine(UserProfilePath, "Recent");
                    break;
                case "SendToFolder":
                    parentDir = ZlpPathHelper.Combine(UserProfilePath, "SendTo");
                    break;
            }

            // For example, "RecentFolder" with "a.lnk" gives the user profile plus "Recent\a.lnk";
            // a null parent falls back to an empty string rather than being passed on.
            fullPath = ZlpPathHelper.Combine(parentDir ?? string.Empty, fullPath);
            return fullPath;
        }
    }
}
