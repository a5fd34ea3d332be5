namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// Source of registry entry
    /// </summary>
    public enum RegistrySourceType
    {
        /// <summary>
        /// From Registry TABLE
        /// </summary>
        RegistryTable,

        /// <summary>
        /// From Class TABLE
        /// </summary>
        ClassTable,

        /// <summary>
        /// From ProgId TABLE
        /// </summary>
        ProgIdTable,

        /// <summary>
        /// From TypeLib TABLE
        /// </summary>
        TypeLibTable,

        /// <summary>
        /// From Extension TABLE
        /// </summary>
        ExtensionTable,

        /// <summary>
        /// From Verb TABLE
        /// </summary>
        VerbTable,

        /// <summary>
        /// From MIMETable TABLE
        /// </summary>
        MIMETable
    }
}
