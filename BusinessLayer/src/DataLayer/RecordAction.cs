namespace DataLayer
{
    /// <summary>
    /// What writing a record does to its row. A new record starts as Create (the default value);
    /// a record read from a package starts as Not and is written only once it changes.
    /// </summary>
    public enum RecordAction
    {
        Create = 0,

        Not = 1,

        Update = 2,

        Delete = 3,

        /// <summary>A row that must be deleted even where other rows still refer to it.</summary>
        CriticalDelete = 4,

        /// <summary>A directory that is left out of the package.</summary>
        Skip = 5,

        /// <summary>A directory of the package that the captured files of a new folder go into.</summary>
        ToNewDirAdded = 6
    }
}
