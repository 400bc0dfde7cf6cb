/*
 * Tests the lock screen on a signed-in App driven by page commands. The cases are a PIN or
 * password that meets the strength rules, idle locking after the chosen delay, counting of wrong
 * codes and lockout, and recovery of a forgotten code by account password or by signing out.
 * Fingerprint and Windows Hello are also checked to report that they are unavailable. Each test
 * calls App.Fresh and signs in on a local Server. With a code passed as SignIn's third argument
 * the app opens on the lock view after ready; without one it opens on setup. Answers are read with
 * View or Post.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class LockTests
{
    /// <summary>
    /// Reads the "message" field of a posted reply.
    /// </summary>
    static string Message(Dictionary<string, object> d) { return Json.Str(d, "message"); }

    [Fact]
    public void LockCodeRulesUnlockLockoutAndIdleLock()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("setup");
        app.Page("{\"cmd\":\"setpin\",\"kind\":\"pin\",\"pin\":\"1234\"}");
        // 1234 is refused as too easy to guess.
        Assert.Equal("Code trop facile à deviner : évitez 1234, 0000…", Message(app.Post("pin-error")));
        app.Page("{\"cmd\":\"setpin\",\"kind\":\"password\",\"pin\":\"soleilsoleil\"}");
        // A password made of letters only is refused; it must mix letters and digits.
        Assert.Equal("Mélangez des lettres et des chiffres (ex. : Soleil2026).", Message(app.Post("pin-error")));
        app.Page("{\"cmd\":\"setpin\",\"kind\":\"password\",\"pin\":\"Soleil2026\"}");
        app.Navigated(server.SchoolUrl);
        Assert.Equal("password", LockService.Kind);

        app.Page("{\"cmd\":\"lock-delay\",\"minutes\":1}");
        app.Post("saved");
        Assert.Equal(1, LockService.IdleMinutes);
        // Waits (up to 90 s) until more than the one-minute delay has passed idle, then runs the
        // idle tick by hand instead of waiting for its timer.
        App.Until(() => LockService.IdleTime().TotalSeconds >= 61, 90);
        app.Call("OnIdleTick", null, EventArgs.Empty);
        app.View("lock");

        app.Page("{\"cmd\":\"unlock\",\"pin\":\"Soleil2025\"}");
        // The first wrong code leaves four tries, so five are allowed.
        Assert.Equal("Code incorrect (4 essai(s) restant(s)).", Message(app.Post("pin-error")));
        app.Page("{\"cmd\":\"unlock\",\"pin\":\"Soleil2026\"}");
        App.Until(() => app.View() == "none");

        app.Call("OnIdleTick", null, EventArgs.Empty);
        app.View("lock");
        // Four more wrong codes, whose messages are not checked, lead to the lockout answer on the
        // next try.
        for (int i = 0; i < 4; i++)
        {
            app.Page("{\"cmd\":\"unlock\",\"pin\":\"Soleil2025\"}");
            app.Post("pin-error");
        }
        app.Page("{\"cmd\":\"unlock\",\"pin\":\"Soleil2025\"}");
        Assert.Equal("Trop d'essais. Patientez avant de réessayer.", Message(app.Post("pin-error")));
        // During the lockout even the right code is refused with the 30 s wait, and the app stays
        // locked.
        app.Page("{\"cmd\":\"unlock\",\"pin\":\"Soleil2026\"}");
        Assert.Equal("Trop d'essais. Réessayez dans 30 s.", Message(app.Post("pin-error")));
        Assert.True(app.Field<bool>("locked"));
    }

    [Fact]
    public void ForgottenCodeRecoveredByAccountPasswordOrSignOut()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026", "2580");
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("lock");
        app.Page("{\"cmd\":\"forgot-start\"}");
        // The recover view offers the account-password route.
        Assert.True(Json.Bool((Dictionary<string, object>)app.View("recover")["data"], "account"));
        // recover-back returns to the lock view with nothing changed.
        app.Page("{\"cmd\":\"recover-back\"}");
        app.View("lock");
        app.Page("{\"cmd\":\"forgot-start\"}");
        app.View("recover");
        app.Page("{\"cmd\":\"recover-account\",\"password\":\"faux\"}");
        // A wrong account password gets the generic sign-in error.
        Assert.Equal("Identifiant, mot de passe ou code incorrect.", Message(app.Post("recover-error")));
        app.Page("{\"cmd\":\"recover-account\",\"password\":\"Enseignant2026\"}");
        // The right password opens setup marked as a recovery.
        Assert.True(Json.Bool((Dictionary<string, object>)app.View("setup")["data"], "recover"));
        app.Page("{\"cmd\":\"setpin\",\"kind\":\"pin\",\"pin\":\"1357\"}");
        app.Navigated(server.SchoolUrl);
        Assert.Equal("Nouveau code enregistré : vous reprenez là où vous étiez.", app.Bar<string>("toast"));
        // Verify returns null and sets ok for the new code 1357.
        Assert.Null(LockService.Verify("1357", out bool ok));
        Assert.True(ok);

        // forgot signs out, removes the code and shows the login view with an explanation.
        app.Page("{\"cmd\":\"forgot\"}");
        app.View("login");
        Assert.Equal("Par sécurité, reconnectez-vous puis créez un nouveau code.", Message(app.Post("info")));
        Assert.False(LockService.HasPin);
        Assert.False(Auth.SignedIn);
    }

    [Fact]
    public void FingerprintAndHelloReportTheyAreUnavailable()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026", "2580");
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        var lockView = app.View("lock");
        // The lock view describes Hello and fingerprint, both unavailable here.
        Assert.False(Json.Bool((Dictionary<string, object>)lockView["hello"], "available"));
        Assert.False(Json.Bool((Dictionary<string, object>)lockView["finger"], "available"));

        // Starting fingerprint enrolment reports that no reader is present; finger-off leaves
        // Biometric disabled.
        app.Page("{\"cmd\":\"finger-start\",\"context\":\"test\"}");
        Assert.Equal("Aucun lecteur d'empreintes accessible sur cet ordinateur.", Message(app.Post("finger-state")));
        app.Page("{\"cmd\":\"finger-off\"}");
        app.Post("finger-off");
        Assert.False(Biometric.Enabled);

        // Turning Hello on is refused and the posted state keeps on false.
        app.Page("{\"cmd\":\"hello-toggle\",\"on\":true}");
        var hello = app.Post("hello-state");
        Assert.False(Json.Bool(hello, "on"));
        Assert.Equal("Windows Hello indisponible : utilisez votre code personnel.", Message(hello));
        Assert.False(Hello.Enabled);
        // hello-unlock does not unlock: after ready the lock view is back and locked is still
        // true.
        app.Page("{\"cmd\":\"hello-unlock\"}");
        app.Page("{\"cmd\":\"ready\"}");
        app.View("lock");
        Assert.True(app.Field<bool>("locked"));

        app.Page("{\"cmd\":\"forgot-start\"}");
        var recover = (Dictionary<string, object>)app.View("recover")["data"];
        // Recovery offers neither fingerprint nor Hello; asking for Hello anyway gets an error and
        // stays on recover.
        Assert.False(Json.Bool(recover, "finger") || Json.Bool(recover, "hello"));
        app.Page("{\"cmd\":\"recover-hello\"}");
        Assert.Equal("Windows Hello indisponible : utilisez votre code personnel.", Message(app.Post("recover-error")));
        Assert.Equal("recover", app.View());
    }
}
