using System;
using System.IO;
using System.Linq;
using BusinessLayer.Configurations;
using Logger;
using Xunit;

namespace MSIGenerator.Tests.Logger
{
    public class ConfigInitializerTests
    {
        /// <summary>
        /// The profile cannot be read under Mono (ProfileConfiguration needs WPF), so Initialize
        /// falls back to the Packages folder beside the binaries, as it does when no profile is
        /// set.
        /// </summary>
        [Fact]
        public void Initialize_WritesItsLogIntoTheLogFolder_AfterKeepingTheTenNewestLogs()
        {
            // The folder holds logs and an older package; the test starts it empty and removes it.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            var old = Enumerable.Range(0, 12).Select(age => Path.Combine(folder, "trace_old" + age + ".log")).ToList();
            var package = Path.Combine(folder, "App.msi");
            try
            {
                for (int age = 0; age < old.Count; age++)
                {
                    File.WriteAllText(old[age], "old");
                    // Mono gives the older of the change and write times as the creation time,
                    // so the write time sets the age.
                    File.SetLastWriteTime(old[age], DateTime.Now.AddDays(-1 - age));
                }
                File.WriteAllText(package, "a package");
                File.SetLastWriteTime(package, DateTime.Now.AddDays(-30));

                ConfigInitializer.Initialize();
                log4net.LogManager.Flush(1000);

                Assert.Equal(old.Take(10), old.Where(File.Exists));
                var log = Path.Combine(folder, GeneralConfiguration.AppLogFileName);
                Assert.Matches(@"^trace\d{8}_\d{6}\.log$", GeneralConfiguration.AppLogFileName);
                Assert.Contains("Logger.ConfigInitializer - CommandLine: '", ReadShared(log));
                Assert.True(File.Exists(package));
                Assert.Equal(12, Directory.GetFiles(folder).Length);
            }
            finally
            {
                log4net.LogManager.ResetConfiguration();
                Directory.Delete(folder, true);
            }
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
