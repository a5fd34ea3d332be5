namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Places where a shortcut can be found.
    /// </summary>
    public enum ShortcutLocation
    {
        Desktop,
        QuickLaunch,
        Uninstall
    }
}
