/*
 * Keeps one shared instance of each installer table model as static properties, so the rest of the
 * layer reads and writes the same tables. The static constructor creates the tables typed by
 * concrete class. The tables typed by a base class (Directory, Property, Registry, RemoveRegistry,
 * IniFile, Shortcut, RemoveFile, ServiceInstall, Environment) and SummaryInfo stay null until a
 * caller assigns them. The four grouping properties build a fresh list from the current property
 * values on each read, so a table assigned later is picked up. IsOptionApplied gates transform
 * options by package type, and GetReferencesToComponent collects the records that point at one
 * component.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MSILayer;
using MSILayer.ColumnDataTypes;

using BusinessLayer.Configurations;
using BusinessLayer.Tables;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Tables.Core.Property;
using BusinessLayer.Tables.CrossTablesObjects;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.FileSystem.IniFile;
using BusinessLayer.Tables.FileSystem.RemoveFile;
using BusinessLayer.Tables.FileSystem.Shortcut;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Misc;
using BusinessLayer.Tables.NET;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Registry.RemoveRegistry;
using BusinessLayer.Tables.Services;
using BusinessLayer.Tables.Wise;
using BusinessLayer.Utils;

namespace BusinessLayer
{
  /// <summary>
  /// Static, so there is one set of tables per process; a value stored in a settable property
  /// replaces the table for every later reader.
  /// </summary>
  internal static class DB
  {
    /// <summary>
    /// Runs once, before the first access to any member of DB. It sets the defaults IsSourceX64 =
    /// false and PackageType.Msi, which IsOptionApplied relies on until a caller changes them.
    /// </summary>
    static DB()
    {
      Component = new Component();
      Feature = new Feature();
      FeatureComponent = new FeatureComponent();

      AppId = new AppID();
      Class = new Class();
      ProgId = new ProgID();
      TypeLib = new TypeLib();

      File = new File();
      MsiFileHash = new MsiFileHash();

      Font = new Font();
      Icon = new Icon();
      Media = new Media();

      MsiAssembly = new MsiAssembly();
      MsiAssemblyName = new MsiAssemblyName();

      CustomAction = new CustomAction();

      Extension = new Extension();
      MIME = new MIME();
      Verb = new Verb();

      ODBCDriver = new ODBCDriver();
      ODBCAttribute = new ODBCAttribute();
      ODBCDataSource = new ODBCDataSource();
      ODBCSourceAttribute = new ODBCSourceAttribute();

      ServiceControl = new ServiceControl();

      InstallExecuteSequence = new InstallExecuteSequence();
      AdvtExecuteSequence = new AdvtExecuteSequence();

      // Created as the base class, but the public setter lets a caller put a different
      // RemoveIniFileBase object in its place.
      RemoveIniFile = new RemoveIniFileBase();
      CreateFolder = new CreateFolder();

      WiseRelease = new WiseRelease();
      WiseReleaseMedia = new WiseReleaseMedia();
      WiseMediaOptions = new WiseMediaOptions();
      WiseSourcePath = new WiseSourcePath();
      Validation = new Validation();

      Permissions = new PermissionsFill();
      IsSourceX64 = false;
      PackageType = PackageType.Msi;
    }

    /// <summary>
    /// Not set by the static constructor, so it is null until assigned.
    /// </summary>
    public static SummaryInfo SummaryInfo { get; set; }

    /// <summary>
    /// Null until a caller assigns it; ParseStrategies, ParseMsiStrategies and AllTables will
    /// contain null in this slot until then.
    /// </summary>
    public static DirectoryBase Directory { get; set; }
    public static Component Component { get; private set; }
    public static Feature Feature { get; private set; }
    public static FeatureComponent FeatureComponent { get; private set; }
    /// <summary>
    /// Listed first in ParseStrategies, ParseMsiStrategies and AllTables, and null until assigned.
    /// </summary>
    public static PropertyBase Property { get; set; }

    public static RegistryBase Registry { get; set; }
    public static RemoveRegistryBase RemoveRegistry { get; set; }

    public static AppID AppId { get; private set; }
    public static Class Class { get; private set; }
    public static ProgID ProgId { get; private set; }
    public static TypeLib TypeLib { get; private set; }

    public static File File { get; private set; }
    public static IniFileBase IniFile { get; set; }
    public static RemoveIniFileBase RemoveIniFile { get; set; }
    public static MsiFileHash MsiFileHash { get; private set; }
    public static Font Font { get; private set; }
    public static Icon Icon { get; private set; }
    public static ShortcutBase Shortcut { get; set; }
    public static RemoveFileBase RemoveFile { get; set; }
    public static Media Media { get; private set; }

    /// <summary>
    /// Created by the static constructor, yet it has a public setter, unlike most tables built
    /// there.
    /// </summary>
    public static MsiAssembly MsiAssembly { get; set; }
    public static MsiAssemblyName MsiAssemblyName { get; private set; }

    public static CustomAction CustomAction { get; private set; }

    public static Extension Extension { get; private set; }
    public static MIME MIME { get; private set; }
    public static Verb Verb { get; private set; }

    public static ODBCDriver ODBCDriver { get; private set; }
    public static ODBCAttribute ODBCAttribute { get; private set; }
    public static ODBCDataSource ODBCDataSource { get; private set; }
    public static ODBCSourceAttribute ODBCSourceAttribute { get; private set; }

    public static ServiceInstallBase ServiceInstall { get; set; }
    /// <summary>
    /// Also created by the static constructor and replaceable through its public setter.
    /// </summary>
    public static ServiceControl ServiceControl { get; set; }

    public static EnvironmentBase Environment { get; set; }

    public static InstallExecuteSequence InstallExecuteSequence { get; private set; }
    public static AdvtExecuteSequence AdvtExecuteSequence { get; private set; }

    // In diff MSI
    public static CreateFolder CreateFolder { get; private set; }

    // Wise tables
    public static WiseRelease WiseRelease { get; private set; }
    public static WiseReleaseMedia WiseReleaseMedia { get; private set; } 
    public static WiseMediaOptions WiseMediaOptions { get; private set; }
    public static WiseSourcePath WiseSourcePath { get; private set; } 
    public static Validation Validation { get; private set; }

    // Property
    public static PermissionsFill Permissions { get; private set; }
    /// <summary>
    /// Defaults to false in the static constructor; callers set it for a 64-bit source.
    /// </summary>
    public static bool IsSourceX64 { get; set; }
    /// <summary>
    /// Only Mst makes IsOptionApplied consult the current profile; every other value uses the fixed
    /// rule there.
    /// </summary>
    public static PackageType PackageType { get; set; }


    /// <summary>
    /// Property and Directory are added without a cast, so their declared types implement
    /// IParseStrategy. The other seven use "as", so an entry is null when its table is unassigned
    /// or does not implement the interface.
    /// </summary>
    public static IEnumerable<IParseStrategy> ParseStrategies
    {
      get
      {
        return new List<IParseStrategy>
          {
            Property,
            Directory,
            IniFile as IParseStrategy,
            RemoveFile as IParseStrategy,
            Shortcut as IParseStrategy,
            Registry as IParseStrategy,
            RemoveRegistry as IParseStrategy,
            Environment as IParseStrategy,
            ServiceInstall as IParseStrategy
          };
      }
    }

    /// <summary>
    /// Each read returns a new list, in the order written: Property, Feature, FeatureComponent,
    /// Component and Directory come first, and the two sequence tables and Validation come last. An
    /// unassigned base-typed table such as Directory or IniFile appears as null.
    /// </summary>
    public static IEnumerable<IParseMsiStrategy> ParseMsiStrategies
    {
      get
      {
        return new List<IParseMsiStrategy>
          {
            Property,
            Feature,
            FeatureComponent,
            Component,
            Directory,
            File,
            MsiFileHash,
            Media,
            Registry,
            AppId,
            Class,
            Extension,
            MIME,
            ProgId,
            TypeLib,
            Verb,
            ODBCAttribute,
            ODBCSourceAttribute,
            ODBCDriver,
            ODBCDataSource,
            IniFile,
            RemoveIniFile,
            ServiceInstall,
            ServiceControl,
            Shortcut,
            InstallExecuteSequence,
            AdvtExecuteSequence,
            Validation
          };
      }
    }

    /// <summary>
    /// Lists only the tables that implement IFillable. Property, Directory, Component, File and
    /// Registry are not included.
    /// </summary>
    public static IEnumerable<IFillable> Fillables
    {
      get
      {
        return new List<IFillable>
          {
            // Tables for fill
            MsiFileHash,
            Font, 
            Environment,
            ServiceInstall,
            ODBCDriver,
            ODBCDataSource,
            Feature,
            FeatureComponent,
            Icon,
            Shortcut,
            AppId,
            Class,
            TypeLib,
            ProgId,
            Extension,
            MIME,
            Verb,
            Media,
            MsiAssembly,
            WiseRelease,
            WiseReleaseMedia,
            WiseSourcePath
          };
      }
    }

    /// <summary>
    /// The widest grouping. It is the only one that holds CreateFolder, RemoveFile, RemoveRegistry,
    /// Font, CustomAction, MsiAssemblyName and WiseMediaOptions together with the rest.
    /// </summary>
    public static IEnumerable<ITable> AllTables
    {
      get
      {
        return new List<ITable>
          {
            Property,
            Directory,
            Component,

            File,
            IniFile,
            RemoveIniFile,
            RemoveFile,
            MsiFileHash,
            Font,

            Registry,
            RemoveRegistry,

            Environment,

            ServiceInstall,
            ServiceControl,

            ODBCDriver,
            ODBCAttribute,
            ODBCDataSource,
            ODBCSourceAttribute,

            Feature,
            FeatureComponent,

            Icon,
            Shortcut,

            AppId,
            Class,
            TypeLib,
            ProgId,
            Extension,
            MIME,
            Verb,

            Media,
            MsiAssembly,
            MsiAssemblyName,

            CustomAction,
            InstallExecuteSequence,
            AdvtExecuteSequence,

            CreateFolder,

            // Wise
            WiseRelease,
            WiseReleaseMedia,
            WiseSourcePath,
            WiseMediaOptions,
            Validation
          };
      }
    }

    /// <summary>
    /// For any package type other than Mst, every option counts as applied except Features. For
    /// example, with PackageType.Msi, Features gives false and any other option gives true.
    /// </summary>
    public static bool IsOptionApplied(TransformUpdate option)
    {
      if (PackageType != PackageType.Mst)
      {
        if (option == TransformUpdate.Features)
          return false;

        return true;
      }

      // Only for a transform package is the answer read per option from the current profile's
      // TransformUpdateOptions.
      return ProfileConfiguration.CurrentProfile
        .TransformUpdateOptions[option];
    }

    /// <summary>
    /// Returns a new list of the records in 19 tables whose component column equals the given
    /// identifier. The list is grouped by table in the order the tables are checked. The record in
    /// the Component table itself is not included. A component that nothing references yields an
    /// empty list.
    /// </summary>
    public static IEnumerable<IRecord> GetReferencesToComponent(Identifier component)
    {
      if (component == null)
        throw new ArgumentNullException("component");

      // Component is looked up by key, so the identifier must already be a key there; otherwise
      // this throws ArgumentException rather than returning an empty list.
      if (!Component.ContainsKey(component))
        throw new ArgumentException("Component must be in DB", "component");

      var referenceRecords = new List<IRecord>();
      // The null check matters for tables assigned by callers, which can still be null. The Any()
      // check skips empty tables, and skipping them does not change the result.
      if (File != null && File.Any())
        referenceRecords.AddRange(File.Values
          .Where(item => item.Component_ == component));

      if (Registry != null && Registry.Any())
        referenceRecords.AddRange(Registry.Values
          .Where(item => item.Component_ == component));

      // Here the column is named Component rather than Component_. The name differs by table, so
      // each block must use the name its record type exposes.
      if (FeatureComponent != null && FeatureComponent.Any())
        referenceRecords.AddRange(FeatureComponent.Values
          .Where(item => item.Component == component));

      if (Class != null && Class.Any())
        referenceRecords.AddRange(Class.Values
          .Where(item => item.Component_ == component));

      // CreateFolder is never replaced after the static constructor, so only the Any() check can
      // skip it.
      if (CreateFolder != null && CreateFolder.Any())
        referenceRecords.AddRange(CreateFolder.Values
          .Where(item => item.Component == component));

      if (Environment != null && Environment.Any())
        referenceRecords.AddRange(Environment.Values
          .Where(item => item.Component == component));

      if (Extension != null && Extension.Any())
        referenceRecords.AddRange(Extension.Values
          .Where(item => item.Component_ == component));

      if (IniFile != null && IniFile.Any())
        referenceRecords.AddRange(IniFile.Values
          .Where(item => item.Component == component));

      if (MsiAssembly != null && MsiAssembly.Any())
        referenceRecords.AddRange(MsiAssembly.Values
          .Where(item => item.Component_ == component));

      if (MsiAssemblyName != null && MsiAssemblyName.Any())
        referenceRecords.AddRange(MsiAssemblyName.Values
          .Where(item => item.Component == component));

      if (ODBCDataSource != null && ODBCDataSource.Any())
        referenceRecords.AddRange(ODBCDataSource.Values
          .Where(item => item.Component_ == component));

      if (ODBCDriver != null && ODBCDriver.Any())
        referenceRecords.AddRange(ODBCDriver.Values
          .Where(item => item.Component_ == component));

      // RemoveFile, RemoveIniFile and RemoveRegistry are checked as well, so records that remove
      // items also count as references.
      if (RemoveFile != null && RemoveFile.Any())
        referenceRecords.AddRange(RemoveFile.Values
          .Where(item => item.Component == component));

      if (RemoveIniFile != null && RemoveIniFile.Any())
        referenceRecords.AddRange(RemoveIniFile.Values
          .Where(item => item.Component == component));

      if (RemoveRegistry != null && RemoveRegistry.Any())
        referenceRecords.AddRange(RemoveRegistry.Values
          .Where(item => item.Component_ == component));

      if (ServiceControl != null && ServiceControl.Any())
        referenceRecords.AddRange(ServiceControl.Values
          .Where(item => item.Component_ == component));

      if (ServiceInstall != null && ServiceInstall.Any())
        referenceRecords.AddRange(ServiceInstall.Values
          .Where(item => item.Component == component));

      if (Shortcut != null && Shortcut.Any())
        referenceRecords.AddRange(Shortcut.Values
          .Where(item => item.Component == component));

      if (TypeLib != null && TypeLib.Any())
        referenceRecords.AddRange(TypeLib.Values
          .Where(item => item.Component_ == component));

      // A record whose table holds it would be added once, since each table is scanned only once.
      return referenceRecords;
    }
  }
}
