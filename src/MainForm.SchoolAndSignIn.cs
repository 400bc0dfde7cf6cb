using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroVo
{
    public partial class MainForm : Form
    {
        #region Établissement

        /// <summary>
        /// A null query is sent as an empty one. On any failure the method returns a one-element
        /// array holding an "error" entry, so callers get a message to show instead of an
        /// exception.
        /// </summary>
        async Task<object[]> SearchSchools(string q)
        {
            try
            {
                string json = await Http.GetStringAsync(Config.DirectoryUrl + "/api/search-schools.php?limit=100&q=" + Uri.EscapeDataString(q == null ? "" : q));
                var res = Json.Read(json);
                object v;
                res.TryGetValue("schools", out v);
                // A missing or non-array "schools" value gives an empty array.
                return v as object[] ?? new object[0];
            }
            catch (Exception ex) { Probe.Log("search: " + ex.Message); return new object[] { new Dictionary<string, object> { { "error", "Annuaire injoignable : vérifiez votre connexion internet." } } }; }
        }

        async Task SelectSchool(Dictionary<string, object> m)
        {
            var s = new School();
            s.Id = Json.Str(m, "id");
            s.Name = Json.Str(m, "name");
            s.City = Json.Str(m, "city");
            // The trailing slash is trimmed so the comparison with the stored school URL in the
            // changed check is not thrown off by a trailing slash.
            s.Url = Json.Str(m, "url").TrimEnd('/');
            s.LogoUrl = Json.Str(m, "logo");
            if (!s.IsSet) { Post("pick-error", new Dictionary<string, object> { { "message", "Cet établissement n'est pas encore disponible en ligne." } }); return; }
            try
            {
                // Branding only overrides the directory values when present: name and logo must be
                // non-empty and colours must start with '#', while tagline and sigle are always
                // overwritten. A failed request is only logged and keeps the directory values.
                var b = Json.Read(await Http.GetStringAsync(s.ApiBase + "/app/branding.php"));
                if (Json.Str(b, "name") != "") s.Name = Json.Str(b, "name");
                if (Json.Str(b, "logo_url") != "") s.LogoUrl = Json.Str(b, "logo_url");
                if (Json.Str(b, "primary").StartsWith("#")) s.Primary = Json.Str(b, "primary");
                if (Json.Str(b, "accent").StartsWith("#")) s.Accent = Json.Str(b, "accent");
                s.Tagline = Json.Str(b, "tagline");
                s.Sigle = Json.Str(b, "sigle");
            }
            catch (Exception ex) { Probe.Log("branding: " + ex.Message); }
            // This must be computed before school is replaced. A first selection (empty stored
            // Url) never clears the session, and neither does reselecting the same URL.
            bool changed = school.Url != "" && school.Url != s.Url;
            school = s;
            school.Save();
            Probe.Info("school_selected", null);
            bar.SetSchool(school);
            if (changed) { siteReady = false;  await ClearSession(); }
            ShowView("splash", null);
            // Shows the splash view, then calls Continue after 1500 ms.
            After(1500, Continue);
        }

        async Task SignOut()
        {
            // Local account state is dropped before the web session is cleared. Navigating to
            // about:blank ignores any exception.
            LeaveAccount();
            Auth.SignOut();
            await ClearSession();
            siteReady = false; locked = false;
            try { web.CoreWebView2.Navigate("about:blank"); } catch { }
            Probe.Info("signout", null);
            ShowView("login", null);
        }

        async Task ForgotPin()
        {
            // The PIN is forgotten before signing out, so the next sign-in needs a new code.
            LockService.Forget();
            Probe.Info("lock_forgotten", null);
            await SignOut();
            Post("info", new Dictionary<string, object> { { "message", "Par sécurité, reconnectez-vous puis créez un nouveau code." } });
        }

        #endregion

        #region Authentification

        // ---------------------------------------------------------- auth
        async Task AfterAuth(AuthResult r)
        {
            // Connexion validée, mais poste non approuvé : le serveur garde la
            // demande et l'administration de l'établissement valide l'appareil.
            if (r.DevicePending && !string.IsNullOrEmpty(r.PollToken))
            {
                // pollToken works as a cancel flag. If it is set to anything else, the loop stops
                // at the next check. The limit is 180 polls four seconds apart, about 12 minutes
                // at most.
                pollToken = r.PollToken;
                Post("device-wait", new Dictionary<string, object> { { "message", r.Error } });
                Probe.Info("device_pending", null);
                string token = pollToken;
                for (int i = 0; i < 180 && pollToken == token; i++)
                {
                    await Task.Delay(4000);
                    if (pollToken != token) break;
                    string st = await Auth.PollDevice(school, token);
                    // Other statuses, such as pending, keep the loop waiting.
                    if (st == "approved")
                    {
                        pollToken = null;
                        Probe.Info("login_ok", null);
                        siteReady = false;
                        Continue();
                        break;
                    }
                    if (st == "rejected" || st == "expired" || st == "denied")
                    {
                        pollToken = null;
                        Post("auth-error", new Dictionary<string, object> { { "message", st == "expired" ? "La demande a expiré. Reconnectez-vous." : "L'administration a refusé cet ordinateur." } });
                        break;
                    }
                }
                // Still unanswered when the polling ends: the wait is over, as for an expired
                // request.
                if (pollToken == token)
                {
                    pollToken = null;
                    Post("auth-error", new Dictionary<string, object> { { "message", "La demande a expiré. Reconnectez-vous." } });
                }
                return;
            }
            if (!r.Ok) { Post("auth-error", new Dictionary<string, object> { { "message", r.Error } }); return; }
            Probe.Info("login_ok", null);
            // When switching accounts with a PIN set, the new account opens in place of the normal
            // Continue path.
            if (switching && LockService.HasPin)
            {
                await OpenAsNewAccount();
                return;
            }
            siteReady = false;
            Continue();
        }

        async Task SwitchAccount(string key)
        {
            // Captured before ResumeAccount changes the sign-in state. It records whether the
            // software was open and unlocked when the switch started.
            bool openBeforeSwitch = Auth.SignedIn && !locked && (siteReady || switching);
            Post("busy", null);
            var r = await Auth.ResumeAccount(school, key);
            if (!r.Ok)
            {
                // Returns to the login view's accounts panel so another account can be chosen.
                if (view != "login") ShowView("login", new Dictionary<string, object> { { "panel", "accounts" } });
                Post("auth-error", new Dictionary<string, object> { { "message", r.Error } });
                return;
            }
            Probe.Info("account_switch", null);
            if (openBeforeSwitch && LockService.HasPin) await OpenAsNewAccount();
            else { siteReady = false; Continue(); }
        }

        async Task OpenAsNewAccount()
        {
            // The switching flag is cleared first, so a later AfterAuth does not route here again.
            switching = false;
            await ClearSession();
            siteReady = false; locked = false;
            bar.SetUser(Auth.UserName, Auth.UserRole);
            EnterSoftware("");
            bar.Toast("Vous êtes maintenant connecté en tant que " + Auth.UserName + ".");
        }

        #endregion

        #region Protocol / cycle de vie

        /// <summary>
        /// The method is async void, so every exception is caught here and reported as a non-fatal
        /// crash. The window is restored and activated even when the URL is then ignored.
        /// </summary>
        async void OnProtocol(string url)
        {
            try
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
                Activate();
                if (string.IsNullOrEmpty(url) || !url.StartsWith("brarovo://", StringComparison.OrdinalIgnoreCase) || !school.IsSet) return;
                string q = url.Contains("?") ? url.Substring(url.IndexOf('?') + 1) : "";
                string code = "", err = "";
                foreach (string p in q.Split(new char[] { '&' }))
                {
                    string[] kv = p.Split(new char[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    if (kv[0] == "code") code = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                    if (kv[0] == "error") err = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                }
                // A missing code means the login was cancelled or failed, and the returned error
                // is shown when there is one.
                if (code == "") { ShowView("login", new Dictionary<string, object> { { "error", err == "" ? "Connexion Google annulée." : err } }); return; }
                if (view != "login") ShowView("login", null);
                Post("busy", null);
                await AfterAuth(await Auth.LoginGoogle(school, code));
            }
            catch (Exception ex) { Probe.Crash(ex, "protocol", false); }
        }

        async Task ClearSession()
        {
            // Failures are only logged, so callers go on as if the session were cleared.
            try { await web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.Cookies); }
            catch (Exception ex) { Probe.Log("clear: " + ex.Message); }
        }

        #endregion
    }
}
