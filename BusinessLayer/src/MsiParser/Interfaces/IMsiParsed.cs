using Tordadex.MsiEditor;
using System;
using System.Collections.Generic;

namespace BusinessLayer.MsiParser.Interfaces
{
    /// <summary>
    /// Msi smart storage interface
    /// </summary>
    public interface IMsiParsed
    {
        /// <summary>
        /// List of files in msi
        /// </summary>
        List<IMsiFileItem> Files { get; }

        /// <summary>
        /// List of registry keys in msi
        /// </summary>
        List<IMsiRegistryItem> RegKeys { get; }

        /// <summary>
        /// Msi object from MsiEditor.dll
        /// </summary>
        Msi Msi { get; }

        /// <summary>
        /// Gets the package code (guid).
        /// </summary>
        Guid PackageCode { get; }
    }
}
