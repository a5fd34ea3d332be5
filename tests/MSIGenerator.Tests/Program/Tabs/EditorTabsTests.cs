/*
 * Checks two pieces of the editor against real data: the Permissions tab rows (PermissionItem) and
 * the vendor package reader (VendorMsiInfo). xUnit makes a new instance for each test, so each
 * test gets its own temporary folder, created in the constructor and removed in Dispose. Project
 * builds a small diff model with one file object (an added rule and an unchanged one) and one
 * registry key object (a changed rule). PermissionItem wraps objects taken from that model, and
 * its toggle is checked both on the live model and after a save and load through TSerializer.
 * VendorMsiInfo reads a copy of the template package whose Feature and Property rows the test
 * rewrites.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.Permissions;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGenerator.Tests.BusinessLayer;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSILayer;
using Xunit;

namespace MSIGenerator.Tests.Program.Tabs
{
    /// <summary>
    /// Job 7, reviewing the captured contents in the editor's tabs: the rows of the Permissions tab
    /// (PermissionItem, which writes into the diff model that the editor saves; the tab itself reads
    /// the profile, whose loading reaches Messages, so it cannot be made under Mono) and the vendor
    /// MSI of a transform (VendorMsiInfo, whose disabled features the MST build removes).
    /// </summary>
    public class EditorTabsTests : IDisposable
    {
        /// <summary>
        /// Well-known SID of the built-in Users group; the tests use it only as the owner of rules.
        /// </summary>
        private const string Users = "S-1-5-32-545";
        /// <summary>
        /// Well-known SID of Everyone.
        /// </summary>
        private const string Everyone = "S-1-1-0";
        /// <summary>
        /// A new GUID per instance, so tests never share or inherit files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-tabs-" + Guid.NewGuid().ToString("N"));

        public EditorTabsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Recursive, so the saved project and the copied package go with the folder.
            Directory.Delete(_folder, true);
        }

        private static PermissionDifferenceRule<TRights> Rule<TRights>(string sid, State state, TRights rights)
            where TRights : struct
        {
            // OldRights is copied from Rights, so a rule's difference is expressed by its State
            // alone.
            return new PermissionDifferenceRule<TRights> { SID = sid, State = state, Rights = rights, OldRights = rights };
        }

        private static DiffFile Project()
        {
            var file = new PermissionDifferenceObject<FileSystemRights>(@"C:\App\app.ini", PermissonType.File);
            file.Rules.Add(Rule(Users, State.Added, FileSystemRights.Modify));
            // State.NA is the unchanged rule, which the object-level toggle must leave alone.
            file.Rules.Add(Rule(Everyone, State.NA, FileSystemRights.Read));
            var key = new PermissionDifferenceObject<RegistryRights>(@"HKEY_LOCAL_MACHINE\Software\App", PermissonType.RegKey);
            key.Rules.Add(Rule(Users, State.Changed, RegistryRights.FullControl));

            // Empty drive and registry sections sit beside the permissions, so the model is a
            // whole project that holds only permission content.
            var diff = new DiffFile
            {
                LocalDrives = new TLocalDrives(),
                Registry = new TRegistry(),
                Permissions = new PermissionDifferenceList()
            };
            diff.Permissions.FileSystemPermissions.Add(file);
            diff.Permissions.RegistryPermissions.Add(key);
            return diff;
        }

        [Fact]
        public void UntickingAPermissionObject_ExcludesItsChangedRulesInTheSavedProject()
        {
            var diff = Project();
            var item = new PermissionItem(diff.Permissions.FileSystemPermissions.Single());

            // Assert.Equal rather than Assert.True because IsInclude is nullable: it reads null
            // when its rules are mixed.
            Assert.Equal(true, item.IsInclude);
            item.IsInclude = false;

            var path = Path.Combine(_folder, "project.xml");
            // The round trip shows the exclusion reaches the saved XML, not just the view.
            new TSerializer<DiffFile>().Save(diff, path);
            var rules = new TSerializer<DiffFile>().Load(path).Permissions.FileSystemPermissions.Single().Rules;

            Assert.Equal(IncExcl.Exclude, rules.Single(rule => rule.State == State.Added).IsIncluded);
            // Zero here while the unchanged rule stays ticked (see the next test), so unchanged
            // rules do not enter this count.
            Assert.Equal(0u, diff.Permissions.FileSystemPermissions.Single().IncludedRulesCount);
        }

        [Fact]
        public void UnchangedRules_AreNotToggledByTheObject_WhichThenShowsMixed()
        {
            var item = new PermissionItem(Project().Permissions.FileSystemPermissions.Single());

            item.IsInclude = false;

            var unchanged = item.Rules.Single(rule => rule.State == State.NA);
            // The unchanged rule is disabled in the view and keeps its tick. With one rule
            // excluded and one included, the object reports null.
            Assert.False(unchanged.IsEnabled);
            Assert.True(unchanged.IsIncl);
            Assert.Null(item.IsInclude);
        }

        [Fact]
        public void ARegistryObject_IsShownUnderTheShortRootName_AFileByNameAndExtension()
        {
            var diff = Project();

            var key = new PermissionItem(diff.Permissions.RegistryPermissions.Single());
            // HKEY_LOCAL_MACHINE is shortened to HKLM, and a key has no file name.
            Assert.Equal(@"HKLM\Software\App", key.Path);
            Assert.Equal(string.Empty, key.Name);
            // The folder part is System.IO's, which gives "/" separators under Mono.
            var file = new PermissionItem(diff.Permissions.FileSystemPermissions.Single());
            // "app.ini" splits into the name without its extension and the extension with its dot.
            Assert.Equal(new[] { "app", ".ini" }, new[] { file.Name, file.Extension });
        }

        [Fact]
        public void VendorMsiInfo_ReadsTheProductAndFeatures_AndListsTheUntickedOnesAsDisabled()
        {
            var msi = Path.Combine(_folder, "vendor.msi");
            // Works on a copy so the shared template package stays as it is.
            File.Copy(TestPackages.Template, msi);
            using (var facade = Facade.CreateFacade(msi))
            {
                // Clears the template's features so only the two rows below exist.
                TestPackages.Sql(facade.Handle, "DELETE FROM `Feature`");
                TestPackages.Row(facade.Handle, "Feature", "Feature", "Main", "Title", "Main program", "Level", 1, "Attributes", 0);
                TestPackages.Row(facade.Handle, "Feature", "Feature", "Docs", "Title", "Documentation", "Level", 1, "Attributes", 0);
                TestPackages.Row(facade.Handle, "Property", "Property", "ProductName", "Value", "Vendor App");
                // Committed and closed before VendorMsiInfo opens the same file.
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }

            var info = new VendorMsiInfo(msi);
            Assert.Equal("Vendor App", info.ProductName);
            // Sorted because the order of rows read from the table is not fixed.
            Assert.Equal(new[] { "Docs", "Main" }, info.Features.Select(feature => feature.Name).OrderBy(name => name));
            // Both features start enabled, so nothing is listed as disabled yet.
            Assert.Empty(info.DisabledFeatures);

            info.Features.Single(feature => feature.Name == "Docs").IsEnabled = false;
            // DisabledFeatures follows the current IsEnabled flags and lists feature names.
            Assert.Equal(new[] { "Docs" }, info.DisabledFeatures);

            // A package that does not exist gives an empty feature list, not an exception.
            Assert.Empty(new VendorMsiInfo(Path.Combine(_folder, "missing.msi")).Features);
        }
    }
}
