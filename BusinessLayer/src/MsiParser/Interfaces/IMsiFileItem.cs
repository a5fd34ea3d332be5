using MSILayer.ColumnDataTypes;

namespace BusinessLayer.MsiParser.Interfaces
{
    /// <summary>
    /// Interface for msi file table records
    /// </summary>
    public interface IMsiFileItem
    {
        /// <summary>
        /// Absolute path to the file target
        /// </summary>
        string MsiFullPath { get;}

        /// <summary>
        /// File directory
        /// </summary>
        MsiDirectory Directory { get; }

        /// <summary>
        /// File name can be long or short
        /// </summary>
        MsiName Name { get; }

        /// <summary>
        /// File version (e.g. 'v1.0.1')
        /// </summary>
        MsiFileVersion Version { get; }

        /// <summary>
        /// File language id (e.g. 1033)
        /// </summary>
        string Language { get; }

        /// <summary>
        /// File size
        /// </summary>
        uint Size { get; }

        /// <summary>
        /// File attributes (e.g. 16384 - IgnoreChecksum)
        /// </summary>
        uint Attributes { get; }

        /// <summary>
        /// Component id to which file belongs
        /// </summary>
        string ComponentId { get; }

        /// <summary>
        /// File id
        /// </summary>
        string FileId { get; }
    }
}
