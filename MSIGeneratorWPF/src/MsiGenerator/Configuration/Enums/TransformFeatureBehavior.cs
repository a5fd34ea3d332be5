namespace MsiGenerator.Configuration.Enums
{
    /// <summary>
    /// Whether a transform puts the captured resources into new features or into the vendor
    /// package's existing ones, in the order of the profile editor's list. UseExisting is the
    /// FeatureTypeForTransform value the package build reads.
    /// </summary>
    public enum TransformFeatureBehavior
    {
        CreateNew,
        UseExisting
    }
}
