/*
 * Serves an offline web screen over a JSON message bridge and connects it to the local copy held
 * by LocalStore. Handle dispatches each request by its "method" and answers through Reply with an
 * envelope carrying the same id, while Event pushes unsolicited messages such as status snapshots
 * built by Status. Saved edits are queued in the store and trigger SyncSoon, which waits for
 * typing to settle before calling SyncNow. SyncNow tries the central server first, then falls back
 * to, or additionally pulls from, the school LAN server when paired. PostJson and IsOnline are
 * replaceable hooks shared by every path here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BraroVo {
    // Pont entre l'écran hors-ligne et la copie locale.

    public static class OfflineHub {
        public const string Url = "https://app.brarovo/offline.html";

        /// <summary>
        /// By default outgoing messages are dropped and the device counts as online; the host must
        /// assign these hooks before the screen can receive anything.
        /// </summary>
        public static Action<string> PostJson = s => { };
        public static Func<bool> IsOnline = () => true;

        /// <summary>
        /// Entities that "enqueue" accepts, each mapped to the payload field name handed to
        /// store.Enqueue; any entity missing here is refused with an error reply.
        /// </summary>
        static readonly Dictionary<string, string> IdFields = new Dictionary<string, string> {
            { "presence", "idPresence" }, { "notes", "idEvaluation" },
            { "paiements", "id" }, { "discipline", "id" }, { "attribution", "IdAttrib" }
        };

        /// <summary>
        /// A null error becomes an empty string, so the screen always receives a string in "error".
        /// </summary>
        static void Reply(string id, bool ok, object data, string error) {
            PostJson(Json.WriteBig(new Dictionary<string, object> {
                { "type", "rpc" }, { "id", id }, { "ok", ok },
                { "data", data }, { "error", error ?? "" }
            }));
        }

        /// <summary>
        /// Adds "type" to the caller's dictionary itself, overwriting any existing "type" key; null
        /// data sends a message holding only the type.
        /// </summary>
        public static void Event(string type, Dictionary<string, object> data) {
            var d = data ?? new Dictionary<string, object>();
            d["type"] = type;
            PostJson(Json.WriteBig(d));
        }

        /// <summary>
        /// Network fields are filled even without a store, but then "ready" is false and there is
        /// no lastSync or queue.
        /// </summary>
        public static Dictionary<string, object> Status() {
            LocalStore store = LocalStore.Current;
            NetReport q = NetMonitor.Last;
            var r = new Dictionary<string, object> {
                { "online", IsOnline() }, { "quality", q.State.ToString() }, { "serverMs", q.ServerMs },
                { "sync", SyncEngine.Last.ToJson() },
                { "lan", LanClient.StatusJson() }, { "server", LanServer.Running }
            };
            if (store == null) {
                r["ready"] = false;
                return r;
            }
            // Ready once either the cloud or the LAN sync has recorded a positive timestamp;
            // lastSync takes the later one, e.g. last_sync=100 and last_sync_lan=250 gives 250.
            r["ready"] = store.MetaLong("last_sync") > 0 || store.MetaLong("last_sync_lan") > 0;
            r["lastSync"] = Math.Max(store.MetaLong("last_sync"), store.MetaLong("last_sync_lan"));
            r["queue"] = store.QueueCounts();
            return r;
        }

        /// <summary>
        /// Time of the most recent SyncSoon call, shared by all pending delayed checks.
        /// </summary>
        static DateTime syncAsked = DateTime.MinValue;

        // Une saisie vient d'être mise en file : une synchro vaut mieux
        // plusieurs petites, on attend quelques secondes d'éventuelles
        // saisies de plus avant de partir.
        public static void SyncSoon() {
            syncAsked = DateTime.UtcNow;
            Task.Delay(4000).ContinueWith(async _ => {
                // Example: calls at t=0s and t=2s; the first check runs at t=4s, sees only 2s
                // since the last call and quits, and the second runs at t=6s. The 3.9 threshold is
                // just under the 4000 ms delay, so the latest call's own check still passes.
                if ((DateTime.UtcNow - syncAsked).TotalSeconds < 3.9) return; // une autre saisie est arrivée
                await SyncNow(false, true); // envoie vite, sans consulter les tables
            });
        }

        // Cycle complet : copie centrale puis envoi, côté API. Partagé par
        // le bouton, la connexion et la reprise du réseau.
        // quick=true : saisie envoyée tout de suite, sans consulter les tables.
        public static async Task<SyncProgress> SyncNow(bool full, bool quick = false) {
            LocalStore store = LocalStore.Current;
            // Callers get null when there is no local copy.
            if (store == null) return null;
            School school = School.Load();
            SyncProgress total = null;
            if (IsOnline()) {
                // En LAN, le jeton doit d'abord être déverrouillé avec le
                // secret du parc avant l'envoi au central.
                if (LanServer.Running || LanClient.Paired) {
                    await SyncEngine.EnsureRelayToken(school);
                }
                // quick is ignored on a full sync: full=true with quick=true runs with
                // quick=false.
                total = await SyncEngine.RunAsync(store, SyncTarget.Cloud(school), full, quick && !full);
                // Only a school server that has just synced successfully with the cloud runs this
                // step.
                if (total.Ok && LanServer.Running) await LanServer.AfterCloudSync(); // … et descend la copie centrale
            }
            // Reached when offline or when the cloud run failed, and only if paired. The LAN
            // result then replaces total; if no LAN target is found, total stays null or failed.
            if (!(total != null && total.Ok) && LanClient.Paired) {
                // L'envoi au central a séché : on envoie à l'école par le réseau
                // (au moins le travail non encore transmis peut quitter ce poste).
                var lan = await LanClient.TargetAsync();
                if (lan != null) {
                    total = await SyncEngine.RunAsync(store, lan, false, false);
                }
            }
            else if (total != null && total.Ok && LanClient.Paired && !quick) {
                // Fenêtre calme : descendre aussi la copie servie par le serveur d'école.
                var lan = await LanClient.TargetAsync();
                // After a successful non-quick cloud run, also pulls through the LAN in quick
                // mode; this result does not replace total.
                if (lan != null) {
                    await SyncEngine.RunAsync(store, lan, false, true);
                }
            }
            // Sent whatever the outcome, including when total is null.
            Event("status", Status());
            return total;
        }

        /// <summary>
        /// async void, so callers cannot await it, and all failures must be caught in the try
        /// below. A missing or non-dictionary "args" becomes an empty dictionary.
        /// </summary>
        public static async void Handle(Dictionary<string, object> m) {
            string id = Json.Str(m, "id");
            string method = Json.Str(m, "method");
            var args = m.ContainsKey("args") ? m["args"] as Dictionary<string, object> ?? new Dictionary<string, object>()
                                             : new Dictionary<string, object>();
            try {
                LocalStore store = LocalStore.Current;
                switch (method) {
                    case "init": {
                        School s = School.Load();
                        // access is null when there is no store.
                        Dictionary<string, object> access = store == null ? null : Json.Read(store.Meta("access"));
                        var counts = new Dictionary<string, object>();
                        // Counts are keyed by the first element of each SyncEngine.Entities entry.
                        if (store != null) foreach (string[] e in SyncEngine.Entities) counts[e[0]] = store.Count(e[0]);
                        Reply(id, true, new Dictionary<string, object> {
                            { "user", new Dictionary<string, object> {
                                { "id", Settings.Get("user_id", "") }, { "name", Auth.UserName },
                                { "role", Auth.UserRole }, { "matricule", Settings.Get("user_matricule", "") } } },
                            { "school", new Dictionary<string, object> {
                                { "name", s.Name }, { "logo", s.LogoUrl }, { "primary", s.Primary },
                                { "accent", s.Accent }, { "city", s.City } } },
                            { "access", access }, { "counts", counts },
                            { "status", Status() }, { "version", Config.Version } }, null);
                        break;
                    }
                    case "status":
                        Reply(id, true, Status(), null);
                        break;
                    case "theme":
                        // The envelope is built by hand because ThemeCache.Stored() is inserted
                        // raw as "data" and must already be JSON text.
                        PostJson("{\"type\":\"rpc\",\"id\":" + Json.Write(id) + ",\"ok\":true,\"error\":\"\",\"data\":" + ThemeCache.Stored() + "}");
                        break;
                    case "rows": {
                        if (store == null) { Reply(id, false, null, "Aucune copie locale."); break; }
                        string entity = Json.Str(args, "entity");
                        // Reads the rows on a thread-pool thread instead of the message thread.
                        var rows = await Task.Run(() => store.Rows(entity));
                        Reply(id, true, rows, null);
                        break;
                    }
                    case "enqueue": {
                        if (store == null) { Reply(id, false, null, "Aucune copie locale."); break; }
                        string entity = Json.Str(args, "entity");
                        if (!IdFields.ContainsKey(entity)) { Reply(id, false, null, "Saisie non prise en charge hors ligne."); break; }
                        var access = Json.Read(store.Meta("access"));
                        // Refused only when the access map lists the entity with push false;
                        // entities absent from the map are allowed.
                        if (access.ContainsKey(entity) && !Json.Bool(access[entity] as Dictionary<string, object>, "push")) {
                            Reply(id, false, null, "Votre rôle ne permet pas cette saisie."); break;
                        }
                        var op = new LocalStore.Op {
                            Id = Json.Str(args, "localId"), Entity = entity,
                            Operation = Json.Str(args, "operation") == "" ? "INSERT" : Json.Str(args, "operation").ToUpperInvariant(),
                            Payload = args.ContainsKey("payload") ? args["payload"] as Dictionary<string, object> ?? new Dictionary<string, object>()
                                                                  : new Dictionary<string, object>(),
                            Label = Json.Str(args, "label"), Created = LocalStore.Now
                        };
                        // Without a localId from the screen, an id such as "notes-" followed by 32
                        // hex digits is generated.
                        if (op.Id == "") op.Id = entity + "-" + Guid.NewGuid().ToString("N");
                        bool added = store.Enqueue(op, IdFields[entity]);
                        Reply(id, true, new Dictionary<string, object> { { "added", added }, { "op", op.Id } }, null);
                        Event("status", Status());
                        // Each queued edit restarts the debounce, so a burst of edits leads to one
                        // quick sync.
                        SyncSoon();
                        break;
                    }
                    case "queue": {
                        // Without a store this returns an empty list as success, unlike "rows" and
                        // "enqueue".
                        if (store == null) { Reply(id, true, new object[0], null); break; }
                        // At most 500 operations are listed.
                        var ops = store.Queue(500);
                        Reply(id, true, ops.Select(o => new Dictionary<string, object> {
                            { "op", o.Id }, { "entity", o.Entity }, { "entityLabel", SyncEngine.LabelOf(o.Entity) },
                            { "label", o.Label }, { "status", o.Status }, { "error", o.Error }, { "created", o.Created },
                            { "sent", o.Sent }, { "attempts", o.Attempts }
                        }).ToList(), null);
                        break;
                    }
                    case "requeue":
                        // requeue and discard report success even when there is no store.
                        if (store != null) store.Requeue(Json.Str(args, "op"));
                        Reply(id, true, null, null);
                        SyncSoon();
                        break;
                    case "discard":
                        if (store != null) store.Discard(Json.Str(args, "op"));
                        Reply(id, true, null, null);
                        Event("status", Status());
                        break;
                    case "sync":
                        // The reply goes out before the sync starts; the final outcome reaches the
                        // screen through the status event sent by SyncNow.
                        Reply(id, true, null, null); // la progression arrive en événements
                        await SyncNow(Json.Bool(args, "full"));
                        break;
                    case "lan-discover": {
                        List<Dictionary<string, object>> schools = await LanClient.DiscoverAsync(School.Load());
                        Reply(id, true, schools.Select(f => (object)f).ToList(), null);
                        break;
                    }
                    case "lan-pair": {
                        string err = await LanClient.PairAsync(args);
                        // ok is true only for an empty error string; the LAN status is returned
                        // either way.
                        Reply(id, err == "", LanClient.StatusJson(), err);
                        break;
                    }
                    case "lan-forget":
                        LanClient.Forget();
                        Reply(id, true, null, null);
                        break;
                    default:
                        Reply(id, false, null, "Action inconnue : " + method);
                        break;
                }
            } catch (Exception ex) {
                // The crash is tagged with the method name, and the reply carries the exception
                // message.
                Probe.Crash(ex, "offline_rpc_" + method, false);
                Reply(id, false, null, ex.Message);
            }
        }
    }
}
