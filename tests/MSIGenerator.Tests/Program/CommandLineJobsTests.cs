using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations;
using Xunit;

namespace MSIGenerator.Tests.Program
{
    /// <summary>
    /// "-p &lt;diff&gt; &lt;msi&gt; [profile]" (job 13): the worker that MsiMaker.CreateMsi starts
    /// with the command line's input builds the project only within the trial limits, as the
    /// editor's build does; no licence key validates here. The build itself goes on into the
    /// profile, which Mono can't load (see README), so the tests see how far it got.
    /// </summary>
    public class CommandLineJobsTests : IDisposable
    {
        // The worker and the build write these shared settings; they are put back after each test.
        private static readonly PropertyInfo[] Settings = new[]
        {
            "DiffFileLocation", "DiffFileModel", "MsiFileName", "ProfilesFolder", "DefaultProfileName", "IsSilenceMode",
            "PackageType", "Option", "ProccesStartTime"
        }.Select(name => typeof(GeneralConfiguration).GetProperty(name))
            .Concat(new[] { typeof(LicenseFormWrapper).GetProperty("IsCancel") })
            .ToArray();

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-cmdjobs-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<PropertyInfo, object> _saved;

        public CommandLineJobsTests()
        {
            _saved = Settings.ToDictionary(property => property, property => property.GetValue(null));
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            foreach (var setting in _saved)
            {
                setting.Key.SetValue(null, setting.Value);
            }
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void P_OverTheTrialLimits_IsNotBuilt()
        {
            // 101 included files: one over the limit of an unlicensed build.
            DoWorkEventArgs work = RunWorker(101);

            Assert.True(work.Cancel);
            Assert.NotEqual("prof", GeneralConfiguration.DefaultProfileName);
        }

        [Fact]
        public void P_WithinTheTrialLimits_IsBuiltWithItsProfile()
        {
            DoWorkEventArgs work = RunWorker(100);

            Assert.False(work.Cancel);
            Assert.Equal("prof", GeneralConfiguration.DefaultProfileName);
            Assert.Equal(Path.Combine(_folder, "profiles"), GeneralConfiguration.ProfilesFolder);
            Assert.Equal(Path.Combine(_folder, "app.msi"), GeneralConfiguration.MsiFileName);
        }

        /// <summary>
        /// Saves a capture of C:\App with the given number of included files, parses
        /// "-p capture.mgp app.msi profiles\prof.xml" and runs the worker with the input that
        /// app.xaml.cs hands to MsiMaker.CreateMsi.
        /// </summary>
        private DoWorkEventArgs RunWorker(int files)
        {
            var diff = new DiffFile { LocalDrives = new TLocalDrives(), Registry = new TRegistry() };
            var app = new TDirectory("App") { ParentDirectory = diff.LocalDrives.CreateDriveNew('C') };
            app.ParentDirectory.SubDirectories.Add(app);
            for (var i = 0; i < files; i++)
            {
                app.Files.Add(new TFile { Name = "f" + i + ".txt", ID = "f" + i + ".txt", Included = IncExcl.Include, State = State.Added, ParentDirectory = app });
            }
            string project = Path.Combine(_folder, "capture.mgp");
            new TSerializer<DiffFile>().Save(diff, project);
            GeneralConfiguration.DiffFileModel = null;

            CmdArgs.Parse(new[] { "-p", project, Path.Combine(_folder, "app.msi"), Path.Combine(_folder, "profiles", "prof.xml") });
            var work = new DoWorkEventArgs(new CreateMSIInput(GeneralConfiguration.DiffFileLocation, GeneralConfiguration.MsiFileName));
            typeof(MsiMaker).GetMethod("BackgroundWorkerDoWork", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, work });
            return work;
        }
    }
}
