// Stand-in for the school's server, its web site and the school directory, used only to run and
// test the program here. This file holds the data file's shape and the state, in memory or kept in
// a state file between starts.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SchoolServer;

public sealed class SchoolInfo
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "ecole-demo";
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    public string Primary { get; set; } = "#1f4e8c";
    public string Accent { get; set; } = "#f2a900";
    public string Tagline { get; set; } = "";
    public string Sigle { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class DirEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    public string Url { get; set; } = "";
    public string Logo { get; set; } = "";
}

public sealed class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public string Photo { get; set; } = "";
    public string Matricule { get; set; } = "";
    public bool DeviceApproval { get; set; }
}

public sealed class ParentCode
{
    public string Code { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Matricule { get; set; } = "";
}

public sealed class EntityData
{
    public string IdField { get; set; } = "id";
    public List<JsonObject> Rows { get; set; } = new();
}

public sealed class Video
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Duration { get; set; } = "";
}

public sealed class UpdateFeed
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Mandatory { get; set; }
}

public sealed class Data
{
    public SchoolInfo School { get; set; } = new();
    public List<DirEntry> Directory { get; set; } = new();
    public int TokenMinutes { get; set; } = 60;
    public int RefreshDays { get; set; } = 30;
    public int RelayDays { get; set; } = 30;
    public int DeviceWaitMinutes { get; set; } = 15;
    public int TicketSeconds { get; set; } = 120;
    public string SchemaVersion { get; set; } = "1";
    public List<User> Users { get; set; } = new();
    public Dictionary<string, string> QrTokens { get; set; } = new();
    public Dictionary<string, string> GoogleCodes { get; set; } = new();
    public List<ParentCode> ParentCodes { get; set; } = new();
    // role -> entity (or "*") -> "r" or "rw"
    public Dictionary<string, Dictionary<string, string>> Access { get; set; } = new();
    public Dictionary<string, EntityData> Entities { get; set; } = new();
    public List<Video> Videos { get; set; } = new();
    public UpdateFeed Update { get; set; } = new();
}

// A bearer credential: an API token, a refresh token or a relay token.
public sealed class Grant
{
    public string Kind = "";   // access | refresh | relay
    public int UserId;
    public long Expires;       // Unix ms
}

public sealed class PendingDevice
{
    public string PollToken = "";
    public int UserId;
    public string Device = "";
    public string Fingerprint = "";
    public long Created;
    public string Status = "pending";   // pending | approved | rejected
    public JsonObject Session;           // tokens handed out once approved
}

public sealed class WebTicket
{
    public int UserId;
    public string Redirect = "";
    public long Expires;
}

public sealed class Ticket
{
    public string Ref = "";
    public string Note = "";
    public string InstallId = "";
    public string At = "";
    public string Reply = "";
    public string RepliedAt = "";
}

public sealed class Row
{
    public JsonObject Data;
    public long Updated;
}

public sealed class Table
{
    public string IdField = "id";
    public List<Row> Rows = new();
    public long NextNumericId = 1;
}

public static class Store
{
    // Every handler that reads or changes the state holds this lock.
    public static readonly object Gate = new();

    public static Data D = new();
    public static string Base = "";          // http://localhost:PORT
    public static string SchoolUrl => Base + "/" + D.School.Slug;
    public static string LogoUrl => SchoolUrl + "/img/logo.png";

    public static Dictionary<string, Grant> Grants = new();
    public static Dictionary<string, PendingDevice> Pending = new();
    public static Dictionary<int, HashSet<string>> ApprovedFingerprints = new();
    public static Dictionary<string, WebTicket> WebTickets = new();
    public static Dictionary<string, int> SiteSessions = new();
    public static HashSet<string> UsedParentCodes = new();
    public static List<Ticket> Tickets = new();
    public static Dictionary<string, int> EventCounts = new();
    public static List<JsonObject> Watched = new();
    public static Dictionary<string, Table> Tables = new();
    public static long LastUntil;
    static int nextUserId = 1;

    // What the server issued and what the program changed, as kept in the state file.
    sealed class Kept
    {
        public List<User> Users;
        public Dictionary<string, Grant> Grants;
        public Dictionary<string, PendingDevice> Pending;
        public Dictionary<int, HashSet<string>> ApprovedFingerprints;
        public Dictionary<string, WebTicket> WebTickets;
        public Dictionary<string, int> SiteSessions;
        public HashSet<string> UsedParentCodes;
        public List<Ticket> Tickets;
        public Dictionary<string, int> EventCounts;
        public List<JsonObject> Watched;
        public Dictionary<string, Table> Tables;
        public long LastUntil;
    }

    static readonly JsonSerializerOptions KeptJson = new() { IncludeFields = true };
    static string statePath, savedState;

    public static readonly JsonSerializerOptions JsonOut = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // A change time after any window already handed out, so a later pull never misses it.
    public static long ChangeStamp() => Math.Max(Now, LastUntil + 1);

