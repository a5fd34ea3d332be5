namespace Tordadex.MsiEditor.Common
{
    /// <summary>
    /// Installation state of a component, as MsiGetComponentPath returns it.
    /// </summary>
    public enum InstallState
    {
        Unknown = -1,
        Advertised = 1,
        Absent = 2,
        LocalInstalled = 3,
        Source = 4
    }
}
