using System;
using System.ComponentModel;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Callbacks that report the progress of taking snapshots and comparing them. The overloads
    /// with a BackgroundWorker hand over the worker that does the job.
    /// </summary>
    public interface INotifySnapshotProcess
    {
        void SnapshotStarted(int snapshotId);
        void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker);
        void SnapshotCreated(int snapshotId);
        void CompareStarted();
        void CompareStarted(BackgroundWorker compareWorker);
        void CmeCreated();
        void DiffFileCreated(string diffFilePath);
        void ProcessCanceled();
        void ProcessError(Exception error);
    }
}
