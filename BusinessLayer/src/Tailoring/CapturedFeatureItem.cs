using MSILayer;
using Tordadex.MsiEditor.Common;

namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// A feature of the package with its row of the Feature table; an item captured from the
    /// emulated installation also holds the state the installation gave the feature.
    /// </summary>
    public class CapturedFeatureItem
    {
        public CapturedFeatureItem(string feature, int level, FeatureAttributes attributes, InstallState action)
        {
            Feature = feature;
            Level = level;
            Attributes = attributes;
            Action = action;
        }

        public string Feature { get; private set; }

        public int Level { get; private set; }

        public FeatureAttributes Attributes { get; private set; }

        /// <summary>
        /// What the emulated installation did with the feature: Absent, LocalInstalled, Source or
        /// Advertised. Unknown for a feature as the package defines it.
        /// </summary>
        public InstallState Action { get; private set; }

        /// <summary>
        /// The package installs the feature by default when its level is not 0 and not above the
        /// install level.
        /// </summary>
        public bool WillBeinstalled(int installLevel)
        {
            return Level > 0 && Level <= installLevel;
        }

        public bool IsAdvertised
        {
            get { return (Attributes & FeatureAttributes.FavorAdvertise) != 0; }
        }

        public bool IsRunFromSource
        {
            get { return (Attributes & FeatureAttributes.FavorSource) != 0; }
        }

        /// <summary>
        /// The state the package gives the feature by itself at the install level: not installed
        /// wins, then advertised, then run from source, else installed locally.
        /// </summary>
        internal InstallState GetDefaultState(int installLevel)
        {
            if (!WillBeinstalled(installLevel))
            {
                return InstallState.Absent;
            }

            if (IsAdvertised)
            {
                return InstallState.Advertised;
            }

            return IsRunFromSource ? InstallState.Source : InstallState.LocalInstalled;
        }
    }
}
