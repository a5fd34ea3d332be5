namespace DataLayer
{
    /// <summary>
    /// What writing a record does to its row. A new record starts as Create (the default value);
    /// a record read from a package starts as Not and is written only once it changes. Callers
    /// name the actions in several ways; the aliases share the value.
    /// </summary>
    public enum RecordAction
    {
        Create = 0,
        Append = Create,
        Add = Create,
        Insert = Create,
        Default = Create,

        Not = 1,
        None = Not,
        NONE = Not,
        Nothing = Not,
        DoNone = Not,
        Ignore = Not,
        IGNORE_ACTION = Not,
        Irrelevant = Not,
        DoNotPersist = Not,
        NoChange = Not,
        Nochange = Not,

        Update = 2,
        UPDATE = Update,
        Modify = Update,
        Changed = Update,
        xrmUpdate = Update,

        Delete = 3,
        Drop = Delete,
        Remove = Delete,
        xrmDelete = Delete,

        /// <summary>A row that must be deleted even where other rows still refer to it.</summary>
        CriticalDelete = 4,

        /// <summary>A directory that is left out of the package.</summary>
        Skip = 5,

        /// <summary>A directory of the package that the captured files of a new folder go into.</summary>
        ToNewDirAdded = 6
    }
}
