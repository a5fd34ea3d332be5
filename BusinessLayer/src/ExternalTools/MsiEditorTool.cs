using System;
using System.Linq;
using BusinessLayer.Configurations;
using ZetaLongPaths;
using System.Diagnostics;
using BusinessLayer.Utils;
using BusinessLayer.Common;
using log4net;
using System.Reflection;

namespace BusinessLayer.ExternalTools
{
    /// <summary>
    /// Single instance. The executable path is resolved once, at type initialisation.
    /// </summary>
    public class MsiEditorTool
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static MsiEditorTool _instance = new MsiEditorTool();
        private readonly string _exePath;

        private MsiEditorTool()
        {
            try
            {
                // Same layout as the document generator: a folder beside the parent of the base
                // directory.
                string exePath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')),
                                                 GeneralConfiguration.MsiEditorDirName, GeneralConfiguration.MsiEditorExe);
                if (ZlpIOHelper.FileExists(exePath))
                {
                    _exePath = exePath;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in found Msi Editor executable file. " + ex.Message, ex);
            }
        }

        public bool IsAvailible
        {
            // Unlike the path check at construction, this looks the file up on every call.
            get { return (!string.IsNullOrEmpty(_exePath) && ZlpIOHelper.FileExists(_exePath)); }
        }

        public void Start(string packagePath)
        {
            if (!IsAvailible) return;

            Process p = PrepareProcess(packagePath);
            Log.Info(string.Format("Run MSI Editor from {0} for path {1}", _exePath, packagePath));
            p.Start();
        }

        /// <summary>
        /// Opens the package with its transform in the editor: the package, then the transform,
        /// on its command line. False when no editor is installed.
        /// </summary>
        public static bool StartEditor(string mstPath, string msiPath)
        {
            if (!Instance.IsAvailible) return false;

            Process p = Instance.PrepareProcess(msiPath);
            // The transform goes after the quoted package path. Both are quoted so spaces survive.
            p.StartInfo.Arguments += string.Format(" \"{0}\"", mstPath);
            Log.Info(string.Format("Run MSI Editor from {0} for path {1} with transform {2}", Instance._exePath, msiPath, mstPath));
            p.Start();
            return true;
        }

        public static MsiEditorTool Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The path is wrapped in quotes, so callers may append further quoted arguments.
        /// </summary>
        private Process PrepareProcess(string path)
        {
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = _exePath, 
                    Arguments = string.Format("\"{0}\"", path),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(_exePath)
                }

            };

            return process;
        }
    }
}
