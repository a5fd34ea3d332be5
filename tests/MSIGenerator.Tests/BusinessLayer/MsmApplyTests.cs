/*
 * Builds a merge module and a package as .idt text tables with the msibuild and gcab tools, runs
 * the static SelectedMsmItems on them and reads the tables back with the Msi reader.
 * SelectedMsmItems and SnapshotConfiguration.SnapShotFolder are shared static state. The
 * constructor points the folder at a fresh temp folder and resets the selection, and Dispose
 * resets and restores both before deleting the folder, so no test sees another's modules. The
 * Apply tests also set the static DB.Media.LastNonMSMSequence, which decides where the module's
 * files fall in the sequence. gcab and msibuild must be found by name when the tests run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.MsmPool.MsmApply;
using BusinessLayer.Utils;
using Tordadex.MsiEditor;
using Xunit;

namespace MSIGenerator.Tests.BusinessLayer
{
    /// <summary>
    /// A build with a merge module, as the program runs it: the modules chosen for the build are
    /// unpacked for the cabinets (Media, through SelectedMsmItems.ExtractCAB) or copied beside an
    /// uncompressed package (CABHelper, through ExtractSource), and merged into the written package
    /// under its feature (TablesManager.Persist, through Apply), all by MsmApply.exe in the program
    /// folder (the stand-in in stubs/MsmApply).
    /// </summary>
    public class MsmApplyTests : IDisposable
    {
        /// <summary>
        /// The file key of the module's one file. It is also the name of that file inside the
        /// module's cabinet, and, like the component name, it ends with the same suffix as the
        /// ModuleID.
        /// </summary>
        private const string Key = "shared.dll.1C8F0A2B_1D2E_4F3A_9B8C_0123456789AB";
        private const string Component = "Shared.1C8F0A2B_1D2E_4F3A_9B8C_0123456789AB";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-msmapply-" + Guid.NewGuid().ToString("N"));
        private readonly string _snapShotFolder = SnapshotConfiguration.SnapShotFolder;

        public MsmApplyTests()
        {
            Directory.CreateDirectory(_folder);
            SnapshotConfiguration.SnapShotFolder = _folder;
            SelectedMsmItems.Reset();
        }

        public void Dispose()
        {
            SelectedMsmItems.Reset();
            SnapshotConfiguration.SnapShotFolder = _snapShotFolder;
            Directory.Delete(_folder, true);
        }

        private static void Run(string tool, string arguments, string folder)
        {
            // Standard error is read to its end before WaitForExit, so a tool that writes a lot to
            // it cannot block on a full pipe.
            var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A failing tool fails the test and shows its error output.
                Assert.True(process.ExitCode == 0, tool + ": " + error);
            }
        }

        private static void Idt(string folder, string table, params string[] lines)
        {
            // IDT layout: a line of column names, a line of column types, and a line with the
            // table name and its key columns, all tab-separated. One row per line follows, and
            // every line ends in CRLF.
            File.WriteAllText(Path.Combine(folder, table + ".idt"), string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>
        /// A merge module installing ProgramFilesFolder\Shared Files\shared.dll (sequence 5 in the
        /// module), its file in the module's cabinet, built with msibuild and gcab.
        /// </summary>
        private string MakeModule()
        {
            string folder = Directory.CreateDirectory(Path.Combine(_folder, "module")).FullName;
            // The component's id doubles as its directory's id. DefaultDir SHARED|Shared Files
            // gives the directory a short and a long name under ProgramFilesFolder.
            Idt(folder, "Directory", "Directory\tDirectory_Parent\tDefaultDir", "s72\tS72\tl255", "Directory\tDirectory",
                "TARGETDIR\t\tSourceDir", "ProgramFilesFolder\tTARGETDIR\t.", Component + "\tProgramFilesFolder\tSHARED|Shared Files");
            Idt(folder, "Component", "Component\tComponentId\tDirectory_\tAttributes\tCondition\tKeyPath", "s72\tS38\ts72\ti2\tS255\tS72",
                "Component\tComponent", Component + "\t{22222222-3333-4444-5555-666666666666}\t" + Component + "\t0\t\t" + Key);
            Idt(folder, "File", "File\tComponent_\tFileName\tFileSize\tVersion\tLanguage\tAttributes\tSequence",
                "s72\ts72\tl255\ti4\tS72\tS20\tI2\ti2", "File\tFile", Key + "\t" + Component + "\tshared.dll\t6\t2.0.0.0\t\t\t5");
            Idt(folder, "ModuleSignature", "ModuleID\tLanguage\tVersion", "s72\ti2\ts32", "ModuleSignature\tModuleID\tLanguage",
                "Shared.1C8F0A2B_1D2E_4F3A_9B8C_0123456789AB\t0\t1.0.0.0");
            // The file is written under its key, the name it must have inside the cabinet.
            File.WriteAllText(Path.Combine(folder, Key), "shared");
            // -c creates module.cab and -z compresses it.
            Run("gcab", "-c -z module.cab " + Key, folder);
            // -i imports each table, and -a adds module.cab as the stream MergeModule.CABinet,
            // where a merge module keeps its cabinet.
            Run("msibuild", "shared.msm -i Directory.idt -i Component.idt -i File.idt -i ModuleSignature.idt -a MergeModule.CABinet module.cab", folder);
            return Path.Combine(folder, "shared.msm");
        }

        /// <summary>
        /// The package as Persist leaves it before the modules: the template with the feature
        /// Complete and one file of its own, app.exe, sequence 1.
        /// </summary>
        private string MakePackage()
        {
            string msi = Path.Combine(_folder, "App.msi");
            File.Copy(TestPackages.Template, msi);
            // Feature Complete, shown at level 1 under TARGETDIR; it is the feature that Apply is
            // given.
            Idt(_folder, "Feature", "Feature\tFeature_Parent\tTitle\tDescription\tDisplay\tLevel\tDirectory_\tAttributes",
                "s38\tS38\tL64\tL255\tI2\ti2\tS72\ti2", "Feature\tFeature", "Complete\t\tApp\t\t1\t1\tTARGETDIR\t0");
            // app.exe names a component App that has no Component row, so the Component table
            // stays empty until a module is merged.
            Idt(_folder, "File", "File\tComponent_\tFileName\tFileSize\tVersion\tLanguage\tAttributes\tSequence",
                "s72\ts72\tl255\ti4\tS72\tS20\tI2\ti2", "File\tFile", "app.exe\tApp\tapp.exe\t3\t\t\t\t1");
            Run("msibuild", "App.msi -i Feature.idt -i File.idt", _folder);
            return msi;
        }

        /// <summary>
        /// Loads the package anew on each call and returns each row as a map from column name to
        /// value, so every check sees what was written to disk.
        /// </summary>
        private static List<Dictionary<string, object>> Rows(string path, string table)
        {
            var msi = new Msi();
            msi.Load(path);
            var msiTable = msi.GetTable(table);
            return msiTable.Rows.Select(row => msiTable.Columns.ToDictionary(column => column.Name, column => row[column.Name])).ToList();
        }

        [Fact]
        public void BuildWithAModule_UnpacksItsFileForTheCabinet_AndThePackageHoldsItsComponentAndFile()
        {
            string module = MakeModule();
            string msi = MakePackage();
            SelectedMsmItems.Msms.Add(module);

            Assert.True(SelectedMsmItems.ExtractCAB());
            var extracted = Assert.Single(SelectedMsmItems.ExtractedMsms);
            // One file, its key paired with the sequence 5 it has in the module.
            Assert.Equal(new KeyValuePair<string, int>(Key, 5), Assert.Single(extracted.ExtractedFiles));
            Assert.Equal("shared", File.ReadAllText(Path.Combine(CABHelper.TempMsmExtractFolder, Key)));

            // The cabinets put the module's file after the package's own (CABHelper.MakeFewCabs).
            DB.Media.LastNonMSMSequence = 1;
            Assert.True(SelectedMsmItems.Apply("Complete", msi));

            var component = Assert.Single(Rows(msi, "Component"), row => (string)row["Component"] == Component);
            // The component keeps its module id, and so does its directory, which hangs under
            // ProgramFilesFolder.
            Assert.Equal(Component, component["Directory_"]);
            Assert.Contains(Rows(msi, "Directory"), row => (string)row["Directory"] == Component && (string)row["Directory_Parent"] == "ProgramFilesFolder");
            var files = Rows(msi, "File").ToDictionary(row => (string)row["File"]);
            Assert.Equal(1, Convert.ToInt32(files["app.exe"]["Sequence"]));
            // The module's file is renumbered after the package's own files: LastNonMSMSequence 1
            // plus one gives 2, not the module's 5.
            Assert.Equal(2, Convert.ToInt32(files[Key]["Sequence"]));
            Assert.Equal(Component, files[Key]["Component_"]);
            Assert.Contains(Rows(msi, "FeatureComponents"), row => (string)row["Feature_"] == "Complete" && (string)row["Component_"] == Component);
        }

        [Fact]
        public void UncompressedBuild_CopiesTheModulesFileIntoItsFolderBesideThePackage()
        {
            SelectedMsmItems.Msms.Add(MakeModule());
            string packageFolder = Path.Combine(_folder, "package");

            Assert.True(SelectedMsmItems.ExtractSource(packageFolder));
            Assert.Equal(1, SelectedMsmItems.ExtractedFilesCount);
            // ProgramFilesFolder's DefaultDir "." adds no folder, so only the long name Shared
            // Files lies between packageFolder and shared.dll.
            Assert.Equal("shared", File.ReadAllText(Path.Combine(packageFolder, "Shared Files", "shared.dll")));
        }

        [Fact]
        public void Apply_OfAModuleThatIsNotThere_FailsAndLeavesThePackageAsItWas()
        {
            string msi = MakePackage();
            // This path was never created.
            SelectedMsmItems.Msms.Add(Path.Combine(_folder, "missing.msm"));
            DB.Media.LastNonMSMSequence = 1;

            Assert.False(SelectedMsmItems.Apply("Complete", msi));
            // After the failure, the File table still holds only app.exe and no Component row has
            // been added.
            Assert.Equal("app.exe", Assert.Single(Rows(msi, "File"))["File"]);
            Assert.Empty(Rows(msi, "Component"));
        }
    }
}
