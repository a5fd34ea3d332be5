using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using ZetaLongPaths;
using log4net;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// C# 7DZip wrapper. Use to compress/decompress files and folders.
    /// </summary>
    public static class SevenZip
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Path to 7zip executable
        /// </summary>
        public static string SevenZipPath
        {
            get
            {
                // The 7z.exe variant is chosen by the OS bitness, not by the process bitness.
                // BaseDirectory already ends with a separator, so the path gets a doubled
                // backslash.
                return Environment.Is64BitOperatingSystem ? AppDomain.CurrentDomain.BaseDirectory + @"\Tools\7Zip\x64\7z.exe"
                : AppDomain.CurrentDomain.BaseDirectory + @"\Tools\7Zip\x32\7z.exe";
            }
        }

        #region COMPRESSION

        /// <summary>
        /// Compressess file or folder to 7z archive.
        /// </summary>
        /// <param name="source">File or folder to compress</param>
        /// <param name="archive">Destination archive name</param>
        /// <param name="level">Compression level</param>
        public static SevenZipErrCodes Zip(string source, string archive, CompressionLevel level = CompressionLevel.Fastest)
        {
            log.DebugFormat("ZIP. Source: '{0}'. Target: '{1}'. Level: {2}", source, archive, level);

            var workDirectoryPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(SevenZipPath);
            log.DebugFormat("WORKING Directory PATH: '{0}'", workDirectoryPath);

            // Hidden and without a shell, so 7-Zip runs silently. WaitForExit blocks with no
            // timeout.
            var startInfo = new ProcessStartInfo(SevenZipPath, ZipArguments(source, archive, level))
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                WorkingDirectory = workDirectoryPath
            };

            var process = Process.Start(startInfo);
            process.WaitForExit();



            // Exit codes not in the enum become UnknownExitCode, so callers never get an unnamed
            // value.
            var result = Enum.IsDefined(typeof(SevenZipErrCodes), process.ExitCode)
                             ? (SevenZipErrCodes)process.ExitCode
                             : SevenZipErrCodes.UnknownExitCode;

            log.DebugFormat("ZIP finished. Return code: {0}", result);
            return result;
        }

        /// <summary>
        /// Compressess file or folder to 7z archive.
        /// </summary>
        /// <param name="source">File or folder to compress</param>
        /// <param name="archive">Destination archive name</param>
        /// <param name="level">Compression level</param>
        /// <returns>Success flag</returns>
        public static SevenZipErrCodes ZipContent(string source, string archive, CompressionLevel level = CompressionLevel.Fastest)
        {
            SevenZipErrCodes res;

            log.DebugFormat("ZIP content. Source: '{0}'. Target: '{1}'. Level: {2}", source, archive, level);

            // A directory is archived item by item into the same archive, so its contents sit at
            // the archive root without the folder itself.
            var isDirectory = ZlpIOHelper.DirectoryExists(source);
            if (!isDirectory)
            {
                if (!ZlpIOHelper.FileExists((source)))
                {
                    return SevenZipErrCodes.FileNotExists;
                }

                return Zip(source, archive, level);
            }

            var directoryInfo = new ZlpDirectoryInfo(source);

            var result = SevenZipErrCodes.NoError;
            foreach (var file in directoryInfo.GetFiles())
            {
                res = Zip(file.FullName, archive, level);
                // The first non-success result other than Warning sticks. A Warning can later be
                // replaced by a worse code.
                if (result == SevenZipErrCodes.NoError || result == SevenZipErrCodes.Warning)
                {
                    if (res != SevenZipErrCodes.NoError)
                        result = res;
                }
            }

            foreach (var dir in directoryInfo.GetDirectories())
            {
                res = Zip(dir.FullName, archive, level);
                if (result == SevenZipErrCodes.NoError || result == SevenZipErrCodes.Warning)
                {
                    if (res != SevenZipErrCodes.NoError)
                        result = res;
                }
            }

            log.DebugFormat("ZIP content finished. Return code: {0}", result);
            return result;
        }

        #endregion

        #region DECOMPRESSION

        /// <summary>
        /// Unzip archive.
        /// </summary>
        /// <param name="archive">Archive to unzip</param>
        /// <param name="extractDir">Directory to unzip to</param>
        /// <param name="type">Type of archive to unzip. For single file archives. Default = '*'.</param>
        public static SevenZipErrCodes UnZip(string archive, string extractDir, UnZipFormat type = UnZipFormat.Default, string workDir = null)
        {
            log.DebugFormat("UNZIP. Archive: '{0}'. ExtractDir: '{1}'. ArchiveType: {2}", archive, extractDir, type);

            // Callers may pass a working directory. Otherwise the 7z.exe folder is used, which
            // makes relative paths resolve there.
            var workDirectoryPath = workDir ?? ZlpPathHelper.GetDirectoryPathNameFromFilePath(SevenZipPath);
            log.DebugFormat("WORKING Directory PATH: '{0}'", workDirectoryPath);

            var startInfo = new ProcessStartInfo(SevenZipPath, UnZipArguments(archive, extractDir, type))
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                WorkingDirectory= workDirectoryPath

            };

            var process = Process.Start(startInfo);
            process.WaitForExit();


            var result = Enum.IsDefined(typeof(SevenZipErrCodes), process.ExitCode)
                             ? (SevenZipErrCodes)process.ExitCode
                             : SevenZipErrCodes.UnknownExitCode;

            log.DebugFormat("UNZIP. Archive: '{0}'. ExtractDir: '{1}'. ArchiveType: {2}", archive, extractDir, type);
            return result;
        }

        /// <summary>
        /// Unzip specified file.
        /// </summary>
        /// <param name="archive">Archive to unzip</param>
        /// <param name="fileName">Mask of files to unzip. Defult = '*.*'.</param>
        /// <param name="extractDir">Directory to unzip to</param>
        /// <param name="type">Type of archive to unzip. For single file archives. Default = '*'.</param>
        public static SevenZipErrCodes UnZipSingleFile(string archive, string fileName, string extractDir,
            UnZipFormat type = UnZipFormat.Default)
        {
            // No working directory is set here, so relative paths resolve against the current
            // process directory.
            var startInfo = new ProcessStartInfo(SevenZipPath, UnZipSingleFileArguments(archive, fileName, extractDir, type))
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };

            var process = Process.Start(startInfo);
            process.WaitForExit();

            if (!Enum.IsDefined(typeof(SevenZipErrCodes), process.ExitCode))
                return SevenZipErrCodes.UnknownExitCode;

            return (SevenZipErrCodes)process.ExitCode;
        }
        #endregion

        #region UTILS

        /// <summary>
        /// 7z UnZip arguments.
        /// </summary>
        /// <param name="archive">Archive to unzip</param>
        /// <param name="extractDir">Directory to unzip to</param>
        /// <param name="type">Type of archive to unzip. For single file archives. Default = '*'.</param>
        /// <returns>The string representing 7z arguments</returns>
        private static string UnZipArguments(string archive, string extractDir, UnZipFormat type = UnZipFormat.Default)
        {
            // "x" extracts with full paths. -y answers every prompt with yes, which overwrites
            // existing files.
            var result = "x \"" + StripQuotes(archive) + "\" -o\"" + StripQuotes(extractDir) + "\" -y";

            if (type != UnZipFormat.Default)
                result += " -t" + GetArchiveExtension(type);

            log.DebugFormat("UNZIP arguments: '{0}'", result);
            return result;
        }

        /// <summary>
        /// 7z UnZip arguments.
        /// </summary>
        /// <param name="archive">Archive to unzip</param>
        /// <param name="fileName">Mask of files to unzip. Defult = '*.*'.</param>
        /// <param name="extractDir">Directory to unzip to</param>
        /// <param name="type">Type of archive to unzip. For single file archives. Default = '*'.</param>
        /// <returns>The string representing 7z arguments</returns>
        private static string UnZipSingleFileArguments(string archive, string fileName, string extractDir, UnZipFormat type = UnZipFormat.Default)
        {
            // "e" extracts matching files flat, without their folders.
            var result = "e \"" + StripQuotes(archive) + "\" \"" + StripQuotes(fileName) + "\" -o\"" + StripQuotes(extractDir) + "\" -y";

            if (type != UnZipFormat.Default)
                result += " -t" + GetArchiveExtension(type);

            log.DebugFormat("UNZIP arguments: '{0}'", result);
            return result;
        }

        /// <summary>
        /// 7z Zip arguments.
        /// </summary>
        /// <param name="source">Source directory</param>
        /// <param name="archive">Archive to zip to</param>
        /// <param name="level">Level of compressions</param>
        /// <returns>The string representing 7z arguments</returns>
        private static string ZipArguments(string source, string archive, CompressionLevel level = CompressionLevel.Fastest)
        {
            // Always writes zip format. -mx takes the level value, -stl sets the archive time from
            // the newest file, and -mcu=on stores names as UTF-8.
            var result = "a \"" + StripQuotes(archive) + "\" -tzip -mx" + ((int)level).ToString(NumberFormatInfo.InvariantInfo) + " -stl -mcu=on \"" + StripQuotes(source) + "\"";

            log.DebugFormat("UNZIP arguments: '{0}'", result);
            return result;
        }

        /// <summary>
        /// Removes double quotes so that a value can't break out of its quoted argument.
        /// </summary>
        /// <param name="value">Argument value</param>
        /// <returns>Value without double quotes</returns>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Returns 7zip archive extension corresponding to 7zip file format.
        /// </summary>
        /// <param name="type">Archive file format.</param>
        /// <returns>Archive extension</returns>
        private static string GetArchiveExtension(UnZipFormat type)
        {
            // TopLevel and any unlisted value both map to "*".
            switch (type)
            {
                case UnZipFormat.TopLevel:
                    return "*";
                case UnZipFormat._7Z:
                    return "7z";
                case UnZipFormat.Zip:
                    return "zip";
                case UnZipFormat.Cab:
                    return "cab";
                case UnZipFormat.Rar:
                    return "rar";
            }

            return "*";
        }

        #endregion

        #region INNER TYPES

        #region ENUMS

        /// <summary>
        /// Compression level according to 7zip documentation. Does not effect zip files.
        /// </summary>
        public enum CompressionLevel
        {
            /// <summary>
            /// None (Copying) 	mx0 	m=Copy
            /// </summary>
            Copy = 0,
            /// <summary>
            ///  Fastest	mx1 	m=LZMA:d=64k:fb=32
            /// </summary>
            Fastest = 1,
            ///<summary>
            /// Fast 	mx3 	m=LZMA:d=1m:fb=32:lc=0
            /// </summary>
            Fast = 3,
            ///<summary>
            /// Normal 	mx5 	m=LZMA:d=16m
            /// </summary>
            Normal = 5,
            ///<summary>
            /// Maximum 	mx7 	m=LZMA:d=32m
            /// </summary>
            Maximum = 7,
            ///<summary>
            /// Ultra 	mx9 	m=LZMA:d=64m:fb=64:mc=30
            /// </summary>
            Ultra = 9
        }

        /// <summary>
        /// 7Zip command line exit codes.
        /// </summary>
        public enum SevenZipErrCodes
        {
            /// <summary>
            /// File to archive doesn't exists
            /// </summary>
            FileNotExists = -2,
            /// <summary>
            /// ExitCode is not valid
            /// </summary>
            UnknownExitCode = -1,
            /// <summary>
            /// Successful operation.
            /// </summary>
            NoError = 0,
            /// <summary>
            /// Some files are locked and cannot be opened.
            /// </summary>
            Warning = 1,
            /// <summary>
            /// On may also get exit code 2 if there was an error parsing command line.
            /// </summary>
            Fatal = 2,
            /// <summary>
            /// Command line error.
            /// Also returned if Ctrl+C or Ctrl+Break was pressed or the console window was closed while 7-Zip was running.
            /// If the archive is being updated and 7-Zip was closed in this manner it will leave the archive corrupted.
            /// </summary>
            CMDError = 7,
            ///<summary>
            /// 7-Zip cannot work with archives because it has insufficient memory for archive operations.
            /// </summary>
            NotEnoughMemory = 8,
            ///<summary>
            /// 255 is 7-Zip's own exit code to indicate that the process was stopped by the user by sending CTRL+C.
            /// </summary>
            StoppedByUser = 255
        }

        /// <summary>
        /// Commonly supported (single stream) formats capable of being unzipped.
        /// </summary>
        public enum UnZipFormat
        {
            /// <summary>
            ///  '*' - Top format level will be used related to extension of source archive.
            /// </summary>
            Default = 0,
            /// <summary>
            ///'*' - Top format level will be used related to extension of source archive.
            /// </summary>
            TopLevel = 1,
            /// <summary>
            /// '7z' - 7-zip file format
            /// </summary>
            _7Z = 2,
            /// <summary>
            /// 'zip' - Zip file format
            /// </summary>
            Zip = 3,
            /// <summary>
            /// 'cab' - Cabinet file format
            /// </summary>
            Cab = 4,
            /// <summary>
            /// 'rar' - Roshal Archive File Format
            /// </summary>
            Rar = 5,
        }

        #endregion

        #endregion
    }
}
