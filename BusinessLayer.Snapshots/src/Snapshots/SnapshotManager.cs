/*
 * Builds one numbered snapshot of the machine. It checks whether that snapshot already exists,
 * prepares the snapshot directory and fills an XML tree on a worker thread, while the external
 * tool may build its own multi-snapshot on the calling thread. The two sides take turns on
 * permission scans through a shared SnapshotSemaphor, guarded by a lock on itself, and through the
 * state flags in SnapshotConfiguration. Once the worker signals, the tree is saved as
 * snapshot<id>.xml and the whole directory is zipped into a .mgsn file. The finally block then
 * deletes the directory on a helper thread and waits for it.
 */
#region Using Directives

using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using ZetaLongPaths;
using BusinessLayer.Permissions;
using ScanState = BusinessLayer.Common.Configurations.SnapshotConfiguration.ScanState;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using System.Security.Permissions;
using System.Security.Principal;
using SnapshotTools = BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using Native = ZetaLongPaths.Native;

#endregion

namespace BusinessLayer.Snapshots.Snapshots
{
    /// <summary>
    /// Manages operations with snapshots.
    /// </summary>
    public partial class SnapshotManager
    {
        #region Static Data Members
        /// <summary>
        /// Date format with no separators in the order seconds, minutes, 12-hour hour (hh), day,
        /// month, four-digit year; hh carries no AM/PM, so 1 AM and 1 PM format alike.
        /// </summary>
        public const string LastWriteFormat = "ssmmhhddMMyyyy";
        /// <summary>
        /// Matches a path that starts with an uppercase drive letter, a colon and a backslash,
        /// contains an \Installer\ segment, and continues with a braced GUID in 8-4-4-4-12 hex
        /// groups followed by anything.
        /// </summary>
        private const string InstallerPatern = "^[A-Z]:\\\\.*\\\\Installer\\\\\\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\\}.*";
        private static string _tempPath;
        /// <summary>
        /// Static, so each CreateSnapShot call overwrites it; CreateGeneratorSnapshot reads it from
        /// the worker thread to poll for cancellation.
        /// </summary>
        private static BackgroundWorker _backgroundWorker;
        #endregion

        #region Create Snapshot

        #region CreateSnapShot Area

