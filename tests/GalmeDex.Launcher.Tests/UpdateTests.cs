/*
 * End-to-end tests that publish versions to a local Site and run the launcher with --automatico
 * against it, then inspect pointer files, version folders and the launcher log. One test installs,
 * updates and crashes in sequence. Others show that a non-local site address is ignored, that a
 * partial download resumes from saved state, and that bad manifests or zips are refused. Refused
 * runs each case in a fresh Launcher and asserts that nothing was installed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Xunit;

namespace GalmeDex.Launcher.Tests
{
    // O caminho de --automatico: site, download, conferência, instalação e abertura do jogo substituto.
    public class UpdateTests
    {
        [Fact]
        public void InstallUpdateAndACrashOffersTheGoodVersion()
        {
            using (var site = new Site())
            using (var launcher = new Launcher())
            {
                // First install: with no earlier version, 1.0 becomes both current and good once
                // it opens well, and its folder gets .pronto.
                site.Publish("1.0");
                Assert.Equal(0, launcher.Run(site, "--automatico", "--site", site.Url));
                Assert.Equal("1.0", launcher.Pointer("atual.txt"));
                Assert.Equal("1.0", launcher.Pointer("boa.txt"));
                Assert.True(File.Exists(Path.Combine(launcher.Home, "versoes", "1.0", ".pronto")));
                Assert.Contains("a versão 1.0 abriu bem", launcher.Log);

                // Uma versão nova: a de antes fica como anterior, e some a pasta que nenhum apontador nomeia.
                Directory.CreateDirectory(Path.Combine(launcher.Home, "versoes", "0.9"));
                // No pointer names the 0.9 folder just created, so after this update only 1.0 and
                // 1.1 remain, with 1.0 as previous.
                site.Publish("1.1");
                Assert.Equal(0, launcher.Run(site, "--automatico", "--site", site.Url));
                Assert.Equal("1.0", launcher.Pointer("anterior.txt"));
                Assert.Equal(new[] { "1.0", "1.1" }, Directory.GetDirectories(Path.Combine(launcher.Home, "versoes"))
                    .Select(Path.GetFileName).OrderBy(v => v));

                site.Publish("1.2");
                // -queda is passed on to the game through --jogo-args. The game logs a fatal error
                // and exits 3, and the launcher exits 1 and offers the good version 1.1 and a
                // defect upload.
                Assert.Equal(1, launcher.Run(site, "--automatico", "--site", site.Url, "--jogo-args", "-queda"));
                Assert.Contains("a versão 1.2 registrou queda (Fatal error)", launcher.Log);
                Assert.Contains("botões: [Jogar a 1.1] [Enviar defeitos (F6)]", launcher.Log);
            }
        }

        [Fact]
        public void ASiteThatIsNotLocalIsIgnored()
        {
            using (var site = new Site())
            using (var launcher = new Launcher())
            {
                // Só começa com os dígitos locais: o iniciador fica no site de sempre, e não pede /nada/versao.json.
                site.Publish("1.0");
                Assert.Equal(0, launcher.Run(site, "--automatico", "--site", "http://127.0.0.1.nao-local.example:" + site.Port + "/nada/"));
                Assert.Equal("1.0", launcher.Pointer("atual.txt"));
            }
        }

        [Fact]
        public void AnInterruptedDownloadResumesWithRange()
        {
            using (var site = new Site())
            using (var launcher = new Launcher())
            {
                site.Publish("1.0");
                // The test fakes a half-finished download. It saves the first 1000 bytes of the
                // published zip, plus a state file holding the version, the full hash and the
                // server's ETag.
                string zip = Path.Combine(site.Folder, "jogo-1.0.zip");
                var ask = WebRequest.Create(site.Url + "jogo-1.0.zip");
                ask.Proxy = null; // direto ao site, seja qual for o proxy que outro teste pôs
                string etag;
                // The ETag comes straight from the server, so the saved state matches what the
                // launcher will see when it asks to resume.
                using (var answer = ask.GetResponse()) etag = answer.Headers["ETag"];
                Directory.CreateDirectory(launcher.Home);
                File.WriteAllBytes(Path.Combine(launcher.Home, "baixando.zip"), File.ReadAllBytes(zip).Take(1000).ToArray());
                File.WriteAllText(Path.Combine(launcher.Home, "baixando.json"), "{\"versao\":\"1.0\",\"sha256\":\"" + Sha256(File.ReadAllBytes(zip))
                    + "\",\"etag\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(etag) + "}");
                Assert.Equal(0, launcher.Run(site, "--automatico", "--site", site.Url));
                // The launcher must resume from the 1000 bytes already on disk and still finish
                // the install.
                Assert.Contains("retomando de 1000 bytes", launcher.Log);
                Assert.Equal("1.0", launcher.Pointer("atual.txt"));
            }
        }

        [Fact]
        public void WhatTheUpdateRefusesLeavesNoVersionBehind()
        {
            using (var site = new Site())
            {
                site.Publish("1.0");
                // Each refusal below edits the published manifest by plain text replacement, using
                // the zip URL it is expected to contain.
                string good = site.Manifest, url = "https://arquivos-do-jogo.example/jogo-1.0.zip";
                // Manifesto fora do formato ou iniciador velho: nada é baixado.
                foreach (var refusal in new[] {
                    Tuple.Create(good.Replace(url, url.Replace("https", "http")), "recusado: endereço do zip sem https"),
                    Tuple.Create(good.Replace("arquivos-do-jogo.example", "outro.example"), "recusado: endereço do zip fora do projeto"),
                    Tuple.Create(good.Replace("\"sha256\": \"", "\"sha256\": \"x"), "recusado: tamanho ou sha256 inválido"),
                    Tuple.Create(good.Replace("\"iniciador_minimo\": 4", "\"iniciador_minimo\": 5"), "Este iniciador está velho.") })
                    Assert.DoesNotContain("baixando", Refused(site, refusal.Item1, refusal.Item2));

                // Bytes que não batem com o sha256: baixa de novo uma vez e desiste.
                string log = Refused(site, Manifest(site, File.ReadAllBytes(Path.Combine(site.Folder, "jogo-1.0.zip")), new string('0', 64)),
                    "Não deu para baixar agora.");
                // Splitting on the phrase gives three pieces, meaning two downloads from the
                // start: the first attempt and one retry after the hash mismatch.
                Assert.Equal(3, log.Split(new[] { "baixando do começo" }, StringSplitOptions.None).Length);
                // The manifest names a zip the server does not have.
                Refused(site, good.Replace("jogo-1.0.zip", "jogo-sumiu.zip"), "O endereço do jogo mudou.");
                // The zip's only file is a different executable under the game folder, so it is
                // refused as not holding the game.
                Refused(site, Manifest(site, Zip("GalmeDex/Binaries/Win64/Outro.exe"), null), "o zip não tem o jogo");
                // An entry path containing .. would escape the extraction folder and must be
                // refused.
                Refused(site, Manifest(site, Zip("GalmeDex/../../fora.txt"), null), "caminho fora da pasta");
            }
        }

        // Roda com o manifesto dado: o iniciador não abre o jogo, não troca a versão e não deixa pasta de versão.
        static string Refused(Site site, string manifest, string expected)
        {
            // The site keeps serving this manifest until the next call overwrites it.
            site.Manifest = manifest;
            using (var launcher = new Launcher())
            {
                // Every refusal exits 1, logs the expected text, leaves no current pointer and
                // leaves the versions folder empty.
                Assert.Equal(1, launcher.Run(site, "--automatico", "--site", site.Url));
                Assert.Contains(expected, launcher.Log);
                Assert.Equal("", launcher.Pointer("atual.txt"));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(launcher.Home, "versoes")));
                return launcher.Log;
            }
        }

        static string Manifest(Site site, byte[] zip, string sha256)
        {
            // Each hand-built manifest serves its zip as jogo-teste.zip from the project host. The
            // size and hash are taken from the bytes unless a hash is forced.
            File.WriteAllBytes(Path.Combine(site.Folder, "jogo-teste.zip"), zip);
            return "{\"versao\":\"1.0\",\"tamanho\":" + zip.Length + ",\"sha256\":\"" + (sha256 ?? Sha256(zip))
                + "\",\"url\":\"https://arquivos-do-jogo.example/jogo-teste.zip\",\"iniciador_minimo\":4}";
        }

        static byte[] Zip(string entry)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive writes the complete zip into the
                // stream, and the stream can still be read by ToArray.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    writer.Write("x");
                return stream.ToArray();
            }
        }

        static string Sha256(byte[] data)
        {
            // Gives 64 lowercase hex characters, the form the manifests here use.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }
    }
}
