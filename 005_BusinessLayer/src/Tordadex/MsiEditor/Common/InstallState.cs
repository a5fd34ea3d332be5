namespace Tordadex.MsiEditor.Common
{
    /// <summary>
    /// Installation state of a component, as MsiGetComponentPath returns it.
    /// </summary>
    public enum InstallState
    {
        NotUsed = -7,
        BadConfig = -6,
        Incomplete = -5,
        SourceAbsent = -4,
        MoreData = -3,
        InvalidArg = -2,
        Unknown = -1,
        Broken = 0,
        Advertised = 1,
        Absent = 2,
        LocalInstalled = 3,
        Source = 4,
        Default = 5
    }
}
