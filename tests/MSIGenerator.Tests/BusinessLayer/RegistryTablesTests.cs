/*
 * Tests for the registry table strategy. Each test builds a capture with drive C and an empty
 * registry, saves it to its own temp folder and points the static configuration at it through
 * Load. The tests expect TablesManager.Parse to throw a TypeInitializationException. They then
 * work on the static DB tables in one of two ways: by running DirectoryParser and the registry
 * IParseStrategy on the saved XML, or by adding Component, File and Registry records by hand and
 * calling RegistryParsing.SetComponents. Dispose undoes the shared state.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Tables;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSILayer;
using DataLayer;
using Xunit;

namespace MSIGenerator.Tests.BusinessLayer
{
    /// <summary>
    /// The registry strategy on a capture, run as TablesManagerTests runs it (Parse stops in the
    /// Directory strategy under Mono).
    /// </summary>
    public class RegistryTablesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder; the "N"
        /// format gives a GUID of 32 hex digits with no hyphens.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-registry-" + Guid.NewGuid().ToString("N"));

        public RegistryTablesTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // DiffFileModel is static, so it is cleared here so that a later test does not start
            // with this test's model.
            GeneralConfiguration.DiffFileModel = null;
            // Deletes recursively, so the folder goes even though capture.mgp is still inside it.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Only drive C and an empty TRegistry are set; tests add root keys to RootKeys themselves.
        /// </summary>
        private static DiffFile NewCapture()
        {
            var diff = new DiffFile();
            diff.LocalDrives = new TLocalDrives();
            diff.LocalDrives.CreateDriveNew('C');
            diff.Registry = new TRegistry();
            return diff;
        }

        /// <summary>
        /// Saves the capture and points the configuration at it, as opening it for a build does.
        /// </summary>
        private string Load(DiffFile diff)
        {
            // A fixed file name is enough because the folder is unique to this instance.
            var xml = Path.Combine(_folder, "capture.mgp");
            new TSerializer<DiffFile>().Save(diff, xml);
            // Clears the template and any model left from an earlier load, then sets the package
            // type and location before TargetConfig.Load reads the same file.
            SystemData.MsiTemplate = null;
            GeneralConfiguration.PackageType = PackageType.Msi;
            GeneralConfiguration.DiffFileModel = null;
            GeneralConfiguration.DiffFileLocation = xml;
            TargetConfig.Load(xml);
            return xml;
        }

        /// <summary>
        /// Links both ways, ParentKey on the child and SubKeys on the parent, and returns the child
        /// so calls can nest as in the test below.
        /// </summary>
        private static TRegKey AddKey(TRegKey parent, string name)
        {
            var key = new TRegKey(name) { ParentKey = parent };
            parent.SubKeys.Add(key);
            return key;
        }

        [Fact]
        public void RegistryParse_FoldsTheRedirectionSegmentSpelledInCapitals()
        {
            var diff = NewCapture();
            var hklm = new TRegKey("HKEY_LOCAL_MACHINE");
            diff.Registry.RootKeys.Add(hklm);
            // Builds HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432NODE\Vendor, with the redirection segment
            // in capitals.
            var vendor = AddKey(AddKey(AddKey(hklm, "SOFTWARE"), "WOW6432NODE"), "Vendor");
            vendor.Values.Add(new TRegValue { Name = "Count", ID = "count", RegType = RegistryDataType.REG_DWORD, XmlValue = "5" });
            var xml = Load(diff);
            var manager = new TablesManager();
            // After the expected throw, the test runs the Directory strategy and then the registry
            // strategy on the same saved document.
            Assert.Throws<TypeInitializationException>(() => manager.Parse(xml, null, null));
            var document = XDocument.Load(xml);
            DirectoryParser.Parsing(document);
            ((IParseStrategy)DB.Registry).Parse(document);

            var record = DB.Registry.Values.Single(item => item.Name.ToString() == "Count");
            // The captured path SOFTWARE\WOW6432NODE\Vendor becomes SOFTWARE\Vendor, with the
            // segment recorded as a flag, so the match on the segment ignores case.
            Assert.Equal(@"SOFTWARE\Vendor", record.Key.ToString());
            Assert.True(record.IsUnderWow6432Node);
        }

        /// <summary>
        /// The second stage ties an executable's AppID key, an ODBC driver key and a service key
        /// to the component of the captured file that each names.
        /// </summary>
        [Fact]
        public void SetComponents_GivesAppIdOdbcDriverAndServiceKeysTheirFilesComponent()
        {
            // The capture has no keys; the records below are added directly to the tables.
            var xml = Load(NewCapture());
            Assert.Throws<TypeInitializationException>(() => new TablesManager().Parse(xml, null, null));

            // The captured files, as the File strategy adds them, and the captured values, as the
            // registry strategy adds them before it calls SetComponents.
            var components = new[] { "app.exe", "drv.dll", "svc.exe" }.ToDictionary(name => name, name =>
            {
                // Each file gets its own component, and the dictionary maps the file name to that
                // component for the assertions.
                var component = DB.Component.AddRecord(name, "TARGETDIR", null, ComponentAttributes.ComponentLocalOnly);
                DB.File[name] = new FileRecord(name, component, name, 0, null, null, 0, 1, string.Empty, RecordAction.Not);
                return component;
            });
            // All three start on DefaultComponentId and name their file differently: by the last
            // segment of the key path, by bare value data, and by a full path whose file name is
            // svc.exe.
            var appId = DB.Registry.AddRecord("reg1", RegistryRoots.HKCR, @"AppID\app.exe", "AppID", "{11111111-2222-3333-4444-555555555555}", RegistryBase.DefaultComponentId, 0);
            var driver = DB.Registry.AddRecord("reg2", RegistryRoots.HKLM, @"SOFTWARE\ODBC\ODBCINST.INI\App Driver", "Driver", "drv.dll", RegistryBase.DefaultComponentId, 0);
            var service = DB.Registry.AddRecord("reg3", RegistryRoots.HKLM, @"SYSTEM\CurrentControlSet\Services\AppSvc", "ImagePath", @"C:\App\svc.exe", RegistryBase.DefaultComponentId, 0);
            RegistryParsing.SetComponents();

            Assert.Equal(components["app.exe"], DB.Registry[appId].Component_);
            Assert.Equal(components["drv.dll"], DB.Registry[driver].Component_);
            Assert.Equal(components["svc.exe"], DB.Registry[service].Component_);
        }

        /// <summary>
        /// The second stage ties a ProgID to its class through its CLSID and CurVer values, and a
        /// forwarded interface to the type library of the interface it names.
        /// </summary>
        [Fact]
        public void SetComponents_FollowsProgIdAndInterfaceForwardReferences()
        {
            var xml = Load(NewCapture());
            Assert.Throws<TypeInitializationException>(() => new TablesManager().Parse(xml, null, null));

            var app = DB.Component.AddRecord("app", "TARGETDIR", null, ComponentAttributes.ComponentLocalOnly);
            var lib = DB.Component.AddRecord("lib", "TARGETDIR", null, ComponentAttributes.ComponentLocalOnly);
            // Trace: App.Doc\CLSID holds {C1}, and CLSID\{C1} is in app, so App.Doc gets app.
            // App.Ver\CurVer holds Viewer.1, which is in app, so App.Ver gets app.
            // Interface\{I3}\Forward holds {I2}, whose TypeLib is {T2}, and TypeLib\{T2} is in
            // lib, so the forward gets lib.
            DB.Registry.AddRecord("reg1", RegistryRoots.HKCR, @"CLSID\{C1}", string.Empty, "App", app, 0);
            DB.Registry.AddRecord("reg2", RegistryRoots.HKCR, @"Viewer.1", string.Empty, "Viewer", app, 0);
            DB.Registry.AddRecord("reg3", RegistryRoots.HKCR, @"TypeLib\{T1}", string.Empty, "One", app, 0);
            DB.Registry.AddRecord("reg4", RegistryRoots.HKCR, @"TypeLib\{T2}", string.Empty, "Two", lib, 0);
            var progId = DB.Registry.AddRecord("reg5", RegistryRoots.HKCR, @"App.Doc", string.Empty, "Doc", RegistryBase.DefaultComponentId, 0);
            DB.Registry.AddRecord("reg6", RegistryRoots.HKCR, @"App.Doc\CLSID", string.Empty, "{C1}", RegistryBase.DefaultComponentId, 0);
            var curVer = DB.Registry.AddRecord("reg7", RegistryRoots.HKCR, @"App.Ver", string.Empty, "Doc", RegistryBase.DefaultComponentId, 0);
            DB.Registry.AddRecord("reg8", RegistryRoots.HKCR, @"App.Ver\CurVer", string.Empty, "Viewer.1", RegistryBase.DefaultComponentId, 0);
            DB.Registry.AddRecord("reg9", RegistryRoots.HKCR, @"Interface\{I1}\TypeLib", string.Empty, "{T1}", RegistryBase.DefaultComponentId, 0);
            DB.Registry.AddRecord("reg10", RegistryRoots.HKCR, @"Interface\{I2}\TypeLib", string.Empty, "{T2}", RegistryBase.DefaultComponentId, 0);
            var forward = DB.Registry.AddRecord("reg11", RegistryRoots.HKCR, @"Interface\{I3}\Forward", string.Empty, "{I2}", RegistryBase.DefaultComponentId, 0);
            RegistryParsing.SetComponents();

            Assert.Equal(app, DB.Registry[progId].Component_);
            Assert.Equal(app, DB.Registry[curVer].Component_);
            Assert.Equal(lib, DB.Registry[forward].Component_);
        }
    }
}
