/*
 * Tests the offline space. After sign-in, a local copy of the school's data is pulled from the
 * Server and read by the offline page through RPC calls. Entries typed offline wait in an outbox
 * until sync sends them; each op is then marked confirmed or error and can be requeued or
 * discarded. The site theme posted by the school's page is stored by ThemeCache, stripped of
 * anything that could run or submit, and has its images and imported sheets inlined, so the
 * offline page looks like the site without network access. OfflineHub refuses requests the local
 * copy cannot take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class OfflineTests
{

    /// <summary>
    /// RPC replies carry their list under "data" as an object array.
    /// </summary>
    static object[] Items(Dictionary<string, object> reply) => (object[])reply["data"];
    /// <summary>
    /// Picks the one queued op with this id; Single throws if there is none or more than one.
    /// </summary>
    static Dictionary<string, object> Op(Dictionary<string, object> queue, string id) =>
        Items(queue).Select(App.Map).Single(o => Json.Str(o, "op") == id);

    [Fact]
    public void TheOfflineSpaceReadsTheLocalCopyAndKeepsTheOutbox()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        using var app = new App(fresh: false);
        app.OpenSite(server.SchoolUrl);
        // The first sync is awaited so the local copy exists before the offline page opens.
        app.SyncDone();
        app.Page("{\"cmd\":\"offline-open\"}");
        app.Navigated(App.OfflinePage);

        var init = App.Map(app.Rpc("init")["data"]);
        Assert.Equal("enseignant", Json.Str(App.Map(init["user"]), "role"));
        Assert.Equal(5L, Json.Long(App.Map(init["counts"]), "eleve"));
        Assert.True(Json.Bool(App.Map(app.Rpc("status")["data"]), "ready"));
        Assert.Equal(5, Items(app.Rpc("rows", new { entity = "eleve" })).Length);

        // No operation is given here, unlike the discipline update below.
        var added = App.Map(app.Rpc("enqueue", new { entity = "presence", localId = "pres-1", label = "Josué absent",
            payload = new { idEleve = 4, idSalle = 2, date = "2026-01-12", statut = "absent" } })["data"]);
        Assert.True(Json.Bool(added, "added"));
        // Id 999 does not exist on the server, so sync marks this op as an error.
        app.Rpc("enqueue", new { entity = "discipline", localId = "disc-1", operation = "update", payload = new { id = 999, sanction = "Blâme" } });
        var queue = app.Rpc("queue");
        Assert.Equal(new[] { "pending", "pending" }, Items(queue).Select(o => Json.Str(App.Map(o), "status")));

        // sync answers ok at once; SyncDone then waits for the report with sent = 1, because only
        // the presence was accepted.
        Assert.True(Json.Bool(app.Rpc("sync"), "ok"));
        app.SyncDone(d => Json.Long(d, "sent") == 1);
        // The server's admin state shows the presence row arrived: four rows in all.
        Assert.Equal(4L, Json.Long(App.Map(server.Admin("/admin/state")["rows"]), "presence"));
        queue = app.Rpc("queue");
        Assert.Equal("confirmed", Json.Str(Op(queue, "pres-1"), "status"));
        Assert.Equal("error", Json.Str(Op(queue, "disc-1"), "status"));
        Assert.Equal("Cet enregistrement n'existe plus sur le serveur.", Json.Str(Op(queue, "disc-1"), "error"));

        // requeue sets the op back to pending, and the next sync rejects it again.
        app.Rpc("requeue", new { op = "disc-1" });
        Assert.Equal("pending", Json.Str(Op(app.Rpc("queue"), "disc-1"), "status"));
        app.SyncDone(d => Json.Long(d, "rejected") == 1);
        // While disc-1 is queued the local discipline list has two rows; after discard it has one,
        // so discarding also removes the op's local row.
        Assert.Equal(2, Items(app.Rpc("rows", new { entity = "discipline" })).Length);
        app.Rpc("discard", new { op = "disc-1" });
        Assert.Equal(new[] { "pres-1" }, Items(app.Rpc("queue")).Select(o => Json.Str(App.Map(o), "op")));
        Assert.Single(Items(app.Rpc("rows", new { entity = "discipline" })));

        // The toolbar's back to the school's page ends the offline mode as well.
        App.OnUi(() => app.Form.Command("back"));
        app.Navigated(server.SchoolUrl + "/tableau-de-bord.php");
        // Leaving also clears the "hors ligne" mark from the status bar.
        Assert.False(app.Field<bool>("inOffline"));
        Assert.DoesNotContain("hors ligne", app.Bar<string>("status"));
        app.Page("{\"cmd\":\"offline-open\"}");
        app.Navigated(App.OfflinePage);

        // go-online from the offline page syncs, then returns to the school page visited last, the
        // dashboard.
        app.Page("{\"type\":\"go-online\"}", App.OfflinePage);
        app.SyncDone();
        App.Until(() => app.Web.Source == server.SchoolUrl + "/tableau-de-bord.php");
        Assert.False(app.Field<bool>("inOffline"));
    }

    [Fact]
    public void TheSiteThemeIsStoredAndServedToTheOfflinePage()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        using var app = new App(fresh: false);
        app.OpenSite(server.SchoolUrl);
        app.SyncDone();
        string logo = server.SchoolUrl + "/img/logo.png";
        // Mimics what the site's page posts: page kind, base URL, stylesheet entries, the shell
        // HTML with a logo and an onclick link, a body class containing markup, and html
        // attributes.
        var capture = new Dictionary<string, object>
        {
            { "edu", "theme-capture" }, { "kind", "admin" }, { "page", app.Web.Source }, { "base", server.SchoolUrl + "/" },
            { "entries", new[] { new Dictionary<string, object> { { "href", server.SchoolUrl + "/css/layout.css" } } } },
            { "shell", "<aside class=\"main-sidebar\" id=\"mainSidebar\"><img src=\"" + logo + "\" alt=\"\"><a href=\"" + server.SchoolUrl
                + "/tableau-de-bord.php\" onclick=\"go()\">Tableau de bord</a></aside><div class=\"content-wrapper\"><div id=\"edu-offline-root\"></div></div>" },
            { "bodyClass", "sidebar-mini <x>" }, { "html", new Dictionary<string, object> { { "lang", "fr" } } }
        };
        // Storing happens in the background, so the test waits until Stored no longer returns
        // "null".
        app.Page(Json.Write(capture), server.SchoolUrl + "/");
        App.Until(() => ThemeCache.Stored() != "null");

        app.Page("{\"cmd\":\"offline-open\"}");
        app.Navigated(App.OfflinePage);
        var theme = App.Map(app.Rpc("theme")["data"]);
        Assert.Equal("admin", Json.Str(theme, "kind"));
        // "sidebar-mini <x>" comes back as "sidebar-mini x": the angle brackets are dropped.
        Assert.Equal("sidebar-mini x", Json.Str(theme, "bodyClass"));
        // The one stylesheet comes back inlined as a single CSS string with its images as data
        // URLs.
        string css = (string)((object[])theme["css"]).Single();
        Assert.Contains(".main-sidebar{", css);
        Assert.Contains("url(\"data:image/png;base64,", css);
        string shell = Json.Str(theme, "shell");
        // In the shell the logo becomes a data URL, the onclick is removed and the original logo
        // URL is gone.
        Assert.Contains("<img src=\"data:image/png;base64,", shell);
        Assert.DoesNotContain("onclick", shell);
        Assert.DoesNotContain(logo, shell);
    }

    [Fact]
    public void OfflineHubRefusesWhatTheLocalCopyCannotTake()
    {
        var replies = new List<Dictionary<string, object>>();
        // PostJson is static and shared, so it is swapped to capture replies and restored in
        // finally.
        var post = OfflineHub.PostJson;
        OfflineHub.PostJson = s => replies.Add(Json.Read(s));
        try
        {
            App.Fresh();
            Dictionary<string, object> Ask(string method, object args)
            {
                // The round trip through Json.Write and Json.Read gives Handle the same shape as a
                // page message; using the method as the id lets the reply be matched.
                OfflineHub.Handle(Json.Read(Json.Write(new { type = "rpc", id = method, method, args })));
                return replies.Last(r => Json.Str(r, "id") == method);
            }
            var enqueue = new { entity = "paiements", payload = new { idEleve = 1, montant = 20 } };
            // Before any sign-in there is no local copy to write to.
            Assert.Equal("Aucune copie locale.", Json.Str(Ask("enqueue", enqueue), "error"));

            StoreTests.SignedIn("enseignant");
            // Access allows pulling paiements but not pushing them, so the role refusal follows;
            // cours has no access entry and is not supported offline.
            LocalStore.Current.Meta("access", Json.Write(new { paiements = new { pull = true, push = false } }));
            Assert.Equal("Votre rôle ne permet pas cette saisie.", Json.Str(Ask("enqueue", enqueue), "error"));
            Assert.Equal("Saisie non prise en charge hors ligne.", Json.Str(Ask("enqueue", new { entity = "cours", payload = new { nom = "Latin" } }), "error"));
            var unknown = Ask("effacer-tout", new { });
            Assert.False(Json.Bool(unknown, "ok"));
            Assert.Equal("Action inconnue : effacer-tout", Json.Str(unknown, "error"));
            // None of the refused requests reached the queue.
            Assert.Empty(LocalStore.Current.Queue(10));
        }
        finally { OfflineHub.PostJson = post; }
    }

    [Fact]
    public void ThemeSanitizeStripsWhatCouldRunOrSubmit()
    {
        string html = ThemeCache.Sanitize(
            "<div onclick=\"x()\" onmouseover='y()'>A</div><script src=\"a.js\"></script><script>alert(1)</script>"
            + "<iframe src=\"https://pub.example/\"></iframe><link rel=\"stylesheet\" href=\"b.css\"><meta http-equiv=\"refresh\" content=\"0\">"
            + "<form action=\"/envoyer.php\"><input name=\"n\"></form><a href=\"javascript:alert(1)\">B</a>");
        // Event attributes, scripts, iframes, link and meta tags are removed; the form becomes a
        // div that keeps its content; a javascript: link becomes "#"; null gives an empty string.
        Assert.Equal("<div>A</div><div><input name=\"n\"></div><a href=\"#\">B</a>", html);
        Assert.Equal("", ThemeCache.Sanitize(null));
    }

    [Fact]
    public async Task ThemeSheetsInlineImagesAndImportsAndDropWhatCannotLoadOffline()
    {
        using var server = new Server();
        var inline = typeof(ThemeCache).GetMethod("Inline", BindingFlags.Static | BindingFlags.NonPublic);
        // Covers an import, an image the server has and one it lacks, font sources, a data URL and
        // an ftp URL.
        string css = "@import url(\"css/layout.css\");\n"
            + ".a{background:url(img/motif.png)}.b{background:url('img/absent.png')}\n"
            + "@font-face{src:url(fonts/f.eot);src:url(fonts/f.woff) format('woff'),url(fonts/f.ttf)}\n"
            + ".c{background:url(data:image/gif;base64,R0lG)}.d{background:url(ftp://pub.example/d.png)}";
        using var http = new HttpClient();
        // Inline is async; it is called with the base URL, an empty Dictionary<string, string> and
        // 0 as its last arguments.
        string result = await (Task<string>)inline.Invoke(null, new object[] { http, css, server.SchoolUrl + "/", new Dictionary<string, string>(), 0 });
        // The @import is replaced by the imported sheet's own rules.
        Assert.DoesNotContain("@import", result);
        Assert.Contains(".main-sidebar{", result);
        // Exactly two PNG data URLs appear in the result.
        Assert.Equal(2, result.Split(new[] { "url(\"data:image/png;base64," }, StringSplitOptions.None).Length - 1);
        // An image the server cannot deliver keeps its URL, made absolute against the base.
        Assert.Contains("url(\"" + server.SchoolUrl + "/img/absent.png\")", result);
        // The eot font and the ttf become about:invalid, while the woff keeps an absolute URL
        // together with its format().
        Assert.Contains("src:url(\"about:invalid\");", result);
        Assert.Contains("url(\"" + server.SchoolUrl + "/fonts/f.woff\") format('woff'),url(\"about:invalid\")", result);
        // A data URL is left untouched; the ftp URL becomes about:invalid.
        Assert.Contains("url(data:image/gif;base64,R0lG)", result);
        Assert.Contains(".d{background:url(\"about:invalid\")}", result);
    }
}