    public static string NewToken(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static void Load(string path)
    {
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        D = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), opts) ?? new Data();
        nextUserId = D.Users.Count == 0 ? 1 : D.Users.Max(u => u.Id) + 1;
        long now = Now;
        foreach (var (name, e) in D.Entities)
        {
            var t = new Table { IdField = e.IdField };
            foreach (var r in e.Rows) t.Rows.Add(new Row { Data = r, Updated = now });
            long max = 0;
            foreach (var r in t.Rows) if (long.TryParse(IdOf(t, r), out var n) && n > max) max = n;
            t.NextNumericId = max + 1;
            Tables[name] = t;
        }
    }

    // Takes up the state file's state when there is one; from then on Save writes it there.
    public static void Restore(string path)
    {
        statePath = path;
        if (!File.Exists(path)) return;
        var k = JsonSerializer.Deserialize<Kept>(savedState = File.ReadAllText(path), KeptJson);
        D.Users = k.Users; Grants = k.Grants; Pending = k.Pending; ApprovedFingerprints = k.ApprovedFingerprints;
        WebTickets = k.WebTickets; SiteSessions = k.SiteSessions; UsedParentCodes = k.UsedParentCodes; Tickets = k.Tickets;
        EventCounts = k.EventCounts; Watched = k.Watched; Tables = k.Tables; LastUntil = k.LastUntil;
        nextUserId = D.Users.Count == 0 ? 1 : D.Users.Max(u => u.Id) + 1;
    }

    // Writes the state file when the state has changed since it was last read or written.
    public static void Save()
    {
        if (statePath == null) return;
        lock (Gate)
        {
            var text = JsonSerializer.Serialize(new Kept
            {
                Users = D.Users, Grants = Grants, Pending = Pending, ApprovedFingerprints = ApprovedFingerprints,
                WebTickets = WebTickets, SiteSessions = SiteSessions, UsedParentCodes = UsedParentCodes, Tickets = Tickets,
                EventCounts = EventCounts, Watched = Watched, Tables = Tables, LastUntil = LastUntil
            }, KeptJson);
            if (text == savedState) return;
            File.WriteAllText(statePath + ".tmp", text);
            File.Move(statePath + ".tmp", statePath, true);
            savedState = text;
        }
    }

    public static string IdOf(Table t, Row r) => r.Data[t.IdField]?.ToString() ?? "";

    // Orders ids numerically when both are whole numbers, else as plain text.
    public static int CompareIds(string a, string b)
    {
        if (long.TryParse(a, out var x) && long.TryParse(b, out var y)) return x.CompareTo(y);
        return string.CompareOrdinal(a, b);
    }

    public static User UserById(int id) => D.Users.FirstOrDefault(u => u.Id == id);
    public static User UserByName(string name) =>
        D.Users.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));

    public static User AddUser(User u)
    {
        u.Id = nextUserId++;
        D.Users.Add(u);
        return u;
    }

    public static JsonObject UserJson(User u) => new()
    {
        ["id"] = u.Id, ["username"] = u.Username, ["displayName"] = u.DisplayName,
        ["role"] = u.Role, ["photo"] = u.Photo, ["matricule"] = u.Matricule
    };

    // A new API token and refresh token for the user.
    public static JsonObject Issue(User u)
    {
        var token = NewToken();
        var refresh = NewToken();
        Grants[token] = new Grant { Kind = "access", UserId = u.Id, Expires = Now + D.TokenMinutes * 60_000L };
        Grants[refresh] = new Grant { Kind = "refresh", UserId = u.Id, Expires = Now + D.RefreshDays * 86_400_000L };
        return new JsonObject { ["token"] = token, ["refresh"] = refresh, ["user"] = UserJson(u) };
    }

    public static User Holder(string token, params string[] kinds)
    {
        if (string.IsNullOrEmpty(token) || !Grants.TryGetValue(token, out var g)) return null;
        if (!kinds.Contains(g.Kind) || g.Expires < Now) return null;
        return UserById(g.UserId);
    }

    // Ends the user's API tokens, refresh tokens and site sessions.
    public static int Revoke(int userId)
    {
        int n = 0;
        foreach (var k in Grants.Where(x => x.Value.UserId == userId && x.Value.Kind != "relay").Select(x => x.Key).ToList())
        { Grants.Remove(k); n++; }
        foreach (var k in SiteSessions.Where(x => x.Value == userId).Select(x => x.Key).ToList())
        { SiteSessions.Remove(k); n++; }
        return n;
    }

    // "r" or "rw" for the role on the entity, "" when none.
    static string Right(string role, string entity)
    {
        if (!D.Access.TryGetValue(role ?? "", out var map)) return "";
        if (map.TryGetValue(entity, out var v)) return v ?? "";
        return map.TryGetValue("*", out var all) ? all ?? "" : "";
    }

    public static bool CanPull(string role, string entity) => Tables.ContainsKey(entity) && Right(role, entity).Contains('r');
    public static bool CanPush(string role, string entity) => Tables.ContainsKey(entity) && Right(role, entity).Contains('w');
    public static bool HasAnyAccess(string role) => D.Access.ContainsKey(role ?? "") && D.Access[role].Count > 0;
}
