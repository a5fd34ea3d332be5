namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// A row of the table that compares the two ways to capture an installation: a feature and
    /// whether capturing by monitoring and capturing by snapshots offer it.
    /// </summary>
    public class ListViewSelectPackagingMethodFeatures
    {
        public ListViewSelectPackagingMethodFeatures(string feature, bool isMonitoringFeature, bool isSnapshotFeature)
        {
            Feature = feature;
            IsMonitoringFeature = isMonitoringFeature;
            IsSnapshotFeature = isSnapshotFeature;
        }

        public string Feature { get; private set; }

        public bool IsMonitoringFeature { get; private set; }

        public bool IsSnapshotFeature { get; private set; }
    }
}
