namespace MSIGeneratorWPF.UI.Wizards.TailoringEntities
{
    /// <summary>
    /// How a row of the captured-changes grids differs from the vendor package.
    /// </summary>
    public enum ItemCapturedState
    {
        Added,
        Modified,
        Removed
    }
}
