/*
 * Checks that FileSystemMonitor reports packages and installer logs appearing in watched folders
 * and copies each package once. The constructor subscribes two handlers to the singleton monitor's
 * events, and Dispose stops the monitor and unsubscribes them before deleting the root folder.
 * Each handler adds the found file to its list under that list's lock and signals _found. WaitFor
 * re-checks a condition under both locks, sleeping on the event between checks until Timeout
 * passes. The first test goes through the real folder watchers; the second calls AddMsiFile
 * directly with made-up Created and Changed events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BusinessLayer.Utils;
using Xunit;

namespace MSIGenerator.Tests.Capture
{
    /// <summary>
    /// Capturing an installation (job 1): while the wait screen waits for the installation, the file
    /// system monitor watches the temp and profile folders for the vendor package and the installer
    /// log. Here it watches a temp folder of the test's own.
    /// </summary>
    public class FileSystemMonitorTests : IDisposable
    {
        /// <summary>
        /// WaitFor gives up after this long and returns false.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        private readonly string _root = Path.Combine(Path.GetTempPath(), "msigen-monitor-" + Guid.NewGuid().ToString("N"));
        private readonly string _watched;
        private readonly string _copies;
        private readonly List<FileSystemMonitor.FoundFile> _packages = new List<FileSystemMonitor.FoundFile>();
        private readonly List<FileSystemMonitor.FoundFile> _logs = new List<FileSystemMonitor.FoundFile>();
        /// <summary>
        /// Each handler sets this event, which wakes WaitFor before its 200 ms wait runs out.
        /// </summary>
        private readonly AutoResetEvent _found = new AutoResetEvent(false);

        public FileSystemMonitorTests()
        {
            _watched = Directory.CreateDirectory(Path.Combine(_root, "temp")).FullName;
            // The copies go below the watched folder, as the snapshot folder may lie in the
            // user's profile.
            _copies = Path.Combine(_watched, "copies");
            // The monitor is a shared singleton, so the handlers must be removed in Dispose or
            // later tests would also feed these lists.
            FileSystemMonitor.Instance.MsiFileAdded += OnPackage;
            FileSystemMonitor.Instance.LogFileAdded += OnLog;
        }

        public void Dispose()
        {
            // Monitoring stops before the watched folder is deleted.
            FileSystemMonitor.Instance.StopMonitoring();
            FileSystemMonitor.Instance.MsiFileAdded -= OnPackage;
            FileSystemMonitor.Instance.LogFileAdded -= OnLog;
            Directory.Delete(_root, true);
        }

        private void OnPackage(FileSystemMonitor.FoundFile file)
        {
            // WaitFor reads the list under the same lock, so an add never overlaps a check.
            lock (_packages)
            {
                _packages.Add(file);
            }
            _found.Set();
        }

        private void OnLog(FileSystemMonitor.FoundFile file)
        {
            lock (_logs)
            {
                _logs.Add(file);
            }
            _found.Set();
        }

        [Fact]
        public void PackageAndInstallerLog_AreReported_PackageCopied()
        {
            string setupFolder = Directory.CreateDirectory(Path.Combine(_watched, "setup")).FullName;
            // The second path does not exist, so the monitor has to watch a missing folder
            // alongside a real one.
            FileSystemMonitor.Instance.StartMonitoring(new[] { _watched, Path.Combine(_root, "missing") }, _copies);
            // Mono's watcher takes a moment to watch the folders.
            Thread.Sleep(500);

            string package = Path.Combine(setupFolder, "vendor.msi");
            File.WriteAllBytes(package, new byte[] { 1, 2, 3, 4 });
            // Only the MSI*.LOG file should be reported as a log; other.log must not be, since
            // exactly one log is asserted.
            File.WriteAllText(Path.Combine(_watched, "other.log"), "not an installer log");
            string log = Path.Combine(_watched, "MSI4a1b2.LOG");
            File.WriteAllText(log, "=== Verbose logging started ===");

            // After one package and one log have arrived, the test waits one more second so that
            // any reports caused by the copies can show up.
            Assert.True(WaitFor(() => _packages.Count > 0 && _logs.Count > 0));
            // Changes of the copies must not come back as packages of their own.
            Thread.Sleep(1000);

            var found = Assert.Single(_packages);
            Assert.True(found.IsMsi);
            Assert.Equal(package, found.OriginalPath);
            Assert.Equal("vendor.msi", found.OriginalName);
            // The copy lies under the copies folder, which itself sits inside the watched folder.
            Assert.StartsWith(_copies, found.TempPath);
            // The copy may finish after the report arrives, so the test waits until it is marked
            // copied and holds all 4 bytes.
            Assert.True(WaitFor(() => found.IsCopied && File.ReadAllBytes(found.TempPath).Length == 4));
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(found.TempPath));

            var foundLog = Assert.Single(_logs);
            Assert.False(foundLog.IsMsi);
            Assert.Equal(log, foundLog.OriginalPath);
            // A log is not copied: its TempPath is its original path.
            Assert.Equal(log, foundLog.TempPath);
        }

        [Fact]
        public void PackageStillBeingWritten_IsCopiedAgainOnChange_ReportedOnce()
        {
            // With no folders watched, only the explicit AddMsiFile calls below can report a
            // package.
            FileSystemMonitor.Instance.StartMonitoring(new string[0], _copies);
            string package = Path.Combine(_watched, "vendor.msi");
            File.WriteAllBytes(package, new byte[] { 1, 2 });

            // The file grows from 2 to 5 bytes between the Created and Changed events. It is
            // reported once, and the copy must hold the 5 bytes.
            FileSystemMonitor.Instance.AddMsiFile(new FileSystemEventArgs(WatcherChangeTypes.Created, _watched, "vendor.msi"));
            File.WriteAllBytes(package, new byte[] { 1, 2, 3, 4, 5 });
            FileSystemMonitor.Instance.AddMsiFile(new FileSystemEventArgs(WatcherChangeTypes.Changed, _watched, "vendor.msi"));

            // The check runs without WaitFor, so AddMsiFile is expected to report and copy before
            // it returns.
            var found = Assert.Single(_packages);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(found.TempPath));
        }

        private bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now + Timeout;
            while (DateTime.Now < end)
            {
                // The condition reads both lists, so it runs while both locks are held.
                lock (_packages)
                lock (_logs)
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                // The loop wakes on a handler's signal or after 200 ms, then checks again.
                _found.WaitOne(200);
            }
            return false;
        }
    }
}
