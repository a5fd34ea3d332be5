/*
 * Runs the App-V 5 build on a project the test writes to disk: two captured files under App_files,
 * a saved DiffFile that describes them and one registry value, and Sequencer keys made under a
 * per-run HKLM path. It then reads the package back as XML to check what went into it. Each test
 * instance gets its own temp folder and key name from new GUIDs. Dispose deletes both and puts
 * back GeneralConfiguration.DiffFileLocation, a static that the first test overwrites. The second
 * test creates no keys, so Initialize finds no Sequencer. Creating keys under HKLM needs the right
 * to write there.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AppV5FormatConverter;
using AppV5FormatConverter.Exceptions;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using Microsoft.Win32;
using Xunit;

namespace MSIGenerator.Tests.AppV
{
    /// <summary>
    /// The App-V 5 build as AppV5Maker runs it: Initialize finds the Sequencer through the registry
    /// (here the stand-in in AppVSequencer/, see README), then ConvertPackage turns the saved
    /// project into a package.
    /// </summary>
    public class AppV5ConverterTests : IDisposable
    {
        /// <summary>
        /// This is both the diff's install directory and the start of the registry value. The test
        /// expects the converter to put [{AppVPackageRoot}] in its place, so C:\Program
        /// Files\Vendor\App\app.exe becomes [{AppVPackageRoot}]\app.exe.
        /// </summary>
        private const string InstallDir = @"C:\Program Files\Vendor\App";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-appv-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A path below HKLM that is unique to each instance, so runs never see each other's keys
        /// and the second test can count on none existing.
        /// </summary>
        private readonly string _keys = @"SOFTWARE\MSIGeneratorTests-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Read when the instance is built, so that Dispose can restore this static after the first
        /// test points it at its own project.
        /// </summary>
        private readonly string _diffFileLocation = GeneralConfiguration.DiffFileLocation;

        public AppV5ConverterTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            // With false, deleting a tree that was never made raises no error, which matters for
            // the second test because it creates no keys.
            Registry.LocalMachine.DeleteSubKeyTree(_keys, false);
            GeneralConfiguration.DiffFileLocation = _diffFileLocation;
        }

        [Fact]
        public void ConvertPackage_PutsTheProjectsFilesAndRegistryValueIntoThePackage()
        {
            // The project as the editor saves it: two captured files copied beside it, one value.
            string project = Path.Combine(_folder, "App", "App.mgp");
            // The copies live under App_files, then the drive letter without its colon, then the
            // same folders that InstallDir names.
            string files = Path.Combine(_folder, "App", "App_files", "C", "Program Files", "Vendor", "App");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "app.exe"), "the program");
            File.WriteAllText(Path.Combine(files, "readme.txt"), "read me");

            var app = new TDirectory("App");
            foreach (string name in new[] { "app.exe", "readme.txt" })
            {
                // SourcePath is relative to the folder holding App.mgp and names the copy written
                // above.
                app.AddFile(new TFile { Name = name, SourcePath = @".\App_files\C\Program Files\Vendor\App\" + name });
            }
            var drive = new TDirectory("C:");
            // The chain puts Program Files, Vendor and App below C:, the same folders that
            // InstallDir names.
            drive.AddDirectory(new TDirectory("Program Files")).AddDirectory(new TDirectory("Vendor")).AddDirectory(app);

            var vendorKey = new TRegKey("Vendor");
            vendorKey.Values.Add(new TRegValue { Name = "InstallPath", RegType = RegistryDataType.REG_SZ, XmlValue = InstallDir + @"\app.exe" });
            var machine = new TRegKey("HKEY_LOCAL_MACHINE");
            // The key becomes HKEY_LOCAL_MACHINE\SOFTWARE\Vendor, and the package is expected to
            // name it REGISTRY\MACHINE\SOFTWARE\Vendor.
            machine.SubKeys.Add(new TRegKey("SOFTWARE") { SubKeys = { vendorKey } });

            var diff = new DiffFile
            {
                Architecture = MachineArchitecture.x64,
                InstallDir = InstallDir,
                // A first drive where the installation left no files.
                LocalDrives = new TLocalDrives { Drives = { new TDirectory("D:"), drive } },
                Registry = new TRegistry { RootKeys = { machine } },
            };
            diff.Products.Add(new ProductInfo { Name = "App", Publisher = "Vendor" });
            new TSerializer<DiffFile>().Save(diff, project);
            // Points the static setting at this project; Dispose restores the old value.
            GeneralConfiguration.DiffFileLocation = project;

            RegisterSequencer(FindStandIn());
            // Both paths are relative to HKLM and name the keys that RegisterSequencer has just
            // made.
            MgpToAppV5PackageConverter.Initialize(_keys + @"\Sequencer", _keys + @"\PackagerFactory");
            string package = Path.Combine(_folder, "Out", "App.appv");
            var converter = new MgpToAppV5PackageConverter { SourcePackagePath = project, DestinationPackagePath = package };

            Assert.Equal(ConversionResults.NoErrors, converter.ConvertPackage());

            XElement handed = XDocument.Load(package).Root;
            Assert.Equal("App", (string)handed.Attribute("Name"));
            // Each packed file is keyed by its Path attribute, with its Base64 body decoded.
            // ToDictionary throws on a repeated path, so a file packed twice fails the test here.
            var packed = handed.Element("Files").Elements("File")
                .ToDictionary(file => (string)file.Attribute("Path"), file => Convert.FromBase64String(file.Value));
            // Exactly two files are expected, because the empty D: drive adds none.
            Assert.Equal(2, packed.Count);
            Assert.Equal("the program", System.Text.Encoding.UTF8.GetString(packed[@"[{AppVPackageRoot}]\app.exe"]));
            Assert.Equal("read me", System.Text.Encoding.UTF8.GetString(packed[@"[{AppVPackageRoot}]\readme.txt"]));
            XElement key = handed.Element("Registry").Elements("RegistryKey").Single();
            Assert.Equal(@"REGISTRY\MACHINE\SOFTWARE\Vendor", (string)key.Attribute("Name"));
            XElement value = key.Elements("RegistryValue").Single();
            Assert.Equal("InstallPath", (string)value.Attribute("Name"));
            Assert.Equal(@"[{AppVPackageRoot}]\app.exe", (string)value.Element("Value"));
        }

        [Fact]
        public void Initialize_WithNoSequencerRegistered_ThrowsSequencerNotFound()
        {
            Assert.Throws<SequencerNotFoundException>(
                () => MgpToAppV5PackageConverter.Initialize(_keys + @"\Sequencer", _keys + @"\PackagerFactory"));
        }

        /// <summary>
        /// The stand-in's folder: bin/AppVSequencer beside bin/Tests, or beside the tests when
        /// everything is built into one folder.
        /// </summary>
        private static string FindStandIn()
        {
            // Looks first in BaseDirectory\AppVSequencer, then in the AppVSequencer folder beside
            // BaseDirectory. The first candidate holding Microsoft.AppV.Packaging.dll wins, and if
            // neither holds it the result is null.
            string folder = new[] { "AppVSequencer", Path.Combine("..", "AppVSequencer") }
                .Select(name => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)))
                .FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "Microsoft.AppV.Packaging.dll")));
            Assert.NotNull(folder);
            return folder;
        }

        /// <summary>
        /// What the Sequencer's setup leaves in HKLM: its version, and a key whose default value is
        /// a file in its folder.
        /// </summary>
        private void RegisterSequencer(string standInFolder)
        {
            using (RegistryKey sequencer = Registry.LocalMachine.CreateSubKey(_keys + @"\Sequencer"))
            {
                // Written as a DWORD, not as a string.
                sequencer.SetValue("Version", 0x00050001, RegistryValueKind.DWord);
            }

            using (RegistryKey factory = Registry.LocalMachine.CreateSubKey(_keys + @"\PackagerFactory"))
            {
                // An empty name sets the key's default value.
                factory.SetValue(string.Empty, Path.Combine(standInFolder, "Microsoft.AppV.Packaging.dll"));
            }
        }
    }
}
