namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    /// <summary>
    /// Tells whether a list item excludes or includes matching nodes.
    /// </summary>
    public enum ExlusionListItemType
    {
        Exclusion,
        Inclusion
    }
}
