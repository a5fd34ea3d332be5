/*
 * Holds one profile's settings as plain properties, together with the XDocument they were read
 * from. LoadProfile fills it one field at a time. SaveProfile writes the settings into a copy of
 * that document, so elements that no property covers are kept.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using MsiGenerator.Configuration.Enums;

namespace MsiGenerator.Configuration
{
    /// <summary>
    /// The settings of a profile as <see cref="ProfileManager"/> read them, together with the
    /// file they were read from, so that saving keeps the settings the editor does not show.
    /// </summary>
    internal class ProfileData : IProfileConfiguration
    {
        /// <summary>
        /// The nested objects and lists are created empty here and their setters are private, so
        /// LoadProfile only adds to them and none of them is null.
        /// </summary>
        public ProfileData(XDocument document)
        {
            // A null document is accepted; SaveProfile then starts a new document instead of
            // copying this one.
            Document = document;
            Permissions = new ProfilePermissions();
            MsmPoolLocations = new List<MsmPoolLocation>();
            Properties = new List<ProfileProperty>();
            SummaryInfo = new ProfileSummaryInfo();
            Shortcuts = new List<ProfileShortcut>();
        }

        /// <summary>
        /// The profile file as it was read.
        /// </summary>
        public XDocument Document { get; private set; }

        public string ProfileTemplate { get; set; }

        /// <summary>
        /// Read from CompressType, or from the IsUncompressedFiles and IsCompress2InternalCab flags
        /// of older files, but saved only as CompressType.
        /// </summary>
        public CompressionType CompressionType { get; set; }

        public bool IsAdminImage { get; set; }

        public ProfilePermissions Permissions { get; private set; }

        /// <summary>
        /// Only the text UseExisting is read as that member; any other FeatureTypeForTransform text
        /// gives CreateNew.
        /// </summary>
        public TransformFeatureBehavior TransformFeatureBehavior { get; set; }

        public string TransformPerMachineFeatureName { get; set; }

        public string TransformPerUserFeatureName { get; set; }

        public bool IsTransformUpdateAddFiles { get; set; }

        public bool IsTransformUpdateUpdateFiles { get; set; }

        public bool IsTransformUpdateAddRegistry { get; set; }

        public bool IsTransformUpdateUpdateRegistry { get; set; }

        public bool IsTransformUpdateProperties { get; set; }

        public bool IsTransformUpdateFeatures { get; set; }

        /// <summary>
        /// Is 0 when the file has no CodePage or one that is not an integer.
        /// </summary>
        public int CodePage { get; set; }

        /// <summary>
        /// Read from AdvertizingShortcuts; in files without that element, IsInstallAllShortcuts
        /// maps to AllShortcuts or None.
        /// </summary>
        public ShortcutsParseType ShortcutsParseType { get; set; }

        public bool IsExcludeDesktopShortcuts { get; set; }

        public bool IsExcludeQuickLaunchShortcuts { get; set; }

        public bool IsExcludeUninstallShortcuts { get; set; }

        public bool UseAppIdTable { get; set; }

        public bool UseClassTable { get; set; }

        public bool UseProgIdTable { get; set; }

        public bool UseTypeLibTable { get; set; }

        public bool UseExtensionTable { get; set; }

        public bool UseMimeTable { get; set; }

        public bool UseVerbTable { get; set; }

        public bool UseServicesTable { get; set; }

        public bool UseOdbcDataSourceTable { get; set; }

        public bool UseMsiFileHashTable { get; set; }

        public bool IsCheckForNetAssemblies { get; set; }

        public bool IsAddActiveSetup { get; set; }

        public bool IsExcludeEmptyUserFolder { get; set; }

        public bool IsExcludeUserFolderFromRemoveFileTable { get; set; }

        public string PerUserComponentName { get; set; }

        public string PerUserFeatureName { get; set; }

        public string PathToLog { get; set; }

        public bool IsScanForMsm { get; set; }

        /// <summary>
        /// A Location entry with an empty Path is dropped when the file is read.
        /// </summary>
        public List<MsmPoolLocation> MsmPoolLocations { get; private set; }

        public List<ProfileProperty> Properties { get; private set; }

        public ProfileSummaryInfo SummaryInfo { get; private set; }

        public List<ProfileShortcut> Shortcuts { get; private set; }
    }
}
