using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// Watches the processes an external snapshot tool started for one compare: the snapshot
    /// manager waits on it before merging the tool's results, and cancels it when the user
    /// aborts.
    /// </summary>
    public class ToolMonitor
    {
        /// <summary>
        /// How long one wait for a process lasts before the worker is asked again whether the user
        /// cancelled.
        /// </summary>
        private const int PollMilliseconds = 200;

        private readonly List<Process> _processes;

        public ToolMonitor(IEnumerable<Process> processes)
        {
            _processes = processes.ToList();
        }

        /// <summary>
        /// True when a watched process ended with a non-zero exit code, or was cancelled.
        /// </summary>
        public bool Error { get; private set; }

        /// <summary>
        /// Blocks until every watched process has exited. A cancellation requested on the worker
        /// stops the processes and ends the wait with Error set.
        /// </summary>
        public void Wait(BackgroundWorker worker)
        {
            foreach (var process in _processes)
            {
                while (!process.WaitForExit(PollMilliseconds))
                {
                    if (worker != null && worker.CancellationPending)
                    {
                        Cancel();
                        return;
                    }
                }

                if (process.ExitCode != 0)
                    Error = true;
            }
        }

        /// <summary>
        /// Stops every watched process that is still running.
        /// </summary>
        public void Cancel()
        {
            foreach (var process in _processes.Where(process => !process.HasExited))
            {
                process.Kill();
            }
            Error = true;
        }
    }
}
