/*
 * Appends timestamped lines to a log file under the home folder, creating that folder on each call
 * and swallowing any failure so logging can never throw. Alongside the logger sit plain data
 * holders for a version manifest and for a partially downloaded version.
 */
using System;
using System.IO;

namespace GalmeDex.Launcher
{
    class Logger
    {
        public void Write(string line)
        {
            try
            {
                Directory.CreateDirectory(Settings.Home);
                File.AppendAllText(Settings.Log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }

    // Contents of a version manifest.
    public class Manifest
    {
        public string versao { get; set; }
        public long tamanho { get; set; }
        public string sha256 { get; set; }
        public string url { get; set; }
        public int iniciador_minimo { get; set; }
        public System.Collections.Generic.List<string> novidades { get; set; }
    }

    // State of a partially downloaded version.
    public class PartialDownload
    {
        public string versao { get; set; }
        public string sha256 { get; set; }
        public string etag { get; set; }
    }
}
