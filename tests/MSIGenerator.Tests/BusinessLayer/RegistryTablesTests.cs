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
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSILayer;
using Xunit;

namespace MSIGenerator.Tests.BusinessLayer
{
    /// <summary>
    /// The registry strategy on a capture, run as TablesManagerTests runs it (Parse stops in the
    /// Directory strategy under Mono).
    /// </summary>
    public class RegistryTablesTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-registry-" + Guid.NewGuid().ToString("N"));

        public RegistryTablesTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // DiffFileModel is static and is cleared so later tests do not pick up this capture's
            // model.
            GeneralConfiguration.DiffFileModel = null;
            Directory.Delete(_folder, true);
        }

        private static TRegKey AddKey(TRegKey parent, string name)
        {
            var key = new TRegKey(name) { ParentKey = parent };
            parent.SubKeys.Add(key);
            return key;
        }

        [Fact]
        public void RegistryParse_FoldsTheRedirectionSegmentSpelledInCapitals()
        {
            var diff = new DiffFile();
            diff.LocalDrives = new TLocalDrives();
            diff.LocalDrives.CreateDriveNew('C');
            diff.Registry = new TRegistry();
            var hklm = new TRegKey("HKEY_LOCAL_MACHINE");
            diff.Registry.RootKeys.Add(hklm);
            // The redirection segment is spelled in capitals. Parsing folds it out of the key,
            // giving SOFTWARE\Vendor with IsUnderWow6432Node set.
            var vendor = AddKey(AddKey(AddKey(hklm, "SOFTWARE"), "WOW6432NODE"), "Vendor");
            vendor.Values.Add(new TRegValue { Name = "Count", ID = "count", RegType = RegistryDataType.REG_DWORD, XmlValue = "5" });
            var xml = Path.Combine(_folder, "capture.mgp");
            new TSerializer<DiffFile>().Save(diff, xml);

            // Parse reads these static settings, so they are set here as a build from this capture
            // would set them.
            SystemData.MsiTemplate = null;
            GeneralConfiguration.PackageType = PackageType.Msi;
            GeneralConfiguration.DiffFileModel = null;
            GeneralConfiguration.DiffFileLocation = xml;
            TargetConfig.Load(xml);
            var manager = new TablesManager();
            // Parse throws once it reaches the Directory strategy. The same document is then run
            // through DirectoryParser and the registry strategy directly, directories first.
            Assert.Throws<TypeInitializationException>(() => manager.Parse(xml, null, null));
            var document = XDocument.Load(xml);
            DirectoryParser.Parsing(document);
            ((IParseStrategy)DB.Registry).Parse(document);

            var record = DB.Registry.Values.Single(item => item.Name.ToString() == "Count");
            Assert.Equal(@"SOFTWARE\Vendor", record.Key.ToString());
            Assert.True(record.IsUnderWow6432Node);
        }
    }
}
