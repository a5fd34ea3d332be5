namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    /// <summary>
    /// Tells whether a list item excludes or includes matching nodes.
    /// </summary>
    public enum ExlusionListItemType
    {
        Exclusion,
        Inclusion,
        Exclude = Exclusion,
        Include = Inclusion,
        // The old wait screen's name for a rule that excludes what matches its pattern.
        SimpleStringDependent = Exclusion
    }
}
