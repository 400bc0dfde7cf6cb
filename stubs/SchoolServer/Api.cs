// Stand-in for the school's server, its web site and the school directory, used only to run and
// test the program here. This file answers the school API: sign-in, tickets, branding, support,
// updates and help videos.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static SchoolServer.Http;

namespace SchoolServer;

public static class Api
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/auth/login.php", (Delegate)Login);
        api.MapGet("/auth/device_status.php", DeviceStatus);
        api.MapPost("/auth/qr.php", (Delegate)Qr);
        api.MapPost("/auth/google.php", (Delegate)Google);
        api.MapPost("/auth/parent.php", (Delegate)Parent);
        api.MapPost("/auth/refresh.php", (Delegate)Refresh);
        api.MapPost("/auth/web_ticket.php", (Delegate)WebTicketUrl);
        api.MapPost("/auth/relay_token.php", RelayToken);
        api.MapGet("/app/branding.php", Branding);
        api.MapGet("/public/school-info.php", SchoolContacts);
        api.MapPost("/app/probe.php", (Delegate)Probe);
        api.MapPost("/app/support_status.php", (Delegate)SupportStatus);
        api.MapGet("/app/desktop_update.php", DesktopUpdate);
        api.MapGet("/app/videos.php", VideoList);
        api.MapPost("/app/videos.php", (Delegate)VideosWatched);
        Sync.Map(api);
    }

    // ---------------------------------------------------------------- sign-in

    static async Task<IResult> Login(HttpContext ctx)
    {
        var b = await Body(ctx);
        string name = S(b, "username").Trim(), pass = S(b, "password");
        if (name == "" || pass == "") return Error(400, "missing_credentials");
        lock (Store.Gate)
        {
            var u = Store.UserByName(name);
            if (u == null || u.Password != pass) return Error(401, "invalid_credentials");
            return SignIn(u, S(b, "device"), S(b, "fingerprint"));
        }
    }

    // Opens a session, or holds it until the school approves this device when the account asks for it.
    static IResult SignIn(User u, string device, string fingerprint)
    {
        bool known = Store.ApprovedFingerprints.TryGetValue(u.Id, out var fps) && fps.Contains(fingerprint);
        if (u.DeviceApproval && !known)
        {
            var p = Store.Pending.Values.FirstOrDefault(x => x.UserId == u.Id && x.Fingerprint == fingerprint
                                                             && x.Status == "pending" && !Expired(x));
            if (p == null)
            {
                p = new PendingDevice { PollToken = Store.NewToken(), UserId = u.Id, Device = device, Fingerprint = fingerprint, Created = Store.Now };
                Store.Pending[p.PollToken] = p;
            }
            return J(new JsonObject
            {
                ["device_pending"] = true, ["poll_token"] = p.PollToken,
                ["message"] = "Cet ordinateur doit être approuvé par l'administration de l'établissement. "
                              + "La demande a été transmise : la connexion reprendra dès son approbation."
            });
        }
        return J(Store.Issue(u));
    }

    static bool Expired(PendingDevice p) => Store.Now - p.Created > Store.D.DeviceWaitMinutes * 60_000L;

    public static string DeviceState(PendingDevice p) => p.Status == "pending" && Expired(p) ? "expired" : p.Status;

    static IResult DeviceStatus(string poll_token)
    {
        lock (Store.Gate)
        {
            if (poll_token == null || !Store.Pending.TryGetValue(poll_token, out var p)) return J(new JsonObject { ["status"] = "expired" });
            var status = DeviceState(p);
            var o = new JsonObject { ["status"] = status };
            if (status == "approved")
            {
                p.Session ??= Store.Issue(Store.UserById(p.UserId));
                foreach (var k in new[] { "token", "refresh", "user" }) o[k] = p.Session[k].DeepClone();
            }
            return J(o);
        }
    }

    static readonly Regex TokenParam = new(@"[?&]token=([^&#]+)", RegexOptions.IgnoreCase);

    static async Task<IResult> Qr(HttpContext ctx)
    {
        var b = await Body(ctx);
        var token = S(b, "token").Trim();
        // Full QR links carry the token as a query parameter.
        var m = TokenParam.Match(token);
        if (m.Success) token = Uri.UnescapeDataString(m.Groups[1].Value).Trim();
        var role = S(b, "role");
        lock (Store.Gate)
        {
            var u = Store.D.QrTokens.TryGetValue(token, out var name) ? Store.UserByName(name) : null;
            if (u == null || (role != "" && role != "auto" && role != u.Role)) return Error(401, "invalid_credentials");
            return J(Store.Issue(u));
        }
    }

    static async Task<IResult> Google(HttpContext ctx)
    {
        var b = await Body(ctx);
        lock (Store.Gate)
        {
            var u = Store.D.GoogleCodes.TryGetValue(S(b, "code").Trim(), out var name) ? Store.UserByName(name) : null;
            if (u == null) return Error(401, "invalid_credentials");
            return SignIn(u, S(b, "device"), S(b, "fingerprint"));
        }
    }

    static async Task<IResult> Parent(HttpContext ctx)
    {
        var b = await Body(ctx);
        lock (Store.Gate)
        {
            switch (S(b, "action"))
            {
                case "login":
                {
                    string id = S(b, "login_id").Trim(), pass = S(b, "password");
                    if (id == "" || pass == "") return Error(400, "missing_credentials");
                    var u = Store.UserByName(id);
                    if (u == null || u.Role != "parent" || u.Password != pass) return Error(401, "invalid_credentials");
                    return J(Store.Issue(u));
                }
                case "activate":
                {
                    var code = S(b, "code").Trim();
                    var pc = Store.D.ParentCodes.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
                    if (pc == null)
                        return Error(401, "invalid_code", "Code d'activation inconnu : vérifiez le code remis par l'établissement.");
                    if (Store.UsedParentCodes.Contains(pc.Code))
                        return Error(400, "code_used", "Ce code d'activation a déjà été utilisé : connectez-vous avec vos identifiants parent.");
                    int n = 10001;
                    while (Store.UserByName("P-" + n) != null) n++;
                    var password = NewPassword();
                    var u = Store.AddUser(new User
                    {
                        Username = "P-" + n, Password = password, DisplayName = pc.DisplayName,
                        Role = "parent", Matricule = pc.Matricule
                    });
                    Store.UsedParentCodes.Add(pc.Code);
                    var r = Store.Issue(u);
                    r["credentials"] = new JsonObject { ["login_id"] = u.Username, ["password"] = password };
                    return J(r);
                }
                default:
                    return Error(400, "bad_request", "Action inconnue.");
            }
        }
    }

    static string NewPassword()
    {
        const string letters = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
        return new string(Enumerable.Range(0, 10).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
    }

    static async Task<IResult> Refresh(HttpContext ctx)
    {
        var b = await Body(ctx);
        lock (Store.Gate)
        {
            var u = Store.Holder(S(b, "refresh"), "refresh");
            if (u == null) return Error(401, "unauthorized", "Session expirée : reconnectez-vous.");
            return J(Store.Issue(u));
        }
    }

    static async Task<IResult> WebTicketUrl(HttpContext ctx)
    {
        var b = await Body(ctx);
        lock (Store.Gate)
        {
            var u = Store.Holder(BearerOf(ctx), "access");
            if (u == null) return Unauthorized();
            var t = Store.NewToken();
            Store.WebTickets[t] = new WebTicket { UserId = u.Id, Redirect = S(b, "redirect"), Expires = Store.Now + Store.D.TicketSeconds * 1000L };
            return J(new JsonObject { ["url"] = Store.SchoolUrl + "/auth/ticket.php?t=" + t });
        }
    }

    static IResult RelayToken(HttpContext ctx)
    {
        lock (Store.Gate)
        {
            var u = Store.Holder(BearerOf(ctx), "access");
            if (u == null) return Unauthorized();
            var t = "relay-" + Store.NewToken();
            var exp = Store.Now + Store.D.RelayDays * 86_400_000L;
            Store.Grants[t] = new Grant { Kind = "relay", UserId = u.Id, Expires = exp };
            return J(new JsonObject { ["relayToken"] = t, ["expiresAt"] = exp });
        }
    }

    // ---------------------------------------------------------------- school and app

    static IResult Branding()
    {
        var s = Store.D.School;
        return J(new JsonObject
        {
            ["name"] = s.Name, ["logo_url"] = Store.LogoUrl, ["primary"] = s.Primary,
            ["accent"] = s.Accent, ["tagline"] = s.Tagline, ["sigle"] = s.Sigle
        });
    }

    static IResult SchoolContacts() =>
        J(new JsonObject { ["school"] = new JsonObject { ["phone"] = Store.D.School.Phone, ["email"] = Store.D.School.Email } });

    static async Task<IResult> Probe(HttpContext ctx)
    {
        var b = await Body(ctx);
        int accepted = 0;
        lock (Store.Gate)
        {
            foreach (var e in (b["events"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var name = S(e, "name");
                if (name == "") continue;
                accepted++;
                Store.EventCounts[name] = Store.EventCounts.GetValueOrDefault(name) + 1;
                if (name != "support_ticket") continue;
                var data = e["data"];
                string reference = S(data, "message"), install = S(e, "install_id");
                if (reference == "") continue;
                // A ticket sent again (a retried flush) replaces its text, not its reply.
                var t = Store.Tickets.FirstOrDefault(x => x.Ref == reference && x.InstallId == install);
                if (t == null) Store.Tickets.Add(t = new Ticket { Ref = reference, InstallId = install });
                t.Note = S(data, "note");
                t.At = S(e, "at");
            }
        }
        return J(new JsonObject { ["ok"] = true, ["accepted"] = accepted });
    }

    static async Task<IResult> SupportStatus(HttpContext ctx)
    {
        var b = await Body(ctx);
        var install = S(b, "install_id");
        var refs = (b["refs"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? "").ToHashSet();
        var list = new JsonArray();
        lock (Store.Gate)
        {
            foreach (var t in Store.Tickets.Where(x => x.InstallId == install && refs.Contains(x.Ref)))
                list.Add(new JsonObject { ["ref"] = t.Ref, ["reply"] = t.Reply, ["replied_at"] = t.RepliedAt });
        }
        return J(new JsonObject { ["tickets"] = list });
    }

    static IResult DesktopUpdate()
    {
        var u = Store.D.Update;
        return J(new JsonObject
        {
            ["version"] = u.Version, ["notes"] = u.Notes, ["mandatory"] = u.Mandatory,
            ["url"] = Store.SchoolUrl + "/app/packages/" + Files.PackageName, ["sha256"] = Files.PackageSha256
        });
    }

    static readonly Regex VideoId = new("^[A-Za-z0-9_-]{6,20}$");

    static IResult VideoList() =>
        J(new JsonObject
        {
            ["videos"] = new JsonArray(Store.D.Videos.Where(v => VideoId.IsMatch(v.Id))
                .Select(v => (JsonNode)new JsonObject { ["id"] = v.Id, ["title"] = v.Title, ["duration"] = v.Duration }).ToArray())
        });

    static async Task<IResult> VideosWatched(HttpContext ctx)
    {
        var b = await Body(ctx);
        var install = S(b, "install_id");
        lock (Store.Gate)
        {
            foreach (var w in (b["watched"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if (VideoId.IsMatch(S(w, "id")))
                    Store.Watched.Add(new JsonObject { ["install_id"] = install, ["id"] = S(w, "id"), ["at"] = S(w, "at") });
        }
        return J(new JsonObject { ["ok"] = true });
    }
}
