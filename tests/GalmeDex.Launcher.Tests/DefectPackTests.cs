/*
 * These tests build a defect package from files under the isolated Saved folder and the launcher
 * log, then unpack the returned zip in memory. They check entry names, trimming of contents, the
 * manifest, scrubbing of names and folders, and upload to a local site. The constructor calls
 * Isolated.Begin, so each test starts with an empty installation. The "isolada" collection runs
 * these tests one at a time with the other tests that share the same root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace GalmeDex.Launcher.Tests
{
    // O pacote de defeitos como a janela o monta e envia: Build(Settings.UserData, Settings.Log, versão, Settings.LauncherVersion), depois Send.
    [Collection("isolada")]
    public class DefectPackTests
    {
        public DefectPackTests() { Isolated.Begin(); }

        /// <summary>
        /// The path is relative to Settings.UserData/Saved, which is also how the package names its
        /// entries. For example, Saved/Jogo/defeitos.jsonl comes back as the entry
        /// "Jogo/defeitos.jsonl".
        /// </summary>
        static string Saved(string relative) { return Path.Combine(Settings.UserData, "Saved", relative); }

        static void Write(string relative, string text)
        {
            string path = Saved(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Copies every entry of the zip bytes into a dictionary keyed by full name, so tests can
        /// compare exact bytes. ToDictionary throws if two entries share a name.
        /// </summary>
        static Dictionary<string, byte[]> Entries(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip)))
                return archive.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var data = new MemoryStream()) { e.Open().CopyTo(data); return data.ToArray(); }
                });
        }

        [Fact]
        public void BuildPacksTheGameFilesWithAManifest()
        {
            // The third line is cut off mid-object, so the package is expected to keep only the
            // two complete lines and to count two defects.
            Write("Jogo/defeitos.jsonl", "{\"n\":1}\n{\"n\":2}\n{\"n\":3, pela met");
            Write("Testes/turnos.jsonl", "{\"turno\":1}\n");
            Write("Logs/GalmeDex.log", "LogInit: iniciado\n");
            Write("Jogo/trajeto-20261211-101010.csv", "x,y\n1,2\n");
            File.WriteAllText(Settings.Log, "iniciador 4\n");
            Directory.CreateDirectory(Saved("Jogo/defeitos"));
            // A real PNG is saved here so that the expected .jpg entry with the same stem shows
            // the photo was converted.
            using (var photo = new Bitmap(40, 30)) photo.Save(Saved("Jogo/defeitos/defeito-0001-20261211-101010.png"));

            var package = DefectPack.Build(Settings.UserData, Settings.Log, "1.0", Settings.LauncherVersion);
            var entries = Entries(package.Zip);
            // Sorted ordinally there are seven entries: six copied files plus manifesto.json. The
            // launcher log is stored under the name iniciador.log.
            Assert.Equal(new[] { "Jogo/defeitos.jsonl", "Jogo/defeitos/defeito-0001-20261211-101010.jpg", "Jogo/trajeto-20261211-101010.csv",
                "Logs/GalmeDex.log", "Testes/turnos.jsonl", "iniciador.log", "manifesto.json" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(2, package.Defects);
            Assert.Equal("{\"n\":1}\n{\"n\":2}\n", Encoding.UTF8.GetString(entries["Jogo/defeitos.jsonl"]));
            // The png comes out as a .jpg entry, and its two leading bytes are checked.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, entries["Jogo/defeitos/defeito-0001-20261211-101010.jpg"].Take(2));

            var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(entries["manifesto.json"]));
            Assert.Equal(package.Code, manifest["codigo"]);
            Assert.Equal("1.0", manifest["versao_jogo"]);
            // JavaScriptSerializer turns JSON integers into int, so the launcher version is
            // compared as the int 4 rather than a string.
            Assert.Equal(4, manifest["versao_iniciador"]);
            var files = ((ArrayList)manifest["arquivos"]).Cast<Dictionary<string, object>>().ToList();
            // The manifest lists every entry except itself. Each size and lowercase-hex SHA-256
            // must match the bytes actually stored in the zip, which means after trimming and
            // conversion.
            Assert.Equal(6, files.Count);
            using (var sha = SHA256.Create())
                foreach (var file in files)
                {
                    byte[] entry = entries[(string)file["nome"]];
                    Assert.Equal(entry.Length, file["bytes"]);
                    Assert.Equal(string.Concat(sha.ComputeHash(entry).Select(b => b.ToString("x2"))), file["sha256"]);
                }
        }

        [Fact]
        public void BuildCutsALongLogAndTrajectory()
        {
            // A 17 MiB line sits between a first line and a last line. The packaged log must keep
            // both ends and carry the cut marker in between.
            Write("Logs/GalmeDex.log", "começo\n" + new string('a', 17 * 1024 * 1024) + "\nfim");
            string rows = string.Concat(Enumerable.Range(0, 100000).Select(i => i + ",linha do trajeto\n"));
            Write("Jogo/trajeto-20261211-101010.csv", "turno,onde\n" + rows);

            var entries = Entries(DefectPack.Build(Settings.UserData, Settings.Log, "1.0", Settings.LauncherVersion).Zip);
            string log = Encoding.UTF8.GetString(entries["Logs/GalmeDex.log"]);
            Assert.StartsWith("começo\n", log);
            Assert.EndsWith("\nfim", log);
            Assert.Contains("-- cortado pelo iniciador: ", log);
            string trajectory = Encoding.UTF8.GetString(entries["Jogo/trajeto-20261211-101010.csv"]);
            // At about 23 bytes per row, 100000 rows make roughly 2.3 MB. The packaged copy must
            // shrink to between 800 and 900 KiB, still starting with the header and ending with
            // the last row.
            Assert.InRange(trajectory.Length, 800 * 1024, 900 * 1024);
            Assert.StartsWith("turno,onde\n", trajectory);
            Assert.EndsWith("\n99999,linha do trajeto\n", trajectory);
        }

        [Fact]
        public void CleanRemovesNamesAndFolders()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The text mixes the user name, the profile folder, the install home, and User and
            // Computer log lines with both \n and \r\n endings. Each value must become its
            // placeholder while the line endings stay as they were.
            string text = DefectPack.Clean("jogador " + Environment.UserName + " em " + profile + "/jogos e "
                + Path.Combine(Settings.Home, "versoes") + "\nLogInit: User: fulano\r\nLogInit: Computer: PC-DA-SALA\n");
            Assert.Equal("jogador <nome> em <perfil>/jogos e <instalacao>/versoes\nLogInit: User: <usuario>\r\nLogInit: Computer: <computador>\n", text);
        }

        [Fact]
        public void SendDeliversOrReturnsTheServersCategory()
        {
            using (var site = new Site())
            {
                // DefaultWebProxy is static, so from here on every WebRequest in this process goes
                // through the local site, and the upload lands in site.Folder.
                WebRequest.DefaultWebProxy = new WebProxy(site.Url);
                var package = DefectPack.Build(Settings.UserData, Settings.Log, "1.0", Settings.LauncherVersion);
                // Null means the package was delivered. The stored file is named after the package
                // code, under defeitos/.
                Assert.Null(DefectPack.Send(package));
                Assert.Equal(package.Zip, File.ReadAllBytes(Path.Combine(site.Folder, "defeitos", package.Code + ".zip")));
                // Bytes that are not a zip come back with the server's category "formato" instead
                // of null.
                Assert.Equal("formato", DefectPack.Send(new DefectPack.Package { Zip = Encoding.UTF8.GetBytes("não é zip") }));
            }
        }
    }
}
