namespace MSILayer
{
    /// <summary>
    /// Names of installer tables.
    /// </summary>
    public static class TableNames
    {
        public const string ServiceControl = "ServiceControl";
        public const string MsiAssembly = "MsiAssembly";
        public const string MsiAssemblyName = "MsiAssemblyName";
    }

    /// <summary>
    /// Column names of the MsiAssembly table.
    /// </summary>
    public static class AssemblyColumns
    {
        public const string Component_ = "Component_";
        public const string Feature_ = "Feature_";
        public const string File_Manifest = "File_Manifest";
        public const string File_Application = "File_Application";
        public const string Attributes = "Attributes";
    }
}
