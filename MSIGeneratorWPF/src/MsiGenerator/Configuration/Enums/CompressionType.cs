namespace MsiGenerator.Configuration.Enums
{
    /// <summary>
    /// Where a profile puts the package's files. The order is that of the profile editor's list
    /// ("Uncompressed", "Compressed in MSI", "Compressed in CAB"); the names are the CompressType
    /// values of the .profile file.
    /// </summary>
    public enum CompressionType
    {
        Uncompressed,
        CompressedInMsi,
        CompressedInSepCab
    }
}
