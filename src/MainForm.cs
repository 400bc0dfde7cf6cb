using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace BraroVo
{
    public partial class MainForm : Form
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        // Zoom : proportionnel à l'écran (pas un zoom unique figé)
        private static readonly int[] DensityWidths = { 1800, 1600, 1366 };
        private static readonly double[] DensityMax = { 0.85, 0.9, 1.0 };
        public static readonly string[] DensityNames = { "Compacte", "Standard", "Confort" };
        private static readonly HashSet<string> Covering =
            new HashSet<string> { "picker", "login", "setup", "lock", "splash", "prepare" };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private void RestoreWindow()
        {
            var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
            var parts = Settings.Get("bounds", "").Split(',');
            Rectangle b;
            // Saved bounds are used only when they overlap some screen. The size is capped to the
            // cursor's screen.
            if (parts.Length == 4 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y)
                && int.TryParse(parts[2], out var w) && int.TryParse(parts[3], out var h)
                && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(x, y, w, h))))
                b = new Rectangle(x, y, Math.Min(w, screen.Width), Math.Min(h, screen.Height));
            else
                b = new Rectangle(screen.X + screen.Width / 12, screen.Y + screen.Height / 12,
                                   screen.Width * 5 / 6, screen.Height * 5 / 6);
            // Bounds are set before maximizing, so they become the size the window restores to.
            Bounds = b;
            // Posé tout de suite : l'utilisateur commence sur la grande fenêtre.
            WindowState = Settings.Get("maximized", "1") == "1" ? FormWindowState.Maximized : FormWindowState.Normal;
        }

        private void SaveBounds()
        {
            // The full-screen rectangle is never saved as a placement.
            if (fullScreen) return;
            // When maximized or minimized, RestoreBounds holds the normal rectangle. The "x,y,w,h"
            // string is what RestoreWindow parses.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Settings.Set("bounds", b.X + "," + b.Y + "," + b.Width + "," + b.Height);
            Settings.Set("maximized", WindowState == FormWindowState.Maximized ? "1" : "0");
        }

        /// <summary>
        /// Clamped to 0..2 because it indexes the three density arrays. The default of 1 is
        /// Standard.
        /// </summary>
        private int Density => Math.Max(0, Math.Min(2, Settings.GetInt("density", 1)));

        private string ScreenKey
        {
            get
            {
                var s = Screen.FromControl(this);
                // The key looks like "1920x1080@144". It uses full bounds rather than the working
                // area, so a taskbar change keeps the same correction.
                return s.Bounds.Width + "x" + s.Bounds.Height + "@" + DeviceDpi;
            }
        }

        // Correction relative du réglage (1 = automatique)
        private double ZoomRel
        {
            get
            {
                var v = Settings.Get("zoom_rel:" + ScreenKey, "");
                // The negated comparisons also reject NaN. A missing, unparsable or out-of-range
                // value falls back to 1.
                if (!double.TryParse(v, NumberStyles.Float, Inv, out var r) || !(r >= 0.5) || !(r <= 2)) return 1;
                return r;
            }
            // A value within 0.001 of 1 is stored as null rather than "1". The invariant format
            // keeps the getter's parse working under any culture.
            set => Settings.Set("zoom_rel:" + ScreenKey,
                                Math.Abs(value - 1) < 0.001 ? null : value.ToString("0.##", Inv));
        }

        // Zoom du moment pour l'écran où est la fenêtre.
        private double AutoZoom()
        {
            var s = Screen.FromControl(this);
            int width = s.WorkingArea.Width;                  // px physiques disponibles
            double devicePerCss = Math.Max(1, DeviceDpi / 96.0); // pixels physiques par px CSS
            // Worked example: a 1920 px working area at 96 DPI on Standard gives 1920 / (1 × 1600)
            // = 1.2, which is capped to 0.9. A 1366 px area on Compacte gives 1366 / 1800 ≈ 0.76,
            // which is kept as it is. The lower bound is 0.6.
            double z = width / (devicePerCss * DensityWidths[Density]);
            return Math.Max(0.6, Math.Min(DensityMax[Density], z));
        }

        private void ApplyZoom()
        {
            zoomScreen = ScreenKey;
            if (web == null || web.CoreWebView2 == null) return;
            // The user correction may pull this from 0.4 up to 1.0, but never above 1.0. Rounding
            // to 3 decimals together with the 0.004 tolerance keeps a near-equal factor from being
            // set again.
            double target = Math.Round(Math.Max(0.4, Math.Min(1.0, AutoZoom() * ZoomRel)), 3);
            if (Math.Abs(web.ZoomFactor - target) > 0.004)
            {
                // This marks the change as ours, so OnZoomChanged does not store it as a user
                // correction.
                zoomApplying = true;
                try { web.ZoomFactor = target; } catch { }
                zoomApplying = false;
            }
            bar.SetZoom(ZoomRel, web.ZoomFactor, DensityNames[Density]);
        }

        // L'utilisateur a changé le zoom (Ctrl + / − / 0).
        private void OnZoomChanged()
        {
            // pendant notre propre application on ne lit pas le résultat
            if (!zoomApplying && web.ZoomFactor > 1.004)
            {
                // Zooming above 1.0 is pulled back. The reset is queued rather than done inside
                // the change handler.
                BeginInvokeSafe(ApplyZoomCapped);
                return;
            }
            if (!zoomApplying)
            {
                // au zoom automatique le facteur vaut exactement AutoZoom(), donc
                // rel = 1 ; on n'enregistre l'écart qu'au-delà de 3 %.
                double rel = Math.Round(web.ZoomFactor / AutoZoom(), 2);
                ZoomRel = Math.Max(0.5, Math.Min(2.0, Math.Abs(rel - 1) < 0.03 ? 1.0 : rel));
            }
            bar.SetZoom(ZoomRel, web.ZoomFactor, DensityNames[Density]);
        }

        private void ApplyZoomCapped()
        {
            // The correction becomes about 1/AutoZoom, so that AutoZoom × rel reaches the 1.0
            // ceiling. For example, AutoZoom 0.85 gives rel 1.18, which makes 1.003, and ApplyZoom
            // clamps that to 1.0.
            ZoomRel = Math.Max(0.5, Math.Min(2.0, Math.Round(1 / AutoZoom(), 2)));
            ApplyZoom();
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // zoomScreen stays empty until the first ApplyZoom. Zoom is re-applied only when the
            // window lands on a screen with a different key.
            if (zoomScreen != "" && ScreenKey != zoomScreen) ApplyZoom();
        }

