/*
 * Tests downloads against a local Server. A site document is saved into Downloads.Folder, then
 * listed, forgotten and refused through page commands. A receipt .bin goes straight to the thermal
 * printer's spool and is neither kept nor listed. Private rules of Downloads (Safe, Unique,
 * Remember) are reached by reflection through Rule. The tests share on-disk state (the downloads
 * folder, its history, the spool), so the history test calls App.Fresh first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class DownloadTests
{
    /// <summary>
    /// Folder where printing to POS-80mm leaves its output; the receipt found here must match the
    /// site's bytes exactly.
    /// </summary>
    const string Spool = "/var/spool/brarovo";

    /// <summary>
    /// Casts a parsed JSON object; anything that is not a Dictionary&lt;string, object&gt; throws
    /// InvalidCastException.
    /// </summary>
    static Dictionary<string, object> D(object o) => (Dictionary<string, object>)o;

    /// <summary>
    /// Finds a private static method of Downloads by name and calls it; a missing name makes
    /// GetMethod return null and the call throw.
    /// </summary>
    static object Rule(string name, params object[] args)
    {
        return typeof(Downloads).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    }

    /// <summary>A document of the site, fetched in a session of its own opened by a web ticket.</summary>
    static byte[] SiteFile(Server server, string page)
    {
        // Result blocks until the ticket URL is ready.
        string ticket = Auth.WebTicketUrl(server.School(), page).Result;
        // The client gets its own CookieContainer so the session opened by the ticket is kept
        // across its redirects, apart from the app's own session.
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        return http.GetByteArrayAsync(ticket).Result;
    }

    [Fact]
    public void DocumentIsKeptAndReceiptGoesToThePrinter()
    {
        using var server = new Server();
        using var app = App.OnSite(server);
        // A direct thermal profile on POS-80mm is what later sends the .bin receipt to the spool
        // instead of the folder.
        PrintService.Save("thermal", "POS-80mm", true, 1, 80);

        var toolbar = new List<string>();
        // The toolbar list collects the progress texts shown while downloading.
        var notice = app.Download(server.SchoolUrl + "/documents/bulletin.pdf", toolbar);
        string path = Json.Str(notice, "path");
        Assert.Equal(Downloads.Folder, Path.GetDirectoryName(path));
        Assert.StartsWith("%PDF", File.ReadAllText(path));
        Assert.NotEmpty(toolbar);
        // Every progress text starts with the arrow and the final file name, even if Unique
        // renamed it.
        Assert.All(toolbar, t => Assert.StartsWith("⬇ " + Path.GetFileName(path), t));
        Assert.Equal("", app.Bar<string>("download"));
        Assert.Equal("Téléchargé : " + Path.GetFileName(path), app.Bar<string>("toast"));

        app.Page("{\"cmd\":\"downloads\"}");
        // Single throws unless the view lists exactly one download.
        var item = D(((object[])D(app.View("downloads")["data"])["items"]).Single());
        Assert.Equal(path, Json.Str(item, "path"));
        Assert.True(Json.Bool(item, "exists"));

        // The path goes through Json.Write so quotes and backslashes are escaped inside the
        // command.
        app.Page("{\"cmd\":\"dl-forget\",\"path\":" + Json.Write(path) + "}");
        Assert.Empty((object[])app.Post("downloads")["items"]);

        // Spool files are listed before printing so Written can pick out the new one.
        var receipts = App.Files(Spool, "POS-80mm.bin");
        var receipt = app.Download(server.SchoolUrl + "/documents/recu-escpos.bin", new List<string>());
        Assert.True(Json.Bool(receipt, "printed") && Json.Bool(receipt, "ok"));
        Assert.Equal(SiteFile(server, "documents/recu-escpos.bin"), File.ReadAllBytes(App.Written(Spool, "POS-80mm.bin", receipts)));
        // No escpos temporary file is left and the history stays empty: a printed receipt is not
        // kept as a download.
        Assert.Empty(Directory.GetFiles(Paths.Sub("escpos")));
        Assert.Empty(Downloads.History());
        // /etc/hostname exists but lies outside Downloads.Folder, so it gets the same answer as a
        // missing file.
        app.Page("{\"cmd\":\"dl-open\",\"path\":\"/etc/hostname\"}");
        Assert.Equal("Fichier introuvable (déplacé ou supprimé).", Json.Str(app.Post("info"), "message"));
    }

    [Fact]
    public void NamesAreCleanedAndMadeUnique()
    {
        // A slash becomes an underscore; a blank name becomes "document".
        Assert.Equal("a_b.pdf", Rule("Safe", "a/b.pdf"));
        Assert.Equal("document", Rule("Safe", "  "));
        // A new temporary folder per run, so earlier files cannot shift the numbering.
        string dir = Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string first = Path.Combine(dir, "bulletin.pdf");
        // Unique keeps a free path as is, then tries " (1)", " (2)" before the extension until a
        // name is free.
        Assert.Equal(first, Rule("Unique", first));
        File.WriteAllText(first, "");
        Assert.Equal(Path.Combine(dir, "bulletin (1).pdf"), Rule("Unique", first));
        File.WriteAllText(Path.Combine(dir, "bulletin (1).pdf"), "");
        Assert.Equal(Path.Combine(dir, "bulletin (2).pdf"), Rule("Unique", first));
    }

    [Fact]
    public void HistoryKeepsFortyAndActsOnlyInsideTheFolder()
    {
        App.Fresh();
        string F(int i) => Path.Combine(Downloads.Folder, "doc" + i + ".pdf");
        // Forty-one entries doc0 to doc40, none on disk; with a limit of forty the oldest, doc0,
        // drops out.
        for (int i = 0; i < 41; i++) Rule("Remember", "doc" + i + ".pdf", F(i));
        File.WriteAllText(F(5), "%PDF");
        // Remembering doc5 again moves it to the front instead of adding a copy, so the order
        // becomes doc5, doc40, doc39 … doc1, still forty entries.
        Rule("Remember", "doc5.pdf", F(5));
        var history = Downloads.History();
        Assert.Equal(40, history.Count);
        Assert.Equal(new[] { F(5), F(40), F(39) }, history.Take(3).Select(h => Json.Str(h, "path")));
        Assert.Equal(F(1), Json.Str(history.Last(), "path"));
        Assert.True(Json.Bool(history[0], "exists"));
        Assert.False(Json.Bool(history[1], "exists"));

        // A sibling folder whose path begins with the folder's own path; a file there must not
        // count as inside it.
        string beside = Downloads.Folder + " (ancien)";
        Directory.CreateDirectory(beside);
        File.WriteAllText(Path.Combine(beside, "doc.pdf"), "%PDF");
        Assert.Equal("Fichier introuvable (déplacé ou supprimé).", Downloads.Act("open", Path.Combine(beside, "doc.pdf")));
        // F(6) is inside the folder but was never written, so printing it is refused.
        Assert.Equal("Fichier introuvable (déplacé ou supprimé).", Downloads.Act("print", F(6)));
    }
}
