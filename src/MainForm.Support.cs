/*
 * Handles fingerprint scans that enable the feature, unlock the lock screen or recover access, and
 * also loads help videos, syncs support ticket replies, loads support contacts and renews the
 * sign-in token. Every result goes to the UI through Post messages. The fingerprint paths share
 * fingerCts. Each new scan stops the previous one, waits for the reader to go idle, then installs
 * its own token source, so earlier timers and results can see they were replaced. The ticket and
 * contact loaders catch failures and still post a fallback, so the UI gets an answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BraroVo
{
    // Support, biométrie, vidéos et renouvellement du jeton.
    public partial class MainForm
    {
        // Lecture d'empreinte : "test" active l'empreinte, sinon elle déverrouille
        // le poste depuis l'écran de verrouillage.
        async void StartFinger(string context)
        {
            // The reader is probed only on the first call, and the result stays cached in
            // fingerAvailable for every later call.
            if (!fingerChecked)
            {
                fingerAvailable = Biometric.Available();
                fingerChecked = true;
            }
            if (!fingerAvailable)
            {
                // Pas de lecteur : l'activation passe par Windows Hello s'il est présent.
                if (context == "test" && helloAvailable)
                    await EnableFingerByHello();
                else
                    Post("finger-state", new Dictionary<string, object> { { "context", context }, { "state", "error" }, { "message", "Aucun lecteur d'empreintes accessible sur cet ordinateur." } });
                return;
            }
            StopFinger();
            // Polls Busy every 100 ms, at most 20 times (about 2 s). If the reader is still busy,
            // the scan starts anyway and may return "busy", which is then dropped without a
            // message.
            for (int i = 0; i < 20 && Biometric.Busy; i++) await Task.Delay(100);
            var cts = new CancellationTokenSource();
            // The 15 s timer below compares fingerCts with its own cts, so a scan started later
            // turns that timer into a no-op.
            fingerCts = cts;
            if (!Controls.Contains(focusSink)) Controls.Add(focusSink);
            Activate();
            focusSink.Focus();
            bool gotSample = false;
            // Aucun échantillon en 15 s pendant l'activation : on bascule sur Windows Hello.
            if (context == "test")
                After(15000, () =>
                {
                    // Cancelling first makes the pending ScanAsync end on the cancellation check,
                    // so only the Windows Hello path reports to the UI.
                    if (fingerCts == cts && !gotSample)
                    {
                        cts.Cancel();
                        EnableFingerByHello();
                    }
                });
            string err = await Biometric.ScanAsync(st =>
            {
                // Any status other than "scan" counts as a sample, and the flag never resets for
                // this scan.
                gotSample |= st != "scan";
                // The status callback is marshalled with BeginInvokeSafe before Post is called.
                BeginInvokeSafe(() => Post("finger-state", new Dictionary<string, object> { { "context", context }, { "state", st } }));
            }, cts.Token);
            Probe.Info("fingerprint_result", new Dictionary<string, object> { { "context", context }, { "message", err ?? "ok" } });
            // Superseded, cancelled or busy scans end silently, so no stale error reaches the UI.
            if (cts.IsCancellationRequested || err == "canceled" || err == "busy") return;
            if (err != null)
            {
                Post("finger-state", new Dictionary<string, object> { { "context", context }, { "state", "error" }, { "message", err } });
                // Only the activation context falls back to Windows Hello after a reader error.
                // Other contexts keep the error state.
                if (context == "test" && helloAvailable) await EnableFingerByHello();
                return;
            }
            Post("finger-state", new Dictionary<string, object> { { "context", context }, { "state", "ok" } });
            if (context == "test")
            {
                Biometric.Enabled = true;
                Probe.Info("hello_unlock", new Dictionary<string, object> { { "method", "fingerprint_enabled" } });
                return;
            }
            // Unlocks only if the machine is still locked and the lock view is still shown when
            // the scan completes.
            if (locked && view == "lock")
            {
                Probe.Info("hello_unlock", new Dictionary<string, object> { { "method", "fingerprint" } });
                After(650, UnlockByFinger);
            }
        }

        // Activation de l'empreinte confirmée par Windows Hello.
        async Task EnableFingerByHello()
        {
            Post("finger-state", new Dictionary<string, object> { { "context", "test" }, { "state", "scan" }, { "message", "Confirmez avec Windows Hello (empreinte ou code Windows)…" } });
            string err = await Hello.VerifyAsync(Handle, "Activer l'empreinte pour BraroVo Pro");
            if (err != null)
            {
                Post("finger-state", new Dictionary<string, object> { { "context", "test" }, { "state", "error" }, { "message", err } });
                return;
            }
            // A Hello confirmation enables both Biometric and Hello.
            Biometric.Enabled = true;
            Hello.Enabled = true;
            Probe.Info("hello_unlock", new Dictionary<string, object> { { "method", "fingerprint_enabled_hello" } });
            Post("finger-state", new Dictionary<string, object> { { "context", "test" }, { "state", "ok" }, { "message", "Empreinte activée ✓" } });
        }

        // Lecture d'empreinte pour la récupération d'accès.
        async void RecoverFinger()
        {
            // Same preparation as StartFinger, but with no Hello fallback and no 15 s timeout.
            // Statuses go to OnRecoverFingerState.
            StopFinger();
            for (int i = 0; i < 20 && Biometric.Busy; i++) await Task.Delay(100);
            var cts = new CancellationTokenSource();
            fingerCts = cts;
            if (!Controls.Contains(focusSink)) Controls.Add(focusSink);
            Activate();
            focusSink.Focus();
            string err = await Biometric.ScanAsync(OnRecoverFingerState, cts.Token);
            if (cts.IsCancellationRequested || err == "canceled" || err == "busy") return;
            if (err != null)
            {
                Post("finger-state", new Dictionary<string, object> { { "context", "recover" }, { "state", "error" }, { "message", err } });
                return;
            }
            Post("finger-state", new Dictionary<string, object> { { "context", "recover" }, { "state", "ok" } });
            // FinishRecover runs 600 ms after the ok state has been posted.
            After(600, FinishRecover);
        }

        // Liste des vidéos d'aide.
        async void LoadVideos(bool force)
        {
            var items = await Videos.LoadAsync(force);
            Post("videos", new Dictionary<string, object> { { "items", items.ToArray() }, { "channel", "https://www.youtube.com/@ExampleChannel" } });
        }

        // Réponses du support aux demandes de cet ordinateur : chaque demande
        // connue du serveur est marquée reçue, une nouvelle réponse est notifiée.
        async void RefreshTickets()
        {
            try
            {
                var list = Tickets();
                // With no local tickets, or no school configured, the stored list is posted
                // unchanged and the server is not contacted.
                if (list.Count == 0 || !school.IsSet)
                { Post("tickets", new Dictionary<string, object> { { "items", list.ToArray() } }); return; }
                // Only the install id and each ticket's "ref" are sent.
                var payload = new Dictionary<string, object> { { "install_id", Settings.InstallId }, { "refs", list.Select(x => Json.Str(x, "ref")).ToArray() } };
                string json = Json.Write(payload);
                var r = await Http.PostAsync(school.ApiBase + "/app/support_status.php",
                    new StringContent(json, Encoding.UTF8, "application/json"));
                var doc = Json.Read(await r.Content.ReadAsStringAsync());
                doc.TryGetValue("tickets", out var srvList);
                bool changed = false;
                // A missing or non-array "tickets" value counts as empty, and entries that are not
                // dictionaries are skipped.
                foreach (var srv in (srvList as object[] ?? new object[0]).OfType<Dictionary<string, object>>())
                {
                    // The first local ticket with the same ref is updated. Server entries with no
                    // local match are ignored.
                    var mine = list.FirstOrDefault(x => Json.Str(x, "ref") == Json.Str(srv, "ref"));
                    if (mine == null) continue;
                    mine["received"] = true;
                    string reply = Json.Str(srv, "reply");
                    // An empty server reply never overwrites a local one. Example: local "" and
                    // server "Merci" stores the reply and sets changed. A second refresh with the
                    // same "Merci" changes nothing and shows no toast.
                    if (reply != "" && Json.Str(mine, "reply") != reply)
                    { mine["reply"] = reply; mine["replied_at"] = Json.Str(srv, "replied_at");
                        changed = true; }
                }
                // The list is saved on every successful sync, even when only the received flags
                // changed.
                Settings.Set("tickets", Json.Write(list));
                Post("tickets", new Dictionary<string, object> { { "items", list.ToArray() } });
                if (changed) bar.Toast("Le support a répondu à votre demande (Centre de contrôle › Support).");
            }
            catch (Exception ex) { Probe.Log("tickets: " + ex.Message); Post("tickets", new Dictionary<string, object> { { "items", Tickets().ToArray() } }); }
        }
        /// <summary>
        /// Reads phone and email from the nested "school" object when the response has one,
        /// otherwise from the top level. On any failure it posts empty phone and email, still with
        /// the school name.
        /// </summary>
        async void LoadSupportContacts()
        {
            try
            {
                var doc = Json.Read(await Http.GetStringAsync(school.Url + "/api/v1/public/school-info.php"));
                if (doc.TryGetValue("school", out var s) && s is Dictionary<string, object>) doc = (Dictionary<string, object>)s;
                Post("support-contacts", new Dictionary<string, object> { { "phone", Json.Str(doc, "phone") }, { "email", Json.Str(doc, "email") }, { "name", school.Name } });
            } catch { Post("support-contacts", new Dictionary<string, object> { { "phone", "" }, { "email", "" }, { "name", school.Name } }); }
        }

        // Renouvelle le jeton tant que le serveur est joignable, au plus une
        // fois toutes les 11 h.
        async void RenewSignIn()
        {
            try
            {
                // Returns when signed out, or when the last successful renewal is less than 11 h
                // old. A missing or unparsable stamp counts as due. Example: renewed at 08:00 UTC,
                // a call at 18:00 (10 h) returns, and a call at 19:30 refreshes.
                if (!Auth.SignedIn ||
                    (DateTime.TryParse(Settings.Get("token_renewed", ""), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var renewed) &&
                     DateTime.UtcNow - renewed < TimeSpan.FromHours(11)))
                    return;
                AuthResult res = await Auth.RefreshAsync(school);
                // The stamp is written only on success, so a failed refresh is retried on the next
                // call. The "o" format round-trips with the RoundtripKind parse above.
                if (res.Ok) Settings.Set("token_renewed", DateTime.UtcNow.ToString("o"));
            }
            catch (Exception ex) { Probe.Log("renew: " + ex.Message); }
        }
    }
}
