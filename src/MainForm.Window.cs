using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroVo
{
    // La fenêtre : ses contrôles, ses écrans, la navigation du site et le centre de contrôle.
    public partial class MainForm
    {
        School school;
        // The school site, hidden until it shows, and the overlay page drawn over it.
        WebView2 web, overlay;
        CoreWebView2Environment env;
        readonly Toolbar bar;
        readonly ProgressStrip progress = new ProgressStrip { Dock = DockStyle.Top, Height = Ui.S(3) };
        readonly LoadingPill bootLoader = new LoadingPill { BootText = "Démarrage de BraroVo Pro" };
        // Takes the focus from the web views during a fingerprint scan.
        readonly Button focusSink = new Button { Size = new Size(1, 1), Location = new Point(-20, -20), TabStop = false };
        readonly FullScreenPill pill;
        bool fullScreen;
        FormWindowState beforeFullScreen;

        readonly System.Windows.Forms.Timer idleTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        readonly System.Windows.Forms.Timer keepAliveTimer = new System.Windows.Forms.Timer { Interval = 300000 };
        readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 4 * 3600000 };
        readonly System.Windows.Forms.Timer netTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        readonly System.Windows.Forms.Timer offlineNetTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        readonly System.Windows.Forms.Timer syncTimer = new System.Windows.Forms.Timer { Interval = 900000 };

        string view = "boot";
        bool locked, siteReady, inOffline, switching, recovering;
        bool helloAvailable, fingerAvailable, fingerChecked;
        CancellationTokenSource fingerCts;
        string pollToken;
        bool zoomApplying;
        string zoomScreen = "", beforeOfflineUrl = "";
        double prepPct;
        int prepStage, prepResources;
        DateTime prepPosted;
        int offlineAttempt, ticketAttempts;
        DateTime lastTicketAt;
        List<Dictionary<string, object>> lastDiagnostic;
#if MONO_HOST
        // Mono's Windows Forms has no DeviceDpi: the screen's DPI comes from Ui.Scale.
        new int DeviceDpi => (int)Math.Round(96 * Ui.Scale);
#endif

        public MainForm()
        {
            Text = "BraroVo Pro";
            Icon = LoadIcon();
            BackColor = Color.FromArgb(11, 19, 36);
            KeyPreview = true;
            school = School.Load();
            // A signed-in session with a lock code starts locked.
            locked = Auth.SignedIn && LockService.HasPin;
            bar = new Toolbar(this) { Dock = DockStyle.Top };
            pill = new FullScreenPill(this);
            web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            overlay = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(web);
            Controls.Add(overlay);
            Controls.Add(bar);
            Controls.Add(progress);
            Controls.Add(pill);
            overlay.BringToFront();
            // The saved location is kept only with a manual start position.
            StartPosition = FormStartPosition.Manual;
            RestoreWindow();

            idleTimer.Tick += OnIdleTick;
            keepAliveTimer.Tick += OnKeepAliveTick;
            updateTimer.Tick += OnUpdateTick;
            netTimer.Tick += OnNetTick;
            NetMonitor.Changed += OnNetReport;
            Downloads.Progress += OnDownloadProgress;
            Downloads.Finished += OnDownloadDone;
            Updater.ReadyChanged += OnUpdateReady;
            Shown += OnFirstShown;
            FormClosing += (s, e) => SaveBounds();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F11) { ToggleFullScreen(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message m)
        {
            // WM_COPYDATA: a second start hands its brarovo:// link to this window.
            if (m.Msg == 0x004A && m.LParam != IntPtr.Zero)
            {
                var data = (CopyData)Marshal.PtrToStructure(m.LParam, typeof(CopyData));
                string link = data.cbData > 0 ? Marshal.PtrToStringUni(data.lpData, data.cbData / 2).TrimEnd('\0') : "";
                OnProtocol(link);
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        // The WM_COPYDATA payload: the link as UTF-16 text.
        internal struct CopyData
        {
            public nint dwData;
            public int cbData;
            public nint lpData;
        }

        // ── L'écran de la surcouche ─────────────────────────────────

        /// <summary>Posts {"type": type, ...data} to the overlay page.</summary>
        private void Post(string type, Dictionary<string, object> data)
        {
            var d = data == null ? new Dictionary<string, object>() : new Dictionary<string, object>(data);
            d["type"] = type;
            try { overlay.CoreWebView2?.PostWebMessageAsJson(Json.Write(d)); }
            catch (Exception ex) { Probe.Log("post " + type + ": " + ex.Message); }
        }

        /// <summary>
        /// Shows the overlay on the given view, with what the page needs to draw it. The site is
        /// hidden under the covering views.
        /// </summary>
        private void ShowView(string name, Dictionary<string, object> data = null)
        {
            view = name;
            overlay.Visible = true;
            overlay.BringToFront();
            web.Visible = !Covering.Contains(name);
            bar.SetUser(Auth.UserName, Auth.UserRole);
            Post("view", new Dictionary<string, object>
            {
                { "view", name }, { "data", data ?? new Dictionary<string, object>() },
                { "school", school.ToJson() },
                { "user", new Dictionary<string, object> { { "signedIn", Auth.SignedIn }, { "name", Auth.UserName },
                    { "role", Auth.UserRole }, { "photo", Settings.Get("user_photo", "") } } },
                // Saved accounts go to the page without their tokens.
                { "accounts", Auth.Accounts().Select(a => (object)a.Where(kv => kv.Key != "token" && kv.Key != "refresh")
                    .ToDictionary(kv => kv.Key, kv => kv.Value)).ToArray() },
                { "lock", new Dictionary<string, object> { { "kind", LockService.Kind }, { "set", LockService.HasPin }, { "minutes", LockService.IdleMinutes } } },
                { "hello", new Dictionary<string, object> { { "available", helloAvailable }, { "enabled", Hello.Enabled } } },
                { "finger", new Dictionary<string, object> { { "available", fingerAvailable }, { "enabled", Biometric.Enabled } } },
                { "canOffline", CanWorkOffline }, { "version", Config.Version }
            });
        }

        private void HideOverlay()
        {
            view = "none";
            overlay.Visible = false;
            web.Visible = true;
        }

        /// <summary>The next step from the current state.</summary>
        private void Continue()
        {
            if (!school.IsSet) ShowView("picker");
            else if (!Auth.SignedIn) ShowView("login");
            else if (!LockService.HasPin) ShowView("setup", new Dictionary<string, object> { { "kind", LockService.Kind } });
            else if (locked) ShowLock();
            else EnterSoftware("");
        }

        private void Start()
        {
            bootLoader.End();
            Boot();
        }

        private void Boot(int percent, string label)
        {
            Post("boot", new Dictionary<string, object> { { "percent", percent }, { "label", label } });
        }

        /// <summary>Runs the action once, on the UI thread, after ms milliseconds.</summary>
        private void After(int ms, Action action)
        {
            var t = new System.Windows.Forms.Timer { Interval = Math.Max(1, ms) };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); action(); };
            t.Start();
        }

        public void Toast(string text) { bar.Toast(text); }

        private bool OnSchoolHost(string url)
        {
            return school.Host != "" && Uri.TryCreate(url, UriKind.Absolute, out var u)
                && string.Equals(u.Host, school.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Messages are taken only from the app's own pages or the school's host.</summary>
        private bool IsAllowed(string source)
        {
            return (source ?? "").StartsWith("https://app.brarovo/") || OnSchoolHost(source);
        }

        // ── Navigation du site ──────────────────────────────────────

        private void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Other hosts open in the user's browser.
            if (!IsAllowed(e.Uri) && !e.Uri.StartsWith("about:"))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
                return;
            }
            progress.Start();
        }

        private void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            progress.Done();
            string url = web.CoreWebView2.Source ?? "";
            if (!OnSchoolHost(url)) return;
            if (!e.IsSuccess)
            {
                if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    ShowOffline("La page de l'école n'a pas pu être chargée.");
                return;
            }
            offlineAttempt = 0;
            // A school page shown again ends the offline mode, whichever way the user left it.
            if (inOffline) { inOffline = false; UpdateSyncStatus(SyncEngine.Last); }
            if (!siteReady) { siteReady = true; AfterSignedIn(); }
            if (!locked && (view == "prepare" || view == "offline")) HideOverlay();
            CheckWebSession(url);
        }

        private async void OnNewWindow(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (!OnSchoolHost(e.Uri)) { e.Handled = true; OpenExternal(e.Uri); return; }
            var deferral = e.GetDeferral();
            try
            {
                var popup = new PopupForm(env, this);
                popup.Show(this);
                await popup.Ready;
                if (popup.Core != null) e.NewWindow = popup.Core;
                e.Handled = true;
            }
            catch (Exception ex) { Probe.Crash(ex, "new_window", false); }
            finally { deferral.Complete(); }
        }

        private void OnPermission(object s, CoreWebView2PermissionRequestedEventArgs e)
        {
            // The school's pages may read the clipboard and download several files; the rest is refused.
            bool allow = OnSchoolHost(e.Uri) && (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                || e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads);
            e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        }

        private void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e)
        {
            Probe.RendererFailure("web_" + e.ProcessFailedKind, "");
            // A dead browser process takes both views with it: the engine is rebuilt.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) BeginRestartEngine();
            else try { web.CoreWebView2.Reload(); } catch { }
        }

        // Each page of the site fades in once its document is ready.
        private const string PageFadeScript =
            "(function(){if(window.top!==window||window.__eduFade)return;window.__eduFade=1;" +
            "var d=document.documentElement;if(!d)return;d.style.opacity='0';d.style.transition='opacity .18s ease-out';" +
            "function show(){d.style.opacity='1'}" +
            "document.addEventListener('DOMContentLoaded',function(){requestAnimationFrame(show)});setTimeout(show,1500);})();";

        private void Retry()
        {
            try { web.CoreWebView2.Reload(); } catch (Exception ex) { Probe.Log("retry: " + ex.Message); }
        }

        /// <summary>Prepare progress, which never goes backwards.</summary>
        private void PrepProgress(double percent, string label)
        {
            if (percent <= prepPct) return;
            prepPct = percent;
            Post("prepare-progress", new Dictionary<string, object> { { "percent", Math.Round(percent, 1) }, { "label", label } });
        }

        // ── Tâches de fond ──────────────────────────────────────────

        private void CheckNet() { NetMonitor.CheckAsync(school); }

        private void CheckIdle()
        {
            if (!Auth.SignedIn || !LockService.HasPin || locked) return;
            if (LockService.IdleTime().TotalMinutes < LockService.IdleMinutes) return;
            locked = true;
            Probe.Info("idle_lock", null);
            ShowLock();
        }

        private void KeepAlive()
        {
            // Only while the school site is shown and unlocked.
            if (!siteReady || locked || inOffline || view != "none") return;
            var wv = web.CoreWebView2;
            if (wv == null || !OnSchoolHost(wv.Source)) return;
            wv.ExecuteScriptAsync("fetch(location.href,{method:'HEAD',credentials:'same-origin',cache:'no-store'}).catch(function(){})");
        }

        private void RunStartupChores()
        {
            CheckFinger();
            Probe.FlushAsync();
        }

        private void OnWatchTick(System.Windows.Forms.Timer timer)
        {
            // Once the site has shown, its session cookies are kept and the watch ends.
            if (!siteReady) return;
            KeepSessionCookies();
            timer.Stop();
        }

        // ── Verrouillage ────────────────────────────────────────────

        private void ShowLock()
        {
            recovering = false;
            bool finger = Biometric.Enabled && fingerAvailable;
            ShowView("lock", new Dictionary<string, object>
            {
                { "kind", LockService.Kind }, { "finger", finger }, { "hello", Hello.Enabled && helloAvailable }
            });
            if (finger) StartFinger("unlock");
        }

        private void ShowRecover()
        {
            StopFinger();
            recovering = true;
            ShowView("recover", new Dictionary<string, object>
            {
                { "finger", fingerAvailable }, { "hello", helloAvailable }, { "account", Auth.LoginUser != "" }
            });
        }

        /// <summary>The user proved who they are: they make a new code.</summary>
        private void Recovered(string method)
        {
            Probe.Info("lock_recovered", new Dictionary<string, object> { { "method", method } });
            StopFinger();
            ShowView("setup", new Dictionary<string, object> { { "kind", LockService.Kind }, { "recover", true } });
        }

        private void StopFinger()
        {
            var cts = fingerCts;
            fingerCts = null;
            try { cts?.Cancel(); } catch { }
        }

        // ── Centre de contrôle ──────────────────────────────────────

        private List<Dictionary<string, object>> Tickets()
        {
            return Json.ReadArray(Settings.Get("tickets", "[]")).OfType<Dictionary<string, object>>().ToList();
        }

        private void SaveTicket(string reference, string category, string text)
        {
            var list = Tickets();
            list.Insert(0, new Dictionary<string, object>
            {
                { "ref", reference }, { "category", category }, { "text", text }, { "at", DateTime.Now.ToString("dd/MM/yyyy HH:mm") }
            });
            Settings.Set("tickets", Json.Write(list));
        }

        /// <summary>The control centre, on one of its panels, with that panel's data.</summary>
        private void ShowHub(string panel)
        {
            var data = new Dictionary<string, object> { { "panel", panel } };
            if (panel == "printers")
            {
                data["printers"] = PrintService.Printers().ToArray();
                data["profiles"] = PrintService.Keys.Select(k => PrintService.Profile(k)).Select(p => (object)new Dictionary<string, object>
                {
                    { "key", p.Key }, { "label", p.Label }, { "printer", p.Printer }, { "direct", p.Direct },
                    { "copies", p.Copies }, { "width", p.WidthMm }, { "height", p.HeightMm }
                }).ToArray();
            }
            else if (panel == "downloads") { data["items"] = Downloads.History().ToArray(); data["folder"] = Downloads.Folder; }
            else if (panel == "support") data["tickets"] = Tickets().ToArray();
            else if (panel == "whatsnew")
            {
                var u = Updater.Ready;
                data["version"] = Config.Version;
                data["update"] = u == null ? null : new Dictionary<string, object> { { "version", u.Version }, { "notes", u.Notes } };
            }
            ShowView(panel, data);
        }

        /// <summary>Commands of the page's panels and of the toolbar's buttons.</summary>
        public void Command(string cmd)
        {
            // While locked, only the window itself can be changed.
            if (locked && cmd != "fullscreen" && !cmd.StartsWith("density:")) return;
            var wv = web.CoreWebView2;
            switch (cmd)
            {
                case "back": if (wv != null && wv.CanGoBack) wv.GoBack(); break;
                case "forward": if (wv != null && wv.CanGoForward) wv.GoForward(); break;
                case "reload": if (siteReady) Retry(); else Continue(); break;
                case "home": Continue(); break;
                case "offline": EnterOffline(true); break;
                case "sync": SyncInBackground(true); break;
                case "update": InstallUpdate(); break;
                case "hub": ShowHub("settings"); break;
                case "fullscreen": ToggleFullScreen(); break;
                case "accounts":
                    if (!Auth.SignedIn) break;
                    switching = true;
                    ShowView("login", new Dictionary<string, object> { { "panel", "accounts" } });
                    break;
                case "printers": case "support": case "downloads": case "whatsnew":
                    ShowHub(cmd);
                    break;
                default:
                    if (cmd.StartsWith("density:") && int.TryParse(cmd.Substring(8), out var d))
                    {
                        Settings.Set("density", Math.Max(0, Math.Min(2, d)));
                        ApplyZoom();
                    }
                    break;
            }
        }

        private void OpenLegal(string page)
        {
            // The legal pages are published on the school's site.
            if (school.IsSet) OpenExternal(school.Url + "/legal.php?page=" + Uri.EscapeDataString(page ?? ""));
        }

        private void ChangeSchool() { ShowView("picker"); }

        private string PrintTestPage(string key, string schoolName) { return PrintService.TestPage(key, schoolName); }

        private string PrintTestTicket(string printer, string schoolName)
        {
            return PrintService.SendRaw(printer, PrintService.EscPosTest(schoolName), "BraroVo Pro — test ESC/POS");
        }

        // ── Mises à jour ────────────────────────────────────────────

        private void CheckUpdates()
        {
            var sc = school;
            Task.Run(() => Updater.CheckAsync(sc));
        }

        private void InstallUpdate()
        {
            if (Updater.Ready == null) { bar.Toast("Aucune mise à jour prête pour le moment."); CheckUpdates(); return; }
            string error = Updater.Install(true);
            if (error != null) { bar.Toast(error); return; }
            // The package replaces the program's files: the window closes for the installer.
            Close();
        }

        private void InstallWhileAway()
        {
            if (!locked || Updater.Ready == null) return;
            Probe.Info("update_while_locked", new Dictionary<string, object> { { "version", Updater.Ready.Version } });
            if (Updater.Install(true) == null) Close();
        }

        // ── Plein écran ─────────────────────────────────────────────

        public void ToggleFullScreen()
        {
            fullScreen = !fullScreen;
            if (fullScreen)
            {
                beforeFullScreen = WindowState;
                bar.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                // Normal first, so the maximised borderless window covers the taskbar too.
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
                pill.ShowPill();
            }
            else
            {
                pill.HidePill();
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = beforeFullScreen;
                bar.Visible = true;
            }
        }
    }
}
