/*
 * Builds the ServiceControl table, whose rows tell the installer what to do with a named service
 * on install and uninstall. The first AddRecord overload takes its component from a registry
 * record or from a dummy component, and its event bits come from the static IsServiceStarted and
 * IsServiceInstalled flags through Event. The second overload takes event, wait and component from
 * the caller. Both overloads store the name in the static FromName, which GetComponent uses to
 * name its dummy, so GetComponent works with whichever service was added last. Parse loads rows
 * from an existing package, and each record writes six columns.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using Tordadex.MsiEditor;

using BusinessLayer.Configurations;
using BusinessLayer.Tables.Base;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;
using MSILayer;
using BusinessLayer.Common.Utils;
using BusinessLayer.Common.Messaging;
using DataLayer;
using static DataLayer.DataHelper;

namespace BusinessLayer.Tables.Services
{
  internal class ServiceControl : IdentifierTable<ServiceControlRecord>, IParseMsiStrategy
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Bits follow the Windows Installer ServiceControl Event column: install-time events use 0x01
    /// to 0x08 and uninstall-time events use 0x10 to 0x80.
    /// </summary>
    [Flags()]
    public enum InstallActions : int
    {
      msidbServiceControlEventStart = 0x0001,
      msidbServiceControlEventStop = 0x0002,
      none = 4,
      msidbServiceControlEventDelete = 0x0008
    }

    [Flags()]
    enum UnInstallActions : int
    {
      msidbServiceControlEventUninstallStart = 0x0010,
      msidbServiceControlEventUninstallStop = 0x0020,
      none = 64,
      msidbServiceControlEventUninstallDelete = 0x0080,
    }

    /// <summary>
    /// A Wait of 0 tells the installer not to wait for the event to finish.
    /// </summary>
    public const Int16 DefaultWait = 0;

    /// <summary>
    /// Set by both AddRecord overloads and shared by all instances and the static helpers.
    /// </summary>
    public static String FromName;

    public override String TableName
    {
      get { return TableNames.ServiceControl; }
    }

    /// <summary>
    /// Creates a Service Control Record.
    /// </summary>
    /// <param name="fromName">the original name from the setup project's record it Was created</param>
    /// <param name="arguments">The arguments.</param>
    /// <param name="registryRecord">Registry key name to install service</param>
    /// <returns>Service Identifier</returns>
    public Identifier AddRecord(String fromName, Formatted arguments, RegistryRecord registryRecord)
    {
      // Set first so that the dummy component name below, and later GetComponent calls, use this
      // service.
      FromName = fromName;
      Identifier key = NewUniqueKey(fromName);
      Identifier componentId;
      if (registryRecord != null)
      {
        componentId = registryRecord.Component_;

        // The service takes the registry row's component and flags that row for removal, and
        // IsServiceInstalled is set from the profile's IsFillService before Event reads it below.
        registryRecord.ToRemove = true;
        IsServiceInstalled = ProfileConfiguration.CurrentProfile.IsFillService;
      }
      else
      {
        //Make Dummy component for fake service
        Identifier dummyKeyPathComponentKey = new Identifier("ServiceControl_" + FromName, false);
        // Reuses the ServiceControl_ component an earlier call made for this name, else creates
        // one through CreateDummyKeyPath with an HKLM key; on this branch IsServiceInstalled keeps
        // whatever value it already had.
        if (!DB.Component.ContainsKey(dummyKeyPathComponentKey))
        {
          componentId = DB.Component.
            CreateDummyKeyPath("ServiceControl_", FromName, RegistryRoots.HKLM, @"Software\[Manufacturer]\[ProductName]\ServiceControl");
        }
        else
        {
          componentId = DB.Component[dummyKeyPathComponentKey].Component;
        }

      }
      try
      {
        // Event is read here, so its value depends on the static flags at this moment; an
        // InvalidOperationException is only logged as a warning, and the key is returned either
        // way.
        this[key] = new ServiceControlRecord()
                        {
                          ServiceControl = key,
                          Name = new Formatted(fromName),
                          Event = Event,
                          Arguments = arguments,
                          Wait = DefaultWait,
                          Component_ = componentId
                        };
      }
      catch (InvalidOperationException ex)
      {
        Log.Warn(ex.Message);
      }

      return key;
    }

    /// <summary>
    /// Apart from FromName, touches no static state and no registry row; the caller chooses event,
    /// wait and component.
    /// </summary>
    public Identifier AddRecord(String fromName, Formatted arguments, Int16 setEvent,
                                Int16 wait, Identifier componentId)
    {
      FromName = fromName;
      Identifier key = NewUniqueKey(fromName);
      try
      {
        var record = new ServiceControlRecord
                         {
                           ServiceControl = key,
                           Name = new Formatted(fromName),
                           Event = setEvent,
                           Arguments = arguments,
                           Wait = wait,
                           Component_ = componentId
                         };

        this[key] = record;
      }
      catch (InvalidOperationException ex)
      {
        Log.Warn(ex.Message);
      }

      return key;
    }

    /// <summary>
    /// Combines the two static flags: started and installed gives 0x01|0x20|0x80 = 161, started
    /// only gives 0x01|0x10 = 17, installed only gives 0x02|0x20|0x80 = 162, and neither gives 0x20
    /// = 32.
    /// </summary>
    public Int16 Event
    {
      get
      {
        Boolean blIsServiceInstalled = IsServiceInstalled;
        Boolean blIsServiceStarted = IsServiceStarted;

        if (blIsServiceStarted)
        {
          if (blIsServiceInstalled)
            return (Int16)((Int32)InstallActions.msidbServiceControlEventStart
             | (Int32)UnInstallActions.msidbServiceControlEventUninstallStop
             | (Int32)UnInstallActions.msidbServiceControlEventUninstallDelete);
          return (Int16)((Int32)InstallActions.msidbServiceControlEventStart
           | (Int32)UnInstallActions.msidbServiceControlEventUninstallStart);
        }

        if (blIsServiceInstalled)
          return (Int16)((Int32)InstallActions.msidbServiceControlEventStop
           | (Int32)UnInstallActions.msidbServiceControlEventUninstallStop
           | (Int32)UnInstallActions.msidbServiceControlEventUninstallDelete);

        return (Int16)UnInstallActions.msidbServiceControlEventUninstallStop;
      }
    }

    /// <summary>
    /// Differs from Event in two cases: started gives 161 whether or not the service is installed,
    /// and neither flag gives 0x20|0x80 = 160.
    /// </summary>
    public Int16 EventNew
    {
      get
      {
        Boolean blIsServiceInstalled = IsServiceInstalled;
        Boolean blIsServiceStarted = IsServiceStarted;

        if (blIsServiceStarted)
        {
          return (Int16)((Int32)InstallActions.msidbServiceControlEventStart
           | (Int32)UnInstallActions.msidbServiceControlEventUninstallStop
           | (Int32)UnInstallActions.msidbServiceControlEventUninstallDelete);
        }
        if (blIsServiceInstalled)
          return (Int16)((Int32)InstallActions.msidbServiceControlEventStop
           | (Int32)UnInstallActions.msidbServiceControlEventUninstallStop
           | (Int32)UnInstallActions.msidbServiceControlEventUninstallDelete);

        return (Int16)((Int32)UnInstallActions.msidbServiceControlEventUninstallStop
         | (Int32)UnInstallActions.msidbServiceControlEventUninstallDelete);
      }
    }

    /// <summary>
    /// Static like IsServiceInstalled, so both flags hold across calls and affect every later Event
    /// read.
    /// </summary>
    public static Boolean IsServiceStarted { get; set; }

    /// <summary>
    /// Prefers the component that owns the service's image file among the File rows, else the
    /// registry record's component; when neither gives one, a dummy component named from FromName
    /// is used.
    /// </summary>
    public static Identifier GetComponent(RegistryRecord registryRecord, string imagePath)
    {
      Identifier component = Identifier.NULL;

      if (imagePath != null && imagePath.Contains('"'))
      {
        // Quotes become spaces and the ends are trimmed, so a quoted C:\svc\a.exe becomes
        // C:\svc\a.exe.
        imagePath = imagePath.Replace('"', ' ').Trim();
      }

      //registry component
      if (registryRecord != null)
      {
        component = registryRecord.Component_;
      }

      if (!String.IsNullOrEmpty(imagePath))
      {
        try
        {
          var fi = new ZlpFileInfo(imagePath);
          if (fi.Exists)
          {
            String fileName = fi.Name.ToLower();
            String filePath = fi.DirectoryName.ToLower();
            // Directories match by path and files by short or long name, all ignoring case; the
            // walk goes from directory to the components in it to their files.
            var directories = DB.Directory.Values.Where(
              dir => dir.Path.ToLower().CompareTo(filePath.ToLower()) == 0);
            foreach (var dir in directories)
            {
              var components = DB.Component.Values.Where(comp => (comp.Directory == dir.DirectoryId));
              foreach (var comp in components)
              {
                var files = DB.File.Values.Where(file => (file.Component_ == comp.Component));
                foreach (FileRecord file in files)
                {
                  string shortName = file.FileName.Short ?? String.Empty;
                  string longName = file.FileName.Long ?? String.Empty;
                  if (shortName.ToLower().CompareTo(fileName) == 0 || longName.ToLower().CompareTo(fileName) == 0)
                  {
                    component = file.Component_;
                    // Leaves only the file loop; the checks below end the outer loops.
                    break;
                  }
                }

                // The search goes on while the match is the registry component itself, so a
                // different owner of the file wins over it; with no registry record, the first
                // match ends the search.
                if (component != Identifier.NULL && (registryRecord == null || 
                  (registryRecord != null && component != registryRecord.Component_)))
                  break;
              }

              if (component != Identifier.NULL && (registryRecord == null || 
                (registryRecord != null && component != registryRecord.Component_)))
                break;
            }
          }
        }
        catch (Exception)
        {
          // Any failure in the search, such as a bad path, falls back to the dummy component if
          // nothing was found yet.
          if ((component == Identifier.NULL))
            component = CreateDummyComponent(FromName);
        }
        // Covers an image file that does not exist when there is no registry record; with a
        // registry record, its component is kept instead.
        if (component == Identifier.NULL)
          component = CreateDummyComponent(FromName);
      }
      else if ((component == Identifier.NULL))
        component = CreateDummyComponent(FromName);

      return component;
    }

    /// <summary>
    /// Finds or creates the ServiceControl_ component for the name, so repeated calls with one name
    /// share one component.
    /// </summary>
    private static Identifier CreateDummyComponent(String name)
    {
      Identifier component;

      Identifier dummyKeyPathComponentKey = new Identifier("ServiceControl_" + name, false);
      if (!DB.Component.ContainsKey(dummyKeyPathComponentKey))
      {
        component = DB.Component.
          CreateDummyKeyPath("ServiceControl_", name, RegistryRoots.HKLM, @"Software\[Manufacturer]\[ProductName]\ServiceControl");
      }
      else
      {
        component = DB.Component[dummyKeyPathComponentKey].Component;
      }
      return component;
    }
    public static Boolean IsServiceInstalled { get; set; }

    public void Parse(MsiParser.MsiParsed msi)
    {
      // A package without the table yields no records.
      MsiTable serviceControl = msi.Msi.GetTable("servicecontrol");
      if (serviceControl != null)
      {
        foreach (MsiRow row in serviceControl.Rows)
        {
          string serviceControlId = row["ServiceControl"] as string;
          string nameString = row["Name"] as string;
          // Missing Name or Arguments become empty strings; a missing Wait means the same as 1, so the control still waits.
          int setEvent = ParseMsiHelper.GetInteger(row, serviceControl.Columns["Event"]);
          string argumentsString = row["Arguments"] as string;
          short? wait = row["Wait"] as short?;
          string componentId = row["Component_"] as string;
          // Ids are used exactly as read from the package; Event comes through GetInteger and is
          // narrowed to Int16.
          ServiceControlRecord record = new ServiceControlRecord()
          {
            ServiceControl = new Identifier(serviceControlId, false),
            Name = (nameString != null ? new Formatted(nameString) : new Formatted(String.Empty)),
            Event = (Int16)setEvent,
            Arguments = (argumentsString != null ? new Formatted(argumentsString) : new Formatted(String.Empty)),
            Wait = (wait.HasValue ? wait.Value : (short)1),
            Component_ = new Identifier(componentId, false),
            PersistAction = RecordAction.Update //do not delete this record
          };

          this.Add(record.ServiceControl, record);
        }
      }
    }
  }

  internal class ServiceControlRecord : RecordBase, IRecord
  {
    [NotNullable]
    public Identifier ServiceControl { get; set; }

    [NotNullable]
    public Formatted Name { get; set; }

    [NotNullable]
    public Int16 Event { get; set; }

    public Formatted Arguments { get; set; }

    public Int16 Wait { get; set; }

    [NotNullable]
    public Identifier Component_ { get; set; }

    /// <summary>
    /// Name and arguments, with null arguments as empty, are joined and checked together against
    /// the code page.
    /// </summary>
    public override bool IsCorrectConvert(Int32 codePage)
    {
      String name = Name.ToString();
      String arguments = Arguments != null ? Arguments.ToString() : String.Empty;
      String all = name + arguments;

      if (CodePageChecker.FitCodePage(all, codePage))
        return true;

      return false;
    }

    public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
    {
      // ServiceControl is the only key; every field, including the numeric Event and Wait, is sent
      // with the string type as decimal text.
      SqlConstructor[] constructors = new SqlConstructor[6];
      constructors[0] = new SqlConstructor
      {
        Field = "ServiceControl",
        IsKey = true,
        Type = "Str",
        Value = this.ServiceControl.ToString()
      };
      constructors[1] = new SqlConstructor
      {
        Field = "Name",
        IsKey = false,
        Type = "Str",
        Value = Name.ToString()
      };
      constructors[2] = new SqlConstructor
      {
        Field = "Event",
        IsKey = false,
        Type = "Str",
        Value = Event.ToString()
      };
      constructors[3] = new SqlConstructor
      {
        Field = "Arguments",
        IsKey = false,
        Type = "Str",
        Value = (Arguments != null ? Arguments.ToString() : String.Empty)
      };
      constructors[4] = new SqlConstructor
      {
        Field = "Wait",
        IsKey = false,
        Type = "Str",
        Value = Wait.ToString()
      };
      constructors[5] = new SqlConstructor
      {
        Field = "Component_",
        IsKey = false,
        Type = "Str",
        Value = Component_.ToString()
      };

      // For a transform package the record's PersistAction is passed along, so rows read by Parse
      // are written as updates; other packages use the plain call.
      if (DB.PackageType == PackageType.Mst)
        return DataHelper.SetData(hDatabase, TableNames.ServiceControl, constructors, PersistAction);
      return DataHelper.SetData(hDatabase, TableNames.ServiceControl, constructors);

    }
  }
}