        /// <summary>
        /// Creates a snapshot for a scanning period.
        /// </summary>
        /// <param name="snapshotDirPath">Path to a directory that is storing a snapshot data.</param>
        /// <param name="snapshotId">
        /// ID of a snapshot.
        /// If it is the first snapshot of a scanninig period the snapshot id is equal to one.
        /// </param>
        /// <param name="pathForResult">The path to the location where originall snapshot.mgsn will be placed.
        ///                             Only sysTracer defines path to the file. In all other cases a path is SnapshotConfiguration.SnapShotFolder.
        ///                             Wrong values must not defined by the caller.</param>
        /// <param name="copyFiles">Copies the files into the snapshot if true.</param>
        /// <param name="bw">Backgroundworker that defines a worker to execute snapshot operations.</param>       
        public void CreateSnapShot(string snapshotDirPath, int snapshotId, string pathForResult, BackgroundWorker bw, bool copyFiles = true)
        {
            // Configures the external tool on first use; the code below dereferences Current
            // without any further null check.
            if (SnapshotTools.ExternalSnapshotTool.Current == null)
            {
                SnapshotTools.ExternalSnapshotTool.Configure();
            }

            // Stored in the static field because the static CreateGeneratorSnapshot cannot see the
            // parameter.
            _backgroundWorker = bw;
           
            Log.DebugFormat("--->>> in CreateSnapShot() procedure");            
            Log.DebugFormat("------>>>string snapshotDirPath = {0}, int snapshotId = {1}", snapshotDirPath, snapshotId);

            // Declared outside the try so the catch block can abort and join the worker if an
            // exception escapes.
            Thread threadForGeneratorSnapshot = null;
            string snapshotPath;
            string snapshotMgsnPath;

            try
            {
                // create or get a name of a snapshot file
                snapshotPath = CreateSnapshotPath(snapshotDirPath, snapshotId);
                // This .mgsn path lies under SnapShotFolder and is used only in the existence
                // checks below; the file actually written is built from pathForResult further
                // down.
                snapshotMgsnPath = CreateMgsnSnapshotPath(snapshotId);
                if (GeneralConfiguration.IsSysTracer) snapshotMgsnPath = string.Empty;  

                if (snapshotId == 1) // it is the first snapshot for a scanning period
                {
                    // The first snapshot is skipped if a non-empty XML already exists, or if the
                    // external tool is in use and reports snapshot 1 as created or the .mgsn
                    // exists.
                    if (
                        (ZlpIOHelper.FileExists(snapshotPath) && new ZlpFileInfo(snapshotPath).Length > 0) ||
                        (SnapshotTools.ExternalSnapshotTool.Current.Use &&
                         (SnapshotTools.ExternalSnapshotTool.Current.IsSnapshotCreated(snapshotDirPath, 1) || ZlpIOHelper.FileExists(snapshotMgsnPath)))
                       )
                    {
                        Log.Warn(Messages.GetText("FIRST_SNAP_EXISTS"));
                        // This return still runs the finally block, which deletes snapshotDirPath.
                        return;
                    }
                    // CleanUp runs only before the first snapshot of a period, and its return
                    // value becomes the working path.
                    _tempPath = CleanUp(snapshotDirPath, copyFiles);
                }
                else
                {
                    // Later snapshots work in the txt_files subfolder of the snapshot directory
                    // instead of calling CleanUp.
                    _tempPath = ZlpPathHelper.Combine(snapshotDirPath, "txt_files");

                    // With the external tool in use, a non-empty XML counts as existing only if
                    // the tool also reports a snapshot; that check passes the fixed id 2 whatever
                    // snapshotId is. An existing .mgsn counts on its own.
                    if ((ZlpIOHelper.FileExists(snapshotPath) && new ZlpFileInfo(snapshotPath).Length > 0 && (SnapshotTools.ExternalSnapshotTool.Current.Use ? SnapshotTools.ExternalSnapshotTool.Current.IsSnapshotCreated(snapshotDirPath, 2):true)) ||
                         (SnapshotTools.ExternalSnapshotTool.Current.Use && ZlpIOHelper.FileExists(snapshotMgsnPath)))
                    {
                        Log.Warn(Messages.GetText("SECOND_SNAP_EXISTS"));
                        return;
                    }
                }
                AbsExclList.Add(snapshotDirPath);
                if (!ZlpIOHelper.DirectoryExists(snapshotDirPath))
                    ZlpIOHelper.CreateDirectory(snapshotDirPath);

                // A zero-length XML passes the checks above, so it is removed here before the file
                // is recreated.
                if (ZlpIOHelper.FileExists(snapshotPath))
                    ZlpIOHelper.DeleteFile(snapshotPath);


                // Shared by the worker thread and CreateMultiSnapshot; every read and write of its
                // flags in this method happens under lock(semaphor).
                SnapshotSemaphor semaphor = new SnapshotSemaphor();
                // The progress state is reset here because its IsScanFinished flag ends the worker
                // loop below.
                SnapshotConfiguration.ProgressState.Reset();
                if (_backgroundWorker.CancellationPending) return;

                Log.DebugFormat("--->>> in CreateSnapshot() procedure");
                Log.DebugFormat("------>>> filename = {0}", snapshotPath);
                
                // Create a stream(file) for a snapshot.
                var safeHandle = ZlpIOHelper.CreateFileHandle(
                    snapshotPath, Native.CreationDisposition.CreateAlways,
                    Native.FileAccess.GenericAll,
                    Native.FileShare.Read
                );
                // The handle was opened with share mode Read, so other processes can read the XML
                // while it is held but cannot write to it.
                using (var snapshotStream = new FileStream(safeHandle, FileAccess.ReadWrite))
                {
                    // Save all information about the snapshot in the stream (snapshot<id>.xml).
                    #region snapshotStream

                    // create an XML document for saving a snapshot data.
                    var root = new XElement("snapshot",
                                      new XAttribute("created", DateTime.Now.ToString("G")),
                                      new XAttribute("machine", Environment.MachineName),
                                      new XAttribute("user", Environment.UserName),
                                      new XAttribute("si", snapshotId)
                    );

                    // Signalled by the worker thread when its loop ends; the calling thread blocks
                    // on it before saving the XML.
                    AutoResetEvent resetEventGenSnapFinished = new AutoResetEvent(false);
                    resetEventGenSnapFinished.Reset();

                    // start a thread for getting a local snapshot of a user machone
                    threadForGeneratorSnapshot = new Thread(delegate()
                        {
                            // The generator steps run once, and the loop then keeps handling
                            // services, devices and permissions until aborted or finished.
                            CreateGeneratorSnapshot(snapshotId, root);
                            do
                            {
                                // Each category runs at most once per snapshot, because only state
                                // None starts it and it moves through Scanning to Complete.
                                if (SnapshotConfiguration.ServicesSnapshot.IsSelected && SnapshotConfiguration.ServicesSnapshot.State == ScanState.None && !SnapshotConfiguration.AbortSnapshoting)
                                {
                                    SnapshotConfiguration.ServicesSnapshot.State = ScanState.Scanning;
                                    CreateServices(snapshotId, root);
                                    SnapshotConfiguration.ServicesSnapshot.State = ScanState.Complete;
                                }

                                if (SnapshotConfiguration.DevicesSnapshot.IsSelected && SnapshotConfiguration.DevicesSnapshot.State == ScanState.None && !SnapshotConfiguration.AbortSnapshoting)
                                {
                                    SnapshotConfiguration.DevicesSnapshot.State = ScanState.Scanning;

                                    CreatePrinters   (snapshotId, root);

                                    // If the snapshot is aborted or devices are deselected midway,
                                    // the state goes back to None, so a later pass can start over
                                    // from printers if devices are selected again.
                                    if (!SnapshotConfiguration.AbortSnapshoting && SnapshotConfiguration.DevicesSnapshot.IsSelected && SnapshotConfiguration.DevicesSnapshot.State == ScanState.Scanning)
                                        CreateNetworkDrives (snapshotId, root);
                                    else
                                        SnapshotConfiguration.DevicesSnapshot.State = ScanState.None;

                                    if (!SnapshotConfiguration.AbortSnapshoting && SnapshotConfiguration.DevicesSnapshot.IsSelected && SnapshotConfiguration.DevicesSnapshot.State == ScanState.Scanning)
                                        CreateNetworkAdapters(snapshotId, root);
                                    else
                                        SnapshotConfiguration.DevicesSnapshot.State = ScanState.None;

                                    // Complete is set only when every device step ran; otherwise
                                    // the state stays None.
                                    if (SnapshotConfiguration.DevicesSnapshot.State == ScanState.Scanning)
                                        SnapshotConfiguration.DevicesSnapshot.State = ScanState.Complete;
                                }

                                lock (semaphor)
                                {
                                    // While the external tool holds either scan flag, the worker
                                    // sleeps 200 ms; continue jumps to the while condition, so the
                                    // services and devices checks run again on the next pass.
                                    if (semaphor.IsFileSystemScan || semaphor.IsRegistryScan)
                                    {
                                        Thread.Sleep(200);
                                        continue;
                                    }
                                    else
                                    {
                                        // Both flags are claimed under the lock so the external
                                        // side sees the permission scan as busy.
                                        semaphor.FileSystemPermissionScan = true;
                                        semaphor.RegistryPermissionScan = true;
                                    }
                                }
                                // The built-in permission scan runs only when the external tool
                                // does not handle permissions and the category is selected and
                                // still in state None.
                                if (!SnapshotTools.ExternalSnapshotTool.Current.IsPermissionSnapshotExternal && SnapshotConfiguration.PermissionsSnapshot.IsSelected && SnapshotConfiguration.PermissionsSnapshot.State == ScanState.None)
                                {
                                    ScanPermissions(snapshotDirPath, snapshotId);
                                }
                                // The flags are released on every pass, whether or not a scan ran.
                                lock (semaphor)
                                {
                                    semaphor.FileSystemPermissionScan = false;
                                    semaphor.RegistryPermissionScan = false;
                                }
                                Thread.Sleep(200);
                            }
                            while (!SnapshotConfiguration.AbortSnapshoting && !SnapshotConfiguration.ProgressState.IsScanFinished);
                            resetEventGenSnapFinished.Set();
                        }
                    );
                    threadForGeneratorSnapshot.Start();

                    // multi snapshot
                    if (SnapshotTools.ExternalSnapshotTool.Current.Use)
                    {
                        // Runs on the calling thread at the same time as the worker thread.
                        SnapshotTools.ExternalSnapshotTool.Current.CreateMultiSnapshot(snapshotDirPath, snapshotId, copyFiles, semaphor);
                    }

                    // Blocks until the worker loop exits; the XML tree must not be saved while the
                    // worker may still be adding to it.
                    resetEventGenSnapFinished.WaitOne();

                    // On cancellation the XML is never written, and the finally block still
                    // removes the directory.
                    if (_backgroundWorker.CancellationPending) return;

                    // save snapshot data to the file
                    using (var textwriter = new XmlTextWriter(snapshotStream, new UnicodeEncoding()))
                    {
                        // The declaration says utf-16 to match the UnicodeEncoding given to the
                        // writer, which writes UTF-16 little-endian.
                        var doc = new XDocument(new XDeclaration("1.0", "utf-16", "yes"));
                        doc.AddFirst(root);
                        doc.Save(textwriter);
                    }
                    #endregion

                    (SnapshotConfiguration.ZippingProcess).State = ScanState.Scanning;
                    // For SysTracer, pathForResult is the full file path; otherwise it is a
                    // folder, so "D:\out" with id 2 becomes "D:\out\snapshot2.mgsn".
                    var strMgsnPath = GeneralConfiguration.IsSysTracer ? pathForResult : pathForResult + "\\snapshot" + snapshotId + ".mgsn";

                    // Zips the entire snapshot directory, XML included, into the .mgsn file.
                    var sevenZipErrCode = SevenZip.ZipContent(snapshotDirPath, strMgsnPath, SevenZip.CompressionLevel.Normal);
                    (SnapshotConfiguration.ZippingProcess).State = ScanState.Complete;

                    // On a 7-Zip error the partial archive is deleted and an exception is thrown;
                    // the catch below catches it, so the caller never sees it.
                    if (sevenZipErrCode != SevenZip.SevenZipErrCodes.NoError)
                    {
                        // remove broken .mgsn file
                        if (ZlpIOHelper.FileExists(strMgsnPath))
                        {
                            FileSystemHelper.DeletingFile(strMgsnPath);
                        }
                        throw new ApplicationException("Failed to generate .mgsn snpashot file");
                    }

                    Log.Info(Messages.GetText("SNAP_DONE"));
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed here; the caller gets no failure signal.
                Log.Error(ex.Message, ex);

                if (threadForGeneratorSnapshot != null && threadForGeneratorSnapshot.IsAlive)
                {
                    // Thread.Abort stops the worker and Join waits for it to end, so no worker is
                    // left running after the method returns.
                    threadForGeneratorSnapshot.Abort();
                    threadForGeneratorSnapshot.Join();
                }
            }
            finally
            {
                AutoResetEvent resetEventDelitingFinished = new AutoResetEvent(false);
                resetEventDelitingFinished.Reset();

                // Clears the Normal attribute on, then deletes, only the files directly inside
                // each subdirectory, then deletes each subdirectory and the root recursively;
                // files in the root or deeper levels keep their attributes.
                var thread3 = new Thread(delegate()
                {
                    try
                    {
                        var dir = new ZlpDirectoryInfo(snapshotDirPath);
                        var dirs = dir.GetDirectories();

                        foreach (var directory in dirs)
                        {
                            var files = directory.GetFiles();
                            foreach (var file in files)
                            {
                                file.Attributes = Native.FileAttributes.Normal;
                                file.Delete();
                            }

                            directory.Delete(true);
                        }

                        dir.Delete(true);
                    }
                    catch
                    {
                        // A failed deletion is only logged at debug level and does not stop the
                        // event from being set.
                        Log.Debug("Can't delete temp snapshot's folder.");
                    }

                    resetEventDelitingFinished.Set();
                });

                (SnapshotConfiguration.DeletingTrashProcess).State = ScanState.Scanning;
                thread3.Start();
                // The calling thread waits here, so the method returns only after the deletion
                // attempt has ended.
                resetEventDelitingFinished.WaitOne();
                (SnapshotConfiguration.DeletingTrashProcess).State = ScanState.Complete;
            }
        }
        #endregion

        private static void ScanPermissions(string path, int id)
        {
            // Writes to the same name that CreateSnapshotPemissionPath builds, for example
            // permission_snapshot_1.xml for id 1.
            Log.Info(Messages.GetText("SNAP_PERMS"));

            // Gather State settings for FileSystem Permissions into the class represented by the permlist
            var permList = new PermissionList();
            string filename = ZlpPathHelper.Combine(path, "permission_snapshot_" + id + ".xml");

            permList.Scan();

            // The scan always runs in full; the abort and deselection checks only decide whether
            // its result is saved.
            if (SnapshotConfiguration.AbortSnapshoting)
                return;

            if (!SnapshotConfiguration.PermissionsSnapshot.IsSelected)
                return;

            // Store the settings in the id'ed snapshot file
            var tser = new TSerializer<PermissionList>();
            tser.Save(permList, filename);
        }

        /// <summary>
        /// Create path for .mgsn snapshot
        /// </summary>
        /// <param name="snapshotId">Snapshot number</param>
        /// <returns>Path to snapshot .mgsn file</returns>
        private static string CreateMgsnSnapshotPath(int snapshotId)
        {
            // Always under SnapShotFolder, regardless of pathForResult; id 2 gives
            // SnapShotFolder\snapshot2.mgsn.
            var pth = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot" + snapshotId + ".mgsn");
            return pth;
        }

        /// <summary>
        /// Create path for snapshot
        /// </summary>
        /// <param name="snapshotDirPath">Path to folder where .xml file will be stored</param>
        /// <param name="snapshotId">Snapshot number</param>
        /// <returns>Path to snapshot .xml file</returns>
        private static string CreateSnapshotPath(string snapshotDirPath, int snapshotId)
        {
            // A null or empty directory falls back to SnapShotFolder.
            if (string.IsNullOrEmpty(snapshotDirPath))
            {
                snapshotDirPath = SnapshotConfiguration.SnapShotFolder;
            }
            var pth = ZlpPathHelper.ChangeExtension(ZlpPathHelper.Combine(snapshotDirPath, "snapshot" + snapshotId), ".xml");
            return pth;
        }


        /// <summary>
        /// Builds the permission file path the same way, falling back to SnapShotFolder on a null
        /// or empty directory; id 2 gives ...\permission_snapshot_2.xml.
        /// </summary>
        private static string CreateSnapshotPemissionPath(string snapshotDirPath, int snapshotId)
        {
            if (string.IsNullOrEmpty(snapshotDirPath))
            {
                snapshotDirPath = SnapshotConfiguration.SnapShotFolder;
            }
            var pth = ZlpPathHelper.ChangeExtension(ZlpPathHelper.Combine(snapshotDirPath, "permission_snapshot_" + snapshotId), ".xml");
            return pth;
        }

        /// <summary>
        /// Managing for getting a local snapshot of a user machone
        /// </summary>
        private static void CreateGeneratorSnapshot(int snapshotId, XElement root)
        {
            // Runs local files, environment variables and then the registry, skipping any step the
            // external tool performs itself. Cancellation or abort is checked between steps, and
            // the repeated identical checks act as one.
            if (!SnapshotTools.ExternalSnapshotTool.Current.IsLoaclFilesSnapshotExternal)
            {
                CreateFiles(snapshotId, root);
            }

            if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                return;
            //**********************************************

            if (!SnapshotTools.ExternalSnapshotTool.Current.IsEnvVarsSnapshotExternal)
            {
                CreateEnvVars(snapshotId, root);
            }

            if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                return;
            //**********************************************

            if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                return;
            //**********************************************

            if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                return;
            //**********************************************

            if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                return;
            //**********************************************

            if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                return;

            // The registry step runs last, and only if no cancellation or abort was seen before
            // it.
            if (!SnapshotTools.ExternalSnapshotTool.Current.IsRegistrySnaphotExternal)
            {
                CreateRegistry(snapshotId, root);
            }
        }

        #endregion
    }
}
