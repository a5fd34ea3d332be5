/*
 * Drives CmdArgs.Parse with argument arrays for the -p, -s2, -a3 and -std shapes. Each test checks
 * the returned command type, the static settings on GeneralConfiguration and
 * SnapshotConfiguration, and CmdArgs.profileName. Parse writes process-wide static state, so the
 * constructor records the Settings properties through reflection and Dispose writes them back.
 * Dispose also deletes the temp folder that every test builds its paths in through In.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.Configurations;
using MSIGeneratorWPF.Configurations.Commands;
using Xunit;

namespace MSIGenerator.Tests.Program
{
    /// <summary>
    /// The command line (job 13): CmdArgs.Parse writes the settings of each option's shape and
    /// returns the command that app.xaml.cs then runs.
    /// </summary>
    public class CmdArgsTests : IDisposable
    {
        // Parse writes these shared settings; they are put back after each test.
        private static readonly PropertyInfo[] Settings = new[]
        {
            "DiffFileLocation", "MsiFileName", "ProfilesFolder", "StandardExclusionFilesFolder", "ExclusionList",
            "IsSilenceMode", "AutoMode", "Option", "CurrentMode", "WorkFlowOption", "PackageName", "ProccesStartTime"
        }.Select(name => typeof(GeneralConfiguration).GetProperty(name))
            .Concat(new[] { "SnapShotFolder", "SySTracerSnapShotFolder1", "SySTracerSnapShotFolder2" }
                .Select(name => typeof(SnapshotConfiguration).GetProperty(name)))
            .ToArray();

        // Lower case: the parser lower-cases the exclusion folder before it lists it.
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-cmdargs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled before any test calls Parse, so it holds the values the process had before this
        /// test.
        /// </summary>
        private readonly Dictionary<PropertyInfo, object> _saved;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and its own
        /// snapshot of the settings.
        /// </summary>
        public CmdArgsTests()
        {
            // GetValue(null) reads a static property; these are static, as the tests read them
            // straight through their types.
            _saved = Settings.ToDictionary(property => property, property => property.GetValue(null));
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Puts back every recorded value, so the next test starts from the same settings
            // whatever Parse wrote here.
            foreach (var setting in _saved)
            {
                setting.Key.SetValue(null, setting.Value);
            }
            // Recursive, because the tests leave subfolders, snapshot XML, exclusion files and
            // markers behind.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Joins the parts under the test folder; In("profiles", "prof.xml") gives
        /// &lt;folder&gt;/profiles/prof.xml.
        /// </summary>
        private string In(params string[] parts)
        {
            return Path.Combine(new[] { _folder }.Concat(parts).ToArray());
        }

        [Fact]
        public void P_TakesDiffMsiProfileAndSilenceMode()
        {
            // The profile file is never created; Parse is expected to take its directory,
            // <folder>/profiles, as ProfilesFolder.
            var profile = In("profiles", "prof.xml");

            // Order: diff file, MSI name, profile path, then the -s flag, which sets
            // IsSilenceMode.
            var command = CmdArgs.Parse(new[] { "-p", "d.xml", "out.msi", profile, "-s" });

            Assert.IsType<CreateMsiFromExisting>(command);
            Assert.Equal("d.xml", GeneralConfiguration.DiffFileLocation);
            Assert.Equal("out.msi", GeneralConfiguration.MsiFileName);
            Assert.Equal(profile, CmdArgs.profileName);
            Assert.Equal(In("profiles"), GeneralConfiguration.ProfilesFolder);
            Assert.True(GeneralConfiguration.IsSilenceMode);
            Assert.Equal("2", GeneralConfiguration.Option);
        }

        [Fact]
        public void S2_ResumesTheCaptureTimedFromTheFirstSnapshot()
        {
            // The folder's full path is the value the test expects in SnapShotFolder after Parse.
            var snapshots = Directory.CreateDirectory(In("snap")).FullName;
            // Parse is expected to read the created attribute of snapshot1.xml and turn it into
            // ProccesStartTime, checked at the end.
            new XDocument(new XElement("snapshot", new XAttribute("created", "2021-03-04T05:06:07"))).Save(Path.Combine(snapshots, "snapshot1.xml"));
            // Set to another folder first, so the check after Parse shows that Parse replaced it
            // with the argument.
            SnapshotConfiguration.SnapShotFolder = In("other");

            // Values after the workflow: snapshot folder, profile name, package name.
            var command = CmdArgs.Parse(new[] { "-s2", "msi", snapshots, "prof", "App" });

            Assert.IsType<WaitingUserAction>(command);
            Assert.Equal(snapshots, SnapshotConfiguration.SnapShotFolder);
            Assert.Equal("prof", CmdArgs.profileName);
            Assert.Equal("App", GeneralConfiguration.PackageName);
            Assert.Equal("1", GeneralConfiguration.Option);
            Assert.Equal(GeneralConfiguration.ModeType.NoAuto, GeneralConfiguration.CurrentMode);
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7), GeneralConfiguration.ProccesStartTime);
        }

        [Fact]
        public void S2_WithOnlyAWorkflowKeepsTheSnapshotFolder()
        {
            SnapshotConfiguration.SnapShotFolder = In("snap");

            // Only the workflow is given; the folder set just before must come through unchanged.
            var command = CmdArgs.Parse(new[] { "-s2", "msi" });

            Assert.IsType<WaitingUserAction>(command);
            Assert.Equal(In("snap"), SnapshotConfiguration.SnapShotFolder);
        }

        [Fact]
        public void A3_BuildsIntoTheMsiFolderAndDropsTheOldResultMarker()
        {
            var old = Directory.CreateDirectory(In("old")).FullName;
            var output = Directory.CreateDirectory(In("out")).FullName;
            // An existing result.ok in the output folder; Parse is expected to delete it.
            File.WriteAllText(Path.Combine(output, "result.ok"), "");
            // Points away from the output folder, so the later check shows Parse moved it to the
            // MSI's folder.
            SnapshotConfiguration.SnapShotFolder = old;

            var command = CmdArgs.Parse(new[] { "-a3", In("in", "app.xml"), In("out", "app.msi") });

            Assert.IsType<AutoCreateMSI>(command);
            Assert.False(File.Exists(Path.Combine(output, "result.ok")));
            Assert.Equal(In("in", "app.xml"), GeneralConfiguration.DiffFileLocation);
            Assert.Equal(In("out", "app.msi"), GeneralConfiguration.MsiFileName);
            Assert.Equal(In("out"), SnapshotConfiguration.SnapShotFolder);
            Assert.True(GeneralConfiguration.AutoMode);
            Assert.Equal(GeneralConfiguration.ModeType.ModAuto, GeneralConfiguration.CurrentMode);
            // No profile argument is given, so the profile name falls back to DefaultProfileName.
            Assert.Equal(GeneralConfiguration.DefaultProfileName, CmdArgs.profileName);
        }

        [Fact]
        public void Std_ComparesIntoTheDiffFolderWithAllStandardExclusionsMerged()
        {
            var filters = Directory.CreateDirectory(In("filters")).FullName;
            // Two exclusion files, a.exl and b.exl, each holding one item named after its file.
            foreach (var name in new[] { "a", "b" })
            {
                new XDocument(new XElement("exclusions", new XElement("items", new XElement("item", new XAttribute("name", name)))))
                    .Save(Path.Combine(filters, name + ".exl"));
            }
            GeneralConfiguration.StandardExclusionFilesFolder = filters;
            var diffFolder = Directory.CreateDirectory(In("diff")).FullName;
            // An existing result.failed marker that Parse is expected to remove from the diff
            // folder.
            File.WriteAllText(Path.Combine(diffFolder, "result.failed"), "");

            var command = CmdArgs.Parse(new[] { "-std", In("s1"), In("s2"), Path.Combine(diffFolder, "app.xml") });

            Assert.IsType<SysTrace>(command);
            Assert.Equal(In("s1"), SnapshotConfiguration.SySTracerSnapShotFolder1);
            Assert.Equal(In("s2"), SnapshotConfiguration.SySTracerSnapShotFolder2);
            Assert.Equal(diffFolder, SnapshotConfiguration.SnapShotFolder);
            Assert.False(File.Exists(Path.Combine(diffFolder, "result.failed")));
            // ExclusionList is expected to be one XDocument whose items element holds the items of
            // every .exl file.
            var items = ((XDocument)GeneralConfiguration.ExclusionList).Root.Element("items").Elements("item");
            // Sorted, so the check does not depend on the order in which the files are read.
            Assert.Equal(new[] { "a", "b" }, items.Select(item => item.Attribute("name").Value).OrderBy(name => name));
            Assert.Equal(GeneralConfiguration.ModeType.Standard, GeneralConfiguration.CurrentMode);
        }

        [Fact]
        public void TooFewValues_Throw()
        {
            // -a3 takes two values; giving only one is expected to throw
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => CmdArgs.Parse(new[] { "-a3", "app.xml" }));
        }
    }
}
