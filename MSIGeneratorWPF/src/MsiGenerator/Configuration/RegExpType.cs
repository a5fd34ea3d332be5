namespace MsiGenerator.Configuration
{
    /// <summary>
    /// The kind of a shortcut rule stored in a profile. The names are the Type values of the
    /// profile's Shortcut elements.
    /// </summary>
    public enum RegExpType
    {
        DirBlackList,
        StartMenuBlackList,
        StartMenuWhiteList,
        DesktopWhiteList,
        QuickLaunchWhiteList
    }
}
