/*
 * Covers the capture steps that run outside WPF, using a unique temp folder per test and the
 * static configuration. Field initializers save the snapshot folder, the project path and the
 * exclusion folder before any test runs. Dispose restores those three values, empties the
 * found-file list of the singleton package context and deletes the folder, so no changed static
 * state leaks into later tests. The tests feed a vendor package with its install log, an
 * unreadable copy, a found list, the .cme folder and two exclusion lists through MonitoringFile,
 * WaitingForUserActionModel and the waiting wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Utils;
using MSILayer;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction;
using Xunit;

namespace MSIGenerator.Tests.Program.Capture
{
    /// <summary>
    /// The program's steps of capturing an installation (job 1), of the current-machine exclusion
    /// (job 2) and of comparing snapshots (job 4) that run without WPF: the vendor packages found
    /// while capturing, the found list kept beside the project, the folder of the .cme and the rules
    /// a compare filters with.
    /// </summary>
    public class CaptureTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-capture-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor, so these fields hold the values as they
        /// were before the test changed them.
        /// </summary>
        private readonly string _savedSnapshotFolder = SnapshotConfiguration.SnapShotFolder;
        private readonly string _savedDiffFile = GeneralConfiguration.DiffFileLocation;
        private readonly string _savedExclusionFolder = GeneralConfiguration.StandardExclusionFilesFolder;

        public CaptureTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            SnapshotConfiguration.SnapShotFolder = _savedSnapshotFolder;
            GeneralConfiguration.DiffFileLocation = _savedDiffFile;
            GeneralConfiguration.StandardExclusionFilesFolder = _savedExclusionFolder;
            // The package context is a singleton shared by every test, so its found-file list is
            // emptied here.
            PackageContextManager.Instance.GetContext().FoundFiles.Clear();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A vendor package with the public property LICENSEKEY, as the monitor copied it.
        /// </summary>
        private string VendorPackage()
        {
            string package = Path.Combine(_folder, "vendor.msi");
            // Copying the template from the Templates folder beside the test binaries leaves the
            // template itself unchanged.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "BasicClean.msi"), package);
            using (var facade = Facade.CreateFacade(package))
            {
                // Adds LICENSEKEY with the value none to the Property table of the copy.
                MSIGenerator.Tests.BusinessLayer.TestPackages.Row(facade.Handle, "Property", "Property", "LICENSEKEY", "Value", "none");
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }
            return package;
        }

        [Fact]
        public void FoundPackageWithItsLog_GivesTheChangedPublicPropertiesAndTheFeaturesLeftOut()
        {
            string package = VendorPackage();
            string log = Path.Combine(_folder, "MSI1a2b.LOG");
            // In this log, Main ends as Local, while Help (Action: Null) and Samples (Action:
            // Absent) are the features reported as left out. LICENSEKEY matches the package's own
            // value, COMPANYNAME differs from it, and ProductState has lowercase letters, so it is
            // not a public property.
            File.WriteAllLines(log, new[]
            {
                "MSI (s) (A0:B4) [10:00:01:000]: Feature: Main; Installed: Absent;   Request: Local;   Action: Local",
                "MSI (s) (A0:B4) [10:00:01:000]: Feature: Help; Installed: Absent;   Request: Null;   Action: Null",
                "MSI (s) (A0:B4) [10:00:01:000]: Feature: Samples; Installed: Local;   Request: Absent;   Action: Absent",
                "Property(S): LICENSEKEY = none",
                "Property(S): COMPANYNAME = Acme",
                "Property(S): ProductState = 5"
            });
            var file = new MonitoringFile
            {
                IsChecked = true,
                FoundMsiFile = new FileSystemMonitor.FoundFile { IsMsi = true, IsCopied = true, OriginalPath = package, OriginalName = "vendor.msi", TempPath = package },
                FoundLogFile = new FileSystemMonitor.FoundFile { IsCopied = true, OriginalPath = log, OriginalName = "MSI1a2b.LOG", TempPath = log }
            };

            // The result is a sorted name-to-value map of the public properties that the log
            // changed.
            SortedDictionary<string, string> properties = file.GetPropertiesBeforeCopying(true, true);

            // Of the three logged properties, only COMPANYNAME survives: LICENSEKEY is unchanged
            // and ProductState is not public.
            Assert.Equal(new[] { "COMPANYNAME" }, properties.Keys.ToArray());
            Assert.Equal("Acme", properties["COMPANYNAME"]);
            Assert.Equal(new[] { "Help", "Samples" }, file.DisabledFeatures.OrderBy(name => name).ToArray());
            Assert.False(file.IsCorrupted);
        }

        [Fact]
        public void UnreadableCopy_IsCorrupted_UserChoicesKeptUnlessReloaded()
        {
            string copy = Path.Combine(_folder, "broken.msi");
            File.WriteAllText(copy, "not a package");
            // The copy holds plain text rather than an MSI database, so it cannot be opened.
            var file = new MonitoringFile { FoundMsiFile = new FileSystemMonitor.FoundFile { IsMsi = true, IsCopied = true, OriginalPath = copy, TempPath = copy } };
            // The user's earlier choice is preset with IsChecked false so the test can see whether
            // a reload keeps it.
            file.ModifiedProperties = new MSIGeneratorWPF.DispatchedObservableCollection<MsiProperty> { new MsiProperty { Name = "A", NewValue = "1", IsChecked = false } };

            // With false, the unreadable copy marks the file corrupted but keeps the existing
            // property list and its checks; with true, as below, the list is cleared.
            file.LoadProperties(false);

            Assert.True(file.IsCorrupted);
            Assert.False(Assert.Single(file.ModifiedProperties).IsChecked);
            // A corrupted file yields no properties.
            Assert.Empty(file.GetPropertiesBeforeCopying(false, true));
            file.LoadProperties(true);
            Assert.Empty(file.ModifiedProperties);
        }

        [Fact]
        public void FoundList_IsKeptBesideTheProject_WithPathsRelativeToIt()
        {
            string project = Directory.CreateDirectory(Path.Combine(_folder, "App")).FullName;
            GeneralConfiguration.DiffFileLocation = Path.Combine(project, "App.mgp");
            // The copy sits inside the project folder, under vendors_msi.
            string copy = Path.Combine(project, "vendors_msi", "vendor", "vendor.msi");
            var model = new WaitingForUserActionModel();
            // The list is cleared first so that the single entry added below is the only one
            // persisted.
            model.FoundFiles.Clear();
            model.FoundFiles.Add(new MonitoringFile
            {
                IsChecked = true,
                State = MonitoringFile.MsiState.Installed,
                FoundMsiFile = new FileSystemMonitor.FoundFile { IsMsi = true, IsCopied = true, OriginalPath = @"C:\setup\vendor.msi", OriginalName = "vendor.msi", TempPath = copy }
            });

            // The list is written to FoundFilesFilePath with paths relative to the project folder,
            // and loading resolves them back against it. The saved text therefore never contains
            // the project path, yet TempMsiPath reads back as the full path of the copy.
            model.PersistFoundList();
            string saved = File.ReadAllText(GeneralConfiguration.FoundFilesFilePath);
            model.LoadFoundList();

            Assert.DoesNotContain(project, saved);
            MonitoringFile found = Assert.Single(model.FoundFiles);
            Assert.Equal(copy, found.TempMsiPath);
            Assert.Equal(MonitoringFile.MsiState.Installed, found.State);
            // An entry reloaded from the list is marked as added during monitoring.
            Assert.True(found.IsAddedDuringMonitoring);
            Assert.Equal("vendor.msi", found.MsiName);
        }

        [Fact]
        public void CurrentMachineExclusion_GoesToTheStandardExclusionFolder_MadeWhenMissing()
        {
            GeneralConfiguration.StandardExclusionFilesFolder = Path.Combine(_folder, "Exclusions");

            // The .cme path is the standard exclusion folder itself, and the folder is created
            // when it does not exist.
            string cmePath = InstallationMonitoringWrapper.CreateCmePath();

            Assert.Equal(GeneralConfiguration.StandardExclusionFilesFolder, cmePath);
            Assert.True(Directory.Exists(cmePath));
        }

        [Fact]
        public void Compare_FiltersWithTheCheckedListsAndKeepsTheProgramsFoldersOut()
        {
            string exclusions = Directory.CreateDirectory(Path.Combine(_folder, "Exclusions")).FullName;
            GeneralConfiguration.StandardExclusionFilesFolder = exclusions;
            WriteList(exclusions, "BaseExclusionList", @"^C:\\Windows\\Temp");
            WriteList(exclusions, "Office", @"^C:\\Office");
            SnapshotConfiguration.SnapShotFolder = Path.Combine(_folder, "snapshots");
            GeneralConfiguration.DiffFileLocation = Path.Combine(_folder, "packages", "App", "App.mgp");
            var context = new ContextWaitForUserActionWrapper();
            // Loads the .exl files found in the exclusion folder into ExcLists.
            context.UpdateExcList();

            // With every list unchecked, the rules of BaseExclusionList are still used.
            foreach (var list in context.ExcLists)
            {
                list.IsChecked = false;
            }
            context.SetExclusions();
            // _exclusionList is a non-generic collection, so its items are cast to read them.
            List<ExclusionList.ExclusionListItem> rules = context._exclusionList.Cast<ExclusionList.ExclusionListItem>().ToList();

            Assert.Contains(rules, rule => rule.Location == @"^C:\\Windows\\Temp");
            Assert.DoesNotContain(rules, rule => rule.Location == @"^C:\\Office");
            // The lists store the action as lowercase "exclusion", yet every rule reads
            // "Exclusion".
            Assert.All(rules, rule => Assert.Equal("Exclusion", rule.Action));
            // Directory rules for the snapshot folder and the project folder (the folder of
            // DiffFileLocation, ending in App) are added, so files written there are filtered out
            // of the compare.
            Assert.Contains(rules, rule => rule.Resource == "directory" && rule.Location.Contains("snapshots"));
            Assert.Contains(rules, rule => rule.Resource == "directory" && rule.Location.EndsWith("App"));

            // Checking Office alone puts its rules in place of the base list's rules instead of
            // adding them.
            context.ExcLists.Single(list => list.Name == "Office").IsChecked = true;
            context.SetExclusions();
            rules = context._exclusionList.Cast<ExclusionList.ExclusionListItem>().ToList();

            Assert.Contains(rules, rule => rule.Location == @"^C:\\Office");
            Assert.DoesNotContain(rules, rule => rule.Location == @"^C:\\Windows\\Temp");
        }

        /// <summary>
        /// Writes a list file named after the list, with the .exl extension and one directory
        /// exclusion rule for the given location.
        /// </summary>
        private static void WriteList(string folder, string name, string location)
        {
            new XDocument(new XElement("exclusionlist",
                new XElement("item", new XAttribute("resource", "directory"), new XAttribute("action", "exclusion"), new XAttribute("location", location))))
                .Save(Path.Combine(folder, name + ".exl"));
        }
    }
}
