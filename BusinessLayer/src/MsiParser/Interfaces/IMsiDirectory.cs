namespace BusinessLayer.MsiParser.Interfaces
{
    /// <summary>
    /// Directory of a parsed package. Id carries the package code, so directories from different
    /// packages stay distinct.
    /// </summary>
    public interface IMsiDirectory
    {
        /// <summary>
        /// Full Id of Msi Directory (with package code)
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Id of Msi Directory without package code (current directory name). Can NOT be null
        /// </summary>
        string IdWithoutPackageCode { get; }

        /// <summary>
        /// Parent directory or null
        /// </summary>
        IMsiDirectory Parent { get; }

        /// <summary>
        /// Name of the directory
        /// </summary>
        MsiDirectoryName Name { get; }

        /// <summary>
        /// Flag identy standart Msi directory
        /// </summary>
        bool IsStandardDir { get; }

        /// <summary>
        /// Absolute path to the directory target
        /// </summary>
        string MsiPath { get; }

    }
}
