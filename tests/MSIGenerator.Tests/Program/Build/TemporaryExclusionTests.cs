using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.MsiParser;
using BusinessLayer.Permissions;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL;
using Xunit;

namespace MSIGenerator.Tests.Program.Build
{
    /// <summary>
    /// The merge-module step of a build (job 8): MsiMaker leaves out of the project the captured
    /// files that an enabled merge module installs, for the build only, and puts them back after
    /// it. ExcludeSelectedMsmResources first asks the profile window (Pools, WPF) whether merge
    /// modules are searched, so the test runs the step it calls for each module, ExcludeResources,
    /// and then IncludeTemporaryExcludedResources, on a saved project.
    /// </summary>
    public class TemporaryExclusionTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-msmexcl-" + Guid.NewGuid().ToString("N"));

        public TemporaryExclusionTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static void Run(string method, params object[] arguments)
        {
            typeof(MsiMaker).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        private static IncExcl Included(string project, string name)
        {
            return new TSerializer<DiffFile>().Load(project).LocalDrives.GetFiles().Single(file => file.Name == name).Included;
        }

        [Fact]
        public void TheUsersOwnExclusionsStayExcludedThroughTheMergeModuleStep()
        {
            // C:\App with shared.dll, which a merge module installs, and debug.log and the
            // registry value Software\Debug, which the user excluded.
            var drive = new TDirectory("C:");
            var app = new TDirectory("App") { ParentDirectory = drive };
            drive.SubDirectories.Add(app);
            app.Files.Add(new TFile { Name = "shared.dll", ID = "shared.dll", ParentDirectory = app, Included = IncExcl.Include });
            app.Files.Add(new TFile { Name = "debug.log", ID = "debug.log", ParentDirectory = app, Included = IncExcl.Exclude });
            var software = new TRegKey("Software") { Included = IncExcl.Include };
            software.Values.Add(new TRegValue { Name = "Debug", ID = "debug", Included = IncExcl.Exclude });
            var diff = new DiffFile { LocalDrives = new TLocalDrives(), Registry = new TRegistry(), Permissions = new PermissionDifferenceList() };
            diff.LocalDrives.Drives.Add(drive);
            diff.Registry.RootKeys.Add(software);
            var project = Path.Combine(_folder, "App.mgp");
            new TSerializer<DiffFile>().Save(diff, project);

            // The captured file as the module search finds it in the built package, marked to be
            // left out because the module installs it at the same place.
            var packageDir = new MsiDirectory("App", new MsiDirectory("C:", null, "C:", null, null), "App", null, null);
            var captured = new FoundMsmFile(new MsiFileItem("shared.dll", "Shared", packageDir, "shared.dll", 3, string.Empty, string.Empty, 0))
            {
                Action = MsmResourceActionType.RemoveFromPackage
            };
            var msm = new FoundMsmItem
            {
                IsEnabled = true,
                Files = new DispatchedObservableCollection<FoundMsmFile> { captured },
                Registries = new DispatchedObservableCollection<FoundMsmReg>()
            };

            Run("ExcludeResources", msm, project);
            Assert.Equal(IncExcl.TemporaryExclude, Included(project, "shared.dll"));
            Assert.Equal(IncExcl.Exclude, Included(project, "debug.log"));

            Run("IncludeTemporaryExcludedResources", project);
            Assert.Equal(IncExcl.Include, Included(project, "shared.dll"));
            Assert.Equal(IncExcl.Exclude, Included(project, "debug.log"));
            Assert.Equal(IncExcl.Exclude, new TSerializer<DiffFile>().Load(project).Registry.RootKeys.Single().Values.Single().Included);
        }
    }
}
