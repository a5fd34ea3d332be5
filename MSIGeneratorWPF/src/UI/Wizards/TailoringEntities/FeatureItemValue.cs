namespace MSIGeneratorWPF.UI.Wizards.TailoringEntities
{
    /// <summary>
    /// The state of a feature in the tailoring wizard; NoChange is installed as the package
    /// installs it, locally.
    /// </summary>
    public enum FeatureItemValue
    {
        NoChange,
        NotInstall,
        Advertise,
        RunFromSource
    }
}
