using System.Threading;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// What the screens that take snapshots share about a running snapshot.
    /// </summary>
    public static class SnapshotMaker
    {
        /// <summary>
        /// Set, besides BackgroundWorker.CancelAsync, when the user cancels a running snapshot or
        /// closes the program during one, for a step that waits on it.
        /// </summary>
        public static readonly ManualResetEvent ResetEventCancelled = new ManualResetEvent(false);
    }
}
