/*
 * Drives the sync engine against a local test server and covers pushes of queued entries, server
 * refusals, cursor-based pulls and the reasons a refresh declines to start. Each test starts a
 * Server, resets local state with App.Fresh and signs in as a teacher before it works on
 * LocalStore.Current, which SyncEngine reads and writes. Row counts on both sides are checked
 * against the demo data, which holds three presence rows before anything is pushed.
 * SyncEngine.Progress, SyncEngine.Last and OfflineHub.IsOnline are static and shared, so each test
 * detaches or restores whatever it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class SyncTests
{

    /// <summary>
    /// Builds a queued operation whose payload has gone through a JSON write and read, so the store
    /// gets whatever Json.Read yields rather than an anonymous object.
    /// </summary>
    static LocalStore.Op Op(string id, string entity, object payload, string operation = "INSERT") => new LocalStore.Op
    {
        Id = id, Entity = entity, Operation = operation, Payload = Json.Read(Json.Write(payload))
    };

    /// <summary>
    /// Every call carries the same presence payload and only the operation id differs, yet the
    /// server adds one row per push, as the counts below show.
    /// </summary>
    static LocalStore.Op Presence(string id) => Op(id, "presence", new { idEleve = 4, idSalle = 2, date = "2026-01-12", statut = "absent" });

    /// <summary>
    /// Reads the server's row count for one entity from the admin state endpoint.
    /// </summary>
    static long ServerRows(Server server, string entity) => Json.Long(App.Map(server.Admin("/admin/state")["rows"]), entity);

    [Fact]
    public void TheSyncButtonAndTheTimerPushEntriesWithProgressInTheToolbar()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        using var app = new App(fresh: false);
        LocalStore.Current.Enqueue(Presence("p1"), "idPresence");
        var hold = new ManualResetEventSlim();
        // Blocks the handler on the first running report so the pass stays frozen while the
        // toolbar is read; the ten-second cap stops a failed assertion from hanging the test, and
        // the finally block releases it.
        Action<SyncProgress> pause = p => { if (p.Running) hold.Wait(10000); };
        SyncEngine.Progress += pause;
        try
        {
            app.Page("{\"cmd\":\"sync-now\"}");
            app.Post("sync", d => Json.Bool(d, "running"));
            // The bar shows 0 % because the pass is held at its first report, while it is still
            // sending entries.
            Assert.Equal("Synchronisation · 0 % · Envoi des saisies…", app.Bar<string>("status"));
        }
        finally { SyncEngine.Progress -= pause; hold.Set(); }
        Assert.Equal(1L, Json.Long(app.SyncDone(), "sent"));
        // Three seeded presence rows plus the one pushed give 4; the timer push below brings it to
        // 5.
        Assert.Equal(4L, ServerRows(server, "presence"));

        LocalStore.Current.Enqueue(Presence("p2"), "idPresence");
        // A tick of the sync timer starts a pass on its own, with no button press.
        app.Tick("syncTimer");
        Assert.Equal(1L, Json.Long(app.SyncDone(), "sent"));
        Assert.Equal(5L, ServerRows(server, "presence"));
        // The status text is cleared once the pass ends.
        Assert.Equal("", app.Bar<string>("status"));
    }

    [Fact]
    public async Task PushConfirmsEntriesAndKeepsServerRefusalsWithTheirReasons()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        var store = LocalStore.Current;
        store.Enqueue(Presence("p1"), "idPresence");
        store.Enqueue(Op("d1", "discipline", new { id = 999, sanction = "Blâme" }, "UPDATE"), "id");
        store.Enqueue(Op("c1", "cours", new { code = "LAT", nom = "Latin" }), "id");
        store.Enqueue(Op("f1", "paiements", new { idEleve = 1, montant = 20 }), "id");

        // One run pushes all four entries, and only the presence insert is accepted; the update of
        // a missing record, the offline write to cours and the payment this role may not enter are
        // refused.
        var p = await SyncEngine.RunAsync(store, SyncTarget.Cloud(School.Load()));
        Assert.True(p.Ok);
        Assert.Equal(1, p.Sent);
        Assert.Equal(3, p.Rejected);
        var ops = store.Queue(10).ToDictionary(o => o.Id);
        Assert.Equal("confirmed", ops["p1"].Status);
        // The accepted row gets the server's new key, 4, which follows the three seeded rows.
        Assert.Equal("4", ops["p1"].ServerId);
        Assert.Equal(new[] { "error", "error", "error" }, new[] { "d1", "c1", "f1" }.Select(id => ops[id].Status));
        Assert.Equal("Cet enregistrement n'existe plus sur le serveur.", ops["d1"].Error);
        Assert.Equal("Cette donnée ne peut pas être modifiée hors ligne.", ops["c1"].Error);
        Assert.Equal("Votre rôle ne permet pas cette saisie.", ops["f1"].Error);
        Assert.Equal(4L, ServerRows(server, "presence"));
        // Four rows without _local and none tied to operation p1 show that the confirmed entry
        // replaced its local placeholder instead of sitting beside it.
        Assert.Equal(4, store.Rows("presence").Count(r => !r.ContainsKey("_local")));
        Assert.DoesNotContain(store.Rows("presence"), r => Json.Str(r, "_op") == "p1");

        Assert.Equal("Votre rôle ne permet pas cette saisie.", SyncEngine.ReasonText("forbidden_role"));
        Assert.Equal("Refusé par le serveur.", SyncEngine.ReasonText(""));
        // A code without its own text falls back to the generic refusal with the code in
        // parentheses, and an empty code gets the plain generic text.
        Assert.Equal("Refusé par le serveur (quota).", SyncEngine.ReasonText("quota"));
    }

    [Fact]
    public async Task PullFollowsCursorsAcrossPagesAndPurgesWhatTheAccountMayNoLongerRead()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        var store = LocalStore.Current;
        store.Upsert("paiements", "id", new[] { new Dictionary<string, object> { { "id", 1 }, { "montant", 120 } } });
        // Queues 501 presence entries so the pull that follows has 504 rows to bring back across
        // pages.
        for (int i = 0; i < 501; i++) store.Enqueue(Presence("p" + i), "idPresence");

        var first = await SyncEngine.RunAsync(store, SyncTarget.Cloud(School.Load()));
        Assert.True(first.Ok);
        Assert.Equal(501, first.Sent);
        // The 504 rows are the three seeded rows plus the 501 pushed; the local payment row is
        // gone because the pull purges what this account may no longer read.
        Assert.Equal(504, store.Count("presence"));
        Assert.Equal(0, store.Count("paiements"));
        var second = await SyncEngine.RunAsync(store, SyncTarget.Cloud(School.Load()));
        Assert.True(second.Ok);
        // The stored cursors make the second pull start after the last row of the first one, so it
        // receives nothing.
        Assert.Equal(0, second.Received);
    }

    [Fact]
    public async Task ANewServerSchemaKeepsThePullFullUntilEveryTableIsFetched()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        var store = LocalStore.Current;
        Assert.True((await SyncEngine.RunAsync(store, SyncTarget.Cloud(School.Load()))).Ok);
        Assert.Equal(3L, store.Count("presence"));
        // The copy was made under an older schema and holds a row the server no longer has.
        store.Meta("schema_server", "2");
        store.Upsert("presence", "idPresence", new[] { new Dictionary<string, object> { { "idPresence", 999 } } });

        // The first pull after the change stops once its first table is in.
        using var stop = new CancellationTokenSource();
        // Cancels the pass as soon as a progress label reports rows received, which happens once
        // the first table of the full pull is in.
        Action<SyncProgress> cancel = p => { if (p.Label.EndsWith("reçu(s)")) stop.Cancel(); };
        SyncEngine.Progress += cancel;
        try { Assert.False((await SyncEngine.RunAsync(store, SyncTarget.Cloud(School.Load()), ct: stop.Token)).Ok); }
        finally { SyncEngine.Progress -= cancel; }
        // Stale row 999 is still there (3 plus 1) because a full pull purges nothing until every
        // table has been fetched.
        Assert.Equal(4L, store.Count("presence"));

        Assert.True((await SyncEngine.RunAsync(store, SyncTarget.Cloud(School.Load()))).Ok);
        // An uninterrupted full pull finishes every table and drops row 999, which leaves the
        // server's three rows.
        Assert.Equal(3L, store.Count("presence"));
    }

    [Fact]
    public void RefreshSaysWhyAPassDidNotStart()
    {
        // Keeps the real network probe so the finally block can put it back for the other tests in
        // the collection.
        var online = OfflineHub.IsOnline;
        string Why()
        {
            // Runs a refresh synchronously, expects it to decline and returns its reason text.
            var r = SyncEngine.RefreshAsync(false).Result;
            Assert.Equal(SyncOutcome.NoDone, r.What);
            return r.Detail;
        }
        try
        {
            App.Fresh();
            OfflineHub.IsOnline = () => true;
            // The checks come in order: no local copy first, then the role, then a pass already
            // running, then the network.
            Assert.Equal("aucune copie locale sur ce poste.", Why());
            StoreTests.SignedIn("eleve");
            Assert.Equal("réservé au personnel de l'école.", Why());
            Settings.Set("user_role", "enseignant");
            // Marking the last progress as running is enough for refresh to treat a pass as
            // underway.
            SyncEngine.Last = new SyncProgress { Running = true };
            Assert.Equal("une synchronisation est déjà en cours.", Why());
            SyncEngine.Last = new SyncProgress();
            OfflineHub.IsOnline = () => false;
            Assert.Equal("pas de réseau et aucun serveur d'école appairé.", Why());
        }
        finally
        {
            OfflineHub.IsOnline = online;
            // Resets the shared last progress so later tests do not see a pass as running.
            SyncEngine.Last = new SyncProgress();
        }
    }
}
