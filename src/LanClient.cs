/*
 * Finds the school server on the local network, pairs this machine with it over HTTPS, and turns
 * the pairing into a sync target. DiscoverAsync sends a UDP broadcast and returns one entry per
 * server certificate thumbprint, each with its best address. PairAsync takes an address and a
 * thumbprint, sends the request, and writes the outcome to the "lan_peer" setting. TargetAsync
 * reads that setting, checks that the server answers, and rediscovers it by thumbprint if it does
 * not. Every HTTPS call goes through Client, which trusts a certificate only when its thumbprint
 * matches the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace BraroVo
{
    // Poste en salle, côté client : il découvre le serveur de l'école sur le
    // réseau, l'identifie par l'empreinte de son certificat (épinglage), demande
    // à y être appairé, puis l'utilise comme cible de synchronisation sur le
    // réseau local.
    public static class LanClient
    {
        /// <summary>
        /// Holds the last pairing or connection status: the server's status string, "connected" or
        /// "unreachable". It lives only in memory; Forget clears it and StatusJson reports it.
        /// </summary>
        static string lastState = "";

        /// <summary>
        /// Each read parses the stored setting again. Changes to the returned dictionary reach the
        /// setting only when written back with Settings.Set, as TargetAsync does.
        /// </summary>
        static Dictionary<string, object> Peer
        {
            get { return Json.Read(Settings.Get("lan_peer", "{}")); }
        }

        public static bool Paired
        {
            get
            {
                var p = Peer;
                // Both a token and a match with the current school host are required. After a
                // change of school, the stored pairing counts as unpaired, but it is not deleted.
                return Json.Str(p, "token") != "" && Json.Str(p, "school") == School.Load().Host;
            }
        }

        public static Dictionary<string, object> StatusJson()
        {
            var p = Peer;
            return new Dictionary<string, object>
            {
                { "paired", Paired },
                { "pending", Json.Str(p, "token") == "" && Json.Str(p, "address") != "" },
                { "machine", Json.Str(p, "machine") },
                { "address", Json.Str(p, "address") },
                { "state", lastState },
            };
        }

        public static void Forget()
        {
            Settings.Remove("lan_peer");
            lastState = "";
        }

        // Serveurs de l'école visibles sur le réseau local ; pour chacun, la
        // meilleure adresse est retenue : le réseau local réel d'abord, le
        // réseau de management en dernier recours.
        public static async Task<List<Dictionary<string, object>>> DiscoverAsync(School s)
        {
            var found = new List<Dictionary<string, object>>();
            try
            {
                // Port 0 lets the system choose a free local port, and the servers' replies come
                // back to it.
                using (var udp = new UdpClient(0) { EnableBroadcast = true })
                {
                    var ping = Encoding.UTF8.GetBytes("BRAROVO-DISCOVER|" + s.Host);
                    // Sends to the limited broadcast address and to each interface's directed
                    // broadcast address. Distinct drops duplicates, and a failed send to one
                    // target is skipped so the others still get the probe.
                    var targets = new List<IPAddress> { IPAddress.Broadcast };
                    targets.AddRange(SubnetBroadcasts());
                    foreach (var t in targets.Distinct())
                    {
                        try { await udp.SendAsync(ping, ping.Length, new IPEndPoint(t, LanServer.DiscoveryPort)); } catch { }
                    }
                    // The whole listening window is 1.5 s. Each pass races one receive against the
                    // time left, and the loop ends as soon as the timer wins.
                    var until = DateTime.UtcNow.AddMilliseconds(1500);
                    while (DateTime.UtcNow < until)
                    {
                        var recv = udp.ReceiveAsync();
                        var done = await Task.WhenAny(recv, Task.Delay(until - DateTime.UtcNow));
                        if (done != recv) break;
                        var res = recv.Result;
                        var d = Json.Read(Encoding.UTF8.GetString(res.Buffer));
                        // Replies that do not declare edu "lan" and this school's host are
                        // ignored.
                        if (Json.Str(d, "edu") != "lan" || Json.Str(d, "school") != s.Host) continue;
                        var addr = res.RemoteEndPoint.Address.ToString();
                        d["address"] = addr;
                        var same = found.FirstOrDefault(x => string.Equals(Json.Str(x, "thumb"), Json.Str(d, "thumb"), StringComparison.OrdinalIgnoreCase));
                        if (same == null) found.Add(d);
                        else if (Rank(Json.Str(same, "address")) > Rank(addr)) same["address"] = addr;
                    }
                }
            }
            catch (Exception ex) { Probe.Log("lan discover: " + ex.Message); }
            return found;
        }

        /// <summary>
        /// Lower is better: 0 for ordinary addresses, 1 for 192.168.56.* and any 172.*, 2 for
        /// 169.254.*, and 3 for loopback.
        /// </summary>
        static int Rank(string a)
        {
            if (a.StartsWith("127.")) return 3;
            if (a.StartsWith("169.254.")) return 2;
            if (a.StartsWith("192.168.56.") || a.StartsWith("172.")) return 1;
            return 0;
        }

        static IEnumerable<IPAddress> SubnetBroadcasts()
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                    var ip = ua.Address.GetAddressBytes();
                    var mask = ua.IPv4Mask.GetAddressBytes();
                    var bc = new byte[4];
                    for (int i = 0; i < 4; i++) bc[i] = (byte)(ip[i] | ~mask[i]);
                    yield return new IPAddress(bc);
                }
            }
        }

        // Demande d'appairage : le poste s'adresse au serveur de l'école dont il
        // connaît l'empreinte ; une fois le poste approuvé, il reçoit son jeton.
        public static async Task<string> PairAsync(Dictionary<string, object> args)
        {
            var s = School.Load();
            var address = Json.Str(args, "address");
            var thumb = Json.Str(args, "thumb");
            var machine = Json.Str(args, "machine");
            var peer = Peer;
            // When the arguments carry no address, all three fields come from the stored peer.
            // This lets a pending request be sent again without rediscovery.
            if (address == "")
            {
                address = Json.Str(peer, "address");
                thumb = Json.Str(peer, "thumb");
                machine = Json.Str(peer, "machine");
            }
            if (address == "" || thumb == "") return "Choisissez d'abord un serveur.";
            var db = LocalStore.Current;
            // Made once and kept: the school server gives the token only to the holder of this key.
            var key = Settings.Get("lan_key", "");
            // The new key is assigned inside the call, so the value that is stored is the same one
            // sent below.
            if (key == "") Settings.Set("lan_key", key = LanServer.NewToken());
            var body = new Dictionary<string, object>
            {
                { "deviceId", Settings.InstallId },
                { "key", key },
                { "deviceName", Auth.DeviceName },
                { "user", Auth.UserName },
                { "role", Auth.UserRole },
                { "uid", Settings.Get("user_id", "") },
                { "school", s.Host },
                { "access", db == null ? null : Json.Read(db.Meta("access")) },
            };
            try
            {
                using (var http = Client(thumb, 10))
                using (var resp = await http.PostAsync("https://" + address + ":" + LanServer.Port + "/lan/pair",
                    new StringContent(Json.Write(body), Encoding.UTF8, "application/json")))
                {
                    var data = Json.Read(await resp.Content.ReadAsStringAsync());
                    // On an error status nothing is stored and lastState keeps its value.
                    if (!resp.IsSuccessStatusCode)
                        return Json.Str(data, "message") != "" ? Json.Str(data, "message") : "Le serveur a refusé la demande.";
                    var status = Json.Str(data, "status");
                    // Any successful response overwrites the peer, including pending and denied
                    // ones. The token stays empty unless the status is approved, so an earlier
                    // token is lost if a later request comes back with another status.
                    Settings.Set("lan_peer", Json.Write(new Dictionary<string, object>
                    {
                        { "address", address }, { "thumb", thumb },
                        { "machine", machine != "" ? machine : Json.Str(data, "machine") },
                        { "school", s.Host },
                        { "token", status == "approved" ? Json.Str(data, "token") : "" },
                    }));
                    lastState = status;
                    // An empty string means approved; every other return is a message for the
                    // user.
                    if (status == "approved") { Probe.Info("lan_paired"); return ""; }
                    if (status == "denied") return "La direction a refusé ce poste sur le serveur de l'école.";
                    return "Demande envoyée : un responsable doit approuver ce poste sur le serveur de l'école.";
                }
            }
            catch (Exception)
            {
                // Every failure lands here, including a thumbprint mismatch, which makes the TLS
                // handshake fail.
                return "Serveur de l'école injoignable. Vérifiez que les deux ordinateurs sont sur le même réseau.";
            }
        }

        // Le serveur de l'école auquel ce poste est appairé, s'il est joignable :
        // même forme que les autres cibles de synchronisation, certificat épinglé.
        public static async Task<SyncTarget> TargetAsync()
        {
            if (!Paired) return null;
            var p = Peer;
            var address = Json.Str(p, "address");
            var thumb = Json.Str(p, "thumb");
            // If the stored address does not answer, the server is looked up again by thumbprint.
            // Its new address is saved, so a server whose IP changed is found again as long as its
            // certificate stays the same.
            if (!await Reachable(address, thumb))
            {
                var found = (await DiscoverAsync(School.Load())).FirstOrDefault(f =>
                    string.Equals(Json.Str(f, "thumb"), thumb, StringComparison.OrdinalIgnoreCase));
                if (found == null) { lastState = "unreachable"; return null; }
                address = Json.Str(found, "address");
                p["address"] = address;
                Settings.Set("lan_peer", Json.Write(p));
            }
            lastState = "connected";
            // The token is read once here. The delegate returns this value and does not read the
            // settings again.
            var token = Json.Str(p, "token");
            return new SyncTarget
            {
                ApiBase = "https://" + address + ":" + LanServer.Port + "/api/v1",
                Name = "Serveur de l'école (" + Json.Str(p, "machine") + ")",
                Lan = true,
                Pin = thumb,
                Token = () => token,
                RelayToken = Settings.Get("relay_token", ""),
            };
        }

        // Le certificat du serveur est auto-signé : confiance par
        // épinglage de son empreinte, reçue le jour de l'appairage.
        static HttpClient Client(string pin, int seconds)
        {
            var handler = new WebRequestHandler();
            // Only the thumbprint decides. Chain and name errors reported in err are ignored, so a
            // self-signed certificate passes exactly when its hex thumbprint equals the pin,
            // ignoring case.
            handler.ServerCertificateValidationCallback = (sender, cert, chain, err) =>
                cert != null && string.Equals(new X509Certificate2(cert).Thumbprint, pin, StringComparison.OrdinalIgnoreCase);
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(seconds) };
        }

        static async Task<bool> Reachable(string address, string thumb)
        {
            // The server counts as reachable only when /lan/info returns a success status within 3
            // s. An empty address, a timeout, a pin mismatch or an error status all give false.
            if (address == "") return false;
            try
            {
                using (var http = Client(thumb, 3))
                using (var resp = await http.GetAsync("https://" + address + ":" + LanServer.Port + "/lan/info"))
                    return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }
    }
}
