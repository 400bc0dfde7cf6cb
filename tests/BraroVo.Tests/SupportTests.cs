/*
 * Exercises the support centre: an empty ticket list, school contacts, the step-by-step
 * diagnostic, a ticket that embeds the diagnostic, a reply noticed on the ten-minute tick, and
 * contact links. The second test runs Diagnostics directly with an empty school to fix the order
 * and wording of every check. The third shows Probe keeping an event in the outbox folder until a
 * server accepts it. D and A cast untyped JSON values to a map and an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class SupportTests
{
    static Dictionary<string, object> D(object o) => (Dictionary<string, object>)o;
    static object[] A(object o) => (object[])o;

    [Fact]
    public void TicketCarriesDiagnosticAndItsReplyIsNoticed()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("eleve.mavinga", "Eleve2026");
        using var app = new App(fresh: false);

        app.Page("{\"cmd\":\"report\"}");
        Assert.Empty(A(D(app.View("support")["data"])["tickets"]));
        app.Page("{\"cmd\":\"support-open\"}");
        var contacts = app.Post("support-contacts");
        Assert.Equal("+243 810 000 101", Json.Str(contacts, "phone"));
        Assert.Equal("secretariat@institut-demo.example", Json.Str(contacts, "email"));

        app.Page("{\"cmd\":\"diag-run\"}");
        // Posts collects page posts until diag-done has arrived and one diag-step has been seen
        // for each of its items, so the steps can then be compared with the final list in order.
        var diag = app.Posts(g =>
        {
            var end = g.FirstOrDefault(p => Json.Str(p, "type") == "diag-done");
            return end != null && g.Count(p => Json.Str(p, "type") == "diag-step") == A(end["items"]).Length;
        });
        var items = A(diag.Single(p => Json.Str(p, "type") == "diag-done")["items"]).Select(D).ToList();
        Assert.Equal(items.Select(i => Json.Str(i, "id")),
            diag.Where(p => Json.Str(p, "type") == "diag-step").Select(p => Json.Str(D(p["item"]), "id")));
        Assert.Equal("ok", Json.Str(items.Single(i => Json.Str(i, "id") == "account"), "state"));

        app.Page("{\"cmd\":\"support-ticket\",\"category\":\"connexion\",\"text\":\"La page ne s'ouvre pas\",\"contact\":\"0810000101\"}");
        string reference = Json.Str(app.Post("ticket-sent"), "ref");
        var listed = D(A(app.Post("tickets")["items"]).Single());
        Assert.Equal(reference, Json.Str(listed, "ref"));
        Assert.True(Json.Bool(listed, "received"));
        var sent = D(A(server.Admin("/admin/state")["tickets"]).Single());
        Assert.Equal(reference, Json.Str(sent, "ref"));
        string note = Json.Str(sent, "note");
        // The note sent to the server is built from category, text, contact and reference, then
        // one line per diagnostic item in the form title : state — detail, in item order.
        Assert.Equal("[connexion] La page ne s'ouvre pas\nContact : 0810000101\nRéférence : " + reference + "\n\nDiagnostic :\n"
            + string.Join("\n", items.Select(i => Json.Str(i, "title") + " : " + Json.Str(i, "state") + " — " + Json.Str(i, "detail"))), note);

        server.Admin("/admin/reply", new Dictionary<string, object> { { "ref", reference }, { "reply", "Videz le cache puis réessayez." } });
        // Calling the tick handler directly fetches the reply at once. The ticket list shows the
        // reply, and a toast points to the support section.
        app.Call("OnTenMinuteTick", null, EventArgs.Empty);
        var replied = D(A(app.Post("tickets")["items"]).Single());
        Assert.Equal("Videz le cache puis réessayez.", Json.Str(replied, "reply"));
        Assert.Equal("Le support a répondu à votre demande (Centre de contrôle › Support).", app.Bar<string>("toast"));

        // WhatsApp and mail links go to the system (nothing to see here); Quick Assist is not installed.
        app.Page("{\"cmd\":\"whatsapp\",\"phone\":\"0810000101\"}");
        app.Page("{\"cmd\":\"whatsapp-support\"}");
        app.Page("{\"cmd\":\"mail\",\"email\":\"secretariat@institut-demo.example\"}");
        app.Page("{\"cmd\":\"quick-assist\"}");
        // Posts with an always-true test takes what has arrived, and exactly one post is expected:
        // the info message from the last command.
        var next = app.Posts(g => true).Single();
        Assert.Equal("info", Json.Str(next, "type"));
        Assert.Equal("Assistance rapide introuvable : installez-la depuis le Microsoft Store.", Json.Str(next, "message"));
    }

    [Fact]
    public void DiagnosticReportsEachCheckInOrderWithAdvice()
    {
        App.Fresh();
        // A receipt printer is saved and an update marked ready, so the printers and version
        // checks have something to report. Ready is cleared after the run so other tests see no
        // update.
        PrintService.Save("thermal", "POS-80mm", true, 1, 80);
        Updater.Ready = new UpdateInfo { Version = "3.2.0" };
        var steps = new List<string>();
        // With an empty School, the server check fails with advice to restore internet first,
        // speed is not measured and the account shows as not connected. The callback receives each
        // id in the same order as the result.
        var items = Diagnostics.RunAsync(new School(), d => steps.Add(Json.Str(d, "id"))).Result;
        Updater.Ready = null;

        var ids = items.Select(i => Json.Str(i, "id")).ToList();
        Assert.Equal(new[] { "internet", "server", "speed", "account", "memory", "disk", "printers", "hello", "engine", "version" }, ids);
        Assert.Equal(ids, steps);
        var by = items.ToDictionary(i => Json.Str(i, "id"));
        Assert.Equal("fail", Json.Str(by["server"], "state"));
        Assert.Equal("Rétablissez d'abord la connexion internet.", Json.Str(by["server"], "advice"));
        Assert.Equal("Non mesuré", Json.Str(by["speed"], "detail"));
        Assert.Equal("Non connecté", Json.Str(by["account"], "detail"));
        Assert.Equal("ok", Json.Str(by["printers"], "state"));
        Assert.EndsWith(" · reçus : POS-80mm", Json.Str(by["printers"], "detail"));
        Assert.Equal("info", Json.Str(by["hello"], "state"));
        Assert.Equal("3.1.0 (mise à jour 3.2.0 prête)", Json.Str(by["version"], "detail"));
        // Every item has exactly five fields.
        Assert.All(items, i => Assert.Equal(5, i.Count));
    }

    [Fact]
    public void ProbeKeepsEventsTheServerRefuses()
    {
        using var server = new Server();
        App.Fresh();
        // An unknown school path makes the server refuse the flush, so the event stays as one JSON
        // file in the outbox. Once the real school is saved, the next flush sends it and empties
        // the folder, and the server counts one essai event.
        new School { Id = "101", Name = "Institut Démo", Url = server.Url + "/ecole-inconnue" }.Save();
        Probe.Info("essai", new Dictionary<string, object> { { "n", 1 } });
        Probe.FlushAsync().Wait();
        Assert.Single(Directory.GetFiles(Paths.Outbox, "*.json"));

        server.School().Save();
        Probe.FlushAsync().Wait();
        Assert.Empty(Directory.GetFiles(Paths.Outbox, "*.json"));
        Assert.Equal(1, Convert.ToInt32(D(server.Admin("/admin/state")["events"])["essai"]));
    }
}
