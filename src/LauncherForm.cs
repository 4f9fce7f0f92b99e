/*
 * Runs a Windows Forms launcher that checks a remote manifest, downloads and verifies the game
 * zip, extracts it into a versioned folder and starts the game, falling back to older installed
 * versions when something fails. The constructor builds a fixed 480×300 layout, and Shown starts
 * Start on a background thread; the --automatico path calls Start directly through RunHeadless and
 * waits on a reset event. Start decides between playing the current version, reusing a complete
 * folder, or running Update, which chains Download, Verify and Extract. Every step reports through
 * SetState and SetButtons, which marshal onto the UI thread or, headless, write to the log and
 * drive the flow themselves. The shared fields stopDownload, inFlight and manifest coordinate the
 * worker threads with button clicks and window closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GalmeDex.Launcher
{
    /// <summary>
    /// Holds all launcher state on one form, so the background threads and the UI thread read and
    /// write the same fields; changes to the UI must go through Ui, SetState or SetButtons rather
    /// than touching controls from a worker.
    /// </summary>
    class LauncherForm : Form
    {
        /// <summary>
        /// Native per-window DPI query; ApplyScale wraps the call in a try, so a missing entry
        /// point just falls back to 96 DPI.
        /// </summary>
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
        /// <summary>
        /// Fixed palette shared by the live window and the static photo routine, which passes these
        /// same colors to SetState.
        /// </summary>
        static readonly Color Background =ColorTranslator.FromHtml("#0A0D12");
        static readonly Color Text1     = ColorTranslator.FromHtml("#F2F4F7");
        static readonly Color Text2     = ColorTranslator.FromHtml("#B4BCC8");
        static readonly Color Accent    = ColorTranslator.FromHtml("#FFC94A");
        static readonly Color Danger    = ColorTranslator.FromHtml("#FF8070");
        static readonly Color Good      = ColorTranslator.FromHtml("#5EDB7A");
        static readonly Color Track     = ColorTranslator.FromHtml("#232B37");

        /// <summary>
        /// One logger for the whole session; both headless state changes and errors from every
        /// thread end up here.
        /// </summary>
        readonly Logger log = new Logger();
        readonly Label installedLabel, status, detail, news, footer;
        readonly Panel bar;
        readonly Button primary, secondary;
        readonly LinkLabel details, uninstall;
        /// <summary>
        /// Fraction from 0 to 1 drawn by PaintBar; any negative value hides the bar entirely, and
        /// SetState passes -1 for states that have no progress.
        /// </summary>
        double progress = -1;
        Color statusColor;
        Action primaryAction, secondaryAction;
        Manifest manifest;
        /// <summary>
        /// Set by closing the window or by choosing to play the current version mid-download; the
        /// download loop checks it after every chunk and Update checks it after Download returns,
        /// so the partial file and its metadata stay on disk for resuming.
        /// </summary>
        volatile bool stopDownload;
        /// <summary>
        /// True in automatic test mode: Ui then never touches controls and SetButtons answers its
        /// own buttons.
        /// </summary>
        readonly bool headless;
        readonly string extraGameArgs;
        /// <summary>
        /// Signalled when the flow reaches a resting state; RunHeadless blocks on it, so every
        /// headless path that stops must set it or the test waits the full timeout.
        /// </summary>
        readonly ManualResetEvent finished = new ManualResetEvent(false);
        /// <summary>
        /// autoPlayed makes the headless run press Jogar only once; openedOk is set by the
        /// game-watch thread and is what RunHeadless reports as success.
        /// </summary>
        bool autoPlayed, openedOk;
        /// <summary>
        /// True while a download, verification or extraction is running; it keeps the headless run
        /// from finishing on the "play current" button shown during a download and hides the
        /// uninstall link, so every exit path out of Update and Extract clears it.
        /// </summary>
        volatile bool inFlight;
        /// <summary>
        /// Filled by FetchManifest when it returns null: "rede" when no HTTP answer came back,
        /// "resposta" when the site answered with an error or unusable JSON. Start uses it to
        /// choose the wording.
        /// </summary>
        string manifestProblem;
        /// <summary>
        /// Unscaled bounds captured once after layout, so every DPI change scales from these
        /// originals instead of compounding earlier rounding.
        /// </summary>
        readonly Dictionary<Control, Rectangle> baseBounds = new Dictionary<Control, Rectangle>();
        /// <summary>
        /// Last status text, used to skip repeated headless log lines and to record the state when
        /// the window closes.
        /// </summary>
        string lastLogged;

        public LauncherForm(bool headless, string extraGameArgs)
        {
            this.headless = headless;
            this.extraGameArgs = extraGameArgs;
            Text = "GalmeDex";
            AutoScaleMode = AutoScaleMode.None; // escala manual por DPI: estável nas trocas de monitor
            ClientSize = new Size(480, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Background;
            ForeColor = Text1;
            Font = new Font("Segoe UI", 10F);
            // KeyPreview lets the form-level KeyDown handler see Enter and Escape even while a
            // button or link has focus.
            KeyPreview = true;
            // The icon comes from the running executable; failure only leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            var title = MakeLabel("GalmeDex", new Font("Segoe UI Semibold", 18F), Text1, 20, 14, 440, 36);
            installedLabel = MakeLabel("", Font, Text2, 22, 50, 440, 20);
            status = MakeLabel("Procurando versão nova…", new Font("Segoe UI Semibold", 11F), Text1, 22, 84, 440, 24);
            bar = new Panel { Left = 22, Top = 114, Width = 436, Height = 10, BackColor = Background };
            bar.Paint += PaintBar;
            detail = MakeLabel("", Font, Text2, 22, 130, 440, 40);
            news = MakeLabel("", new Font("Segoe UI", 9F), Text2, 22, 180, 440, 46);
            primary = MakeButton(22, 236, 213, Accent, ColorTranslator.FromHtml("#161616"));
            secondary = MakeButton(245, 236, 213, Track, Text1);
            footer = MakeLabel("Iniciador versão " + Settings.LauncherVersion, new Font("Segoe UI", 8F), Text2, 22, 276, 200, 18);
            details = new LinkLabel { Text = "Detalhes", Left = 400, Top = 276, Width = 60, Height = 18,
                LinkColor = Text2, BackColor = Background, Font = new Font("Segoe UI", 8F) };
            details.LinkClicked += (s, e) => OpenFile(Settings.Log);
            uninstall = new LinkLabel { Text = "Desinstalar", Left = 299, Top = 276, Width = 91, Height = 18,
                LinkColor = Text2, BackColor = Background, Font = details.Font, Visible = false };
            uninstall.LinkClicked += (s, e) => RequestUninstall();
            title.AccessibleName = "GalmeDex";
            status.AccessibleName = "Estado";
            Controls.AddRange(new Control[] { title, installedLabel, status, bar, detail, news, primary, secondary, footer, details, uninstall });
            // Must run after AddRange and before any scaling, because ApplyScale always multiplies
            // these stored values.
            foreach (Control c in Controls) baseBounds[c] = c.Bounds;
            // Scaling waits for the handle because GetDpiForWindow needs a real window to report
            // the monitor's DPI.
            HandleCreated += (s, e) => ApplyScale();
            // The DpiChanged subscription lives in its own non-inlined method, so a runtime
            // without that event fails only when WatchDpi is compiled at this call, where the
            // TypeLoadException can be caught.
            try { WatchDpi(); } catch (TypeLoadException) { } // o Windows Forms do Mono não tem DpiChanged

            // Buttons call whatever action SetButtons last stored, so one pair of buttons serves
            // every state; a null action makes the click do nothing.
            primary.Click += (s, e) => { if (primaryAction != null) primaryAction(); };
            secondary.Click += (s, e) => { if (secondaryAction != null) secondaryAction(); };
            KeyDown += (s, e) =>
            {
                // Enter presses the primary button only when it is visible and enabled, so in
                // states with no buttons it does nothing; Escape always closes, and closing also
                // stops any download through FormClosing.
                if (e.KeyCode == Keys.Return && primary.Visible && primary.Enabled) primary.PerformClick();
                if (e.KeyCode == Keys.Escape) Close();
            };
            // Setting stopDownload here makes a running download loop return "pausado" on its next
            // chunk instead of writing more data.
            FormClosing += (sender, e) => { stopDownload = true; if (!photoMode) log.Write("janela fechando: motivo=" + e.CloseReason + " estado=\"" + (lastLogged ?? "") + "\""); };
            FormClosed += (sender, e) => { if (!photoMode) log.Write("janela fechada"); };
            // The check runs only once the window is visible, and it is skipped in photo mode so
            // staged screenshots are not overwritten by a real check.
            Shown += (s, e) => { if (!headless && !photoMode) new Thread(Start) { IsBackground = true }.Start(); };

            // Runs before the handle exists, which works because Ui calls the action directly
            // while no invoke is required.
            ShowInstalled();
            SetButtons(null, null, null, null);
        }

        /// <summary>
        /// NoInlining keeps the reference to DpiChanged out of the constructor's compiled body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WatchDpi() { DpiChanged += (s, e) => ApplyScale(); }

        /// <summary>
        /// Recomputes every control's bounds from baseBounds for the window's current DPI; for
        /// example 144 DPI gives a scale of 1.5 and a 720×450 client area.
        /// </summary>
        void ApplyScale()
        {
            uint dpi = 0;
            try { dpi = GetDpiForWindow(Handle); } catch (Exception) { }
            // Zero, from a failed or missing call, is treated as 96 DPI, meaning scale 1.
            float scale = (dpi > 0 ? dpi : 96) / 96f;
            // Rounds rather than truncates, so a 10 px bar at 1.25 scale becomes 13 px (12.5
            // rounded) instead of 12.
            Func<int, int> s = v => (int)Math.Round(v * scale);
            ClientSize = new Size(s(480), s(300));
            foreach (KeyValuePair<Control, Rectangle> kv in baseBounds)
                kv.Key.Bounds = new Rectangle(s(kv.Value.X), s(kv.Value.Y), s(kv.Value.Width), s(kv.Value.Height));
            bar.Invalidate();
        }

        /// <summary>
        /// Labels share the form background and ellipsize, so long version names or status texts
        /// are cut off with "…" instead of wrapping past their fixed height.
        /// </summary>
        Label MakeLabel(string text, Font font, Color color, int x, int y, int w, int h)
        {
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = Background,
                Left = x, Top = y, Width = w, Height = h, AutoEllipsis = true };
        }

        /// <summary>
        /// Buttons start hidden; only SetButtons shows them, after giving them a label.
        /// </summary>
        Button MakeButton(int x, int y, int w, Color back, Color fore)
        {
            var b = new Button { Left = x, Top = y, Width = w, Height = 34, BackColor = back, ForeColor = fore,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10F), Visible = false };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Draws the track and then the filled part over the full width; the Min clamp keeps a
        /// progress above 1 from drawing past the right edge.
        /// </summary>
        void PaintBar(object sender, PaintEventArgs e)
        {
            // A negative progress draws nothing, leaving the panel in the form's background color
            // so the bar looks absent.
            if (progress < 0) return;
            e.Graphics.FillRectangle(new SolidBrush(Track), 0, 0, bar.Width, bar.Height);
            e.Graphics.FillRectangle(new SolidBrush(Accent), 0, 0, (int)(bar.Width * Math.Min(1, progress)), bar.Height);
        }

        /// <summary>Modo de teste (--automatico): segue o caminho todo sozinho, sem interação.</summary>
        public bool RunHeadless()
        {
            // Runs Start synchronously on the calling thread; Start returns once it has shown a
            // state, and later steps such as the game-watch thread continue in the background
            // until they set finished.
            log.Write("--- teste automático");
            Start();
            // Times out after 90 minutes, which covers a slow full download, a verification and an
            // extraction.
            bool waited = finished.WaitOne(TimeSpan.FromMinutes(90));
            log.Write("--- fim do teste automático" + (waited ? "" : " (90 min sem estado final)") + (openedOk ? ", abriu bem" : ", sem abrir"));
            return waited && openedOk;
        }

        /// <summary>
        /// Releases a headless waiter and, with a window, closes it on the UI thread; it is the
        /// action behind every "Fechar" button and runs after the game has been watched.
        /// </summary>
        void Finish()
        {
            finished.Set();
            if (!headless) Ui(Close);
        }

        /// <summary>
        /// Runs an action on the UI thread. It is skipped headless or once the form is disposed,
        /// and BeginInvoke does not wait, so worker threads never block on the UI.
        /// </summary>
        void Ui(Action a)
        {
            if (headless || IsDisposed) return;
            // BeginInvoke can throw when the handle is gone during closing; the update is simply
            // dropped.
            if (InvokeRequired) { try { BeginInvoke(a); } catch (Exception) { } }
            else a();
        }

        /// <summary>
        /// Single entry point for the status line, the detail text and the progress bar, used from
        /// every thread.
        /// </summary>
        void SetState(string text, Color color, string more, double barProgress)
        {
            // Headless runs log a state only when it has no bar or its text changes, so the
            // download's four updates a second under the same title add no log lines.
            if (headless) { if (barProgress < 0 || text != lastLogged) log.Write("estado: " + text + (string.IsNullOrEmpty(more) ? "" : " | " + more.Replace("\n", " "))); }
            lastLogged = text;
            // statusColor and progress are written inside the UI action, so PaintBar on the UI
            // thread never sees a half-applied state.
            Ui(() => { status.Text = text; status.ForeColor = color; statusColor = color; detail.Text = more ?? ""; progress = barProgress; bar.Invalidate(); });
        }

        /// <summary>
        /// Sets both buttons' labels and actions together; a null label hides that button. Headless
        /// runs do not draw anything: the buttons decide whether the automatic run continues or
        /// ends.
        /// </summary>
        void SetButtons(string first, Action firstAction, string second, Action secondAction)
        {
            if (headless)
            {
                if (first != null || second != null) log.Write("botões: [" + (first ?? "") + "] [" + (second ?? "") + "]");
                // The first Jogar offered is taken automatically, which starts Play; any later set
                // of buttons, while nothing is in flight, counts as a final state and releases
                // RunHeadless.
                if (first == "Jogar" && !autoPlayed)
                {
                    autoPlayed = true;
                    firstAction();
                }
                else if (!inFlight && (first != null || second != null)) finished.Set();
                // Headless runs return before Ui, which would do nothing there anyway.
                return;
            }
            // Label, visibility and action change in one UI call, so a click cannot run an old
            // action under a new label.
            Ui(() =>
            {
                primary.Text = first ?? "";
                primary.Visible = first != null;
                primaryAction = firstAction;
                secondary.Text = second ?? "";
                secondary.Visible = second != null;
                secondaryAction = secondAction;
                // The uninstall link appears only in resting states and only once the launcher
                // copy exists in its own folder.
                uninstall.Visible = !inFlight && (first != null || second != null) && File.Exists(Settings.LauncherExe);
                if (primary.Visible) primary.Focus();
            });
        }

        /// <summary>
        /// Reads the current-version pointer on the calling thread and only sets the label on the
        /// UI thread.
        /// </summary>
        void ShowInstalled()
        {
            string current = Install.ReadPointer("atual.txt");
            Ui(() => installedLabel.Text = current == null ? "Nenhuma versão instalada ainda." : "Versão " + current + " instalada.");
        }

        /// <summary>
        /// Decimal megabytes, rounded and formatted with Settings.Br: 725,000,000 bytes shows as
        /// "725 MB".
        /// </summary>
        static string Mb(long bytes) { return Math.Round(bytes / 1000000.0).ToString("N0", Settings.Br) + " MB"; }
        /// <summary>
        /// Decimal gigabytes with one digit: 2,175,000,000 bytes shows as 2.2 in the format of
        /// Settings.Br.
        /// </summary>
        static string Gb(long bytes) { return (bytes / 1000000000.0).ToString("0.0", Settings.Br) + " GB"; }

        /// <summary>
        /// Main decision flow. It fetches the manifest, compares it with atual.txt and ends in
        /// exactly one resting state or hands over to Update. It runs on a background thread, or on
        /// the caller's thread when headless, and any exception drops into a catch that still
        /// offers the installed version.
        /// </summary>
        void Start()
        {
            try
            {
                // The folders must exist before cleanup and before InstallSelf, which may write
                // next to them.
                Directory.CreateDirectory(Settings.Versions);
                Directory.CreateDirectory(Settings.UserData);
                log.Write("iniciador " + Settings.LauncherVersion + " em " + Application.ExecutablePath);
                // Runs on every start; copying over itself is skipped, and a failure here is only
                // logged so the update check still happens.
                InstallSelf();
                // Sobras de uma extração interrompida não ficam ocupando o disco.
                foreach (string d in Directory.GetDirectories(Settings.Versions, "*.tmp"))
                    try { Directory.Delete(d, true); } catch (Exception) { }

                // A null result means there is no usable manifest, and manifestProblem explains
                // why.
                manifest = FetchManifest();
                string current = Install.ReadPointer("atual.txt");
                // Without a manifest the launcher never downloads. An installed version can still
                // be played, while a first run can only retry or close.
                if (manifest == null)
                {
                    bool network = manifestProblem == "rede";
                    if (current != null)
                    {
                        SetState(network ? "Sem internet agora." : "Não deu para conferir se há versão nova.", Text2,
                            "Você vai jogar a versão " + current + ", que já está aqui.", -1);
                        SetButtons("Jogar", () => Play(current), "Enviar defeitos (F6)", PackDefects);
                    }
                    else
                    {
                        SetState(network ? "Sem internet." : "O site do jogo respondeu algo estranho.", Danger,
                            network ? "Na primeira vez é preciso baixar o jogo. Confira a conexão e tente de novo." : "Tente de novo mais tarde ou peça ajuda a quem te passou o jogo.", -1);
                        SetButtons("Tentar de novo", Retry, "Fechar", Finish);
                    }
                    return;
                }
                // A manifest that requires a newer launcher stops the update but still lets an
                // installed version run.
                if (manifest.iniciador_minimo > Settings.LauncherVersion)
                {
                    SetState("Este iniciador está velho.", Danger, "Baixe o novo na página do jogo.", -1);
                    SetButtons("Abrir a página", () => OpenUrl("https://pagina-do-jogo.example/"),
                        current != null ? "Jogar a " + current : null, current != null ? (Action)(() => Play(current)) : null);
                    return;
                }
                // Equal versions mean there is nothing to download; old versions are cleaned in
                // the background so the buttons appear right away.
                if (current != null && Install.Compare(manifest.versao, current) == 0)
                {
                    SetState("Você já tem a versão mais nova (" + current + ").", Good, null, -1);
                    SetButtons("Jogar", () => Play(current), "Enviar defeitos (F6)", PackDefects);
                    new Thread(() => Install.Clean(log)) { IsBackground = true }.Start();
                    return;
                }
                // The news line goes up before the download or the pointer swap, so it is shown
                // during the whole update.
                ShowNews();
                // A complete folder for the manifest version can exist while atual.txt still names
                // an older one; only the pointers change, with the old current kept as
                // anterior.txt for OfferPrevious.
                if (Install.IsComplete(manifest.versao))
                {
                    // Já está aqui (instalação interrompida antes de trocar a atual):
                    // não baixa de novo, só troca a atual.
                    if (current != null) Install.WritePointer("anterior.txt", current);
                    Install.WritePointer("atual.txt", manifest.versao);
                    log.Write("a versão " + manifest.versao + " já estava instalada: só trocou a atual");
                    ShowInstalled();
                    SetState("Pronto. Versão " + manifest.versao + " instalada.", Good, null, -1);
                    SetButtons("Jogar", () => Play(manifest.versao), "Enviar defeitos (F6)", PackDefects);
                    return;
                }
                // Update runs on this same thread and blocks through download, verification and
                // extraction; its own errors end in their own states.
                Update(current);
            }
            catch (Exception e)
            {
                // Cleared first so SetButtons below treats this as a resting state, headless
                // included.
                inFlight = false;
                log.Write("erro: " + e);
                string current = Install.ReadPointer("atual.txt");
                SetState("Algo deu errado.", Danger, "Veja os detalhes abaixo." + (current != null ? " Você pode jogar a " + current + "." : ""), -1);
                SetButtons(current != null ? "Jogar a " + current : "Tentar de novo",
                    current != null ? (Action)(() => Play(current)) : Retry, "Fechar", Finish);
            }
        }

        /// <summary>
        /// Resets the stop flag left over from an earlier pause, clears the buttons so they cannot
        /// be clicked twice, and reruns the whole Start flow on a new background thread.
        /// </summary>
        void Retry()
        {
            stopDownload = false;
            SetButtons(null, null, null, null);
            SetState("Procurando versão nova…", Text1, null, -1);
            new Thread(Start) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shows up to three news items from the manifest joined by " · "; with none it leaves the
        /// label as it was.
        /// </summary>
        void ShowNews()
        {
            if (manifest.novidades == null || manifest.novidades.Count == 0) return;
            string n = "O que há de novo na " + manifest.versao + ": " + string.Join(" · ", manifest.novidades.Take(3));
            Ui(() => news.Text = n);
        }

        /// <summary>Copia o iniciador para a pasta dele, com atalho e desinstalador, na 1ª vez.</summary>
        void InstallSelf()
        {
            // Copies the running executable to Settings.LauncherExe, then registers uninstall and
            // creates a desktop shortcut only once; every failure is logged and swallowed.
            string target = Settings.LauncherExe;
            string self = Application.ExecutablePath;
            try
            {
                // Paths are compared case-insensitively after normalizing, so starting from the
                // installed copy never tries to overwrite the running file.
                if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    File.Copy(self, target, true);
                // O registro de desinstalação entra mesmo em teste: é no isolamento que se pode
                // exercitar a desinstalação sem mexer na instalação de verdade.
                if (headless && Settings.TestRoot == null) { log.Write("teste: iniciador copiado, integração com o Windows omitida"); return; }
                // Headless runs reach this point only when Settings.TestRoot is set, which gives
                // them uninstall data that does not touch the real installation.
                Uninstall.Register();
                // With no desktop folder there is nowhere to put the shortcut, so that step is
                // skipped.
                if (string.IsNullOrEmpty(Settings.Desktop)) return;
                if (Settings.TestRoot != null) Directory.CreateDirectory(Settings.Desktop);
                string lnk = Settings.DesktopShortcut;
                // An existing shortcut is left untouched, so it is created only on the first run
                // and never rewritten.
                if (File.Exists(lnk)) return;
                // The shortcut is created through the WScript.Shell COM object by late binding, so
                // the project needs no interop reference; it points at the installed copy, not at
                // the running file.
                Type shell = Type.GetTypeFromProgID("WScript.Shell");
                object wsh = Activator.CreateInstance(shell);
                object shortcut = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { lnk });
                Type st = shortcut.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Settings.Home });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "GalmeDex" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                log.Write("instalado em " + target + " com atalho na Área de Trabalho");
            }
            catch (Exception e) { log.Write("não instalou o iniciador/atalho: " + e.Message); }
        }

        /// <summary>Busca o "versao.json" do site (ou versao-teste.json, quando o canal.txt local
        /// diz "teste").</summary>
        Manifest FetchManifest()
        {
            // A canal.txt holding exactly "teste" after trimming selects the test manifest; a
            // missing file or any other text uses the normal one.
            string channel = File.Exists(Path.Combine(Settings.Home, "canal.txt"))
                ? File.ReadAllText(Path.Combine(Settings.Home, "canal.txt")).Trim() : "";
            string file = channel == "teste" ? "versao-teste.json" : "versao.json";
            try
            {
                // The tick-count query string makes each request URL unique, so caches between the
                // player and the site cannot return an old manifest.
                var req = (HttpWebRequest)WebRequest.Create(Settings.Site + file + "?t=" + DateTime.UtcNow.Ticks);
                req.Timeout = Settings.TimeoutMs; req.ReadWriteTimeout = Settings.TimeoutMs;
                req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // The response is read as UTF-8 and deserialized in one piece; a parse failure
                // counts as a bad answer, not a network problem.
                using (var resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    Manifest m;
                    try { m = new JavaScriptSerializer().Deserialize<Manifest>(reader.ReadToEnd()); }
                    catch (Exception e) { manifestProblem = "resposta"; log.Write(file + " ilegível: " + e.Message); return null; }
                    // O site entrega JSON qualquer na mão do jogador: só admite o formato esperado.
                    string problem = null;
                    Uri zip;
                    // Checks run in order and only the first failure is recorded: a valid version,
                    // a positive size, a 64-hex-digit SHA-256, an absolute https URL, and finally
                    // the exact expected host.
                    if (m == null || !Install.ValidVersion(m.versao)) problem = "versão inválida";
                    else if (m.tamanho <= 0 || m.sha256 == null || !Regex.IsMatch(m.sha256, "^[0-9a-fA-F]{64}$")) problem = "tamanho ou sha256 inválido";
                    else if (!Uri.TryCreate(m.url, UriKind.Absolute, out zip) || zip.Scheme != Uri.UriSchemeHttps) problem = "endereço do zip sem https";
                    else if (!string.Equals(zip.Host, "arquivos-do-jogo.example", StringComparison.OrdinalIgnoreCase)) problem = "endereço do zip fora do projeto: " + zip.Host;
                    // Any rejected field means no manifest at all, so nothing from a bad file
                    // reaches Download or Extract.
                    if (problem != null) { manifestProblem = "resposta"; log.Write(file + " recusado: " + problem); return null; }
                    log.Write("site: versão " + m.versao + ", " + m.tamanho + " bytes (canal " + (channel == "" ? "normal" : channel) + ")");
                    return m;
                }
            }
            catch (Exception e)
            {
                // A WebException that carries an HTTP response means the server answered, for
                // example with an error status, so it is counted as "resposta"; timeouts, DNS
                // failures and everything else count as "rede".
                manifestProblem = e is WebException && ((WebException)e).Response is HttpWebResponse ? "resposta" : "rede";
                log.Write("sem o " + file + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks free space, then loops over download and verification with retries, and extracts
        /// only after a verified zip. Every exit that does not continue to Extract leaves the
        /// player with a resting state.
        /// </summary>
        void Update(string current)
        {
            string keepLabel = current != null ? "Jogar a " + current + " agora" : null;
            // Playing during the download sets stopDownload first, so the loop pauses cleanly and
            // the partial zip remains for the next run.
            Action keepAction = current != null ? (Action)(() => { stopDownload = true; Play(current); }) : null;
            // For example, a 725 MB zip requires 2.175 GB free on the drive that holds
            // Settings.Home.
            long freeNeeded = manifest.tamanho * 3; // zip + pasta sem o zip passageiro + margem
            var drive = new DriveInfo(Path.GetPathRoot(Settings.Home));
            // The space check covers only the drive of Settings.Home, and drive.Name loses its
            // backslash and colon, so "C:\" is shown as "C".
            if (drive.AvailableFreeSpace < freeNeeded)
            {
                SetState("Falta espaço no disco " + drive.Name.TrimEnd('\\', ':') + ".", Danger,
                    "Faltam cerca de " + Gb(freeNeeded - drive.AvailableFreeSpace) + " (precisa de " + Gb(freeNeeded) + ", tem " + Gb(drive.AvailableFreeSpace) + "). Libere espaço e tente de novo.", -1);
                SetButtons(current != null ? "Jogar a " + current : "Tentar de novo",
                    current != null ? (Action)(() => Play(current)) : Retry, "Fechar", Finish);
                return;
            }
            // From here until a resting state, the headless run must not end and the uninstall
            // link stays hidden.
            inFlight = true;
            // Only the "play current" button is offered; with no installed version both buttons
            // are null, which leaves none visible.
            SetButtons(keepLabel, keepAction, null, null); // sem fechar: dá para jogar a atual enquanto baixa
            string zip = Path.Combine(Settings.Home, "baixando.zip");
            // Attempts: a first "defeito" deletes the zip and downloads once more; "revogado"
            // stops at once; other errors wait 10 s and retry while attempt is below 4, so there
            // are up to four downloads before giving up.
            for (int attempt = 1; ; attempt++)
            {
                string error = Download(zip);
                // A pause returns without a new state; the caller that set the flag, either the
                // closing window or Play, decides what happens next.
                if (stopDownload) return;
                // Buttons are cleared during verification because the zip is being read and "play
                // current" would no longer stop anything.
                if (error == null) { SetButtons(null, null, null, null); error = Verify(zip); }
                if (error == null) break;
                log.Write("tentativa " + attempt + ": " + error);
                // The progress value 0 keeps an empty bar visible while the file is fetched again
                // from the start.
                if (error == "defeito" && attempt == 1) { SetState("O arquivo chegou com defeito. Baixando de novo…", Danger, null, 0); TryDelete(zip); }
                else if (error == "revogado")
                {
                    inFlight = false;
                    SetState("O endereço do jogo mudou.", Danger, "Peça a página nova a quem te mandou o jogo.", -1);
                    SetButtons(current != null ? "Jogar a " + current : "Fechar", current != null ? (Action)(() => Play(current)) : Finish, null, null);
                    return;
                }
                else if (attempt < 4 && error != "defeito")
                {
                    // Até 3 novas tentativas, com 10 s de espera antes de cada uma.
                    for (int s = 10; s > 0 && !stopDownload; s--)
                    {
                        SetState("O download parou. Tentando de novo em " + s + " s…", Text2, null, -1);
                        Thread.Sleep(1000);
                    }
                    if (stopDownload) return;
                }
                else
                {
                    // Giving up offers either the installed version plus a retry, or a retry plus
                    // close when nothing is installed.
                    inFlight = false;
                    SetState("Não deu para baixar agora.", Danger,
                        current != null ? "Você pode jogar a " + current + " ou tentar de novo." : "Confira a conexão e tente de novo.", -1);
                    SetButtons(current != null ? "Jogar a " + current : "Tentar de novo",
                        current != null ? (Action)(() => Play(current)) : Retry, current != null ? "Tentar de novo" : "Fechar", current != null ? (Action)Retry : Finish);
                    return;
                }
            }
            Extract(zip, current);
        }

        /// <summary>Baixa pedaço a pedaço. Volta null se terminou, "pausado" se o jogador fechou a
        /// janela, ou "revogado" se o site não quer mais.</summary>
        string Download(string zip)
        {
            // baixando.json stores the version, hash and ETag that the partial zip belongs to; a
            // resume is attempted only when all three still apply.
            string meta = Path.Combine(Settings.Home, "baixando.json");
            var serializer = new JavaScriptSerializer();
            PartialDownload p = null;
            try { if (File.Exists(meta)) p = serializer.Deserialize<PartialDownload>(File.ReadAllText(meta)); } catch (Exception) { }
            long got = File.Exists(zip) ? new FileInfo(zip).Length : 0;
            // Pedaço só serve para o mesmo total: se a versão mudou, começa de novo.
            if (p == null || p.versao != manifest.versao || p.sha256 != manifest.sha256) { got = 0; p = null; }
            // A zip already as large as the manifest size skips the network and goes straight to
            // Verify, which rejects it if it is larger.
            if (got >= manifest.tamanho) return null; // já inteiro: só verificar

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(manifest.url);
                req.Timeout = Settings.TimeoutMs; req.ReadWriteTimeout = Settings.TimeoutMs;
                // The range request is sent with If-Match on the stored ETag, so the server sends
                // the rest only if the file has not changed; without an ETag the download restarts
                // from zero.
                if (got > 0 && p != null && p.etag != null) { req.AddRange(got); req.Headers[HttpRequestHeader.IfMatch] = p.etag; }
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
                    // Any status other than 206 means the body starts at byte 0, and
                    // FileMode.Create below truncates the old partial file.
                    if (!partial) got = 0; // o site ignorou o pedido: veio tudo, do começo
                    // The metadata is written before any body bytes, so a zip interrupted at any
                    // point already has the ETag needed to resume it.
                    File.WriteAllText(meta, serializer.Serialize(new PartialDownload { versao = manifest.versao, sha256 = manifest.sha256, etag = resp.Headers[HttpResponseHeader.ETag] }));
                    if (partial) SetState("Continuando o download de onde parou (" + Mb(got) + " de " + Mb(manifest.tamanho) + ").", Text1, null, (double)got / manifest.tamanho);
                    log.Write((partial ? "retomando de " : "baixando do começo, ") + got + " bytes");
                    using (var src = resp.GetResponseStream())
                    using (var dst = new FileStream(zip, partial ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[65536];
                        var clock = Stopwatch.StartNew();
                        // Bytes received since the last report, used to measure speed over each
                        // window of at least 250 ms.
                        long sinceReport = 0;
                        double speed = 0;
                        TimeSpan reported = clock.Elapsed;
                        int read;
                        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The check comes before writing, so the chunk just read is discarded;
                            // the file on disk still matches got for the next resume.
                            if (stopDownload) { log.Write("download pausado em " + got + " bytes"); return "pausado"; }
                            dst.Write(buffer, 0, read);
                            got += read; sinceReport += read;
                            TimeSpan now = clock.Elapsed;
                            // The UI is refreshed at most four times a second instead of on every
                            // 64 KB chunk.
                            if ((now - reported).TotalMilliseconds >= 250)
                            {
                                double instant = sinceReport / (now - reported).TotalSeconds;
                                // Exponential smoothing with weight 0.05: at 4 MB/s, one 8 MB/s
                                // window moves the shown speed only to 4.2 MB/s.
                                speed = speed == 0 ? instant : speed * 0.95 + instant * 0.05; // suaviza o pulo
                                sinceReport = 0; reported = now;
                                // Nos primeiros 3 s a velocidade ainda não diz nada.
                                string eta = clock.Elapsed.TotalSeconds < 3 || speed <= 0 ? "calculando…"
                                           : "faltam " + Remaining((manifest.tamanho - got) / speed);
                                SetState("Baixando a versão " + manifest.versao, Text1,
                                    Mb(got) + " de " + Mb(manifest.tamanho) + " · " + (speed / 1e6).ToString("0.0", Settings.Br) + " MB/s · " + eta + "\nPode fechar: na próxima vez o download continua de onde parou.", (double)got / manifest.tamanho);
                            }
                        }
                    }
                }
                // A stream that ends early returns "cortado em N", which Update treats as a
                // retryable error; resuming then continues from N.
                return got >= manifest.tamanho ? null : "cortado em " + got;
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                // 403 is read as the file being withdrawn, which Update reports without retrying.
                if (r != null && r.StatusCode == HttpStatusCode.Forbidden) return "revogado";
                // 412 (ETag changed) or 416 (range past the end) means the partial file no longer
                // matches the site; both files are deleted so the retry starts clean.
                if (r != null && (r.StatusCode == HttpStatusCode.PreconditionFailed || r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable))
                {
                    TryDelete(zip); TryDelete(meta); return "arquivo mudou no site";
                }
                // Any other web failure, including a timeout, is retried by Update, and the next
                // attempt resumes from what is on disk.
                return e.Status + ": " + e.Message; // rede caiu: tenta de novo, retoma do que ficou
            }
            catch (IOException e) { return "disco: " + e.Message; }
        }

        /// <summary>
        /// Formats an estimate: under 60 s gives "menos de 1 min"; 150 s gives 3 min (rounded up);
        /// 3700 s gives 1 h and 2 min.
        /// </summary>
        static string Remaining(double seconds)
        {
            if (seconds < 60) return "menos de 1 min";
            // Minutes are rounded up, so the estimate never shows less than the remaining time.
            if (seconds < 3600) return Math.Ceiling(seconds / 60) + " min";
            // Hours are rounded down and the leftover seconds converted to minutes rounded up.
            return Math.Floor(seconds / 3600) + " h " + Math.Ceiling((seconds % 3600) / 60) + " min";
        }

        /// <summary>Confere tamanho e SHA-256. Volta null se está certo; "defeito" se não está.</summary>
        string Verify(string zip)
        {
            var file = new FileInfo(zip);
            // A size mismatch fails before any hashing, so a truncated or oversized file costs no
            // read time.
            if (!file.Exists || file.Length != manifest.tamanho) return "defeito";
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(zip))
            {
                byte[] buffer = new byte[1048576];
                long total = 0;
                int read;
                while ((read = f.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The hash is built incrementally in 1 MiB blocks, so the whole zip is never
                    // held in memory.
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    total += read;
                    // With full 1 MiB reads this is true only when total reaches a multiple of 64
                    // MiB, so the bar updates about once every 64 reads.
                    if (total % (64L * 1048576) < 1048576) SetState("Conferindo o arquivo…", Text1, null, (double)total / file.Length);
                }
                // An empty final block closes the hash after all data has already gone through
                // TransformBlock.
                sha.TransformFinalBlock(buffer, 0, 0);
                string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                return got == manifest.sha256.ToLowerInvariant() ? null : "defeito";
            }
        }

        /// <summary>Extrai para uma pasta provisória, confere e só então troca o apontador.</summary>
        void Extract(string zip, string current)
        {
            // Files go into "<version>.tmp" first, and only a fully extracted and checked tree is
            // renamed to the real version folder; Start deletes any *.tmp folder left behind.
            string dest = Path.Combine(Settings.Versions, manifest.versao);
            string tmp = dest + ".tmp";
            try
            {
                // A leftover temporary folder from the same version is removed so old files cannot
                // mix with the new ones.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                using (var archive = ZipFile.OpenRead(zip))
                {
                    int done = 0, total = archive.Entries.Count;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Nunca confia no caminho que o zip traz: segura dentro da pasta, sem truques.
                        string full = Path.GetFullPath(Path.Combine(tmp, entry.FullName));
                        // For example, with tmp at C:\v\1.0.tmp, an entry "../x" resolves to
                        // C:\v\x, which lacks the prefix and aborts the whole extraction.
                        if (!full.StartsWith(Path.GetFullPath(tmp) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("caminho fora da pasta: " + entry.FullName);
                        // Entry names ending in "/" are directory entries: the folder is created
                        // and nothing is extracted or counted.
                        if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(full);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(full));
                            entry.ExtractToFile(full, true);
                            done++;
                            SetState("Instalando… " + 100 * done / total + " %", Text1, null, (double)done / total);
                        }
                    }
                }
                // The tree must contain this exact executable path before it replaces anything, so
                // a zip with the wrong layout never becomes current.
                if (!File.Exists(Path.Combine(tmp, "GalmeDex", "Binaries", "Win64", "GalmeDex.exe")))
                    throw new InvalidDataException("o zip não tem o jogo (GalmeDex\\Binaries\\Win64\\GalmeDex.exe)");
                // An existing folder with the same version is deleted, because the move cannot
                // replace a directory.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.Move(tmp, dest);
                // The marker is written only after the exe check and the move both succeed, so its
                // presence means the folder holds a finished extraction.
                File.WriteAllText(Path.Combine(dest, ".pronto"), DateTime.Now.ToString("s"));
                // The old version is kept as anterior.txt before atual.txt changes, which is what
                // lets OfferPrevious return to it.
                if (current != null && current != manifest.versao) Install.WritePointer("anterior.txt", current);
                Install.WritePointer("atual.txt", manifest.versao);
                TryDelete(zip);
                TryDelete(Path.Combine(Settings.Home, "baixando.json"));
                log.Write("instalada " + manifest.versao);
                ShowInstalled();
                // Cleared before the final buttons so headless SetButtons sees a resting state and
                // auto-plays.
                inFlight = false;
                SetState("Pronto. Versão " + manifest.versao + " instalada.", Good, null, -1);
                SetButtons("Jogar", () => Play(manifest.versao), "Enviar defeitos (F6)", PackDefects);
            }
            catch (Exception e)
            {
                inFlight = false;
                log.Write("extração: " + e);
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch (Exception) { }
                // The low 16 bits of HResult hold the Win32 error code, which is compared here to
                // choose the wording about disk space.
                bool noSpace = e is IOException && (e.HResult & 0xFFFF) == 0x70; // ERROR_DISK_FULL
                SetState(noSpace ? "Falta espaço no disco para instalar." : "Não deu para instalar.", Danger,
                    current != null ? "Você pode jogar a " + current + "." : "Tente de novo.", -1);
                SetButtons(current != null ? "Jogar a " + current : "Tentar de novo",
                    current != null ? (Action)(() => Play(current)) : Retry, "Fechar", Finish);
            }
        }

        /// <summary>
        /// Refuses to start a second copy, requires the Visual C++ runtime, starts the game with a
        /// fixed user folder and then watches it on a background thread to decide whether that
        /// version opened well.
        /// </summary>
        void Play(string version)
        {
            // A running game shows only a close button, so a headless run ends here without
            // starting anything.
            if (Install.GameRunning())
            {
                // O jogo já está aberto: não abre uma segunda cópia.
                SetState("O GalmeDex está aberto.", Text2, "Feche o jogo para abrir de novo.", -1);
                SetButtons("Fechar", Finish, null, null);
                return;
            }
            // The second button calls Play again with the same version, so the runtime check is
            // repeated rather than assumed.
            if (!Install.VcRuntimeInstalled())
            {
                SetState("Falta um componente da Microsoft.", Danger,
                    "O jogo precisa do Visual C++. Instale pelo botão abaixo (o Windows pede permissão só para ele) e depois clique em \"Já instalei, jogar\".", -1);
                SetButtons("Baixar o componente", () => OpenUrl(Settings.VcRedistUrl),
                    "Já instalei, jogar", () => Play(version));
                return;
            }
            // The game always receives the shared Settings.UserData folder through -userdir, so
            // saves are kept across versions; extra launcher arguments are appended unchanged.
            string exe = Install.GameExe(version);
            string args = "GalmeDex -userdir=\"" + Settings.UserData + "\"" + (string.IsNullOrEmpty(extraGameArgs) ? "" : " " + extraGameArgs);
            log.Write("abrindo " + version + ": " + exe + " " + args);
            SetState("Abrindo o jogo…", Text1, "A primeira abertura de cada versão demora mais.", -1);
            SetButtons(null, null, null, null);
            Process game;
            // UseShellExecute is false so the exe runs directly with the given arguments; the
            // working directory is the exe's own folder.
            try { game = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false }); }
            catch (Exception e) { log.Write("não abriu: " + e.Message); OfferPrevious(version); return; }
            // The launch time limits the game log read to lines written after this start.
            DateTime opened = DateTime.Now;
            new Thread(() =>
            {
                try
                {
                    // Waits up to Settings.OpenCheckSeconds; an exit within that window passes its
                    // exit code, otherwise 0 is passed together with exited = false.
                    bool exited = game.WaitForExit(Settings.OpenCheckSeconds * 1000);
                    string why;
                    // Install.OpenedWell judges the exit state and the log text and fills why with
                    // the reason that is logged.
                    if (!Install.OpenedWell(exited, exited ? game.ExitCode : 0, Install.GameLogText(Install.GameLogPath(), opened), out why))
                    {
                        log.Write("a versão " + version + " " + why);
                        OfferPrevious(version);
                        return;
                    }
                    else
                    {
                        // Only a version that opened well is written to boa.txt, which
                        // OfferPrevious tries first.
                        Install.WritePointer("boa.txt", version);
                        openedOk = true;
                        log.Write("a versão " + version + " abriu bem (" + why + ")");
                        Install.Clean(log);
                    }
                }
                catch (Exception e) { log.Write("depois de abrir: " + e.Message); }
                // Reached after a good open or an exception while watching, but not after a failed
                // open, where the window stays to offer another version.
                Finish();
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Offers the last good version, or failing that the previous one, as long as it differs
        /// from the version that failed; with neither, only the report button remains.
        /// </summary>
        void OfferPrevious(string failed)
        {
            // Order matters: boa.txt is checked before anterior.txt, and null entries or the
            // failed version itself are skipped.
            string previous = new[] { Install.ReadPointer("boa.txt"), Install.ReadPointer("anterior.txt") }
                .FirstOrDefault(v => v != null && v != failed);
            SetState("A versão " + failed + " não abriu.", Danger,
                previous != null ? "Quer jogar a " + previous + "?" : "Envie os defeitos (F6) para a equipe do jogo.", -1);
            SetButtons(previous != null ? "Jogar a " + previous : null, previous != null ? (Action)(() => Play(previous)) : null,
                "Enviar defeitos (F6)", PackDefects);
        }

        /// <summary>
        /// sending blocks a second package while one is being built or sent; it is cleared in the
        /// worker's finally.
        /// </summary>
        bool sending, defectsSent;

        /// <summary>Empacota os defeitos, envia e mostra o código do envio — ele é o que amarra o
        /// que o jogador escreve no questionário do site à lista de defeitos.</summary>
        void PackDefects()
        {
            // Guards against double clicks and the Retry button being pressed while a send is
            // running.
            if (sending) return;
            // Windowed runs must accept the consent dialog before any data is gathered; headless
            // runs skip the dialog.
            if (!headless && !AskDefectConsent()) { log.Write("defeitos: envio cancelado no consentimento"); return; }
            sending = true;
            SetState("Juntando os defeitos…", Text1, null, -1);
            SetButtons(null, null, null, null);
            // The version is read once on the UI thread and reused for the URL and the "Jogar"
            // button, even if atual.txt changes later.
            string version = Install.ReadPointer("atual.txt");
            new Thread(() =>
            {
                try
                {
                    // Builds the package from the user-data folder and the launcher log; its code,
                    // counts and zip size are logged.
                    DefectPack.Package package = DefectPack.Build(Settings.UserData, Settings.Log, version, Settings.LauncherVersion);
                    log.Write("defeitos: pacote " + package.Code + " com " + package.Files + " arquivos, " + package.Photos + " fotos, " + package.Zip.Length + " bytes");
                    SetState("Enviando os defeitos…", Text1, "Se fechar esta janela agora, o envio para.", -1);
                    // DefectPack.Send returns null on success, or a category: "rede" for no
                    // connection, others are turned into text by RefusalText.
                    string refused = DefectPack.Send(package);
                    if (refused == null)
                    {
                        log.Write("defeitos: enviado " + package.Code);
                        defectsSent = true;
                        // The clipboard is set through Ui because the clipboard must be used from
                        // the UI thread; a failure there does not affect the send.
                        Ui(() => { try { Clipboard.SetText(package.Code); } catch (Exception) { } });
                        SetState("Enviado. Seu código é " + package.Code, Good,
                            "Já copiado. Cole no questionário do site para ligar suas respostas a este envio.", -1);
                        // The form URL carries the version and the code, escaping the version so
                        // any characters in it stay inside the query.
                        SetButtons("Abrir o questionário", () => OpenUrl(
                            "https://pagina-do-jogo.example/?v=" + Uri.EscapeDataString(version ?? "") + "&cod=" + package.Code + "#questionario"),
                            "Jogar", () => { if (version != null) Play(version); });
                    }
                    else
                    {
                        log.Write("defeitos: recusado " + refused);
                        SetState(refused == "rede" ? "Sem internet: os defeitos não foram enviados." : "O site do jogo não aceitou o envio.", Danger,
                            refused == "rede" ? "Confira a conexão e tente de novo." : RefusalText(refused), -1);
                        SetButtons("Tentar de novo", PackDefects, "Jogar", () => { if (version != null) Play(version); });
                    }
                }
                catch (Exception e)
                {
                    log.Write("enviar defeitos: " + e.GetType().Name);
                    SetState("Não deu para juntar os defeitos.", Danger, "Tente de novo; se repetir, avise a equipe.", -1);
                    SetButtons("Tentar de novo", PackDefects, null, null);
                }
                finally
                {
                    // Runs on every path; headless runs end here whatever the outcome, because the
                    // SetButtons above are not "Jogar".
                    sending = false;
                    if (headless) finished.Set();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>O que o jogador vê quando o site recusou o pacote.</summary>
        static string RefusalText(string category)
        {
            // Known categories get a fixed sentence; any other value is shown in parentheses so it
            // can be quoted in a report.
            switch (category)
            {
                case "limite": return "Muitos envios seguidos. Tente de novo mais tarde.";
                case "tamanho": return "O pacote passou do tamanho máximo.";
                case "fechado": return "O envio está fechado por enquanto. Tente mais tarde.";
                default: return "Tente de novo mais tarde; se repetir, avise a equipe (" + category + ").";
            }
        }

        /// <summary>Confirmação: só depois de ler e aceitar é que os defeitos saem.</summary>
        bool AskDefectConsent()
        {
            // The dialog is modal over the launcher and disposed after use; only the Enviar button
            // returns OK.
            using (Form dialog = ConsentDialog()) return dialog.ShowDialog(this) == DialogResult.OK;
        }

        /// <summary>Monta a janela que pede o consentimento para enviar os defeitos.</summary>
        static Form ConsentDialog()
        {
            // Builds the dialog without showing it, so the photo routine can render the same form
            // off screen.
            var dialog = new Form { Text = "Enviar os defeitos", StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                Font = new Font("Segoe UI", 10F), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var layout = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
            layout.Controls.Add(new Label { AutoSize = true, Text = "Enviar os defeitos para a equipe do jogo?",
                Font = new Font("Segoe UI Semibold", 11F), Margin = new Padding(0, 0, 0, 8) });
            foreach (string line in new[] {
                "Serve só para achar e consertar defeitos do GalmeDex.",
                "Vai para um armazenamento privado da Vetorial Ltda, no Azure.",
                "Vai: defeitos do F6 e fotos, turnos, trajetos no jogo e registros,",
                "com o modelo do processador, da placa de vídeo e a memória.",
                "Não vai: nome, e-mail, nome do Windows e do PC, nem outro arquivo.",
                "Fica guardado cerca de 3 meses, só para a equipe, e depois é apagado.",
                "Quem cuida dos dados: Vetorial Ltda. Para apagar antes, mande o",
                "código do envio para contato@vetorial.example.",
                "Guarde o código que aparece no fim do envio." })
                layout.Controls.Add(new Label { AutoSize = true, Text = line });
            // Both buttons set DialogResult, so clicking either closes a modal ShowDialog with
            // that result.
            var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
            var send = new Button { Text = "Enviar", AutoSize = true, DialogResult = DialogResult.OK };
            var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            buttons.Controls.AddRange(new Control[] { cancel, send });
            layout.Controls.Add(buttons);
            dialog.Controls.Add(layout);
            // CancelButton makes Escape return Cancel as well.
            dialog.CancelButton = cancel;
            // O foco começa no Cancelar: um Enter não envia sem querer.
            dialog.Shown += (sender, e) => cancel.Focus();
            return dialog;
        }

        /// <summary>
        /// The uninstall flow is delegated to Uninstall.Request; when it returns true the launcher
        /// finishes and closes.
        /// </summary>
        void RequestUninstall() { if (Uninstall.Request(this, false, true)) Finish(); }

        /// <summary>Fotos de estado da janela: uma por estado, sem rede, salvas em PNG por meio de
        /// DrawToBitmap.</summary>
        public static void Photos(string folder)
        {
            // Renders each window state to a PNG using the real SetState and SetButtons with
            // do-nothing actions, so the shots use the same layout and colors as live runs.
            Directory.CreateDirectory(folder);
            var f = new LauncherForm(false, "") { StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000), ShowInTaskbar = false };
            // Must be set before Show: the Shown handler checks it and would otherwise start a
            // real check, and it also makes the window appear without taking focus.
            f.photoMode = true; // nada de "Procurando versão nova…" entrando depois da foto
            f.Show();
            // Lets the window create its handle and paint before the first shot.
            Application.DoEvents();
            Action noop = () => { };
            // Each entry is the file name, the installed-version label, the news line and the
            // action that sets the state.
            var shots = new List<Tuple<string, string, string, Action>> {
                Tuple.Create<string,string,string,Action>("01_verificando", "Versão 0.7.62 instalada.", "",
                    () => { f.SetState("Procurando versão nova…", Text1, null, -1); f.SetButtons(null, null, null, null); }),
                Tuple.Create<string,string,string,Action>("02_atualizada", "Versão 0.7.62 instalada.", "",
                    () => { f.SetState("Você já tem a versão mais nova (0.7.62).", Good, null, -1); f.SetButtons("Jogar", noop, "Enviar defeitos (F6)", noop); }),
                Tuple.Create<string,string,string,Action>("03_primeiro_download", "Nenhuma versão instalada ainda.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("Baixando a versão 0.7.63", Text1, "312 de 725 MB · 4,1 MB/s · faltam 2 min\nPode fechar: na próxima vez o download continua de onde parou.", 0.43); f.SetButtons(null, null, null, null); }),
                Tuple.Create<string,string,string,Action>("04_baixando_com_versao", "Versão 0.7.62 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("Baixando a versão 0.7.63", Text1, "312 de 725 MB · 4,1 MB/s · faltam 2 min\nPode fechar: na próxima vez o download continua de onde parou.", 0.43); f.SetButtons("Jogar a 0.7.62 agora", noop, null, null); }),
                Tuple.Create<string,string,string,Action>("05_continuando", "Versão 0.7.62 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("Continuando o download de onde parou (454 MB de 725 MB).", Text1, null, 0.63); f.SetButtons("Jogar a 0.7.62 agora", noop, null, null); }),
                Tuple.Create<string,string,string,Action>("06_defeito", "Versão 0.7.62 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("O arquivo chegou com defeito. Baixando de novo…", Danger, null, 0); f.SetButtons("Jogar a 0.7.62 agora", noop, null, null); }),
                Tuple.Create<string,string,string,Action>("07_conferindo", "Versão 0.7.62 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("Conferindo o arquivo…", Text1, null, 0.7); f.SetButtons(null, null, null, null); }),
                Tuple.Create<string,string,string,Action>("08_instalando", "Versão 0.7.62 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("Instalando… 41 %", Text1, null, 0.41); f.SetButtons(null, null, null, null); }),
                Tuple.Create<string,string,string,Action>("09_pronto", "Versão 0.7.63 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("Pronto. Versão 0.7.63 instalada.", Good, null, -1); f.SetButtons("Jogar", noop, "Enviar defeitos (F6)", noop); }),
                Tuple.Create<string,string,string,Action>("10_abrindo", "Versão 0.7.63 instalada.", "",
                    () => { f.SetState("Abrindo o jogo…", Text1, "A primeira abertura de cada versão demora mais.", -1); f.SetButtons(null, null, null, null); }),
                Tuple.Create<string,string,string,Action>("11_jogo_aberto", "Versão 0.7.62 instalada.", "",
                    () => { f.SetState("O GalmeDex está aberto.", Text2, "Feche o jogo para abrir de novo.", -1); f.SetButtons("Fechar", noop, null, null); }),
                Tuple.Create<string,string,string,Action>("12_sem_internet", "Versão 0.7.62 instalada.", "",
                    () => { f.SetState("Sem internet agora.", Text2, "Você vai jogar a versão 0.7.62, que já está aqui.", -1); f.SetButtons("Jogar", noop, "Enviar defeitos (F6)", noop); }),
                Tuple.Create<string,string,string,Action>("13_sem_internet_1a_vez", "Nenhuma versão instalada ainda.", "",
                    () => { f.SetState("Sem internet.", Danger, "Na primeira vez é preciso baixar o jogo. Confira a conexão e tente de novo.", -1); f.SetButtons("Tentar de novo", noop, "Fechar", noop); }),
                Tuple.Create<string,string,string,Action>("14_site_estranho", "Versão 0.7.62 instalada.", "",
                    () => { f.SetState("Não deu para conferir se há versão nova.", Text2, "Você vai jogar a versão 0.7.62, que já está aqui.", -1); f.SetButtons("Jogar", noop, "Enviar defeitos (F6)", noop); }),
                Tuple.Create<string,string,string,Action>("15_sem_espaco", "Versão 0.7.62 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("Falta espaço no disco C.", Danger, "Faltam cerca de 0,8 GB (precisa de 2,2 GB, tem 1,4 GB). Libere espaço e tente de novo.", -1); f.SetButtons("Jogar a 0.7.62", noop, "Fechar", noop); }),
                Tuple.Create<string,string,string,Action>("16_nao_abriu", "Versão 0.7.63 instalada.", "",
                    () => { f.SetState("A versão 0.7.63 não abriu.", Danger, "Quer jogar a 0.7.62?", -1); f.SetButtons("Jogar a 0.7.62", noop, "Enviar defeitos (F6)", noop); }),
                Tuple.Create<string,string,string,Action>("17_visual_cpp", "Versão 0.7.62 instalada.", "",
                    () => { f.SetState("Falta um componente da Microsoft.", Danger, "O jogo precisa do Visual C++. Instale pelo botão abaixo (o Windows pede permissão só para ele) e depois clique em \"Já instalei, jogar\".", -1); f.SetButtons("Baixar o componente", noop, "Já instalei, jogar", noop); }),
                Tuple.Create<string,string,string,Action>("18_endereco_mudou", "Versão 0.7.62 instalada.", "O que há de novo na 0.7.63: Vitrines · Letreiros e toldos · Barra de cima",
                    () => { f.SetState("O endereço do jogo mudou.", Danger, "Peça a página nova a quem te mandou o jogo.", -1); f.SetButtons("Jogar a 0.7.62", noop, null, null); })
            };
            // The labels are set directly because this runs on the UI thread, where SetState and
            // SetButtons also apply their changes immediately.
            foreach (Tuple<string, string, string, Action> shot in shots)
            {
                f.installedLabel.Text = shot.Item2; f.news.Text = shot.Item3;
                shot.Item4();
                // Processes the pending paint messages so the bitmap shows the new state and not
                // the previous one.
                Application.DoEvents();
                SaveShot(f, Path.Combine(folder, shot.Item1 + ".png"));
            }

            // Estados do envio de defeitos (F6) e do consentimento.
            f.SetState("Enviado. Seu código é 7K3QXA", Good,
                "Já copiado. Cole no questionário do site para ligar suas respostas a este envio.", -1);
            f.SetButtons("Abrir o questionário", noop, "Jogar", noop);
            Application.DoEvents();
            SaveShot(f, Path.Combine(folder, "envio_enviado.png"));
            f.SetState("Sem internet: os defeitos não foram enviados.", Danger, "Confira a conexão e tente de novo.", -1);
            f.SetButtons("Tentar de novo", noop, "Jogar", noop);
            Application.DoEvents();
            SaveShot(f, Path.Combine(folder, "envio_sem_internet.png"));
            // The consent dialog is shown off screen without modality, captured, then closed and
            // disposed.
            using (Form consent = ConsentDialog())
            {
                consent.StartPosition = FormStartPosition.Manual;
                consent.Location = new Point(-32000, -32000);
                consent.Show();
                Application.DoEvents();
                SaveShot(consent, Path.Combine(folder, "envio_consentimento.png"));
                consent.Close();
            }
            f.Close();
        }

        /// <summary>
        /// Captures the whole window, including title bar and border, into a bitmap of the form's
        /// outer size and saves it to the given path.
        /// </summary>
        static void SaveShot(Form form, string path)
        {
            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                // On Mono only the form surface is drawn by this call, so the child controls are
                // added on top.
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                // O DrawToBitmap do Mono pinta só o formulário: os controles de dentro vão um a um.
                if (Type.GetType("Mono.Runtime") != null)
                    using (var g = Graphics.FromImage(bitmap)) DrawChildren(form, g, form.PointToScreen(Point.Empty) - (Size)form.Location);
                // The format comes from the path's extension; the photo routine always uses
                // ".png".
                bitmap.Save(path);
            }
        }

        /// <summary>
        /// Paints each visible child at its position plus origin and then recurses, so controls
        /// inside panels such as the dialog's layout are included.
        /// </summary>
        static void DrawChildren(Control parent, Graphics g, Point origin)
        {
            // Walks the collection backwards because index 0 is the top of the z-order, so the
            // topmost control is drawn last and ends up on top.
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control c = parent.Controls[i];
                // Hidden or zero-size controls are skipped; zero-size ones would also make an
                // invalid Bitmap.
                if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
                // origin is the client area's offset inside the window, so control locations,
                // which are client coordinates, land in the right place.
                var at = origin + (Size)c.Location;
                using (var part = new Bitmap(c.Width, c.Height))
                {
                    c.DrawToBitmap(part, new Rectangle(0, 0, c.Width, c.Height));
                    g.DrawImage(part, at);
                }
                // The child's own position becomes the origin for its children.
                DrawChildren(c, g, at);
            }
        }

        /// <summary>No modo de fotos a janela aparece sem roubar o foco e não busca versão nova.</summary>
        bool photoMode;
        /// <summary>
        /// Windowed runs activate as usual; only photo mode shows the form without focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return photoMode; } }

        /// <summary>
        /// Deletes the file if it exists; any failure is ignored, since callers use this only to
        /// tidy up.
        /// </summary>
        static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }
        /// <summary>
        /// Opens the URL with the shell's default handler; failures are ignored.
        /// </summary>
        static void OpenUrl(string url) { try { Process.Start(url); } catch (Exception) { } }
        /// <summary>
        /// Opens the log in Notepad, quoting the path so spaces survive; a missing file does
        /// nothing.
        /// </summary>
        static void OpenFile(string path) { try { if (File.Exists(path)) Process.Start("notepad.exe", "\"" + path + "\""); } catch (Exception) { } }
    }
}
