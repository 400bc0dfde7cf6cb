/*
 * Starts one shared WebView2 environment when the form opens, then builds two controls on it: an
 * overlay that only shows the local UI folder, and the main web view used for browsing. InitAsync
 * has to succeed first because SetupOverlay and SetupWeb both read the env field it sets. If
 * creation fails, the form closes before any timer or handler starts. ShowOffline either switches
 * to offline mode or shows a retry view with a growing attempt count. OnWebMessage sends page
 * messages to the offline hub, the theme cache or printing.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroVo
{
    public partial class MainForm : Form
    {
        // ── Moteur web : lancé une fois, scindé en phases ───────────

        private async Task InitAsync()
        {
            // Only environment creation is inside this try, so a failure here returns before any
            // view, timer or event subscription exists.
            try
            {
                // Options only take effect when passed to CreateAsync, so the language is set
                // before the call.
                var opts = new CoreWebView2EnvironmentOptions();
                opts.Language = "fr-FR";
                // A null browser folder selects the installed WebView2 runtime, and Paths.WebData
                // is the user data folder both controls share.
                env = await CoreWebView2Environment.CreateAsync(
                    null, Paths.WebData, opts);
                Probe.RuntimeVersion = env.BrowserVersionString;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Only OK opens the download page; with either button the form closes afterwards.
                var choix = MessageBox.Show(this,
                    "BraroVo Pro utilise le moteur Microsoft Edge WebView2, absent de cet ordinateur.\n\n" +
                    "Cliquez sur OK pour ouvrir la page de téléchargement officielle de Microsoft, installez-le, puis rouvrez BraroVo Pro.",
                    "BraroVo Pro", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (choix == DialogResult.OK)
                {
                    OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                }
                Close();
                return;
            }
            catch (Exception ex)
            {
                // Logged under the webview_init tag before the user sees the exception text and
                // the form closes.
                Probe.Crash(ex, "webview_init", true);
                MessageBox.Show(this, "Le moteur web n'a pas pu démarrer : " + ex.Message,
                    "BraroVo Pro", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
                return;
            }

            // Each await finishes one control before the next begins, so SetupOffline runs only
            // once both views exist.
            await SetupOverlay();
            await SetupWeb();
            SetupOffline();

            // The timers start here, after both views are initialized, so none can tick earlier.
            idleTimer.Start();
            keepAliveTimer.Start();
            updateTimer.Start();
            netTimer.Start();
            // Checked once right away, so the network state is known before the first netTimer
            // tick.
            CheckNet();

            // Neither task is awaited, so startup does not wait for the availability check or the
            // startup chores.
            Hello.AvailableAsync().ContinueWith<bool>(OnHelloAvailability);
            Task.Run(RunStartupChores);

            var halfDayTimer = new System.Windows.Forms.Timer();
            // 43200000 ms is 12 hours.
            halfDayTimer.Interval = 43200000;
            halfDayTimer.Tick += OnHalfDayTick;
            halfDayTimer.Start();

            // Runs RenewSignIn a single time, 60 seconds after startup.
            After(60000, RenewSignIn);

            var tenMinuteTimer = new System.Windows.Forms.Timer();
            // 600000 ms is 10 minutes.
            tenMinuteTimer.Interval = 600000;
            tenMinuteTimer.Tick += OnTenMinuteTick;
            tenMinuteTimer.Start();

            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            var watchTimer = new System.Windows.Forms.Timer();
            watchTimer.Interval = 30000;
            // Passes the timer itself to the handler; 30000 ms is 30 seconds.
            watchTimer.Tick += delegate { OnWatchTick(watchTimer); };
            watchTimer.Start();
        }

        private async Task SetupOverlay()
        {
            await overlay.EnsureCoreWebView2Async(env);

            var ov = overlay.CoreWebView2;
            // Turns off dev tools, context menus, zoom, the status bar and browser shortcut keys,
            // so the overlay behaves as app UI rather than as a browser.
            ov.Settings.AreDevToolsEnabled = false;
            ov.Settings.AreDefaultContextMenusEnabled = false;
            ov.Settings.IsZoomControlEnabled = false;
            ov.Settings.IsStatusBarEnabled = false;
            ov.Settings.AreBrowserAcceleratorKeysEnabled = false;
            ov.SetVirtualHostNameToFolderMapping(
                "app.brarovo", Paths.UiDir,
                CoreWebView2HostResourceAccessKind.Allow);
            ov.WebMessageReceived += OnOverlayMessage;
            ov.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            { e.Handled = true; OpenExternal(e.Uri); };
            // Every navigation outside the local host is cancelled in the overlay and opened
            // externally instead.
            ov.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // The trailing slash stops a longer host such as app.brarovo.example from
                // matching the prefix.
                if (!e.Uri.StartsWith("https://app.brarovo/")) { e.Cancel = true; OpenExternal(e.Uri); }
            };
            // The failure kind is logged each time; once the browser process itself has exited,
            // this CoreWebView2 cannot be reloaded, so Reload is only tried for other kinds.
            ov.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
            {
                Probe.RendererFailure("overlay_" + e.ProcessFailedKind, "");
                if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    ov.Reload();
                }
            };
            ov.Navigate("https://app.brarovo/shell.html");
        }

        private async Task SetupWeb()
        {
            await web.EnsureCoreWebView2Async(env);

            var c = web.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            // Form autofill is on, but passwords are never offered for saving.
            c.Settings.IsGeneralAutofillEnabled = true;
            c.Settings.IsPasswordAutosaveEnabled = false;
            // Appends a token to the default user agent, for example "<default UA>
            // BraroVoDesktop/" followed by Config.Version; OnWebMessage later reads this same
            // string.
            c.Settings.UserAgent = c.Settings.UserAgent + " BraroVoDesktop/" + Config.Version;

            c.SetVirtualHostNameToFolderMapping(
                "app.brarovo", Paths.UiDir,
                CoreWebView2HostResourceAccessKind.Allow);
            web.ZoomFactorChanged += OnZoomFactorChanged;
            // Called after the ZoomFactorChanged subscription, so the handler also sees the zoom
            // this call sets.
            ApplyZoom();
            c.NavigationStarting += OnNavigationStarting;
            c.NavigationCompleted += OnNavigationCompleted;
            c.ContentLoading += OnContentLoading;
            c.DOMContentLoaded += OnDomContentLoaded;
            c.WebResourceResponseReceived += OnResourceResponse;
            c.NewWindowRequested += OnNewWindow;
            // A title of "Agenda" becomes "Agenda — BraroVo Pro"; a blank title shows the app name
            // alone.
            c.DocumentTitleChanged += delegate(object s, object e2)
            {
                string tt = c.DocumentTitle;
                Text = string.IsNullOrWhiteSpace(tt) ? "BraroVo Pro" : tt + " — BraroVo Pro";
            };
            c.HistoryChanged += delegate(object s, object e) { bar.SetHistory(c.CanGoBack, c.CanGoForward); };
            c.PermissionRequested += OnPermission;
            c.ProcessFailed += OnProcessFailed;
            Downloads.Attach(c);

            // These scripts run at the start of each later document, before the page's own
            // scripts; the print hook is registered before the fade script.
            await c.AddScriptToExecuteOnDocumentCreatedAsync(PrintService.PrintHookScript);
            await c.AddScriptToExecuteOnDocumentCreatedAsync(PageFadeScript);

            c.WebMessageReceived += OnWebMessage;
            c.ContextMenuRequested += OnWebContextMenuRequested;
        }

        // ── Le monde hors-ligne ─────────────────────────────────────

        private async void ShowOffline(string fallback)
        {
            // async void, so callers cannot await this check or the view it shows.
            NetReport report = await NetMonitor.CheckAsync(school);
            if (report.State == NetState.Offline || report.State == NetState.ServerDown)
            {
                // Offline mode is entered only when the network or server is down, offline work is
                // possible and the app is not locked; any other case falls through to the retry
                // view.
                if (CanWorkOffline && !locked)
                {
                    EnterOffline(false);
                    return;
                }
            }

            // The delay is computed from the attempt count before it is incremented.
            int delay = NetMonitor.RetryDelaySeconds(offlineAttempt);
            // For Unknown or Good the caller's fallback text is shown, otherwise the report's
            // advice; attempt is 1-based, so counter 0 shows 1.
            ShowView("offline", new Dictionary<string, object>
            {
                { "status", report.State == NetState.Unknown || report.State == NetState.Good ? fallback : report.Advice },
                { "state", report.State.ToString() },
                { "attempt", offlineAttempt + 1 },
                { "delay", delay },
                { "auto", true },
                { "internet_ms", report.InternetMs },
                { "server_ms", report.ServerMs }
            });
            offlineAttempt++;
            // A delay of 5 seconds schedules RetryFromOffline after 5000 ms.
            After(delay * 1000, RetryFromOffline);
        }

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Messages from sources that are not allowed are dropped before their JSON is
                // parsed.
                if (!IsAllowed(e.Source)) { return; }
                Dictionary<string, object> msg = Json.Read(e.WebMessageAsJson);

                // L'interface hors-ligne parle au programme par message.
                if ((e.Source ?? "").StartsWith(OfflineHub.Url))
                {
                    string type = Json.Str(msg, "type");
                    if (type == "rpc") { OfflineHub.Handle(msg); return; }
                    if (type == "go-online") { LeaveOffline(); return; }
                    if (type == "lan-server") { HandleLanServer(msg); return; }
                }

                if (Json.Str(msg, "edu") == "theme-capture")
                {
                    Uri source;
                    if (Uri.TryCreate(e.Source, UriKind.Absolute, out source)
                        && string.Equals(source.Host, school.Host, StringComparison.OrdinalIgnoreCase)
                        && OfflineRole)
                    {
                        // The user agent is read on the UI thread, because CoreWebView2 must not
                        // be touched from the pool thread that does the save.
                        string ua = web.CoreWebView2.Settings.UserAgent;
                        await Task.Run(() => ThemeCache.SaveAsync(msg, ua));
                    }
                    return;
                }

                // Any edu value other than print is ignored.
                if (Json.Str(msg, "edu") != "print") { return; }
                // A null result means the print succeeded; otherwise the returned text is shown as
                // a toast.
                string error = await PrintService.PrintPage(web.CoreWebView2, env, Json.Str(msg, "format"));
                if (error != null)
                {
                    bar.Toast(error);
                }
            }
            catch (Exception ex)
            {
                Probe.Crash(ex, "web_message", false);
            }
        }

        private async void BeginRestartEngine()
        {
            // Lets synchronous callers start a restart without awaiting it.
            await RestartEngine();
        }
    }
}
