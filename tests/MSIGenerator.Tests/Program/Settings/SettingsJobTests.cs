using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using Xunit;

namespace MSIGenerator.Tests.Program.Settings
{
    /// <summary>
    /// Application settings (job 14): OK/Apply runs ConfigurationWrapper.Persist, which sets the
    /// general settings and saves them with GeneralConfiguration.SavePerUserConfig; the next start
    /// reads them back from the per-user file. Persist itself names the settings window (WPF) and
    /// can't run under Mono, so the test takes the step beneath it.
    /// </summary>
    public class SettingsJobTests : IDisposable
    {
        // Persist writes these; they are put back after the test, and so is the per-user file.
        private static readonly PropertyInfo[] Settings = new[]
        {
            "PackageFolder", "ProfilesFolder", "DefaultProfileName", "CurrentUICulture", "StandardExclusionFilesFolder"
        }.Select(name => typeof(GeneralConfiguration).GetProperty(name)).ToArray();

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-settings-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<PropertyInfo, object> _saved;
        private readonly string _perUserFile = GeneralConfiguration.PerUserAppConfig;
        private readonly string _perUserText;

        public SettingsJobTests()
        {
            _saved = Settings.ToDictionary(property => property, property => property.GetValue(null));
            _perUserText = File.Exists(_perUserFile) ? File.ReadAllText(_perUserFile) : null;
        }

        public void Dispose()
        {
            foreach (var setting in _saved)
            {
                setting.Key.SetValue(null, setting.Value);
            }
            if (_perUserText == null)
            {
                File.Delete(_perUserFile);
            }
            else
            {
                File.WriteAllText(_perUserFile, _perUserText);
            }
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void SavedSettings_AreReadBackByTheNextStart()
        {
            // The reading seeds the chosen folders, so they lie in the test's own folder.
            var chosen = new object[] { Path.Combine(_folder, "packages"), Path.Combine(_folder, "profiles"), "prof", "German", Path.Combine(_folder, "exclusions") };
            for (var i = 0; i < Settings.Length; i++)
            {
                Settings[i].SetValue(null, chosen[i]);
            }
            GeneralConfiguration.SavePerUserConfig();

            foreach (var setting in Settings)
            {
                setting.SetValue(null, "changed");
            }
            typeof(GeneralConfiguration).GetMethod("LoadPerUserConfig", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { _perUserFile });

            Assert.Equal(chosen, Settings.Select(setting => setting.GetValue(null)));
        }
    }
}
