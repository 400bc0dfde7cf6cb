/*
 * Receives each JSON message the overlay page posts to its WebView2, reads its "cmd" field and
 * runs the matching branch of one switch. The branches drive sign-in, locking, code recovery,
 * printing, downloads, diagnostics and support, mostly through the form's helpers. Replies go back
 * through Post, which copies the data, adds a "type" key and posts it as JSON to the overlay. The
 * branches read and change state shared with the rest of the form: view, locked, siteReady,
 * recovering, switching, pollToken, lastDiagnostic and school. The handler is async void, so every
 * awaited branch runs inside one try whose catch logs the failure and tells the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroVo
{
    public partial class MainForm : Form
    {
        async void OnOverlayMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> message;
            // A message that is not valid JSON is dropped with no reply and no log, before the
            // outer try is reached.
            try { message = Json.Read(e.WebMessageAsJson); }
            catch { return; }
            // An unknown or missing cmd matches no case, so nothing runs and the page gets no
            // answer.
            string cmd = Json.Str(message, "cmd");
            try
            {
                switch (cmd)
                {
                    case "ready":
                        // The first "ready" arrives while the view is still "boot": Start ends the
                        // boot loader and starts the boot. Any later "ready" re-sends the current
                        // view with no data, so a reloaded page draws the same screen again.
                        if (view == "boot")
                        {
                            Start();
                            if (!string.IsNullOrEmpty(Program.StartupLink))
                            {
                                string link = Program.StartupLink;
                                // The startup link is cleared before it is scheduled, so a second
                                // "ready" cannot open it twice; After runs OnProtocol once on the
                                // UI thread 2100 ms later.
                                Program.StartupLink = null;
                                After(2100, () => OnProtocol(link));
                            }
                            break;
                        }
                        ShowView(view, null);
                        break;
                    case "search":
                        // The query is sent back with its results, and the search is awaited
                        // before the reply is built.
                        Post("results", new Dictionary<string, object>
                        {
                            { "q", Json.Str(message, "q") },
                            { "schools", await SearchSchools(Json.Str(message, "q")) }
                        });
                        break;
                    case "select":
                        await SelectSchool(message);
                        break;
                    case "login":
                        // All three login paths pass their AuthResult to AfterAuth, which decides
                        // what the page shows next.
                        await AfterAuth(await Auth.Login(school, Json.Str(message, "user"), Json.Str(message, "pass")));
                        break;
                    case "login-qr":
                        await AfterAuth(await Auth.LoginQr(school, Json.Str(message, "code")));
                        break;
                    case "login-parent":
                        await AfterAuth(await Auth.LoginParent(school, Json.Str(message, "user"), Json.Str(message, "pass")));
                        break;
                    case "activate-parent":
                    {
                        AuthResult result = await Auth.ActivateParent(school, Json.Str(message, "code"));
                        // A successful activation that returns a parent login hands the
                        // credentials to the page and skips AfterAuth. A failure, or success with
                        // an empty login, goes through AfterAuth.
                        if (result.Ok && result.ParentLogin != "")
                        {
                            Post("parent-ready", new Dictionary<string, object> { { "login", result.ParentLogin }, { "password", result.ParentPassword } });
                            break;
                        }
                        await AfterAuth(result);
                        break;
                    }
                    case "parent-continue":
                        // Continue picks the next screen from the state: picker, login, code
                        // setup, lock, or the software itself.
                        Continue();
                        break;
                    case "google":
                        // The Google sign-in page opens in the user's browser on the school's own
                        // host, and the overlay is told to wait.
                        OpenExternal(school.Url + "/auth/google_login.php?action=app");
                        Post("google-wait", null);
                        break;
                    case "account":
                        await SwitchAccount(Json.Str(message, "key"));
                        break;
                    case "forget-account":
                        Auth.ForgetAccount(Json.Str(message, "key"));
                        ShowView("login", new Dictionary<string, object> { { "panel", "accounts" } });
                        break;
                    case "cancel-device":
                        // pollToken is cleared before the login view is shown again.
                        pollToken = null;
                        ShowView("login", null);
                        break;
                    case "setpin":
                    {
                        // Only kind "password" sets a password; any other kind, including a
                        // missing one, sets a PIN. A null error means the code was saved.
                        string error = Json.Str(message, "kind") == "password"
                            ? LockService.SetPassword(Json.Str(message, "pin"))
                            : LockService.SetPin(Json.Str(message, "pin"));
                        if (error != null)
                        {
                            Post("pin-error", new Dictionary<string, object> { { "message", error } });
                            break;
                        }
                        Probe.Info("lock_configured", null);
                        // The order matters: the form is unlocked first, the recovery flag is
                        // cleared with its own toast, and then the site is shown if it already
                        // loaded, or the software is entered if not.
                        locked = false;
                        if (recovering)
                        {
                            recovering = false;
                            bar.Toast("Nouveau code enregistré : vous reprenez là où vous étiez.");
                        }
                        if (siteReady)
                        {
                            HideOverlay();
                            bar.Toast("Nouveau code enregistré.");
                            break;
                        }
                        EnterSoftware("");
                        break;
                    }
                    case "unlock":
                    {
                        bool ok;
                        // Verify returns the message to show and reports success through ok; only
                        // ok decides whether the form unlocks.
                        string error = LockService.Verify(Json.Str(message, "pin"), out ok);
                        if (!ok)
                        {
                            Post("pin-error", new Dictionary<string, object> { { "message", error } });
                            break;
                        }
                        // Any running fingerprint scan is stopped before the form unlocks.
                        StopFinger();
                        locked = false;
                        if (siteReady) HideOverlay();
                        else EnterSoftware("");
                        break;
                    }
                    case "forgot-start":
                        ShowRecover();
                        break;
                    case "recover-finger":
                        RecoverFinger();
                        break;
                    case "recover-hello":
                    {
                        // A null error means Windows Hello confirmed the user. Recovered then
                        // shows the setup view with "recover" set, and recovering stays true until
                        // "setpin" succeeds.
                        string error = await Hello.VerifyAsync(Handle, "Vérifiez votre identité pour créer un nouveau code");
                        if (error != null)
                        {
                            Post("recover-error", new Dictionary<string, object> { { "message", error } });
                            break;
                        }
                        Recovered("windows_hello");
                        break;
                    }
                    case "recover-account":
                    {
                        // The account password is checked against the current school; as with
                        // Hello, a null error means success.
                        string error = await Auth.VerifyAccountPassword(school, Json.Str(message, "password"));
                        if (error != null)
                        {
                            Post("recover-error", new Dictionary<string, object> { { "message", error } });
                            break;
                        }
                        Recovered("account_password");
                        break;
                    }
                    case "recover-back":
                        // ShowLock clears recovering and restarts the fingerprint scan if it is
                        // enabled and available.
                        ShowLock();
                        break;
                    case "forgot":
                        await ForgotPin();
                        break;
                    case "retry":
                        // Before the site has loaded once there is nothing to reload, so the
                        // software is entered instead.
                        if (siteReady) Retry();
                        else EnterSoftware("");
                        break;
                    case "close-view":
                        // Closing a panel always ends account switching. While locked the lock
                        // screen stays; otherwise the site is shown, or Continue picks the next
                        // screen if the site never loaded.
                        switching = false;
                        if (locked) break;
                        if (siteReady) HideOverlay();
                        else Continue();
                        break;
                    case "lock-delay":
                        // The minutes arrive as a JSON number read as long and are narrowed to
                        // int. CheckIdle compares idle time against this value.
                        LockService.IdleMinutes = (int)Json.Long(message, "minutes");
                        Post("saved", null);
                        break;
                    case "change-school":
                        ChangeSchool();
                        break;
                    case "signout":
                        await SignOut();
                        break;
                    case "offline-open":
                        EnterOffline(true);
                        break;
                    case "sync-now":
                        SyncInBackground(true);
                        break;
                    case "report":
                        ShowHub("support");
                        break;
                    case "support-open":
                        LoadSupportContacts();
                        RefreshTickets();
                        break;
                    case "finger-start":
                        StartFinger(Json.Str(message, "context"));
                        break;
                    case "finger-off":
                        Biometric.Enabled = false;
                        StopFinger();
                        Post("finger-off", null);
                        break;
                    case "videos-load":
                        LoadVideos(Json.Bool(message, "force"));
                        break;
                    case "video-open":
                    {
                        string id = Json.Str(message, "id");
                        // Only ids of 6 to 20 letters, digits, underscores or hyphens open a
                        // player: "abc_12-X" passes, while "abc" (too short) or "a b c d" (spaces)
                        // is ignored silently.
                        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{6,20}$")) break;
                        new VideoForm(env, this, id, Json.Str(message, "title")).Show(this);
                        break;
                    }
                    case "install-update":
                        InstallUpdate();
                        break;
                    case "open":
                        OpenExternal(Json.Str(message, "url"));
                        break;
                    case "legal":
                        OpenLegal(Json.Str(message, "page"));
                        break;
                    case "help":
                        // Help opens only for a signed-in, unlocked user; otherwise the message is
                        // ignored.
                        if (!Auth.SignedIn || locked) break;
                        ShowHub("help");
                        break;
                    case "printers":
                    case "support":
                    case "downloads":
                    case "whatsnew":
                        // These four go through Command, which drops them while locked and
                        // otherwise opens the matching panel of the control centre with its data.
                        Command(cmd);
                        break;
                    case "print-save":
                        // Copies and width are read as long and narrowed to int before the profile
                        // is saved.
                        PrintService.Save(Json.Str(message, "key"), Json.Str(message, "printer"), Json.Bool(message, "direct"),
                            (int)Json.Long(message, "copies"), (int)Json.Long(message, "width"));
                        Post("saved", null);
                        break;
                    case "print-test":
                    {
                        // The key and the school name are read on the UI thread before Task.Run,
                        // so the printing runs off the UI thread. A null failure means the page
                        // was sent, and "ok" mirrors that.
                        string key = Json.Str(message, "key");
                        string schoolName = school.Name;
                        string failure = await Task.Run(() => PrintTestPage(key, schoolName));
                        Post("print-result", new Dictionary<string, object>
                        {
                            { "message", failure ?? "Page de test envoyée à l'imprimante." },
                            { "ok", failure == null }
                        });
                        break;
                    }
                    case "print-test-escpos":
                    {
                        // The test ticket always goes to the printer of the "thermal" profile.
                        string printer = PrintService.Profile("thermal").Printer;
                        string schoolName = school.Name;
                        string failure = await Task.Run(() => PrintTestTicket(printer, schoolName));
                        Post("print-result", new Dictionary<string, object>
                        {
                            { "message", failure ?? "Ticket ESC/POS envoyé (avec coupe du papier)." },
                            { "ok", failure == null }
                        });
                        break;
                    }
                    case "dl-open":
                    case "dl-folder":
                    case "dl-print":
                    {
                        // Substring(3) drops the "dl-" prefix: "dl-open" gives "open", "dl-folder"
                        // gives "folder", "dl-print" gives "print". A null info means there is
                        // nothing to tell the page.
                        string info = Downloads.Act(cmd.Substring(3), Json.Str(message, "path"));
                        if (info == null) break;
                        Post("info", new Dictionary<string, object> { { "message", info } });
                        break;
                    }
                    case "dl-forget":
                        Downloads.Forget(Json.Str(message, "path"));
                        // The updated history is sent back at once, so the page's list drops the
                        // forgotten item.
                        Post("downloads", new Dictionary<string, object> { { "items", Downloads.History() } });
                        break;
                    case "diag-run":
                    {
                        // PostDiagnosticStep is handed to the run as each step's callback. The
                        // finished list is kept in lastDiagnostic, so the next support ticket can
                        // include it.
                        List<Dictionary<string, object>> items = await Diagnostics.RunAsync(school, PostDiagnosticStep);
                        lastDiagnostic = items;
                        Post("diag-done", new Dictionary<string, object> { { "items", items.ToArray() } });
                        break;
                    }
                    case "support-ticket":
                    {
                        // The reference is "T-", the local time as yyMMdd-HHmm, then the first
                        // four characters of the install id in upper case. For example, an id
                        // starting "ab12" ends the reference in "-AB12".
                        string reference = "T-" + DateTime.Now.ToString("yyMMdd-HHmm") + "-" + Settings.InstallId.Substring(0, 4).ToUpperInvariant();
                        // Without an earlier diagnostic run, the ticket carries no diagnostic
                        // section.
                        string diagnostic = lastDiagnostic != null
                            ? string.Join("\n", lastDiagnostic.Select(FormatDiagnosticLine))
                            : "";
                        // The ticket travels as a Probe event. Its note joins the category, the
                        // text, the optional contact, the reference and the diagnostic lines.
                        Probe.Info("support_ticket", new Dictionary<string, object>
                        {
                            { "note", "[" + Json.Str(message, "category") + "] " + Json.Str(message, "text")
                                + (Json.Str(message, "contact") != "" ? "\nContact : " + Json.Str(message, "contact") : "")
                                + "\nRéférence : " + reference
                                + (diagnostic != "" ? "\n\nDiagnostic :\n" + diagnostic : "") },
                            { "message", reference }
                        });
                        // A local copy goes first into the "tickets" setting, newest first. The
                        // flush is awaited before "ticket-sent" is posted, so the page shows the
                        // reference only after the send completes.
                        SaveTicket(reference, Json.Str(message, "category"), Json.Str(message, "text"));
                        await Probe.FlushAsync();
                        Post("ticket-sent", new Dictionary<string, object> { { "ref", reference } });
                        RefreshTickets();
                        break;
                    }
                    case "quick-assist":
                        // The executable is tried first, then the URI scheme; the page is told
                        // only if both starts throw.
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("quickassist.exe") { UseShellExecute = true });
                        }
                        catch
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-quick-assist:") { UseShellExecute = true });
                            }
                            catch
                            {
                                Post("info", new Dictionary<string, object> { { "message", "Assistance rapide introuvable : installez-la depuis le Microsoft Store." } });
                            }
                        }
                        break;
                    case "whatsapp":
                    {
                        // Only digits are kept. A ten-digit number starting with 0 has that 0
                        // replaced by 243, so "(081) 234-5678" becomes "0812345678" and then
                        // "243812345678". A number left with fewer than 9 digits is ignored.
                        string phone = new string(Json.Str(message, "phone").Where(char.IsDigit).ToArray());
                        if (phone.StartsWith("0") && phone.Length == 10) phone = "243" + phone.Substring(1);
                        if (phone.Length < 9) break;
                        OpenExternal("https://wa.me/" + phone + "?text=" + Uri.EscapeDataString("Bonjour, j'ai besoin d'aide avec BraroVo Pro (Windows " + Config.Version + ")."));
                        break;
                    }
                    case "whatsapp-support":
                        // The prefilled message carries the school name, the user name and the app
                        // version.
                        OpenExternal("https://wa.me/243000000000?text=" + Uri.EscapeDataString(
                            "Bonjour Nordel Systèmes, j'ai besoin d'aide avec BraroVo Pro.\nÉcole : " + school.Name
                            + "\nUtilisateur : " + Auth.UserName + "\nApplication Windows " + Config.Version));
                        break;
                    case "mail":
                    {
                        string email = Json.Str(message, "email");
                        // Any address without "@" is ignored. The subject and body are escaped
                        // with Uri.EscapeDataString so line breaks and accents survive in the
                        // mailto link.
                        if (!email.Contains("@")) break;
                        OpenExternal("mailto:" + email
                            + "?subject=" + Uri.EscapeDataString("Assistance BraroVo Pro — " + school.Name)
                            + "&body=" + Uri.EscapeDataString("Bonjour,\n\nÉcole : " + school.Name + "\nUtilisateur : " + Auth.UserName
                                + "\nApplication Windows " + Config.Version + "\n\nDescription du problème :\n"));
                        break;
                    }
                    case "hello-unlock":
                    {
                        // This branch acts only on a locked form where Hello was found available.
                        // The fingerprint scan is stopped before the Hello prompt opens.
                        if (!locked || !helloAvailable) break;
                        StopFinger();
                        string error = await Hello.VerifyAsync(Handle, "Déverrouiller BraroVo Pro");
                        if (error != null)
                        {
                            // "soft" marks a failed Hello check on the PIN error, as opposed to a
                            // wrong code.
                            Post("pin-error", new Dictionary<string, object> { { "message", error }, { "soft", true } });
                            break;
                        }
                        Probe.Info("hello_unlock", null);
                        locked = false;
                        if (siteReady) HideOverlay();
                        else EnterSoftware("");
                        break;
                    }
                    case "hello-toggle":
                    {
                        bool on = Json.Bool(message, "on");
                        // Only turning Hello on needs a successful check; turning it off never
                        // prompts. On failure the page is told it is off, and Hello.Enabled keeps
                        // its old value.
                        if (on)
                        {
                            string error = await Hello.VerifyAsync(Handle, "Activer Windows Hello pour BraroVo Pro");
                            if (error != null)
                            {
                                Post("hello-state", new Dictionary<string, object> { { "on", false }, { "message", error } });
                                break;
                            }
                        }
                        Hello.Enabled = on;
                        Post("hello-state", new Dictionary<string, object>
                        {
                            { "on", on },
                            { "message", on ? "Windows Hello activé : empreinte, visage ou code Windows." : "Windows Hello désactivé." }
                        });
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from a branch, including awaited calls, is logged as a crash
                // tagged "overlay_" plus the command. The page then gets a generic "auth-error"
                // whatever the command was.
                Probe.Crash(ex, "overlay_" + cmd, false);
                Post("auth-error", new Dictionary<string, object> { { "message", "Une erreur est survenue. Réessayez." } });
            }
        }
    }
}
