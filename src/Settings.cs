/*
 * Holds the shared paths, names and limits. Setting SPG_TEST_ROOT moves the home and desktop
 * folders under that root. It also suffixes the mutex name and the uninstall registry key with the
 * root's folder name, so a test install stays apart from a real one.
 */
using System;
using System.Globalization;
using System.IO;

namespace GalmeDex.Launcher
{
    // Everything the install/uninstall/auto-update paths have in common.
    static class Settings
    {
        public const string AllowedHost = "downloads.example";

        public static string Site = "https://site.example/";
        public const string PageUrl = "https://site.example/";
        public const string VcRedistUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
        public const int TimeoutMs = 30000;
        public const int OpenCheckSeconds = 60;

        public const int LauncherVersion = 4;

        /// <summary>
        /// Static initializers run in textual order, so this must stay above Home, Desktop,
        /// MutexName and RegistryPath, which read it; placed below them, they would see null.
        /// </summary>
        public static readonly string TestRoot = GetTestRoot();

        public static readonly string Home = TestRoot == null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalmeDex")
            : Path.Combine(TestRoot, "instalacao");

        public static string LauncherExe { get { return Path.Combine(Home, "Jogar GalmeDex.exe"); } }
        public static string Versions { get { return Path.Combine(Home, "versoes"); } }
        public static string UserData { get { return Path.Combine(Home, "dados"); } }
        public static readonly string Desktop = TestRoot == null
            ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            : Path.Combine(TestRoot, "desktop");
        public static string DesktopShortcut { get { return Path.Combine(Desktop, "GalmeDex.lnk"); } }
        public static string Log { get { return Path.Combine(Home, "iniciador.log"); } }
        public static readonly string MutexName = "Local\\GalmeDexIniciador" + TestSuffix;
        public static readonly string RegistryPath =
            "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\GalmeDex" + TestSuffix;

        static string TestSuffix
        {
            // For a root of C:\t\run1 the suffix is ".run1"; with no root it is empty.
            get { return TestRoot == null ? "" : "." + Path.GetFileName(TestRoot); }
        }

        static string GetTestRoot()
        {
            string root = Environment.GetEnvironmentVariable("SPG_TEST_ROOT");
            // Unset or empty means a normal install; a relative value is resolved against the
            // current directory.
            return string.IsNullOrEmpty(root) ? null : Path.GetFullPath(root);
        }

        public static readonly CultureInfo Br = new CultureInfo("pt-BR");
    }
}
