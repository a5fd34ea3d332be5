using System;
using System.IO;
using System.Linq;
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
    /// Job 7 as the editor's views drive it: a saved project is opened, the user picks one file in
    /// the tree of included files (the tree hands its item to SetSelectedItemCommand), runs Exclude
    /// (ExclCommand) and saves. The editor's wrapper can't be loaded under Mono: CreateMSIWrapper_v3_0
    /// holds CollectionViewSource fields (WPF), so the steps beneath it run here as its members run
    /// them: the load and tree of UpdateCreateMsiNewForm, the exclusion of SetInclExcl and the save of
    /// SerializeDifModel.
    /// </summary>
    public class EditingJobTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-editing-" + Guid.NewGuid().ToString("N"));

        public EditingJobTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// C: with the folder App holding app.dll (created) and readme.txt (changed), saved as a
        /// project file.
        /// </summary>
        private string SavedProject()
        {
            var drive = new TDirectory("C:") { State = State.NA };
            var app = new TDirectory("App") { State = State.NA, ParentDirectory = drive };
            drive.SubDirectories.Add(app);
            foreach (var file in new[] { new TFile { Name = "app.dll", State = State.Added }, new TFile { Name = "readme.txt", State = State.Changed } })
            {
                file.ID = file.Name;
                file.SourcePath = @"C:\App\" + file.Name;
                file.ParentDirectory = app;
                app.Files.Add(file);
            }

            var diff = new DiffFile { LocalDrives = new TLocalDrives(), Registry = new TRegistry(), Permissions = new PermissionDifferenceList() };
            diff.LocalDrives.Drives.Add(drive);
            var path = Path.Combine(_folder, "project.mgp");
            new TSerializer<DiffFile>().Save(diff, path);
            return path;
        }

        [Fact]
        public void ExcludingTheFilePickedInTheTree_ExcludesThatFileOnly_AndTheSavedProjectKeepsIt()
        {
            var path = SavedProject();

            // Opening: the project is loaded and each drive becomes a tree item, every state shown.
            var diffModel = new TSerializer<DiffFile>().Load(path);
            var drive = diffModel.LocalDrives.Drives.Select(dir => new TreeViewItemShortNew(dir, null)).Single();
            drive.TreeViewItemShortNewVisible(true, true, true);
            var app = drive.Children.Single();
            Assert.True(app.IsVisibleIncl);
            Assert.False(app.IsVisibleExcl);

            // The pick: the item of readme.txt, as the tree of included files hands it on.
            var picked = app.Children.Single(item => item.Name == "readme.txt");

            // Exclude on the picked item.
            picked.IsIncluded = false;
            picked.SetInclOrExclForChild(picked.IsIncluded);
            picked.TreeViewItemShortNewVisible(true, true, true);

            Assert.True(picked.IsVisibleExcl);
            Assert.False(picked.IsVisibleIncl);
            // Its folder and drive stay included and now show in both trees: app.dll keeps them in
            // the included tree, readme.txt puts them in the excluded one.
            Assert.All(new[] { drive, app }, item => Assert.True(item.IsIncluded && item.IsVisibleIncl && item.IsVisibleExcl));

            // Saved as Save as saves it, to another file: under Mono the handle that Load read
            // through is never closed (a FileStream made over a SafeFileHandle doesn't close it), so
            // the project's own file can't be written again in this process.
            var savedPath = Path.Combine(_folder, "saved.mgp");
            new TSerializer<DiffFile>().Save(diffModel, savedPath);
            var savedDrive = new TSerializer<DiffFile>().Load(savedPath).LocalDrives.Drives.Single();
            var savedApp = savedDrive.SubDirectories.Single();
            Assert.Equal(IncExcl.Exclude, savedApp.Files.Single(file => file.Name == "readme.txt").Included);
            Assert.Equal(IncExcl.Include, savedApp.Files.Single(file => file.Name == "app.dll").Included);
            Assert.Equal(IncExcl.Include, savedApp.Included);
            Assert.Equal(IncExcl.Include, savedDrive.Included);
        }
    }
}
