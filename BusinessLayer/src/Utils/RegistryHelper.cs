using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Helper for control msi logging subkey.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Msi logging registry subkey.
        /// </summary>
        private const string MsiLoggingRegKey = @"SOFTWARE\Policies\Microsoft\Windows\Installer";

        /// <summary>
        /// Logging original values.
        /// </summary>
        private static string originalMsiLoggingValue;

        /// <summary>
        /// If it's is <c>true</c> - logging value already changed.
        /// </summary>
        private static bool isMsiLoggingEnabled;
       
        /// <summary>
        /// If it's is <c>true</c> - logging value already existed.
        /// </summary>
        private static bool isMsiLoggingExists;

        /// <summary>
        /// Turn on msi logging: This method try to modify Windows Loggins values. 
        /// </summary>
        public static bool EnableMsiLogging()
        {
            // Repeat calls are no-ops until the next disable, so the original value is captured
            // only once.
            if (isMsiLoggingEnabled)
                return true;

            try
            {
                var regkey = Registry.LocalMachine.OpenSubKey(MsiLoggingRegKey, true);
                // Records whether the policy key existed before, so that disable can delete a key
                // created here.
                isMsiLoggingExists = true;
                if (regkey == null)
                {
                    regkey = Registry.LocalMachine.CreateSubKey(MsiLoggingRegKey);
                    isMsiLoggingExists = false;
                }
                if (regkey != null)
                {
                    // Only string values are kept; a non-string value is treated as absent and
                    // gets deleted on restore.
                    originalMsiLoggingValue = regkey.GetValue("Logging") as string;
                    regkey.SetValue("Logging", "voicewarmup", RegistryValueKind.String);
                    isMsiLoggingEnabled = true;
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                isMsiLoggingEnabled = false;
                return false;
            }
            catch (SecurityException)
            {
                isMsiLoggingEnabled = false;
                return false;
            }
            catch (IOException)
            {
                isMsiLoggingEnabled = false;
                return false;
            }
            // Reached only if CreateSubKey returned null.
            isMsiLoggingEnabled = false;
            return false;
        }

        /// <summary>
        /// Turn off msi logging: If msi logging value already existed - restore old value, else - delete logging value from subkey. 
        /// </summary>
        public static void DisableMsiLogging()
        {
            // Does nothing unless this class enabled logging itself.
            if (!isMsiLoggingEnabled)
                return;
            var regkey = Registry.LocalMachine.OpenSubKey(MsiLoggingRegKey, true);
            if (regkey != null)
            {
                if (!isMsiLoggingExists)
                {
                    // Deletes the whole key tree, because the key did not exist before enabling.
                    Registry.LocalMachine.DeleteSubKeyTree(MsiLoggingRegKey);
                }
                else if (isMsiLoggingExists && originalMsiLoggingValue == null)
                {
                    regkey.DeleteValue("Logging");
                }
                else
                {
                    regkey.SetValue("Logging", originalMsiLoggingValue, RegistryValueKind.String);
                    originalMsiLoggingValue = null;
                }
                isMsiLoggingEnabled = false;
            }
        }
    }
}
