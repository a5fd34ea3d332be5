namespace MsiGenerator.Configuration.Enums
{
    /// <summary>
    /// What the package does with the captured permissions template, in the order of
    /// ProfileConfiguration.ApplyToMsiTexts: 0 applies it with secedit by a custom action
    /// (SECEDIT_INF_FILE_CA), 1 only installs the file (SECEDIT_DONT_APPLY).
    /// </summary>
    public enum ApplyToMsiType
    {
        InfFileCustomAction,
        DontApply
    }
}
