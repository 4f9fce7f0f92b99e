/*
 * These tests call Install directly, and in one case run the compiled launcher, to check how a
 * game log is judged, how versions are parsed and ordered, how pointer files are read and how
 * unnamed version folders are removed. They share the isolated root, and each one starts from an
 * empty installation.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GalmeDex.Launcher.Tests
{
    [Collection("isolada")]
    public class InstallTests
    {
        public InstallTests() { Isolated.Begin(); }

        /// <summary>
        /// Each row gives the log text (null means no file), the exit-code argument, the expected
        /// exit and the start of the printed verdict. The first two rows show the log decides even
        /// against the code: a clean-exit line with code 3 is "boa", and a fatal error with code 0
        /// is "queda".
        /// </summary>
        [Theory]
        [InlineData("GEO_SAIDA pedida\n", "3", 0, "boa: fechada pelo jogador")]
        [InlineData("LogWindows: Error: Fatal error!\n", "0", 1, "queda: registrou queda (Fatal error)")]
        [InlineData(null, "0", 2, "erro: uso --conferir-saida")]
        public void CheckExitModeJudgesTheLog(string log, string code, int exit, string printed)
        {
            using (var launcher = new Launcher())
            {
                string path = Path.Combine(launcher.Root, "GalmeDex.log");
                if (log != null) File.WriteAllText(path, log);
                Assert.Equal(exit, launcher.Run(null, "--conferir-saida", path, code));
                Assert.StartsWith(printed, launcher.Output);
            }
        }

        [Fact]
        public void VersionsAreDottedNumbersComparedPartByPart()
        {
            Assert.True(Install.ValidVersion("0.7.62"));
            Assert.True(Install.ValidVersion("1.2.3.4"));
            // Each of these is rejected: null, a single part, five parts, a five-digit part, path
            // characters and a text suffix.
            foreach (string bad in new[] { null, "1", "1.2.3.4.5", "1.23456", "../1.0", "1.0-beta" })
                Assert.False(Install.ValidVersion(bad), bad);
            // Parts are compared as numbers, so 10 beats 9 even though "10" sorts before "9" as
            // text. A missing part equals zero, and the non-numeric "x" ranks below 1.
            Assert.True(Install.Compare("0.7.10", "0.7.9") > 0);
            Assert.Equal(0, Install.Compare("1.0", "1.0.0"));
            Assert.True(Install.Compare("1.x", "1.1") < 0);
        }

        [Fact]
        public void PointerToAnUnfinishedFolderReadsAsNone()
        {
            Directory.CreateDirectory(Path.Combine(Settings.Versions, "2.0"));
            Install.WritePointer("atual.txt", "2.0");
            // A version folder without .pronto does not count as installed, so the pointer reads
            // as null until the marker exists.
            Assert.Null(Install.ReadPointer("atual.txt"));
            File.WriteAllText(Path.Combine(Settings.Versions, "2.0", ".pronto"), "");
            Assert.Equal("2.0", Install.ReadPointer("atual.txt"));
        }

        [Fact]
        public void CleanDeletesTheVersionsNoPointerNames()
        {
            foreach (string version in new[] { "1.0", "1.1", "1.2", "1.3" })
            {
                Directory.CreateDirectory(Path.Combine(Settings.Versions, version));
                File.WriteAllText(Path.Combine(Settings.Versions, version, ".pronto"), "");
            }
            Install.WritePointer("atual.txt", "1.3");
            Install.WritePointer("anterior.txt", "1.2");
            Install.WritePointer("boa.txt", "1.1");
            // No pointer names 1.0, so it is deleted, while the three named versions stay.
            Install.Clean(new Logger());
            Assert.Equal(new[] { "1.1", "1.2", "1.3" }, Directory.GetDirectories(Settings.Versions).Select(Path.GetFileName).OrderBy(v => v));
        }
    }
}
