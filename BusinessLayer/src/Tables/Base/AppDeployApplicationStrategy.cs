/*
 * Supplies the AppDeploy parse strategy for each table kind through the IApplicationStrategy
 * contract. Table-loading code asks this one object for its Directory, Registry, IniFile,
 * Property, RemoveFile, RemoveRegistry, Shortcut, Environment and ServiceInstall parsers. Every
 * getter builds a new strategy object on each read, so callers share no state through this class.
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
    /// Init AppDeploy parse strategies for Directory, Registry and Property tables
    /// </summary>
    public class AppDeployApplicationStrategy : IApplicationStrategy
    {
        /// <summary>
        /// Reading the property twice yields two separate instances, so a caller that needs one
        /// strategy across several steps should keep the returned object.
        /// </summary>
        public IDirectoryParseStrategy DirectoryParseStrategy
        {
            get { return new AppDeployDirectoryParseStrategy(); }
        }

        public IRegistryParseStrategy RegistryParseStrategy
        {
            get { return new AppDeployRegistryParseStrategy(); }
        }

        public IIniFileParseStrategy IniFileParseStrategy
        {
            get { return new AppDeployIniFileParseStrategy(); }
        }

        /// <summary>
        /// The type is written with its namespace path while the other properties use the short
        /// names from the using directives.
        /// </summary>
        public Core.Property.ParseStrategies.IPropertyParseStrategy PropertyParseStrategy
        {
            get { return new AppDeployPropertyParseStrategy(); }
        }

        public IRemoveFileParseStrategy RemoveFileParseStrategy
        {
            get { return new AppDeployRemoveFileParseStrategy(); }
        }

        public IRemoveRegistryParseStrategy RemoveRegistryParseStrategy
        {
            get { return new AppDeployRemoveRegistryParseStrategy(); }
        }

        public IShortcutParseStrategy ShortcutParseStrategy
        {
            get { return new AppDeployShortcutParseStrategy(); }
        }

        public IEnvironmentParseStrategy EnvironmentParseStrategy
        {
            get { return new AppDeployEnvironmentParseStrategy(); }
        }

        public IServiceInstallParseStrategy ServiceInstallParseStrategy
        {
            get { return new AppDeployServiceInstallParseStrategy(); }
        }
    }
}
