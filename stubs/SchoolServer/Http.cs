// Stand-in for the school's server, its web site and the school directory, used only to run and
// test the program here. This file holds the small request and response helpers.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SchoolServer;

public static class Http
{
    public static IResult J(object o, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(o, Store.JsonOut), "application/json; charset=utf-8", Encoding.UTF8, status);

    public static IResult Error(int status, string error, string message = null)
    {
        var o = new JsonObject { ["error"] = error };
        if (message != null) o["message"] = message;
        return J(o, status);
    }

    public static IResult Unauthorized() => Error(401, "unauthorized");

    // The request body as a JSON object; an empty or malformed body gives an empty object.
    public static async Task<JsonObject> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    public static string S(JsonNode n, string key)
    {
        var v = (n as JsonObject)?[key];
        return v == null ? "" : v is JsonValue ? v.ToString() : v.ToJsonString();
    }

    public static string BearerOf(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : "";
    }

    public static long LongOf(string s, long fallback) => long.TryParse(s, out var n) ? n : fallback;

    // Escapes only the markup characters, so accented text stays readable in titles.
    public static string Html(string s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
