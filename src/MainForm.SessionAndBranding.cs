/*
 * Keeps the embedded portal session and the school's branding in step with the server.
 * CheckWebSession looks at a navigated URL; if it is the portal's login page with a password
 * field, it either retries through EnterSoftware or, when retries come too fast or too often,
 * signs out and shows the login view with a message. RefreshBranding fetches branding JSON, copies
 * changed fields into school, and only then saves it, updates the bar and posts the new school
 * data.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BraroVo
{
    public partial class MainForm : Form
    {
        // When the embedded page falls back to the portal's login screen,
        // sign in again automatically, or ask the user after repeated failures.
        private async void CheckWebSession(string url)
        {
            try
            {
                if (!Auth.SignedIn || locked) return;
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
                string path = uri.AbsolutePath.ToLowerInvariant();
                string root = new Uri(school.Url + "/").AbsolutePath.ToLowerInvariant();
                bool loginPage = path == root || path == root + "index.php"
                    || path.Contains("login") || path.Contains("connexion.php");
                // A mobile_sso path is skipped even when it contains "login".
                if (!loginPage || path.Contains("mobile_sso")) return;

                // WebView2 returns the script result as JSON text, so a true boolean arrives as
                // the string "true".
                string hasPassword = await web.CoreWebView2.ExecuteScriptAsync(
                    "!!document.querySelector('input[type=password]')");
                if (hasPassword != "true") return;

                // Fewer than 40 seconds since lastTicketAt, or three retries already, counts as a
                // loop.
                if ((DateTime.UtcNow - lastTicketAt).TotalSeconds < 40d || ticketAttempts >= 3)
                {
                    ticketAttempts = 0;
                    Auth.SignOut();
                    ShowView("login", new Dictionary<string, object>
                    {
                        { "error", "Reconnectez-vous pour continuer." }
                    });
                    return;
                }
                ticketAttempts++;
                Probe.Crumb("session web expirée : reconnexion automatique");
                EnterSoftware("");
            }
            catch { }
        }

        // Pulls the school's logo, colours and tagline from the server and
        // stores them when anything changed.
        private async void RefreshBranding()
        {
            try
            {
                string json = await Http.GetStringAsync(school.ApiBase + "/app/branding.php");
                Dictionary<string, object> branding = Json.Read(json);
                bool changed = false;
                // An empty logo_url is ignored, so a missing field never clears the stored logo.
                if (Json.Str(branding, "logo_url") != "" && Json.Str(branding, "logo_url") != school.LogoUrl)
                {
                    school.LogoUrl = Json.Str(branding, "logo_url");
                    changed = true;
                }
                // Colours are only taken when they start with "#".
                if (Json.Str(branding, "primary").StartsWith("#") && Json.Str(branding, "primary") != school.Primary)
                {
                    school.Primary = Json.Str(branding, "primary");
                    changed = true;
                }
                if (Json.Str(branding, "accent").StartsWith("#") && Json.Str(branding, "accent") != school.Accent)
                {
                    school.Accent = Json.Str(branding, "accent");
                    changed = true;
                }
                // Unlike the other fields, an empty tagline does replace the stored one.
                if (Json.Str(branding, "tagline") != school.Tagline)
                {
                    school.Tagline = Json.Str(branding, "tagline");
                    changed = true;
                }
                if (changed)
                {
                    school.Save();
                    bar.SetSchool(school);
                    Post("school", new Dictionary<string, object> { { "school", school.ToJson() } });
                }
            }
            catch { }
        }
    }
}
