using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.Permissions;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL;
using Xunit;

namespace MSIGenerator.Tests.Program.Editor
{
    /// <summary>
    /// Job 7, reviewing and editing the captured contents, then saving: the editor's file tree
    /// (TreeViewItemShortNew, built per drive as the editor builds it) with the steps of its
    /// Incl/Excl commands (include or exclude the item and everything below it, then work out
    /// again where the items show), and the save of the project (TSerializer, as the editor's
    /// SavePackage). The editor's wrapper itself reads Messages and the licence state, which
    /// cannot be made under Mono.
    /// </summary>
    public class EditorTreeTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-editor-" + Guid.NewGuid().ToString("N"));

        public EditorTreeTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static TFile File(TDirectory directory, string name, State state)
        {
            var file = new TFile { Name = name, ID = name.ToLower(), State = state, SourcePath = @"C:\App\" + name, ParentDirectory = directory };
            directory.Files.Add(file);
            return file;
        }

        /// <summary>
        /// C: (unchanged) with the folder App (unchanged) holding app.dll (created) and readme.txt
        /// (changed), and the registry key Software (created).
        /// </summary>
        private static DiffFile Project()
        {
            var drive = new TDirectory("C:") { State = State.NA };
            var app = new TDirectory("App") { State = State.NA, ParentDirectory = drive };
            drive.SubDirectories.Add(app);
            File(app, "app.dll", State.Added);
            File(app, "readme.txt", State.Changed);

            var diff = new DiffFile
            {
                LocalDrives = new TLocalDrives(),
                Registry = new TRegistry(),
                Permissions = new PermissionDifferenceList()
            };
            diff.LocalDrives.Drives.Add(drive);
            diff.Registry.RootKeys.Add(new TRegKey("Software"));
            return diff;
        }

        private static TreeViewItemShortNew DriveItem(DiffFile diff)
        {
            return diff.LocalDrives.Drives.Select(drive => new TreeViewItemShortNew(drive, null)).Single();
        }

        private string Save(DiffFile diff)
        {
            var path = Path.Combine(_folder, "project.mgp");
            new TSerializer<DiffFile>().Save(diff, path);
            return path;
        }

        [Fact]
        public void ExcludingTheFilePickedInTheTree_ExcludesThatFileOnly_AndTheSavedProjectKeepsIt()
        {
            // Opening a saved project: each drive becomes a tree item, every state shown.
            var path = Save(Project());
            var diff = new TSerializer<DiffFile>().Load(path);
            var drive = DriveItem(diff);
            drive.TreeViewItemShortNewVisible(true, true, true);
            var app = drive.Children.Single();

            // The pick (the tree hands its item to SetSelectedItemCommand), then Excl on it.
            var picked = app.Children.Single(item => item.Name == "readme.txt");
            picked.IsIncluded = false;
            picked.SetInclOrExclForChild(picked.IsIncluded);
            picked.TreeViewItemShortNewVisible(true, true, true);

            Assert.True(picked.IsVisibleExcl);
            Assert.False(picked.IsVisibleIncl);
            // Its folder and drive stay included and show in both trees.
            Assert.All(new[] { drive, app }, item => Assert.True(item.IsIncluded && item.IsVisibleIncl && item.IsVisibleExcl));

            var saved = new TSerializer<DiffFile>().Load(Save(diff));
            var savedApp = saved.LocalDrives.Drives.Single().SubDirectories.Single();
            Assert.Equal(IncExcl.Exclude, savedApp.Files.Single(file => file.Name == "readme.txt").Included);
            Assert.Equal(IncExcl.Include, savedApp.Files.Single(file => file.Name == "app.dll").Included);
            Assert.Equal(IncExcl.Include, savedApp.Included);
            Assert.Equal(IncExcl.Include, saved.LocalDrives.Drives.Single().Included);
        }

        [Fact]
        public void ExcludingAFolder_MovesItAndItsFilesToTheExcludedTree_AndTheSavedProjectKeepsThemExcluded()
        {
            var diff = Project();
            var drive = DriveItem(diff);
            var app = drive.Children.Single();
            Assert.Equal(new[] { "app.dll", "readme.txt" }, app.Children.Select(item => item.Name));

            // Excl on the selected folder, with every state shown.
            app.IsIncluded = false;
            app.SetInclOrExclForChild(false);
            app.TreeViewItemShortNewVisible(true, true, true);

            Assert.All(app.Children, item => Assert.False(item.IsIncluded));
            Assert.True(app.IsVisibleExcl);
            Assert.False(app.IsVisibleIncl);
            // The drive stays included but shows only in the excluded tree, as the path to App.
            Assert.True(drive.IsIncluded);
            Assert.True(drive.IsVisibleExcl);
            Assert.False(drive.IsVisibleIncl);

            var saved = new TSerializer<DiffFile>().Load(Save(diff));
            var savedApp = saved.LocalDrives.Drives.Single().SubDirectories.Single();
            Assert.Equal(IncExcl.Exclude, savedApp.Included);
            Assert.All(savedApp.Files, file => Assert.Equal(IncExcl.Exclude, file.Included));
            Assert.Equal(2u, saved.LocalDrives.FilesInfo(IncExcl.Exclude)[State.All]);
            Assert.Equal(0u, saved.LocalDrives.FilesInfo(IncExcl.Include)[State.All]);
        }

        [Fact]
        public void TheStateFilters_HideFilesOfUncheckedStates_AndFoldersLeftWithNothingToShow()
        {
            var drive = DriveItem(Project());
            var app = drive.Children.Single();
            var created = app.Children.Single(item => item.Name == "app.dll");
            var changed = app.Children.Single(item => item.Name == "readme.txt");

            drive.TreeViewItemShortNewVisible(false, true, true, true);
            Assert.False(created.IsVisibleIncl);
            Assert.True(changed.IsVisibleIncl);
            Assert.True(app.IsVisibleIncl);

            // Hiding the changed file from below leaves the unchanged folders with nothing to show.
            changed.TreeViewItemShortNewVisible(false, false, true, true);
            Assert.False(changed.IsVisibleIncl);
            Assert.False(app.IsVisibleIncl);
            Assert.False(drive.IsVisibleIncl);
            // Only the included side was worked out.
            Assert.True(created.IsVisibleExcl);
        }

        [Fact]
        public void TheEditorsNamesForInclusionAndState_AreWrittenAsTheProjectsCodes()
        {
            var diff = Project();
            var readme = diff.LocalDrives.Drives.Single().SubDirectories.Single().Files.Single(file => file.Name == "readme.txt");
            readme.Included = IncExcl.Exclude;
            readme.State = State.Appended;

            var path = Save(diff);
            var element = XDocument.Load(path).Descendants().Single(el => (string)el.Attribute("name") == "readme.txt");
            Assert.Equal("0", (string)element.Attribute("incl"));
            Assert.Equal("4", (string)element.Attribute("si"));

            var saved = new TSerializer<DiffFile>().Load(path);
            var savedReadme = saved.LocalDrives.Drives.Single().SubDirectories.Single().Files.Single(file => file.Name == "readme.txt");
            Assert.Equal(IncExcl.Exclude, savedReadme.Included);
            Assert.Equal(State.Appended, savedReadme.State);
        }
    }
}
