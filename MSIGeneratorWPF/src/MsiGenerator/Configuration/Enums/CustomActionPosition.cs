namespace MsiGenerator.Configuration.Enums
{
    /// <summary>
    /// Where the permissions custom action is sequenced, in the order of the profile editor's
    /// list. The names hold the standard action it comes before, which is what the package build
    /// looks for in the profile's CAPosition.
    /// </summary>
    public enum CustomActionPosition
    {
        BeforeInstallFinalize,
        BeforePublishProduct,
        BeforePublishFeatures,
        BeforePublishComponents
    }
}
