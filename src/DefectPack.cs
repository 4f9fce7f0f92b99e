/*
 * Collects a fixed set of game and launcher files from under the user data folder, strips personal
 * data from each text, and packs them with a JSON manifest into an in-memory ZIP that Send posts.
 * Build reads each text source through AddText, which drops half-written records, shortens long
 * logs through ReadLog and runs Clean. It converts the newest screenshots through ToJpeg and
 * Resized, then calls Manifest and Zip again with one photo fewer each time until the archive
 * fits. The Package's code and send id are set before the first Manifest call, so every attempt
 * writes the same ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GalmeDex.Launcher
{
    // Monta o pacote compactado de defeitos. As origens são fixas, e apenas seu conteúdo (como é) entra no pacote:
    // nunca um caminho digitado por quem envia. Textos passam pela limpeza de dados pessoais antes da compactação.
    internal static class DefectPack
    {
        /// <summary>
        /// Written into every manifest under "consentimento".
        /// </summary>
        public const string ConsentVersion = "v1";
        public const string UploadUrl = "https://defeitos.example/api/defeitos";
        /// <summary>
        /// Cap for the whole ZIP body. Build drops photos to meet it, but the attempt with zero
        /// photos is kept at any size.
        /// </summary>
        private const long MaxBodyBytes = 25L * 1024 * 1024;
        /// <summary>
        /// A log up to 16 MiB goes whole. A larger one keeps a 1 MiB head and a 14 MiB tail, 15 MiB
        /// plus a marker line.
        /// </summary>
        private const long MaxLogBytes = 16L * 1024 * 1024;
        private const int LogHeadBytes = 1024 * 1024;
        private const int LogTailBytes = 14 * 1024 * 1024;
        /// <summary>
        /// Clean cuts each line at this many characters.
        /// </summary>
        private const int MaxLineChars = 16000;
        private const int MaxPhotos = 20;
        private const int MaxTrajectories = 10;
        /// <summary>
        /// Measured in UTF-8 bytes, after the half-written last line has been removed.
        /// </summary>
        private const long MaxTrajectoryBytes = 900L * 1024;
        private const long JpegQuality = 90L;
        private const int MaxPhotoWidth = 1920;
        /// <summary>
        /// A JPEG larger than this after encoding is dropped, not encoded again at lower quality.
        /// </summary>
        private const int MaxPhotoBytes = 2 * 1024 * 1024;
        /// <summary>
        /// The GetFiles wildcard is looser than this pattern, so the pattern decides. Its
        /// fixed-width digit groups make a descending ordinal sort put the highest numbers first,
        /// and Build takes those as the most recent.
        /// </summary>
        private static readonly Regex PhotoName = new Regex(@"^defeito-\d{4}-\d{8}-\d{6}\.png$");
        private static readonly Regex TrajectoryName = new Regex(@"^trajeto-\d{8}-\d{6}\.csv$");

        // Alfabeto sem letras ambíguas.
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Each of six random bytes picks a character by modulo 32. Since 256 is a multiple of 32,
        /// every character is equally likely. For example, byte 200 gives 200 % 32 = 8, which is
        /// 'J'.
        /// </summary>
        public static string NewCode()
        {
            var bytes = new byte[6];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return new string(bytes.Select(b => CodeAlphabet[b % CodeAlphabet.Length]).ToArray());
        }

        /// <summary>
        /// Build fills this in; Zip, Files and Photos are set only once an archive is chosen.
        /// </summary>
        public sealed class Package
        {
            public string Code;
            public string SendId;
            public byte[] Zip;
            public int Files;
            public int Photos;
            public int Defects;
        }

        /// <summary>
        /// launcherLog is a full path; when it is null or empty, AddText skips it.
        /// </summary>
        public static Package Build(string userData, string launcherLog, string gameVersion, int launcherVersion)
        {
            var saved = Path.Combine(userData, "Saved");
            var files = new List<KeyValuePair<string, byte[]>>();
            // Relative paths are written with backslashes and mapped to the platform separator
            // here.
            Func<string, string> path = relative => Path.Combine(saved, relative.Replace('\\', Path.DirectorySeparatorChar));

            // Archive names always use forward slashes, whatever the source path. The two .jsonl
            // trails are cut back to their last complete line, while the game log goes through
            // ReadLog.
            AddText(files, "Jogo/defeitos.jsonl", path("Jogo\\defeitos.jsonl"), false);
            AddText(files, "Testes/turnos.jsonl", path("Testes\\turnos.jsonl"), false);
            AddText(files, "Logs/GalmeDex.log", path("Logs\\GalmeDex.log"), true);

            // Somente os trajetos mais recentes, do padrão gerado aqui.
            var games = path("Jogo");
            // A missing folder, or one that is a reparse point, contributes no trajectories.
            if (IsPlainDirectory(games))
            {
                // The filter runs before Take, so up to ten matching files are kept, the
                // highest-numbered names first.
                foreach (var source in Directory.GetFiles(games, "trajeto-*.csv")
                    .Where(f => TrajectoryName.IsMatch(Path.GetFileName(f)))
                    .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).Take(MaxTrajectories))
                {
                    AddText(files, "Jogo/" + Path.GetFileName(source), source, false);
                }
            }

            // Fotos: as mais recentes do padrão gerado aqui, já convertidas em JPEG redimensionado; a origem fica fixa.
            var photos = new List<KeyValuePair<string, byte[]>>();
            var defects = path("Jogo\\defeitos");
            if (IsPlainDirectory(defects))
            {
                foreach (var source in Directory.GetFiles(defects, "defeito-*.png")
                    .Where(f => PhotoName.IsMatch(Path.GetFileName(f)))
                    .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).Take(MaxPhotos))
                {
                    // A photo that fails to convert or is too large is skipped silently. The
                    // selection happened earlier, so an older photo does not take its place.
                    var jpeg = ToJpeg(source);
                    if (jpeg != null)
                    {
                        photos.Add(new KeyValuePair<string, byte[]>(
                            "Jogo/defeitos/" + Path.ChangeExtension(Path.GetFileName(source), ".jpg"), jpeg));
                    }
                }
            }
            // Entry order in files is the two trails, the game log, the trajectories, and then the
            // launcher log.
            AddText(files, "iniciador.log", launcherLog, true);

            var package = new Package {Code = NewCode(), SendId = Guid.NewGuid().ToString()};
            // Counts the non-blank lines of the already cleaned defect trail, or 0 when that file
            // was absent.
            var lines = files.FirstOrDefault(e => e.Key == "Jogo/defeitos.jsonl").Value;
            package.Defects = lines == null ? 0 : Encoding.UTF8.GetString(lines).Split('\n')
                .Count(l => l.Trim().Length > 0);

            // Fotos se somam ao limite; o que não couber, fica de fora antes de descartar o relato inteiro.
            for (var use = photos.Count; use >= 0; use--)
            {
                // With 5 photos the attempts use 5, 4, and so on down to 0, and only photos are
                // ever dropped. Each attempt rebuilds the manifest, so it lists exactly the
                // entries in that archive.
                var chosen = files.Concat(photos.Take(use)).ToList();
                var zip = Zip(chosen, Manifest(package, chosen, gameVersion, launcherVersion));
                if (zip.Length <= MaxBodyBytes || use == 0)
                {
                    package.Zip = zip;
                    package.Files = chosen.Count;
                    package.Photos = use;
                    return package;
                }
            }
            return package;
        }

        /// <summary>
        /// Refuses reparse points such as junctions and symbolic links, as AddText does for files.
        /// </summary>
        private static bool IsPlainDirectory(string path)
        {
            // Diretório de verdade, acessado por caminho comum: ponto de nova análise também é recusado.
            return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }

        /// <summary>
        /// Missing, reparse-point or unreadable sources are skipped without error.
        /// FileShare.ReadWrite and FileShare.Delete let the file be read while another process
        /// still writes it or deletes it.
        /// </summary>
        private static void AddText(List<KeyValuePair<string, byte[]>> entries, string name, string path, bool isLog)
        {
            // A origem é arquivo comum, previsível, jamais um ponto de nova análise (symlink ou junção).
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }
            string text;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    text = isLog ? ReadLog(stream) : new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                }
            }
            catch (IOException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            // Trilho em andamento: apenas registros completos, rejeitando o fim escrito pela metade.
            if (!isLog)
            {
                // For example, "a\nb\nc" becomes "a\nb\n". Text with no newline at all becomes
                // empty, and the file is skipped.
                var end = text.LastIndexOf('\n');
                text = end < 0 ? "" : text.Substring(0, end + 1);
                if (text.Length == 0)
                {
                    return;
                }
            }
            // Trilho muito cheio: os turnos mais recentes (a linha de cabeçalho é mantida).
            if (name.EndsWith(".csv", StringComparison.Ordinal) && Encoding.UTF8.GetByteCount(text) > MaxTrajectoryBytes)
            {
                // Keeps the header row plus rows taken from the end while they fit, counting one
                // byte per newline. With a 100-byte header and 1000-byte rows, used starts at 101
                // and grows by 1001 per row, so 920 rows fit (921,021 ≤ 921,600). The empty piece
                // after the final newline costs one byte and is removed at the join.
                var rows = text.Split('\n');
                var kept = new List<string>();
                var used = (long)Encoding.UTF8.GetByteCount(rows[0]) + 1;
                for (var i = rows.Length - 1; i > 0; i--)
                {
                    used += Encoding.UTF8.GetByteCount(rows[i]) + 1;
                    if (used > MaxTrajectoryBytes)
                    {
                        break;
                    }
                    kept.Insert(0, rows[i]);
                }
                text = rows[0] + "\n" + string.Join("\n", kept.Where(l => l.Length > 0)) + "\n";
            }
            // Clean runs after any shortening. The encoding writes no byte order mark.
            entries.Add(new KeyValuePair<string, byte[]>(name, new UTF8Encoding(false).GetBytes(Clean(text))));
        }

        /// <summary>
        /// The head, a marker line with the number of bytes left out, and the tail. For a 20 MiB
        /// log, cut = 20 − 1 − 14 = 5 MiB, which is 5,242,880 bytes.
        /// </summary>
        private static string ReadLog(Stream stream)
        {
            // Registro curto vai por inteiro; o longo mantém o início e o fim fixos (falhas surgem ora no começo, ora junto do fim).
            if (stream.Length <= MaxLogBytes)
            {
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
            var head = new byte[LogHeadBytes];
            stream.Read(head, 0, head.Length);
            // Seeking back from the end makes the tail the file's final 14 MiB, however much the
            // head read.
            stream.Seek(-LogTailBytes, SeekOrigin.End);
            var tail = new byte[LogTailBytes];
            stream.Read(tail, 0, tail.Length);
            var cut = stream.Length - LogHeadBytes - LogTailBytes;
            return Encoding.UTF8.GetString(head) + "\n-- cortado pelo iniciador: " + cut + " bytes --\n"
                + Encoding.UTF8.GetString(tail);
        }

        /// <summary>
        /// Runs in order: the byte order mark, known folder prefixes, any other profile paths,
        /// account and machine names, fixed log fields, and then control characters and line
        /// length.
        /// </summary>
        public static string Clean(string text)
        {
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1); // BOM que sobra quando o visualizador de texto o trata como caractere
            }
            // Install, desktop, OneDrive and temp folders come before the profile folder. Once a
            // profile prefix has become <perfil>, a longer path inside it can no longer match.
            var known = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(Settings.Home, "<instalacao>"),
                new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "<area_de_trabalho>"),
                new KeyValuePair<string, string>(Environment.GetEnvironmentVariable("OneDriveCommercial"), "<onedrive>"),
                new KeyValuePair<string, string>(Environment.GetEnvironmentVariable("OneDriveConsumer"), "<onedrive>"),
                new KeyValuePair<string, string>(Environment.GetEnvironmentVariable("OneDrive"), "<onedrive>"),
                new KeyValuePair<string, string>(Path.GetTempPath().TrimEnd('\\'), "<temp>"),
                new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<perfil>"),
            };
            // Skips unset entries and keys of three characters or fewer, such as a bare drive
            // root, which would match every path on that drive.
            foreach (var prefix in known.Where(p => !string.IsNullOrEmpty(p.Key) && p.Key.Length > 3))
            {
                // The three spellings are plain backslashes, forward slashes and JSON-escaped
                // doubled backslashes. Distinct avoids repeats when the key has no backslash.
                // Escape makes dots and other symbols literal.
                foreach (var form in new[] {prefix.Key, prefix.Key.Replace('\\', '/'), prefix.Key.Replace("\\", "\\\\")}.Distinct())
                {
                    text = Regex.Replace(text, Regex.Escape(form), prefix.Value, RegexOptions.IgnoreCase);
                }
            }
            // Perfis de outros caminhos (ex.: passagem pelo repositório).
            text = Regex.Replace(text, @"[A-Za-z]:[\\/]+(Users|Usuários|Documents and Settings)[\\/]+[^\\/""\s<]+", "<perfil>", RegexOptions.IgnoreCase);
            // Nomes de usuário, máquina e domínio: desprovidos de separador de caminho (linhas do SystemInfo etc.).
            foreach (var identity in new[] {Environment.UserName, Environment.MachineName, Environment.UserDomainName}.Distinct())
            {
                if (!string.IsNullOrEmpty(identity) && identity.Length >= 3)
                {
                    text = Regex.Replace(text, @"(?<![\p{L}\p{N}<])" + Regex.Escape(identity) + @"(?![\p{L}\p{N}>])",
                        "<nome>", RegexOptions.IgnoreCase);
                }
            }
            // Keeps the label and replaces the rest of the line. (\r?) puts back a CR, because $
            // in multiline mode matches before \n, not before \r.
            text = Regex.Replace(text, @"(?m)(LogInit: User: ).*?(\r?)$", "$1<usuario>$2");
            text = Regex.Replace(text, @"(?m)(LogInit: Computer: ).*?(\r?)$", "$1<computador>$2");
            text = Regex.Replace(text, @"MachineId=\S+", "MachineId=<id>");
            text = Regex.Replace(text, @"loginid=(""?)[0-9A-Fa-f]+", "loginid=$1<id>");
            text = Regex.Replace(text, @"(CrashGUID\s*[>=:]+\s*)\S+", "$1<sessao>");
            var sb = new StringBuilder(text.Length);
            foreach (var rawLine in text.Split('\n'))
            {
                // Removes control characters below space other than tab and CR, and also removes
                // DEL (127).
                var line = new string(rawLine.Where(c => c >= ' ' || c == '\t' || c == '\r').Where(c => c != 127).ToArray());
                if (line.Length > MaxLineChars)
                {
                    line = line.Substring(0, MaxLineChars);
                }
                sb.Append(line).Append('\n');
            }
            // Split always yields at least one piece, so at least one '\n' was appended. Removing
            // the last character undoes it, and empty input returns empty.
            return sb.ToString(0, sb.Length - 1);
        }

        /// <summary>
        /// The whole file is read into memory first, so the image stream stays open for as long as
        /// the image is in use. Any failure, including a missing JPEG encoder, returns null.
        /// </summary>
        private static byte[] ToJpeg(string path)
        {
            try
            {
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                using (var source = Image.FromStream(stream))
                using (var bitmap = Resized(source))
                using (var output = new MemoryStream())
                {
                    var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
                        bitmap.Save(output, codec, parameters);
                    }
                    // An encoded result over MaxPhotoBytes counts as a failure.
                    return output.Length <= MaxPhotoBytes ? output.ToArray() : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only shrinks, keeping the aspect ratio: 3840×2160 becomes 1920×1080, while an 800-wide
        /// image keeps its size. The 24-bit format has no alpha channel.
        /// </summary>
        private static Bitmap Resized(Image image)
        {
            var width = Math.Min(image.Width, MaxPhotoWidth);
            var height = (int)Math.Round(image.Height * (double)width / image.Width);
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, width, height);
            }
            return bitmap;
        }

        /// <summary>
        /// Each entry gets its name, its byte length and a lowercase hex SHA-256 of the bytes
        /// stored in the archive. A missing game version is written as "0.0".
        /// </summary>
        private static byte[] Manifest(Package package, List<KeyValuePair<string, byte[]>> entries, string gameVersion, int launcherVersion)
        {
            using (var sha = SHA256.Create())
            {
                var list = entries.Select(e => new Dictionary<string, object>
                {
                    {"nome", e.Key},
                    {"bytes", e.Value.Length},
                    {"sha256", string.Concat(sha.ComputeHash(e.Value).Select(b => b.ToString("x2")))},
                }).ToList();
                var manifest = new Dictionary<string, object>
                {
                    {"esquema", 1},
                    {"consentimento", ConsentVersion},
                    {"codigo", package.Code},
                    {"id_envio", package.SendId},
                    {"versao_jogo", gameVersion ?? "0.0"},
                    {"versao_iniciador", launcherVersion},
                    {"arquivos", list},
                };
                return new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(manifest));
            }
        }

        /// <summary>
        /// The manifest is always the first entry, "manifesto.json". leaveOpen keeps the stream
        /// usable after the archive is disposed, which writes the central directory, so ToArray
        /// comes after that.
        /// </summary>
        private static byte[] Zip(List<KeyValuePair<string, byte[]>> entries, byte[] manifest)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    // jpg já é comprimido; reduzir novamente por deflate só consumiria tempo.
                    foreach (var entry in new[] {new KeyValuePair<string, byte[]>("manifesto.json", manifest)}.Concat(entries))
                    {
                        var level = entry.Key.EndsWith(".jpg", StringComparison.Ordinal) ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
                        using (var part = archive.CreateEntry(entry.Key, level).Open())
                        {
                            part.Write(entry.Value, 0, entry.Value.Length);
                        }
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Always returns the UploadUrl constant.
        /// </summary>
        public static string Endpoint()
        {
            return UploadUrl;
        }

        // Retorna null quando recebido; do contrário, a categoria de falha ("rede", a categoria informada pelo servidor ou o código HTTP).
        public static string Send(Package package)
        {
            // Needs package.Zip to be set, so Build must have run. Both timeouts are 120 seconds.
            // A success status returns without an exception, while an error status makes
            // GetResponse throw WebException.
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Endpoint());
                request.Method = "POST";
                request.ContentType = "application/zip";
                request.ContentLength = package.Zip.Length;
                request.Timeout = request.ReadWriteTimeout = 120000;
                using (var body = request.GetRequestStream())
                {
                    body.Write(package.Zip, 0, package.Zip.Length);
                }
                using (request.GetResponse())
                {
                    return null;
                }
            }
            catch (WebException ex)
            {
                // No HTTP response at all, for example after a timeout or a refused connection,
                // gives "rede".
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    return "rede";
                }
                using (response)
                {
                    try
                    {
                        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            // A JSON object with a string "categoria" supplies the category. A
                            // parse failure or any other shape falls back to the status number,
                            // such as "413".
                            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                            object category;
                            if (data != null && data.TryGetValue("categoria", out category) && category is string)
                            {
                                return (string)category;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return ((int)response.StatusCode).ToString();
                }
            }
        }
    }
}
