/*
 * Builds small Windows Installer packages from the shared template and checks what MsiParsed reads
 * from them: directory paths as stored and as resolved on a machine, the file, and a registry
 * value with its properties filled in. MakePackage copies the template into a per-instance temp
 * folder, adds Registry and CustomAction tables through SQL, writes rows and commits. Two of the
 * tests then edit that copy again before parsing it. Parsing goes through ParseWithoutCom from
 * TestPackages, because the MsiParsed constructor throws NotImplementedException here.
 */
using System;
using System.IO;
using System.Linq;
using BusinessLayer.MsiParser;
using BusinessLayer.Utils.MachineConfiguration;
using MSILayer;
using Xunit;
using static MSIGenerator.Tests.BusinessLayer.TestPackages;

namespace MSIGenerator.Tests.BusinessLayer
{
    public class MsiParsedTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-parsed-" + Guid.NewGuid().ToString("N"));

        public MsiParsedTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The template package with ProgramFilesFolder\My App\bin holding app.exe, a registry
        /// value made of properties, and a type 35 custom action after CostFinalize that moves bin.
        /// </summary>
        private string MakePackage()
        {
            var path = Path.Combine(_folder, "vendor.msi");
            // Each test works on its own copy, so the template itself is never changed.
            File.Copy(Template, path);
            using (var facade = Facade.CreateFacade(path))
            {
                var db = facade.Handle;
                Sql(db, "CREATE TABLE `Registry` (`Registry` CHAR(72) NOT NULL, `Root` SHORT NOT NULL, `Key` CHAR(255) NOT NULL LOCALIZABLE, `Name` CHAR(255) LOCALIZABLE, `Value` CHAR(0) LOCALIZABLE, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Registry`)");
                Sql(db, "CREATE TABLE `CustomAction` (`Action` CHAR(72) NOT NULL, `Type` SHORT NOT NULL, `Source` CHAR(72), `Target` CHAR(255) PRIMARY KEY `Action`)");
                // DefaultDir "." keeps ProgramFilesFolder at its parent's place. Under INSTALLDIR
                // the short and long names are split by |, and the paths expected below use the
                // long name My App.
                Row(db, "Directory", "Directory", "ProgramFilesFolder", "Directory_Parent", "TARGETDIR", "DefaultDir", ".");
                Row(db, "Directory", "Directory", "INSTALLDIR", "Directory_Parent", "ProgramFilesFolder", "DefaultDir", "MYAPP|My App");
                Row(db, "Directory", "Directory", "BIN", "Directory_Parent", "INSTALLDIR", "DefaultDir", "bin");
                Row(db, "Component", "Component", "Main", "ComponentId", "{11111111-2222-3333-4444-555555555555}", "Directory_", "BIN", "Attributes", 0, "Condition", "", "KeyPath", "app.exe");
                Row(db, "File", "File", "app.exe", "Component_", "Main", "FileName", "APP.EXE|app.exe", "FileSize", 3, "Version", "1.2.3.4", "Language", "1033", "Attributes", 512, "Sequence", 1);
                // Root 2 is HKEY_LOCAL_MACHINE in the Registry table, which the parser shows as
                // HKLM. The key and the value hold bracketed properties for the parser to fill in.
                Row(db, "Registry", "Registry", "AppPath", "Root", 2, "Key", @"Software\[Manufacturer]\[ProductName]", "Name", "Path", "Value", "[INSTALLDIR]", "Component_", "Main");
                // Type 35 sets the directory named in Source to the formatted Target. [INSTALLDIR]
                // is C:\Program Files\My App\, so BIN becomes C:\Program Files\My App\binaries.
                Row(db, "CustomAction", "Action", "SetBin", "Type", 35, "Source", "BIN", "Target", "[INSTALLDIR]binaries");
                Row(db, "InstallExecuteSequence", "Action", "SetBin", "Condition", "", "Sequence", 1001);
                Row(db, "InstallExecuteSequence", "Action", "WriteRegistryValues", "Condition", "", "Sequence", 5000);
                // A failed commit stops the test here rather than during the parse.
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }
            return path;
        }

