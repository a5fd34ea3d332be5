/*
 * Builds MsiAssembly rows, at most one per component, that tie a component to its manifest file,
 * an optional application file, its feature and a .NET or Win32 attribute. IsAssembly loads a file
 * for reflection only and leaves the result in the static _assembly. The next AddRecord call reads
 * that field to add name rows through DB.MsiAssemblyName, so IsAssembly has to be called on the
 * same file just before. Fill runs later to copy each component's feature from FeatureComponent,
 * and each record writes five columns.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;

using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using BusinessLayer.Tables.Base;
using BusinessLayer.Tables.Core;
using ZetaLongPaths;
using MSILayer.ColumnDataTypes;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Tables.NET
{
  internal class MsiAssembly : IdentifierTable<MsiAssemblyRecord>, IFillable
  {
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public override String TableName
    {
      get { return TableNames.MsiAssembly; }
    }

    /// <summary>
    /// Shared by all instances and overwritten by each IsAssembly call; null means the last file
    /// checked could not be resolved to an assembly.
    /// </summary>
    private static Assembly _assembly;
    private Boolean _isPublishActionAdded = false;


    public static bool IsAssembly(string path)
    {
      path = path.ToLower();
      // Cleared first so a failed check cannot leave an assembly from an earlier file for
      // AddRecord to use.
      _assembly = null;
      // non assembly file will throw this exception
      try
      {
        var fileContent = ZlpIOHelper.ReadAllBytes(path);
        _assembly = Assembly.ReflectionOnlyLoad(fileContent);

        return (_assembly != null);
      }
      catch (System.IO.FileLoadException)
      {
        // The assembly has already been loaded.
        // Call ReflectionOnlyGetAssemblies for search likeness loaded assembly
        _log.DebugFormat("{1}: {0}", path, Messages.GetText("ASSEMBLY_LOADED"));
        // The already loaded copy is sought first by the file name of its location, then below by
        // the full display name read from the file, both compared in lower case.
        Assembly[] loadedAssemblies = AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies();
        _assembly =
          loadedAssemblies.FirstOrDefault(
            assembly => (ZlpPathHelper.GetFileNameFromFilePath(assembly.Location) == ZlpPathHelper.GetFileNameFromFilePath(path)));

        if (_assembly == null)
        {
          try
          {
            string assemblyFullName = AssemblyName.GetAssemblyName(path).FullName.ToLower();
            _assembly =
              AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies().FirstOrDefault(
                assembly => (assembly.FullName.ToLower() == assemblyFullName));
          }
          catch
          {
            // A file whose assembly name cannot be read counts as not an assembly.
            return false;
          }
        }

        return (_assembly != null);
      }
      catch (BadImageFormatException)
      {
        // Native or corrupt images end up here and count as not an assembly.
        _assembly = null;
        return false;
      }
      catch (System.IO.FileNotFoundException)
      {
        _assembly = null;
        return false;
      }
    }

    public void AddRecord(Identifier component, Identifier fileManifest, Identifier fileApplication)
    {
      if (!ProfileConfiguration.CurrentProfile.IsCheckForAssemblies)
        return;

      // A second call for the same component is ignored, and so are its name rows.
      if (base.ContainsKey(component))
      {
        return;
      }

      // With no manifest given, the component's key path file stands in unless that key path is a
      // registry key, in which case File_Manifest stays null; Attributes 0 marks a .NET assembly.
      MsiAssemblyRecord assembly =
        this[component] = new MsiAssemblyRecord()
        {
          Component_ = component, //set Foreign key,
          File_Manifest =
            fileManifest == null && !DB.Component[component].IsRegistryKeyPath ? DB.Component[component].KeyPath : fileManifest, //set Foreign key,
          Attributes = 0
        };
      // Name rows come from whatever IsAssembly last loaded; with nothing loaded the row gets no
      // application file and no name rows.
      if (_assembly != null)
      {
        if (fileApplication != null)
        {
          assembly.FileApplication = fileApplication;
        }

        DB.MsiAssemblyName.AddRecord(_assembly, component);
      }

      if (!_isPublishActionAdded)
      {
        _isPublishActionAdded = true;
      }
    }

    public void AddWin32Assmbly(Win32AssemblyInfo info, Identifier fileManifest, Identifier component, Boolean isLocal)
    {
      if (!ProfileConfiguration.CurrentProfile.IsCheckForAssemblies)
        return;

      if (base.ContainsKey(component))
      {
        return;
      }

      MsiAssemblyRecord assembly =
        this[component] = new MsiAssemblyRecord()
        {
          Component_ = component,
          File_Manifest = fileManifest,
          Attributes = MsiAssemblyAttributes.Win32
        };

      if (isLocal)
      {
        // For a local assembly the component's key path file is recorded as its application file.
        assembly.FileApplication = DB.Component[component].KeyPath;
      }
      DB.MsiAssemblyName.AddRecord(info, component);

      if (!_isPublishActionAdded)
      {
        _isPublishActionAdded = true;
      }
    }

    /// <summary>
    /// Must run after FeatureComponent is filled: First throws when a component has no feature row,
    /// and when it has several, the first one found is used.
    /// </summary>
    public void Fill()
    {
      Identifier featureComponent;
      foreach (var assemblyRecord in Values)
      {
        featureComponent =
          DB.FeatureComponent.Values.First(record => record.Component == assemblyRecord.Component_).Feature;
        assemblyRecord.Feature_ = featureComponent;
      }
    }
  }

  internal class MsiAssemblyRecord : RecordBase, IRecord
  {
    [NotNullable]
    public Identifier Component_ { get; set; }

    [NotNullable]
    public Identifier Feature_ { get; set; }

    public Identifier File_Manifest { get; set; }

    public Identifier FileApplication { get; set; }

    public MsiAssemblyAttributes Attributes { get; set; }

    /// <summary>
    /// Always succeeds: the row holds only identifiers and a number, and none of them is checked
    /// against the code page.
    /// </summary>
    public override bool IsCorrectConvert(Int32 codePage)
    {
      return true;
    }

    public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
    {
      // Component_ is the only key; a null manifest or application file goes out as an empty
      // string, and Attributes as its short value.
      SqlConstructor[] constructors = new SqlConstructor[5];
      constructors[0] = new SqlConstructor
      {
        Field = AssemblyColumns.Component_,
        IsKey = true,
        Type = SqlConstructor.STRING,
        Value = Component_.ToString()
      };
      constructors[1] = new SqlConstructor
      {
        Field = AssemblyColumns.Feature_,
        IsKey = false,
        Type = SqlConstructor.STRING,
        Value = Feature_.ToString()
      };
      constructors[2] = new SqlConstructor
      {
        Field = AssemblyColumns.File_Manifest,
        IsKey = false,
        Type = SqlConstructor.STRING,
        Value = File_Manifest != null ? File_Manifest.ToString() : String.Empty
      };
      constructors[3] = new SqlConstructor
      {
        Field = AssemblyColumns.File_Application,
        IsKey = false,
        Type = SqlConstructor.STRING,
        Value = FileApplication != null ? FileApplication.ToString() : String.Empty
      };
      constructors[4] = new SqlConstructor
      {
        Field = AssemblyColumns.Attributes,
        IsKey = false,
        Type = SqlConstructor.NUMBER,
        Value = ((short)Attributes).ToString()
      };

      return DataHelper.SetData(hDatabase, TableNames.MsiAssembly, constructors);
    }
  }
}
