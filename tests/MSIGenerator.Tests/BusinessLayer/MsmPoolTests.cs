/*
 * Builds a small merge module in a temporary pool folder and checks that the pool index and
 * MsiMsmCompare link a captured file to it. MakeModule writes raw Directory, Component, File and
 * ModuleSignature rows through MSIAPI and then stamps the summary information with a chosen
 * package code. The test cannot go through MsmPoolCollection.Load, so it fills an MsmPool by hand
 * from ParseWithoutCom's result and adds it to the collection. It then saves a capture holding the
 * same file path and asks the comparer for the matching file and module. Each test instance gets
 * its own folder; the constructor creates it and Dispose deletes it with everything written
 * beneath it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.MsmPool;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using MSILayer;
using Xunit;
using static MSIGenerator.Tests.BusinessLayer.TestPackages;

namespace MSIGenerator.Tests.BusinessLayer
{
    public class MsmPoolTests : IDisposable
    {
        /// <summary>
        /// The same suffix ends every key of the module: the ModuleSignature ID, the Shared
        /// directory, the component and the file. Row keys therefore take the form "Name." + Tail.
        /// </summary>
        private const string Tail = "1C8F0A2B_1D2E_4F3A_9B8C_0123456789AB";
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a folder
        /// name of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-msm-" + Guid.NewGuid().ToString("N"));

        public MsmPoolTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A merge module installing ProgramFilesFolder\Shared\shared.dll (language neutral).
        /// </summary>
        private string MakeModule(string pool, Guid packageCode)
        {
            // MSIDBOPEN_CREATE makes a new empty database at this path, so every table has to be
            // created below before rows can go in.
            var path = Path.Combine(pool, "shared.msm");
            IntPtr db;
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(path, MSIDBOPEN.MSIDBOPEN_CREATE, out db));
            // The Directory rows build the chain TARGETDIR → ProgramFilesFolder → Shared. A
            // DefaultDir of "." gives ProgramFilesFolder no subfolder name of its own.
            Sql(db, "CREATE TABLE `Directory` (`Directory` CHAR(72) NOT NULL, `Directory_Parent` CHAR(72), `DefaultDir` CHAR(255) NOT NULL LOCALIZABLE PRIMARY KEY `Directory`)");
            Sql(db, "CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `ComponentId` CHAR(38), `Directory_` CHAR(72) NOT NULL, `Attributes` SHORT NOT NULL, `Condition` CHAR(255), `KeyPath` CHAR(72) PRIMARY KEY `Component`)");
            Sql(db, "CREATE TABLE `File` (`File` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL LOCALIZABLE, `FileSize` LONG NOT NULL, `Version` CHAR(72), `Language` CHAR(20), `Attributes` SHORT, `Sequence` LONG NOT NULL PRIMARY KEY `File`)");
            Sql(db, "CREATE TABLE `ModuleSignature` (`ModuleID` CHAR(72) NOT NULL, `Language` SHORT NOT NULL, `Version` CHAR(32) NOT NULL PRIMARY KEY `ModuleID`, `Language`)");
            // Language 0 matches the summary's Languages "0", which makes the module language
            // neutral.
            Row(db, "ModuleSignature", "ModuleID", "Shared." + Tail, "Language", 0, "Version", "1.0.0.0");
            Row(db, "Directory", "Directory", "TARGETDIR", "Directory_Parent", "", "DefaultDir", "SourceDir");
            Row(db, "Directory", "Directory", "ProgramFilesFolder", "Directory_Parent", "TARGETDIR", "DefaultDir", ".");
            Row(db, "Directory", "Directory", "Shared." + Tail, "Directory_Parent", "ProgramFilesFolder", "DefaultDir", "Shared");
            // The component lives in the Shared directory, and its KeyPath names the File row's
            // key below.
            Row(db, "Component", "Component", "Shared." + Tail, "ComponentId", "{22222222-3333-4444-5555-666666666666}", "Directory_", "Shared." + Tail, "Attributes", 0, "Condition", "", "KeyPath", "shared.dll." + Tail);
            // FileSize 6 is the length of "shared", the content WriteDiffFile gives the captured
            // copy of this file.
            Row(db, "File", "File", "shared.dll." + Tail, "Component_", "Shared." + Tail, "FileName", "shared.dll", "FileSize", 6, "Version", "2.0.0.0", "Language", "", "Attributes", 0, "Sequence", 1);
            // The changes must be committed before the handle is closed; closing a database handle
            // without a commit discards them.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);
            // The summary information is written through Facade only after the raw handle is
            // closed. The "B" format upper-cased gives the package code in braces with capital hex
            // digits.
            using (var facade = Facade.CreateFacade(path))
            {
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.SetSummaryInfo(new SummaryInfo
                {
                    Title = "Merge Module", Platform = "Intel", Languages = "0", Schema = 200,
                    PackageCode = packageCode.ToString("B").ToUpperInvariant(), CreateTime = DateTime.Now
                }));
            }
            return path;
        }

        /// <summary>
        /// A capture holding C:\Program Files\Shared\shared.dll, saved as the program saves it.
        /// </summary>
        private string WriteDiffFile(MachineConfiguration config)
        {
            // Directory.CreateDirectory returns the folder's DirectoryInfo, so the capture folder
            // is made and its full path taken in one step.
            var captured = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "capture")).FullName, "shared.dll");
            File.WriteAllText(captured, "shared");
            var diff = new DiffFile { MachineConfig = config, LocalDrives = new TLocalDrives() };
            var drive = diff.LocalDrives.CreateDriveNew('C');
            // Each TDirectory gets its parent and is also added to the parent's SubDirectories, so
            // the tree can be walked both ways.
            var programFiles = new TDirectory("Program Files") { ParentDirectory = drive };
            drive.SubDirectories.Add(programFiles);
            var shared = new TDirectory("Shared") { ParentDirectory = programFiles };
            programFiles.SubDirectories.Add(shared);
            shared.Files.Add(new TFile(captured, shared));
            var xml = Path.Combine(_folder, "capture.mgp");
            // The capture is saved as XML; the test later reads it back with XDocument, as the
            // comparer takes it.
            new TSerializer<DiffFile>().Save(diff, xml);
            return xml;
        }

        [Fact]
        public void MsmPool_IndexesAModule_AndMsiMsmCompareFindsItForTheCapturedFile()
        {
            var pool = Directory.CreateDirectory(Path.Combine(_folder, "pool")).FullName;
            var packageCode = Guid.NewGuid();
            var module = MakeModule(pool, packageCode);
            var config = new MachineConfiguration();
            // Mapping ProgramFilesFolder to C:\Program Files makes the module's path and the
            // capture's path resolve to the same folder.
            config.CustomDirectories.Add(new MachineDirectory("ProgramFilesFolder", @"C:\Program Files"));
            var collection = new MsmPoolCollection(new List<string> { pool }, config);

            // Load stops at the pool's first log message; beneath it each module is read with
            // MsiParsed (whose constructor needs COM, see MsiParsedTests).
            Assert.Equal("BusinessLayer.Common.Messaging.Messages",
                         Assert.Throws<TypeInitializationException>(() => collection.Load()).TypeName);

            // What MsmPool.AddMsmFile makes of the parsed module; the Files setter builds the
            // pool's tree the way reading the pool's cache does.
            var msmPool = new MsmPool(pool, config.CustomDirectories);
            // The new configuration shares the same CustomDirectories list. The TARGETDIR entry
            // that ParseWithoutCom may add therefore also appears in config.
            var parsed = ParseWithoutCom(module, new MachineConfiguration { CustomDirectories = config.CustomDirectories });
            // Each parsed file becomes one index entry with a lower-cased MSI path, listed under
            // the module's package code.
            msmPool.Files = parsed.Files.Select(file => (IFileItem)new FileItem
            {
                MsiPath = file.MsiFullPath.ToLower(), Language = file.Language, Size = file.Size, Version = file.Version,
                Msms = new List<Guid> { parsed.PackageCode }, Pool = msmPool
            }).ToList();
            var info = new FileInfo(module);
            // The module's file name, size and last write time are recorded alongside its package
            // code.
            msmPool.Msms.Add(new MsmItem { PackageCode = parsed.PackageCode, Name = info.Name, Size = info.Length, LastWriteTime = info.LastWriteTime, Pool = msmPool });
            collection.Pools.Add(msmPool);

            Assert.Equal(packageCode, parsed.PackageCode);
            // The expected path is lower case because MsiPath was lower-cased above.
            // ProgramFilesFolder → C:\Program Files, then Shared, then shared.dll, gives
            // c:\program files\shared\shared.dll.
            var indexed = Assert.Single(collection.FindFiles(file => file.Name == "shared.dll"));
            Assert.Equal(@"c:\program files\shared\shared.dll", indexed.FullPath);

            var diff = XDocument.Load(WriteDiffFile(config));
            var compare = new MsiMsmCompare();
            // The single match pairs the captured file with the pool's entry; its Value carries
            // the MSI path.
            var match = Assert.Single(compare.CoincidencedFileListFromDiffFile(collection, diff));
            // The path is split with System.IO.Path (the ZetaLongPaths stand-in), which under
            // Mono joins the folders with '/'.
            Assert.Equal(@"C:\Program Files\Shared\shared.dll", match.Value.MsiFullPath.Replace('/', '\\'));
            // The module found from the capture must be the one whose package code was written
            // into shared.msm.
            Assert.Equal(packageCode, Assert.Single(compare.FindMsmItemsFromDiff(collection, diff)).PackageCode);
        }
    }
}
