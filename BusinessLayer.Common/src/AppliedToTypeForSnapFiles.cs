namespace BusinessLayer.Common
{
    /// <summary>
    /// What an INI or appended file rule of the snapshot settings is matched against: the file
    /// name or its extension. The names are the "apply" values that snapshot.config stores and
    /// SnapshotConfiguration compares with.
    /// </summary>
    public enum AppliedToTypeForSnapFiles
    {
        // Fields
        FileName,
        FileExtention
    }
}
