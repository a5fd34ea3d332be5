/*
 * Builds lookup tables once, in the static constructor, and keeps them for the whole process. The
 * tables link concrete Windows folder paths and environment-variable paths to Windows Installer
 * directory identifiers, give default DefaultDir strings per identifier, and list predefined
 * directories read from an XML file beside the executable. The system, common and user tables are
 * merged into MsiDirs, which the conversion methods search by prefix: Packager2Msi and
 * PackagerToMsi turn a real or variable-based path into one rooted at an identifier, and
 * MsiToPackager goes the other way. IsUnderUserDir only tests the path against the user table. All
 * state is static and built before first use, so an exception while building it makes every later
 * use of the class fail with a TypeInitializationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Utils;
using log4net;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory
{
    internal static class DictionaryHolder
    {
        #region Structs

        /// <summary>
        /// One entry from PreDefDirs.xml; each property holds the matching attribute's text, or an
        /// empty string when that attribute was absent.
        /// </summary>
        public struct PreDefinedDirectories
        {
            public String Directory { get; set; }
            public String DirectoryParent { get; set; }
            public String DefaultDir { get; set; }

        }

        #endregion
        #region Fields

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps a child directory identifier to the identifier used as its parent, e.g. WinSxS
        /// under WindowsFolder; the default comparer is ordinal and case-sensitive, so callers must
        /// use exactly these spellings.
        /// </summary>
        private static readonly Dictionary<String, String> _specialParents = new Dictionary<String, String>{{"WinSxS", "WindowsFolder"},{"PrintHoodFolder", "ProfilesFolder"},{"NetHoodFolder", "ProfilesFolder"},{"RecentFolder","ProfilesFolder"}};
        /// <summary>
        /// Machine-wide path prefix to directory identifier; keys are either environment-variable
        /// forms or literal paths returned by ShellFoldersResolver.GetShellPathHKLM.
        /// </summary>
        private static readonly Dictionary<String, String> _commonDirs;
        /// <summary>
        /// Directory identifier to Windows Installer DefaultDir text, in which a colon separates
        /// target and source names and a bar separates short and long names.
        /// </summary>
        private static readonly Dictionary<String, String> _defaultDirs;
        /// <summary>
        /// Union of the system, common and user tables, keyed by path prefix; it is the only table
        /// the conversion methods search, and only the static constructor assigns it.
        /// </summary>
        private static Dictionary<String, String> _msiDirs;
        /// <summary>
        /// Directory identifier to the .NET SpecialFolder that resolves the same folder on the
        /// running machine.
        /// </summary>
        private static readonly Dictionary<String, Environment.SpecialFolder> _specialFolders = new Dictionary<String, Environment.SpecialFolder>
        {
            { "AppDataFolder", Environment.SpecialFolder.ApplicationData},
            { "CommonAppDataFolder", Environment.SpecialFolder.CommonApplicationData},
            { "CommonFilesFolder", Environment.SpecialFolder.CommonProgramFiles},
            { "DesktopFolder", Environment.SpecialFolder.DesktopDirectory},
            { "FavoritesFolder", Environment.SpecialFolder.Favorites},
            { "LocalAppDataFolder", Environment.SpecialFolder.LocalApplicationData},
            { "MyPicturesFolder", Environment.SpecialFolder.MyPictures},
            { "PersonalFolder", Environment.SpecialFolder.Personal},
            { "ProgramFilesFolder", Environment.SpecialFolder.ProgramFiles},
            { "ProgramMenuFolder", Environment.SpecialFolder.Programs},
            { "StartMenuFolder", Environment.SpecialFolder.StartMenu},
            { "StartupFolder", Environment.SpecialFolder.Startup},
            { "SystemFolder", Environment.SpecialFolder.System},
            { "TemplateFolder", Environment.SpecialFolder.Templates},
        };
        /// <summary>
        /// Fixed Windows-directory prefixes written with %WINDIR%; they are stored unexpanded and
        /// only expanded when a path is compared against them.
        /// </summary>
        private static readonly Dictionary<String, String> _sysDirs = new Dictionary<String, String>{
            {"%WINDIR%", "WindowsFolder"},
            {"%WINDIR%\\ShellNew", "TemplateFolder"},
            {"%WINDIR%\\WinSxS", "WinSxS"},
            {"%WINDIR%\\System", "System16Folder"},
            {"%WINDIR%\\System32", "SystemFolder"},
            {"%WINDIR%\\Fonts", "FontsFolder"},
            {"%WINDIR%\\assembly\\GAC", "GAC"}};
        /// <summary>
        /// Per-user path prefix to identifier, mixing variable forms such as %TEMP% with literal
        /// paths from GetShellPathHKCU.
        /// </summary>
        private static readonly Dictionary<String, String> _userDirs;
        /// <summary>
        /// Entries parsed from PreDefDirs.xml; the list stays empty when the file is missing.
        /// </summary>
        private static readonly List<PreDefinedDirectories> PreDefDir = new List<PreDefinedDirectories>();

        #endregion
        #region  Props

        /// <summary>
        /// Every property below hands out the live static collection rather than a copy, so a
        /// caller that changes it changes what all other callers and the conversion methods see.
        /// </summary>
        public static Dictionary<String, Environment.SpecialFolder> SpecialFolders
        {
            get { return _specialFolders; }
        }

        public static Dictionary<String, String> DefaultDirs
        {
            get { return _defaultDirs; }
        }
        public static Dictionary<String, String> SpecialParents
        {
            get { return _specialParents; }
        }

        public static Dictionary<String, String> MsiDirs
        {
            get { return _msiDirs; }
            private set { _msiDirs = value; }
        }

        public static Dictionary<String, String> SysDirs
        {
            get { return _sysDirs; }
        }

        public static Dictionary<String, String> CommonDirs
        {
            get { return _commonDirs; }
        }

        public static Dictionary<String, String> UserDirs
        {
            get { return _userDirs; }
        }

        public static List<PreDefinedDirectories> Predefinded
        {
            get { return PreDefDir; }
        }

        #endregion

        #region Static Constructor

        /// <summary>
        /// Builds every table in a fixed order: the predefined list, default dirs, common dirs and
        /// user dirs must all exist before MsiDirs is merged from them at the end. The
        /// ShellFoldersResolver and Environment calls run here, so the values describe the machine
        /// the process runs on.
        /// </summary>
        static DictionaryHolder()
        {
            #region initialize predefined directories list

            // The filter file is expected at Filters\PreDefDirs.xml under the application base
            // directory; a missing file is not an error and simply leaves the list empty.
            string preDefDirsFilter = ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters"), "PreDefDirs.xml");

            if (ZlpIOHelper.FileExists(preDefDirsFilter))
            {
                // XDocument.Load throws on malformed XML, and inside a static constructor that
                // turns into a TypeInitializationException on every later use of the class.
                var doc = XDocument.Load(preDefDirsFilter);

                if (doc.Root != null)
                {
                    // Descendants finds dir elements at any depth under the root, not only direct
                    // children.
                    var dirs = doc.Root.Descendants("dir");
                    foreach (var dir in dirs)
                    {
                        var dirAttr = dir.Attribute("Directory");
                        var dirPar = dir.Attribute("DirectoryParent");
                        var defDir = dir.Attribute("DefaultDir");

                        // An element is kept if it has at least one of the three attributes; one
                        // with none is skipped, and missing attributes on a kept element become
                        // empty strings.
                        if (dirAttr != null || dirPar != null || defDir != null)
                        {
                            Predefinded.Add(new PreDefinedDirectories
                            {
                                Directory = dirAttr != null ? dirAttr.Value : "",
                                DirectoryParent = dirPar != null ? dirPar.Value : "",
                                DefaultDir = defDir != null ? defDir.Value : ""
                            });
                        }
                    }
                }
            }
            #endregion

            // Most entries take the leaf name of the folder as resolved on this machine, pass it
            // with Identifier.TARGETDIR to DirectoryBase.CreateDefaultDir and prefix ".:"; for
            // example a Program Files path of C:\Program Files contributes the leaf "Program
            // Files". The other entries are fixed strings.
            _defaultDirs = new Dictionary<String, String>{
                {"TARGETDIR", "SourceDir"},
                {"CommonAppDataFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKLM("CommonAppDataFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"GAC", ".:GLOBAL~1|Global Assembly Cache"},
                {"LocalAppDataFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("LocalAppDataFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"MyPicturesFolder", ".:"+ DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("MyPicturesFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"ProgramFilesFolder",  ".:"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                                                                                                     ,Identifier.TARGETDIR)},
                {"WindowsFolder", ".:"+ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.WinDir)},
                {"wwwroot", ".:wwwroot"},
                {"CommonFilesFolder", ".:"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles))
                                                                                                     ,Identifier.TARGETDIR)},
                {"AdminToolsFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKLM("AdminToolsFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"ProfilesFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(PathResolver.UserProfilePath)
                                                                                                     ,Identifier.TARGETDIR)},
                {"FontsFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("FontsFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"System16Folder", ".:System"},
                {"SystemFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.System))
                                                                                                     ,Identifier.TARGETDIR)},
                {"TempFolder",  ".:"+ DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetEnvironmentVariable("TMP"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"TemplateFolder", ".:ShellNew"},
                {"WinSxS", "WinSxS|WinSxS"},
                {"AppDataFolder",".:"+ DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
                                                                                                     ,Identifier.TARGETDIR)},
                {"DesktopFolder", ".:"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("DesktopFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"FavoritesFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.Favorites))
                                                                                                     ,Identifier.TARGETDIR)},
                {"NethoodFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("NetHoodFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"PersonalFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.Personal))
                                                                                                     ,Identifier.TARGETDIR)},
                {"PrinthoodFolder", ".:" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("PrintHoodFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"StartMenuFolder", ".:"+ DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("StartMenuFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"RecentFolder", ".:"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("RecentFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"SendToFolder", ".:"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("SendToFolder"))
                                                                                                     ,Identifier.TARGETDIR)},
                {"ProgramMenuFolder", ".:"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.Programs))
                                                                                                     ,Identifier.TARGETDIR)},
                {"StartupFolder", ".:"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.Startup))
                                                                                                     ,Identifier.TARGETDIR)}
            };
  
            //CommonDirs
            _commonDirs = new Dictionary<String, String>();
            // The dictionary is still empty here, so the first guards always pass; the guards
            // matter for the shell-path keys below, where two lookups could return the same string
            // and the first mapping is then kept instead of Add throwing.
            if(!_commonDirs.ContainsKey("C:"))
                _commonDirs.Add("C:", "TARGETDIR");

            if(!_commonDirs.ContainsKey("%PROGRAMFILES%"))
                _commonDirs.Add("%PROGRAMFILES%", "ProgramFilesFolder");
            if (!_commonDirs.ContainsKey("%COMMONPROGRAMFILES%"))
                _commonDirs.Add("%COMMONPROGRAMFILES%", "CommonFilesFolder");
            if (!_commonDirs.ContainsKey("%SYSDRIVE%"))
                _commonDirs.Add("%SYSDRIVE%", "TARGETDIR");
            if (!_commonDirs.ContainsKey("%ALLUSERSPROFILE%"))
                _commonDirs.Add("%ALLUSERSPROFILE%", "AllUsersProfile");

            // Each shell-path lookup is made twice, once for the guard and once for the key, so
            // both calls must return the same string for the guard to hold.
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("StartMenuFolder")))
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("StartMenuFolder"), "StartMenuFolder");
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("ProgramMenuFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("ProgramMenuFolder"), "ProgramMenuFolder");
            }
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("AdminToolsFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("AdminToolsFolder"), "AdminToolsFolder");
            }
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("StartupFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("StartupFolder"), "StartupFolder");
            }
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("CommonAppDataFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("CommonAppDataFolder"), "CommonAppDataFolder");
            }

            // Unlike the common table, this initializer uses plain Add, so two GetShellPathHKCU
            // lookups returning the same path would throw here and abort type initialization.
            _userDirs = new Dictionary<String, String>
            {
                {ShellFoldersResolver.GetShellPathHKCU("AppDataFolder"), "AppDataFolder"},
                {"%TEMP%",  "TempFolder"},
                {"%USERPROFILE%",  "UserProfileFolder"},
                {ShellFoldersResolver.GetShellPathHKCU("StartMenuFolder"),  "StartMenuFolder"},
                {ShellFoldersResolver.GetShellPathHKCU("ProgramMenuFolder"),  "ProgramMenuFolder"},
                {ShellFoldersResolver.GetShellPathHKCU("StartupFolder"),  "StartupFolder"},
                {ShellFoldersResolver.GetShellPathHKCU("PrintHoodFolder"),  "PrintHoodFolder"},
                {ShellFoldersResolver.GetShellPathHKCU("LocalAppDataFolder"),  "LocalAppDataFolder"},
                {ShellFoldersResolver.GetShellPathHKCU("DesktopFolder"),  "DesktopFolder" },
                {ShellFoldersResolver.GetShellPathHKCU("FavoritesFolder"),  "FavoritesFolder" },
                {ShellFoldersResolver.GetShellPathHKCU("MyPicturesFolder"),  "MyPicturesFolder" },
                {ShellFoldersResolver.GetShellPathHKCU("NetHoodFolder"),  "NetHoodFolder" },
                {ShellFoldersResolver.GetShellPathHKCU("PersonalFolder"),  "PersonalFolder" },
                {ShellFoldersResolver.GetShellPathHKCU("RecentFolder"),  "RecentFolder" },
                {ShellFoldersResolver.GetShellPathHKCU("SendToFolder"),  "SendToFolder" }
            };
            
            // Merge order is system, common, user, and Add is used, so every key must be unique
            // across the three tables; a per-user path equal to a machine-wide one would throw.
            MsiDirs = new Dictionary<String, String>();
            var allDirs = _sysDirs.Concat(_commonDirs).Concat(_userDirs);
            foreach (var singleDir in allDirs)
                MsiDirs.Add(singleDir.Key, singleDir.Value);
        }

        #endregion

        #region MyRegion

        /// <summary>
        /// Finds every MsiDirs key that prefixes the path case-insensitively, in either its
        /// expanded or literal form, keeps the one whose expansion is longest, and swaps that
        /// prefix for the identifier. Example: with %PROGRAMFILES% expanding to C:\Program Files,
        /// the path C:\Program Files\App\x.exe matches both C: and %PROGRAMFILES%; the longer
        /// expansion wins, giving ProgramFilesFolder\App\x.exe.
        /// </summary>
        public static String Packager2Msi(String path)
        {
            // The query is deferred, so it is evaluated again by Max and again by the loop.
            var values = _msiDirs.Keys.Where(key => path.ToLower().StartsWith(Environment.ExpandEnvironmentVariables(key).ToLower())
                 || path.ToLower().StartsWith(key.ToLower()));
            // Max over an empty string sequence yields null, which leads to the path being
            // returned unchanged; otherwise it only seeds the search, because the loop moves to
            // any key with a strictly longer expansion, so ties keep the current candidate.
            var directoryId = values.Max();
            foreach (var key in values)
            {
                if (Environment.ExpandEnvironmentVariables(directoryId).Length < Environment.ExpandEnvironmentVariables(key).Length)
                    directoryId = key;
            }

            if (directoryId != null)
            {
                // The cut length is taken from the expanded key when that form matched, and from
                // the literal key otherwise.
                return MsiDirs[directoryId] + path.Substring(path.ToLower().StartsWith(Environment.ExpandEnvironmentVariables(directoryId).ToLower())
                    ? Environment.ExpandEnvironmentVariables(directoryId).Length : directoryId.Length);
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        ///  Конвертирует входной путь packager в путь Windows Installer-а.
        /// </summary>
        /// <param name="path">Путь packager-а.</param>
        /// <returns>Путь Windows Installer-а</returns>
        [Obsolete("This is invalid functionality. It should not be used.")]
        public static String PackagerToMsi(String path)
        {
            // Holds the input as given, so it is returned unchanged when no key matches, even
            // after the ROOTDRIVE_ rewrite below has altered path.
            String outputPath = path;
            //check for Image Roots files...
            if(path.StartsWith("ROOTDRIVE_"))
            {
                // The segment before the first backslash names the property; that segment plus its
                // backslash is replaced by the property's Value wherever it occurs in the path.
                var targ = path.Substring(0,path.IndexOf("\\"));
                var val = DB.Property[targ].Value;
                path = path.Replace(targ + "\\",val);
            }

            // Literal keys are compared as written and keys containing % after TryToExpandEnvVar,
            // both ignoring case; ordering by raw key length makes LastOrDefault the longest
            // literal key.
            var pathCollection = _msiDirs.Keys.Where(key => !key.Contains("%")
                && path.ToLower().StartsWith(key.ToLower())
                 || key.Contains("%") && path.ToLower().StartsWith(EnvironmentVariables.TryToExpandEnvVar(key).ToLower())).OrderBy(key => key.Length);

            var filterdPath = pathCollection.LastOrDefault();
            var filteredAbsPath = filterdPath == null ? "" : filterdPath.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(filterdPath) : filterdPath;
            // The loop then moves to any key whose expanded length is greater, so the final choice
            // is the longest expansion, and filteredAbsPath is updated alongside it; with no
            // matches the loop does not run.
            foreach (var key in pathCollection)
            {
                var l = filterdPath.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(filterdPath).Length : filterdPath.Length;
                var k = key.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(key).Length : key.Length;
                if (l < k)
                {
                    filterdPath = key;
                    filteredAbsPath = filterdPath.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(filterdPath) : filterdPath;
                }
            }
            // Replacement starts at the first occurrence of the expanded prefix, and ReplaceString
            // also rewrites any later occurrence of the same text in the path.
            if (filterdPath != null && !String.IsNullOrEmpty(filteredAbsPath))
                return ReplaceString(path, filteredAbsPath, MsiDirs[filterdPath],path.IndexOf(filteredAbsPath,0, StringComparison.InvariantCultureIgnoreCase));

            return outputPath;
        }


        /// <summary>
        /// Определяет принадлежность пути к папкам пользователя.
        /// </summary>
        /// <param name="path">Путь для определения причастности к пользовательской папке.</param>
        /// <returns>True - в случа принадлежности пути к папкам пользователя, False - в противном случае. </returns>
        public static Boolean IsUnderUserDir(String path)
        {
            // Unlike the conversion methods, this prefix test is culture-sensitive and
            // case-sensitive; it is true as soon as any user-table key, expanded when it contains
            // %, starts the path.
            var values = _userDirs.Keys.Where(key => !key.Contains("%")
                && path.StartsWith(key)
                 || key.Contains("%") && path.StartsWith(EnvironmentVariables.TryToExpandEnvVar(key)));
            return values.Count() > 0;
        }


        /// <summary>
        /// Converts MSI path to MSIBuilder acceptable 
        /// </summary>
        /// <param name="path">MSI DefaultDir</param>
        /// <returns>MSIBuilder DefaultDir</returns>
        public static String MsiToPackager(String path)
        {

            // Here the match is on the identifier side: an entry qualifies when its identifier
            // prefixes the path, ignoring case, and the entry's path key is what gets substituted
            // back.
            var values = _msiDirs.Where(key => path.ToLower().StartsWith(key.Value.ToLower())).Select(key => key.Key);

            // Several keys can share one identifier (C: and %SYSDRIVE% both map to TARGETDIR), so
            // Max picks among them by the default string comparer, not by length; with no match it
            // is null and the path is returned unchanged.
            var filterdPath = values.Max();
            var filterMsiPath = filterdPath == null ? "" : MsiDirs[filterdPath];
            // Keys containing % are expanded so the result is a concrete path; for example
            // ProgramFilesFolder\App with the %PROGRAMFILES% entry becomes the expansion of
            // %PROGRAMFILES% followed by \App.
            var filteredAbsPath = filterdPath == null ? "" : filterdPath.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(filterdPath) : filterdPath;
            if (filterdPath != null)
                return ReplaceString(path, filterMsiPath, filteredAbsPath, path.IndexOf(filterMsiPath, 0, StringComparison.InvariantCultureIgnoreCase));

            return path;
        }

        /// <summary>
        /// Replaces, ignoring case, every occurrence of searchStr at or after startIndex, with one
        /// recursive call per replacement; each search resumes just past the inserted text, so a
        /// replacement that itself contains searchStr is not matched again. Example: a\C:\C: with
        /// searchStr "c:", replaceStr "T" and startIndex 0 gives a\T\T.
        /// </summary>
        private static String ReplaceString(String inputStr, String searchStr, String replaceStr, int startIndex )
        {
            // An empty searchStr would match at the start index every time, and with an empty
            // replacement the recursion would never advance; a null replacement could not be
            // passed to Insert.
            if (String.IsNullOrEmpty(inputStr) || String.IsNullOrEmpty(searchStr) || replaceStr == null)
            {
                return inputStr;
            }
            int index = inputStr.IndexOf(searchStr, startIndex, StringComparison.InvariantCultureIgnoreCase);
            if (index != -1)
            {
                // Every step builds a new string and adds one call level, so both grow with the
                // number of occurrences.
                return ReplaceString(inputStr.Remove(index, searchStr.Length).Insert(index, replaceStr), searchStr, replaceStr, index + replaceStr.Length );
            }
            return inputStr;
        }

        #endregion


    }
}
