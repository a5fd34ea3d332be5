// Replacement for ZetaLongPaths.ZlpIOHelper (long-path file helpers): plain System.IO underneath.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public static class ZlpIOHelper
    {
        /// <summary>
        /// Mono's FileStream leaves a handle that it was given open when it is disposed, so under
        /// Mono the handles of <see cref="CreateFileHandle"/> share the file fully: a handle its
        /// caller is done with does not keep the file from being opened again.
        /// </summary>
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        public static bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public static bool DirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        public static void CreateDirectory(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);
        }

        public static void DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.SetAttributes(filePath, System.IO.FileAttributes.Normal);
                File.Delete(filePath);
            }
        }

        public static void DeleteDirectory(string directoryPath, bool recursive)
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive);
            }
        }

        public static void CopyFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting)
        {
            File.Copy(sourceFilePath, destinationFilePath, overwriteExisting);
        }

        public static void MoveFile(string sourceFilePath, string destinationFilePath)
        {
            File.Move(sourceFilePath, destinationFilePath);
        }

        public static void MoveDirectory(string sourceFolderPath, string destinationFolderPath)
        {
            Directory.Move(sourceFolderPath, destinationFolderPath);
        }

        public static ZlpFileInfo[] GetFiles(string directoryPath)
        {
            return GetFiles(directoryPath, "*");
        }

        public static ZlpFileInfo[] GetFiles(string directoryPath, string pattern)
        {
            return Directory.GetFiles(directoryPath, pattern).Select(f => new ZlpFileInfo(f)).ToArray();
        }

        public static ZlpDirectoryInfo[] GetDirectories(string directoryPath)
        {
            return Directory.GetDirectories(directoryPath).Select(d => new ZlpDirectoryInfo(d)).ToArray();
        }

        public static Native.FileAttributes GetFileAttributes(string filePath)
        {
            return (Native.FileAttributes)File.GetAttributes(filePath);
        }

        public static void SetFileAttributes(string filePath, Native.FileAttributes attributes)
        {
            File.SetAttributes(filePath, (System.IO.FileAttributes)attributes);
        }

        public static DateTime GetFileLastWriteTime(string filePath)
        {
            return File.GetLastWriteTime(filePath);
        }

        public static void SetFileLastWriteTime(string filePath, DateTime date)
        {
            File.SetLastWriteTime(filePath, date);
        }

        public static DateTime GetFileCreationTime(string filePath)
        {
            return File.GetCreationTime(filePath);
        }

        public static void SetFileCreationTime(string filePath, DateTime date)
        {
            File.SetCreationTime(filePath, date);
        }

        public static DateTime GetFileLastAccessTime(string filePath)
        {
            return File.GetLastAccessTime(filePath);
        }

        public static void SetFileLastAccessTime(string filePath, DateTime date)
        {
            File.SetLastAccessTime(filePath, date);
        }

        public static string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public static string ReadAllText(string path, Encoding encoding)
        {
            return File.ReadAllText(path, encoding);
        }

        public static byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public static void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        public static void WriteAllText(string path, string contents, Encoding encoding)
        {
            File.WriteAllText(path, contents, encoding);
        }

        /// <summary>
        /// Opens the file and hands its handle to the caller, who wraps it in a FileStream and closes it.
        /// </summary>
        public static SafeFileHandle CreateFileHandle(
            string filePath,
            Native.CreationDisposition creationDisposition,
            Native.FileAccess fileAccess,
            Native.FileShare fileShare)
        {
            // Under Mono, fileShare is ignored and the file is shared for read, write and delete,
            // whereas the library passes fileShare to CreateFile.
            var share = IsMono ? System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete : (System.IO.FileShare)fileShare;
            var stream = new FileStream(filePath, ToMode(creationDisposition), ToAccess(fileAccess), share);
            var handle = stream.SafeFileHandle;
            GC.SuppressFinalize(stream);
            return handle;
        }

        private static FileMode ToMode(Native.CreationDisposition creationDisposition)
        {
            switch (creationDisposition)
            {
                case Native.CreationDisposition.CreateNew:
                    return FileMode.CreateNew;
                case Native.CreationDisposition.CreateAlways:
                    return FileMode.Create;
                case Native.CreationDisposition.OpenAlways:
                    return FileMode.OpenOrCreate;
                case Native.CreationDisposition.TruncateExisting:
                    return FileMode.Truncate;
                default:
                    return FileMode.Open;
            }
        }

        /// <summary>
        /// Only GenericAll, GenericRead and GenericWrite count here: any other mask opens the file
        /// for reading, whereas the library passes the access mask to CreateFile unchanged.
        /// </summary>
        private static System.IO.FileAccess ToAccess(Native.FileAccess fileAccess)
        {
            if ((fileAccess & Native.FileAccess.GenericAll) != 0
                || (fileAccess & (Native.FileAccess.GenericRead | Native.FileAccess.GenericWrite))
                    == (Native.FileAccess.GenericRead | Native.FileAccess.GenericWrite))
            {
                return System.IO.FileAccess.ReadWrite;
            }

            return (fileAccess & Native.FileAccess.GenericWrite) != 0 ? System.IO.FileAccess.Write : System.IO.FileAccess.Read;
        }
    }
}
