/*
 * The tests work on the process-wide tables held in the static DB class. Some tests install a
 * fresh parse strategy in DB before adding rows, and then check the rows that the table methods
 * produce. After each test, Dispose empties the Component, Feature and CreateFolder tables so that
 * rows do not carry over into the next test.
 */
using System;
using System.Linq;
using BusinessLayer;
using BusinessLayer.Tables.Core.Property.ParseStrategies;
using BusinessLayer.Tables.Registry.ParseStrategies;
using MSILayer;
using MSILayer.ColumnDataTypes;
using Xunit;

namespace MSIGenerator.Tests.BusinessLayer
{
    /// <summary>
    /// The core tables (Component, Feature, CreateFolder) as the editing and building steps change
    /// them.
    /// </summary>
    public class DirectoryTablesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it. DB.Registry and
        /// DB.Property are not cleared here; the tests that use them assign a new strategy instead.
        /// </summary>
        public void Dispose()
        {
            DB.Component.Clear();
            DB.Feature.Clear();
            DB.CreateFolder.Clear();
        }

        [Fact]
        public void DeleteRegistry_OfTheKeyPathValue_MovesTheKeyPathToAnotherValueOfTheComponent()
        {
            DB.Registry = new MsiGeneratorRegistryParseStrategy();
            DB.Component.Clear();
            var component = DB.Component.AddRecord("Vendor", Identifier.TARGETDIR, null, ComponentAttributes.RegistryKeyPath);
            var count = DB.Registry.AddRecord(RegistryRoots.HKLM, @"SOFTWARE\Vendor", "Count", "#5", component);
            var size = DB.Registry.AddRecord(RegistryRoots.HKLM, @"SOFTWARE\Vendor", "Size", "#1", component);
            // The key path is pointed by hand at the Count value. Size, added with the same
            // component, is then the only other value that the key path can move to.
            DB.Component[component].KeyPath = count;

            // The user deletes the value that is the component's key path; the component keeps
            // the other value.
            DB.Registry.DeleteRegistry(DB.Registry[count]);
            // The component must also still be flagged as having a registry key path, not only
            // hold the new key.
            Assert.Equal(size, DB.Component[component].KeyPath);
            Assert.True(DB.Component[component].IsRegistryKeyPath);
        }

        [Fact]
        public void AddRecord_InAPackageWithoutInstallLevel_GivesAFeatureThatTheDefaultLevelInstalls()
        {
            // The template's Property table has no INSTALLLEVEL, so Windows Installer uses 1.
            DB.Property = new MsiGeneratorPropertyParseStrategy();
            var feature = DB.Feature.AddRecord("Main");
            Assert.Equal(1, DB.Feature[feature].Level);
        }

        [Fact]
        public void CreateFolder_AddRecord_ForTwoComponentsOfOneDirectory_KeepsARowForEach()
        {
            // Windows Installer's CreateFolder table is keyed on both Directory_ and Component_,
            // so two components of one directory give two distinct rows.
            DB.CreateFolder.Clear();
            var folder = new Identifier("DataFolder");
            DB.CreateFolder.AddRecord(folder, new Identifier("DataA"));
            DB.CreateFolder.AddRecord(folder, new Identifier("DataB"));
            // The names are sorted before comparing, so the order in which Values yields the rows
            // does not matter.
            Assert.Equal(new[] { "DataA", "DataB" },
                DB.CreateFolder.Values.Where(row => row.Directory == folder).Select(row => row.Component.ToString()).OrderBy(name => name));
        }
    }
}
