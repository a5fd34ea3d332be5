// Stand-in for the App-V 5 Sequencer SDK (Microsoft.ApplicationVirtualization.Packaging.Manifest): the element names
// of the asset intelligence part of a package, as the converter writes them into the ingredients.
namespace Microsoft.ApplicationVirtualization.Packaging.Manifest
{
    public static class Tag
    {
        public const string AssetIntelligenceProperties = "AssetIntelligenceProperties";

        public static class AITags
        {
            public const string SoftwareCode = "SoftwareCode";
            public const string ProductName = "ProductName";
            public const string ProductVersion = "ProductVersion";
            public const string Publisher = "Publisher";
            public const string ProductID = "ProductID";
            public const string Language = "Language";
            public const string ChannelCode = "ChannelCode";
            public const string InstallDate = "InstallDate";
            public const string RegisteredUser = "RegisteredUser";
            public const string InstalledLocation = "InstalledLocation";
            public const string CM_DSLID = "CM_DSLID";
            public const string VersionMajor = "VersionMajor";
            public const string VersionMinor = "VersionMinor";
            public const string ServicePack = "ServicePack";
            public const string UpgradeCode = "UpgradeCode";
            public const string OsComponent = "OsComponent";
        }
    }
}
