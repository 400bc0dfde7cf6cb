/*
 * Runs one sync cycle between a LocalStore and a school server over HTTP. Queued local operations
 * are pushed first, then readable tables are pulled page by page, and progress is published
 * through Last and the Progress event after each step. A single-permit semaphore keeps cycles from
 * overlapping, and a second caller gets the current Last instead of waiting. Each request goes
 * through Call, which adds the bearer token and optional relay header. Per-table cursors, the
 * server schema version and reconciliation times live in the store's meta values, with separate
 * keys for LAN and remote targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BraroVo
{
    public static partial class SyncEngine
    {
        /// <summary>
        /// Most recent progress snapshot, replaced by Report on each update. RunAsync returns it
        /// as-is when a cycle is already running, and Running reads its flag.
        /// </summary>
        public static SyncProgress Last = new SyncProgress();
        /// <summary>
        /// One permit, so at most one RunAsync holds it at a time. It is taken without waiting and
        /// released in RunAsync's finally block.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        public static event Action<SyncProgress> Progress;
        public static bool Running { get { return Last.Running; } }

        // ---- Entités échangées (ordre de téléchargement : parents d'abord) ----
        public static readonly string[][] Entities = new string[][]
        {
            new[] { "annees_scolaires", "Années scolaires" },
            new[] { "periode", "Périodes" },
            new[] { "salle", "Classes" },
            new[] { "classe", "Niveaux" },
            new[] { "cours", "Cours" },
            new[] { "enseignant", "Enseignants" },
            new[] { "attribution", "Attributions" },
            new[] { "eleve", "Élèves" },
            new[] { "inscription", "Inscriptions" },
            new[] { "frais", "Frais scolaires" },
            new[] { "paiements", "Paiements" },
            new[] { "presence", "Présences" },
            new[] { "notes", "Cotes" },
            new[] { "discipline", "Discipline" },
            new[] { "horaire_creneaux", "Horaire" },
            new[] { "horaire", "Horaire (heures)" }
        };

        /// <summary>
        /// Maps an entity code to its display label from Entities, for example "notes" gives
        /// "Cotes". Codes not in the table, such as extra entities announced by the manifest, are
        /// returned unchanged.
        /// </summary>
        public static string LabelOf(string e)
        {
            string[] x = Entities.FirstOrDefault(p => p[0] == e);
            return x == null ? e : x[1];
        }

        /// <summary>
        /// Stores the snapshot before notifying, so a handler that reads Last or Running sees the
        /// same object it was given. The handler is copied to a local so an unsubscription between
        /// the null check and the call cannot null it. Exceptions from handlers are swallowed so
        /// the sync carries on.
        /// </summary>
        private static void Report(SyncProgress p)
        {
            Last = p;
            Action<SyncProgress> h = Progress;
            if (h != null) { try { h(p); } catch { } }
        }

        // ---- Réseau ----
        public class SyncHttpException : Exception
        {
            /// <summary>
            /// HTTP status of the failed response, or 401 when the session could not be renewed.
            /// </summary>
            public int Status;
            public SyncHttpException(int s, string m) : base(m) { Status = s; }
        }

        /// <summary>
        /// Builds a client that accepts gzip and deflate responses. Its timeout is 20 s for a LAN
        /// target and 45 s otherwise.
        /// </summary>
        private static HttpClient Client(SyncTarget t)
        {
            WebRequestHandler h = new WebRequestHandler();
            h.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // With an empty Pin, or for a non-LAN target, no callback is set and the handler's
            // default certificate validation applies.
            if (t.Lan && t.Pin != "")
            {
                // Certificat auto-signé du serveur PC : on vérifie l'empreinte remise par l'onglet.
                string pin = t.Pin.ToUpperInvariant();
                h.ServerCertificateValidationCallback = delegate(object s, X509Certificate cert,
                    X509Chain chain, SslPolicyErrors err)
                {
                    // The certificate is accepted when its SHA-1 thumbprint equals the pin,
                    // ignoring case. The chain and policy errors are not consulted, so a
                    // self-signed certificate passes as long as the thumbprint matches.
                    return cert != null && string.Equals(new X509Certificate2(cert).Thumbprint, pin,
                        StringComparison.OrdinalIgnoreCase);
                };
            }
            return new HttpClient(h) { Timeout = TimeSpan.FromSeconds(t.Lan ? 20 : 45) };
        }

        /// <summary>Appel JSON. Retente une fois après un refresh du token en cas de 401.
        /// <paramref name="method"/> : Get, Post…</summary>
        private static async Task<Dictionary<string, object>> Call(HttpClient http, SyncTarget t,
            HttpMethod method, string path, object body, CancellationToken ct)
        {
            // At most two sends. The first 401 triggers t.Refresh, and only if that succeeds is
            // the request rebuilt with the new token.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // A new request message is built on each attempt because a sent HttpRequestMessage
                // cannot be sent again.
                using (HttpRequestMessage rq = new HttpRequestMessage(method, t.ApiBase.TrimEnd('/') + path))
                {
                    rq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", t.Token());
                    rq.Headers.UserAgent.ParseAdd("BraroVoDesktop/" + Config.Version);
                    // The relay header is only added for LAN targets that hold a relay token.
                    if (t.Lan && t.RelayToken != "") rq.Headers.Add("X-Edu-Relay", t.RelayToken);
                    if (body != null) rq.Content = new StringContent(Json.WriteBig(body), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage resp = await http.SendAsync(rq, ct))
                    {
                        string text = await resp.Content.ReadAsStringAsync();
                        // The body is read before the 401 check so the response can be disposed
                        // cleanly before the retry.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && await t.Refresh())
                            continue;
                        Dictionary<string, object> j = Json.ReadBig(text);
                        // On failure the error text is taken from the JSON "message", then
                        // "error", then "HTTP <code>". For example, a 403 with an empty body gives
                        // "HTTP 403".
                        if (!resp.IsSuccessStatusCode)
                            throw new SyncHttpException((int)resp.StatusCode,
                                Json.Str(j, "message") != "" ? Json.Str(j, "message")
                                : (Json.Str(j, "error") != "" ? Json.Str(j, "error") : "HTTP " + (int)resp.StatusCode));
                        return j;
                    }
                }
            }
            throw new SyncHttpException(401, "Session expirée : reconnectez-vous.");
        }

        // ---- Cycle principal (mutuellement exclusif) ----
        public static async Task<SyncProgress> RunAsync(LocalStore store, SyncTarget t,
            bool full = false, bool pushOnly = false, CancellationToken ct = default(CancellationToken))
        {
            // Without a store there is nothing to sync. An error snapshot is returned without
            // taking the gate or reporting.
            if (store == null) return new SyncProgress { Error = "Aucun compte connecté." };
            // A zero timeout makes this a try-acquire: a concurrent call returns at once with the
            // running cycle's snapshot.
            if (!await Gate.WaitAsync(0)) return Last;

            // Each cycle starts a fresh snapshot, so the Sent, Received and Rejected counters are
            // per run.
            SyncProgress p = new SyncProgress { Running = true, Phase = "push",
                Label = "Envoi des saisies…", Lan = t.Lan, Target = t.Name };
            Report(p);
            try
            {
                // The same client, and so the same pinned-certificate check, serves both push and
                // pull. Pull is skipped when pushOnly is set.
                using (HttpClient http = Client(t))
                {
                    await PushAsync(store, t, http, p, ct);
                    if (!pushOnly) await PullAsync(store, t, http, p, full, ct);
                }
                // Prune runs only after push and pull both succeed, since any exception jumps to
                // the catch.
                store.Prune();
                p.Ok = true;
                p.Percent = 100;
                p.Phase = "done";
                p.Label = p.Sent > 0 ? (p.Sent + " saisie(s) envoyée(s), données à jour") : "Données à jour";
                // The completion time is saved under separate keys for LAN and remote targets, so
                // each keeps its own last-sync time.
                store.Meta(t.Lan ? "last_sync_lan" : "last_sync", LocalStore.Now.ToString(CultureInfo.InvariantCulture));
                Probe.Info("offline_sync", new Dictionary<string, object>
                {
                    { "lan", t.Lan }, { "sent", p.Sent }, { "received", p.Received }, { "rejected", p.Rejected }
                });
            }
            catch (Exception e)
            {
                p.Ok = false;
                p.Phase = "error";
                // Server-side errors keep the server's message. Timeouts and network failures
                // become a fixed message, and the remote wording adds that entries stay on this
                // machine. Anything else shows its own message.
                p.Error = e is SyncHttpException ? e.Message
                    : (e is TaskCanceledException || e is HttpRequestException || e is WebException
                        ? (t.Lan ? "Serveur de l'école injoignable."
                           : "Serveur de l'école injoignable : vos saisies restent sur ce poste.")
                        : e.Message);
                Probe.Log("sync: " + e.GetType().Name + " " + e.Message);
            }
            finally
            {
                // Runs on success and failure alike: listeners always get a final snapshot with
                // Running false, and the gate is freed for the next cycle.
                p.Running = false;
                Report(p);
                Gate.Release();
            }
            return p;
        }

        /// <summary>Envoi des opérations en file. Les saisies faites sur le portail Render
        /// (atteignant l'école ailleurs qu'en LAN) partent via le relais du serveur.</summary>
        private static async Task PushAsync(LocalStore store, SyncTarget t, HttpClient http,
            SyncProgress p, CancellationToken ct)
        {
            // Up to 2000 pending operations are taken. On LAN, those already marked "lan"
            // (relayed) are skipped. Remotely, only operations with an empty Origin or a relay
            // token are sent.
            List<LocalStore.Op> all = store.Pending(2000).Where(delegate(LocalStore.Op o)
            {
                return t.Lan ? o.Status != "lan" : (o.Origin == "" || o.Relay != "");
            }).ToList();
            int total = all.Count;
            int done = 0;
            // Sends in slices of 100. For example, 250 operations make slices of 100, 100 and 50.
            for (int pos = 0; pos < all.Count; pos += 100)
            {
                ct.ThrowIfCancellationRequested();
                List<LocalStore.Op> batch = all.Skip(pos).Take(100).ToList();
                // Remotely, operations are grouped by relay token so each group is posted under
                // its own credential. On LAN, everything is in one group keyed "".
                foreach (IGrouping<string, LocalStore.Op> by in
                    batch.GroupBy(delegate(LocalStore.Op o) { return t.Lan ? "" : o.Relay; }))
                {
                    List<object> ops = by.Select(delegate(LocalStore.Op o)
                    {
                        return (object)new Dictionary<string, object>
                        {
                            { "operation", o.Operation }, { "entity", o.Entity },
                            { "localId", o.Id }, { "payload", o.Payload }, { "timestamp", o.Created }
                        };
                    }).ToList();
                    SyncTarget bt = t;
                    // For a relay group, a copy of the target is made whose Token returns the
                    // relay token. The server therefore authenticates that group with it instead
                    // of the user's token.
                    if (by.Key != "") bt = new SyncTarget { ApiBase = t.ApiBase, Name = t.Name, Token = delegate { return by.Key; } };
                    Dictionary<string, object> res = await Call(http, bt, HttpMethod.Post, "/sync/push.php", new Dictionary<string, object>
                    {
                        { "protocolVersion", 2 },
                        { "operations", ops }
                    }, ct);
                    // Collects every localId the server answered, whether confirmed or rejected.
                    // Operations left out are detected below.
                    HashSet<string> answered = new HashSet<string>();
                    object[] conf = res.ContainsKey("confirmations") ? res["confirmations"] as object[] : null;
                    foreach (object c in (conf ?? new object[0]))
                    {
                        Dictionary<string, object> d = c as Dictionary<string, object>;
                        if (d == null) continue;
                        string lid = Json.Str(d, "localId");
                        answered.Add(lid);
                        // A "relayed" confirmation is marked for LAN delivery and not counted as
                        // sent. Any other confirmation records the server id and increments Sent.
                        if (Json.Str(d, "statut") == "relayed") store.MarkLan(lid);
                        else { store.MarkConfirmed(lid, Json.Str(d, "serverId")); p.Sent++; }
                    }
                    object[] rej = res.ContainsKey("conflits") ? res["conflits"] as object[] : null;
                    foreach (object r in (rej ?? new object[0]))
                    {
                        Dictionary<string, object> d = r as Dictionary<string, object>;
                        if (d == null) continue;
                        string lid = Json.Str(d, "localId");
                        answered.Add(lid);
                        string raison = Json.Str(d, "raison");
                        string msg = Json.Str(d, "message") != "" ? Json.Str(d, "message") : ReasonText(raison);
                        // "db_error" counts as temporary and goes back to the retry queue without
                        // counting as rejected. Any other reason is a final error counted in
                        // Rejected.
                        if (raison == "db_error") store.MarkRetry(lid, msg); // transitoire : on retentera
                        else { store.MarkError(lid, msg); p.Rejected++; }
                    }
                    // Opérations sans réponse (relais interrompu…) : retentées au prochain passage.
                    foreach (LocalStore.Op o in by) if (!answered.Contains(o.Id)) store.MarkRetry(o.Id, "Sans réponse du serveur");
                }
                // Push fills 0–20 % of the bar. For 250 operations, after the first slice Percent
                // = 20 × 100 / 250 = 8.
                done += batch.Count;
                p.Percent = total == 0 ? 0 : (20.0 * done / total);
                p.Label = "Envoi des saisies · " + done + " / " + total;
                Report(p);
            }
        }

        /// <summary>
        /// Turns a rejection code into a French message. An empty code gives the generic refusal,
        /// and an unknown code is appended in parentheses.
        /// </summary>
        public static string ReasonText(string r)
        {
            switch (r)
            {
                case "forbidden_role": return "Votre rôle ne permet pas cette saisie.";
                case "not_your_course": return "Ce cours n'est pas attribué à votre compte.";
                case "eval_locked": return "Saisie des évaluations verrouillée par la direction.";
                case "hors_portee": return "Cette donnée appartient à un autre établissement.";
                case "entity_not_writable": return "Cette donnée ne peut pas être modifiée hors ligne.";
                case "table_absente": return "Module absent sur le serveur de l'école.";
                case "": return "Refusé par le serveur.";
                default: return "Refusé par le serveur (" + r + ").";
            }
        }

        /// <summary>Téléchargement : manifest (droits) → tables → curseurs.</summary>
        private static async Task PullAsync(LocalStore store, SyncTarget t, HttpClient http,
            SyncProgress p, bool full, CancellationToken ct)
        {
            // Pull starts at 20 % or higher. The Math.Max keeps the bar from moving backwards.
            p.Phase = "pull";
            p.Label = "Préparation de la copie…";
            p.Percent = Math.Max(p.Percent, 20);
            Report(p);

            // The manifest decides which entities are pulled and their id fields. An entity whose
            // entry in "access" has pull false has its server rows cleared instead of being kept.
            Dictionary<string, object> manifest = await Call(http, t, HttpMethod.Get, "/sync/manifest.php", null, ct);
            Dictionary<string, object> access = manifest.ContainsKey("access") ? manifest["access"] as Dictionary<string, object> : null;
            Dictionary<string, string> readable = new Dictionary<string, string>();
            object[] list = manifest.ContainsKey("entities") ? manifest["entities"] as object[] : null;
            foreach (object o in (list ?? new object[0]))
            {
                Dictionary<string, object> e = o as Dictionary<string, object>;
                if (e == null || !Json.Bool(e, "pull")) continue;
                string name = Json.Str(e, "name");
                // Droit retiré (attribution supprimée, changement de rôle…) : on purge la copie
                // au lieu de la conserver, sans quoi les données resteraient lisibles hors ligne.
                if (access != null && access.ContainsKey(name) && !Json.Bool(access[name] as Dictionary<string, object>, "pull"))
                    store.ClearServerRows(name);
                else
                    readable[name] = Json.Str(e, "idField");
            }
            // The manifest and access map are cached only from remote targets.
            if (!t.Lan) store.Meta("manifest", Json.Write(manifest));
            if (!t.Lan) store.Meta("access", access == null ? "" : Json.Write(access));
            // Changement de schéma serveur → resynchronisation complète.
            string sv = Json.Str(manifest, "schemaVersion");
            // The new version is saved only once every table has been fetched, so a pull that
            // stops part way is full again on the next run.
            if (sv != "" && store.Meta("schema_server") != sv) full = true;
            // Réconciliation périodique (suppressions serveur non remontées) : hebdomadaire.
            if (!t.Lan && (LocalStore.Now - store.MetaLong("last_full")) > 7L * 86400000L) full = true;

            // Readable entities are taken in Entities order so parents arrive first. Readable
            // names not listed in Entities are appended after them.
            List<string> toSync = Entities.Select(delegate(string[] x) { return x[0]; })
                .Where(readable.ContainsKey).Concat(readable.Keys.Where(delegate(string k) { return !Entities.Any(delegate(string[] x) { return x[0] == k; }); })).ToList();
            for (int i = 0; i < toSync.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                string table = toSync[i];
                string idField = readable[table];
                // LAN and remote pulls keep separate cursors per table, so syncing with one does
                // not advance the other.
                string cursorKey = (t.Lan ? "lan_since:" : "since:") + table;
                long since = full ? 0 : store.MetaLong(cursorKey);
                // Each table gets an equal share of the 20–100 % range. With 8 tables, table i = 2
                // spans 40 % to 50 %.
                double baseP = 20.0 + 80.0 * i / toSync.Count;
                double span = 80.0 / toSync.Count;
                // The first page carries no until. The server's nextTimestamp from that page
                // becomes the fixed upper bound for the following pages and the saved cursor.
                string url = "/sync/pull.php?entities=" + Uri.EscapeDataString(table) + "&since=" + since + "&limit=500";
                long until = 0;
                int batches = 0;
                int got = 0;
                bool firstPage = true; // premier lot : repart de zéro si demandé (full)
                while (true)
                {
                    Dictionary<string, object> page = await Call(http, t, HttpMethod.Get, url, null, ct);
                    if (until == 0) until = Json.Long(page, "nextTimestamp");
                    Dictionary<string, object> tables = page.ContainsKey("tables") ? page["tables"] as Dictionary<string, object> : null;
                    object[] rows = (tables != null && tables.ContainsKey(table)) ? tables[table] as object[] : null;
                    List<Dictionary<string, object>> rlist = (rows ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
                    // The old copy is cleared only once the first page has arrived. A failed first
                    // request therefore leaves the previous rows in place.
                    if (firstPage && since == 0) store.ClearServerRows(table);
                    firstPage = false;
                    if (rlist.Count > 0) store.Upsert(table, idField, rlist);
                    got += rlist.Count;
                    p.Received += rlist.Count;
                    batches++;
                    // Progress moves toward the end of the table's span without reaching it. With
                    // baseP 40 and span 10: 44 after one batch, 46.4 after two.
                    p.Percent = baseP + span * (1 - Math.Pow(0.6, batches)); // mouvement visible par lot
                    p.Label = LabelOf(table) + " · " + got.ToString("N0", CultureInfo.GetCultureInfo("fr-FR")) + " reçu(s)";
                    Report(p);
                    Dictionary<string, object> more = page.ContainsKey("more") ? page["more"] as Dictionary<string, object> : null;
                    Dictionary<string, object> cur = page.ContainsKey("nextCursor") ? page["nextCursor"] as Dictionary<string, object> : null;
                    // Pagination continues only while "more" is true for this table and a cursor
                    // for it is present. The cursor is sent back JSON-encoded and URL-escaped.
                    if (more != null && Json.Bool(more, table) && cur != null && cur.ContainsKey(table))
                        url = "/sync/pull.php?entities=" + Uri.EscapeDataString(table) + "&since=" + since
                            + "&until=" + until + "&limit=500&cursor=" + Uri.EscapeDataString(Json.Write(cur[table]));
                    else break;
                }
                // The cursor advances only after every page of the table has been received. A
                // table interrupted mid-way is fetched again from the old cursor.
                if (until > 0) store.Meta(cursorKey, until.ToString(CultureInfo.InvariantCulture));
                // Runs after each table's download, once the server rows are in the store.
                store.DropConfirmedLocal(table);
                p.Percent = baseP + span;
                Report(p);
            }
            // last_full is updated only for remote full pulls, which restarts the seven-day
            // reconciliation period.
            if (full && !t.Lan) store.Meta("last_full", LocalStore.Now.ToString(CultureInfo.InvariantCulture));
            if (sv != "") store.Meta("schema_server", sv);
        }

        /// <summary>Jeton de relais, renouvelé à moins de 7 j de son expiration : il permet
        /// aux saisies faites sur le portail Render d'atteindre l'école ailleurs qu'en LAN.</summary>
        public static async Task<string> EnsureRelayToken(School s)
        {
            // The token and its expiry are read from Settings. With no stored expiry, exp is 0, so
            // a held token is renewed.
            string held = Settings.Get("relay_token", "");
            long exp = Settings.Get("relay_exp", "") == "" ? 0 : long.Parse(Settings.Get("relay_exp", ""));
            // 604 800 000 ms is 7 days. A token expiring later than that is returned without a
            // request.
            if (held != "" && exp - LocalStore.Now > 604800000L) return held;
            try
            {
                // A plain HttpClient with a 20 s timeout is used here. It does not go through
                // Client or Call, so there is no pin check and no retry after a refresh.
                using (HttpClient http = new HttpClient()) { http.Timeout = TimeSpan.FromSeconds(20);
                using (HttpRequestMessage rq = new HttpRequestMessage(HttpMethod.Post, s.ApiBase + "/auth/relay_token.php"))
                {
                    rq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Auth.Token);
                    rq.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    using (HttpResponseMessage resp = await http.SendAsync(rq))
                    {
                        // A failed status or a response without relayToken keeps the held value,
                        // which may be empty.
                        if (!resp.IsSuccessStatusCode) return held;
                        Dictionary<string, object> j = Json.Read(await resp.Content.ReadAsStringAsync());
                        if (Json.Str(j, "relayToken") == "") return held;
                        // The new token and its expiry are saved before returning, so later calls
                        // reuse them until they are within 7 days of expiry.
                        Settings.Set("relay_token", Json.Str(j, "relayToken"));
                        Settings.Set("relay_exp", Json.Long(j, "expiresAt").ToString(CultureInfo.InvariantCulture));
                        return Json.Str(j, "relayToken");
                    }
                }}
            }
            catch { return held; } // échec : on garde l'existant
        }
    }
}
