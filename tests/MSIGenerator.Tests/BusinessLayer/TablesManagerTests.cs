using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Tables;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using MSILayer;
using Tordadex.MsiEditor;
using Xunit;

namespace MSIGenerator.Tests.BusinessLayer
{
    /// <summary>
    /// TablesManager's Parse, Fill and Persist each stop under Mono where they first read the
    /// profile or a message (both need WPF); the test runs the chain up to each stop and the steps
    /// beneath it, as the program joins them.
    /// </summary>
    public class TablesManagerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-tables-" + Guid.NewGuid().ToString("N"));

        public TablesManagerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            GeneralConfiguration.DiffFileModel = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The capture as the program saves it: C:\Program Files\App with two files read from
        /// disk, a shortcut to app.exe in the programs menu, HKLM\SOFTWARE\Vendor with two values.
        /// </summary>
        private string WriteDiffFile()
        {
            var source = Directory.CreateDirectory(Path.Combine(_folder, "capture")).FullName;
            File.WriteAllText(Path.Combine(source, "app.exe"), "exe");
            File.WriteAllText(Path.Combine(source, "readme.txt"), "text");

            var diff = new DiffFile();
            diff.MachineConfig.CustomDirectories.Add(new MachineDirectory("ProgramFilesFolder", @"C:\Program Files"));
            diff.MachineConfig.CustomDirectories.Add(new MachineDirectory("ProgramMenuFolder", @"C:\ProgramData\Programs"));
            diff.LocalDrives = new TLocalDrives();
            var drive = diff.LocalDrives.CreateDriveNew('C');
            var app = AddDir(AddDir(drive, "Program Files"), "App");
            foreach (var file in Directory.GetFiles(source))
                app.Files.Add(new TFile(file, app));
            var menu = AddDir(AddDir(drive, "ProgramData"), "Programs");
            menu.Files.Add(new TFile
            {
                Name = "App.lnk", ID = "app.lnk", Type = FileType.Shortcut, Parsed = 1, ParentDirectory = menu,
                Shortcut = new TShortcut { Target = @"C:\Program Files\App\app.exe", Advertised = "false" }
            });

            // String values are left out: the registry strategy reads the profile's
            // UnsupportedRegistryBehaviour for each of them.
            diff.Registry = new TRegistry();
            var hklm = new TRegKey("HKEY_LOCAL_MACHINE");
            diff.Registry.RootKeys.Add(hklm);
            var vendor = AddKey(AddKey(hklm, "SOFTWARE"), "Vendor");
            vendor.Values.Add(new TRegValue { Name = "Count", ID = "count", RegType = RegistryDataType.REG_DWORD, XmlValue = "5" });
            vendor.Values.Add(new TRegValue { Name = "Size", ID = "size", RegType = RegistryDataType.REG_QWORD, XmlValue = "1" });

            var xml = Path.Combine(_folder, "capture.mgp");
            new TSerializer<DiffFile>().Save(diff, xml);
            return xml;
        }

        private static TDirectory AddDir(TDirectory parent, string name)
        {
            var dir = new TDirectory(name) { ParentDirectory = parent };
            parent.SubDirectories.Add(dir);
            return dir;
        }

        private static TRegKey AddKey(TRegKey parent, string name)
        {
            var key = new TRegKey(name) { ParentKey = parent };
            parent.SubKeys.Add(key);
            return key;
        }

        private static void AssertStopsAt(string typeName, Action step)
        {
            Assert.Equal(typeName, Assert.Throws<TypeInitializationException>(step).TypeName);
        }

        /// <summary>
        /// The table's own WriteToMSIDB creates the table when the package lacks it and then stops
        /// at the profile's code page; the records are written with their own WriteToMSIDB.
        /// </summary>
        private static void Write(IntPtr handle, ITable table, IEnumerable<IRecord> records)
        {
            AssertStopsAt("BusinessLayer.Configurations.ProfileConfiguration", () => table.WriteToMSIDB(handle));
            foreach (var record in records)
                Assert.Equal(MSIERROR.ERROR_SUCCESS, record.WriteToMSIDB(handle));
        }

        private static List<Dictionary<string, object>> Rows(Msi msi, string table)
        {
            var msiTable = msi.GetTable(table);
            return msiTable.Rows.Select(row => msiTable.Columns.ToDictionary(column => column.Name, column => row[column.Name])).ToList();
        }

