/*
 * Test helpers that run the compiled launcher under mono in its own temporary root, and that start
 * the Python site script on a free loopback port. A test creates a Site, publishes versions into
 * its folder, and passes it to Launcher.Run, which sets the child's http_proxy to the site. Both
 * classes delete their temporary folders on Dispose. Isolated sets SPG_TEST_ROOT before Settings
 * is first read, and its Begin empties the shared installation before each in-process test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace GalmeDex.Launcher.Tests
{
    // O iniciador compilado, rodado como o jogador o roda (mono "Jogar GalmeDex.exe" …) numa SPG_TEST_ROOT só sua.
    sealed class Launcher : IDisposable
    {
        /// <summary>
        /// Computed once by walking up from the test binaries to the first folder that holds stubs.
        /// The site and publish scripts are started from there.
        /// </summary>
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// Each Launcher gets a fresh root, so runs in different tests never share an installation.
        /// </summary>
        public readonly string Root = Temporary("raiz");
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Jogar GalmeDex.exe");
        public string Output;

        public string Home { get { return Path.Combine(Root, "instalacao"); } }
        /// <summary>
        /// Reads as empty when no log was written, so a Contains assertion fails cleanly instead of
        /// the read throwing.
        /// </summary>
        public string Log { get { return ReadOrEmpty(Path.Combine(Home, "iniciador.log")); } }

        /// <summary>
        /// Trimmed so that a trailing newline in the pointer file does not spoil comparisons. A
        /// missing pointer reads as "".
        /// </summary>
        public string Pointer(string name) { return ReadOrEmpty(Path.Combine(Home, name)).Trim(); }

        // Roda até o fim e devolve o código de saída; com um site, ele é também o proxy (http_proxy).
        public int Run(Site site, params string[] args)
        {
            // Every argument is wrapped in double quotes, so paths with spaces reach the launcher
            // as one argument.
            var info = new ProcessStartInfo("mono", Quote(Exe) + " " + string.Join(" ", args.Select(Quote)))
                { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["SPG_TEST_ROOT"] = Root;
            if (site != null) info.EnvironmentVariables["http_proxy"] = site.Url;
            using (var process = Process.Start(info))
            {
                // Standard output is read asynchronously before the wait, so a full pipe cannot
                // stall the child. The wait allows three minutes.
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(180000), "o iniciador não terminou");
                Output = output.Result;
                return process.ExitCode;
            }
        }

        public void Dispose() { Delete(Root); }

        public static string Temporary(string name)
        {
            // The name joins a prefix, the purpose and the first eight hex characters of a new
            // GUID, for example galmedex-raiz-1a2b3c4d.
            string path = Path.Combine(Path.GetTempPath(), "galmedex-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string ReadOrEmpty(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }

        /// <summary>
        /// A recursive delete that ignores IOException, including DirectoryNotFoundException, so
        /// cleaning up a missing or busy folder does not fail the test.
        /// </summary>
        public static void Delete(string path) { try { Directory.Delete(path, true); } catch (IOException) { } }

        /// <summary>
        /// Polls every 200 ms until the time is up, then checks once more, so a condition met
        /// during the last sleep still counts.
        /// </summary>
        public static bool Within(int seconds, Func<bool> done)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
                if (done()) return true;
            return done();
        }

        static string Quote(string arg) { return "\"" + arg + "\""; }

        static string FindRepo()
        {
            // Each step trims the trailing slash first, so GetDirectoryName moves up one folder
            // instead of only dropping the slash.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    // stubs/site.py numa porta livre, servindo uma pasta só sua.
    sealed class Site : IDisposable
    {
        public readonly string Folder = Launcher.Temporary("site");
        public readonly int Port;
        readonly Process process;

        public Site()
        {
            // Binding port 0 on loopback lets the operating system choose a free port. The port is
            // then released so the Python server can take it.
            var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            Port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The script runs from the repository root so its relative path resolves. Stderr is
            // redirected into an empty handler so the server's messages are drained without
            // reaching the test output.
            process = Process.Start(new ProcessStartInfo("python3", "stubs/site.py " + Port + " \"" + Folder + "\"")
                { UseShellExecute = false, WorkingDirectory = Launcher.Repo, RedirectStandardError = true });
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            // Waits up to 20 seconds for a TCP connect to succeed before any test uses Url.
            Assert.True(Launcher.Within(20, Listening), "o site substituto não abriu a porta");
        }

        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        public string Manifest
        {
            // This is versao.json in the served folder. Tests read it after Publish and overwrite
            // it to serve altered manifests.
            get { return File.ReadAllText(Path.Combine(Folder, "versao.json")); }
            set { File.WriteAllText(Path.Combine(Folder, "versao.json"), value); }
        }

        public void Publish(string version)
        {
            // Runs the publish script with the version and the folder, and fails the test unless
            // it exits with 0.
            using (var publish = Process.Start(new ProcessStartInfo("bash", "stubs/publicar.sh " + version + " \"" + Folder + "\"")
                { UseShellExecute = false, WorkingDirectory = Launcher.Repo }))
            {
                publish.WaitForExit();
                Assert.Equal(0, publish.ExitCode);
            }
        }

        bool Listening()
        {
            try { using (new TcpClient("127.0.0.1", Port)) return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited. That is
            // ignored so the dispose and the folder delete still run.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
            Launcher.Delete(Folder);
        }
    }
}

namespace GalmeDex.Launcher.Tests
{
    // Settings lê SPG_TEST_ROOT uma vez por processo: os testes que chamam o código aqui dentro dividem esta raiz,
    // um de cada vez (coleção "isolada"), e cada um começa com a instalação vazia.
    static class Isolated
    {
        /// <summary>
        /// Initialized on first use of Isolated, which sets the environment variable before any
        /// test body reaches Settings.
        /// </summary>
        public static readonly string Root = Prepare();

        static string Prepare()
        {
            string root = Launcher.Temporary("isolada");
            Environment.SetEnvironmentVariable("SPG_TEST_ROOT", root);
            return root;
        }

        // Settings só pode ser tocado depois que a variável existe: o Mono inicia a classe ao compilar quem a usa.
        public static void Begin()
        {
            // Reading Root forces the static initializer to run first. NoInlining keeps Empty,
            // with its reference to Settings, compiled separately and only after that point.
            if (Root != null) Empty();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Empty()
        {
            // Confirms that Settings picked up this root. If Settings had been read earlier, Home
            // would point elsewhere and the delete below would hit the wrong folder.
            Assert.Equal(Path.Combine(Root, "instalacao"), Settings.Home);
            Launcher.Delete(Settings.Home);
            Directory.CreateDirectory(Settings.Versions);
        }
    }
}
