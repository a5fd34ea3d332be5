namespace AppV5FormatConverter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using BusinessLayer.TreeProcessing.ImportExport;
    using BusinessLayer.Utils;

    /// <summary>
    /// Turns the captured (native) paths and registry keys of a project into the form of an App-V 5
    /// package: the install directory becomes the package root and the known folders of Windows
    /// become App-V's folder tokens, chosen by the captured machine's SystemType ("x86" or "x64").
    /// </summary>
    public class ConversionHelper
    {
        private const string PackageRootToken = "[{AppVPackageRoot}]";

        private static readonly ConversionHelper instance = new ConversionHelper();

        /// <summary>
        /// The known folders that have the same token on both architectures.
        /// </summary>
        private static readonly Dictionary<Environment.SpecialFolder, string> CommonFolderTokens = new Dictionary<Environment.SpecialFolder, string>
            {
                { Environment.SpecialFolder.Windows, "[{Windows}]" },
                { Environment.SpecialFolder.Fonts, "[{Fonts}]" },
                { Environment.SpecialFolder.CommonApplicationData, "[{Common AppData}]" },
                { Environment.SpecialFolder.ApplicationData, "[{AppData}]" },
                { Environment.SpecialFolder.LocalApplicationData, "[{Local AppData}]" },
                { Environment.SpecialFolder.UserProfile, "[{Profile}]" },
                { Environment.SpecialFolder.Personal, "[{Personal}]" },
                { Environment.SpecialFolder.Favorites, "[{Favorites}]" },
                { Environment.SpecialFolder.SendTo, "[{SendTo}]" },
                { Environment.SpecialFolder.Recent, "[{Recent}]" },
                { Environment.SpecialFolder.Templates, "[{Templates}]" },
                { Environment.SpecialFolder.MyPictures, "[{My Pictures}]" },
                { Environment.SpecialFolder.NetworkShortcuts, "[{NetHood}]" },
                { Environment.SpecialFolder.PrinterShortcuts, "[{PrintHood}]" },
                { Environment.SpecialFolder.StartMenu, "[{Start Menu}]" },
                { Environment.SpecialFolder.CommonStartMenu, "[{Common Start Menu}]" },
                { Environment.SpecialFolder.Programs, "[{Programs}]" },
                { Environment.SpecialFolder.CommonPrograms, "[{Common Programs}]" },
                { Environment.SpecialFolder.Startup, "[{Startup}]" },
                { Environment.SpecialFolder.CommonStartup, "[{Common Startup}]" },
                { Environment.SpecialFolder.DesktopDirectory, "[{Desktop}]" },
                { Environment.SpecialFolder.CommonDesktopDirectory, "[{Common Desktop}]" },
                { Environment.SpecialFolder.AdminTools, "[{Administrative Tools}]" },
                { Environment.SpecialFolder.CommonAdminTools, "[{Common Administrative Tools}]" },
            };

        /// <summary>
        /// On a 64-bit machine the plain folders are the 64-bit ones and the X86 folders the 32-bit ones.
        /// </summary>
        private static readonly Dictionary<Environment.SpecialFolder, string> X64FolderTokens = new Dictionary<Environment.SpecialFolder, string>
            {
                { Environment.SpecialFolder.ProgramFiles, "[{ProgramFilesX64}]" },
                { Environment.SpecialFolder.ProgramFilesX86, "[{ProgramFilesX86}]" },
                { Environment.SpecialFolder.CommonProgramFiles, "[{ProgramFilesCommonX64}]" },
                { Environment.SpecialFolder.CommonProgramFilesX86, "[{ProgramFilesCommonX86}]" },
                { Environment.SpecialFolder.System, "[{SystemX64}]" },
                { Environment.SpecialFolder.SystemX86, "[{SystemX86}]" },
            };

        /// <summary>
        /// On a 32-bit machine the plain folders are the 32-bit ones.
        /// </summary>
        private static readonly Dictionary<Environment.SpecialFolder, string> X86FolderTokens = new Dictionary<Environment.SpecialFolder, string>
            {
                { Environment.SpecialFolder.ProgramFiles, "[{ProgramFilesX86}]" },
                { Environment.SpecialFolder.CommonProgramFiles, "[{ProgramFilesCommonX86}]" },
                { Environment.SpecialFolder.System, "[{SystemX86}]" },
            };

        /// <summary>
        /// The hives as the captured registry names them, and their names in a package.
        /// </summary>
        private static readonly Dictionary<string, string> RegistryRoots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "HKEY_LOCAL_MACHINE", @"REGISTRY\MACHINE" },
                { "HKLM", @"REGISTRY\MACHINE" },
                { "HKEY_CURRENT_USER", @"REGISTRY\USER\[{AppVCurrentUserSID}]" },
                { "HKCU", @"REGISTRY\USER\[{AppVCurrentUserSID}]" },
                { "HKEY_CLASSES_ROOT", @"REGISTRY\MACHINE\SOFTWARE\Classes" },
                { "HKCR", @"REGISTRY\MACHINE\SOFTWARE\Classes" },
                { "HKEY_USERS", @"REGISTRY\USER" },
                { "HKU", @"REGISTRY\USER" },
            };

        private List<KeyValuePair<string, string>> knownFolders;

        private string knownFoldersSystemType;

        private ConversionHelper()
        {
        }

        public static ConversionHelper Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The folder the application was installed in; it becomes the package root.
        /// </summary>
        public string InstallDir { get; set; }

        /// <summary>
        /// The captured machine's architecture as text: "x64", else 32-bit.
        /// </summary>
        public string SystemType { get; set; }

        /// <summary>
        /// Writes the shortcut's target, arguments, working folder, icon and window style into the
        /// shortcut file at lnkFilePath (the Shell Link format), so that the file that goes into
        /// the package starts what the project says.
        /// </summary>
        public static void UpdateShortCut(TShortcut shortcut, string lnkFilePath)
        {
            const uint HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
            const uint ForceNoLinkInfo = 0x100, HasExpString = 0x200;

            string arguments = string.Join(" ", shortcut.Arguments.OrderBy(argument => argument.Position).Select(QuoteArgument));
            string iconFile = shortcut.IconPath;
            int iconIndex = 0;
            int comma = string.IsNullOrEmpty(iconFile) ? -1 : iconFile.LastIndexOf(',');
            if (comma >= 0 && int.TryParse(iconFile.Substring(comma + 1).Trim(), out iconIndex))
            {
                iconFile = iconFile.Substring(0, comma);
            }

            uint flags = IsUnicode | ForceNoLinkInfo | HasExpString;
            flags |= string.IsNullOrEmpty(shortcut.WorkingDirectory) ? 0 : HasWorkingDir;
            flags |= arguments.Length == 0 ? 0 : HasArguments;
            flags |= string.IsNullOrEmpty(iconFile) ? 0 : HasIconLocation;

            using (BinaryWriter writer = new BinaryWriter(File.Create(lnkFilePath)))
            {
                // The header: size, the ShellLink class id, flags, attributes, three file times,
                // file size, icon index, show command, hot key and three reserved fields.
                writer.Write(0x4C);
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(flags);
                writer.Write(0u);
                writer.Write(0L);
                writer.Write(0L);
                writer.Write(0L);
                writer.Write(0u);
                writer.Write(iconIndex);
                writer.Write((uint)shortcut.WindowStyle);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write(0u);
                writer.Write(0u);

                WriteLinkString(writer, shortcut.WorkingDirectory);
                WriteLinkString(writer, arguments);
                WriteLinkString(writer, iconFile);

                // The target as an EnvironmentVariableDataBlock, then the terminal block.
                string target = shortcut.Target ?? string.Empty;
                writer.Write(0x314);
                writer.Write(0xA0000001);
                writer.Write(FixedLength(Encoding.Default.GetBytes(target), 260));
                writer.Write(FixedLength(Encoding.Unicode.GetBytes(target), 520));
                writer.Write(0u);
            }
        }

        /// <summary>
        /// Looks for the install directory in the Windows Installer logs beside the source package
        /// (their INSTALLDIR property) and keeps it in InstallDir; empty when none has it.
        /// </summary>
        public string FindInstallDir(string sourcePackagePath)
        {
            this.InstallDir = string.Empty;
            string folder = Path.GetDirectoryName(sourcePackagePath);
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                foreach (string logFile in Directory.GetFiles(folder, "*.log").OrderBy(file => file, StringComparer.OrdinalIgnoreCase))
                {
                    string installDir;
                    if (MsiLogParser.GetMsiProperties(logFile).TryGetValue("INSTALLDIR", out installDir) && !string.IsNullOrWhiteSpace(installDir))
                    {
                        this.InstallDir = installDir.Trim();
                        break;
                    }
                }
            }

            return this.InstallDir;
        }

        /// <summary>
        /// A path in the install directory or in a known folder starts with its token instead, e.g.
        /// "C:\Program Files (x86)\Vendor\a.dll" on x64 gives "[{ProgramFilesX86}]\Vendor\a.dll";
        /// other paths are returned unchanged.
        /// </summary>
        public string GetPathWithSubstitution(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            foreach (KeyValuePair<string, string> folder in this.GetFolders())
            {
                if (path.Equals(folder.Key, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(folder.Key + @"\", StringComparison.OrdinalIgnoreCase))
                {
                    return folder.Value + path.Substring(folder.Key.Length);
                }
            }

            return path;
        }

        /// <summary>
        /// Replaces the install directory and the known folders wherever they stand in a value,
        /// e.g. "\"C:\App\a.exe\" %1" with C:\App installed gives "\"[{AppVPackageRoot}]\a.exe\" %1".
        /// </summary>
        public string GetValueWithSubstitution(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Longest folders first, so "C:\Program Files (x86)" is taken before "C:\Program Files".
            // A folder counts only where its name ends: before a separator, a quote, a list
            // separator, a blank (not one that a longer folder name goes on with) or the end.
            foreach (KeyValuePair<string, string> folder in this.GetFolders())
            {
                string token = folder.Value;
                value = Regex.Replace(
                    value,
                    Regex.Escape(folder.Key) + @"(?=$|[\\/""';,]|\s(?!\())",
                    match => token,
                    RegexOptions.IgnoreCase);
            }

            return value;
        }

        /// <summary>
        /// True for a drive root and for a known folder or a folder above one (such as C:\Users).
        /// </summary>
        public bool IsSystemDirectory(TDirectory directory)
        {
            string path = directory.FullPath.TrimEnd('\\');
            if (path.Length == 2 && path[1] == ':')
            {
                return true;
            }

            return this.GetKnownFolders().Any(
                folder => folder.Key.Equals(path, StringComparison.OrdinalIgnoreCase)
                          || folder.Key.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gives a captured key the name it has in a package, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\A"
        /// becomes "REGISTRY\MACHINE\SOFTWARE\A"; a key under no known hive is returned unchanged.
        /// </summary>
        public string NativeRegistryKeyToVirtual(string keyPath)
        {
            int separator = keyPath.IndexOf('\\');
            string root = separator < 0 ? keyPath : keyPath.Substring(0, separator);
            string virtualRoot;
            if (!RegistryRoots.TryGetValue(root, out virtualRoot))
            {
                return keyPath;
            }

            return separator < 0 ? virtualRoot : virtualRoot + keyPath.Substring(separator);
        }

        private static byte[] FixedLength(byte[] bytes, int length)
        {
            // Null-padded; the last two bytes stay null, so the text is always terminated.
            byte[] result = new byte[length];
            Array.Copy(bytes, result, Math.Min(bytes.Length, length - 2));
            return result;
        }

        private static string QuoteArgument(TShortcutArgument argument)
        {
            string value = argument.Value ?? string.Empty;
            bool quote = argument.Quotes == null ? value.Contains(" ") : argument.Quotes == "1";
            return quote ? "\"" + value + "\"" : value;
        }

        private static void WriteLinkString(BinaryWriter writer, string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                writer.Write((ushort)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }
        }

        /// <summary>
        /// The install directory and the known folders with their tokens, longest path first.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GetFolders()
        {
            List<KeyValuePair<string, string>> folders = new List<KeyValuePair<string, string>>(this.GetKnownFolders());
            if (!string.IsNullOrEmpty(this.InstallDir))
            {
                folders.Add(new KeyValuePair<string, string>(this.InstallDir.TrimEnd('\\'), PackageRootToken));
            }

            return folders.OrderByDescending(folder => folder.Key.Length);
        }

        /// <summary>
        /// The known folders of this machine that have a token for the captured SystemType.
        /// </summary>
        private List<KeyValuePair<string, string>> GetKnownFolders()
        {
            if (this.knownFolders == null || this.knownFoldersSystemType != this.SystemType)
            {
                bool is64Bit = string.Equals(this.SystemType, "x64", StringComparison.OrdinalIgnoreCase);
                this.knownFolders = CommonFolderTokens.Concat(is64Bit ? X64FolderTokens : X86FolderTokens)
                    .Select(folder => new KeyValuePair<string, string>(
                        Environment.GetFolderPath(folder.Key, Environment.SpecialFolderOption.DoNotVerify).TrimEnd('\\'),
                        folder.Value))
                    .Where(folder => folder.Key.Length != 0)
                    .ToList();
                this.knownFoldersSystemType = this.SystemType;
            }

            return this.knownFolders;
        }
    }
}
