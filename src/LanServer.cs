/*
 * Runs an HTTPS sync service on one administrative machine, answers discovery broadcasts, pairs
 * devices and serves pull and push requests from the local store. Start opens a TCP listener and a
 * UDP socket, then starts two background loops. DiscoveryLoop replies to queries for this school.
 * AcceptLoop hands each connection to Serve, which does the TLS handshake, parses one request with
 * ReadRequest, dispatches it through Route and writes one JSON reply before closing. Device
 * records are a JSON array in settings, guarded by DevGate, and Seen records when each approved
 * device last called. State changes raise Changed through Fire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace BraroVo
{
    // ============================================================
    //  Self-hosted LAN synchronisation server.
    //
    //  One administrative machine serves its local copy of the school
    //  data over HTTPS + bearer tokens to approved devices on the same
    //  network, using the same push/pull protocol as the cloud sync.
    //  Pushed operations are queued locally as relayed operations.
    // ============================================================
    public static class LanServer
    {
        public const int Port = 47820;          // HTTPS API
        public const int DiscoveryPort = 47821; // UDP broadcast discovery

        /// <summary>
        /// Raised through Fire after start, stop, every device-list save, AfterCloudSync and
        /// accepted pushes; handlers run on whichever thread caused the change, including
        /// background request tasks.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Both loops poll this flag, and Stop clears it before closing the sockets. Exceptions
        /// caused by the close are then recognised as shutdown and end the loops instead of being
        /// logged.
        /// </summary>
        public static bool Running { get; private set; }
        static TcpListener _listener;
        static UdpClient _udp;
        static X509Certificate2 _cert;

        /// <summary>
        /// Maps a device id to the UTC time of its last authenticated request. Request tasks write
        /// it while StatusJson reads it, so every access locks the dictionary itself.
        /// </summary>
        static readonly Dictionary<string, DateTime> Seen = new Dictionary<string, DateTime>();

        /// <summary>Only administrative roles may host the school database.</summary>
        static readonly string[] AdminRoles = { "admin", "promoteur", "chef_etablissement",
            "principal", "vice_principal", "directeur_section", "gestionnaire" };

        public static bool CanHost
        {
            // A null role becomes the empty string, which matches no entry, so with no role set
            // hosting is refused.
            get { return AdminRoles.Contains((Auth.UserRole ?? "").ToLowerInvariant()); }
        }

        /// <summary>
        /// Only the exact stored string "1" counts as enabled; a missing or any other value reads
        /// as disabled.
        /// </summary>
        public static bool Enabled { get { return Settings.Get("lan_server", "") == "1"; } }

        static void Fire()
        {
            // The delegate is copied to a local first, so an unsubscribe between the null check
            // and the call cannot leave a null to invoke. Handler exceptions are swallowed so a
            // failing subscriber cannot break the loop or request that raised the event.
            var h = Changed;
            if (h != null) { try { h(); } catch { } }
        }

        /// <summary>Call once the local database is open.</summary>
        public static void StartIfEnabled()
        {
            // Both the saved setting and the current user's role must hold; a saved "1" does
            // nothing while a non-administrative user is signed in.
            if (Enabled && CanHost) Start();
        }

        public static string Enable(bool on)
        {
            // The role check applies only when turning on, so any user can still switch the server
            // off. A refusal returns before the setting is touched.
            if (on && !CanHost)
                return "Réservé à la direction de l'école.";
            // The setting is saved before Start, so a failed start still leaves the server enabled
            // and StartIfEnabled will try again later.
            Settings.Set("lan_server", on ? "1" : "0");
            if (on) Start(); else Stop();
            Probe.Info("lan_server", new Dictionary<string, object> { ["on"] = on, ["running"] = Running });
            // Returns an empty string on success or when disabling. The port message appears only
            // when enabling left Running false, which is what Start's catch produces after any
            // failure.
            return on && !Running
                ? "Le serveur n'a pas pu démarrer (port " + Port + " occupé ou bloqué par le pare-feu)." : "";
        }

        public static void Start()
        {
            // A second call while running returns at once and keeps the existing sockets and
            // loops.
            if (Running) return;
            try
            {
                // The certificate is loaded first, so a certificate-store failure aborts before
                // any port is bound.
                _cert = LoadCertificate();
                _listener = new TcpListener(IPAddress.Any, Port);
                _listener.Start();
                _udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                _udp.EnableBroadcast = true;
                // Set before the loops start because both loops exit at once while it is false.
                Running = true;

                Task.Run(() => AcceptLoop());
                Task.Run(() => DiscoveryLoop());
                Fire();
            }
            catch (Exception ex)
            {
                Probe.Log("lan server: " + ex.Message);
                // After a partial start, for example the TCP port bound but the UDP port taken,
                // Stop closes whatever was opened, resets Running and raises Changed.
                Stop();
            }
        }

        public static void Stop()
        {
            Running = false;
            // Each close has its own try, so a failure on the listener still closes the UDP
            // socket. Closing ends the pending accept and receive calls, which is how both loops
            // leave their awaits.
            try { if (_listener != null) _listener.Stop(); } catch { }
            try { if (_udp != null) _udp.Close(); } catch { }
            // _cert is kept, so Thumbprint still reports the last certificate after a stop.
            _listener = null;
            _udp = null;
            Fire();
        }

        /// <summary>
        /// Self-signed certificate for the school LAN, kept in the user's
        /// certificate store and renewed when it is about to expire.
        /// </summary>
        static X509Certificate2 LoadCertificate()
        {
            string thumb = Settings.Get("lan_cert", "");
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                if (thumb != "")
                {
                    var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                    // A stored certificate is reused only if it still has its private key, which
                    // the TLS server side needs, and more than 30 days left. One expiring in 20
                    // days is replaced by a new one on the next start.
                    if (found.Count > 0 && found[0].HasPrivateKey && found[0].NotAfter > DateTime.Now.AddDays(30))
                        return found[0];
                }

                // Each generation makes a fresh 2048-bit RSA key.
                using (var key = RSA.Create(2048))
                {
                    var req = new CertificateRequest("CN=BraroVo Pro - Serveur de l'ecole - "
                        + Environment.MachineName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // Basic constraints mark the certificate as not a certificate authority.
                    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                        new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    // Validity starts one day in the past, so a client whose clock runs slightly
                    // behind still accepts it, and lasts ten years.
                    using (var self = req.CreateSelfSigned(
                        DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                    {
                        // CreateSelfSigned returns a certificate bound to the in-memory key, which
                        // is disposed with key. Exporting to PFX under a one-time random password
                        // and importing it again with PersistKeySet gives a copy whose private key
                        // stays in the user key set across restarts.
                        string pass = Guid.NewGuid().ToString("N");
                        var exported = new X509Certificate2(
                            self.Export(X509ContentType.Pfx, pass), pass,
                            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
                        exported.FriendlyName = "BraroVo Pro — serveur de l'école";
                        store.Add(exported);
                        // The thumbprint is remembered so the next LoadCertificate finds this
                        // certificate instead of generating another.
                        Settings.Set("lan_cert", exported.Thumbprint);
                        return exported;
                    }
                }
            }
        }

        // ------------------------------------------------------------
        //  Device approval
        // ------------------------------------------------------------

        static readonly object DevGate = new object();

        /// <summary>
        /// Parses a fresh list from settings on every call, so changes to it are stored only when
        /// passed to SaveDevices. Entries that are not JSON objects are dropped. The lock is
        /// re-entrant, so Decide and the pair route can call it while already holding DevGate.
        /// </summary>
        public static List<Dictionary<string, object>> Devices()
        {
            lock (DevGate)
                return Json.ReadArray(Settings.Get("lan_devices", "[]"))
                    .OfType<Dictionary<string, object>>().ToList();
        }

        static void SaveDevices(List<Dictionary<string, object>> list)
        {
            // When called from Decide or the pair route, the outer DevGate lock is still held, so
            // Changed handlers run under it.
            lock (DevGate) Settings.Set("lan_devices", Json.Write(list));
            Fire();
        }

        /// <summary>
        /// Any decision other than approve, deny or revoke leaves the record as it is but still
        /// saves and logs. An unknown id returns from inside the lock, so nothing is saved or
        /// logged.
        /// </summary>
        public static void Decide(string deviceId, string decision)
        {
            // The list is read, changed and saved under one lock, so a pairing request at the
            // same time cannot overwrite the decision.
            lock (DevGate)
            {
                var list = Devices();
                var d = list.FirstOrDefault(x => Json.Str(x, "id") == deviceId);
                if (d == null) return;
                if (decision == "approve")
                {
                    d["status"] = "approved";
                    // Approving twice keeps the same token. After a deny the token is empty, so a
                    // later approval issues a new one and the old value no longer matches.
                    if (Json.Str(d, "token") == "") d["token"] = NewToken();
                }
                else if (decision == "deny")
                {
                    d["status"] = "denied";
                    // The record and its key are kept, so a later pair request with the same id
                    // still sees denied rather than creating a fresh pending entry.
                    d["token"] = "";
                }
                else if (decision == "revoke")
                {
                    // Revoking deletes the record, so the next pair request with that id creates a
                    // new pending entry with whatever key it sends.
                    list.Remove(d);
                }
                SaveDevices(list);
            }
            Probe.Info("lan_device", new Dictionary<string, object> { ["decision"] = decision });
        }

        internal static string NewToken()
        {
            // Takes 32 bytes from the cryptographic generator and encodes them as URL-safe base64
            // without padding. The 44 base64 characters end in one '=', so the token is 43
            // characters.
            var b = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // ------------------------------------------------------------
        //  Addresses & status
        // ------------------------------------------------------------

        public static List<string> Addresses()
        {
            // Collects this machine's IPv4 addresses except loopback, for display. Any DNS failure
            // yields an empty list rather than an error.
            var list = new List<string>();
            try
            {
                foreach (var a in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        list.Add(a.ToString());
            }
            catch { }
            return list;
        }

        public static Dictionary<string, object> StatusJson()
        {
            var store = LocalStore.Current;
            // Each stored device is reduced to display fields plus an online flag, so token and
            // key never reach the status output.
            var devices = Devices().Select(d =>
            {
                DateTime seen;
                bool online;
                // A device counts as online if its last request came less than three minutes ago:
                // seen 2 minutes ago is online, 3 minutes ago is not.
                lock (Seen) online = Seen.TryGetValue(Json.Str(d, "id"), out seen)
                    && (DateTime.UtcNow - seen).TotalMinutes < 3;
                return (object)new Dictionary<string, object>
                {
                    ["id"] = Json.Str(d, "id"), ["name"] = Json.Str(d, "name"),
                    ["user"] = Json.Str(d, "user"), ["role"] = Json.Str(d, "role"),
                    ["status"] = Json.Str(d, "status"), ["at"] = Json.Str(d, "at"),
                    ["online"] = online
                };
            }).ToList();

            long pendingRelay = 0;
            if (store != null)
                pendingRelay = store.Queue(2000).Count(o => o.Origin != "" && o.Status != "confirmed" && o.Status != "error");

            return new Dictionary<string, object>
            {
                ["enabled"] = Enabled,
                ["running"] = Running,
                ["canHost"] = CanHost,
                ["port"] = Port,
                ["addresses"] = Addresses(),
                ["thumb"] = Thumbprint,
                ["devices"] = devices,
                ["relayed"] = pendingRelay,
                ["machine"] = Environment.MachineName
            };
        }

        /// <summary>
        /// Empty until Start has loaded a certificate.
        /// </summary>
        public static string Thumbprint { get { return _cert == null ? "" : _cert.Thumbprint; } }

        /// <summary>
        /// Only raises Changed so the status can refresh after a cloud sync, and returns an already
        /// completed task.
        /// </summary>
        public static Task AfterCloudSync()
        {
            Fire();
            return Task.FromResult(0);
        }

        // ------------------------------------------------------------
        //  Discovery (UDP broadcast)
        // ------------------------------------------------------------

        static async Task DiscoveryLoop()
        {
            // The condition is checked only between messages; a pending receive is ended by Stop
            // closing the socket.
            while (Running && _udp != null)
            {
                try
                {
                    var r = await _udp.ReceiveAsync();
                    string msg = Encoding.UTF8.GetString(r.Buffer);
                    // A query is the prefix followed by a school host. Packets without the prefix
                    // are ignored and get no reply.
                    if (!msg.StartsWith("BRAROVO-DISCOVER|")) continue;
                    string asked = msg.Substring("BRAROVO-DISCOVER|".Length).Trim().ToLowerInvariant();
                    var school = School.Load();
                    // Replies only when the trimmed, lowercased host matches this school's Host,
                    // so several schools' servers on one network each answer only for their own
                    // school.
                    if (asked != school.Host) continue;

                    var reply = Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object>
                    {
                        ["edu"] = "lan", ["school"] = school.Host, ["schoolName"] = school.Name,
                        ["machine"] = Environment.MachineName, ["port"] = Port,
                        ["thumb"] = Thumbprint, ["version"] = Config.Version
                    }));
                    // The reply is sent straight back to the sender's address and port.
                    await _udp.SendAsync(reply, reply.Length, r.RemoteEndPoint);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    // Errors after Stop end the loop. Other errors are logged, then the loop
                    // pauses half a second so a lasting fault cannot spin it.
                    if (!Running) break;
                    Probe.Log("lan discovery: " + ex.Message);
                    await Task.Delay(500);
                }
            }
        }

        // ------------------------------------------------------------
        //  HTTPS server
        // ------------------------------------------------------------

        static async Task AcceptLoop()
        {
            while (Running && _listener != null)
            {
                TcpClient c;
                // A failed accept while still running waits 200 ms and retries; after Stop it ends
                // the loop.
                try { c = await _listener.AcceptTcpClientAsync(); }
                catch { if (!Running) break; await Task.Delay(200); continue; }
                // Each connection is served on its own task and not awaited, so a slow client
                // never blocks further accepts.
                Task.Run(() => Serve(c));
            }
        }

        /// <summary>
        /// Headers use a case-insensitive dictionary, so lookups such as Content-Length or
        /// Authorization match whatever case the client sent.
        /// </summary>
        class Req
        {
            public string Method = "", Path = "", Query = "";
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body = "";
        }

        static async Task Serve(TcpClient client)
        {
            try
            {
                client.ReceiveTimeout = 20000;
                client.SendTimeout = 20000;
                using (var ssl = new SslStream(client.GetStream(), false))
                {
                    // Accepts TLS 1.2 only, asks for no client certificate and does no revocation
                    // check. Devices are identified afterwards by their bearer token.
                    await ssl.AuthenticateAsServerAsync(_cert, false, SslProtocols.Tls12, false);
                    var req = await ReadRequest(ssl);
                    // A closed connection or an oversized or malformed request gets no response;
                    // the client is closed in finally.
                    if (req == null) return;

                    int status = 200;
                    object payload;
                    // Route sets the status through ref. Any exception it throws becomes a 500
                    // reply that carries the exception message.
                    try { payload = Route(req, client.Client.RemoteEndPoint as IPEndPoint, ref status); }
                    catch (Exception ex)
                    {
                        status = 500;
                        payload = new Dictionary<string, object> { ["error"] = "server_error", ["message"] = ex.Message };
                        Probe.Log("lan route: " + ex.Message);
                    }

                    var body = Encoding.UTF8.GetBytes(Json.WriteBig(payload));
                    // The reason phrase is "OK" only for 200, and "Error" for every other status.
                    // Connection: close matches serving exactly one request per connection.
                    string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error")
                        + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length
                        + "\r\nConnection: close\r\n\r\n";
                    // The head is ASCII and the body UTF-8, and Content-Length counts body bytes,
                    // so "é" counts as 2.
                    var hb = Encoding.ASCII.GetBytes(head);
                    await ssl.WriteAsync(hb, 0, hb.Length);
                    await ssl.WriteAsync(body, 0, body.Length);
                    await ssl.FlushAsync();
                }
            }
            catch (Exception ex) { if (Running) Probe.Log("lan serve: " + ex.GetType().Name); }
            finally { try { client.Close(); } catch { } }
        }

        /// <summary>
        /// Reads until the blank line that ends the header, with the header capped at 64 KiB, then
        /// reads the body up to Content-Length.
        /// </summary>
        static async Task<Req> ReadRequest(Stream s)
        {
            var ms = new MemoryStream();
            var chunk = new byte[16384];
            int headEnd = -1;
            while (headEnd < 0)
            {
                int n = await s.ReadAsync(chunk, 0, chunk.Length);
                if (n <= 0) return null;
                ms.Write(chunk, 0, n);
                // The size check runs before the search, so any read that takes the buffer past
                // 65536 bytes ends the request, even if that same read completed the header.
                if (ms.Length > 65536) return null; // header too big
                // GetBuffer avoids a copy; only the first ms.Length bytes are valid, so that
                // length is passed. Each pass rescans from the start.
                headEnd = IndexOf(ms.GetBuffer(), (int)ms.Length, new byte[] { 13, 10, 13, 10 });
            }

            var all = ms.ToArray();
            // headEnd is the index of the first CR LF CR LF, so the head excludes the blank line
            // and the body starts at headEnd + 4.
            string head = Encoding.ASCII.GetString(all, 0, headEnd);
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // The request line needs at least a method and a target; the HTTP version is ignored.
            if (first.Length < 2) return null;
            var req = new Req { Method = first[0].ToUpperInvariant() };
            string target = first[1];
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            req.Query = q < 0 ? "" : target.Substring(q + 1);
            foreach (var l in lines.Skip(1))
            {
                int colon = l.IndexOf(':');
                // Lines without a colon, or starting with one, are skipped; a repeated header
                // keeps its last value.
                if (colon > 0) req.Headers[l.Substring(0, colon).Trim()] = l.Substring(colon + 1).Trim();
            }

            int length = 0;
            string cl;
            // A missing or unparsable Content-Length leaves 0, so the body is only the bytes
            // already read past the header.
            if (req.Headers.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out length);
            // Bodies declared larger than 32 MiB are refused before any of the body is read.
            if (length > 32 * 1024 * 1024) return null;

            var body = new MemoryStream();
            body.Write(all, headEnd + 4, all.Length - headEnd - 4);
            while (body.Length < length)
            {
                int n = await s.ReadAsync(chunk, 0, chunk.Length);
                // If the client closes early, the body is whatever arrived before the close.
                if (n <= 0) break;
                body.Write(chunk, 0, n);
            }
            req.Body = Encoding.UTF8.GetString(body.ToArray());
            return req;
        }

        /// <summary>
        /// Plain byte-by-byte search within the first len bytes; returns the first match index or
        /// -1.
        /// </summary>
        static int IndexOf(byte[] hay, int len, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= len; i++)
            {
                bool ok = true;
                for (int k = 0; k < needle.Length; k++) if (hay[i + k] != needle[k]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        // ------------------------------------------------------------
        //  Routing
        // ------------------------------------------------------------

        static Dictionary<string, string> ParseQuery(string q)
        {
            // For "a=1&b&c=x+y" this gives a "1", b "" and c "x y"; '+' becomes a space only in
            // values, and a repeated key keeps its last value.
            var d = new Dictionary<string, string>();
            foreach (var part in (q ?? "").Split('&'))
            {
                if (part == "") continue;
                int i = part.IndexOf('=');
                d[Uri.UnescapeDataString(i < 0 ? part : part.Substring(0, i))]
                    = i < 0 ? "" : Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' '));
            }
            return d;
        }

        static Dictionary<string, object> Err(ref int status, int code, string error, string message)
        {
            // Sets the HTTP status through ref and builds the error body in one step.
            status = code;
            return new Dictionary<string, object> { ["error"] = error, ["message"] = message };
        }

        static object Route(Req req, IPEndPoint remote, ref int status)
        {
            var school = School.Load();
            var store = LocalStore.Current;

            // Needs no token and accepts any method; ready reports whether a local store is open.
            if (req.Path == "/lan/info")
                return new Dictionary<string, object>
                {
                    ["edu"] = "lan", ["school"] = school.Host, ["schoolName"] = school.Name,
                    ["machine"] = Environment.MachineName, ["version"] = Config.Version,
                    ["ready"] = store != null
                };

            // ---------- pairing request ----------
            if (req.Path == "/lan/pair" && req.Method == "POST")
            {
                var body = Json.ReadBig(req.Body);
                string deviceId = Json.Str(body, "deviceId");
                // An empty id or one longer than 80 characters is rejected before the device list
                // is touched.
                if (deviceId == "" || deviceId.Length > 80)
                    return Err(ref status, 400, "invalid_device", "Poste non reconnu.");
                var s = Json.Str(body, "school");
                // A request that names no school is accepted; only a different school is refused.
                if (s != "" && s != school.Host)
                    return Err(ref status, 403, "other_school", "Ce serveur appartient à une autre école.");

                Dictionary<string, object> dev;
                bool own;
                // The lookup, insert and update happen under one lock, so two simultaneous first
                // requests with the same id cannot both add a record.
                lock (DevGate)
                {
                    var list = Devices();
                    dev = list.FirstOrDefault(x => Json.Str(x, "id") == deviceId);
                    if (dev == null)
                    {
                        // The key the device sends with its first request proves later requests
                        // to be its own: the device id alone is no secret.
                        dev = new Dictionary<string, object>
                        {
                            ["id"] = deviceId, ["status"] = "pending", ["token"] = "",
                            ["key"] = Json.Str(body, "key"),
                            ["at"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                        };
                        list.Add(dev);
                    }
                    // A record created just above holds this body's key, so a device's first
                    // request is always its own.
                    own = Json.Str(dev, "key") == Json.Str(body, "key");
                    // Only refresh descriptive info while not yet approved, and only for the
                    // device itself, so that no request can change who it claims to be.
                    if (Json.Str(dev, "status") != "approved" && own)
                    {
                        dev["name"] = Trim(Json.Str(body, "deviceName"), 80);
                        dev["user"] = Trim(Json.Str(body, "user"), 80);
                        dev["role"] = Trim(Json.Str(body, "role"), 40);
                        dev["uid"] = Trim(Json.Str(body, "uid"), 20);
                        // The access map is stored as sent and later used by allows to narrow
                        // permissions.
                        dev["access"] = body.ContainsKey("access") ? body["access"] : null;
                        dev["ip"] = remote == null ? "" : remote.Address.ToString();
                        // Saving happens only on this branch, so a request with the wrong key for
                        // a known device changes nothing.
                        SaveDevices(list);
                    }
                }

                // Any caller learns the status, but the token is returned only to the device
                // holding the matching key, and only once approved.
                string st = Json.Str(dev, "status");
                return new Dictionary<string, object>
                {
                    ["status"] = st,
                    ["token"] = st == "approved" && own ? Json.Str(dev, "token") : "",
                    ["machine"] = Environment.MachineName
                };
            }

            // ---------- everything below needs a paired, approved device ----------
            string auth;
            req.Headers.TryGetValue("Authorization", out auth);
            // "Bearer " is seven characters; the scheme match ignores case.
            string token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? auth.Substring(7).Trim() : "";
            // Only approved records are searched, and an empty token is never looked up, so denied
            // devices, whose token is empty, cannot match.
            var devInfo = token == "" ? null
                : Devices().FirstOrDefault(x => Json.Str(x, "status") == "approved" && Json.Str(x, "token") == token);
            if (devInfo == null)
                return Err(ref status, 401, "device_not_approved",
                    "Ce poste n'est pas approuvé par le serveur de l'école.");

            // Recorded before the store check, so an approved device shows online even while the
            // server has no data yet.
            lock (Seen) Seen[Json.Str(devInfo, "id")] = DateTime.UtcNow;

            if (store == null)
                return Err(ref status, 503, "server_not_ready",
                    "Le serveur de l'école n'a pas encore de copie des données.");

            // ---------- permissions ----------
            var serverAccess = Json.Read(store.Meta("access"));
            var devAccess = devInfo.ContainsKey("access") ? devInfo["access"] as Dictionary<string, object> : null;
            Func<string, string, bool> allows = (entity, kind) =>
            {
                // An entity missing from the server map is allowed; otherwise its pull or push
                // flag decides. For a "teacher" on "discipline", RoleDefault is false, so the
                // request is refused whatever either map says.
                bool serverSays = !serverAccess.ContainsKey(entity)
                    || Json.Bool(serverAccess[entity] as Dictionary<string, object>, kind);
                // The access map the device sent can only narrow what its role allows.
                bool deviceSays = RoleDefault(Json.Str(devInfo, "role"), entity, kind)
                    && (devAccess == null || !devAccess.ContainsKey(entity)
                        || Json.Bool(devAccess[entity] as Dictionary<string, object>, kind));
                return serverSays && deviceSays;
            };

            // Matched by suffix and for any method, so "/api/sync/manifest.php" is served too.
            if (req.Path.EndsWith("/sync/manifest.php"))
            {
                var m = Json.ReadBig(store.Meta("manifest"));
                var access = new Dictionary<string, object>();
                // For each manifest entity, the pull and push flags are combined with what this
                // device is allowed.
                var ents = m.ContainsKey("entities") ? m["entities"] as object[] : null;
                if (ents != null) foreach (var e in ents)
                {
                    var ed = e as Dictionary<string, object>;
                    if (ed == null) continue;
                    string name = Json.Str(ed, "name");
                    access[name] = new Dictionary<string, object>
                    {
                        ["pull"] = Json.Bool(ed, "pull") && allows(name, "pull"),
                        ["push"] = Json.Bool(ed, "push") && allows(name, "push")
                    };
                }
                // Replaces any access map already stored in the manifest; lan marks the answer as
                // coming from this server.
                m["access"] = access;
                m["lan"] = true;
                return m;
            }

            // ---------- pull ----------
            if (req.Path.EndsWith("/sync/pull.php"))
            {
                var q = ParseQuery(req.Query);
                // Only the first listed entity is served per call: "notes,presence" returns notes
                // only.
                string entity = q.ContainsKey("entities") ? q["entities"].Split(',')[0].Trim() : "";
                long since = q.ContainsKey("since") ? ParseLong(q["since"]) : 0;
                // until defaults to the store's current time and is echoed as nextTimestamp.
                long until = q.ContainsKey("until") ? ParseLong(q["until"]) : LocalStore.Now;
                // Clamped to 1–2000, default 500: "0" or a non-numeric value gives 1, and "5000"
                // gives 2000.
                int limit = Math.Max(1, Math.Min(2000, q.ContainsKey("limit") ? (int)ParseLong(q["limit"]) : 500));
                string sinceId = null;
                if (q.ContainsKey("cursor"))
                {
                    // A cursor replaces since and adds the last row's id, so paging resumes right
                    // after the previous page.
                    var cur = Json.Read(q["cursor"]);
                    since = Json.Long(cur, "u");
                    sinceId = Json.Str(cur, "id");
                }

                var tables = new Dictionary<string, object>();
                var more = new Dictionary<string, object>();
                var cursor = new Dictionary<string, object>();

                if (entity != "" && allows(entity, "pull"))
                {
                    var rows = store.ChangedSince(entity, since, until, sinceId, limit);
                    // Each row dictionary is copied before _op and _local are removed, so the
                    // stored rows keep those fields.
                    tables[entity] = rows.Select(r => { var d = new Dictionary<string, object>(r.Item3); d.Remove("_op"); d.Remove("_local"); return (object)d; }).ToList();
                    // A full page signals more and carries a cursor built from the last row's
                    // timestamp and id. When exactly limit rows remain, the follow-up request
                    // returns an empty page.
                    more[entity] = rows.Count == limit;
                    if (rows.Count == limit)
                    {
                        var last = rows[rows.Count - 1];
                        cursor[entity] = new Dictionary<string, object> { ["u"] = last.Item1, ["id"] = last.Item2 };
                    }
                }
                else if (entity != "")
                {
                    // A refused entity gets an empty table and more false instead of an error.
                    tables[entity] = new object[0];
                    more[entity] = false;
                }
                return new Dictionary<string, object>
                {
                    ["tables"] = tables, ["more"] = more, ["nextCursor"] = cursor,
                    ["protocolVersion"] = 2, ["nextTimestamp"] = until
                };
            }

            // ---------- push ----------
            if (req.Path.EndsWith("/sync/push.php") && req.Method == "POST")
            {
                var body = Json.ReadBig(req.Body);
                string relay;
                // The optional relay header is stored on each queued operation, as an empty string
                // when absent.
                req.Headers.TryGetValue("X-Edu-Relay", out relay);
                var confirmations = new List<object>();
                var conflicts = new List<object>();

                var ops = body.ContainsKey("operations") ? body["operations"] as object[] : null;
                if (ops != null) foreach (var o in ops)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    string entity = Json.Str(d, "entity");
                    string localId = Json.Str(d, "localId");
                    // The primary-key field name is chosen per entity and passed to Enqueue with
                    // the operation.
                    string pk = entity == "presence" ? "idPresence" : entity == "notes" ? "idEvaluation"
                        : entity == "attribution" ? "IdAttrib" : "id";

                    // Only these four entities are accepted, and only when allowed for this
                    // device. Every refusal, including an empty localId, is reported as
                    // forbidden_role.
                    if (localId == "" || !(new[] { "presence", "notes", "paiements", "discipline" }.Contains(entity))
                        || !allows(entity, "push"))
                    {
                        conflicts.Add(new Dictionary<string, object>
                        {
                            ["localId"] = localId, ["entity"] = entity, ["raison"] = "forbidden_role"
                        });
                        continue;
                    }

                    // Stored as a relayed operation tagged with the originating device.
                    store.Enqueue(new LocalStore.Op
                    {
                        Id = localId, Entity = entity,
                        Operation = (Json.Str(d, "operation") == "" ? "INSERT" : Json.Str(d, "operation")).ToUpperInvariant(),
                        Payload = d.ContainsKey("payload") && d["payload"] is Dictionary<string, object>
                            ? (Dictionary<string, object>)d["payload"] : new Dictionary<string, object>(),
                        Label = Json.Str(devInfo, "user") + " · " + Json.Str(devInfo, "name"),
                        Created = Json.Long(d, "timestamp") > 0 ? Json.Long(d, "timestamp") : LocalStore.Now,
                        Origin = Json.Str(devInfo, "id"), Relay = relay ?? ""
                    }, pk);

                    // The status is relayed with an empty serverId because the operation is only
                    // queued locally at this point.
                    confirmations.Add(new Dictionary<string, object>
                    {
                        ["localId"] = localId, ["serverId"] = "", ["statut"] = "relayed"
                    });
                }

                // Changed and SyncSoon run only when at least one operation was queued.
                if (confirmations.Count > 0)
                {
                    Fire();
                    OfflineHub.SyncSoon();
                }
                return new Dictionary<string, object> { ["confirmations"] = confirmations, ["conflits"] = conflicts };
            }

            // An unknown path, or a known path with the wrong method such as GET on push, ends
            // here with 404.
            return Err(ref status, 404, "not_found", "Adresse inconnue.");
        }

        /// <summary>
        /// Accounting roles may pull and push payments, while principal and vice_principal may only
        /// pull them. Discipline is open to every role except teacher, and pushing attribution
        /// needs an admin role. Example: "principal" pushing "paiements" gets false, while
        /// "chef_etablissement" gets true.
        /// </summary>
        static bool RoleDefault(string role, string entity, string kind)
        {
            role = (role ?? "").ToLowerInvariant();
            bool isAccount = new[] { "comptable", "accountant", "chef_etablissement" }.Contains(role);
            if (entity == "paiements") return isAccount || (kind == "pull" && new[] { "principal", "vice_principal" }.Contains(role));
            if (entity == "discipline") return role != "teacher";
            if (entity == "attribution") return kind != "push" || AdminRoles.Contains(role);
            return true;
        }

        /// <summary>
        /// Returns 0 for null or non-numeric input.
        /// </summary>
        static long ParseLong(string s) { long n; return long.TryParse(s, out n) ? n : 0; }
        /// <summary>
        /// Null becomes "", and longer strings are cut to max characters.
        /// </summary>
        static string Trim(string s, int max) { s = s ?? ""; return s.Length <= max ? s : s.Substring(0, max); }
    }
}
