using System.Collections.Generic;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class SignInTests
{
    [Fact]
    public void PasswordSignInSavesSessionAndAsksForLockCode()
    {
        using var server = new Server();
        App.Fresh();
        server.School().Save();
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("login");
        app.Page("{\"cmd\":\"login\",\"user\":\"prof.lukusa\",\"pass\":\"faux\"}");
        Assert.Equal("Identifiant, mot de passe ou code incorrect.", Json.Str(app.Post("auth-error"), "message"));
        app.Page("{\"cmd\":\"login\",\"user\":\"prof.lukusa\",\"pass\":\"Enseignant2026\"}");
        var setup = app.View("setup");
        Assert.True(Auth.SignedIn);
        Assert.Equal("enseignant", Auth.UserRole);
        var accounts = (object[])setup["accounts"];
        Assert.Single(accounts);
        Assert.False(((Dictionary<string, object>)accounts[0]).ContainsKey("token"));
    }
}