#if !MONO_HOST
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            ApplyZoom();
        }
#endif

        public static void OpenExternal(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Only these four prefixes reach the shell. The check is case-sensitive, and anything
            // else is silently ignored.
            if (!url.StartsWith("http://") && !url.StartsWith("https://") && !url.StartsWith("mailto:") && !url.StartsWith("tel:")) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        public void BeginInvokeSafe(Action a)
        {
            // Callbacks from other threads may arrive before the handle exists or after disposal.
            // In that case the action is dropped.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        public static System.Drawing.Icon LoadIcon()
        {
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return SystemIcons.Application; }
        }

        /// <summary>
        /// Offline work needs a signed-in staff role plus either a synced local copy or a paired
        /// school server.
        /// </summary>
        private bool CanWorkOffline => Auth.SignedIn && OfflineRole && (HasLocalCopy || LanClient.Paired);
        internal static bool OfflineRole
        {
            get
            {
                var r = (Auth.UserRole ?? "").ToLowerInvariant();
                // An empty role counts as not staff.
                return r != "" && r != "eleve" && r != "student" && r != "parent";
            }
        }
        private static bool HasLocalCopy
        {
            get
            {
                var st = LocalStore.Current;
                // A sync over the internet or over the school network both count.
                return st != null && (st.MetaLong("last_sync") > 0 || st.MetaLong("last_sync_lan") > 0);
            }
        }
        private static bool OnlineNow()
        {
            var state = NetMonitor.Last.State;
            // The monitor's verdict wins. Otherwise an active network interface is still required.
            if (state == NetState.Offline || state == NetState.ServerDown) return false;
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }

        private void SetupOffline()
        {
            OfflineHub.IsOnline = OnlineNow;
            OfflineHub.PostJson = json => BeginInvokeSafe(() =>
            {
                try
                {
                    var wv = web.CoreWebView2;
                    // Messages are delivered only while the offline page is the shown document.
                    if (wv != null && (wv.Source ?? "").StartsWith(OfflineHub.Url))
                        wv.PostWebMessageAsJson(json);
                }
                catch { }
            });
            SyncEngine.Progress += p => BeginInvokeSafe(() =>
            {
                UpdateSyncStatus(p);
                OfflineHub.Event("sync", p.ToJson());
                Post("sync", p.ToJson());
            });
            NetMonitor.Changed += r => BeginInvokeSafe(() =>
            {
                if (!inOffline) return;
                OfflineHub.Event("status", OfflineHub.Status());
                if (r.State != NetState.Offline && r.State != NetState.ServerDown)
                    After(1500, () => { if (inOffline) SyncInBackground(false); });
            });
            offlineNetTimer.Tick += (s, e) => { if (inOffline) CheckNet(); };
            offlineNetTimer.Start();
            LanServer.Changed += () => BeginInvokeSafe(() =>
            {
                if (inOffline) OfflineHub.Event("lan-server", LanServer.StatusJson());
            });
            // Periodic sync is skipped while locked.
            syncTimer.Tick += (s, e) => { if (Auth.SignedIn && OfflineRole && !locked) SyncInBackground(false); };
            syncTimer.Start();
        }

        private void AfterSignedIn()
        {
            if (Program.JustUpdated)
            {
                // The flag is cleared before the sign-in check, so the notice shows once even when
                // not signed in.
                Program.JustUpdated = false;
                bar.Toast("BraroVo Pro a été mis à jour en version " + Config.Version + ". Bon travail !");
            }
            if (!Auth.SignedIn) return;
            // Only an allowed host runs the school server. Any other account stops it.
            if (LanServer.CanHost) LanServer.StartIfEnabled(); else LanServer.Stop();
            if (OfflineRole) SyncInBackground(false);
            // Deferred 25 s. The conditions are checked again when it fires.
            After(25000, MaybeCaptureTheme);
        }

        // Le thème du site est recopié pour l'espace hors ligne quand il est dû
        private void MaybeCaptureTheme()
        {
            try
            {
                if (!OfflineRole || !Auth.SignedIn || inOffline || locked) return;
                var wv = web.CoreWebView2;
                // ThemeCache.Due decides how often a capture runs.
                if (wv == null || !ThemeCache.Due()) return;
                // Capture only from a page on the school's own host.
                if (!Uri.TryCreate(wv.Source, UriKind.Absolute, out var u) || !string.Equals(u.Host, school.Host, StringComparison.OrdinalIgnoreCase)) return;
                wv.ExecuteScriptAsync(ThemeCache.CaptureScript);
            }
            catch (Exception ex) { Probe.Log("theme capture: " + ex.Message); }
        }
        private void UpdateSyncStatus(SyncProgress p)
        {
            if (p != null && p.Running)
            {
                // While syncing, the label shows the percentage and the source.
                bar.SetStatus("Synchronisation" + (p.Lan ? " (serveur de l'école)" : "")
                              + " · " + Math.Round(p.Percent) + " %" + (p.Label != "" ? " · " + p.Label : ""), false);
                return;
            }
            long pending = 0;
            try
            {
                var st = Auth.SignedIn && OfflineRole ? LocalStore.Current : null;
                if (st != null)
                {
                    var q = st.QueueCounts();
                    // Pending, retry and lan queues all count as unsent entries. A read failure
                    // leaves the count at 0.
                    foreach (var k in new[] { "pending", "retry", "lan" })
                        if (q.TryGetValue(k, out var v)) pending += v;
                }
            }
            catch { }
            if (inOffline)
                bar.SetStatus("Mode hors ligne" + (pending > 0 ? " · " + pending + " saisie(s) à envoyer" : " · données de l'appareil"), true);
            else if (pending > 0)
                bar.SetStatus(pending + " saisie(s) en attente d'envoi", true);
            else
                bar.SetStatus("", false);
        }

        private void EnterOffline(bool manual)
        {
            if (!Auth.SignedIn || !OfflineRole)
            {
                if (manual) bar.Toast("L'espace hors ligne est réservé au personnel de l'école.");
                return;
            }
            var wv = web.CoreWebView2;
            if (wv == null) return;
            var current = wv.Source ?? "";
            // The return address is remembered only for school-host pages, never the offline page
            // itself.
            if (!current.StartsWith(OfflineHub.Url) &&
                Uri.TryCreate(current, UriKind.Absolute, out var u) && u.Host.ToLowerInvariant() == school.Host)
                beforeOfflineUrl = current;
            inOffline = true;
            Probe.Info(manual ? "offline_open" : "offline_auto", null);
            if (!locked && view != "none") HideOverlay();
            // "#auto" tells the page it was opened automatically.
            wv.Navigate(OfflineHub.Url + (manual ? "" : "#auto"));
            UpdateSyncStatus(SyncEngine.Last);
            // A first sync runs when there is no local copy yet and the network is up.
            if (!HasLocalCopy && OnlineNow()) SyncInBackground(false);
        }

        private void LeaveOffline()
        {
            inOffline = false;
            UpdateSyncStatus(SyncEngine.Last);
            SyncInBackground(false);
            var wv = web.CoreWebView2;
            // Return to the previous page only if the site had loaded. Otherwise restart the
            // software entry.
            if (wv != null && beforeOfflineUrl != "" && siteReady) wv.Navigate(beforeOfflineUrl);
            else EnterSoftware("");
        }

        private async void SyncInBackground(bool manual)
        {
            // The sync runs on the thread pool. UI updates afterwards go through BeginInvokeSafe.
            var r = await Task.Run(() => SyncEngine.RefreshAsync(manual));
            if (r.What == SyncOutcome.NoDone)
            {
                Probe.Info("sync_refused", new Dictionary<string, object> { ["detail"] = r.Detail, ["manual"] = manual });
                // A refusal is shown only for a manual request.
                if (manual) BeginInvokeSafe(() => bar.Toast("Synchronisation impossible pour le moment : " + r.Detail));
                return;
            }
            Probe.Info("sync_done", new Dictionary<string, object>
            {
                ["what"] = r.What.ToString(),
                ["refused"] = r.ServerRefused,
                ["sent"] = (r.QueueReport ?? new Dictionary<string, object>()).ContainsKey("sent"),
                ["failed"] = (r.QueueReport ?? new Dictionary<string, object>()).ContainsKey("failed"),
                ["dead"] = (r.QueueReport ?? new Dictionary<string, object>()).ContainsKey("dead")
            });
            if (r.HintFingerprint)
                BeginInvokeSafe(() => Post("offline-sync-needs-finger", new Dictionary<string, object>()));
            BeginInvokeSafe(() => { UpdateSyncStatus(SyncEngine.Last); OfflineHub.Event("status", OfflineHub.Status()); });
        }

        private void HandleLanServer(Dictionary<string, object> m)
        {
            string action = Json.Str(m, "action"), error = "";
            // Even on refusal or error the status is posted back, so the page refreshes. "decide"
            // yields no error text.
            if (!LanServer.CanHost)
                error = "Seule la direction peut faire de cet ordinateur le serveur de l'école.";
            else if (action == "enable") error = LanServer.Enable(true) ?? "";
            else if (action == "disable") error = LanServer.Enable(false) ?? "";
            else if (action == "decide") LanServer.Decide(Json.Str(m, "device"), Json.Str(m, "decision"));
            var s = LanServer.StatusJson();
            s["canHost"] = LanServer.CanHost; s["error"] = error;
            OfflineHub.Event("lan-server", s);
        }

        private void LeaveAccount()
        {
            try
            {
                inOffline = false;
                LanServer.Stop();
                string u = Settings.Get("user_id", ""), h = school.Host;
                // On garde la copie locale tant qu'il reste des saisies à envoyer.
                var st = LocalStore.Current;
                // Any entry not yet sent (pending, retry or lan) keeps the local copy.
                bool keep = st != null && (st.Pending(1).Count > 0);
                LocalStore.CloseCurrent();
                // Wiping needs both a user id and a host.
                if (!keep && u != "" && h != "") LocalStore.WipeAccount(h, u);
                bar.SetStatus("", false);
            }
            catch (Exception ex) { Probe.Log("leave account: " + ex.Message); }
        }

        private void OnIdleTick(object s, EventArgs e) => CheckIdle();
        private void OnKeepAliveTick(object s, EventArgs e) => KeepAlive();
        private void OnUpdateTick(object s, EventArgs e) => CheckUpdates();
        private void OnNetTick(object s, EventArgs e)
        {
            CheckNet();
            // The school is copied first, so the background report uses the value from this tick.
            if (Auth.SignedIn && siteReady) { var sc = school; Task.Run(() => Videos.ReportUsageAsync(sc, false)); }
        }

        private void OnNetReport(NetReport r) => BeginInvokeSafe(() => bar.SetNet(r));
        private void OnDownloadProgress(string name, double frac, bool done) => BeginInvokeSafe(() => bar.SetDownload(name, frac, done));
        private void OnDownloadDone(Dictionary<string, object> d) => BeginInvokeSafe(() =>
                                                                            {
                                                                                bar.Toast(Json.Str(d, "message"));
                                                                                if (view == "downloads") Post("downloads", new Dictionary<string, object> { ["items"] = Downloads.History() });
                                                                            });
        private void OnUpdateReady(UpdateInfo u) => BeginInvokeSafe(() =>
                                                            {
                                                                bool silent = Updater.Silent;
                                                                bar.SetUpdate(u, silent);
                                                                Post("update", new Dictionary<string, object> { ["version"] = u.Version, ["notes"] = u.Notes, ["silent"] = silent });
                                                                if (silent) bar.Toast("Version " + u.Version + " téléchargée en arrière-plan : redémarrez quand vous voulez pour l'installer.");
                                                                // A mandatory update installs while the session is
                                                                // locked.
                                                                if (u.Mandatory && locked) InstallWhileAway();
                                                            });

        private async void OnFirstShown(object s, EventArgs e)
        {
            bootLoader.Begin(this, true);
            await InitAsync();
        }
        /// <summary>
        /// A faulted check counts as unavailable. Result is read only when the task did not fault.
        /// </summary>
        private bool OnHelloAvailability(Task<bool> task) => helloAvailable = !task.IsFaulted && task.Result;
        private void CheckFinger() { fingerAvailable = Biometric.Available(); fingerChecked = true; }
        private void OnHalfDayTick(object s, EventArgs e) => RenewSignIn();
        private void OnTenMinuteTick(object s, EventArgs e)
        {
            if (Tickets().Any(tk => Json.Str(tk, "reply") == "")) RefreshTickets();
        }
        private void OnNetworkAvailabilityChanged(object s, NetworkAvailabilityEventArgs e)
        {
            BeginInvokeSafe(() =>
            {
                CheckNet();
                if (e.IsAvailable && view == "offline") Retry();
                // Back online in the offline space, wait 3 s and then sync.
                if (e.IsAvailable && inOffline) After(3000, () => SyncInBackground(false));
            });
        }

        private void OnZoomFactorChanged(object s, EventArgs e) => OnZoomChanged();
        private void OnContentLoading(object s, CoreWebView2ContentLoadingEventArgs e)
        {
            if (view == "prepare") { prepStage = 2; PrepProgress(70, "Affichage de votre tableau de bord…"); }
        }
        private void OnDomContentLoaded(object s, CoreWebView2DOMContentLoadedEventArgs e)
        {
            if (view == "prepare") { prepStage = 3; PrepProgress(90, "Finalisation…"); }
        }
        private void OnResourceResponse(object s, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            if (view != "prepare") return;
            prepResources++;
            if ((DateTime.UtcNow - prepPosted).TotalMilliseconds < 120) return;
            prepPosted = DateTime.UtcNow;
            double f = prepStage >= 3 ? 90 : prepStage == 2 ? 70 : 50;
            double span = prepStage >= 3 ? 8 : 18;
            // Stages start at 50, 70 and 90. Each resource moves toward the next stage by span ×
            // (1 − e^(−n/25)). For example, 25 resources in stage 1 give 50 + 18 × 0.63 ≈ 61.4.
            // Stage 3 stays below 98. Updates are throttled to one per 120 ms, but every resource
            // is still counted.
            PrepProgress(f + span * (1 - Math.Exp(-prepResources / 25.0)), null);
        }
        private static void OnWebContextMenuRequested(object s, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // A copy is iterated because items are removed from the live collection.
            foreach (var item in e.MenuItems.ToList())
                if (item.Name == "inspectElement" || item.Name == "saveAs" || item.Name == "viewPageSource" || item.Name == "share" || item.Name == "webCapture")
                    e.MenuItems.Remove(item);
        }
        private void RetryFromOffline() { if (view == "offline") Retry(); }
        private void OnPrepareTimeout() { if (view == "prepare") HideOverlay(); }
        private void PostDiagnosticStep(Dictionary<string, object> d) => BeginInvokeSafe(() => Post("diag-step", new Dictionary<string, object> { ["item"] = d }));
        private static string FormatDiagnosticLine(Dictionary<string, object> d)
            => Json.Str(d, "title") + " : " + Json.Str(d, "state") + " — " + Json.Str(d, "detail");
        private void UnlockByFinger()
        {
            // A repeated unlock is ignored.
            if (!locked) return;
            locked = false;
            // If the site never finished loading, re-enter the software instead of revealing a
            // blank view.
            if (siteReady) HideOverlay(); else EnterSoftware("");
        }

        private void OnRecoverFingerState(string state) => BeginInvokeSafe(() => Post("finger-state",
            new Dictionary<string, object> { ["context"] = "recover", ["state"] = state }));

        private void FinishRecover() => Recovered("fingerprint");
    }
}
