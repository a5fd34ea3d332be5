/*
 * Packs a Windows Installer package's files into cabinets by writing makecab directive (.ddf)
 * files and running makecab.exe, and can also lay the same files out uncompressed in the package
 * folder tree. MakeFewCabs walks the File table in Sequence order and then the extracted
 * merge-module files. For each cabinet it calls FileListPrepare, writes the directive file, then
 * calls MakeCab, which calls CleanGarbage; a cabinet is closed when the file-count or size limit
 * is reached. The static _ddfFileName is set by FileListPrepare and read by MakeCab and
 * CleanGarbage, so FileListPrepare must run first. The static _processes snapshot must be taken
 * before GetFileProcesses reports which processes hold a locked file. A locked source is first
 * copied through a shared-read handle; failing that, the user gets a Retry/Cancel dialog, and
 * Cancel leaves an empty placeholder file in its place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using File = System.IO.File;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.MsmPool;
using MsmApply = BusinessLayer.MsmPool.MsmApply;
using BusinessLayer.Tables;
using BusinessLayer.Tables.FileSystem;
using DataLayer;
using log4net;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace BusinessLayer.Utils
{
    public class CABHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set to "filelist.ddf" by FileListPrepare; MakeCab passes it to makecab as "/f" and
        /// CleanGarbage deletes it, so it is null until FileListPrepare has run once.
        /// </summary>
        private static string _ddfFileName;
        /// <summary>
        /// Process snapshot taken at the start of MakeFewCabs and CreateFilesAndFolders;
        /// GetFileProcesses scans only this array, so processes started afterwards are never
        /// reported as holding a file.
        /// </summary>
        private static Process[] _processes;
        /// <summary>
        /// Accepts 1 to 255 characters drawn from ASCII letters, digits, space, backslash, colon,
        /// dot and the listed punctuation; a path with any other character (a non-Latin letter, a
        /// quote, a comma, '+', '%') or over 255 characters fails. Such a file is copied to a
        /// random temp name before it goes into the directive file; e.g. "C:\src\a b.txt" matches,
        /// "C:\src\a+b.txt" does not.
        /// </summary>
        private static readonly Regex rxIsLatinFileName = new Regex(@"^[a-zA-Z_\d \\:\.~!@#\$\^&\(\)\-=]{1,255}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public static string TempCabFolder
        {
            get
            {
                // Picks the base in this order: the snapshot folder, else the directory of
                // DiffFileLocation when Option is "2", else BaseDirectory\Packages. It is
                // recomputed on every get, so a configuration change between calls moves the
                // folder.
                var snapShotFolder = !string.IsNullOrEmpty(SnapshotConfiguration.SnapShotFolder)
                                         ? SnapshotConfiguration.SnapShotFolder
                                         : GeneralConfiguration.Option == "2" && !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
                                               ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation)
                                               : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
                return ZlpPathHelper.Combine(snapShotFolder, "FileListForCab");
            }
        }

        public static string TempMsmExtractFolder
        {
            get
            {
                // MakeFewCabs lists merge-module files from here by their extracted key, so
                // extraction must already have placed them under this folder.
                return ZlpPathHelper.Combine(TempCabFolder, "MSMContent");

            }
        }

        /// <summary>
        /// Written only by MakeCab on a non-zero makecab exit and never cleared on success, so it
        /// keeps the text of the most recent failure.
        /// </summary>
        public static string LastExceptionText { get; private set; }

        /// <summary>
        /// Describes one built cabinet: its file name, the Sequence value of the last file it
        /// holds, and the disk ID it was built for.
        /// </summary>
        public struct CabinetData
        {
            public CabinetData(string name, int sequnce, int diskId)
            {
                CabName = name;
                Sequence = sequnce;
                DiskId = diskId;
            }

            public string CabName;
            public int Sequence;
            public int DiskId;
        }

        /// <summary>
        /// Builds one or more cabinets from the File table and the extracted merge-module files. It
        /// returns false if any cabinet fails. "disk" enters as the first disk ID and
        /// leaves as the last one used. Every cabinet built, except a failed final one, is added to
        /// cabNames.
        /// </summary>
        public static bool MakeFewCabs(ref int disk, out List<CabinetData> cabNames)
        {
            // A fresh GUID subfolder per run holds copies of files that cannot be listed by their
            // own path (locked, unmatched names, empty files, long paths); the whole folder is
            // deleted at the end of the method.
            string tempFolder = ZlpPathHelper.Combine(TempCabFolder, System.Guid.NewGuid().ToString());
            if (!ZlpIOHelper.DirectoryExists(tempFolder))
                ZlpIOHelper.CreateDirectory(tempFolder);
            // Refreshes the snapshot that GetFileProcesses searches when a locked file is
            // reported.
            _processes = Process.GetProcesses();
            bool result = true;
            // The counter starts at 1 and is reset to 1, so with CabMaxFiles = 3 a cabinet closes
            // after two entries: count 1 → add, count 2 → add, count 3 → split before the third
            // file.
            ulong cabFilesCount = 1;
            // The size check happens before each file is added, so a cabinet can pass CabMaxSize
            // by up to one file: with a limit of 100 and sizes 60, 60, 10, the first cabinet holds
            // 120 and the 10 goes into the next one.
            ulong cabCabSize = 0;
            cabNames = new List<CabinetData>();
            // For a transform, numbering continues after the highest Sequence among untouched
            // rows; e.g. untouched rows ending at 40 give 41. Otherwise it starts at 1.
            int lastSequence = 1;
            if (DB.PackageType == PackageType.Mst)
            {
                if (DB.File.Any(item => item.Value.PersistAction == RecordAction.Not))
                {
                    lastSequence = DB.File.Values.Where(item => item.PersistAction == RecordAction.Not).Max(item => item.Sequence) + 1;
                }
            }

            // FileListPrepare must run before the directive file is opened: it deletes any old
            // filelist.ddf and sets _ddfFileName, which the path below depends on.
            string cabName = CabName(disk);
            FileListPrepare(disk.ToString(CultureInfo.InvariantCulture), cabName);
            string packagepath = CreatePackagePath();
            string PathOfDdfFile = ZlpPathHelper.Combine(packagepath, _ddfFileName);
            ZlpFileInfo ddfFile = new ZlpFileInfo(PathOfDdfFile);
            // FileListPrepare has just deleted the file, so OpenAlways creates it anew; other
            // handles may read it but not write it while this stream is open.
            FileStream ddfFileStream = new FileStream(ddfFile.CreateHandle(CreationDisposition.OpenAlways, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite);
            StreamWriter filelist = new StreamWriter(ddfFileStream, Encoding.Default);
            // The zero limits keep makecab from splitting on its own, so each directive file
            // yields one cabinet and this method decides where cabinets break.
            filelist.Write(String.Format(".OPTION EXPLICIT{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set CabinetName1={0}{1}", cabName, Environment.NewLine));
            filelist.Write(String.Format(".Set Cabinet=ON{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set Compress=ON{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set UniqueFiles=OFF{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set MaxCabinetSize=0{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set CabinetFileCountThreshold=0{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set MaxDiskSize=0{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set MaxDiskFileCount=0{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set FolderFileCountThreshold=0{0}", Environment.NewLine));
            filelist.Write(String.Format(".Set FolderSizeThreshold=0{0}", Environment.NewLine));
            // On Windows with a major version below 6, a date format is declared here and
            // FileLineForDdfFile adds /date and /time to each file line to match it.
            if (Environment.OSVersion.Version.Major < 6)
            {
                filelist.Write(String.Format(".Set InfDateFormat={0}{1}", "yyyy-mm-dd", Environment.NewLine));
            }
            // Ordering by Sequence makes lastSequence grow monotonically, so each cabinet covers a
            // contiguous sequence range.
            var files = from file in DB.File.Values
                        orderby file.Sequence
                        select file;
            foreach (FileRecord file in files)
            {
                // Rows that were not created or updated are neither listed nor counted.
                if (file.PersistAction != RecordAction.Create && file.PersistAction != RecordAction.Update)
                    continue;
                if (file.IsNotInCab)
                    continue;
                // A file larger than the cabinet size limit is copied uncompressed next to the MSI
                // and recorded in DB.Media; it adds nothing to the counters and does not advance
                // lastSequence.
                if (file.FileSize > (long)GeneralConfiguration.CabMaxSize) //handled file bigger than media max size
                {
                    Log.InfoFormat(Messages.GetText("FILES_COPY"), file.FileName.Long);

                    DB.Media.IsNotCompressedFile = true;

                    // The target is the MSI's directory joined with the file name taken from
                    // SetPath; an existing copy there is deleted before the overwrite.
                    var destFilepath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName) + "\\" +
                        ZlpPathHelper.GetFileNameFromFilePath(file.SetPath);
                    if (ZlpIOHelper.FileExists(destFilepath))
                    {
                        FileSystemHelper.DeletingFile(destFilepath);
                    }
                    ZlpIOHelper.CopyFile(file.CpPath, destFilepath, true);
                    DB.Media.filesNotCompressed.Add(file);
                }
                else
                {
                    // Closing a cabinet flushes and closes the current directive file, builds it,
                    // records it with the current lastSequence and disk, moves to the next disk ID
                    // and reopens a fresh directive file with the same header. A failed build only
                    // clears result; the cabinet is still recorded and packing goes on.
                    if (cabFilesCount >= GeneralConfiguration.CabMaxFiles || cabCabSize >= GeneralConfiguration.CabMaxSize)
                    {
                        filelist.Flush();
                        filelist.Close();
                        ddfFileStream.Close();
                        if (!MakeCab(cabName)) result = false;
                        cabNames.Add(new CabinetData(cabName, lastSequence, disk));
                        disk++;
                        cabFilesCount = 1;
                        cabCabSize = 0;
                        cabName = CabName(disk);
                        FileListPrepare(disk.ToString(CultureInfo.InvariantCulture), cabName);

                        // The path is unchanged because _ddfFileName is always "filelist.ddf" and
                        // the package path is the same, so the new directive file takes the place
                        // of the one FileListPrepare just deleted.
                        ZlpFileInfo tmpDdfFile = new ZlpFileInfo(PathOfDdfFile);
                        ddfFileStream = new FileStream(tmpDdfFile.CreateHandle(CreationDisposition.OpenAlways, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite);
                        filelist = new StreamWriter(ddfFileStream, Encoding.Default);
                        filelist.Write(String.Format(".OPTION EXPLICIT{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set CabinetName1={0}{1}", cabName, Environment.NewLine));
                        filelist.Write(String.Format(".Set Cabinet=ON{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set Compress=ON{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set UniqueFiles=OFF{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set MaxCabinetSize=0{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set CabinetFileCountThreshold=0{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set MaxDiskSize=0{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set MaxDiskFileCount=0{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set FolderFileCountThreshold=0{0}", Environment.NewLine));
                        filelist.Write(String.Format(".Set FolderSizeThreshold=0{0}", Environment.NewLine));
                        if (Environment.OSVersion.Version.Major < 6)
                        {
                            filelist.Write(String.Format(".Set InfDateFormat={0}{1}", "yyyy-mm-dd", Environment.NewLine));
                        }
                    }
                    // Zero-size rows go to the else branch, which lists an empty temp file instead
                    // of the source.
                    if (file.FileSize > 0)
                    {
                        string cp;
                        bool isPrepared = false;

                        // Tries, in order, listing the source path directly, copying it through a
                        // shared-read handle, and asking the user; only Retry repeats the loop and
                        // Cancel leaves isPrepared false.
                        do
                        {
                            // CpPath takes precedence and SetPath is the fallback, as everywhere
                            // else in this class.
                            cp = file.CpPath ?? file.SetPath;
                       
                            if (!file.IsLocked && rxIsLatinFileName.IsMatch(cp))
                            {
                                isPrepared = true;
                                break;
                            }

                            if (!ZlpIOHelper.DirectoryExists(tempFolder))
                                ZlpIOHelper.CreateDirectory(tempFolder);
                            // A new random name in the temp folder on every pass; MoveOfLockedFile
                            // copies the content here and leaves the source in place.
                            cp = ZlpPathHelper.Combine(tempFolder, Path.GetRandomFileName());

                            if (MoveOfLockedFile(file.CpPath ?? file.SetPath, cp))
                            {
                                isPrepared = true;
                                break;
                            }

                            // Lists processes from the snapshot that have a loaded module whose
                            // path matches this file, using the lowercased path.
                            ArrayList fileproc = GetFileProcesses(file.CpPath == null ? file.SetPath.ToLower() : file.CpPath.ToLower());

                            string fileproctxt = string.Empty;
                            if (fileproc.Count == 0)
                            {
                                fileproctxt = "<Undefined>";
                            } else
                            {
                                foreach (var fce in fileproc)
                                {
                                    if (!string.IsNullOrEmpty(fileproctxt))
                                    {
                                        fileproctxt += "; ";
                                    }
                                    fileproctxt += fce.ToString();
                                }
                            }

                            string msg_text = Messages.GetText("FILE_LOCKED");
                            string msgtext = string.Format(msg_text, file.CpPath ?? file.SetPath, fileproctxt);
                            // The resource text may contain the literal characters "~~\n", which
                            // are turned into real line breaks for the dialog.
                            msgtext = msgtext.Replace("~~\\n", "\r\n");
                            var lockmessageResult = MessageBox.Show(msgtext, "Locked file", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                            if (lockmessageResult!=DialogResult.Retry)
                            {
                                break;
                            }
                        } while (true);

                        // After Cancel, cp still points to the random temp path, which is created
                        // here as an empty file, so the cabinet gets an empty entry under the
                        // file's key and a warning is logged.
                        if (!isPrepared)
                        {
                            using (FileStream outcopy = new FileStream(ZlpIOHelper.CreateFileHandle(cp, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite))
                            {
                                outcopy.Close();
                            }
                            Log.WarnFormat(Messages.GetText("FILE_LOCKED_REPL"), file.CpPath ?? file.SetPath, cp);
                        }

                        // A path over 255 characters is copied to another random temp name and
                        // listed by that copy's short 8.3 form.
                        if (cp.Length > 255)
                        {
                            var tmpCp = ZlpPathHelper.Combine(tempFolder, Path.GetRandomFileName());
                            ZlpIOHelper.CopyFile(cp, tmpCp, true);
                            // The second field is the File table key, which becomes the name of
                            // the stream inside the cabinet, as Windows Installer requires.
                            filelist.Write(FileLineForDdfFile(FileSystemHelper.GetShortPathName(tmpCp), (string)file.File));
                            CheckFileDate(cp);
                        }
                        else
                        {
                            filelist.Write(FileLineForDdfFile(cp, (string)file.File));
                            // Dates earlier than 1900 on the listed file are replaced with the
                            // current time before makecab reads it.
                            CheckFileDate(cp);
                        }
                    }
                    else
                    {
                        // An empty temp file is listed in place of the source; a missing source
                        // only produces a warning and does not stop the build.
                        if (!ZlpIOHelper.DirectoryExists(tempFolder))
                            ZlpIOHelper.CreateDirectory(tempFolder);
                        string tmp = ZlpPathHelper.Combine(tempFolder, Path.GetRandomFileName());
                        if (!file.IsExists)
                        {
                            Log.WarnFormat("'{0}' - {1}", file.CpPath ?? file.SetPath, Messages.GetText("NON_SOURCE_FILE"));
                        }
                        using (FileStream outcopy = new FileStream(ZlpIOHelper.CreateFileHandle(tmp, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite))
                        {
                            outcopy.Close();
                        }
                        filelist.Write(FileLineForDdfFile(tmp, (string)file.File));
                        CheckFileDate(tmp);
                    }
                    // Every listed file, empty ones included, counts toward the limits and moves
                    // lastSequence to its own Sequence.
                    cabFilesCount++;
                    cabCabSize += (ulong)file.FileSize;
                    lastSequence = file.Sequence;
                }
            }
            // Holds the highest Sequence reached by File table rows before any merge-module files
            // are appended.
            DB.Media.LastNonMSMSequence = lastSequence;
            // Merge-module files come after all File table rows. Each adds 1 to lastSequence and
            // the file count but nothing to cabCabSize, so here a split is triggered by the count
            // or by size carried over from File rows.
            if (MsmApply.SelectedMsmItems.ExtractedFilesCount > 0)
            {
                foreach (MsmApply.ExtractedMsm msm in MsmApply.SelectedMsmItems.ExtractedMsms)
                {
                    foreach (KeyValuePair<string, int> file in msm.ExtractedFiles)
                    {
                        if (cabFilesCount >= GeneralConfiguration.CabMaxFiles || cabCabSize >= GeneralConfiguration.CabMaxSize)
                        {
                            filelist.Flush();
                            filelist.Close();
                            ddfFileStream.Close();
                            if (!MakeCab(cabName)) result = false;
                            cabNames.Add(new CabinetData(cabName, lastSequence, disk));
                            disk++;
                            cabFilesCount = 1;
                            cabCabSize = 0;
                            cabName = CabName(disk);
                            FileListPrepare(disk.ToString(CultureInfo.InvariantCulture), cabName);

                            ZlpFileInfo tmpDdfFile = new ZlpFileInfo(PathOfDdfFile);
                            ddfFileStream = new FileStream(tmpDdfFile.CreateHandle(CreationDisposition.OpenAlways, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite);
                            filelist = new StreamWriter(ddfFileStream, Encoding.Default);
                            filelist.Write(String.Format(".OPTION EXPLICIT{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set CabinetName1={0}{1}", cabName, Environment.NewLine));
                            filelist.Write(String.Format(".Set Cabinet=ON{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set Compress=ON{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set UniqueFiles=OFF{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set MaxCabinetSize=0{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set CabinetFileCountThreshold=0{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set MaxDiskSize=0{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set MaxDiskFileCount=0{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set FolderFileCountThreshold=0{0}", Environment.NewLine));
                            filelist.Write(String.Format(".Set FolderSizeThreshold=0{0}", Environment.NewLine));
                            if (Environment.OSVersion.Version.Major < 6)
                            {
                                filelist.Write(String.Format(".Set InfDateFormat={0}{1}", "yyyy-mm-dd", Environment.NewLine));
                            }
                        }
                        // The file is taken from the extraction folder by its key, and the key is
                        // also its name in the cabinet; its dates are not checked.
                        filelist.Write(FileLineForDdfFile(TempMsmExtractFolder + "\\" + file.Key, file.Key));

                        lastSequence++;
                        cabFilesCount++;
                    }
                }
            }
            // The last directive file is closed and built however many entries it holds.
            filelist.Flush();
            filelist.Close();
            ddfFileStream.Close();
            // A failed cabinet, intermediate or final, makes the result false.
            if (MakeCab(cabName))
            {
                cabNames.Add(new CabinetData(cabName, lastSequence, disk));
            }
            else
            {
                result = false;
            }
            // Removes the temp copies recursively once every cabinet has been built.
            ZlpIOHelper.DeleteDirectory(tempFolder, true);
            return result;
        }

        private static string FileLineForDdfFile(string path, string fileId)
        {
            // Before Windows 6, explicit /date and /time come from the file's last write time. Odd
            // seconds are rounded down because cabinet timestamps use the DOS format with
            // two-second resolution; e.g. 10:15:07 becomes 10:15:06.
            if (Environment.OSVersion.Version.Major < 6)
            {
                var lastDateTime = ZlpIOHelper.GetFileLastWriteTime(path);
                if (lastDateTime.Second % 2 == 1) lastDateTime = lastDateTime.AddSeconds(-1);
                return string.Format("{3}{0}{3} {1} /date={4} /time={5}{2}", path, fileId, Environment.NewLine, '"', lastDateTime.ToString("yyyy-MM-dd"), lastDateTime.ToString("hh:mm:ss"));
            } else
            {
                // Gives a line such as "C:\src\a.txt" FileKey: the quoted source path, then the
                // name inside the cabinet.
                return string.Format("{3}{0}{3} {1}{2}", path, fileId, Environment.NewLine, '"');
            }
        }

        public static void CreateFilesAndFolders()
        {
            _processes = Process.GetProcesses();
            // Files go under the MSI's directory when an MSI name is configured; otherwise under
            // the folder chosen by CreatePackagePath.
            var packagepath = !string.IsNullOrEmpty(GeneralConfiguration.MsiFileName)
                                  ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName)
                                  : CreatePackagePath();

            string orphanFileLocation;
            foreach (KeyValuePair<Identifier, FileRecord> iFile in DB.File)
            {
                if (iFile.Value.PersistAction == RecordAction.Not)
                    continue;
                // Resolves the target folder through File.Component_ → Component.Directory →
                // Directory row → its path, relative to the package folder, and creates it if
                // missing.
                orphanFileLocation= ZlpPathHelper.Combine(packagepath, DB.Directory.GetDirectoryIdPath(DB.Directory[DB.Component[iFile.Value.Component_].Directory].DirectoryId));
                if (!ZlpIOHelper.DirectoryExists(orphanFileLocation))
                    ZlpIOHelper.CreateDirectory(orphanFileLocation);
                if (iFile.Value.FileSize > 0)
                {
                    string destFilePath;
                    bool isLocked;
                    bool isMoved = false;
                    DialogResult lockmessageResult;
                    // An unlocked file leaves at once for the normal copy below. A locked one is
                    // first copied straight to the destination through a shared-read handle, and
                    // only if that fails is the user asked.
                    do
                    {
                        destFilePath = ZlpPathHelper.Combine(orphanFileLocation, iFile.Value.FileName.PathName);

                        isLocked = iFile.Value.IsLocked;
                        if (!isLocked)
                        {
                            break;
                        }

                        if (MoveOfLockedFile(iFile.Value.CpPath ?? iFile.Value.SetPath, destFilePath))
                        {
                            isMoved = true;
                            break;
                        }

                        ArrayList fileproc = GetFileProcesses(iFile.Value.SetPath.ToLower());

                        string fileproctxt = string.Empty;
                        if (fileproc.Count == 0)
                        {
                            fileproctxt = "<Undefined>";
                        }
                        else
                        {
                            foreach (var fce in fileproc)
                            {
                                if (!string.IsNullOrEmpty(fileproctxt))
                                {
                                    fileproctxt += "; ";
                                }
                                fileproctxt += fce.ToString();
                            }
                        }

                        string msg_text = Messages.GetText("FILE_LOCKED");
                        string msgtext = string.Format(msg_text, iFile.Value.CpPath ?? iFile.Value.SetPath, fileproctxt);
                        msgtext = msgtext.Replace("~~\\n", "\r\n");
                        lockmessageResult = MessageBox.Show(msgtext, "Locked file", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    while (lockmessageResult == DialogResult.Retry);

                    // isLocked keeps the flag from the last pass: a moved file is already in
                    // place, and a cancelled one becomes an empty placeholder. Both skip the
                    // normal copy.
                    if (isLocked)
                    {
                        if (!isMoved)
                        {
                            using (FileStream outcopy = new FileStream(ZlpIOHelper.CreateFileHandle(destFilePath, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite))
                            {
                                outcopy.Close();
                            }
                            Log.WarnFormat(Messages.GetText("FILE_LOCKED_REPL"), iFile.Value.CpPath ?? iFile.Value.SetPath);
                        }

                        CheckFileDate(destFilePath);
                        continue;
                    }

                    if (iFile.Value.IsExists)
                    {
                        try
                        {
                            // Existing destination attributes are reset to Normal so that CopyFile
                            // can overwrite a read-only file.
                            if (ZlpIOHelper.FileExists(destFilePath))
                            {
                                ZlpIOHelper.SetFileAttributes(destFilePath, ZetaLongPaths.Native.FileAttributes.Normal);
                            }
                            ZlpIOHelper.CopyFile(iFile.Value.CpPath ?? iFile.Value.SetPath, destFilePath, true);
                        }
                        catch (Exception)
                        {
                            using (FileStream outcopy = new FileStream(ZlpIOHelper.CreateFileHandle(destFilePath, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite))
                            {
                                outcopy.Close();
                            }
                            Log.WarnFormat(Messages.GetText("FILE_LOCKED_REPL"), iFile.Value.CpPath ?? iFile.Value.SetPath);
                        }

                        CheckFileDate(destFilePath);
                    }
                    else
                    {
                        // A missing source still yields an empty file at the destination, so the
                        // folder tree has an entry for every row.
                        using (FileStream outcopy = new FileStream(ZlpIOHelper.CreateFileHandle(destFilePath, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite))
                        {
                            outcopy.Close();
                        }
                        Log.WarnFormat("{1}: '{0}'", destFilePath, Messages.GetText("NON_SOURCE_FILE"));
                    }
                    continue;
                }
                // Zero-size rows always get an empty destination file whether or not the source
                // exists; a missing source is only logged.
                var destFile = ZlpPathHelper.Combine(orphanFileLocation, iFile.Value.FileName.PathName);
                if (!iFile.Value.IsExists)
                {
                    Log.WarnFormat("'{0}' - {1}", iFile.Value.CpPath ?? iFile.Value.SetPath, Messages.GetText("NON_SOURCE_FILE"));
                }
                using (FileStream outcopy = new FileStream(ZlpIOHelper.CreateFileHandle(destFile, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.ReadWrite))
                {
                    outcopy.Close();
                }
            }
            if (MsmApply.SelectedMsmItems.Msms.Count > 0)
            {
                Log.Info(Messages.GetText("MSI_EXTRACT_MSM"));
                // Merge-module content is extracted into the same package folder; a failure is
                // logged as a warning and not returned.
                if (!MsmApply.SelectedMsmItems.ExtractSource(packagepath))
                {
                    Log.Warn(Messages.GetText("ErrorExtractMSMs"));
                }
            }
        }

        public static bool MoveOfLockedFile(string filePath, string destPath)
        {
            // Copies the content and leaves the source in place. It returns true only when a
            // non-empty file was read and fully written to destPath, and gives false on any open,
            // read or write failure and on an empty source.
            var filebytes = new byte[0];
            // If the source's last write time cannot be read, the copy gets the current time
            // instead.
            DateTime lastmodifyDate = DateTime.Now;
            try
            {
                if (ZlpIOHelper.FileExists(filePath))
                {
                    lastmodifyDate = ZlpIOHelper.GetFileLastWriteTime(filePath);
                }
            }
            catch
            {
                Log.DebugFormat("Can't get last modification date for:{0}", filePath);
            }
            try
            {
                // Read, write and delete sharing let this open succeed while other processes hold
                // the file open for writing.
                var fileHandle = ZlpIOHelper.CreateFileHandle(
                    filePath,
                    CreationDisposition.OpenAlways,
                    ZetaLongPaths.Native.FileAccess.GenericRead,
                    ZetaLongPaths.Native.FileShare.Read | ZetaLongPaths.Native.FileShare.Write | ZetaLongPaths.Native.FileShare.Delete);
                
                using (FileStream inputsource = new FileStream(fileHandle, System.IO.FileAccess.Read))
                {
                    // The whole file is read into memory in one buffer sized from the stream
                    // length.
                    var filesize = (int)inputsource.Length;
                    filebytes = new Byte[filesize];
                    var bytes_read = new Int32();
                    var num_read = 0;
                    // Read may return fewer bytes than asked, so the loop keeps reading until it
                    // returns 0.
                    while ((bytes_read = inputsource.Read(filebytes, num_read, filesize - num_read)) > 0)
                    {
                        num_read = num_read + bytes_read;
                    }
                    inputsource.Flush();
                }
            }
            catch (Exception) { return false; }
            // An empty read counts as failure, so callers fall back to the Retry/Cancel prompt.
            if (filebytes.Length <= 0) return false;

            try
            {
                var outcopyHandle = ZlpIOHelper.CreateFileHandle(destPath, CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read);
                using (FileStream outcopy = new FileStream(outcopyHandle, System.IO.FileAccess.ReadWrite))
                {
                    outcopy.Write(filebytes, 0, filebytes.Length);
                    outcopy.Flush();
                }
            }
            catch (Exception) {
                return false; 
            }
            
            try
            {
                ZlpFileInfo fileInfo = new ZlpFileInfo(destPath);
                // Restores the source's last write time on the copy; a failure here is only logged
                // and does not change the result.
                fileInfo.LastWriteTime = lastmodifyDate;
            }
            catch
            {
                Log.DebugFormat("Can't set last modification date for:{0}", destPath);
            }
            return true;
        }

        public static string CreatePackagePath()
        {
            // Order of choice: the MSI's directory, the diff file's directory, the snapshot
            // folder, then BaseDirectory\Packages. A setting whose directory part is empty (a bare
            // file name) falls through to the next one; note that TempCabFolder checks the
            // snapshot folder first.
            string packagepath = string.Empty;
            if (!string.IsNullOrEmpty(GeneralConfiguration.MsiFileName))
            {
                packagepath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName);
                if (!string.IsNullOrEmpty(packagepath))
                {
                    return packagepath;
                }
            }

            if (!string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation))
            {
                packagepath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);
                if (!string.IsNullOrEmpty(packagepath))
                {
                    return packagepath;
                }
            }

            if (!string.IsNullOrEmpty(SnapshotConfiguration.SnapShotFolder))
            {
                return SnapshotConfiguration.SnapShotFolder;
            }
            else
            {
                return ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            }
        }

        /// <summary>
        /// Runs makecab from the package folder with the short form of the path. On a non-zero
        /// exit, the parsed error line is stored in LastExceptionText. An exception is logged, and
        /// the result is false. Cleanup runs either way.
        /// </summary>
        public static bool MakeCab(string cabName)
        {
            bool result = true;
            try
            {
                string packagepath = CreatePackagePath();

                // The package folder is converted to its 8.3 short form before it is used as
                // makecab's working directory.
                packagepath = FileSystemHelper.GetShortPathName(packagepath);

                var proc = new Process
                {
                    StartInfo =
                    {
                        FileName = "makecab.exe",
                        WorkingDirectory = packagepath,
                        Arguments = "/f " + _ddfFileName,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    }
                };

                proc.Start();
                // Standard output is read to the end before WaitForExit so the child cannot block
                // on a full pipe.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                if (proc.ExitCode != 0)
                {
                    result = false;
                    Log.DebugFormat("{1}: {0}", output, Messages.GetText("MAKECAB_OUTPUT"));
                    // Takes the text after ": ERROR: " (9 characters) up to the next carriage
                    // return; e.g. "x.ddf: ERROR: Could not find file\r\n" yields "Could not find
                    // file".
                    string val = output.Substring(output.IndexOf(": ERROR: ", System.StringComparison.OrdinalIgnoreCase) + 9);
                    val = val.Substring(0, val.IndexOf("\r", System.StringComparison.Ordinal));
                    LastExceptionText = string.Format("{1} ({0})", val, Messages.GetText("MAKECAB_FAIL"));
                }
            }
            catch (Exception e)
            {
                result = false;
                Log.Fatal(e.Message, e);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the package folder is tidied
                // after every build attempt.
                CleanGarbage(cabName);
            }
            return result;
        }


        /// <summary>
        /// Returns the Process objects from the snapshot that have a module loaded from the given
        /// file. Each process is added at most once, and every error while probing a process
        /// (access denied, exited, 32/64-bit mismatch) is swallowed so that process is skipped.
        /// </summary>
        private static ArrayList GetFileProcesses(string file)
        {
            var list = new ArrayList();
            var modulePointer = new IntPtr[1024];
            ZlpFileInfo lpExecutableName = new ZlpFileInfo(file);

            for (int i = 0; i <= _processes.Count() - 1; i++)
            {
                Process myProcess = _processes[i];
                try
                {
                    // Exited processes, the process named "System" and processes with no readable
                    // modules are skipped before any native call.
                    if (myProcess.HasExited || myProcess.ProcessName == "System" || myProcess.Modules == null || myProcess.Modules.Count == 0) continue;

                    try
                    {
                        uint bytesNeeded = 1024;

                        if (Win32Api.EnumProcessModules(myProcess.Handle, modulePointer, 1024, out bytesNeeded))
                        {
                            // bytesNeeded is a byte count, so dividing by the pointer size gives
                            // the number of module handles returned.
                            for (int j = 0; j < (bytesNeeded / IntPtr.Size); j++)
                            {
                                try
                                {
                                    var moduleFilePath = new StringBuilder(1024);
                                    if (Win32Api.GetModuleFileNameEx(myProcess.Handle, modulePointer[j], moduleFilePath, 1024) == 0) continue;
                                    ZlpFileInfo name = new ZlpFileInfo(moduleFilePath.ToString());
                                    // The module path is compared with the target through != on
                                    // ZlpFileInfo; on the first match the process is added and the
                                    // module scan stops.
                                    if (lpExecutableName != name) continue;
                                    list.Add(myProcess);
                                    break;
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                    catch { }
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Moves the cabinet out of the disk1 folder into the package folder, then deletes the
        /// disk1 folder, the setup.inf and setup.rpt reports and the directive file. Any exception
        /// is logged and the remaining steps are skipped.
        /// </summary>
        private static void CleanGarbage(string cabName)
        {
            string folder = CreatePackagePath();
            string newPath = ZlpPathHelper.Combine(folder, "disk1");
            string oldCab = ZlpPathHelper.Combine(newPath, cabName);
            string tmpCabName = ZlpPathHelper.Combine(folder, cabName);
            try
            {
                if (ZlpIOHelper.FileExists(oldCab))
                {
                    ZlpIOHelper.MoveFile(oldCab, tmpCabName);
                }
                if (ZlpIOHelper.DirectoryExists(newPath))
                {
                    ZlpIOHelper.DeleteDirectory(newPath, true);
                }
                var files = ZlpIOHelper.GetFiles(folder);
                foreach (var file in files)
                {
                    var ext = ZlpPathHelper.GetExtension(file.FullName).ToLower();
                    // Other files are deleted only while oldCab still exists; .cab and .msi files
                    // are always kept.
                    if (ext != ".cab" && ext != ".msi" && ZlpIOHelper.FileExists(oldCab))
                    {
                        ZlpIOHelper.SetFileAttributes(file.FullName, ZetaLongPaths.Native.FileAttributes.Normal);
                        ZlpIOHelper.DeleteFile(file.FullName);
                    }
                }
                string setupInfPath = ZlpPathHelper.Combine(folder, "setup.inf");
                if (ZlpIOHelper.FileExists(setupInfPath))
                {
                    FileSystemHelper.DeletingFile(setupInfPath);
                }
                string setupRptPath = ZlpPathHelper.Combine(folder, "setup.rpt");
                if (ZlpIOHelper.FileExists(setupRptPath))
                {
                    FileSystemHelper.DeletingFile(setupRptPath);
                }
                string ddfFilePath = ZlpPathHelper.Combine(folder, _ddfFileName);
                if (ZlpIOHelper.FileExists(ddfFilePath))
                {
                    FileSystemHelper.DeletingFile(ddfFilePath);
                }
                if (ZlpIOHelper.DirectoryExists(TempCabFolder))
                {
                    // TempCabFolder is removed only when it has at most one subdirectory; with two
                    // or more, the method returns here.
                    if (ZlpIOHelper.GetDirectories(TempCabFolder).Length > 1) return;
                    ZlpIOHelper.DeleteDirectory(TempCabFolder, true);
                }
            }
            catch (Exception excp)
            {
                Log.ErrorFormat("{1}{2}: {0}{1}", excp.Message, Environment.NewLine, Messages.GetText("NOTDELETE_ENTRY"));
            }
        }


        /// <summary>
        /// Resets the directive file name and removes the old disk folder, cabinet, MSI and makecab
        /// reports before a new cabinet is built. The ddf name is checked in the package folder.
        /// </summary>
        private static void FileListPrepare(string diskId, string cabName)
        {
            _ddfFileName = "filelist.ddf";
            string packagepath = CreatePackagePath();
            // The disk folder is named from the disk ID; e.g. disk 3 gives "disk3".
            string newPath = ZlpPathHelper.Combine(packagepath, "disk" + diskId);
            string oldCab = ZlpPathHelper.Combine(packagepath, cabName);
            if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(packagepath, _ddfFileName)))
            {
                FileSystemHelper.DeletingFile(ZlpPathHelper.Combine(packagepath, _ddfFileName));
            }
            if (ZlpIOHelper.DirectoryExists(newPath))
            {
                ZlpIOHelper.DeleteDirectory(newPath, true);
            }
            if (ZlpIOHelper.FileExists(oldCab))
            {
                FileSystemHelper.DeletingFile(oldCab);
            }

            // This is the configured MSI path itself, not a file inside the package folder.
            if (ZlpIOHelper.FileExists(GeneralConfiguration.MsiFileName))
            {
                FileSystemHelper.DeletingFile(GeneralConfiguration.MsiFileName);
            }

            string setupInfPath = ZlpPathHelper.Combine(packagepath, "setup.inf");
            if (ZlpIOHelper.FileExists(setupInfPath))
            {
                FileSystemHelper.DeletingFile(setupInfPath);
            }
            string setupRptPath = ZlpPathHelper.Combine(packagepath, "setup.rpt");
            if (ZlpIOHelper.FileExists(setupRptPath))
            {
                FileSystemHelper.DeletingFile(setupRptPath);
            }
            // The package folder is created last, so makecab has a working directory even on the
            // first run.
            if (!ZlpIOHelper.DirectoryExists(packagepath)) ZlpIOHelper.CreateDirectory(packagepath); }

        private static string CabName(int disk)
        {
            // Builds the cabinet name from the MSI name: the first 60 characters without
            // extension, keeping only letters and digits, "_" in front if it starts with a digit,
            // "data" if nothing is left, then ".{disk}.cab". E.g. "My Setup-2.msi" with disk 1
            // gives "MySetup2.1.cab", and "7zip.msi" gives "_7zip.1.cab".
            string s = FileSystemHelper.GetFileNameWithoutExtension(GeneralConfiguration.MsiFileName);
            if (s.Length > 60)
                s = s.Substring(0, 60);
            StringBuilder name = new StringBuilder();
            foreach (char c in s.ToCharArray())
            {
                var t = char.IsLetter(c) || char.IsDigit(c);
                if (t)
                    name.Append(c);
            }
            string cabPref = !string.IsNullOrEmpty(name.ToString()) ? (char.IsDigit(name[0]) ? "_" + name.ToString() : name.ToString()) : "data";
            int sfx = 0;
            string retval = String.Format("{0}.{1}.cab", cabPref, disk);
            // Cabinet values starting with "#" name streams embedded in the package and are
            // ignored. A clash with any other Media cabinet, ignoring case, adds a suffix
            // cumulatively: "app" becomes "app_1", then "app_1_2".
            while (DB.Media.Values.Any(el => null != el.Cabinet && !el.Cabinet.ToString().StartsWith("#")
                && (el.Cabinet).ToString().Equals(retval,
                    StringComparison.InvariantCultureIgnoreCase)))
            {
                cabPref += "_" + ++sfx;
                retval = String.Format("{0}.{1}.cab", cabPref, disk);
            }

            return retval;
        }

        private static void CleanEntry(string path)
        {
            // Recursively empties path but keeps path itself: each subfolder is emptied, then
            // deleted; each file is set to Normal, then deleted. A file error is logged and
            // skipped, while a directory error propagates to the caller.
            string[] entryName = Directory.GetFileSystemEntries(path);
            foreach (string t in entryName)
            {
                if (Directory.Exists(t))
                {
                    CleanEntry(t);
                    Directory.Delete(t);
                }
                else
                {
                    try
                    {
                        if (File.Exists(t))
                        {
                            File.SetAttributes(t, System.IO.FileAttributes.Normal);
                            File.Delete(t);
                        }
                    }
                    catch (Exception excp)
                    {
                        Log.ErrorFormat("{1}{2}: {0}{1}", excp.Message, Environment.NewLine, Messages.GetText("NOTDELETE_ENTRY"));
                    }
                }
            }
        }

        private static void CheckFileDate(string fCp)
        {
            try
            {

                // Each of the last write, creation and last access times earlier than 1900-01-01
                // 01:01:01 is set to the current time, with one warning per corrected value; any
                // exception leaves the remaining times unchecked.
                DateTime goodDate = new DateTime(1900, 1, 1, 1, 1, 1);
                ZlpFileInfo fInfo = new ZlpFileInfo(fCp);
                if (DateTime.Compare(ZlpIOHelper.GetFileLastWriteTime(fCp), goodDate) == -1)
                {
                    ZlpIOHelper.SetFileLastWriteTime(fCp, DateTime.Now);
                    Log.WarnFormat(Messages.GetText("FILE_BAD_DATE"), fCp);
                }
                if (DateTime.Compare(ZlpIOHelper.GetFileCreationTime(fCp), goodDate) == -1)
                {
                    ZlpIOHelper.SetFileCreationTime(fCp, DateTime.Now);
                    Log.WarnFormat(Messages.GetText("FILE_BAD_DATE"), fCp);
                }
                if (DateTime.Compare(ZlpIOHelper.GetFileLastAccessTime(fCp), goodDate) == -1)
                {
                    ZlpIOHelper.SetFileLastAccessTime(fCp, DateTime.Now);
                    Log.WarnFormat(Messages.GetText("FILE_BAD_DATE"), fCp);
                }
            }
            catch
            {
                ZlpIOHelper.FileExists(fCp);
            }
        }

    }
}
