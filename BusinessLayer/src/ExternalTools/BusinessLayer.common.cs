using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Win32.SafeHandles;
using ZetaLongPaths;
using Native = ZetaLongPaths.Native;
using BusinessLayer.Configurations;
using log4net;
using System.Reflection;
using Tordadex.MsiEditor;
namespace BusinessLayer.ExternalTools
{
    /// <summary>
    /// Single instance. The executable is looked up once, when the type is first used.
    /// </summary>
    public class ICMCreatorTool
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static ICMCreatorTool _instance = new ICMCreatorTool();
        private readonly string _exePath;
        
        private ICMCreatorTool()
        {
            try
            {
                Log.Info("---> The begining of Docu Generator Tool constructor");
                // Trimming the trailing backslash makes the helper return the parent of the base
                // directory. For example, "C:\App\bin\" becomes "C:\App", then
                // "C:\App\<dir>\<exe>".
                string exePath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')),
                                                 GeneralConfiguration.DocuGeneratorDirName, GeneralConfiguration.DocuGeneratorExe);
                Log.InfoFormat("Docu Generator path: \"{0}\"", exePath);
                if (ZlpIOHelper.FileExists(exePath))
                {
                    // _exePath stays null when the file is missing or the lookup throws, and
                    // IsAvailible then reports false.
                    _exePath = exePath;
                }
                Log.Info("---> The ending of Docu Generator Tool constructor");
                
            }
            catch (Exception ex)
            {
                Log.Error("Error in found Docu Generator executable file. " + ex.Message, ex);
            }
        }

        public bool IsAvailible
        {
            // Only the construction-time result counts. The file is not checked again here.
            get { return !string.IsNullOrEmpty(_exePath); }
        }

        public void Start()
        {
            if (!IsAvailible) return;

            string flagFileName = GetFlagFileName();
            //Let's try to remove flag to stop recording, if it still on the disck
            if (!string.IsNullOrEmpty(flagFileName) && ZlpIOHelper.FileExists(flagFileName))
            {
                try
                {
                    //Flag stop
                    ZlpIOHelper.DeleteFile(flagFileName);
                }
                catch (Exception)
                {
                    Log.DebugFormat("Can not delete ICMCreator.exe stop flag '{0}'.", flagFileName);
                    //Nevermind - may be available
                }
            }
            Log.Debug("Attempting to start ICMCreator.exe tool.");
            // The flag path goes to the tool as /close. StopRecording creates that file to end the
            // recording, so a stale flag must be gone before start.
            Process p = PrepareProcess(flagFileName);
            p.Start();
        }

        public void StopRecording()
        {
            string flagFileName = GetFlagFileName();
            // Nothing is done when the flag already exists. A second stop request leaves it as it
            // is.
            if (!string.IsNullOrEmpty(flagFileName) && !ZlpIOHelper.FileExists(flagFileName))
            {
                try
                {
                    //Flag stop
                    SafeFileHandle fileHandle = ZlpIOHelper.CreateFileHandle(flagFileName, Native.CreationDisposition.CreateAlways, Native.FileAccess.GenericAll,
                         Native.FileShare.Read);
                    using (FileStream writer = new FileStream(fileHandle, System.IO.FileAccess.Write))
                    {
                        writer.Flush();
                        writer.Close();
                    }
                }
                catch (Exception)
                {
                    Log.DebugFormat("Can not create ICMCreator.exe stop flag '{0}'.", flagFileName);
                    //Nevermind - my be alooready killed (or just doen't exist) or not accessible
                }
            }
        }

        public static ICMCreatorTool Instance
        {
            get { return _instance; }
        }

        private Process PrepareProcess(string mutexName)
        {
            // Quotes around each value keep paths with spaces as one argument. The template is
            // passed as an empty quoted string.
            string arguments = "/record /noAutoOpen /template:\"\" /close:\"" + mutexName + "\"";
            string DocuFileName = GeneralConfiguration.DefaultDocuGeneratorFile;
            if (!string.IsNullOrEmpty(DocuFileName))
            {
                arguments = arguments + " /name:\"" + DocuFileName + "\"";
            }
            arguments = arguments + " /out:\"" + BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder + "\"";
            Process process = new Process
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

            return process;
        }

        private string GetFlagFileName()
        {
            // The flag lives in per-user storage, so each user has their own stop file.
            return GeneralConfiguration.PerUserStorage + "\\icmStop.lock";
        }}
}
