/*
 * Tests tailoring of a vendor package built from the template in each test's own temporary folder.
 * The constructor adds a LaunchCondition table and rows for properties, a directory and three
 * features with different levels and attributes. The tests call TailoringHandler's steps one at a
 * time: preparing the emulation package, reading an install log, and comparing it with the
 * package. They also call MstBuilder, then read the tables back through Msi. Without Windows
 * Installer, the calls to msiexec and transform generation fail, and the tests check that the
 * package and work folders are left as they were.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BusinessLayer.Tailoring;
using MSIGenerator.Tests.BusinessLayer;
using MSILayer;
using Tordadex.MsiEditor;
using Tordadex.MsiEditor.Common;
using Xunit;

namespace MSIGenerator.Tests.Tailoring
{
    /// <summary>
    /// Job 11, tailoring a vendor package: the emulated installation (TailoringHandler), the
    /// analysis of its log and the transform (MstBuilder). msiexec and MsiDatabaseGenerateTransform
    /// are Windows Installer's own: here their calls fail and the callers' error paths run.
    /// </summary>
    public class TailoringTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, so each test edits its own vendor.msi.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-tailor-" + Guid.NewGuid().ToString("N"));
        private readonly string _msi;

        public TailoringTests()
        {
            Directory.CreateDirectory(_folder);
            _msi = Path.Combine(_folder, "vendor.msi");
            File.Copy(TestPackages.Template, _msi);
            using (var facade = Facade.CreateFacade(_msi))
            {
                var db = facade.Handle;
                // The template has no LaunchCondition table, so it is created here with Condition
                // as its key.
                TestPackages.Sql(db, "CREATE TABLE `LaunchCondition` (`Condition` CHAR(255) NOT NULL, `Description` CHAR(255) NOT NULL LOCALIZABLE PRIMARY KEY `Condition`)");
                TestPackages.Row(db, "LaunchCondition", "Condition", "VersionNT", "Description", "Windows NT only");
                // SERVERNAME gets a new value in the test log, KEEP keeps its value, and GONE is
                // missing from the log.
                TestPackages.Row(db, "Property", "Property", "SERVERNAME", "Value", "old");
                TestPackages.Row(db, "Property", "Property", "KEEP", "Value", "same");
                TestPackages.Row(db, "Property", "Property", "GONE", "Value", "x");
                TestPackages.Row(db, "Directory", "Directory", "INSTALLDIR", "Directory_Parent", "TARGETDIR", "DefaultDir", "App");
                TestPackages.Row(db, "Feature", "Feature", "Main", "Level", 1, "Attributes", 0);
                // Docs has level 3, above the log's INSTALLLEVEL of 1, so it is off by default.
                // Tools favours advertising.
                TestPackages.Row(db, "Feature", "Feature", "Docs", "Level", 3, "Attributes", 0);
                TestPackages.Row(db, "Feature", "Feature", "Tools", "Level", 1, "Attributes", (int)FeatureAttributes.FavorAdvertise);
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ProceedTailoring_WithoutMsiexec_FailsAndLeavesThePackageAndNoWorkFiles()
        {
            var workRoot = Path.Combine(Path.GetTempPath(), "MSIGeneratorTailoring");
            // Records the work folders that already exist, so the later check covers only this
            // run.
            var before = Directory.Exists(workRoot) ? Directory.GetDirectories(workRoot) : new string[0];

            // Starting msiexec throws a Win32Exception.
            Assert.Throws<Win32Exception>(() => TailoringHandler.ProceedTailoring(_msi,
                new[] { new KeyValuePair<string, string>("SERVERNAME", "new") }, true, false, null));

            // No new work folder is left behind after the failure.
            Assert.Equal(before, Directory.Exists(workRoot) ? Directory.GetDirectories(workRoot) : new string[0]);
            // InstallFinalize still being in the sequence shows the vendor package itself was not
            // rewritten for emulation.
            Assert.Contains("InstallFinalize", Actions(_msi));
            Assert.Single(Rows(_msi, "LaunchCondition"));
        }

        [Fact]
        public void PrepareEmulationPackage_EndsTheInstallationAtInstallValidate_AndDropsLaunchConditionsOnlyWhenAsked()
        {
            var kept = Path.Combine(_folder, "kept.msi");
            var ignored = Path.Combine(_folder, "ignored.msi");
            File.Copy(_msi, kept);
            File.Copy(_msi, ignored);

            TailoringHandler.PrepareEmulationPackage(kept, false);
            TailoringHandler.PrepareEmulationPackage(ignored, true);

            // Sorted because row order is not fixed. The kept copy runs only the costing actions
            // up to InstallValidate.
            Assert.Equal(new[] { "CostFinalize", "CostInitialize", "FileCost", "InstallValidate" }, Actions(kept).OrderBy(a => a));
            Assert.Single(Rows(kept, "LaunchCondition"));
            // Only the package prepared with true loses its launch condition.
            Assert.Empty(Rows(ignored, "LaunchCondition"));
        }

        [Fact]
        public void AnalyzeInstallResults_ReportsThePublicPropertiesDirectoriesAndFeaturesTheUserChanged()
        {
            // INSTALLDIR is logged twice. The first value, C:\Program Files\App\, is the package
            // default and the last, D:\Apps\App\, is the user's choice.
            var log = WriteLog(
                @"MSI (c) (A0:B4) [10:00:00:001]: Dir (target): Key: TARGETDIR	, Object: C:\",
                @"MSI (c) (A0:B4) [10:00:00:002]: Dir (target): Key: INSTALLDIR	, Object: C:\Program Files\App\",
                @"MSI (c) (A0:B4) [10:00:05:000]: Dir (target): Key: INSTALLDIR	, Object: D:\Apps\App\",
                @"MSI (s) (C0:D4) [10:00:06:000]: Feature: Main; Installed: Absent;   Request: Null;   Action: Null",
                @"MSI (s) (C0:D4) [10:00:06:000]: Feature: Docs; Installed: Absent;   Request: Local;   Action: Local",
                @"MSI (s) (C0:D4) [10:00:06:000]: Feature: Tools; Installed: Absent;   Request: Local;   Action: Local",
                @"Property(C): SERVERNAME = new",
                @"Property(C): KEEP = same",
                @"Property(C): LICENSEKEY = 123",
                @"Property(C): _WizardChoice = 1",
                @"Property(C): ADDLOCAL = Docs,Tools",
                @"Property(C): INSTALLLEVEL = 1",
                @"Property(C): TARGETDIR = C:\",
                @"Property(C): INSTALLDIR = D:\Apps\App\");

            // Exit code 0 and no extra names: a successful run read against the package's own
            // tables.
            var result = TailoringHandler.ReadLog(TailoringHandler.ReadPackage(_msi), log, 0, new string[0]);
            // .Value is safe here because a successful result carries an install level.
            var compare = TailoringHandler.AnalyzeInstallResults(result, TailoringHandler.GetFinalInstallLevel(result).Value);

            // Of the properties missing from the package, only LICENSEKEY is reported as added;
            // _WizardChoice, ADDLOCAL, INSTALLLEVEL, TARGETDIR and INSTALLDIR are not.
            Assert.Equal("LICENSEKEY=123", Assert.Single(compare.AddedProperties.Select(p => p.Property + "=" + p.Value)));
            var changed = Assert.Single(compare.ChangedProperties);
            // SERVERNAME goes from the package's "old" to the logged "new"; KEEP logged the same
            // value and is not reported.
            Assert.Equal("SERVERNAME old>new", changed.Key.Property + " " + changed.Key.Value + ">" + changed.Value.Value);
            // GONE is in the package but not in the log, so it counts as removed.
            Assert.Equal("GONE", Assert.Single(compare.RemovedProperties).Property);
            var directory = Assert.Single(compare.ChangedDirectoryProperties);
            // INSTALLDIR is compared from its first logged value to its last. TARGETDIR kept C:\
            // and does not appear.
            Assert.Equal(@"INSTALLDIR C:\Program Files\App\>D:\Apps\App\", directory.Key.Property + " " + directory.Key.Value + ">" + directory.Value.Value);
            Assert.Empty(compare.AddedDirectoryProperties);
            // Main's request is Null, so it changes to not installed.
            Assert.Equal("Main", Assert.Single(compare.FeaturesChangedToNotInstall).Value.Feature);
            Assert.Equal(new[] { "Docs", "Tools" }, compare.FeaturesChangedToBeInstalled.Select(f => f.Value.Feature).OrderBy(f => f));
            // Tools favours advertising but was requested Local, so it counts as installed, not
            // advertised.
            Assert.Empty(compare.FeaturesChangedToAdvertise);
        }

        [Fact]
        public void ReadLog_TellsACancelledRunAndFailedLaunchConditions_AndThrowsOnOtherFailures()
        {
            // "Return value 3" marks an action that failed.
            var failedConditions = WriteLog("Action ended 10:00:01: LaunchConditions. Return value 3.");
            var otherFailure = WriteLog("Action ended 10:00:01: CostFinalize. Return value 3.");

            // Exit code 1602, user exit, gives the cancelled result whatever the log holds.
            Assert.Same(ProcessingResult.CanceledByUserResult, TailoringHandler.ReadLog(new ProcessingResult(), otherFailure, 1602, new string[0]));
            Assert.Same(ProcessingResult.LaunchConditionsNotPassedResult, TailoringHandler.ReadLog(new ProcessingResult(), failedConditions, 1603, new string[0]));
            // Exit code 1603 on any action other than LaunchConditions cannot be explained and
            // throws.
            Assert.Throws<InvalidOperationException>(() => TailoringHandler.ReadLog(new ProcessingResult(), otherFailure, 1603, new string[0]));
            // A cancelled run has no install level.
            Assert.Null(TailoringHandler.GetFinalInstallLevel(ProcessingResult.CanceledByUserResult));
        }

        [Fact]
        public void ApplyChanges_WritesInstallLevelPropertiesAndFeatureStates()
        {
            MstBuilder.ApplyChanges(_msi,
                new[] { new Change("SERVERNAME", "new"), new Change("GONE", string.Empty, true) },
                new[] { new Change("Main", InstallState.Absent), new Change("Docs", InstallState.Source), new Change("Tools", InstallState.LocalInstalled) },
                2,
                new[] { new Change("INSTALLDIR", @"D:\Apps\App\") });

            var properties = Rows(_msi, "Property").ToDictionary(row => (string)row["Property"], row => (string)row["Value"]);
            // The install level is written as the INSTALLLEVEL property text.
            Assert.Equal("2", properties["INSTALLLEVEL"]);
            Assert.Equal("new", properties["SERVERNAME"]);
            Assert.Equal(@"D:\Apps\App\", properties["INSTALLDIR"]);
            Assert.False(properties.ContainsKey("GONE"));
            // Each feature reads as "Level/Attributes" to compare both columns at once.
            var features = Rows(_msi, "Feature").ToDictionary(row => (string)row["Feature"], row => Convert.ToInt32(row["Level"]) + "/" + Convert.ToInt32(row["Attributes"]));
            // Absent sets the level to 0, so Main is not installed.
            Assert.Equal("0/0", features["Main"]);
            // Source lowers Docs from 3 to the install level 2 and sets FavorSource.
            Assert.Equal("2/" + (int)FeatureAttributes.FavorSource, features["Docs"]);
            // LocalInstalled keeps Tools at level 1 and clears its FavorAdvertise bit.
            Assert.Equal("1/0", features["Tools"]);
        }

        [Fact]
        public void BuildMstBasedOnChanges_WhenTheTransformCannotBeMade_ThrowsAndWritesNothing()
        {
            var mst = Path.Combine(_folder, "vendor.mst");
            // The bytes are taken before the call to prove the vendor package is not modified.
            var vendorBytes = File.ReadAllBytes(_msi);

            // The transform cannot be generated here, and the builder reports that as
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => MstBuilder.BuildMstBasedOnChanges(_msi, mst,
                new[] { new Change("SERVERNAME", "new") }, new Change[0], 1, new Change[0]));

            Assert.False(File.Exists(mst));
            Assert.Equal(vendorBytes, File.ReadAllBytes(_msi));
        }

        private string WriteLog(params string[] lines)
        {
            // A GUID name gives each log its own file.
            var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static List<MsiRow> Rows(string msiPath, string table)
        {
            var msi = new Msi();
            msi.Load(msiPath);
            return msi.GetTable(table).Rows;
        }

        private static IEnumerable<string> Actions(string msiPath)
        {
            // Lists the action names from the package's InstallExecuteSequence table.
            return Rows(msiPath, "InstallExecuteSequence").Select(row => (string)row["Action"]);
        }

        /// <summary>
        /// One type stands in for both property and feature changes. The constructor used decides
        /// which members are set; the rest keep their defaults.
        /// </summary>
        private class Change : IPropertyChange, IFeatureChange
        {
            public Change(string name, string newValue, bool isRemoved = false)
            {
                Name = name;
                NewValue = newValue;
                IsRemoved = isRemoved;
            }

            public Change(string name, InstallState newState)
            {
                Name = name;
                NewState = newState;
            }

            public string Name { get; private set; }

            public string NewValue { get; private set; }

            public bool IsRemoved { get; private set; }

            public InstallState NewState { get; private set; }
        }
    }
}
