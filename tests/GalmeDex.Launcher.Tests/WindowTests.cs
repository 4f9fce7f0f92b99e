/*
 * These tests drive the launcher's window paths without interaction. One runs an automatic
 * uninstall, with and without deleting data. The other runs a photo mode that writes PNGs of the
 * window states, which are checked by sampling pixels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace GalmeDex.Launcher.Tests
{
    public class WindowTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AutomaticUninstallRemovesTheInstallation(bool keepData)
        {
            using (var launcher = new Launcher())
            {
                // Builds a minimal installation: a ready version, a copy of the launcher, the
                // current pointer, a data file, and a desktop shortcut under the root.
                string version = Path.Combine(launcher.Home, "versoes", "1.0");
                Directory.CreateDirectory(version);
                File.WriteAllText(Path.Combine(version, ".pronto"), "");
                File.Copy(Launcher.Exe, Path.Combine(launcher.Home, "Jogar GalmeDex.exe"));
                File.WriteAllText(Path.Combine(launcher.Home, "atual.txt"), "1.0");
                Directory.CreateDirectory(Path.Combine(launcher.Home, "dados"));
                File.WriteAllText(Path.Combine(launcher.Home, "dados", "progresso.json"), "{}");
                Directory.CreateDirectory(Path.Combine(launcher.Root, "desktop"));
                File.WriteAllText(Path.Combine(launcher.Root, "desktop", "GalmeDex.lnk"), "");

                Assert.Equal(0, keepData ? launcher.Run(null, "--desinstalar", "--automatico")
                    : launcher.Run(null, "--desinstalar", "--automatico", "--apagar-dados"));
                // Removal may finish after the launcher has exited, so it is polled for up to 60
                // seconds. When keeping data, only the dados folder may remain.
                Func<bool> removed = () => keepData
                    ? Directory.GetFileSystemEntries(launcher.Home).Select(Path.GetFileName).SequenceEqual(new[] { "dados" })
                    : !Directory.Exists(launcher.Home);
                Assert.True(Launcher.Within(60, removed));
                Assert.False(File.Exists(Path.Combine(launcher.Root, "desktop", "GalmeDex.lnk")));
            }
        }

        [Fact]
        public void PhotosShowTheWindowStates()
        {
            using (var launcher = new Launcher())
            {
                string folder = Path.Combine(launcher.Root, "fotos");
                Assert.Equal(0, launcher.Run(null, "--fotos", folder));
                // Twenty-one window states are expected, one PNG each.
                Assert.Equal(21, Directory.GetFiles(folder, "*.png").Length);
                // A linha de estado (22, 84, 440 x 24) traz o texto na cor Good (#5EDB7A), não só o fundo.
                using (var photo = new Bitmap(Path.Combine(folder, "02_atualizada.png")))
                {
                    var good = ColorTranslator.FromHtml("#5EDB7A");
                    // Scans x from 22 to 461 and y from 84 to 113 for any pixel whose summed RGB
                    // distance from the Good color is under 30.
                    Assert.Contains(Enumerable.Range(22, 440).SelectMany(x => Enumerable.Range(84, 30).Select(y => photo.GetPixel(x, y))),
                        c => Math.Abs(c.R - good.R) + Math.Abs(c.G - good.G) + Math.Abs(c.B - good.B) < 30);
                }
            }
        }
    }
}
