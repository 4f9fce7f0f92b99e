/*
 * Lists the launcher in the current user's Windows uninstall entries and, on request, hands
 * removal to a hidden PowerShell process that runs a script embedded in the assembly. Request
 * checks that the game is closed, asks whether to keep user data and starts the worker. The
 * unattended path is allowed only when Settings.TestRoot is set. StartWorker passes the launcher's
 * own process identity, the keep choice, the test root and the automatic flag through environment
 * variables.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalmeDex.Launcher
{
    internal static class Uninstall
    {
        /// <summary>
        /// CreateSubKey opens the key or creates it, so each call overwrites the same values. The
        /// uninstall command runs the launcher with --desinstalar, and NoModify and NoRepair are
        /// written as the integer 1.
        /// </summary>
        public static void Register()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Settings.RegistryPath))
            {
                key.SetValue("DisplayName", "GalmeDex");
                key.SetValue("Publisher", "GalmeDex");
                key.SetValue("InstallLocation", Settings.Home);
                key.SetValue("DisplayIcon", Settings.LauncherExe);
                key.SetValue("UninstallString", "\"" + Settings.LauncherExe + "\" --desinstalar");
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
        }

        // Retorna true se iniciou a rotina (a janela do iniciador deve fechar em seguida).
        public static bool Request(IWin32Window owner, bool automatic, bool keepData)
        {
            // Sem modo de teste, o argumento automático não existe para esta instalação.
            if (automatic && Settings.TestRoot == null)
            {
                return false;
            }
            // On the interactive path the keepData argument is ignored and replaced by the dialog
            // choice.
            if (!automatic)
            {
                if (Install.GameRunning())
                {
                    MessageBox.Show(owner, "Feche o GalmeDex antes de desinstalar.", "GalmeDex",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                var choice = Choose(owner);
                if (!choice.HasValue)
                {
                    return false;
                }
                keepData = choice.Value;
            }
            try
            {
                // True once the process has started. The worker then runs on its own, and its
                // outcome is not awaited.
                StartWorker(automatic, keepData);
                return true;
            }
            catch (Exception ex)
            {
                // Unattended runs report to standard error instead of showing a dialog.
                if (automatic)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                else
                {
                    MessageBox.Show(owner, "Não foi possível iniciar a desinstalação.\n" + ex.Message, "GalmeDex",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns null on cancel, true to keep data, false to purge. Keep is preselected, and
        /// focus starts on Cancel, so pressing Enter cancels rather than uninstalls.
        /// </summary>
        private static bool? Choose(IWin32Window owner)
        {
            using (var dialog = new Form())
            {
                dialog.Text = "Desinstalar GalmeDex";
                dialog.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = dialog.MinimizeBox = dialog.ShowInTaskbar = false;
                dialog.Font = new Font("Segoe UI", 10F);
                dialog.AutoSize = true;
                dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
                var keep = new RadioButton { Text = "Manter meus dados para reinstalar depois", AutoSize = true, Checked = true };
                var purge = new RadioButton { Text = "Apagar também meu progresso, opções e registros", AutoSize = true };
                var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
                var remove = new Button { Text = "Desinstalar", AutoSize = true, DialogResult = DialogResult.OK };
                var buttonsPanel = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
                buttonsPanel.Controls.AddRange(new Control[] { cancel, remove });
                panel.Controls.AddRange(new Control[] { new Label { AutoSize = true, Text = "O jogo, o iniciador e seu atalho serão removidos." },
                    keep, purge, buttonsPanel });
                dialog.Controls.Add(panel);
                dialog.CancelButton = cancel;
                dialog.Shown += (_, __) => cancel.Focus();
                // Closing the window counts as Cancel, which also gives null.
                return dialog.ShowDialog(owner) != DialogResult.OK ? (bool?)null : keep.Checked;
            }
        }

        /// <summary>
        /// -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        /// PowerShell is started by full path from the system directory, with the temp folder as
        /// its working directory, outside the installation.
        /// </summary>
        private static void StartWorker(bool automatic, bool keepData)
        {
            string script;
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Uninstall.ps1")))
            {
                script = reader.ReadToEnd();
            }
            var exe = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
            var arguments = "-NoProfile -NonInteractive -STA -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var info = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath() };
            using (var self = Process.GetCurrentProcess())
            {
                // The process id and the start time in UTC ticks together identify this launcher
                // instance, since an id alone can be reused by a later process.
                info.EnvironmentVariables["SPG_REMOVE_PID"] = self.Id.ToString(CultureInfo.InvariantCulture);
                info.EnvironmentVariables["SPG_REMOVE_START"] = self.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            }
            info.EnvironmentVariables["SPG_REMOVE_KEEP"] = keepData ? "1" : "0";
            info.EnvironmentVariables["SPG_REMOVE_TEST"] = Settings.TestRoot ?? "";
            info.EnvironmentVariables["SPG_REMOVE_AUTO"] = automatic ? "1" : "0";
            // Disposing releases only the handle, and the worker keeps running.
            using (Process.Start(info)) { }
        }
    }
}
