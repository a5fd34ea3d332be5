using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using Microsoft.Win32;
using PACE.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Helpers that the home screen, the capture screens and the command line share.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Ends a queued restart: releases the create-package mutex and deletes the
        /// "MsiGenStartup" RunOnce value under HKCU if it is there.
        /// </summary>
        public static void RemoveRunOnceKey()
        {
            if (GeneralConfiguration.CreatePackageMutex != null)
            {
                GeneralConfiguration.CreatePackageMutex.Close();
            }

            RegistryKey runOnceKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true);
            if (runOnceKey != null && runOnceKey.GetValueNames().Contains("MsiGenStartup"))
            {
                runOnceKey.DeleteValue("MsiGenStartup");
            }
        }

        /// <summary>
        /// Moves the path to the newest end of the recent-project list (LastTenSnaps, oldest
        /// first, at most ten existing files), updates the jump list and saves the settings.
        /// </summary>
        public static void SetNewestPathOfDiffFileOnTop(string fullPath)
        {
            string stored = GeneralConfiguration.LastTenSnaps ?? string.Empty;
            List<ZlpFileInfo> files = stored.Split(';').Where(ZlpIOHelper.FileExists).Select(path => new ZlpFileInfo(path)).ToList();

            ZlpFileInfo existing = files.FirstOrDefault(file => file.FullName == fullPath);
            if (existing != null)
            {
                files.Remove(existing);
            }
            files.Add(new ZlpFileInfo(fullPath));

            if (files.Count > 10)
            {
                files.RemoveRange(0, files.Count - 10);
            }

            GeneralConfiguration.LastTenSnaps = string.Join(";", files.Select(file => file.FullName));

            if (GeneralConfiguration.UpdateJumpList(Assembly.GetEntryAssembly().Location))
            {
                Logger.Log(LogLevel.Info, Messages.GetText("JumpListUpdated"));
            }
            else
            {
                Logger.Log(LogLevel.Error, Messages.GetText("JumpListError"));
            }

            GeneralConfiguration.SavePerUserConfig();
        }

        /// <summary>
        /// Returns the name itself when no folder of that name is in the directory, else the first
        /// free name_1, name_2, ...
        /// </summary>
        public static string DefaultNotExistingName(string directory, string name)
        {
            string result = name;
            int i = 1;
            while (ZlpIOHelper.DirectoryExists(ZlpPathHelper.Combine(directory, result)))
            {
                result = name + "_" + i.ToString(CultureInfo.InvariantCulture);
                ++i;
            }
            return result;
        }

        /// <summary>
        /// Deletes the file if it is there.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (ZlpIOHelper.FileExists(path))
            {
                ZlpIOHelper.DeleteFile(path);
            }
        }
    }
}
