namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Picks the form of the compare output.
    /// </summary>
    public enum CompareResultOption
    {
        DiffFile,
        Cme
    }
}
