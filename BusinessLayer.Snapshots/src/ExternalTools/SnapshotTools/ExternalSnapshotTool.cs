using System;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Snapshots.Snapshots;
using log4net;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// The snapshot tool that SnapshotManager asks, step by step, whether an outside program takes
    /// over a part of the snapshot or of the compare. No such program is part of the product, so
    /// this tool takes over no part (every Is...External is false), starts nothing and has nothing
    /// to merge: the snapshot manager does all the work itself. Use only tells the manager to go
    /// on with snapshots that already exist in the snapshot folder.
    /// </summary>
    public class ExternalSnapshotTool : ISnapshotTool
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ToolMonitor _monitor = new ToolMonitor(new Process[0]);

        /// <summary>
        /// How the user chose to capture the installation; the screens read it to pick their texts
        /// and whether the capture resumes after a reboot.
        /// </summary>
        public enum PackagingMethodEnum
        {
            /// <summary>
            /// Snapshots before and after the installation.
            /// </summary>
            Snapshotting,
            /// <summary>
            /// Monitoring of the installation.
            /// </summary>
            Monitoring,
            /// <summary>
            /// A vendor MSI is installed and captured.
            /// </summary>
            MSI,
            /// <summary>
            /// The installation runs right after the first snapshot.
            /// </summary>
            Immediately,
            /// <summary>
            /// Instrumentation with SysTracer monitoring.
            /// </summary>
            InstrumentationAndSysTracerMonitoring
        }

        public static PackagingMethodEnum PackagingMethod { get; set; }

        /// <summary>
        /// The tool in use; null until Configure has run.
        /// </summary>
        public static ISnapshotTool Current { get; private set; }

        /// <summary>
        /// Makes a tool the current one. Use starts off.
        /// </summary>
        public static void Configure()
        {
            Current = new ExternalSnapshotTool();
        }

        #region ISnapshotTool

        public string NodeName
        {
            get { return "ExternalSnapshotTool"; }
        }

        public void SaveConfiguration(XmlElement element)
        {
            element.SetAttribute("use", Use.ToString());
        }

        public bool Use { get; set; }

        /// <summary>
        /// This tool keeps no files of its own in the snapshot folder, so there is nothing to
        /// remove; the snapshot files themselves are removed by SnapshotManager.CleanUp.
        /// </summary>
        public void CleanUp(string snapshotDirPath, int snapshotId = 0)
        {
        }

        public bool CreateSnapShot(string snapshotDirPath, int snapshotId, bool copyFiles)
        {
            return CreateMultiSnapshot(snapshotDirPath, snapshotId, copyFiles, new SnapshotManager.SnapshotSemaphor());
        }

        /// <summary>
        /// No outside program is there to take the snapshot, so none is started and false is
        /// returned; the snapshot manager scans everything itself and the semaphor stays down.
        /// </summary>
        public bool CreateMultiSnapshot(string snapshotDirPath, int snapshotId, bool copyFiles, SnapshotManager.SnapshotSemaphor semaphor)
        {
            Log.DebugFormat("No external snapshot program; snapshot {0} in '{1}' is taken by the snapshot manager alone.", snapshotId, snapshotDirPath);
            return false;
        }

        /// <summary>
        /// No outside program is there to compare, so none is started and false is returned; the
        /// monitor then has nothing to wait for.
        /// </summary>
        public bool Compare(string snapshotDirPath, string snapshotDirPath2 = null)
        {
            Log.DebugFormat("No external snapshot program; '{0}' is compared by the snapshot manager alone.", snapshotDirPath);
            return false;
        }

        /// <summary>
        /// A snapshot counts as created when its packed file (snapshot&lt;id&gt;.mgsn) or its
        /// unpacked XML (snapshot&lt;id&gt;.xml) is in the folder and not empty.
        /// </summary>
        public bool IsSnapshotCreated(string snapshotDirPath, int snapshotId)
        {
            if (string.IsNullOrEmpty(snapshotDirPath))
                return false;

            foreach (var extension in new[] { ".mgsn", ".xml" })
            {
                var path = ZlpPathHelper.Combine(snapshotDirPath, "snapshot" + snapshotId + extension);
                if (ZlpIOHelper.FileExists(path) && new ZlpFileInfo(path).Length > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the next compare with a monitor that watches nothing, as this tool starts no
        /// process.
        /// </summary>
        public void Reset()
        {
            _monitor = new ToolMonitor(new Process[0]);
        }

        public bool IsRegistrySnaphotExternal
        {
            get { return false; }
        }

        public bool IsLoaclFilesSnapshotExternal
        {
            get { return false; }
        }

        public bool IsNetworkFilesSnapshotExternal
        {
            get { return false; }
        }

        public bool IsPrintersSnapshotExternal
        {
            get { return false; }
        }

        public bool IsEnvVarsSnapshotExternal
        {
            get { return false; }
        }

        public bool IsServicesSnapshotExternal
        {
            get { return false; }
        }

        public bool IsNetworkAdaptersSnapshotExternal
        {
            get { return false; }
        }

        public bool IsPermissionSnapshotExternal
        {
            get { return false; }
        }

        /// <summary>
        /// Reads back what SaveConfiguration wrote.
        /// </summary>
        public void Configure(XElement toolConfigNode)
        {
            var use = toolConfigNode == null ? null : toolConfigNode.Attribute("use");
            bool value;
            if (use != null && bool.TryParse(use.Value, out value))
                Use = value;
        }

        public ToolMonitor Monitor
        {
            get { return _monitor; }
        }

        /// <summary>
        /// The tool produced no results of its own, so the diff is left as the snapshot manager
        /// made it.
        /// </summary>
        public void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath)
        {
        }

        #endregion
    }
}
