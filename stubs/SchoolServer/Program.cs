// Stand-in for the school's server, its web site and the school directory, used only to run and
// test the program here. It serves on loopback only, from a data file, and keeps its state in
// memory, or in the state file given. Usage: dotnet SchoolServer.dll [--port N] [--data path] [--state path]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SchoolServer;
using static SchoolServer.Http;

int port = 0;
string dataPath = Path.Combine(AppContext.BaseDirectory, "school.json"), statePath = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i], CultureInfo.InvariantCulture);
    else if (args[i] == "--data" && i + 1 < args.Length) dataPath = Path.GetFullPath(args[++i]);
    else if (args[i] == "--state" && i + 1 < args.Length) statePath = Path.GetFullPath(args[++i]);
    else { Console.Error.WriteLine("usage: dotnet SchoolServer.dll [--port N] [--data path] [--state path]"); return 2; }
}

Store.Load(dataPath);
if (statePath != null) Store.Restore(statePath);
Files.Make();

// Port 0 picks a free loopback port; a port taken between the pick and the bind is picked again.
WebApplication app = null;
for (int attempt = 0; ; attempt++)
{
    int chosen = port != 0 ? port : FreePort();
    Store.Base = "http://localhost:" + chosen;
    app = Build(chosen);
    try { await app.StartAsync(); break; }
    catch (IOException) when (port == 0 && attempt < 5) { await app.DisposeAsync(); }
    catch (IOException e) { Console.Error.WriteLine("cannot listen on " + Store.Base + ": " + e.Message); return 1; }
}

Console.Out.WriteLine("listening " + Store.Base);
Console.Out.Flush();
await app.WaitForShutdownAsync();
return 0;

static int FreePort()
{
    var l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int p = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return p;
}

static WebApplication Build(int port)
{
    var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
    builder.Logging.ClearProviders();
    builder.WebHost.UseSetting(WebHostDefaults.SuppressStatusMessagesKey, "true");
    // Loopback only: 127.0.0.1 and ::1.
    builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port));
    var app = builder.Build();
    app.Use(async (ctx, next) => { await next(ctx); Store.Save(); });

    Api.Map(app.MapGroup("/" + Store.D.School.Slug + "/api/v1"));
    Site.Map(app.MapGroup("/" + Store.D.School.Slug));
    app.MapGet("/api/search-schools.php", SearchSchools);
    app.MapPost("/admin/device", (Delegate)AdminDevice);
    app.MapPost("/admin/reply", (Delegate)AdminReply);
    app.MapPost("/admin/revoke", (Delegate)AdminRevoke);
    app.MapGet("/admin/state", AdminState);
    return app;
}

// ---------------------------------------------------------------- the directory

static IResult SearchSchools(HttpContext ctx)
{
    var q = Fold(ctx.Request.Query["q"].ToString().Trim());
    int limit = (int)Math.Clamp(LongOf(ctx.Request.Query["limit"], 50), 1, 500);
    var s = Store.D.School;
    var all = new List<DirEntry> { new() { Id = s.Id, Name = s.Name, City = s.City, Url = Store.SchoolUrl, Logo = Store.LogoUrl } };
    all.AddRange(Store.D.Directory);
    var found = all.Where(e => q == "" || Fold(e.Name).Contains(q) || Fold(e.City).Contains(q)).Take(limit)
        .Select(e => (JsonNode)new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["city"] = e.City, ["url"] = e.Url, ["logo"] = e.Logo });
    return J(new JsonObject { ["schools"] = new JsonArray(found.ToArray()) });
}

// Lower case without accents, so "lycee" finds "Lycée".
static string Fold(string s) =>
    new string((s ?? "").Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();

// ---------------------------------------------------------------- the school's side

static async Task<IResult> AdminDevice(HttpContext ctx)
{
    var b = await Body(ctx);
    var decision = S(b, "decision");
    if (decision != "approve" && decision != "reject") return Error(400, "bad_decision");
    lock (Store.Gate)
    {
        if (!Store.Pending.TryGetValue(S(b, "poll_token"), out var p)) return Error(404, "not_found");
        var state = Api.DeviceState(p);
        if (state != "pending") return Error(409, "not_pending", state);
        if (decision == "approve")
        {
            p.Status = "approved";
            if (!Store.ApprovedFingerprints.TryGetValue(p.UserId, out var set)) Store.ApprovedFingerprints[p.UserId] = set = new HashSet<string>();
            set.Add(p.Fingerprint);
        }
        else p.Status = "rejected";
        return J(new JsonObject { ["ok"] = true, ["status"] = p.Status });
    }
}

static async Task<IResult> AdminReply(HttpContext ctx)
{
    var b = await Body(ctx);
    lock (Store.Gate)
    {
        var tickets = Store.Tickets.Where(t => t.Ref == S(b, "ref")).ToList();
        if (tickets.Count == 0) return Error(404, "not_found");
        var at = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        foreach (var t in tickets) { t.Reply = S(b, "reply"); t.RepliedAt = at; }
        return J(new JsonObject { ["ok"] = true, ["replied_at"] = at });
    }
}

static async Task<IResult> AdminRevoke(HttpContext ctx)
{
    var b = await Body(ctx);
    lock (Store.Gate)
    {
        var u = Store.UserByName(S(b, "username"));
        if (u == null) return Error(404, "not_found");
        return J(new JsonObject { ["ok"] = true, ["revoked"] = Store.Revoke(u.Id) });
    }
}

static IResult AdminState()
{
    lock (Store.Gate)
    {
        var tickets = new JsonArray(Store.Tickets.Select(t => (JsonNode)new JsonObject
        {
            ["ref"] = t.Ref, ["install_id"] = t.InstallId, ["note"] = t.Note, ["at"] = t.At, ["reply"] = t.Reply, ["replied_at"] = t.RepliedAt
        }).ToArray());
        var events = new JsonObject();
        foreach (var (k, v) in Store.EventCounts) events[k] = v;
        var rows = new JsonObject();
        foreach (var (k, t) in Store.Tables) rows[k] = t.Rows.Count;
        var devices = new JsonArray(Store.Pending.Values.Select(p => (JsonNode)new JsonObject
        {
            ["poll_token"] = p.PollToken, ["username"] = Store.UserById(p.UserId)?.Username, ["device"] = p.Device,
            ["fingerprint"] = p.Fingerprint, ["status"] = Api.DeviceState(p)
        }).ToArray());
        var parents = new JsonArray(Store.UsedParentCodes.Select(c => (JsonNode)c).ToArray());
        return J(new JsonObject
        {
            ["tickets"] = tickets, ["events"] = events, ["watched"] = new JsonArray(Store.Watched.Select(w => w.DeepClone()).ToArray()),
            ["rows"] = rows, ["pendingDevices"] = devices, ["usedParentCodes"] = parents
        });
    }
}
