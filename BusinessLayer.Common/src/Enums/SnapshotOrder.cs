namespace BusinessLayer.Common.Enums
{
    /// <summary>
    /// The ids of the snapshots of a capture, as SnapshotFacade.CreateSnapshot takes them: the
    /// snapshot before the installation is 1.
    /// </summary>
    public static class SnapshotOrder
    {
        public const int First = 1;
    }
}
