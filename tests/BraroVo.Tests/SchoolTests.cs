/*
 * Drives the school picker and the school lifecycle through page commands against the local test
 * Server. The first test searches the directory, refuses a school with no URL, then selects the
 * found entry, whose saved copy carries its colours and sigle. It then points the directory at an
 * address where nothing answers, to see the error entry. The second test starts signed in, checks
 * that branding arrives at ready, then changes school and signs out while an outbox entry waits
 * for retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class SchoolTests
{
    [Fact]
    public void SearchAndChooseTheSchool()
    {
        using var server = new Server();
        using var app = new App();
        app.Page("{\"cmd\":\"ready\"}");
        app.View("picker");
        app.Page("{\"cmd\":\"search\",\"q\":\"demo\"}");
        var found = ((object[])app.Post("results")["schools"]).Cast<Dictionary<string, object>>().Single();
        Assert.Equal(server.SchoolUrl, Json.Str(found, "url"));

        app.Page("{\"cmd\":\"select\",\"id\":\"102\",\"name\":\"Complexe Scolaire Horizon\",\"url\":\"\"}");
        Assert.Equal("Cet établissement n'est pas encore disponible en ligne.", Json.Str(app.Post("pick-error"), "message"));
        // A refused selection saves nothing, so the stored school is still unset.
        Assert.False(School.Load().IsSet);

        // The search result is sent back unchanged except for cmd, so every field the directory
        // returned reaches the selection.
        found["cmd"] = "select";
        app.Page(Json.Write(found));
        app.View("splash");
        app.View("login");
        var school = School.Load();
        Assert.Equal(server.SchoolUrl, school.Url);
        Assert.Equal(("#1f4e8c", "#f2a900", "IDM"), (school.Primary, school.Accent, school.Sigle));

        // With the directory address pointing where nothing answers, the search returns a single
        // entry holding an error message in place of schools.
        Environment.SetEnvironmentVariable("BRAROVO_DIRECTORY_URL", "http://127.0.0.1:9");
        app.Page("{\"cmd\":\"search\",\"q\":\"demo\"}");
        var error = (Dictionary<string, object>)((object[])app.Post("results")["schools"]).Single();
        Assert.Equal("Annuaire injoignable : vérifiez votre connexion internet.", Json.Str(error, "error"));
    }

    [Fact]
    public void BrandingRefreshedThenChangeSchoolAndSignOut()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        var school = (Dictionary<string, object>)app.Post("school")["school"];
        Assert.Equal("#1f4e8c", Json.Str(school, "primary"));
        // The tagline read back from the saved school shows that the branding received at ready
        // was written to disk.
        Assert.Equal("Apprendre, grandir, réussir", School.Load().Tagline);
        app.View("setup");

        app.Page("{\"cmd\":\"change-school\"}");
        app.View("picker");
        // An entry still waiting for its retry keeps the local copy through the sign-out.
        var store = LocalStore.Current;
        store.Enqueue(new LocalStore.Op { Id = "p1", Entity = "presence", Operation = "INSERT", Payload = new Dictionary<string, object> { { "idEleve", 4 } } }, "idPresence");
        store.MarkRetry("p1", "Sans réponse du serveur");
        app.Page("{\"cmd\":\"signout\"}");
        var login = app.View("login");
        // Sign-out clears the token and reports the user as not signed in, yet one saved account
        // remains in the list.
        Assert.False(Json.Bool((Dictionary<string, object>)login["user"], "signedIn"));
        Assert.Equal("", Auth.Token);
        Assert.Single(Auth.Accounts());
        Assert.True(File.Exists(store.Path));
    }
}
