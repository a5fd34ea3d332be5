using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots.Snapshots;
using BusinessLayer.Utils;
using log4net;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// The program's way to snapshots: takes a snapshot, compares two snapshots into a diff file
    /// or into the current-machine exclusion (.cme), each on a background worker, and reports the
    /// progress to the INotifySnapshotProcess it was made with. A snapshot is kept packed as
    /// snapshot&lt;id&gt;.mgsn; a compare unpacks the snapshots it needs first.
    /// </summary>
    public class SnapshotFacade
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly INotifySnapshotProcess _notify;
        private ExclusionList _exclusionList;
        private ShortcutExclusionOptions _shortcutExclusionOptions;
        private AppSettingsOptions _appSettingsOptions;

        public SnapshotFacade(INotifySnapshotProcess notify)
        {
            _notify = notify;
        }

        /// <summary>
        /// The rules the next compare filters the diff with; null filters nothing.
        /// </summary>
        public void SetExclusionList(ExclusionList exclusionList)
        {
            _exclusionList = exclusionList;
        }

        public void SetAppSettingsOptions(AppSettingsOptions appSettingsOptions)
        {
            _appSettingsOptions = appSettingsOptions;
        }

        /// <summary>
        /// Which shortcuts the next compare leaves out; null keeps all.
        /// </summary>
        public void SetShortcutExclusionOptions(ShortcutExclusionOptions shortcutExclusionOptions)
        {
            _shortcutExclusionOptions = shortcutExclusionOptions;
        }

        /// <summary>
        /// Takes snapshot snapshotId. snapshotPath is the folder the snapshot&lt;id&gt;.mgsn is
        /// written to, or, under SysTracer, the path of the .mgsn file itself. The snapshot is
        /// gathered in a working folder named after the .mgsn file, which is deleted once it is
        /// packed. SnapshotCreated follows when the .mgsn file is there.
        /// </summary>
        public void CreateSnapshot(string snapshotPath, int snapshotId, bool copyFiles = true)
        {
            var mgsnPath = GeneralConfiguration.IsSysTracer
                               ? snapshotPath
                               : ZlpPathHelper.Combine(snapshotPath, "snapshot" + snapshotId + ".mgsn");
            var workingFolder = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(mgsnPath),
                                                      ZlpPathHelper.GetFileNameWithoutExtension(mgsnPath));

            // An abort of an earlier run must not stop this one.
            SnapshotConfiguration.AbortSnapshoting = false;

            var worker = CreateWorker();
            worker.DoWork += (sender, e) =>
                                 {
                                     new SnapshotManager().CreateSnapShot(workingFolder, snapshotId, snapshotPath, worker, copyFiles);
                                     e.Cancel = worker.CancellationPending;
                                 };
            worker.RunWorkerCompleted += (sender, e) => Completed(e, mgsnPath, "The snapshot was not created.", () => _notify.SnapshotCreated(snapshotId));

            _notify.SnapshotStarted(snapshotId, worker);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Compares two snapshots into the diff file diffFilePath, filtered by the current-machine
        /// exclusion cmePath (may be empty) and by the options set before. Without
        /// snapshotDirPath2 both snapshots are snapshot1.mgsn and snapshot2.mgsn in
        /// snapshotDirPath and are unpacked there. Otherwise snapshotDirPath and snapshotDirPath2
        /// each name one snapshot, a .mgsn file, unpacked into a folder of its name beside it, or a
        /// folder that holds it unpacked; sysDiffFileLocation then may name where the diff goes.
        /// DiffFileCreated follows when the diff file is there.
        /// </summary>
        public void CompareSnapshots(string snapshotDirPath, string diffFilePath, string cmePath, string snapshotDirPath2 = null, string sysDiffFileLocation = null)
        {
            SnapshotConfiguration.AbortSnapshoting = false;

            var diffFileName = diffFilePath;
            var worker = CreateWorker();
            worker.DoWork += (sender, e) =>
                                 {
                                     string firstFolder;
                                     string secondFolder = null;
                                     bool isFirstUnpacked;
                                     bool isSecondUnpacked;
                                     if (snapshotDirPath2 == null)
                                     {
                                         firstFolder = snapshotDirPath;
                                         isFirstUnpacked = Unpack(ZlpPathHelper.Combine(snapshotDirPath, "snapshot1.mgsn"), snapshotDirPath);
                                         isSecondUnpacked = Unpack(ZlpPathHelper.Combine(snapshotDirPath, "snapshot2.mgsn"), snapshotDirPath);
                                     }
                                     else
                                     {
                                         firstFolder = UnpackSnapshot(snapshotDirPath, out isFirstUnpacked);
                                         secondFolder = UnpackSnapshot(snapshotDirPath2, out isSecondUnpacked);
                                     }

                                     var unpackResult = !isFirstUnpacked
                                                            ? SnapshotUnpackResult.FirstSnapshotCorrupted
                                                            : !isSecondUnpacked ? SnapshotUnpackResult.SecondSnapshotCorrupted : SnapshotUnpackResult.NoErrors;

                                     new SnapshotManager().Compare(firstFolder, ref diffFileName, _exclusionList, cmePath, _shortcutExclusionOptions,
                                                                   _appSettingsOptions, worker, secondFolder, sysDiffFileLocation, unpackResult);
                                     e.Cancel = worker.CancellationPending;
                                 };
            worker.RunWorkerCompleted += (sender, e) => Completed(e, diffFileName, "The diff file was not created.", () => _notify.DiffFileCreated(diffFileName));

            _notify.CompareStarted(worker);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Compares snapshot1.mgsn and snapshot2.mgsn of snapshotDirPath, taken on this machine
        /// without installing anything, into &lt;machine name&gt;.cme in the folder cmePath.
        /// CmeCreated follows when the file is there.
        /// </summary>
        public void CreateCme(string snapshotDirPath, string cmePath)
        {
            SnapshotConfiguration.AbortSnapshoting = false;

            var cmeFile = ZlpPathHelper.Combine(cmePath, Environment.MachineName + ".cme");
            var worker = CreateWorker();
            worker.DoWork += (sender, e) =>
                                 {
                                     if (!Unpack(ZlpPathHelper.Combine(snapshotDirPath, "snapshot1.mgsn"), snapshotDirPath))
                                         throw new InvalidDataException("The first snapshot is corrupted.");
                                     if (!Unpack(ZlpPathHelper.Combine(snapshotDirPath, "snapshot2.mgsn"), snapshotDirPath))
                                         throw new InvalidDataException("The second snapshot is corrupted.");

                                     new SnapshotManager().CmeCreate(snapshotDirPath, cmePath, worker);
                                     e.Cancel = worker.CancellationPending;
                                 };
            worker.RunWorkerCompleted += (sender, e) => Completed(e, cmeFile, "The current-machine exclusion was not created.", _notify.CmeCreated);

            _notify.CompareStarted(worker);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Removes the unpacked files of snapshot 1 or 2 from the folder, or with 0 those of both
        /// and what building a package left there. The .mgsn files stay.
        /// </summary>
        public static void CleanUp(string snapshotDirPath, int snapshotId = 0)
        {
            SnapshotManager.CleanUp(snapshotDirPath, snapshotId);
        }

        /// <summary>
        /// The end of a worker: its error, its cancel, an error when the file it was to make is
        /// missing, else done.
        /// </summary>
        private void Completed(RunWorkerCompletedEventArgs e, string filePath, string missingMessage, Action done)
        {
            if (e.Error != null)
                _notify.ProcessError(e.Error);
            else if (e.Cancelled)
                _notify.ProcessCanceled();
            else if (string.IsNullOrEmpty(filePath) || !ZlpIOHelper.FileExists(filePath))
                _notify.ProcessError(new FileNotFoundException(missingMessage, filePath));
            else
                done();
        }

        private static BackgroundWorker CreateWorker()
        {
            return new BackgroundWorker { WorkerSupportsCancellation = true };
        }

        /// <summary>
        /// A .mgsn file is unpacked into the folder of its name beside it, e.g. D:\x\after.mgsn into
        /// D:\x\after; any other path is taken as the folder that holds the snapshot.
        /// </summary>
        private static string UnpackSnapshot(string snapshotPath, out bool isUnpacked)
        {
            if (!ZlpIOHelper.FileExists(snapshotPath))
            {
                isUnpacked = true;
                return snapshotPath;
            }

            var folder = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(snapshotPath),
                                               ZlpPathHelper.GetFileNameWithoutExtension(snapshotPath));
            isUnpacked = Unpack(snapshotPath, folder);
            return folder;
        }

        /// <summary>
        /// False when 7-Zip fails on the archive. A missing archive unpacks nothing and gives true:
        /// the snapshot may be there unpacked already, and the compare reports one that is not.
        /// </summary>
        private static bool Unpack(string archivePath, string targetFolder)
        {
            if (!ZlpIOHelper.FileExists(archivePath))
                return true;

            if (!ZlpIOHelper.DirectoryExists(targetFolder))
                ZlpIOHelper.CreateDirectory(targetFolder);

            var result = SevenZip.UnZip(archivePath, targetFolder);
            if (result != SevenZip.SevenZipErrCodes.NoError && result != SevenZip.SevenZipErrCodes.Warning)
            {
                Log.ErrorFormat("Can not unpack snapshot '{0}': {1}", archivePath, result);
                return false;
            }
            return true;
        }
    }
}
