/*
 * Picks one run mode from the command-line flags, testing them in a fixed order where the first
 * match wins. The exit-code check runs before anything else and takes no single-instance lock.
 * Every other mode runs while holding a named mutex, so a second launcher only restores the first
 * one's window and quits. Inside the lock, TLS 1.2 is forced and an optional local site override
 * is applied. Only then is uninstall, photos, a headless run or the interactive window chosen.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GalmeDex.Launcher
{
    static class Program
    {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [STAThread]
        static void Main()
        {
            // Reexamina o que a última execução registrou. Não abre janela nem conecta.
            int conferir = Array.IndexOf(Environment.GetCommandLineArgs(), "--conferir-saida");
            // Index 0 is the executable path, so a result above zero means the flag was passed as
            // a real argument; the same test is used for each flag below.
            if (conferir > 0)
            {
                string[] args = Environment.GetCommandLineArgs();
                long code;
                // Needs two values after the flag, so with the flag at index 1 args must have at
                // least 4 entries. Bad usage exits with 2, kept apart from the 0 and 1 check
                // results.
                if (conferir + 2 >= args.Length || !System.IO.File.Exists(args[conferir + 1]) || !long.TryParse(args[conferir + 2], out code))
                {
                    Console.WriteLine("erro: uso --conferir-saida <registro existente> <código de saída>");
                    Environment.ExitCode = 2;
                    return;
                }
                string why;
                bool ok = Install.OpenedWell(true, (int)code, System.IO.File.ReadAllText(args[conferir + 1]), out why);
                Console.WriteLine((ok ? "boa: " : "queda: ") + why);
                Environment.ExitCode = ok ? 0 : 1;
                return;
            }

            bool first;
            // The mutex is held until the using block ends, which is the whole run; first is false
            // when another process already owns it.
            using (new Mutex(true, Settings.MutexName, out first))
            {
                if (!first)
                {
                    BringOtherToFront();
                    return;
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                // `--site ADDRESS`: só vale o endereço local.
                string[] args = Environment.GetCommandLineArgs();
                int site = Array.IndexOf(args, "--site");
                Uri local;
                if (site > 0 && site + 1 < args.Length && Uri.TryCreate(args[site + 1], UriKind.Absolute, out local)
                    && local.Scheme == Uri.UriSchemeHttp && local.Host == "127.0.0.1")
                    Settings.Site = args[site + 1];

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (Array.IndexOf(args, "--desinstalar") > 0)
                {
                    bool automatic = Array.IndexOf(args, "--automatico") > 0;
                    // The third argument is true unless --apagar-dados is also passed.
                    Environment.ExitCode = Uninstall.Request(null, automatic,
                        Array.IndexOf(args, "--apagar-dados") < 0) ? 0 : 1;
                    return;
                }

                int fotos = Array.IndexOf(args, "--fotos");
                if (fotos > 0 && fotos + 1 < args.Length)
                {
                    LauncherForm.Photos(args[fotos + 1]);
                    return;
                }

                if (Array.IndexOf(args, "--automatico") > 0)
                {
                    int jogoArgs = Array.IndexOf(args, "--jogo-args");
                    var hidden = new LauncherForm(true, jogoArgs > 0 && jogoArgs + 1 < args.Length ? args[jogoArgs + 1] : "");
                    Environment.ExitCode = hidden.RunHeadless() ? 0 : 1;
                    return;
                }

                Application.Run(new LauncherForm(false, ""));
            }
        }

        static void BringOtherToFront()
        {
            var me = Process.GetCurrentProcess();
            foreach (var other in Process.GetProcessesByName(me.ProcessName))
            {
                if (other.Id != me.Id && other.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(other.MainWindowHandle, 9 /* SW_RESTORE */);
                    SetForegroundWindow(other.MainWindowHandle);
                }
            }
        }
    }
}
