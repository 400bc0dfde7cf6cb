// Stand-in for the school's server, its web site and the school directory, used only to run and
// test the program here. This file answers the sync API: manifest, paged pull and push.
using System.Text.Json;
using System.Text.Json.Nodes;
using static SchoolServer.Http;

namespace SchoolServer;

public static class Sync
{
    // The program's entities, parents first (SyncEngine.Entities).
    static readonly string[] Order =
    {
        "annees_scolaires", "periode", "salle", "classe", "cours", "enseignant", "attribution", "eleve",
        "inscription", "frais", "paiements", "presence", "notes", "discipline", "horaire_creneaux", "horaire"
    };

    // Only these may be written offline.
    static readonly HashSet<string> Writable = new() { "presence", "notes", "paiements", "discipline" };

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/sync/manifest.php", Manifest);
        api.MapGet("/sync/pull.php", Pull);
        api.MapPost("/sync/push.php", (Delegate)Push);
    }

    static IResult Manifest(HttpContext ctx)
    {
        lock (Store.Gate)
        {
            var u = Store.Holder(BearerOf(ctx), "access");
            if (u == null) return Unauthorized();
            var entities = new JsonArray();
            var access = new JsonObject();
            if (Store.HasAnyAccess(u.Role))
                foreach (var name in Order.Where(Store.Tables.ContainsKey))
                {
                    bool pull = Store.CanPull(u.Role, name);
                    bool push = pull && Writable.Contains(name) && Store.CanPush(u.Role, name);
                    // The entity says what the table allows; the access map, what this account may do.
                    entities.Add(new JsonObject { ["name"] = name, ["idField"] = Store.Tables[name].IdField, ["pull"] = true, ["push"] = Writable.Contains(name) });
                    access[name] = new JsonObject { ["pull"] = pull, ["push"] = push };
                }
            return J(new JsonObject { ["entities"] = entities, ["access"] = access, ["schemaVersion"] = Store.D.SchemaVersion });
        }
    }

    static IResult Pull(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        var names = q["entities"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        long since = LongOf(q["since"], 0);
        int limit = (int)Math.Clamp(LongOf(q["limit"], 500), 1, 2000);
        // The cursor is a previous page's nextCursor entry: the last row sent, as {updated, id}.
        long? afterUpdated = null;
        string afterId = "";
        if (q.ContainsKey("cursor"))
        {
            try
            {
                var c = JsonNode.Parse(q["cursor"].ToString()) as JsonObject;
                if (c != null)
                {
                    afterUpdated = LongOf(S(c, "updated") != "" ? S(c, "updated") : S(c, "u"), 0);
                    afterId = S(c, "id");
                }
            }
            catch (JsonException) { return Error(400, "bad_cursor"); }
        }

        lock (Store.Gate)
        {
            var u = Store.Holder(BearerOf(ctx), "access");
            if (u == null) return Unauthorized();
            if (names.Any(n => !Store.CanPull(u.Role, n))) return Error(403, "forbidden_role");

            long until;
            if (q.ContainsKey("until")) until = LongOf(q["until"], Store.Now);
            else { until = Store.Now; Store.LastUntil = Math.Max(Store.LastUntil, until); }

            var tables = new JsonObject();
            var more = new JsonObject();
            var next = new JsonObject();
            foreach (var name in names)
            {
                var t = Store.Tables[name];
                var rows = t.Rows
                    .Where(r => r.Updated > since && r.Updated <= until)
                    .Where(r => afterUpdated == null || r.Updated > afterUpdated
                                || (r.Updated == afterUpdated && Store.CompareIds(Store.IdOf(t, r), afterId) > 0))
                    .OrderBy(r => r.Updated).ThenBy(r => Store.IdOf(t, r), Comparer<string>.Create(Store.CompareIds))
                    .Take(limit + 1).ToList();
                bool hasMore = rows.Count > limit;
                if (hasMore) rows.RemoveAt(limit);
                tables[name] = new JsonArray(rows.Select(r => r.Data.DeepClone()).ToArray());
                more[name] = hasMore;
                if (hasMore)
                {
                    var last = rows[^1];
                    next[name] = new JsonObject { ["updated"] = last.Updated, ["id"] = Store.IdOf(t, last) };
                }
            }
            return J(new JsonObject { ["tables"] = tables, ["more"] = more, ["nextCursor"] = next, ["nextTimestamp"] = until });
        }
    }

    static async Task<IResult> Push(HttpContext ctx)
    {
        var b = await Body(ctx);
        var confirmations = new JsonArray();
        var conflicts = new JsonArray();
        lock (Store.Gate)
        {
            // A relay token stands for the user it was issued to.
            var u = Store.Holder(BearerOf(ctx), "access", "relay");
            if (u == null) return Unauthorized();
            foreach (var op in (b["operations"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                string entity = S(op, "entity"), localId = S(op, "localId");
                var kind = S(op, "operation").ToUpperInvariant();
                if (kind == "") kind = "INSERT";
                var payload = op["payload"] as JsonObject ?? new JsonObject();

                void Conflict(string raison, string message) =>
                    conflicts.Add(new JsonObject { ["localId"] = localId, ["entity"] = entity, ["raison"] = raison, ["message"] = message });

                if (!Writable.Contains(entity) || !Store.Tables.TryGetValue(entity, out var t))
                { Conflict("entity_not_writable", "Cette donnée ne peut pas être modifiée hors ligne."); continue; }
                if (!Store.CanPush(u.Role, entity))
                { Conflict("forbidden_role", "Votre rôle ne permet pas cette saisie."); continue; }

                string id = S(payload, t.IdField);
                var row = kind == "INSERT" ? null : t.Rows.FirstOrDefault(r => Store.IdOf(t, r) == id);
                switch (kind)
                {
                    case "INSERT":
                    {
                        var data = (JsonObject)payload.DeepClone();
                        data[t.IdField] = t.NextNumericId;
                        id = t.NextNumericId.ToString();
                        t.NextNumericId++;
                        t.Rows.Add(new Row { Data = data, Updated = Store.ChangeStamp() });
                        break;
                    }
                    case "UPDATE":
                        if (row == null) { Conflict("introuvable", "Cet enregistrement n'existe plus sur le serveur."); continue; }
                        foreach (var (k, v) in payload)
                            if (k != t.IdField) row.Data[k] = v?.DeepClone();
                        row.Updated = Store.ChangeStamp();
                        break;
                    case "DELETE":
                        if (row == null) { Conflict("introuvable", "Cet enregistrement n'existe plus sur le serveur."); continue; }
                        t.Rows.Remove(row);
                        break;
                    default:
                        Conflict("operation_invalide", "Opération inconnue : " + kind + ".");
                        continue;
                }
                confirmations.Add(new JsonObject { ["localId"] = localId, ["serverId"] = id, ["statut"] = "ok" });
            }
        }
        return J(new JsonObject { ["confirmations"] = confirmations, ["conflits"] = conflicts });
    }
}
