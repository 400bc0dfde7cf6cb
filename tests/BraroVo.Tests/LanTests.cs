/*
 * Tests the school-network features from the offline space against a local Server. Only a
 * direction account may turn this computer into the school server, and here the server cannot
 * start. A teacher's client finds no server, fails to pair, and can drop a pairing that is written
 * straight into Settings.
 */
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class LanTests
{

    [Fact]
    public void OnlyTheDirectionMayHostTheSchoolServerWhichCannotStartHere()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("direction", "Direction2026");
        using var app = new App(fresh: false);
        app.OpenOfflineSpace();
        // Sent as a message from the offline page, not as a cmd.
        const string enable = "{\"type\":\"lan-server\",\"action\":\"enable\"}";
        app.Page(enable, App.OfflinePage);
        // Waits for a lan-server state that carries an error.
        var state = app.ToOffline("lan-server", d => d.ContainsKey("error"));
        Assert.Equal("Le serveur n'a pas pu démarrer (port 47820 occupé ou bloqué par le pare-feu).", Json.Str(state, "error"));
        Assert.True(Json.Bool(state, "canHost"));
        // The choice stays enabled even though the port could not be opened, so enabled is true
        // while running is false.
        Assert.True(Json.Bool(state, "enabled"));
        Assert.False(Json.Bool(state, "running"));

        // After the same running app is signed in as a teacher, the same request is refused and
        // canHost becomes false.
        server.SignIn("prof.lukusa", "Enseignant2026");
        app.Page(enable, App.OfflinePage);
        state = app.ToOffline("lan-server", d => d.ContainsKey("error"));
        Assert.Equal("Seule la direction peut faire de cet ordinateur le serveur de l'école.", Json.Str(state, "error"));
        Assert.False(Json.Bool(state, "canHost"));
    }

    [Fact]
    public void TheLanClientFindsNoServerHereFailsToPairAndForgetsItsPairing()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        using var app = new App(fresh: false);
        app.OpenOfflineSpace();
        var found = app.Rpc("lan-discover");
        Assert.True(Json.Bool(found, "ok"));
        Assert.Empty((object[])found["data"]);

        var pair = app.Rpc("lan-pair", new { address = "127.0.0.1", thumb = "9F1C2B", machine = "DIRECTION-PC" });
        Assert.False(Json.Bool(pair, "ok"));
        Assert.Equal("Serveur de l'école injoignable. Vérifiez que les deux ordinateurs sont sur le même réseau.", Json.Str(pair, "error"));
        Assert.False(LanClient.Paired);

        // Writing lan_peer directly is enough to make Paired true; lan-forget clears it, and the
        // status reply shows paired false.
        Settings.Set("lan_peer", Json.Write(new { address = "127.0.0.1", thumb = "9F1C2B", machine = "DIRECTION-PC", school = "localhost", token = "jeton-lan" }));
        Assert.True(LanClient.Paired);
        Assert.True(Json.Bool(app.Rpc("lan-forget"), "ok"));
        Assert.False(LanClient.Paired);
        Assert.False(Json.Bool(App.Map(App.Map(app.Rpc("status")["data"])["lan"]), "paired"));
    }
}
