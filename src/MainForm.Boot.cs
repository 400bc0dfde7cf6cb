/*
 * Handles startup and web-engine lifecycle for the main form. Boot runs a timed splash sequence:
 * it shows progress steps, runs a bounded network check, then opens the picker or calls Continue.
 * EnterSoftware gets a web ticket URL, retrying while the network recovers, and falls back to the
 * offline or login views before navigating the main web view. RestartEngine rebuilds both WebView2
 * controls and their environment. These methods share the view, env, web and overlay fields.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Disposes and recreates both WebView2 controls, creates a fresh French-language
        /// environment over Paths.WebData, and sets view to "boot" before rerunning SetupOverlay
        /// and SetupWeb; any failure is reported through Probe.Crash instead of being thrown.
        /// </summary>
        private async Task RestartEngine()
        {
            try
            {
                Controls.Remove(web);
                Controls.Remove(overlay);
                web.Dispose();
                overlay.Dispose();
                web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
                overlay = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(web);
                Controls.Add(overlay);
                // Les WebView ajoutés après les barres les recouvriraient :
                // on ré-empile les barres et la surcouche.
                bar.BringToFront();
                progress.BringToFront();
                overlay.BringToFront();
                // WinForms docks controls from the back of the z-order first, so sending the bars
                // back lets them claim their edges before the Fill web views take the remaining
                // area.
                bar.SendToBack();
                progress.SendToBack();
                var options = new CoreWebView2EnvironmentOptions { Language = "fr-FR" };
                env = await CoreWebView2Environment.CreateAsync(null, Paths.WebData, options);
                view = "boot";
                await SetupOverlay();
                await SetupWeb();
                Probe.Info("engine_restarted");
            }
            catch (Exception ex) { Probe.Crash(ex, "engine_restart"); }
        }

        /// <summary>
        /// Turns the school's session cookies into persistent ones expiring 30 days from local
        /// time, so they outlive the browser session; it does nothing without a school, and errors
        /// are swallowed since this is async void.
        /// </summary>
        private async void KeepSessionCookies()
        {
            try
            {
                if (!school.IsSet) return;
                var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync(school.Url);
                foreach (var c in cookies)
                    if (c.IsSession) { c.Expires = DateTime.Now.AddDays(30); web.CoreWebView2.CookieManager.AddOrUpdateCookie(c); }
            }
            catch { }
        }

        /// <summary>
        /// Progress advances through fixed steps (18, 34, 46, 70, then 82 and 94 or just 90, then
        /// 100), with short delays pacing the splash.
        /// </summary>
        private async void Boot()
        {
            bar.SetSchool(school);
            bool generic = !school.IsSet;
            ShowView("splash", generic ? new Dictionary<string, object> { { "generic", true } } : null);
            var started = DateTime.UtcNow;
            await Task.Delay(250);
            Boot(18, "Moteur d'affichage Microsoft Edge prêt");
            await Task.Delay(300);
            if (!generic) RefreshBranding();
            Boot(34, generic ? "Préparation de l'annuaire des établissements" : "Couleurs et logo de l'établissement");
            await Task.Delay(250);
            Boot(46, "Vérification de la connexion…");
            if (!generic)
            {
                var netcheck = NetMonitor.CheckAsync(school);
                // Waits at most 2.5 s, and the check may still be running, so NetMonitor.Last can
                // hold an earlier result.
                await Task.WhenAny(netcheck, Task.Delay(2500));
            }
            else
            {
                await Task.Delay(350);
            }
            var net = NetMonitor.Last.State;
            Boot(70, net == NetState.Offline ? "Pas d'internet : le mode hors ligne prend le relais" : net == NetState.ServerDown ? "Serveur de l'école injoignable pour le moment" : net == NetState.Unknown ? "Connexion en cours de vérification" : "Connexion vérifiée");

            // Session locale encore valide : copie locale sécurisée préparée, aucun ticket requis
            if (Auth.SignedIn && OfflineRole)
            {
                Boot(82, "Ouverture de la copie locale sécurisée…");
                bool localReady = await Task.Run(() => HasLocalCopy);
                Boot(94, localReady ? "Copie locale prête" : "Copie locale à préparer après l'ouverture");
            }
            else
            {
                Boot(90, Auth.SignedIn ? "Session retrouvée" : generic ? "Annuaire prêt" : "Prêt pour la connexion");
            }

            // Pads the splash to at least 1800 ms: after 1300 ms elapsed it waits 500 more; beyond
            // 1800 ms Max clamps to 0.
            int remaining = Math.Max(0, 1800 - (int)(DateTime.UtcNow - started).TotalMilliseconds);
            if (remaining > 0) await Task.Delay(remaining);
            Boot(100, "Prêt");
            await Task.Delay(420);
            // Only moves on if nothing changed the view during the delays, so a later navigation
            // is not overridden.
            if (view == "splash")
            {
                if (generic) ShowView("picker");
                else Continue();
            }
        }

        private async void EnterSoftware(string redirect)
        {
            // Resets the preparation counters before showing step 1.
            prepPct = 0;
            prepResources = 0;
            prepStage = 0;
            ShowView("prepare", new Dictionary<string, object> { { "step", 1 } });
            string url = await Auth.WebTicketUrl(school, redirect);
            int attempt = 0;
            // At most three retries; a good network with a reachable server breaks out early with
            // url still null, falling to the recovery block below.
            while (url == null && attempt < 3)
            {
                NetReport r = await NetMonitor.CheckAsync(school);
                if (r.State == NetState.Good && r.Server) break;
                // Pas encore revenu : on patiente en douceur.
                int wait = NetMonitor.RetryDelaySeconds(attempt);
                // Tells the page why it is waiting and for how many seconds.
                Post("prepare-wait", new Dictionary<string, object> { { "message", r.Advice }, { "seconds", wait } });
                await Task.Delay(wait * 1000);
                // Stops if the user left the prepare view during the wait.
                if (view != "prepare") return;
                url = await Auth.WebTicketUrl(school, redirect);
                attempt++;
            }
            if (url == null)
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    if (CanWorkOffline) { EnterOffline(false); return; }
                    ShowView("offline", new Dictionary<string, object> { { "status", "Pas de connexion internet." }, { "canOffline", false } });
                    return;
                }
                // Refresh is attempted only when signed in; otherwise, or on failure, the user is
                // signed out and sent to login.
                bool renewed = Auth.SignedIn && (await Auth.RefreshAsync(school)).Ok;
                if (!renewed)
                {
                    Auth.SignOut();
                    ShowView("login", new Dictionary<string, object> { { "error", "Votre session a expiré : reconnectez-vous." } });
                    return;
                }
                url = await Auth.WebTicketUrl(school, redirect);
                if (url == null)
                {
                    if (CanWorkOffline) { EnterOffline(false); return; }
                    ShowView("offline", new Dictionary<string, object> { { "status", "Le serveur de l'école ne répond pas pour le moment." } });
                    return;
                }
            }
            Post("prepare-step", new Dictionary<string, object> { { "step", 2 } });
            lastTicketAt = DateTime.UtcNow;
            web.CoreWebView2.Navigate(url);
            // Arms a 25 s timeout for the ticket navigation; lastTicketAt marks when this ticket
            // was obtained.
            After(25000, OnPrepareTimeout);
        }
    }
}
