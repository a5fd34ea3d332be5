/*
 * Supplies the MsiGenerator parse strategy for each table kind through the same
 * IApplicationStrategy contract as the AppDeploy variant, so a caller can switch source formats by
 * swapping this object. Every getter returns a newly constructed strategy, so no instance or state
 * is shared between reads or between callers.
 */
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Tables.Core.Property.ParseStrategies;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies;
using BusinessLayer.Tables.FileSystem.RemoveFile.ParseStrategies;
using BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies;
using BusinessLayer.Tables.Services.ParseStrategies;

namespace BusinessLayer.Tables.Base
{
    /// <summary>
    /// Init MsiGenerator parse strategies for Directory, Registry and Property tables
    /// </summary>
    public class MsiApplicationStrategy : IApplicationStrategy
    {
        /// <summary>
        /// Each read constructs a fresh object, so a caller that needs the same parser for a whole
        /// table should hold on to the returned instance.
        /// </summary>
        public IDirectoryParseStrategy DirectoryParseStrategy
        {
            get { return new MsiGeneratorDirectoryParseStrategy(); }
        }

        public IRegistryParseStrategy RegistryParseStrategy
        {
            get { return new MsiGeneratorRegistryParseStrategy(); }
        }

        public IIniFileParseStrategy IniFileParseStrategy
        {
            get { return new MsiGeneratorIniFileParseStrategy(); }
        }

        public Core.Property.ParseStrategies.IPropertyParseStrategy PropertyParseStrategy
        {
            get { return new MsiGeneratorPropertyParseStrategy(); }
        }

        public IRemoveFileParseStrategy RemoveFileParseStrategy
        {
            get { return new MsiGeneratorRemoveFileParseStrategy(); }
        }

        public IRemoveRegistryParseStrategy RemoveRegistryParseStrategy
        {
            get { return new MsiGeneratorRemoveRegistryParseStrategy(); }
        }

        public IShortcutParseStrategy ShortcutParseStrategy
        {
            get { return new MsiGeneratorShortcutParseStrategy(); }
        }

        public IEnvironmentParseStrategy EnvironmentParseStrategy
        {
            get { return new MsiGeneratorEnvironmentParseStrategy(); }
        }

        public IServiceInstallParseStrategy ServiceInstallParseStrategy
        {
            get { return new MsiGeneratorServiceInstallParseStrategy(); }
        }
    }
}