        [Fact]
        public void MsiParsed_ResolvesDirectoriesFilesAndRegistryOfAPackage()
        {
            var path = MakePackage();
            var config = new MachineConfiguration();
            // Maps ProgramFilesFolder to C:\Program Files, the base of every resolved path
            // expected below.
            config.CustomDirectories.Add(new MachineDirectory("ProgramFilesFolder", @"C:\Program Files"));

            // The constructor's first step asks COM for the package code.
            Assert.Throws<NotImplementedException>(() => new MsiParsed(path, config));

            var parsed = ParseWithoutCom(path, config);
            var directories = parsed.ParsedDirectories.ToDictionary(dir => dir.Id);
            // MsiPath chains ProgramFilesFolder's id with the long names of the directories below
            // it: ProgramFilesFolder, then My App, then bin.
            Assert.Equal(@"ProgramFilesFolder\My App\bin", directories["BIN"].MsiPath);
            // C:\Program Files from the configuration, plus the long name My App.
            Assert.Equal(@"C:\Program Files\My App", directories["INSTALLDIR"].ResolvedPath);
            // SetBin runs after CostFinalize and before InstallFiles, so bin is where it points.
            Assert.Equal(@"C:\Program Files\My App\binaries", directories["BIN"].ResolvedPath);

            var file = Assert.Single(parsed.Files);
            Assert.Equal(@"ProgramFilesFolder\My App\bin\app.exe", file.MsiFullPath);
            // Short is the part of FileName before the |.
            Assert.Equal("APP.EXE", file.Name.Short);
            Assert.True(file.Version == "1.2.3.4");
            Assert.Equal("Main", file.ComponentId);

            var value = Assert.Single(parsed.RegKeys);
            // FullPath keeps the key as written, with HKLM in front. ResolvedKey has the bracketed
            // names as bare words. ResolvedValue is INSTALLDIR's resolved path with a trailing
            // backslash.
            Assert.Equal(@"HKLM\Software\[Manufacturer]\[ProductName]", value.FullPath);
            Assert.Equal(@"Software\Manufacturer\ProductName", value.ResolvedKey);
            Assert.Equal(@"C:\Program Files\My App\", value.ResolvedValue);
        }

        [Fact]
        public void MsiParsed_NamesADirectoryByTheTargetPartOfItsDefaultDir()
        {
            var path = MakePackage();
            using (var facade = Facade.CreateFacade(path))
            {
                // DefaultDir docs:srcdocs gives the target name docs and the source name srcdocs;
                // only docs may appear in either path.
                Row(facade.Handle, "Directory", "Directory", "DOCS", "Directory_Parent", "INSTALLDIR", "DefaultDir", "docs:srcdocs");
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }
            var config = new MachineConfiguration();
            config.CustomDirectories.Add(new MachineDirectory("ProgramFilesFolder", @"C:\Program Files"));

            var docs = ParseWithoutCom(path, config).ParsedDirectories.Single(dir => dir.Id == "DOCS");
            Assert.Equal(@"ProgramFilesFolder\My App\docs", docs.MsiPath);
            Assert.Equal(@"C:\Program Files\My App\docs", docs.ResolvedPath);
        }

        [Fact]
        public void MsiParsed_ParsesAPackageWithoutAFileTable()
        {
            var path = MakePackage();
            using (var facade = Facade.CreateFacade(path))
            {
                // Drops the File table; parsing must still succeed and still read the registry
                // value.
                Sql(facade.Handle, "DROP TABLE `File`");
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }

            // An empty configuration leaves ProgramFilesFolder unmapped, so only the counts are
            // checked.
            var parsed = ParseWithoutCom(path, new MachineConfiguration());
            Assert.Empty(parsed.Files);
            Assert.Single(parsed.RegKeys);
        }
    }
}
