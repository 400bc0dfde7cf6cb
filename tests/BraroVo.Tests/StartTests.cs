/*
 * Checks what a start shows. A first run shows the generic splash and its boot progress, then the
 * picker. After an update, the notice is held back until the site has loaded. A link given at
 * start signs in once the page is ready. Program is not public, so its static JustUpdated and
 * StartupLink fields are set and read through reflection before App is created.
 */
using System.Collections.Generic;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class StartTests
{
    static readonly System.Type Program = typeof(MainForm).Assembly.GetType("BraroVo.Program");

    [Fact]
    public void FirstStartShowsSplashProgressThenSchoolPicker()
    {
        using var app = new App();
        app.Page("{\"cmd\":\"ready\"}");
        var splash = app.View("splash");
        Assert.True(Json.Bool((Dictionary<string, object>)splash["data"], "generic"));
        // The first boot post reports 18 percent, and the next call waits for the 100 percent
        // post, labelled Prêt.
        Assert.Equal(18L, Json.Long(app.Post("boot"), "percent"));
        Assert.Equal("Prêt", Json.Str(app.Post("boot", d => Json.Long(d, "percent") == 100), "label"));
        app.View("picker");
    }

    [Fact]
    public void UpdatedStartShowsTheNoticeOnceTheSiteShows()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026", "2580");
        Program.GetField("JustUpdated").SetValue(null, true);
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("lock");
        // The notice stays hidden on the lock view and appears only after unlocking, once the
        // school site has navigated. JustUpdated is then reset, so the notice shows once.
        Assert.Equal("", app.Bar<string>("toast"));
        app.Page("{\"cmd\":\"unlock\",\"pin\":\"2580\"}");
        app.Navigated(server.SchoolUrl);
        Assert.Equal("BraroVo Pro a été mis à jour en version 3.1.0. Bon travail !", app.Bar<string>("toast"));
        Assert.False((bool)Program.GetField("JustUpdated").GetValue(null));
    }

    [Fact]
    public void StartWithALinkSignsInOnceReady()
    {
        using var server = new Server();
        App.Fresh();
        server.School().Save();
        Program.GetField("StartupLink").SetValue(null, "brarovo://auth?code=google-demo-direction");
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("setup");
        Assert.Equal("Hélène Mavungu", Auth.UserName);
        // The link is consumed: its code signs the user in and StartupLink is set back to null.
        Assert.Null(Program.GetField("StartupLink").GetValue(null));
    }
}
