using System;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots.Snapshots;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    public interface ISnapshotTool : IConfigurationNode
    {
        [Obsolete("I suppose this property is not needed anymore.")]
        bool Use { get; set; }

        /// <summary>
        /// Removes what the tool left for this snapshot id in the directory.
        /// </summary>
        void CleanUp(string snapshotDirPath, int snapshotId = 0);

        [Obsolete("Old logic. Not used anymore", true)]
        bool CreateSnapShot(string snapshotDirPath, int snapshotId, bool copyFiles);

        /// <summary>
        /// The semaphor selects which file system and registry scans run, including permission
        /// scans.
        /// </summary>
        bool CreateMultiSnapshot(string snapshotDirPath, int snapshotId, bool copyFiles, SnapshotManager.SnapshotSemaphor semaphor);

        /// <summary>
        /// When no second path is given, the call gets null.
        /// </summary>
        bool Compare(string snapshotDirPath, string snapshotDirPath2 = null);

        bool IsSnapshotCreated(string snapshotDirPath, int snapshotId);

        void Reset();

        /// <summary>
        /// Each Is...External flag tells whether the tool itself produces that kind of snapshot.
        /// </summary>
        bool IsRegistrySnaphotExternal { get; }

        bool IsLoaclFilesSnapshotExternal { get; }

        bool IsNetworkFilesSnapshotExternal { get; }

        bool IsPrintersSnapshotExternal { get; }

        bool IsEnvVarsSnapshotExternal { get; }

        bool IsServicesSnapshotExternal { get; }

        bool IsNetworkAdaptersSnapshotExternal { get; }

        bool IsPermissionSnapshotExternal { get; }

        [Obsolete("We never really configure the tool")]
        void Configure(XElement toolConfigNode);

        ToolMonitor Monitor { get; }

        /// <summary>
        /// Adds the tool's results from the snapshot directory into the diff summary; the document
        /// is passed by ref.
        /// </summary>
        void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath);
    }
}
