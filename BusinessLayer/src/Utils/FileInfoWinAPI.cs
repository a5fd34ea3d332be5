using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Reads the version resource of a file, in the form the File table of a package stores it;
    /// the languages come through version.dll.
    /// </summary>
    public static class FileInfoWinAPI
    {
        [DllImport("version.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetFileVersionInfoSize(string lptstrFilename, out int lpdwHandle);

        [DllImport("version.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetFileVersionInfo(string lptstrFilename, int dwHandle, int dwLen, byte[] lpData);

        [DllImport("version.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool VerQueryValue(IntPtr pBlock, string lpSubBlock, out IntPtr lplpBuffer, out int puLen);

        /// <summary>
        /// The binary file version (the fixed part of the version resource) as
        /// "major.minor.build.revision", such as "6.1.7601.17514", or an empty string for a file
        /// without a version resource, a missing file or a null path.
        /// </summary>
        public static string GetFileVersion(string path)
        {
            if (string.IsNullOrEmpty(path) || !ZlpIOHelper.FileExists(path))
            {
                return string.Empty;
            }

            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0 &&
                string.IsNullOrEmpty(info.FileVersion))
            {
                return string.Empty;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}",
                                 info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// The languages of the version resource as decimal LCIDs separated by commas, such as
        /// "1033" or "1033,1049", or an empty string for a file without them, a missing file, a
        /// null path or a system without version.dll.
        /// </summary>
        public static string GetFileLanguageLCIDString(string path)
        {
            byte[] data = ReadVersionInfo(path);
            if (data == null)
            {
                return string.Empty;
            }

            GCHandle block = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                IntPtr buffer;
                int length;
                if (!VerQueryValue(block.AddrOfPinnedObject(), "\\VarFileInfo\\Translation", out buffer, out length))
                {
                    return string.Empty;
                }

                // The translation table holds pairs of a language id and a code page, two bytes
                // each.
                var languages = new List<string>();
                for (int offset = 0; offset + 4 <= length; offset += 4)
                {
                    string language = ((ushort)Marshal.ReadInt16(buffer, offset)).ToString(CultureInfo.InvariantCulture);
                    if (!languages.Contains(language))
                    {
                        languages.Add(language);
                    }
                }
                return string.Join(",", languages);
            }
            finally
            {
                block.Free();
            }
        }

        /// <summary>
        /// The version resource block of the file, or null when it has none or version.dll is not
        /// there (Mono outside Windows).
        /// </summary>
        private static byte[] ReadVersionInfo(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            int handle;
            int size;
            try
            {
                size = GetFileVersionInfoSize(path, out handle);
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            if (size <= 0)
            {
                return null;
            }

            var data = new byte[size];
            return GetFileVersionInfo(path, handle, size, data) ? data : null;
        }
    }
}
