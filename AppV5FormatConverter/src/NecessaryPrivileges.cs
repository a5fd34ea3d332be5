/*
 * Enables two privileges in the current process token through Win32 calls. Configure opens the
 * token, then for each privilege looks up its identifier by name and enables it with a one-entry
 * TokenPrivileges block. Because the adjust call can report success while assigning nothing, the
 * last error is checked afterwards. The token handle is closed on every exit, including when an
 * exception is thrown. Every failing Win32 call becomes a Win32Exception carrying the last error
 * code.
 */
namespace AppV5FormatConverter
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// The privileges the Sequencer needs to save and load the package's registry hive.
    /// </summary>
    public static class NecessaryPrivileges
    {
        private const uint SePrivilegeEnabled = 0x00000002;
        private const uint TokenAdjustPrivileges = 0x0020;
        private const uint TokenQuery = 0x0008;
        private const int ErrorNotAllAssigned = 1300;

        /// <summary>
        /// Enabled in this order; a failure on the first throws before the second is attempted.
        /// </summary>
        private static readonly string[] Privileges = { "SeBackupPrivilege", "SeRestorePrivilege" };

        /// <summary>
        /// Enables the backup and restore privileges in the token of this process. A privilege
        /// that the user does not hold throws a SecurityException. Token privileges exist only on
        /// Windows; elsewhere (Mono) there is nothing to enable.
        /// </summary>
        public static void Configure()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            IntPtr token;
            // Adjust access is what AdjustTokenPrivileges needs on this handle.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAdjustPrivileges | TokenQuery, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                foreach (string privilege in Privileges)
                {
                    // One entry per call, so error 1300 can be checked for each privilege
                    // separately.
                    TokenPrivileges tokenPrivileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = SePrivilegeEnabled };
                    if (!LookupPrivilegeValue(null, privilege, out tokenPrivileges.Luid))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    // Zero buffer length and null pointers mean the previous state is not
                    // returned.
                    if (!AdjustTokenPrivileges(token, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    // AdjustTokenPrivileges succeeds even when the token lacks the privilege.
                    if (Marshal.GetLastWin32Error() == ErrorNotAllAssigned)
                    {
                        throw new SecurityException(string.Format("The privilege {0} is not held.", privilege));
                    }
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Pack = 4 puts Luid at offset 4, right after the count, matching the native layout of a
        /// single entry; default packing would align the long at offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public int PrivilegeCount;
            /// <summary>
            /// The two 32-bit parts of the native identifier, read as one 64-bit value.
            /// </summary>
            public long Luid;
            public uint Attributes;
        }
    }
}
