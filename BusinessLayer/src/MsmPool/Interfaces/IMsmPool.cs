using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BusinessLayer.MsmPool.Interfaces
{
    /// <summary>
    /// The Msm pool
    /// </summary>
    public interface IMsmPool
    {
        /// <summary>
        /// Path to pool
        /// </summary>
        string MsmPoolPath { get; set; }

        /// <summary>
        /// Path to pool cache
        /// </summary>
        string MsmPoolCachePath { get; set; }

        /// <summary>
        /// Is cache used to create pool
        /// </summary>
        bool IsCacheUsed { get; }

        /// <summary>
        /// Gets or sets the files.
        /// </summary>
        /// <value>
        /// The files.
        /// </value>
        IEnumerable<IFileItem> Files { get; set; }

        /// <summary>
        /// Registry entries collected from every module in the pool.
        /// </summary>
        IEnumerable<IRegistryItem> Registries { get; set; }

        /// <summary>
        /// Gets or sets the msms.
        /// </summary>
        List<IMsmItem> Msms { get; set; }

        /// <summary>
        /// Finds the files with specified predicate.
        /// </summary>
        /// <param name="predicate">The predicate.</param>
        /// <returns></returns>
        List<IFileItem> FindFiles(Predicate<IFileItem> predicate);

        ///<summary>
        /// Finds the file or all files related to directory.
        /// </summary>
        /// <returns></returns>
        List<IFileItem> FindFiles(string fullPath);

        /// <summary>
        /// Finds the registries.
        /// </summary>
        List<IRegistryItem> FindRegistries(Predicate<IRegistryItem> predicate);

        /// <summary>
        /// Finds the registries.
        /// </summary>
        List<IRegistryItem> FindRegistries(string fullPath);

        /// <summary>
        /// The suppression covers the naming rule for this member only.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "MPE.Core.FileSystemStorage.DirectoryItem", Justification = "It is because MPE.Core.FileSystemStorage.DirectoryItem is a type in a external assemble. Can't avoid this.")]
        IDirectoryItem FindDirectory(string fullPath);

        /// <summary>
        /// Returns a single key item by full path.
        /// </summary>
        IRegistryKeyItem FindRegistryKey(string fullPath);

        /// <summary>
        /// Loads this pool from msms.
        /// </summary>
        void Load();

        /// <summary>
        /// Refreshes this pool from msms.
        /// </summary>
        void Refresh();
    }
}
