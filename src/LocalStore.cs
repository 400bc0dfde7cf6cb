/*
 * Keeps, per school host and user, an encrypted SQLite copy of server records plus an outbox of
 * operations made while offline. Current opens the store for the signed-in account under a lock,
 * and replaces it when the account changes. Every stored value passes through Seal and comes back
 * through Open; a value that fails its tag reads as an empty string, and readers skip it. Enqueue
 * writes an outbox row together with a local=1 copy in entities, so the change shows at once. The
 * Mark methods then move the row through its statuses, and DropConfirmedLocal and Prune remove
 * confirmed work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BraroVo
{
    /// <summary>Copie locale chiffree des donnees de l'ecole et file d'operations en
    /// attente. Chaque valeur est chiffree en AES (IV aleatoire) puis authentifiee par
    /// HMAC-SHA256 tronque a 16 octets, verifie avant dechiffrement.</summary>
    public sealed class LocalStore : IDisposable
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// Column order here must match the indexes that ReadOp reads, from r[0] (op) to r[12]
        /// (server_id).
        /// </summary>
        private const string OpCols =
            "op, entity, operation, payload, label, status, attempts, error,"
            + " created, sent, origin, relay, server_id";

        /// <summary>
        /// Guards current across Current, CloseCurrent and WipeAccount, so a store is never
        /// disposed while another thread is opening or handing it out.
        /// </summary>
        static readonly object OpenGate = new object();
        static LocalStore current;

        public static LocalStore Current
        {
            get
            {
                lock (OpenGate)
                {
                    School school = School.Load();
                    var uid = Settings.Get("user_id", "");
                    // With no school, no user id or no sign-in, there is no store, and callers get
                    // null.
                    if (!school.IsSet || uid == "" || !Auth.SignedIn) return null;
                    // Account key "host|uid" both names the open store and, hashed, names its
                    // file, so each user of each school gets a separate database.
                    var account = school.Host + "|" + uid;
                    if (current != null && current.Account == account) return current;
                    // A different account signed in: the old store's handle is closed before the
                    // new one opens.
                    if (current != null) { current.Dispose(); current = null; }
                    // An open failure is logged and yields null instead of throwing; the next read
                    // of Current tries again.
                    try { current = new LocalStore(account); }
                    catch (Exception ex) { Probe.Log("local store: " + ex.Message); current = null; }
                    return current;
                }
            }
        }

        public static void CloseCurrent()
        {
            lock (OpenGate)
            {
                if (current != null) { current.Dispose(); current = null; }
            }
        }

        /// <summary>Detruit la copie locale du compte donne (deconnexion volontaire).</summary>
        public static void WipeAccount(string host, string uid)
        {
            lock (OpenGate)
            {
                var account = host + "|" + uid;
                // The open store is disposed first, so its file is not held open while it is
                // deleted.
                if (current != null && current.Account == account) { current.Dispose(); current = null; }
                var path = FileFor(account);
                // Besides the database, SQLite keeps a write-ahead log and shared-memory file
                // under the same name with "-wal" and "-shm" suffixes; all three are removed, and
                // each delete error is ignored.
                foreach (var f in new[] { path, path + "-wal", path + "-shm" })
                    try { if (File.Exists(f)) File.Delete(f); } catch {}
            }
        }

        static string FileFor(string account)
        {
            // The file name is the first 20 characters of Hash.Sha1 of the account key plus ".db",
            // inside the "offline" subfolder.
            return System.IO.Path.Combine(Paths.Sub("offline"),
                   Hash.Sha1(account).Substring(0, 20) + ".db");
        }

        /// <summary>
        /// Decrypted rows per entity name, filled by Rows; each method that changes an entity's
        /// rows drops that entry.
        /// </summary>
        readonly Dictionary<string, List<Dictionary<string, object>>> cache =
            new Dictionary<string, List<Dictionary<string, object>>>();
        readonly SqliteDb db;
        readonly byte[] encKey;
        readonly byte[] macKey;
        public readonly string Path;
        public readonly string Account;

        LocalStore(string account)
        {
            Account = account;
            Path = FileFor(account);
            db = new SqliteDb(Path);
            // A failure past the open (a damaged key, a failing statement) closes the database
            // before the error goes on, so each new try does not hold one more handle.
            try
            {
                var keyB64 = Settings.Get("offline_key", "");
                byte[] master;
                // Only when no key is stored is a random 32-byte master key made and saved in
                // Settings; later opens reuse it.
                if (keyB64 == "")
                {
                    master = new byte[32];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(master);
                    Settings.Set("offline_key", Convert.ToBase64String(master));
                }
                else master = Convert.FromBase64String(keyB64);
                using (var sha = SHA256.Create())
                {
                    // Two separate 32-byte keys come from one master: SHA-256 of master plus "enc"
                    // for AES-256, and of master plus "mac" for the HMAC.
                    encKey = sha.ComputeHash(master.Concat(Encoding.ASCII.GetBytes("enc")).ToArray());
                    macKey = sha.ComputeHash(master.Concat(Encoding.ASCII.GetBytes("mac")).ToArray());
                }
                // local = 1 marks a user's unsent change; server rows are written with local = 0,
                // and the key (entity, id) allows one row per record.
                db.Exec("CREATE TABLE IF NOT EXISTS entities("
                    + "entity TEXT NOT NULL, id TEXT NOT NULL, data BLOB NOT NULL,"
                    + " updated INTEGER NOT NULL, local INTEGER NOT NULL DEFAULT 0,"
                    + " PRIMARY KEY(entity, id))");
                db.Exec("CREATE INDEX IF NOT EXISTS ix_entities_updated ON entities(entity, updated)");
                db.Exec("CREATE TABLE IF NOT EXISTS outbox("
                    + "op TEXT PRIMARY KEY, entity TEXT NOT NULL, operation TEXT NOT NULL,"
                    + " payload BLOB NOT NULL, label BLOB, status TEXT NOT NULL DEFAULT 'pending',"
                    + " attempts INTEGER NOT NULL DEFAULT 0, error TEXT, created INTEGER NOT NULL,"
                    + " sent INTEGER, origin TEXT, relay BLOB, server_id TEXT)");
                db.Exec("CREATE INDEX IF NOT EXISTS ix_outbox_status ON outbox(status, created)");
                db.Exec("CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY, v TEXT)");
                // The schema version is written only on first creation and left as it is after
                // that.
                if (Meta("schema") == "") Meta("schema", SchemaVersion.ToString());
            }
            catch { db.Dispose(); throw; }
        }

        public static long Now
        {
            // Milliseconds since the Unix epoch in UTC; the updated, created and sent columns hold
            // this scale.
            get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
        }

        /// <summary>
        /// Output is IV (16) + AES-CBC ciphertext padded to a multiple of 16 + the first 16 bytes
        /// of an HMAC-SHA256 over IV and ciphertext. Example: 20 bytes of text give 16 + 32 + 16 =
        /// 64 bytes; empty text gives 16 + 16 + 16 = 48.
        /// </summary>
        byte[] Seal(string text)
        {
            var plain = Encoding.UTF8.GetBytes(text ?? "");
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                // A new random IV for each value, so sealing the same text twice gives different
                // bytes.
                aes.GenerateIV();
                byte[] iv = aes.IV;
                byte[] enc;
                using (var t = aes.CreateEncryptor()) { enc = t.TransformFinalBlock(plain, 0, plain.Length); }
                var body = iv.Concat(enc).ToArray();
                byte[] tag;
                using (var h = new HMACSHA256(macKey)) { tag = h.ComputeHash(body); }
                return body.Concat(tag.Take(16)).ToArray();
            }
        }

        string Open(byte[] sealedData)
        {
            // 48 bytes is the least Seal can produce (IV, one cipher block, tag), so anything
            // shorter is rejected without decrypting.
            if (sealedData == null || sealedData.Length < 48) return "";
            int n = sealedData.Length - 16;
            byte[] expect;
            using (var h = new HMACSHA256(macKey)) expect = h.ComputeHash(sealedData, 0, n);
            int diff = 0;
            // Every tag byte is compared, with no early exit, so the time taken does not depend on
            // where the first mismatch is.
            for (int i = 0; i < 16; i++) diff |= expect[i] ^ sealedData[n + i];
            // A bad tag returns "" before any decryption, and callers treat that value as absent.
            if (diff != 0) return "";
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = sealedData.Take(16).ToArray();
                using (var t = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(t.TransformFinalBlock(sealedData, 16, n - 16));
            }
        }

        public string Meta(string k)
        {
            var v = db.Scalar("SELECT v FROM meta WHERE k = ?", k);
            // A missing key reads as "".
            return v == null ? "" : Convert.ToString(v);
        }

        public void Meta(string k, string v)
        {
            // Upsert: inserts the key, or replaces its value if it exists; null is stored as "".
            db.Exec("INSERT INTO meta(k, v) VALUES(?, ?) ON CONFLICT(k) DO UPDATE SET v = excluded.v", k, v ?? "");
        }

        public long MetaLong(string k)
        {
            // A missing or non-numeric value reads as 0.
            long n; return long.TryParse(Meta(k), out n) ? n : 0;
        }

        // ------------------------------------------------------------ data copy
        /// <summary>Stocke la copie locale d'un lot d'enregistrements recus du serveur.</summary>
        public void Upsert(string entity, string idField, IEnumerable<Dictionary<string, object>> rows)
        {
            long now = Now;
            db.Transaction(() =>
            {
                foreach (var row in rows)
                {
                    var id = Json.Str(row, idField);
                    // Rows with no id get "h:" plus 16 characters of a hash of their JSON, so an
                    // identical row sent again overwrites itself and is not duplicated.
                    if (id == "") id = "h:" + Hash.Sha1(Json.Write(row)).Substring(0, 16); // vues sans cle stable
                    // On a key clash the server row replaces the stored row and resets local to 0,
                    // even where a local copy held that id.
                    db.Exec("INSERT INTO entities(entity, id, data, updated, local) VALUES(?, ?, ?, ?, 0)"
                        + " ON CONFLICT(entity, id) DO UPDATE SET data = excluded.data, updated = excluded.updated, local = 0",
                        entity, id, Seal(Json.Write(row)), now);
                }
            });
            // Dropped after the transaction, so the next Rows call reads the new data.
            lock (cache) { cache.Remove(entity); }
        }

        /// <summary>Efface les lignes serveur d'une collection ; les modifications locales restent.</summary>
        public void ClearServerRows(string entity)
        {
            // Only server rows (local = 0) are removed, so unsent local copies survive a full
            // reload.
            db.Exec("DELETE FROM entities WHERE entity = ? AND local = 0", entity);
            lock (cache) { cache.Remove(entity); }
        }

        /// <summary>Toutes les lignes connues, y compris les modifications locales non envoyees.</summary>
        public List<Dictionary<string, object>> Rows(string entity)
        {
            lock (cache)
            {
                List<Dictionary<string, object>> rows;
                // The cached list itself is returned, so all callers share one instance until the
                // next change removes it.
                if (cache.TryGetValue(entity, out rows)) return rows;
                rows = new List<Dictionary<string, object>>();
                foreach (var r in db.Query("SELECT data, local FROM entities WHERE entity = ?", entity))
                {
                    var dict = Json.Read(Open(r[0] as byte[]));
                    // Rows whose value decodes to an empty dictionary are left out of the list.
                    if (dict.Count == 0) continue;
                    // Unsent local copies get a "_local" = 1 field, so callers can tell them from
                    // server rows.
                    if (Convert.ToInt64(r[1]) == 1) dict["_local"] = 1;
                    rows.Add(dict);
                }
                cache[entity] = rows;
                return rows;
            }
        }

        public long Count(string entity)
        {
            var v = db.Scalar("SELECT COUNT(*) FROM entities WHERE entity = ?", entity);
            return v == null ? 0 : Convert.ToInt64(v);
        }

        // --------------------------------------------------------- delta pull
        /// <summary>Lignes modifiees dans la fenetre (since, until], apres le curseur
        /// (updated, id) s'il est donne. Ordre deterministe (updated, id), au plus
        /// limit lignes.</summary>
        public List<Tuple<long, string, Dictionary<string, object>>> ChangedSince(string entity,
            long since, long until, string afterId, int limit)
        {
            var result = new List<Tuple<long, string, Dictionary<string, object>>>();
            // Keyset paging: the caller passes the last row's updated value as since and its id as
            // afterId. Example: a page ends at (150, "b"), so the call with since = 150 and
            // afterId = "b" returns (150, "c") and (170, "a") but not (150, "a") again.
            var rows = afterId == null
                // premiere page du watermark (since, until] : acces par plage de l'index
                ? db.Query("SELECT updated, id, data FROM entities WHERE entity = ?"
                      + " AND updated > ? AND updated <= ?"
                      + " ORDER BY updated, id LIMIT ?", entity, since, until, limit)
                // curseur dans le watermark : continue strictement apres (updated, id)
                : db.Query("SELECT updated, id, data FROM entities WHERE entity = ?"
                      + " AND updated <= ? AND (updated > ?"
                      + " OR (updated = ? AND id > ?))"
                      + " ORDER BY updated, id LIMIT ?", entity, until, since, since, afterId, limit);
            foreach (var r in rows)
            {
                var dict = Json.Read(Open(r[2] as byte[]));
                // Rows that do not decode are skipped, so a page may hold fewer than limit rows
                // even when more exist.
                if (dict.Count > 0)
                    result.Add(Tuple.Create(Convert.ToInt64(r[0]), Convert.ToString(r[1]), dict));
            }
            return result;
        }

        // -------------------------------------------------------------- outbox
        public sealed class Op
        {
            public string Id = "";
            public string Entity = "";
            public string Operation = "INSERT";        // INSERT | UPDATE | DELETE
            public Dictionary<string, object> Payload = new Dictionary<string, object>();
            public string Status = "pending";
            public int Attempts;
            public string Error = "";
            public string Label = "";
            public long Created;
            public long Sent;
            public string Origin = "";
            public string Relay = "";  // payload relayed through a LAN peer
            public string ServerId = "";  // serveur : id reel de l'operation
        }

        /// <summary>Enregistre une operation faite hors connexion (idempotent sur Id).</summary>
        public bool Enqueue(Op op, string idField)
        {
            bool added = false;
            db.Transaction(() =>
            {
                // Enqueue with an Id already present: a row not yet handed on (pending, retry,
                // error) is overwritten in place; otherwise a new row is made.
                var cur = db.Scalar("SELECT status FROM outbox WHERE op = ?", op.Id);
                if (cur != null)
                {
                    var cs = Convert.ToString(cur);
                    if (cs == "pending" || cs == "retry" || cs == "error")
                    {
                        // Attempts go back to 0 and the error is cleared, so the edited operation
                        // starts over as a new one.
                        db.Exec("UPDATE outbox SET payload = ?, label = ?, status = 'pending', error = NULL,"
                            + " attempts = 0, created = ? WHERE op = ?",
                            Seal(Json.Write(op.Payload)), Seal(op.Label ?? ""),
                            op.Created > 0 ? op.Created : Now, op.Id);
                        db.Exec("DELETE FROM entities WHERE entity = ? AND local = 1 AND id = ?",
                            op.Entity, "local:" + op.Id);   // replaces the earlier local copy
                        WriteLocalCopy(op, idField);
                        added = true;
                        return;
                    }
                    // A row with status lan or confirmed is kept. This changes the caller's op.Id,
                    // adding "-r" and the current time, so the new row gets its own key.
                    op.Id = op.Id + "-r" + Now;      // already sent: recorded as a new operation
                }
                db.Exec("INSERT INTO outbox(op, entity, operation, payload, label, status,"
                    + " attempts, created, origin, relay)"
                    + " VALUES(?, ?, ?, ?, ?, 'pending', 0, ?, ?, ?)",
                    op.Id, op.Entity, op.Operation, Seal(Json.Write(op.Payload)),
                    Seal(op.Label ?? ""), op.Created > 0 ? op.Created : Now, op.Origin ?? "",
                    string.IsNullOrEmpty(op.Relay) ? null : Seal(op.Relay));
                WriteLocalCopy(op, idField);
                added = true;
            });
            // After the transaction, so Rows shows the new local copy.
            lock (cache) { cache.Remove(op.Entity); }
            return added;
        }

        /// <summary>La modification de l'utilisateur est visible tout de suite et reste visible.</summary>
        void WriteLocalCopy(Op op, string idField)
        {
            var copy = new Dictionary<string, object>(op.Payload);
            // "_op" ties the copy to its outbox row; Discard and DropConfirmedLocal find copies by
            // this field.
            copy["_op"] = op.Id;
            var realId = Json.Str(op.Payload, idField);
            db.Exec("INSERT INTO entities(entity, id, data, updated, local) VALUES(?, ?, ?, ?, 1)"
                + " ON CONFLICT(entity, id) DO UPDATE SET data = excluded.data,"
                + " updated = excluded.updated, local = 1",
                op.Entity, realId != "" ? realId : "local:" + op.Id, Seal(Json.Write(copy)), Now);
        }

        Op ReadOp(object[] r)
        {
            return new Op
            {
                Id = Convert.ToString(r[0]), Entity = Convert.ToString(r[1]),
                Operation = Convert.ToString(r[2]), Payload = Json.Read(Open(r[3] as byte[])),
                Label = Open(r[4] as byte[]), Status = Convert.ToString(r[5]),
                Attempts = Convert.ToInt32(r[6]), Error = Convert.ToString(r[7] ?? ""),
                Created = Convert.ToInt64(r[8]), Sent = r[9] == null ? 0 : Convert.ToInt64(r[9]),
                Origin = Convert.ToString(r[10] ?? ""), Relay = r[11] == null ? "" : Open(r[11] as byte[]),
                ServerId = Convert.ToString(r[12] ?? ""),
            };
        }

        public List<Op> Pending(int limit)
        {
            // Rows in lan status are returned with pending and retry, oldest first, so they are
            // offered again.
            return db.Query("SELECT " + OpCols + " FROM outbox WHERE status IN ('pending', 'retry', 'lan')"
                + " ORDER BY created LIMIT ?", limit).Select(ReadOp).ToList();
        }

        public List<Op> Queue(int limit)
        {
            // Display order: errors first, then pending and retry, then lan, then the rest, newest
            // first within each group.
            return db.Query("SELECT " + OpCols + " FROM outbox ORDER BY"
                + " CASE status WHEN 'error' THEN 0 WHEN 'pending' THEN 1 WHEN 'retry' THEN 1"
                + " WHEN 'lan' THEN 2 ELSE 3 END, created DESC LIMIT ?", limit).Select(ReadOp).ToList();
        }

        public Dictionary<string, long> QueueCounts()
        {
            var counts = new Dictionary<string, long>
                { {"pending", 0}, {"lan", 0}, {"error", 0}, {"confirmed", 0} };
            foreach (var r in db.Query("SELECT status, COUNT(*) FROM outbox GROUP BY status"))
            {
                var s = Convert.ToString(r[0]);
                // Retry is counted as pending; any status not named above gets its own key.
                if (s == "retry") s = "pending";
                long n = Convert.ToInt64(r[1]);
                counts[s] = (counts.ContainsKey(s) ? counts[s] : 0) + n;
            }
            return counts;
        }

        public void MarkConfirmed(string op, string serverId)
        {
            db.Exec("UPDATE outbox SET status = 'confirmed', sent = ?, error = NULL, server_id = ? WHERE op = ?",
                Now, serverId ?? "", op);
        }

        /// <summary>L'operation a ete relayee a un poste voisin, en attente de son envoi.</summary>
        public void MarkLan(string op)
        {
            // Only pending or retry rows move to lan; a confirmed or failed row keeps its status.
            db.Exec("UPDATE outbox SET status = 'lan', sent = ? WHERE op = ? AND status IN ('pending', 'retry')", Now, op);
        }

        public void MarkError(string op, string reason)
        {
            // Unlike MarkRetry, this applies whatever the current status, even to a confirmed row.
            db.Exec("UPDATE outbox SET status = 'error', attempts = attempts + 1, error = ? WHERE op = ?",
                reason ?? "", op);
        }

        public void MarkRetry(string op, string reason)
        {
            // A confirmed row is never set back to retry.
            db.Exec("UPDATE outbox SET status = 'retry', attempts = attempts + 1, error = ? WHERE op = ? AND status <> 'confirmed'", reason ?? "", op);
        }

        public void Requeue(string op)
        {
            // Only rows in error go back to pending; attempts is not reset.
            db.Exec("UPDATE outbox SET status = 'pending', error = NULL WHERE op = ? AND status = 'error'", op);
        }

        public void Discard(string op)
        {
            // The entity is read before the delete, as it is needed to find the local copy
            // afterwards.
            var entity = db.Query("SELECT entity FROM outbox WHERE op = ?", op).FirstOrDefault();
            db.Exec("DELETE FROM outbox WHERE op = ? AND status = 'error'", op);
            if (entity != null)
            {
                var name = Convert.ToString(entity[0]);
                // Local copies have no column linking them to their operation, so each is
                // decrypted and matched on its "_op" field.
                foreach (var r in db.Query("SELECT id, data FROM entities WHERE entity = ? AND local = 1", name))
                    if (Json.Str(Json.Read(Open(r[1] as byte[])), "_op") == op)
                        db.Exec("DELETE FROM entities WHERE entity = ? AND id = ?", name, r[0]);
                lock (cache) { cache.Remove(name); }
            }
        }

        public void DropConfirmedLocal(string entity)
        {
            // Once the server has confirmed an operation and its rows have arrived, the local copy
            // it made is no longer needed.
            var confirmed = new HashSet<string>(db.Query(
                "SELECT op FROM outbox WHERE entity = ? AND status = 'confirmed'", entity).Select(r => Convert.ToString(r[0])));
            if (confirmed.Count == 0) return;
            var touched = false;
            foreach (var r in db.Query("SELECT id, data FROM entities WHERE entity = ? AND local = 1", entity))
                if (confirmed.Contains(Json.Str(Json.Read(Open(r[1] as byte[])), "_op")))
                { db.Exec("DELETE FROM entities WHERE entity = ? AND id = ? AND local = 1", entity, r[0]); touched = true; }
            if (touched) lock (cache) { cache.Remove(entity); }
        }

        public void Prune()
        {
            // Confirmed rows sent more than 30 days ago are removed. 30L × 24 × 3600 × 1000 =
            // 2,592,000,000 ms; the L keeps the product a long, as this value is above
            // int.MaxValue.
            db.Exec("DELETE FROM outbox WHERE status = 'confirmed' AND sent < ?", Now - 30L * 24 * 3600 * 1000);
        }

        /// <summary>Taille du fichier de copie locale.</summary>
        public long SizeBytes
        {
            // Size of the main database file only; the "-wal" file is not counted, and any error
            // reads as 0.
            get { try { return new FileInfo(Path).Length; } catch { return 0; } }
        }

        public void Dispose()
        {
            db.Dispose();
        }
    }
}
