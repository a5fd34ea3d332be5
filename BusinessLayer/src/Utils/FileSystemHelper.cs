using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Utils;
using log4net;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// File and folder helpers that also work for paths longer than MAX_PATH.
    /// </summary>
    public static class FileSystemHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string LongPathPrefix = @"\\?\";

        /// <summary>
        /// The name of the file without its folder and without its last extension, as
        /// Path.GetFileNameWithoutExtension gives it, but without rejecting characters that are
        /// not valid in paths. For example, "C:\App\tool.v2.exe" gives "tool.v2". Null gives null.
        /// </summary>
        public static string GetFileNameWithoutExtension(string path)
        {
            if (path == null)
            {
                return null;
            }

            string fileName = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            int dot = fileName.LastIndexOf('.');
            return dot < 0 ? fileName : fileName.Substring(0, dot);
        }

        /// <summary>
        /// The 8.3 form of the path of an existing file or folder, for callers such as
        /// MsiOpenDatabase that cannot take long paths. A path longer than MAX_PATH is passed with
        /// the \\?\ prefix, which is taken off the result again. When no short form can be had,
        /// the path is returned as it is.
        /// </summary>
        public static string GetShortPathName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            string longPath = path.Length >= 260 && !path.StartsWith(LongPathPrefix) ? LongPathPrefix + path : path;
            var shortPath = new StringBuilder(longPath.Length + 1);
            int length;
            try
            {
                length = Win32Api.GetShortPathName(longPath, shortPath, shortPath.Capacity);
                if (length > shortPath.Capacity)
                {
                    // The buffer was too small, and the length needed was returned.
                    shortPath = new StringBuilder(length);
                    length = Win32Api.GetShortPathName(longPath, shortPath, shortPath.Capacity);
                }
            }
            catch (DllNotFoundException)
            {
                // No kernel32 (Mono outside Windows): there are no short names.
                return path;
            }
            catch (EntryPointNotFoundException)
            {
                return path;
            }
            if (length <= 0 || length > shortPath.Capacity)
            {
                return path;
            }

            string result = shortPath.ToString();
            return !path.StartsWith(LongPathPrefix) && result.StartsWith(LongPathPrefix)
                       ? result.Substring(LongPathPrefix.Length)
                       : result;
        }

        /// <summary>
        /// The current local time as "yyyyMMdd_HHmmss", such as "20240131_142501", for names of
        /// files that are made once per run.
        /// </summary>
        public static string GetTimeStampString()
        {
            return DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deletes the file if it exists, also when it is read-only.
        /// </summary>
        public static void DeletingFile(string filePath)
        {
            if (!ZlpIOHelper.FileExists(filePath))
            {
                return;
            }

            ZlpIOHelper.SetFileAttributes(filePath, ZetaLongPaths.Native.FileAttributes.Normal);
            ZlpIOHelper.DeleteFile(filePath);
        }

        /// <summary>
        /// Copies the files of the source folder that match the pattern into the destination
        /// folder, which is created when missing; subfolders are not copied. A file that is already
        /// in the destination is kept when skipExisting is set, else it is overwritten.
        /// </summary>
        public static void CopyFiles(string sourceFolder, string destinationFolder, bool skipExisting, string searchPattern = "*")
        {
            if (!ZlpIOHelper.DirectoryExists(destinationFolder))
            {
                ZlpIOHelper.CreateDirectory(destinationFolder);
            }

            foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(sourceFolder, searchPattern))
            {
                string destination = ZlpPathHelper.Combine(destinationFolder, file.Name);
                if (skipExisting && ZlpIOHelper.FileExists(destination))
                {
                    continue;
                }
                ZlpIOHelper.CopyFile(file.FullName, destination, true);
            }
        }

        /// <summary>
        /// Copies the cabinet files (*.cab) that lie beside the original package to the folder of
        /// its temporary copy, so that the copy can still be read with its external cabinets.
        /// Cabinets that are already there are kept. A cabinet that cannot be copied, for example
        /// because the installation still holds it, is logged and skipped.
        /// </summary>
        public static void CopyTempMsiCabs(string originalMsiPath, string tempMsiPath)
        {
            string sourceFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(originalMsiPath);
            string destinationFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(tempMsiPath);
            if (!ZlpIOHelper.DirectoryExists(sourceFolder) || !ZlpIOHelper.DirectoryExists(destinationFolder) ||
                string.Equals(ZlpPathHelper.GetFullPath(sourceFolder), ZlpPathHelper.GetFullPath(destinationFolder), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            foreach (ZlpFileInfo cab in ZlpIOHelper.GetFiles(sourceFolder, "*.cab"))
            {
                string destination = ZlpPathHelper.Combine(destinationFolder, cab.Name);
                if (ZlpIOHelper.FileExists(destination))
                {
                    continue;
                }
                try
                {
                    ZlpIOHelper.CopyFile(cab.FullName, destination, false);
                }
                catch (IOException exception)
                {
                    Log.WarnFormat("Cabinet '{0}' cannot be copied to '{1}': {2}", cab.FullName, destination, exception.Message);
                }
                catch (UnauthorizedAccessException exception)
                {
                    Log.WarnFormat("Cabinet '{0}' cannot be copied to '{1}': {2}", cab.FullName, destination, exception.Message);
                }
            }
        }

        /// <summary>
        /// A folder path that does not exist yet: the path itself, or the path with "_1", "_2"
        /// and so on appended.
        /// </summary>
        public static string GetNewUniqFolderName(string folderPath)
        {
            string path = folderPath.TrimEnd('\\');
            string result = path;
            for (int counter = 1; ZlpIOHelper.DirectoryExists(result) || ZlpIOHelper.FileExists(result); counter++)
            {
                result = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", path, counter);
            }
            return result;
        }

        /// <summary>
        /// Loads the XML file, which must exist, through a long-path handle. A DTD in the file is
        /// ignored and nothing outside the file is resolved.
        /// </summary>
        public static XDocument LoadXDocumentFromExistingFile(string filePath)
        {
            var fileInfo = new ZlpFileInfo(filePath);
            using (var fileStream = new FileStream(fileInfo.CreateHandle(ZetaLongPaths.Native.CreationDisposition.OpenExisting,
                                                                         ZetaLongPaths.Native.FileAccess.GenericRead,
                                                                         ZetaLongPaths.Native.FileShare.Read),
                                                   FileAccess.Read))
            {
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (var reader = XmlReader.Create(fileStream, readerSettings))
                {
                    return XDocument.Load(reader);
                }
            }
        }
    }
}
