using System;
using System.Collections.Generic;

namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// What an emulated installation of a package found: the package's own properties,
    /// directories and features, and the properties, directory paths and feature states the
    /// installation ended with. A cancelled run and a run stopped by the launch conditions give
    /// the two shared results instead.
    /// </summary>
    public class ProcessingResult
    {
        public static readonly ProcessingResult CanceledByUserResult = new ProcessingResult();

        public static readonly ProcessingResult LaunchConditionsNotPassedResult = new ProcessingResult();

        public ProcessingResult()
        {
            BeforeProperties = new Dictionary<string, string>(StringComparer.Ordinal);
            AfterProperties = new Dictionary<string, string>(StringComparer.Ordinal);
            DirectoryNames = new HashSet<string>(StringComparer.Ordinal);
            BeforeDirectories = new Dictionary<string, string>(StringComparer.Ordinal);
            BeforeFeatures = new List<CapturedFeatureItem>();
            AfterInstallFeatures = new List<CapturedFeatureItem>();
        }

        /// <summary>
        /// The rows of the package's Property table.
        /// </summary>
        internal Dictionary<string, string> BeforeProperties { get; private set; }

        /// <summary>
        /// The properties as the installation ended (the last property dump of the log).
        /// </summary>
        internal Dictionary<string, string> AfterProperties { get; private set; }

        /// <summary>
        /// The keys of the package's Directory table.
        /// </summary>
        internal HashSet<string> DirectoryNames { get; private set; }

        /// <summary>
        /// The paths the installer first gave the directories, before the user could change them.
        /// </summary>
        internal Dictionary<string, string> BeforeDirectories { get; private set; }

        /// <summary>
        /// The features as the package defines them.
        /// </summary>
        internal List<CapturedFeatureItem> BeforeFeatures { get; private set; }

        /// <summary>
        /// The features with the state the installation gave them.
        /// </summary>
        public List<CapturedFeatureItem> AfterInstallFeatures { get; private set; }
    }
}
