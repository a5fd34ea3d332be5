using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies;
using BusinessLayer.Tables.Core.Property.ParseStrategies;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies;
using BusinessLayer.Tables.Services.ParseStrategies;

namespace BusinessLayer.Tables.Interfaces
{
  /// <summary>
  /// Provides common interface for application strategy
  /// </summary>
  public interface IApplicationStrategy
  {
    #region Properties

    /// <summary>
    /// Gets a strategy for parsing Directory table records.
    /// </summary>
    IDirectoryParseStrategy DirectoryParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing Registry table records.
    /// </summary>
    IRegistryParseStrategy RegistryParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing IniStrategy table records.
    /// </summary>
    IIniFileParseStrategy IniFileParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing Property table records.
    /// </summary>
    IPropertyParseStrategy PropertyParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing RemoveFile table records.
    /// </summary>
    IRemoveFileParseStrategy RemoveFileParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing RemoveRegistry table records.
    /// </summary>
    IRemoveRegistryParseStrategy RemoveRegistryParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing Shortcut table records.
    /// </summary>
    IShortcutParseStrategy ShortcutParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing Environment table records.
    /// </summary>
    IEnvironmentParseStrategy EnvironmentParseStrategy { get; }

    /// <summary>
    /// Gets a strategy for parsing ServiceInstall table records.
    /// </summary>
    IServiceInstallParseStrategy ServiceInstallParseStrategy { get; }

    #endregion
  }
}
