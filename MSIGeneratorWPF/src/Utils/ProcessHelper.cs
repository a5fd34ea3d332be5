/*
 * Opens Windows Explorer at a path. When the path names an existing file, Explorer opens with that
 * file selected.
 */
using System.Diagnostics;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Utils
{
    class ProcessHelper
    {
        public static void RunExplorerAt(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return;
            }
            // An empty file name means the location is treated as a folder.
            string file = ZlpPathHelper.GetFileNameFromFilePath(location);
            string path;
            if (string.IsNullOrEmpty(file))
            {
                file = string.Empty;
                path = location;
            }
            else
            {
                //Cut off file name from location
                int fileNameStartIndex = location.LastIndexOf('\\');
                if (fileNameStartIndex != -1)
                {
                    // Keeps the trailing backslash. Example: "dir\sub\a.txt" gives the path
                    // "dir\sub\" and the file "a.txt".
                    path = location.Substring(0, fileNameStartIndex + 1);
                }
                else
                {
                    // Without a backslash, the folder of the configured diff file location is used
                    // instead.
                    path = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) + "\\";
                }
            }

            // A name without an extension may be a folder. Example: "dir\data" gives the path
            // "dir\data", so Explorer can open it as a folder.
            if ((file == FileSystemHelper.GetFileNameWithoutExtension(location)))
                path = ZlpPathHelper.Combine(path, file);

            // Explorer is started only if the location or path exists; otherwise nothing happens.
            if ((ZlpIOHelper.DirectoryExists(location) || ZlpIOHelper.DirectoryExists(path)) || ZlpIOHelper.FileExists(location))
            {
                var startInfo = new Process();
                startInfo.StartInfo.FileName = "explorer.exe";
                var fileLocation = ZlpPathHelper.Combine(path, file);
                if (file != string.Empty && ZlpIOHelper.FileExists(fileLocation))
                {
                    // /select opens the folder with the file highlighted.
                    startInfo.StartInfo.Arguments = "/select," + fileLocation;
                }
                else
                {
                    startInfo.StartInfo.Arguments = path;
                }

                startInfo.Start();
                // Close releases this Process object's resources; Explorer keeps running.
                startInfo.Close();
            }
        }
    }
}
