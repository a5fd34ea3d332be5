using System.Collections.Generic;
using MsiGenerator.Configuration.Enums;

namespace MsiGenerator.Configuration
{
    /// <summary>
    /// The settings of one build profile (.profile file) as the profile editor changes them;
    /// <see cref="ProfileManager"/> reads and writes them.
    /// </summary>
    public interface IProfileConfiguration
    {
        /// <summary>
        /// The template package, as a full path or a name in the program's Templates folder.
        /// </summary>
        string ProfileTemplate { get; set; }

        CompressionType CompressionType { get; set; }

        bool IsAdminImage { get; set; }

        ProfilePermissions Permissions { get; }

        TransformFeatureBehavior TransformFeatureBehavior { get; set; }

        string TransformPerMachineFeatureName { get; set; }

        string TransformPerUserFeatureName { get; set; }

        bool IsTransformUpdateAddFiles { get; set; }

        bool IsTransformUpdateUpdateFiles { get; set; }

        bool IsTransformUpdateAddRegistry { get; set; }

        bool IsTransformUpdateUpdateRegistry { get; set; }

        bool IsTransformUpdateProperties { get; set; }

        bool IsTransformUpdateFeatures { get; set; }

        int CodePage { get; set; }

        ShortcutsParseType ShortcutsParseType { get; set; }

        bool IsExcludeDesktopShortcuts { get; set; }

        bool IsExcludeQuickLaunchShortcuts { get; set; }

        bool IsExcludeUninstallShortcuts { get; set; }

        bool UseAppIdTable { get; set; }

        bool UseClassTable { get; set; }

        bool UseProgIdTable { get; set; }

        bool UseTypeLibTable { get; set; }

        bool UseExtensionTable { get; set; }

        bool UseMimeTable { get; set; }

        bool UseVerbTable { get; set; }

        bool UseServicesTable { get; set; }

        bool UseOdbcDataSourceTable { get; set; }

        bool UseMsiFileHashTable { get; set; }

        bool IsCheckForNetAssemblies { get; set; }

        bool IsAddActiveSetup { get; set; }

        bool IsExcludeEmptyUserFolder { get; set; }

        bool IsExcludeUserFolderFromRemoveFileTable { get; set; }

        string PerUserComponentName { get; set; }

        string PerUserFeatureName { get; set; }

        /// <summary>
        /// The folder of the build logs; empty means the per-user Logs folder.
        /// </summary>
        string PathToLog { get; set; }

        bool IsScanForMsm { get; set; }

        List<MsmPoolLocation> MsmPoolLocations { get; }

        List<ProfileProperty> Properties { get; }

        ProfileSummaryInfo SummaryInfo { get; }

        List<ProfileShortcut> Shortcuts { get; }
    }
}
