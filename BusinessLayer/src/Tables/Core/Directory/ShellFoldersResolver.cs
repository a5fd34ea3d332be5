/*
 * Maps folder names from the installer database to Explorer "Shell Folders" registry values under
 * HKLM or HKCU. Each resolved absolute path is rewritten so that its machine-specific base is
 * replaced by a placeholder token such as %ALLUSERSPROFILE%, %USERPROFILE% or %WINDIR%. The
 * one-argument overloads supply the default token for their hive. Unknown folder names return an
 * empty string silently, while a known name whose lookup yields an empty path logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BusinessLayer.Common.Messaging;
using log4net;
using Microsoft.Win32;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory
{
    internal class ShellFoldersResolver
    {
        private static readonly log4net.ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keys are installer folder names and values are value names under the machine-wide Shell
        /// Folders key; only these five can resolve through HKLM.
        /// </summary>
        private static readonly Dictionary<string, string> _lmShellFolders = new Dictionary<string, string>
        {
            {"AdminToolsFolder", "Common Administrative Tools"}, 
            {"CommonAppDataFolder", "Common AppData"}, 
            {"StartMenuFolder", "Common Start Menu"}, 
            {"ProgramMenuFolder", "Common Programs"},
            {"StartupFolder", "Common Startup"}
        };

        /// <summary>
        /// Value names under the current user's Shell Folders key; names absent here make
        /// GetShellPathHKCU return an empty string.
        /// </summary>
        private static readonly Dictionary<string, string> _cuShellFolders = new Dictionary<string, string>
        {
            {"DesktopFolder", "Desktop"}, 
            {"FavoritesFolder", "Favorites"}, 
            {"NetHoodFolder", "NetHood"}, 
            {"PersonalFolder", "Personal"}, 
            {"PrintHoodFolder", "PrintHood"}, 
            {"RecentFolder", "Recent"}, 
            {"SendToFolder", "SendTo"}, 
            {"StartMenuFolder", "Start Menu"}, 
            {"TemplateFolder", "Templates"}, 
            {"ProgramMenuFolder", "Programs"},
            {"StartupFolder", "Startup"},
            {"AppDataFolder", "AppData"},
            {"LocalAppDataFolder", "Local AppData"},
            {"MyPicturesFolder", "My Pictures"},
            {"FontsFolder", "Fonts"}
        };

        /// <summary>
        /// Taken as the parent of the System folder, e.g. C:\Windows\System32 gives C:\Windows.
        /// </summary>
        private static readonly string _winDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.System));

        public static string WinDir
        {
            get { return _winDir; }
        }

        public static string GetShellPathHKLM(string folder)
        {
            return GetShellPathHKLM("%ALLUSERSPROFILE%", folder);
        }

        /// <summary>
        /// Reads the registry value, then swaps the expanded base directory for the placeholder
        /// token. For example, with ALLUSERSPROFILE set to C:\ProgramData, "C:\ProgramData\Start
        /// Menu" becomes "%ALLUSERSPROFILE%\Start Menu".
        /// </summary>
        public static string GetShellPathHKLM(string parentDirectory, string folder)
        {
            if (!_lmShellFolders.ContainsKey(folder))
                return string.Empty;

            var fullShellFolderPath =
                (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", _lmShellFolders[folder], null);
            // "%WINDIR%" is matched literally and uses the cached Windows directory; any other
            // token has its percent signs trimmed and is read as an environment variable.
            var baseFolder = parentDirectory == "%WINDIR%" ? _winDir : Environment.GetEnvironmentVariable(parentDirectory.Trim('%'));

            // A missing registry value yields an empty string. The replacement is case-sensitive,
            // so a base written with different casing in the registry is left unchanged.
            var path = fullShellFolderPath != null ? fullShellFolderPath.Replace(baseFolder, parentDirectory) : string.Empty;
            if (string.IsNullOrEmpty(path))
                _log.WarnFormat(Messages.GetText("GETSHELLPATHHKLM"), parentDirectory, folder);
            return path;
        }

        public static string GetShellPathHKCU(string folder)
        {
            return GetShellPathHKCU("%USERPROFILE%", folder);
        }

        /// <summary>
        /// Same steps as the HKLM variant, but against the current user's hive and folder map.
        /// </summary>
        public static string GetShellPathHKCU(string parentDirectory, string folder)
        {
            if (!_cuShellFolders.ContainsKey(folder))
                return string.Empty;

            var fullShellFolderPath =
                (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", _cuShellFolders[folder], null);
            var baseFolder = parentDirectory == "%WINDIR%" ? _winDir : Environment.GetEnvironmentVariable(parentDirectory.Trim('%'));

            var path = fullShellFolderPath != null ? fullShellFolderPath.Replace(baseFolder, parentDirectory) : string.Empty;
            if (string.IsNullOrEmpty(path))
                _log.WarnFormat(Messages.GetText("GETSHELLPATHHKCU"), parentDirectory, folder);
            return path;
        }
    }
}