        [Fact]
        public void DiffFile_ParsedIntoDirectoryAndRegistryTables_WhoseRecordsAreWrittenIntoTheTemplateAndReadBack()
        {
            var xml = WriteDiffFile();
            // As Fill leaves it after a build: the template is read again, without the folders
            // that an earlier capture resolved in it.
            SystemData.MsiTemplate = null;
            GeneralConfiguration.PackageType = PackageType.Msi;
            GeneralConfiguration.DiffFileModel = null;
            GeneralConfiguration.DiffFileLocation = xml;
            TargetConfig.Load(xml);
            var manager = new TablesManager();

            // Parse stops in the Directory strategy (Media.StartCreateCab reads the profile) after
            // it has made the folders; the folder's files are not added, because
            // File.AddFilesNoSubs reads the profile first (caught and logged per folder).
            AssertStopsAt("BusinessLayer.Configurations.ProfileConfiguration", () => manager.Parse(xml, null, null));
            var app = DB.Directory.Values.Single(dir => dir.DirectoryId.ToString() == "App");
            Assert.Equal("ProgramFilesFolder", app.Directory_Parent.ToString());
            Assert.Contains(DB.Directory.Values, dir => dir.DirectoryId.ToString() == "ProgramMenuFolder");
            Assert.Empty(DB.File);

            // The strategies after Directory, on the document as the Directory strategy marks it.
            var document = XDocument.Load(xml);
            DirectoryParser.Parsing(document);
            foreach (var strategy in DB.ParseStrategies.SkipWhile(item => item != DB.Directory).Skip(1).Where(item => item != null))
                strategy.Parse(document);
            Assert.Equal(2, DB.Registry.Count);

            // Fill stops at its first table (MsiFileHash reads the profile), the shortcut's Fill
            // where it asks the profile whether the shortcut is allowed.
            AssertStopsAt("BusinessLayer.Configurations.ProfileConfiguration", () => manager.Fill(null));
            AssertStopsAt("BusinessLayer.Configurations.ProfileConfiguration", () => DB.Shortcut.Fill());
            Assert.Empty(DB.Shortcut);

            // Persist copies the template and stops at its first message.
            var msiPath = Path.Combine(_folder, "App.msi");
            AssertStopsAt("BusinessLayer.Common.Messaging.Messages",
                () => manager.Persist(msiPath, null, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "BasicClean.msi")));
            using (var facade = Facade.CreateFacade(msiPath))
            {
                Write(facade.Handle, DB.Directory, DB.Directory.Values);
                Write(facade.Handle, DB.Component, DB.Component.Values);
                Write(facade.Handle, DB.Registry, DB.Registry.Values);
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }

            var msi = new Msi();
            msi.Load(msiPath);
            var directories = Rows(msi, "Directory");
            Assert.Contains(directories, row => (string)row["Directory"] == "App" && (string)row["Directory_Parent"] == "ProgramFilesFolder" && (string)row["DefaultDir"] == "App");
            Assert.Contains(directories, row => (string)row["Directory"] == "ProgramFilesFolder" && (string)row["Directory_Parent"] == "TARGETDIR");
            var registry = Rows(msi, "Registry").OrderBy(row => row["Name"]).ToList();
            Assert.Equal(new[] { "Count", "Size" }, registry.Select(row => row["Name"]));
            Assert.Equal(new object[] { "#5", "#x0100000000000000" }, registry.Select(row => row["Value"]));
            Assert.All(registry, row => Assert.Equal((short)2, row["Root"]));
            Assert.All(registry, row => Assert.Equal(@"SOFTWARE\Vendor", row["Key"]));
            var component = Assert.Single(Rows(msi, "Component"));
            Assert.Equal(registry[0]["Component_"], component["Component"]);
            Assert.Equal(registry[0]["Registry"], component["KeyPath"]);
            Assert.Equal((short)ComponentAttributes.RegistryKeyPath, component["Attributes"]);
            Assert.Empty(Rows(msi, "File"));
        }

        [Fact]
        public void DiffFile_WhoseShortcutIconLiesInAFolderWithAComma_IsParsedByTheStrategies()
        {
            var xml = WriteDiffFile();
            var captured = XDocument.Load(xml);
            captured.Descendants("shortcut").Single().SetAttributeValue("icon_path", @"C:\Program Files\App, Inc\app.ico,0");
            captured.Save(xml);
            SystemData.MsiTemplate = null;
            GeneralConfiguration.PackageType = PackageType.Msi;
            GeneralConfiguration.DiffFileModel = null;
            GeneralConfiguration.DiffFileLocation = xml;
            TargetConfig.Load(xml);
            AssertStopsAt("BusinessLayer.Configurations.ProfileConfiguration", () => new TablesManager().Parse(xml, null, null));

            // The shortcut strategy comes before the registry's.
            var document = XDocument.Load(xml);
            DirectoryParser.Parsing(document);
            foreach (var strategy in DB.ParseStrategies.SkipWhile(item => item != DB.Directory).Skip(1).Where(item => item != null))
                strategy.Parse(document);
            Assert.Equal(2, DB.Registry.Count);
        }
    }
}
