using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalmeDex.Launcher
{
    static class Install
    {
        // Two to four dotted numbers of up to four digits each; the version also names its folder.
        public static bool ValidVersion(string version)
        {
            // Digits and dots only, so a valid version cannot reach outside its folder when
            // combined into a path.
            return version != null && Regex.IsMatch(version, @"^\d{1,4}(\.\d{1,4}){1,3}$");
        }

        public static string ReadPointer(string name)
        {
            string p = Path.Combine(Settings.Home, name);
            if (!File.Exists(p)) return null;
            string v = File.ReadAllText(p).Trim();
            return ValidVersion(v) && IsComplete(v) ? v : null;
        }

        public static void WritePointer(string name, string version)
        {
            string p = Path.Combine(Settings.Home, name);
            string tmp = p + ".tmp";
            // The full text goes to a side file first, so the pointer is never left half-written.
            File.WriteAllText(tmp, version);
            // Replace, not delete+move: a file that disappears in between looks like no version at all.
            if (File.Exists(p)) File.Replace(tmp, p, null);
            else File.Move(tmp, p);
        }

        public static bool IsComplete(string version)
        {
            // `.pronto` marks a finished version folder.
            return ValidVersion(version) && File.Exists(Path.Combine(Settings.Versions, version, ".pronto"));
        }

        public static string GameExe(string version)
        {
            return Path.Combine(Settings.Versions, version, "GalmeDex", "Binaries", "Win64", "GalmeDex.exe");
        }

        // Dotted numbers compared part by part; a missing or non-numeric part counts as zero.
        public static int Compare(string a, string b)
        {
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            // Example: "1.10" beats "1.9" since 10 > 9, and "1.2" equals "1.2.0".
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int na = i < pa.Length ? ParseOr0(pa[i]) : 0;
                int nb = i < pb.Length ? ParseOr0(pb[i]) : 0;
                if (na != nb) return na.CompareTo(nb);
            }
            return 0;
        }
        static int ParseOr0(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        // Deletes every version folder that no pointer (atual, anterior, boa) still names.
        public static void Clean(Logger log)
        {
            try { CleanUnsafe(log); }
            catch (Exception e) { log.Write("limpeza: " + e.Message); }
        }

        static void CleanUnsafe(Logger log)
        {
            if (!Directory.Exists(Settings.Versions)) return;
            // Only pointers naming a valid, complete version survive ReadPointer, so a pointed-at
            // folder without `.pronto` is deleted too.
            var keep = new HashSet<string>(new[] { ReadPointer("atual.txt"), ReadPointer("anterior.txt"), ReadPointer("boa.txt") }
                .Where(v => v != null));
            foreach (string dir in Directory.GetDirectories(Settings.Versions))
            {
                string v = Path.GetFileName(dir);
                if (keep.Contains(v)) continue;
                // Each folder is tried on its own so one locked folder does not stop the rest.
                try { Directory.Delete(dir, true); log.Write("apagada " + v); }
                catch (Exception e) { log.Write("não apagou " + v + " (em uso?): " + e.Message); }
            }
        }

        // True when GalmeDex.exe is running out of one of the installed version folders.
        public static bool GameRunning()
        {
            // The trailing separator stops a sibling folder that merely shares the path prefix
            // from matching.
            string beneath = Settings.Versions + Path.DirectorySeparatorChar;
            foreach (Process p in Process.GetProcessesByName("GalmeDex"))
            using (p)
            {
                try
                {
                    // MainModule throws for processes that may not be inspected; those are skipped.
                    if (p.MainModule.FileName.StartsWith(beneath, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        // Empty unless the log was written since `since`.
        public static string GameLogText(string path, DateTime since)
        {
            try
            {
                // A log untouched since `since` belongs to an earlier run, so its errors are not
                // blamed on this one.
                if (!File.Exists(path) || File.GetLastWriteTime(path) < since) return "";
                // ReadWrite sharing allows reading while the game still writes the log.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(f))
                    return r.ReadToEnd();
            }
            catch (Exception) { return ""; }
        }

        public static string GameLogPath()
        {
            return Path.Combine(Settings.UserData, "Saved", "Logs", "GalmeDex.log");
        }

        public static bool OpenedWell(bool exitedEarly, int exitCode, string log, out string why)
        {
            bool fatal = log.Contains("Fatal error") || log.Contains("LogWindows: Error: === Critical error");
            bool quit = log.Contains("GEO_SAIDA pedida");
            // The player asked to close: the version opened, even if closing crashed.
            if (quit)
            {
                // && binds tighter than ||: the closing counts as crashed on a fatal log line, or
                // on an early nonzero exit.
                why = fatal || exitedEarly && exitCode != 0
                    ? "fechada pelo jogador; o fechamento caiu, mas a versão abriu"
                    : "fechada pelo jogador";
                return true;
            }
            if (fatal) { why = "registrou queda (Fatal error)"; return false; }
            if (exitedEarly && exitCode != 0) { why = "fechou em menos de " + Settings.OpenCheckSeconds + " s com código " + exitCode; return false; }
            // An early exit with code zero still counts as a good open.
            why = exitedEarly ? "fechou normalmente antes de " + Settings.OpenCheckSeconds + " s" : "abriu e seguiu aberta";
            return true;
        }

        // VC++ 2015-2022 x64 runtime presence, read from the registry.
        public static bool VcRuntimeInstalled()
        {
            string[] keys = { @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64",
                              @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64" };
            foreach (string k in keys)
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(k))
            {
                // Both registry views are checked; a missing "Installed" value reads as 0.
                if (key != null && Convert.ToInt32(key.GetValue("Installed", 0)) == 1) return true;
            }
            return false;
        }
    }
}
