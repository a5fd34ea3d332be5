/*
 * Declares Windows API functions for shell icons, process modules, registry access, command-line
 * parsing and short and long path names, and adds two helpers built on them. ShortcutIconGet asks
 * the shell for a .lnk file's system icon index, takes that icon from the system image list and
 * writes it to a file. GetDllMachineType reads the PE header of an executable image to report the
 * CPU architecture it targets.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32.SafeHandles;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace BusinessLayer.Common.Utils
{
    #region Win32 API
    public class Win32Api
    {
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);
        [DllImport("Shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShFileInfo psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("comctl32.dll", SetLastError = true)]
        public static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);

        /// <summary>
        /// These are the Machine values of a PE file header, as read by GetDllMachineType. A value
        /// not listed here is still cast and returned.
        /// </summary>
        public enum MachineType : ushort
        {
            IMAGE_FILE_MACHINE_UNKNOWN = 0x0,
            IMAGE_FILE_MACHINE_AM33 = 0x1d3,
            IMAGE_FILE_MACHINE_AMD64 = 0x8664,
            IMAGE_FILE_MACHINE_ARM = 0x1c0,
            IMAGE_FILE_MACHINE_EBC = 0xebc,
            IMAGE_FILE_MACHINE_I386 = 0x14c,
            IMAGE_FILE_MACHINE_IA64 = 0x200,
            IMAGE_FILE_MACHINE_M32R = 0x9041,
            IMAGE_FILE_MACHINE_MIPS16 = 0x266,
            IMAGE_FILE_MACHINE_MIPSFPU = 0x366,
            IMAGE_FILE_MACHINE_MIPSFPU16 = 0x466,
            IMAGE_FILE_MACHINE_POWERPC = 0x1f0,
            IMAGE_FILE_MACHINE_POWERPCFP = 0x1f1,
            IMAGE_FILE_MACHINE_R4000 = 0x166,
            IMAGE_FILE_MACHINE_SH3 = 0x1a2,
            IMAGE_FILE_MACHINE_SH3DSP = 0x1a3,
            IMAGE_FILE_MACHINE_SH4 = 0x1a6,
            IMAGE_FILE_MACHINE_SH5 = 0x1a8,
            IMAGE_FILE_MACHINE_THUMB = 0x1c2,
            IMAGE_FILE_MACHINE_WCEMIPSV2 = 0x169
        }

        /// <summary>
        /// With this flag, SHGetFileInfo returns the system image list handle and puts the icon's
        /// index in the structure's icon field.
        /// </summary>
        public const uint ShgfiSysiconindex = 0x000004000;    // get system icon index
        public const int IldTransparent = 1;
        public static bool ShortcutIconGet(string pSFullPathToLnkFile, string pSPathToSave)
        {

            // Only files with a .lnk extension, compared without regard to case, are handled.
            // Anything else returns false and leaves the target untouched.
            if (!ZlpPathHelper.GetExtension(pSFullPathToLnkFile).Equals(".lnk", StringComparison.CurrentCultureIgnoreCase))
                return false;

            ShFileInfo shfi;
            shfi = new ShFileInfo();
            IntPtr imageListHandle = SHGetFileInfo(pSFullPathToLnkFile, 0, ref shfi, (uint)Marshal.SizeOf(shfi), ShgfiSysiconindex);

            // The index is read from IiIcon. A zero icon handle means no icon could be extracted,
            // so false is returned before any file is written.
            IntPtr iconHandle = ImageList_GetIcon(imageListHandle, shfi.IiIcon.ToInt32(), IldTransparent);
            if (iconHandle == IntPtr.Zero)
                return false;

            Icon ic = Icon.FromHandle(iconHandle);
            if (ic != null)
            {
                // Any existing target file is deleted, then created anew, and the icon is saved
                // through a stream over that handle.
                if (ZlpIOHelper.FileExists(pSPathToSave))
                    ZlpIOHelper.DeleteFile(pSPathToSave);

                SafeFileHandle safeHandle = ZlpIOHelper.CreateFileHandle(pSPathToSave, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read | ZetaLongPaths.Native.FileShare.Write);


                using (FileStream fs = new FileStream(safeHandle, System.IO.FileAccess.Write))
                {                    
                    ic.Save(fs);
                    fs.Close();
                }

            }
            // The icon from ImageList_GetIcon is released with DestroyIcon, and true is returned
            // once that point is reached.
            DestroyIcon(iconHandle);

            return true;

        }
        /// <summary>
        /// Offset 0x3C of the DOS header holds the file offset of the PE signature, and the two
        /// bytes after the 4-byte signature are the Machine field. Reading 0x8664 there gives
        /// IMAGE_FILE_MACHINE_AMD64. Any failure, such as a missing or short file or a wrong
        /// signature, returns IMAGE_FILE_MACHINE_UNKNOWN.
        /// </summary>
        public static MachineType GetDllMachineType(string dllPath)
        {
            MachineType machineType = MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
            try
            {
                SafeFileHandle safeHandle = ZlpIOHelper.CreateFileHandle(dllPath, CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read);

                using (FileStream fs = new FileStream(safeHandle, System.IO.FileAccess.Read))
                {
                    BinaryReader br = new BinaryReader(fs);
                    fs.Seek(0x3c, SeekOrigin.Begin);
                    Int32 peOffset = br.ReadInt32();
                    fs.Seek(peOffset, SeekOrigin.Begin);
                    UInt32 peHead = br.ReadUInt32();
                    if (peHead != 0x00004550)
                    {
                        // "PE\0\0", little-endian
                        br.Close();
                        throw new Exception("Can't find PE header");
                    }
                    machineType = (MachineType)br.ReadUInt16();
                    br.Close();
                }
            }
            catch (Exception)
            {
                return machineType;
            }
            return machineType;
        }

        /// <summary>
        /// Fills lphModule with the process's module handles. cb is the array size in bytes, and
        /// lpcbNeeded receives the bytes needed for all modules.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]

        public static extern bool EnumProcessModules(IntPtr hProcess, [In][Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)] IntPtr[] lphModule, uint cb, [MarshalAs(UnmanagedType.U4)] out uint lpcbNeeded);



        /// <summary>
        /// Writes the full file path of a module into lpBaseName, up to nSize characters, and
        /// returns the length copied, or 0 on failure.
        /// </summary>
        [DllImport("psapi.dll", EntryPoint = "GetModuleFileNameEx")]

        public static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [Out] StringBuilder lpBaseName, [In][MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// The field order follows what SHGetFileInfo fills: icon handle, icon index, attributes,
        /// then fixed 260- and 80-character buffers for the display and type names.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
        public struct ShFileInfo
        {
            public IntPtr HiIcon;
            public IntPtr IiIcon;
            public uint DwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string SzDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string SzTypeName;
        }

        /// <summary>
        /// The result of a registry function that succeeded.
        /// </summary>
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Passing null data returns the required byte count in dataSize. A result of ERROR_SUCCESS
        /// means the call succeeded.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(UIntPtr hKey, string valueName, UInt32 reserved, out UInt32 type, byte[] data, ref UInt32 dataSize);
        /// <summary>
        /// A handle opened here stays valid until it is passed to RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);
        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Splits a command line into arguments, with their count in pNumArgs. The returned array
        /// is a single allocation to be freed with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out Int32 pNumArgs);

        /// <summary>
        /// Returns the length of the converted path. If the buffer is too small, it returns the
        /// size needed, terminator included, and it returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetLongPathName([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] System.Text.StringBuilder longPath, int longPathLength);

        /// <summary>
        /// Same return rules as GetLongPathName, producing the 8.3 form when the volume provides
        /// one.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] System.Text.StringBuilder shortPath, int shortPathLength);
    }
    #endregion
}
