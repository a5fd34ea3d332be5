using System.Collections.Generic;

namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// The differences between a package and the end of its emulated installation. Changed
    /// items pair the state before the installation (Key) with the state after it (Value).
    /// </summary>
    public class CompareResult
    {
        public CompareResult(int finalInstallLevel)
        {
            FinalInstallLevel = finalInstallLevel;
            AddedProperties = new List<CapturedPropertyItem>();
            ChangedProperties = new List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>>();
            RemovedProperties = new List<CapturedPropertyItem>();
            AddedDirectoryProperties = new List<CapturedPropertyItem>();
            ChangedDirectoryProperties = new List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>>();
            RemovedDirectoryProperties = new List<CapturedPropertyItem>();
            FeaturesChangedToNotInstall = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();
            FeaturesChangedToBeInstalled = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();
            FeaturesChangedToAdvertise = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();
            FeaturesChangedToRunFromSource = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();
        }

        /// <summary>
        /// The install level the installation ended with; the feature states before it are judged
        /// at this level.
        /// </summary>
        public int FinalInstallLevel { get; private set; }

        public List<CapturedPropertyItem> AddedProperties { get; private set; }

        public List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>> ChangedProperties { get; private set; }

        public List<CapturedPropertyItem> RemovedProperties { get; private set; }

        public List<CapturedPropertyItem> AddedDirectoryProperties { get; private set; }

        public List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>> ChangedDirectoryProperties { get; private set; }

        public List<CapturedPropertyItem> RemovedDirectoryProperties { get; private set; }

        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToNotInstall { get; private set; }

        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToBeInstalled { get; private set; }

        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToAdvertise { get; private set; }

        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToRunFromSource { get; private set; }
    }
}
