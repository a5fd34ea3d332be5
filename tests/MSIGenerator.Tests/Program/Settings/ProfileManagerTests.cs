/*
 * Round-trips profile XML through ProfileManager.LoadProfile and SaveProfile. Each test writes a
 * root element to a temp .profile file and loads it. One test changes settings, saves a copy,
 * checks the raw element names and values the build reads, then reloads the copy. Others check
 * that old element names map onto current settings, with defaults for missing ones, and that a
 * file whose root is not Profile is refused. Each instance owns a Guid-named folder, which Dispose
 * deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common;
using MsiGenerator.Configuration;
using MsiGenerator.Configuration.Enums;
using Xunit;

namespace MSIGenerator.Tests.Program.Settings
{
    /// <summary>
    /// Build profiles (job 15): the profile editor loads a .profile with ProfileManager.LoadProfile
    /// and ProfileSettingsWrapper.Persist writes it with SaveProfile, in the elements that
    /// BusinessLayer.Configurations.ProfileConfiguration reads when a package is built.
    /// </summary>
    public class ProfileManagerTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each instance's files apart from every other run.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-profiles-" + Guid.NewGuid().ToString("N"));

        public ProfileManagerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Saves the root as &lt;folder&gt;/&lt;name&gt;.profile and returns that path; "Base"
        /// gives Base.profile.
        /// </summary>
        private string WriteProfile(string name, XElement root)
        {
            var path = Path.Combine(_folder, name + ".profile");
            new XDocument(root).Save(path);
            return path;
        }

        [Fact]
        public void CopiedProfileIsSavedInTheElementsTheBuildReads()
        {
            // A minimal source with only BasicMSIPath and an empty Permissions element; the loader
            // supplies every other setting.
            var source = WriteProfile("Base", new XElement("Profile",
                new XElement("BasicMSIPath", "BasicClean.msi"),
                new XElement("Permissions")));

            IProfileConfiguration profile = ProfileManager.LoadProfile(source);
            // Every setting changed here must show up as its own element in the saved copy.
            profile.CompressionType = CompressionType.CompressedInMsi;
            profile.Permissions.SelectedApplyToMsi = ApplyToMsiType.DontApply;
            profile.Permissions.SelectedPermissionCaPosition = CustomActionPosition.BeforePublishProduct;
            profile.ShortcutsParseType = ShortcutsParseType.ExecutableFilesOnly;
            profile.UseClassTable = true;
            profile.Properties.Add(new ProfileProperty { Name = "ALLUSERS", Value = "1" });
            profile.SummaryInfo.Title = "My package";
            // This Type comes from MsiGenerator.Configuration's RegExpType, while the check below
            // parses into BusinessLayer.Common's enum of the same name. So the check shows the
            // written name carries across the two.
            profile.Shortcuts.Add(new ProfileShortcut
            {
                Type = MsiGenerator.Configuration.RegExpType.DesktopWhiteList,
                Action = ActionType.Inclusion,
                AppliedTo = AppliedToTypeForShotcuts.Desktop.ToString(),
                RegExp = @"^app\.lnk$",
                Description = "the app"
            });
            var copy = Path.Combine(_folder, "Copy.profile");
            // Saved to a new path; the source file is checked at the end to show it was not
            // rewritten.
            ProfileManager.SaveProfile(profile, copy);

            XElement root = XDocument.Load(copy).Root;
            Assert.Equal("BasicClean.msi", root.Element("BasicMSIPath").Value);
            Assert.Equal("CompressedInMsi", root.Element("CompressType").Value);
            // ApplyToMsiType is expected as the text "1", not as an enum name as CompressType is.
            Assert.Equal("1", root.Element("Permissions").Element("ApplyToMsiType").Value);
            // Contains, not Equal, so the exact form around PublishProduct is not pinned; old
            // files write it as "Before PublishFeatures".
            Assert.Contains("PublishProduct", root.Element("Permissions").Element("CAPosition").Value);
            Assert.Equal("ExecutableFilesOnly", root.Element("AdvertizingShortcuts").Value);
            // bool.Parse ignores case, so "True" and "true" both pass.
            Assert.True(bool.Parse(root.Element("IsFillClass").Value));
            XElement property = root.Element("Properties").Element("Property");
            Assert.Equal("ALLUSERS", (string)property.Attribute("Name"));
            Assert.Equal("1", (string)property.Attribute("Value"));
            // Summary entries are keyed by their Id attribute; Single fails if Title is missing or
            // appears twice.
            Assert.Equal("My package", (string)root.Element("Summary").Elements("SummaryInfo").Single(e => (string)e.Attribute("Id") == "Title").Attribute("Value"));
            // The build parses a shortcut rule's Type, AppliedTo and Action with Enum.TryParse.
            XElement shortcut = root.Element("ShortcutRegExp").Element("Shortcut");
            // Fully qualified, because both imported namespaces declare a RegExpType.
            global::BusinessLayer.Common.RegExpType type;
            AppliedToTypeForShotcuts appliedTo;
            ActionType action;
            // Enum.TryParse with no ignoreCase flag is case-sensitive and returns false on an
            // unknown name, so the exact member names must be written.
            Assert.True(Enum.TryParse((string)shortcut.Attribute("Type"), out type));
            Assert.Equal(global::BusinessLayer.Common.RegExpType.DesktopWhiteList, type);
            Assert.True(Enum.TryParse((string)shortcut.Attribute("AppliedTo"), out appliedTo));
            Assert.Equal(AppliedToTypeForShotcuts.Desktop, appliedTo);
            Assert.True(Enum.TryParse((string)shortcut.Attribute("Action"), out action));
            Assert.Equal(ActionType.Inclusion, action);

            // Reloading shows that the written form reads back to the values that were set.
            IProfileConfiguration reloaded = ProfileManager.LoadProfile(copy);
            Assert.Equal(CompressionType.CompressedInMsi, reloaded.CompressionType);
            Assert.Equal(ApplyToMsiType.DontApply, reloaded.Permissions.SelectedApplyToMsi);
            Assert.Equal(CustomActionPosition.BeforePublishProduct, reloaded.Permissions.SelectedPermissionCaPosition);
            Assert.Equal("My package", reloaded.SummaryInfo.Title);
            Assert.Equal(@"^app\.lnk$", reloaded.Shortcuts.Single().RegExp);
            Assert.Equal(ActionType.Inclusion, reloaded.Shortcuts.Single().Action);
            // The source profile is not touched.
            Assert.Null(XDocument.Load(source).Root.Element("CompressType"));
        }

        [Fact]
        public void OldProfileElementsAreReadAsTheBuildReadsThem()
        {
            // Only old element names are given, none of the current ones such as CompressType.
            var path = WriteProfile("Old", new XElement("Profile",
                new XElement("IsCompress2InternalCab", "true"),
                new XElement("IsInstallAllShortcuts", "true"),
                new XElement("AppId", "true"),
                new XElement("CheckForNET", "true"),
                new XElement("Permissions", new XElement("CAPosition", "Before PublishFeatures"))));

            IProfileConfiguration profile = ProfileManager.LoadProfile(path);

            // IsCompress2InternalCab set to true is expected to read as CompressedInMsi.
            Assert.Equal(CompressionType.CompressedInMsi, profile.CompressionType);
            Assert.Equal(ShortcutsParseType.AllShortcuts, profile.ShortcutsParseType);
            Assert.True(profile.UseAppIdTable);
            Assert.True(profile.IsCheckForNetAssemblies);
            // The spaced form "Before PublishFeatures" must still map to BeforePublishFeatures.
            Assert.Equal(CustomActionPosition.BeforePublishFeatures, profile.Permissions.SelectedPermissionCaPosition);
            // Settings the file leaves out get the build's defaults.
            Assert.True(profile.IsAdminImage);
            Assert.True(profile.UseServicesTable);
            Assert.True(profile.IsTransformUpdateAddFiles);
        }

        [Fact]
        public void AFileThatIsNoProfileIsRefused()
        {
            // The root is excl_incl instead of Profile.
            var path = WriteProfile("Other", new XElement("excl_incl"));

            Assert.Throws<FormatException>(() => ProfileManager.LoadProfile(path));
        }
    }
}
