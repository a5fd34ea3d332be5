/*
 * Declares P/Invoke entry points into msi.dll and one kernel32 function. Its one wrapper lets
 * callers pass an MSIDBOPEN value as the persist argument of MsiOpenDatabase. Functions that take
 * text use CharSet.Unicode with the W entry points, so strings cross as UTF-16. Every IntPtr
 * handle these functions return must be released with MsiCloseHandle. Text comes back through
 * StringBuilder buffers whose size travels in an in/out character count, and the two structs
 * mirror the native layouts field for field.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Tordadex.MsiEditor.Common;

namespace MSILayer
{
    /// <summary>
    /// The msi.dll functions the program calls (the Unicode entry points). Handles are IntPtr.
    /// </summary>
    public static class MSIAPI
    {
        /// <summary>
        /// Used by every import except GetLongPathName.
        /// </summary>
        private const string MsiDll = "msi.dll";

        /// <summary>
        /// Releases any handle: database, view, record, summary information or package session.
        /// </summary>
        [DllImport(MsiDll, EntryPoint = "MsiCloseHandle")]
        public static extern MSIERROR MsiCloseHandle(IntPtr hAny);

        /// <summary>
        /// The native persist argument is a string pointer that also accepts the MSIDBOPEN
        /// constants as small integer values, hence IntPtr instead of string.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiOpenDatabaseW")]
        private static extern MSIERROR MsiOpenDatabase(string szDatabasePath, IntPtr szPersist, out IntPtr phDatabase);

        /// <summary>
        /// Opens a database in one of the MSIDBOPEN modes, which msi.dll takes in place of the
        /// persist path.
        /// </summary>
        public static MSIERROR MsiOpenDatabase(string szDatabasePath, MSIDBOPEN persist, out IntPtr phDatabase)
        {
            // MSIDBOPEN_CREATE, 3, becomes the pointer value 3.
            return MsiOpenDatabase(szDatabasePath, new IntPtr((int)persist), out phDatabase);
        }

        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseOpenViewW")]
        public static extern MSIERROR MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr phView);

        [DllImport(MsiDll, EntryPoint = "MsiViewExecute")]
        public static extern MSIERROR MsiViewExecute(IntPtr hView, IntPtr hRecord);

        /// <summary>
        /// Each call gives a new record handle for the next row; ERROR_NO_MORE_ITEMS marks the end.
        /// </summary>
        [DllImport(MsiDll, EntryPoint = "MsiViewFetch")]
        public static extern MSIERROR MsiViewFetch(IntPtr hView, ref IntPtr phRecord);

        [DllImport(MsiDll, EntryPoint = "MsiViewClose")]
        public static extern MSIERROR MsiViewClose(IntPtr hView);

        /// <summary>
        /// eColumnInfo 0 asks for the column names and 1 for the type strings.
        /// </summary>
        [DllImport(MsiDll, EntryPoint = "MsiViewGetColumnInfo")]
        public static extern MSIERROR MsiViewGetColumnInfo(IntPtr hView, int eColumnInfo, out IntPtr phRecord);

        [DllImport(MsiDll, EntryPoint = "MsiDatabaseCommit")]
        public static extern MSIERROR MsiDatabaseCommit(IntPtr hDatabase);

        /// <summary>
        /// Returns an MSICONDITION value, not an MSIERROR: 1 for a stored table, 0 for a temporary
        /// one, 2 when there is no such table and 3 on error.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseIsTablePersistentW")]
        public static extern int MsiDatabaseIsTablePersistent(IntPtr hDatabase, string szTableName);

        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseGetPrimaryKeysW")]
        public static extern MSIERROR MsiDatabaseGetPrimaryKeys(IntPtr hDatabase, string szTableName, out IntPtr phRecord);

        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseApplyTransformW")]
        public static extern MSIERROR MsiDatabaseApplyTransform(IntPtr hDatabase, string szTransformFile, int iErrorConditions);

        /// <summary>
        /// Both reserved arguments must be 0.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseGenerateTransformW")]
        public static extern MSIERROR MsiDatabaseGenerateTransform(IntPtr hDatabase, IntPtr hDatabaseReference, string szTransformFile, int iReserved1, int iReserved2);

        /// <summary>
        /// Writes the error and validation flags into the summary information of the transform
        /// file.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiCreateTransformSummaryInfoW")]
        public static extern MSIERROR MsiCreateTransformSummaryInfo(IntPtr hDatabase, IntPtr hDatabaseReference, string szTransformFile, MsiTransformError iErrorConditions, MsiTransformValidate iValidation);

        /// <summary>
        /// Returns an MSIDBSTATE value: 0 for read state, 1 for write state and -1 for an invalid
        /// handle.
        /// </summary>
        [DllImport(MsiDll, EntryPoint = "MsiGetDatabaseState")]
        public static extern int MsiGetDatabaseState(IntPtr hDatabase);

        /// <summary>
        /// Returns the record handle itself, or zero on failure.
        /// </summary>
        [DllImport(MsiDll, EntryPoint = "MsiCreateRecord")]
        public static extern IntPtr MsiCreateRecord(uint cParams);

        [DllImport(MsiDll, EntryPoint = "MsiRecordGetFieldCount")]
        public static extern uint MsiRecordGetFieldCount(IntPtr hRecord);

        /// <summary>
        /// bool marshals as a four-byte Win32 BOOL by default, which matches the native return.
        /// </summary>
        [DllImport(MsiDll, EntryPoint = "MsiRecordIsNull")]
        public static extern bool MsiRecordIsNull(IntPtr hRecord, uint iField);

        [DllImport(MsiDll, EntryPoint = "MsiRecordGetInteger")]
        public static extern int MsiRecordGetInteger(IntPtr hRecord, uint iField);

        /// <summary>
        /// pcchValueBuf carries the buffer size in characters on the way in and the string length,
        /// without its terminator, on the way out.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiRecordGetStringW")]
        public static extern MSIERROR MsiRecordGetString(IntPtr hRecord, uint iField, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport(MsiDll, EntryPoint = "MsiRecordSetInteger")]
        public static extern MSIERROR MsiRecordSetInteger(IntPtr hRecord, uint iField, int iValue);

        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiRecordSetStringW")]
        public static extern MSIERROR MsiRecordSetString(IntPtr hRecord, uint iField, string szValue);

        /// <summary>
        /// Reads the named file into the stream field.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiRecordSetStreamW")]
        public static extern MSIERROR MsiRecordSetStream(IntPtr hRecord, uint iField, string szFilePath);

        /// <summary>
        /// szDatabasePath is null when hDatabase is given; uiUpdateCount is the most properties the
        /// handle may change, with 0 for reading only.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiGetSummaryInformationW")]
        public static extern MSIERROR MsiGetSummaryInformation(IntPtr hDatabase, string szDatabasePath, uint uiUpdateCount, ref IntPtr phSummaryInfo);

        /// <summary>
        /// puiDataType reports which of piValue, pftValue or szValueBuf received the value.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiSummaryInfoGetPropertyW")]
        public static extern MSIERROR MsiSummaryInfoGetProperty(IntPtr hSummaryInfo, StandardSummaryProperty uiProperty, ref PropertyDataTypes puiDataType, ref int piValue, ref FILETIME pftValue, StringBuilder szValueBuf, ref uint pcchValueBuf);

        /// <summary>
        /// Only the argument that matches uiDataType is used, so the others may be 0, an empty
        /// FILETIME or null.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiSummaryInfoSetPropertyW")]
        public static extern MSIERROR MsiSummaryInfoSetProperty(IntPtr hSummaryInfo, StandardSummaryProperty uiProperty, PropertyDataTypes uiDataType, int iValue, ref FILETIME pftValue, string szValue);

        [DllImport(MsiDll, EntryPoint = "MsiSummaryInfoPersist")]
        public static extern MSIERROR MsiSummaryInfoPersist(IntPtr hSummaryInfo);

        /// <summary>
        /// dwOptions must be 0.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiGetFileHashW")]
        public static extern MSIERROR MsiGetFileHash(string szFilePath, uint dwOptions, ref MSIFILEHASHINFO pHash);

        /// <summary>
        /// Returns an int code; each buffer must hold a 38-character GUID string and its
        /// terminator.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiGetShortcutTargetW")]
        public static extern int MsiGetShortcutTarget(string szShortcutTarget, StringBuilder szProductCode, StringBuilder szFeatureId, StringBuilder szComponentCode);

        /// <summary>
        /// Returns an install state rather than an error code; pcchBuf counts characters.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiGetComponentPathW")]
        public static extern InstallState MsiGetComponentPath(string szProduct, string szComponent, StringBuilder lpPathBuf, ref int pcchBuf);

        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfoW")]
        public static extern MSIERROR MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        /// <summary>
        /// hProduct is an install session that must also be released with MsiCloseHandle.
        /// </summary>
        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiOpenPackageW")]
        public static extern MSIERROR MsiOpenPackage(string szPackagePath, out IntPtr hProduct);

        [DllImport(MsiDll, CharSet = CharSet.Unicode, EntryPoint = "MsiGetSourcePathW")]
        public static extern MSIERROR MsiGetSourcePath(IntPtr hInstall, string szFolder, StringBuilder szPathBuf, ref uint pcchPathBuf);

        /// <summary>
        /// Returns the length of the long path, the size needed when the buffer is too small, or 0
        /// on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetLongPathNameW")]
        public static extern uint GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, int cchBuffer);
    }

    /// <summary>
    /// File hash as MsiGetFileHash returns it; dwFileHashInfoSize must be the size of the structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSIFILEHASHINFO
    {
        /// <summary>
        /// Must be set to the struct size, 20 bytes for five uints, before MsiGetFileHash is
        /// called.
        /// </summary>
        public uint dwFileHashInfoSize;
        /// <summary>
        /// The four dwords hold the 128-bit hash in order.
        /// </summary>
        public uint dwData1;
        public uint dwData2;
        public uint dwData3;
        public uint dwData4;
    }

    /// <summary>
    /// A time as 100-nanosecond intervals since 1601, split in two halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        /// <summary>
        /// Low 32 bits of the count.
        /// </summary>
        public uint dwLowDateTime;
        /// <summary>
        /// High 32 bits, shifted left by 32 when the halves are joined.
        /// </summary>
        public uint dwHighDateTime;
    }
}
