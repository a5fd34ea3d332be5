using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BusinessLayer.Configurations;
using log4net;
using ZetaLongPaths;

namespace BusinessLayer.ExternalTools
{
    public class AppvTool
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static AppvTool _instance = new AppvTool();

        private readonly string _exePath;

        private AppvTool()
        {
            try
            {
                // Calculate AppVGenerator.exe file name
                string appvToolPath = ZlpPathHelper.Combine(
                    ZlpPathHelper.GetDirectoryPathNameFromFilePath(
                        AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')), 
                        GeneralConfiguration.AppvGeneratorDirName,
                        GeneralConfiguration.AppvGeneratorExe);

                // If appV File does not exists work without converter
                if (ZlpIOHelper.FileExists(appvToolPath))
                {
                    _exePath = appvToolPath;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in found App-V Generator executable file. " + ex.Message, ex);
            }
        }

        public bool IsAvailible
        {
            get
            {
                return !string.IsNullOrEmpty(_exePath);
            }
        }

        public void Start(string assetDir, string packageFolder, string packageName)
        {
            if (!IsAvailible)
            {
                return;
            }

            Process p = PrepareProcess(assetDir, packageFolder, packageName);
            p.Start();
        }

        public static AppvTool Instance
        {
            get
            {
                return _instance;
            }
        }

        private Process PrepareProcess(string appvAssetDir, string appvPackageFolder, string appvPackageName)
        {
            string arguments = string.Format("/diff:\"{0}\" /asset:\"{1}\"", GeneralConfiguration.DiffFileLocation, appvAssetDir);
            if (!string.IsNullOrEmpty(appvPackageFolder))
            {
                arguments += " /out:\"" + appvPackageFolder.TrimEnd('\\') + "\"";
            }

            if (!string.IsNullOrEmpty(appvPackageName))
            {
                arguments += " /name:\"" + appvPackageName.Replace("\"", "\\\"") + "\"";
            }

            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(_exePath);
            var str = fileInfo.FileVersion;
            var fileVersion = new Version(str);
            if (fileVersion > new Version("2.8.0.0"))
            {
                arguments += " /notclose";
            }

            var p = new Process
            {
                StartInfo =
                {
                    FileName = _exePath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(_exePath)
                }
            };
            return p;
        }
    }
}
