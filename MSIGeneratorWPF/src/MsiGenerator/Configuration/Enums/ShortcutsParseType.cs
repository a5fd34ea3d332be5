namespace MsiGenerator.Configuration.Enums
{
    /// <summary>
    /// Which shortcuts become advertised, in the order of the profile editor's list; the names are
    /// the AdvertizingShortcuts values of the .profile file.
    /// </summary>
    public enum ShortcutsParseType
    {
        AllShortcuts,
        ExecutableFilesOnly,
        None
    }
}
