/*
 * Tests the local store on its own, without a server or window. It covers sealed rows that fail to
 * open, outbox states and their allowed moves, queue counts and ordering, and cursor paging of
 * changed rows. SignedIn writes the settings a signed-in session leaves (school, token, token
 * school, user id and role), so LocalStore.Current opens the store for that user.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BraroVo.Tests;

public class StoreTests
{
    /// <summary>A signed-in session of that role as the program keeps it, and its local copy.</summary>
    internal static LocalStore SignedIn(string role)
    {
        const string url = "http://localhost:9/ecole-demo";
        new School { Id = "101", Name = "Institut Démo", Url = url }.Save();
        Settings.Set("jwt", "jeton");
        // jwt_school holds the same URL as the saved school.
        Settings.Set("jwt_school", url);
        Settings.Set("user_id", "2");
        Settings.Set("user_role", role);
        return LocalStore.Current;
    }

    static Dictionary<string, object> Row(object id, string nom) => new Dictionary<string, object> { { "id", id }, { "nom", nom } };

    /// <summary>
    /// Every Op is a presence entry for idEleve 1. created sets its creation time, which the
    /// ordering tests rely on.
    /// </summary>
    static LocalStore.Op Op(string id, string statut, long created = 0) => new LocalStore.Op
    {
        Id = id, Entity = "presence", Created = created,
        Payload = new Dictionary<string, object> { { "idEleve", 1 }, { "statut", statut } }
    };

    [Fact]
    public void TamperedOrTruncatedSealedValuesReadAsEmpty()
    {
        App.Fresh();
        var store = SignedIn("enseignant");
        store.Upsert("eleve", "id", new[] { Row(1, "Mavinga"), Row(2, "Ilunga"), Row(3, "Kapinga") });
        using (var db = new SqliteDb(store.Path))
        {
            var blob = (byte[])db.Scalar("SELECT data FROM entities WHERE entity = 'eleve' AND id = '2'");
            // Flipping one bit of row 2's stored blob and cutting row 3 to three zero bytes make
            // both unreadable. Rows skips them and returns only the first name, while Count still
            // reports all 3 rows.
            blob[15] ^= 1;
            db.Exec("UPDATE entities SET data = ? WHERE entity = 'eleve' AND id = '2'", blob);
            db.Exec("UPDATE entities SET data = ? WHERE entity = 'eleve' AND id = '3'", new byte[3]);
        }
        Assert.Equal(new[] { "Mavinga" }, store.Rows("eleve").Select(r => Json.Str(r, "nom")));
        Assert.Equal(3, store.Count("eleve"));
    }

    [Fact]
    public void OutboxEntriesMoveOnlyThroughTheirAllowedStates()
    {
        App.Fresh();
        var store = SignedIn("enseignant");
        string Status(string id) => store.Queue(10).Single(o => o.Id == id).Status;

        // Enqueuing the same id again replaces the pending entry's payload and the presence row it
        // produced, so one entry remains, with retard.
        Assert.True(store.Enqueue(Op("a", "absent"), "idPresence"));
        Assert.True(store.Enqueue(Op("a", "retard"), "idPresence"));
        Assert.Equal("retard", Json.Str(store.Queue(10).Single().Payload, "statut"));
        Assert.Equal(new[] { "retard" }, store.Rows("presence").Select(r => Json.Str(r, "statut")));

        // Once confirmed, an entry ignores MarkRetry and Requeue. Enqueuing a new op with that id
        // renames the new op to an id starting with a-r and makes it pending, leaving the
        // confirmed entry alone.
        store.MarkConfirmed("a", "41");
        store.MarkRetry("a", "Sans réponse du serveur");
        store.Requeue("a");
        Assert.Equal("confirmed", Status("a"));
        var again = Op("a", "present");
        store.Enqueue(again, "idPresence");
        Assert.StartsWith("a-r", again.Id);
        Assert.Equal("pending", Status(again.Id));

        store.Enqueue(Op("b", "absent"), "idPresence");
        store.MarkError("b", "Refusé par le serveur.");
        // An error entry can be requeued to pending. Discarding an error removes both the entry
        // and its presence row, while the renamed op's row stays.
        store.Requeue("b");
        Assert.Equal("pending", Status("b"));
        store.MarkError("b", "Refusé par le serveur.");
        store.Discard("b");
        Assert.DoesNotContain(store.Queue(10), o => o.Id == "b");
        Assert.DoesNotContain(store.Rows("presence"), r => Json.Str(r, "_op") == "b");
        Assert.Contains(store.Rows("presence"), r => Json.Str(r, "_op") == again.Id);
    }

    [Fact]
    public void QueueCountsAndOrdersEntriesByState()
    {
        App.Fresh();
        var store = SignedIn("enseignant");
        // Creation times a minute in the past, one millisecond apart, fix the order from old to
        // new.
        long t = LocalStore.Now - 60000;
        foreach (var (id, n) in new[] { ("old", 1), ("retry", 2), ("lan", 3), ("err", 4), ("ok", 5), ("new", 6) })
            store.Enqueue(Op(id, "absent", t + n), "idPresence");
        store.MarkRetry("retry", "Sans réponse du serveur");
        store.MarkLan("lan");
        store.MarkError("err", "Refusé par le serveur.");
        store.MarkConfirmed("ok", "9");
        store.MarkLan("ok");

        // Retry entries count as pending, and MarkLan on an already confirmed entry leaves it
        // confirmed. Pending returns pending and lan entries oldest first. Queue puts errors
        // first, then the remaining pending entries newest first, then lan, then confirmed.
        Assert.Equal(new Dictionary<string, long> { { "pending", 3 }, { "lan", 1 }, { "error", 1 }, { "confirmed", 1 } }, store.QueueCounts());
        Assert.Equal(new[] { "old", "retry", "lan", "new" }, store.Pending(10).Select(o => o.Id));
        Assert.Equal(new[] { "err", "new", "retry", "old", "lan", "ok" }, store.Queue(10).Select(o => o.Id));
    }

    [Fact]
    public void ChangedSincePagesAfterTheCursorWithinTheWindow()
    {
        App.Fresh();
        var store = SignedIn("enseignant");
        IEnumerable<string> Ids(List<System.Tuple<long, string, Dictionary<string, object>>> page) => page.Select(r => r.Item2);
        store.Upsert("eleve", "id", new[] { Row("a", "A"), Row("b", "B"), Row("c", "C") });
        // t1 is the change time of the first batch. Waiting until Now passes it gives the second
        // batch a strictly later time.
        long t1 = store.ChangedSince("eleve", 0, long.MaxValue, null, 1)[0].Item1;
        App.Until(() => LocalStore.Now > t1);
        store.Upsert("eleve", "id", new[] { Row("d", "D"), Row("e", "E") });
        long t2 = LocalStore.Now;

        // Pages run over rows changed after the cursor, up to the window end. With limit 2 the
        // first page stops at b, and resuming after b at t1 gives only c. Widening the window to
        // t2 adds d. With no cursor id, starting from t1 leaves out a to c.
        var first = store.ChangedSince("eleve", 0, t1, null, 2);
        Assert.Equal(new[] { "a", "b" }, Ids(first));
        Assert.Equal("B", Json.Str(first[1].Item3, "nom"));
        Assert.Equal(new[] { "c" }, Ids(store.ChangedSince("eleve", t1, t1, "b", 2)));
        Assert.Equal(new[] { "c", "d" }, Ids(store.ChangedSince("eleve", t1, t2, "b", 2)));
        Assert.Equal(new[] { "d", "e" }, Ids(store.ChangedSince("eleve", t1, t2, null, 10)));
    }
}
