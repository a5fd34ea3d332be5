using System.ComponentModel;

namespace BusinessLayer.Snapshots.Snapshots
{
    /// <summary>
    /// Takes snapshots, compares them and fixes up printer registry entries in the result.
    /// </summary>
    public interface ISnapshotManager
    {
        void CreateSnapShot(string snapshotDirPath, int snapshotId, BackgroundWorker bw);
        void Compare(string snapshotDirPath, BackgroundWorker bw);
        void RegPrintersNodesIncl();
    }
}
