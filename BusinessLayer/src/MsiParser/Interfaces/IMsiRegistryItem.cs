using MSILayer;

namespace BusinessLayer.MsiParser.Interfaces
{
    /// <summary>
    /// Interface for realization regitry items
    /// </summary>
    public interface IMsiRegistryItem
    {
        /// <summary>
        /// Source type of registry entry: from Registry TABLE or from ClassTable or another table
        /// </summary>
        MsiRegistryOrigin Origin { get; }

        /// <summary>
        /// Full path for current registry item
        /// </summary>
        string FullPath { get; }

        /// <summary>
        /// Root of registry
        /// </summary>
        RegistryRoots Root { get; }

        /// <summary>
        /// Registry key path (could be unresolved)
        /// </summary>
        string Key { get; }

        /// <summary>
        /// Registry key path (resolved)
        /// </summary>
        string ResolvedKey { get; set; }

        /// <summary>
        /// Registry Name (could be unresolved)
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Registry Name (resolved)
        /// </summary>
        string ResolvedName { get; set; }

        /// <summary>
        /// Registry value (could be unresolved)
        /// </summary>
        string Value { get; }

        /// <summary>
        /// Registry value (resolved)
        /// </summary>
        string ResolvedValue { get; set; }

        /// <summary>
        /// The component system ID of the registry entry
        /// </summary>
        string ComponentId { get; }
    }
}
