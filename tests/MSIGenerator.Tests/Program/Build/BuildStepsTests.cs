using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.TreeProcessing.ImportExport;
using Microsoft.Win32;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using Xunit;

namespace MSIGenerator.Tests.Program.Build
{
    /// <summary>
    /// The steps of a build (job 8) and of the old editor form (job 7) that run without WPF: the
    /// locked-file step beneath LockedFileListWrapper, and the program properties that the old form
    /// asks for before a build. The windows and the build workers themselves go through Pools
    /// (WPF), which Mono lacks.
    /// </summary>
    public class BuildStepsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-build-" + Guid.NewGuid().ToString("N"));
        private readonly string _savedDiffFileLocation = GeneralConfiguration.DiffFileLocation;

        public BuildStepsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            GeneralConfiguration.DiffFileLocation = _savedDiffFileLocation;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A capture of C:\App\app.exe whose file is read from <paramref name="source"/>.
        /// </summary>
        private static TLocalDrives Capture(string source, out TFile file)
        {
            var drives = new TLocalDrives();
            var drive = drives.CreateDriveNew('C');
            var app = new TDirectory("App") { ParentDirectory = drive };
            drive.SubDirectories.Add(app);
            file = new TFile(source, app);
            app.Files.Add(file);
            return drives;
        }

        /// <summary>
        /// Without copying, LockedFileListWrapper lists the included files that cannot be read; a
        /// retry takes a file off the list once it can be read.
        /// </summary>
        [Fact]
        public void LockedFile_FromTheScanOfTheCapture_IsLockedUntilItsFileCanBeRead()
        {
            var source = Path.Combine(_folder, "app.exe");
            File.WriteAllText(source, "exe");
            TFile file;
            var drives = Capture(source, out file);
            File.Delete(source);

            var locked = new LockedFile(drives.GetLockedFiles(null, IncExcl.Include).Single());

            Assert.Equal(@"C:\App\app.exe", locked.Path);
            Assert.True(locked.IsLocked());
            File.WriteAllText(source, "exe");
            Assert.False(locked.IsLocked());
        }

        /// <summary>
        /// With copying, a file that could not be copied into the package folder is retried there;
        /// while it still cannot be read the retry fails and the file keeps its source.
        /// </summary>
        [Fact]
        public void LockedFile_StillUnreadable_FailsItsRetryAndKeepsItsSource()
        {
            var source = Path.Combine(_folder, "app.exe");
            File.WriteAllText(source, "exe");
            TFile file;
            var drives = Capture(source, out file);
            GeneralConfiguration.DiffFileLocation = Path.Combine(_folder, "pkg.mgp");
            File.Delete(source);
            var errors = new ObservableCollection<KeyValuePair<TFile, string>>();
            drives.MoveTo(@".\pkg_files", true, errors);

            Assert.False(new LockedFile(errors.Single()).Retry());
            Assert.Equal(source, file.SourcePath);
        }

        /// <summary>
        /// The products of the capture take priority over the registry's uninstall keys, all of
        /// them are offered, and the panel is locked.
        /// </summary>
        [Fact]
        public void ProgrammProperties_OfTheCapture_AreAllLoadedAndLockThePanel()
        {
            var diff = Path.Combine(_folder, "pkg.mgp");
            new XDocument(new XElement("diff",
                new XElement("product", new XAttribute("name", "App"), new XAttribute("publisher", "Vendor"),
                    new XAttribute("displayversion", "2.5"), new XAttribute("versionmajor", "2"), new XAttribute("versionminor", "5"),
                    new XAttribute("language", "1031")),
                new XElement("product", new XAttribute("name", "App Tools"), new XAttribute("language", "x")))).Save(diff);
            GeneralConfiguration.DiffFileLocation = diff;

            var wrapper = new ProgrammPropertiesWrapper();

            Assert.True(wrapper.IsLockPanel);
            Assert.Equal(new[] { "App", "App Tools" }, wrapper.ProgrammProperties.Select(product => product.Name));
            var first = wrapper.ProgrammProperties[0];
            Assert.Equal(new object[] { "Vendor", "2.5", 2, 5, 1031 },
                new object[] { first.Publisher, first.DisplayVersion, first.VersionMajor, first.VersionMinor, first.Language });
            // A language that is no number falls back to 1033.
            Assert.Equal(1033, wrapper.ProgrammProperties[1].Language);
        }

        /// <summary>
        /// Without products in the capture, each captured uninstall entry that is still in HKLM
        /// gives a product read from its values; a display version gives the major and minor
        /// version, and an empty publisher reads "&lt;no manufacturer&gt;".
        /// </summary>
        [Fact]
        public void ProgrammProperties_WithoutProductsInTheCapture_ComeFromTheCapturedUninstallEntries()
        {
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            var entry = "msigen-" + Guid.NewGuid().ToString("N");
            var diff = Path.Combine(_folder, "pkg.mgp");
            XElement key = new XElement("key", new XAttribute("id", entry));
            foreach (var id in new[] { "uninstall", "currentversion", "windows", "microsoft", "software", "hkey_local_machine" })
            {
                key = new XElement("key", new XAttribute("id", id), key);
            }
            new XDocument(new XElement("diff", new XElement("registry", key))).Save(diff);
            GeneralConfiguration.DiffFileLocation = diff;
            using (var installed = Registry.LocalMachine.CreateSubKey(uninstall + "\\" + entry))
            {
                installed.SetValue("DisplayName", "Tool");
                installed.SetValue("Publisher", "");
                installed.SetValue("DisplayVersion", "5.2.1");
            }
            try
            {
                var wrapper = new ProgrammPropertiesWrapper();

                var product = wrapper.ProgrammProperties.Single();
                Assert.False(wrapper.IsLockPanel);
                Assert.Equal(new object[] { "Tool", "<no manufacturer>", "5.2.1", 5, 2, 1033 },
                    new object[] { product.Name, product.Publisher, product.DisplayVersion, product.VersionMajor, product.VersionMinor, product.Language });
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(uninstall + "\\" + entry);
            }
        }
    }
}
