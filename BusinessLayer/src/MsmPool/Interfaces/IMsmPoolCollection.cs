using System.Collections.Generic;

namespace BusinessLayer.MsmPool.Interfaces
{
    /// <summary>
    /// Searches span every pool it holds. Msms and Pools are read-only references, but the lists
    /// they return can still be changed.
    /// </summary>
    public interface IMsmPoolCollection
    {

        /// <summary>
        /// Gets the msms.
        /// </summary>
        List<IMsmItem> Msms { get; }
        
        /// <summary>
        /// Gets the pools.
        /// </summary>
        List<IMsmPool> Pools { get; }

        /// <summary>
        /// Finds the files with specified predicate.
        /// </summary>
        /// <param name="predicate">The predicate.</param>
        /// <returns></returns>
        List<IFileItem> FindFiles(System.Predicate<IFileItem> predicate);

        /// <summary>
        /// Finds the file or all files related to directory.
        /// </summary>
        /// <returns></returns>
        List<IFileItem> FindFiles(string fullPath);

        /// <summary>
        /// Finds the registries.
        /// </summary>
        List<IRegistryItem> FindRegistries(System.Predicate<IRegistryItem> predicate);

        /// <summary>
        /// Finds the registries.
        /// </summary>
        List<IRegistryItem> FindRegistries(string fullPath);

        /// <summary>
        /// Loads this pool.
        /// </summary>
        void Load();
    }
}
