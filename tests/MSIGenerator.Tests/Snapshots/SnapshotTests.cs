/*
 * Runs the snapshot pipeline on a folder and an HKCU key that each test creates. The constructor
 * seeds two files and two values. It writes a scan list covering only those into
 * SnapshotConfiguration's static properties, then creates a SnapshotFacade that reports to Notify.
 * Tests take a snapshot before and after their changes. Compare runs the facade's compare so the
 * snapshot XML is unpacked, then replays the compare steps through reflection on private members
 * of SnapshotManager and FilterManager. It ends with the DiffFile object model. Each facade run
 * posts one end string into Notify, and every helper waits for it before going on, so runs never
 * overlap.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using Microsoft.Win32;
using Xunit;
using ScannedItem = BusinessLayer.Common.Configurations.SnapshotConfiguration.ScannedItem;
using SnapshotStepType = BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapshotStepType;

namespace MSIGenerator.Tests.Snapshots
{
    /// <summary>
    /// Snapshots of a folder and a registry key that each test makes (in Mono's emulated registry),
    /// taken through SnapshotFacade and packed by 7-Zip. Under Mono SnapshotManager.Compare,
    /// CmeCreate and FilterManager.Filter stop at their first log line, which reads Messages, whose
    /// static constructor needs WPF; the tests run the facade up to there (it unpacks the
    /// snapshots) and then the compare steps beneath those lines, in the order the program joins
    /// them.
    /// </summary>
    public class SnapshotTests : IDisposable
    {
        /// <summary>
        /// The longest each wait for a facade run may take before WaitForEnd fails the test.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// GUIDs in the folder and key names keep concurrent or leftover runs apart.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "msigen-snap-" + Guid.NewGuid().ToString("N"));
        private readonly string _keyPath = @"Software\MsiGenTests\" + Guid.NewGuid().ToString("N");
        private readonly string _app;
        private readonly RegistryKey _key;
        private readonly Notify _notify = new Notify();
        private readonly SnapshotFacade _facade;

        public SnapshotTests()
        {
            _app = Path.Combine(_root, "app");
            Directory.CreateDirectory(_app);
            File.WriteAllText(Path.Combine(_app, "settings.txt"), "first");
            File.WriteAllText(Path.Combine(_app, "readme.txt"), "unchanged");
            // CreateSubKey returns an open, writable key. The tests change values through it, and
            // Dispose closes it.
            _key = Registry.CurrentUser.CreateSubKey(_keyPath);
            _key.SetValue("Mode", "first");
            _key.SetValue("Name", "unchanged");

            // What the program's scan list (WMI drives, Messages names) would hold: just the
            // test's folder and key; permissions, services and devices are not scanned.
            SetScanList(_app, @"HKCU\" + _keyPath);
            _facade = new SnapshotFacade(_notify);
        }

        public void Dispose()
        {
            _key.Close();
            // Passing false means no exception if the key is already gone. The key is closed
            // first.
            Registry.CurrentUser.DeleteSubKeyTree(_keyPath, false);
            Directory.Delete(_root, true);
        }

        [Fact]
        public void SecondSnapshot_ComparesToTheChangedFileAndValue()
        {
            var snapshots = Path.Combine(_root, "snapshots");
            TakeSnapshot(snapshots, 1);
            File.WriteAllText(Path.Combine(_app, "settings.txt"), "second, longer");
            _key.SetValue("Mode", "second");
            // Snapshot 1 holds the state before the changes and snapshot 2 the state after.
            TakeSnapshot(snapshots, 2);

            // An empty cme path skips the cme filter in Compare.
            var diff = Compare(snapshots, string.Empty);

            // readme.txt did not change, so settings.txt is the only file in the diff.
            var file = Assert.Single(diff.LocalDrives.GetAllFiles());
            Assert.Equal("settings.txt", file.Name);
            Assert.Equal(State.Changed, file.State);
            Assert.True(file.IsIncluded);
            // File.WriteAllText writes UTF-8 without a BOM, so "first" is 5 bytes and "second,
            // longer" is 14.
            Assert.Equal(5, file.OldSize);
            Assert.Equal(14, file.Size);
            // "Name" kept its value, so only "Mode" appears.
            var value = Assert.Single(diff.Registry.GetValues());
            Assert.Equal("Mode", value.Name);
            Assert.Equal(State.Changed, value.State);
            Assert.Equal("second", value.Text);
            Assert.Equal("first", value.OldText);
        }

        [Fact]
        public void ExclusionListFile_LeavesTheExcludedChangeOutOfTheDiff()
        {
            var snapshots = Path.Combine(_root, "snapshots");
            TakeSnapshot(snapshots, 1);
            File.WriteAllText(Path.Combine(_app, "settings.txt"), "second, longer");
            _key.SetValue("Mode", "second");
            TakeSnapshot(snapshots, 2);

            var exl = Path.Combine(_root, "test.exl");
            // The anchored pattern matches the file name settings.txt exactly.
            File.WriteAllText(exl, @"<exclusions><item resource=""file"" action=""exclusion"" name=""^settings\.txt$"" /></exclusions>");
            var exclusionList = new ExclusionList();
            exclusionList.AddFile(exl);
            // The list goes both to the facade and to Compare, because Compare replays the
            // exclusion filter itself.
            _facade.SetExclusionList(exclusionList);

            var diff = Compare(snapshots, string.Empty, exclusionList);

            // The excluded file stays in the diff but is unticked; the registry value is
            // untouched.
            Assert.False(Assert.Single(diff.LocalDrives.GetAllFiles()).IsIncluded);
            Assert.True(Assert.Single(diff.Registry.GetValues()).IsIncluded);
        }

        [Fact]
        public void MultiStringWithPartsAddedAtTheEnd_BecomesAnAppendedValue()
        {
            _key.SetValue("Paths", new[] { "a", "b" }, RegistryValueKind.MultiString);
            var snapshots = Path.Combine(_root, "snapshots");
            TakeSnapshot(snapshots, 1);
            // The old strings are kept as they were and one is added at the end, so the value
            // counts as appended rather than changed.
            _key.SetValue("Paths", new[] { "a", "b", "c[1]" }, RegistryValueKind.MultiString);
            TakeSnapshot(snapshots, 2);

            var value = Assert.Single(Compare(snapshots, string.Empty).Registry.GetValues());

            Assert.Equal(State.Appended, value.State);
            Assert.Equal(RegistryAppendType.StringAppendedToEnd, value.AppendType);
            // Each bracket in the added part is wrapped as a one-character class: "[" becomes
            // "[\[]" and "]" becomes "[\]]", so "c[1]" reads "c[\[]1[\]]".
            Assert.Equal(@"c[\[]1[\]]", value.AppendedText);
        }

        [Fact]
        public void CurrentMachineExclusion_KeepsWhatTheMachineChangesByItselfOutOfTheDiff()
        {
            // Without installing anything the machine rewrites a log, counts a value up and makes
            // an empty cache folder; two snapshots of that make the .cme.
            var log = Path.Combine(_app, "machine.log");
            var cache = Path.Combine(_app, "cache");
            File.WriteAllText(log, "boot 1");
            _key.SetValue("Counter", 1, RegistryValueKind.DWord);
            var cmeSnapshots = Path.Combine(_root, "cme");
            TakeSnapshot(cmeSnapshots, 1);
            File.WriteAllText(log, "boot 1, boot 2");
            _key.SetValue("Counter", 2, RegistryValueKind.DWord);
            Directory.CreateDirectory(cache);
            // Between these two snapshots the log grows, Counter goes from 1 to 2, and cache
            // appears. The .cme records these three changes.
            TakeSnapshot(cmeSnapshots, 2);
            var exclusions = Path.Combine(_root, "exclusions");
            Directory.CreateDirectory(exclusions);
            // Saves the .cme as <machine name>.cme in the exclusions folder.
            var cmePath = CreateCme(cmeSnapshots, exclusions);

            // The installation changes the same things again besides its own file and value.
            Directory.Delete(cache);
            // With cache deleted just above, this run sees the folder appear again, as the cme run
            // did.
            var snapshots = Path.Combine(_root, "snapshots");
            TakeSnapshot(snapshots, 1);
            File.WriteAllText(log, "boot 1, boot 2, boot 3");
            _key.SetValue("Counter", 3, RegistryValueKind.DWord);
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(_app, "settings.txt"), "second, longer");
            _key.SetValue("Mode", "second");
            TakeSnapshot(snapshots, 2);

            // Passing the .cme path makes Compare run FilteringByCme on both sections.
            var diff = Compare(snapshots, cmePath);

            var files = diff.LocalDrives.GetAllFiles().ToDictionary(file => file.Name, file => file.IsIncluded);
            // machine.log and Counter are unticked and the installation's own changes stay ticked;
            // the unchanged readme.txt and Name do not appear.
            Assert.Equal(new Dictionary<string, bool> { { "machine.log", false }, { "settings.txt", true } }, files);
            Assert.False(diff.LocalDrives.GetAllDirectories().Single(directory => directory.Name == "cache").IsIncluded);
            var values = diff.Registry.GetValues().ToDictionary(value => value.Name, value => value.IsIncluded);
            // Counter went 1 to 2 in the cme but 2 to 3 here. The filter is handed the "path"
            // attribute, so it matches on where the value is, not on its data.
            Assert.Equal(new Dictionary<string, bool> { { "Counter", false }, { "Mode", true } }, values);
        }

        private void TakeSnapshot(string folder, int snapshotId)
        {
            _facade.CreateSnapshot(folder, snapshotId);
            // Comparing the whole end string means a ProcessError shows its message in the failed
            // assertion.
            Assert.Equal("SnapshotCreated " + snapshotId, _notify.WaitForEnd());
        }

        /// <summary>
        /// The facade's compare unpacks snapshot1.mgsn and snapshot2.mgsn into the folder; then
        /// come the steps of SnapshotManager.Compare for files and registry: CompareLocalDrives and
        /// CompareRegistries (CompareGenratorSnapshots logs through Messages), SetInsInclAttr, the
        /// cme filter, the exclusion list filter (FilterManager.Filter without its log lines) and
        /// the appended multi-strings and the object model.
        /// </summary>
        private DiffFile Compare(string folder, string cmePath, ExclusionList exclusionList = null)
        {
            _facade.CompareSnapshots(folder, Path.Combine(_root, "app.mgp"), cmePath);
            // The end string is not checked. Per the class summary, the facade's compare stops at
            // its first log line; what the test needs is the unpacked snapshot1.xml and
            // snapshot2.xml.
            _notify.WaitForEnd();

            var diff = CompareSnapshots(folder, "diffFile");
            // Inclusion attributes are set before the filters run, so the filters can then untick
            // nodes.
            SnapshotManager.SetInsInclAttr(diff.Root);
            if (!string.IsNullOrEmpty(cmePath))
            {
                var cme = XDocument.Load(cmePath);
                // Drives are matched as dir and file elements and registry as key and value
                // elements, both by their "path" attribute.
                InvokeManager("FilteringByCme", cme.Root.Element("localdrives"), diff.Root.Element("localdrives"), "dir", "file", "path");
                InvokeManager("FilteringByCme", cme.Root.Element("registry"), diff.Root.Element("registry"), "key", "value", "path");
            }
            if (exclusionList != null)
            {
                // The exclusion list runs after the cme filter, the same order as in
                // SnapshotManager.Compare.
                Filter(new FilterManager(exclusionList), diff);
            }
            InvokeManager("ParseMultistringAppended", diff);
            // Converts the filtered XML into the DiffFile the tests assert on.
            return new TSerializer<DiffFile>().GetObjModel(diff.Root);
        }

        /// <summary>
        /// The facade unpacks the snapshots for SnapshotManager.CmeCreate; then come its steps: the
        /// compare of the two snapshots, saved as &lt;machine name&gt;.cme in the given folder.
        /// </summary>
        private string CreateCme(string folder, string cmeFolder)
        {
            _facade.CreateCme(folder, cmeFolder);
            _notify.WaitForEnd();

            // Named after the machine, as SnapshotManager.CmeCreate names it.
            var cmePath = Path.Combine(cmeFolder, Environment.MachineName + ".cme");
            CompareSnapshots(folder, "cmeFile").Save(cmePath);
            return cmePath;
        }

        private static XDocument CompareSnapshots(string folder, string rootName)
        {
            var first = XDocument.Load(Path.Combine(folder, "snapshot1.xml"));
            var second = XDocument.Load(Path.Combine(folder, "snapshot2.xml"));
            // The root name is the only difference between a diff ("diffFile") and a cme
            // ("cmeFile"); both get the drives and registry sections.
            var result = new XDocument(new XElement(rootName));
            result.Root.Add(InvokeManager("CompareLocalDrives", first.Root, second.Root));
            result.Root.Add(InvokeManager("CompareRegistries", first.Root, second.Root));
            return result;
        }

        private static void Filter(FilterManager filterManager, XDocument diff)
        {
            // Replays FilterManager.Filter's body: PrepareFilters is invoked first, then _filters
            // is read.
            typeof(FilterManager).GetMethod("PrepareFilters", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(filterManager, null);
            var filters = ((IEnumerable)typeof(FilterManager).GetField("_filters", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(filterManager)).Cast<object>().ToList();
            var filterNode = typeof(FilterManager).GetMethod("FilterNode", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var element in diff.Root.Elements())
            {
                // A filter is picked when its FilterNodeName equals the section's element name.
                // Sections no filter names are skipped.
                var filter = filters.FirstOrDefault(f => element.Name.LocalName.Equals(f.GetType().GetProperty("FilterNodeName").GetValue(f, null)));
                if (filter == null) continue;
                // Copied to a list first, so the loop is not disturbed if FilterNode changes the
                // section's children.
                foreach (var node in element.Elements().ToList())
                {
                    // Each top node starts with an empty parent path and is filtered as an
                    // exclusion.
                    filterNode.Invoke(null, new[] { filter, node, string.Empty, ExlusionListItemType.Exclusion });
                }
            }
        }

        private static object InvokeManager(string method, params object[] arguments)
        {
            // Invoke wraps any exception the method throws in a TargetInvocationException. A
            // misspelled name gives a null method and a NullReferenceException here.
            return typeof(SnapshotManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        /// <summary>
        /// These properties are static, so the scan list is process-wide and set again by every
        /// test's constructor.
        /// </summary>
        private static void SetScanList(string folder, string registryRoot)
        {
            var drive = new ScannedItem { Name = folder, IsSelected = true, Type = SnapshotStepType.LocalDrive };
            var registry = new ScannedItem { Name = registryRoot, IsSelected = true, Type = SnapshotStepType.Registry };
            // Permissions, devices and services keep IsSelected false and are skipped; zipping and
            // deleting are selected.
            var steps = new Dictionary<string, ScannedItem>
                            {
                                { "PermissionsSnapshot", new ScannedItem { Type = SnapshotStepType.Permissions } },
                                { "DevicesSnapshot", new ScannedItem { Type = SnapshotStepType.Devices } },
                                { "ServicesSnapshot", new ScannedItem { Type = SnapshotStepType.Services } },
                                { "ZippingProcess", new ScannedItem { Type = SnapshotStepType.Zipping, IsSelected = true } },
                                { "DeletingTrashProcess", new ScannedItem { Type = SnapshotStepType.Deleting, IsSelected = true } }
                            };
            // The progress state lists every item: the two scanned roots and all five steps.
            var progress = new SnapshotConfiguration.SnapshotProgress();
            progress.ScannedItems.Add(drive);
            progress.ScannedItems.Add(registry);
            progress.ScannedItems.AddRange(steps.Values);

            Set("LocalDrives", new List<ScannedItem> { drive });
            Set("RegistryRoots", new List<ScannedItem> { registry });
            foreach (var step in steps)
            {
                Set(step.Key, step.Value);
            }
            Set("ProgressState", progress);
        }

        private static void Set(string property, object value)
        {
            // A null target because the properties are static.
            typeof(SnapshotConfiguration).GetProperty(property).SetValue(null, value, null);
        }

        /// <summary>
        /// Records how each run of the facade ended.
        /// </summary>
        private class Notify : INotifySnapshotProcess
        {
            /// <summary>
            /// Thread-safe, because the facade calls back from its own worker while the test thread
            /// waits.
            /// </summary>
            private readonly BlockingCollection<string> _ends = new BlockingCollection<string>();

            public string WaitForEnd()
            {
                string end;
                // TryTake with a timeout, so a run that never ends fails the test instead of
                // hanging it.
                Assert.True(_ends.TryTake(out end, Timeout), "The facade did not finish.");
                return end;
            }

            /// <summary>
            /// Start notices are ignored; only the ways a run ends are recorded.
            /// </summary>
            public void SnapshotStarted(int snapshotId)
            {
            }

            public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker)
            {
            }

            public void SnapshotCreated(int snapshotId)
            {
                _ends.Add("SnapshotCreated " + snapshotId);
            }

            public void CompareStarted()
            {
            }

            public void CompareStarted(BackgroundWorker compareWorker)
            {
            }

            public void CmeCreated()
            {
                _ends.Add("CmeCreated");
            }

            public void DiffFileCreated(string diffFilePath)
            {
                _ends.Add("DiffFileCreated");
            }

            public void ProcessCanceled()
            {
                _ends.Add("ProcessCanceled");
            }

            public void ProcessError(Exception error)
            {
                // Keeps the message so a failed snapshot explains itself in the assertion.
                _ends.Add("ProcessError " + error.Message);
            }
        }
    }
}
