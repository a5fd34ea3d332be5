namespace BusinessLayer.Common
{
    /// <summary>
    /// What a file type rule of a profile is matched against: the file name or its extension.
    /// </summary>
    public enum AppliedToTypeForFileExtension
    {
        // Fields
        FileName,
        FileExtention
    }
}
