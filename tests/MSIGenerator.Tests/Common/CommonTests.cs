/*
 * Checks the path helpers, the code-page fit test and the static snapshot settings, each with
 * fixed inputs and direct assertions. The tests share no state beyond what SnapshotConfiguration
 * loads for the run.
 */
using System.IO;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using Xunit;

namespace MSIGenerator.Tests.Common
{
    public class CommonTests
    {
        [Fact]
        public void NormilizePath_ResolvesRelativePathAgainstRootAndKeepsAbsolutePath()
        {
            // The root has no trailing slash, so each expected value built with Path.Combine has
            // exactly one separator between the root and the relative part.
            var root = Path.GetTempPath().TrimEnd('/');
            // An empty path falls back to the second argument, which is resolved against the root.
            Assert.Equal(Path.Combine(root, "AdditionalTools"), PathUtils.NormilizePath(string.Empty, "AdditionalTools", root));
            Assert.Equal(Path.Combine(root, "tools", "x"), PathUtils.NormilizePath("tools/x", "unused", root));
            // A rooted path comes back as given and the root argument is ignored.
            Assert.Equal("/var/data", PathUtils.NormilizePath("/var/data", "unused", "/opt/app"));
        }

        [Fact]
        public void GetRelativePath_WalksUpFromBaseToPath()
        {
            // Base /a/c and path /a/b/f.txt share /a, so the result climbs one level out of c and
            // then descends into b. The parts are joined with backslashes even though the inputs
            // use forward slashes.
            Assert.Equal(@"..\b\f.txt", PathUtils.GetRelativePath("/a/b/f.txt", "/a/c"));
            Assert.Equal("..", PathUtils.GetRelativePath("/a", "/a/c"));
        }

        [Fact]
        public void FitCodePage_TellsWhetherTextSurvivesTheCodePage()
        {
            Assert.True(CodePageChecker.FitCodePage("Größe café", 1252));
            // Cyrillic letters have no place in code page 1252, while the accented Latin letters
            // above do; null counts as fitting.
            Assert.False(CodePageChecker.FitCodePage("Привет", 1252));
            Assert.True(CodePageChecker.FitCodePage(null, 1252));
        }

        [Fact]
        public void SnapshotConfiguration_ReadsSettingsFileAndAppliesFileRules()
        {
            // These are the values the static SnapshotConfiguration loads for the test run, not
            // defaults set in this test.
            Assert.Equal(4096u, SnapshotConfiguration.MaxIniFileSize);
            Assert.True(SnapshotConfiguration.ScanPermissions);
            Assert.False(SnapshotConfiguration.MonitoringMsi);
            Assert.Equal("/tmp/msigen-tests/Snapshots", SnapshotConfiguration.SnapShotFolderSysTracer);
            Assert.True(Directory.Exists(SnapshotConfiguration.SnapShotFolderSysTracer));
            Assert.Single(SnapshotConfiguration.IniFileRegExps);
            // The arguments are a rule kind, a file name and its extension; the single configured
            // ini rule accepts setup.ini but not readme.txt, and the binary kind matches nothing
            // here.
            Assert.True(SnapshotConfiguration.CheckFileRegExp("ini", "setup.ini", ".ini"));
            Assert.False(SnapshotConfiguration.CheckFileRegExp("ini", "readme.txt", ".txt"));
            Assert.False(SnapshotConfiguration.CheckFileRegExp("binary", "app.exe", ".exe"));
        }
    }
}
