/*
 * Exercises the program's standalone rules without a server: reducing a scanned QR text to a
 * sign-in token, turning sign-in failures into French messages, the lock code and password rules
 * with their attempt counter and lockout, the tolerant JSON and settings readers, and judging a
 * school address. The lock and settings tests call App.Fresh first, so each starts from an empty
 * settings store. Reflection reaches private members (the Friendly method and the static fields
 * lockoutUntil and data) to force states the public members do not expose.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class RulesTests
{
    [Fact]
    public void QrTextGivesTheToken()
    {
        const string link = "https://ecole.example/evaluateurs/acces.php?token=abc";
        // The first link comes back whole and only trimmed. The second yields just its TOKEN
        // parameter, matched regardless of case and URL-decoded so a%2Bb becomes a+b, with the
        // fragment ignored.
        Assert.Equal(link, Auth.ExtractQrToken(" " + link + " "));
        Assert.Equal("a+b", Auth.ExtractQrToken("https://ecole.example/qr?x=1&TOKEN=a%2Bb#top"));
        // JSON text prefers the token field and falls back to matricule when token is absent.
        // Plain text is only trimmed, and null gives an empty string rather than null.
        Assert.Equal("T1", Auth.ExtractQrToken("{\"matricule\":\"M1\",\"token\":\"T1\"}"));
        Assert.Equal("M1", Auth.ExtractQrToken("{\"matricule\":\"M1\"}"));
        Assert.Equal("QR-PROF-2B8D41", Auth.ExtractQrToken("  QR-PROF-2B8D41\n"));
        Assert.Equal("", Auth.ExtractQrToken(null));
    }

    [Fact]
    public void SignInErrorsInFrench()
    {
        // Friendly is private and static, so it is fetched by reflection. F wraps the invoke with
        // the argument order message, error code, HTTP status.
        var friendly = typeof(Auth).GetMethod("Friendly", BindingFlags.Static | BindingFlags.NonPublic);
        string F(string message, string error, int status) => (string)friendly.Invoke(null, new object[] { message, error, status });
        // A non-empty server message wins over both the code and the status. With an empty
        // message, known codes map to fixed French text, an unknown code is shown in parentheses,
        // and no code at all gives the bare refusal.
        Assert.Equal("Compte bloqué.", F("Compte bloqué.", "invalid_credentials", 500));
        Assert.Equal("Identifiant, mot de passe ou code incorrect.", F("", "invalid_credentials", 401));
        Assert.Equal("Trop de tentatives. Patientez quelques minutes.", F("", "too_many_attempts", 429));
        Assert.Equal("Le serveur de l'école rencontre un problème. Réessayez dans un instant.", F("", "db_down", 503));
        Assert.Equal("Connexion refusée (foo).", F("", "foo", 403));
        Assert.Equal("Connexion refusée.", F("", "", 400));
    }

    [Fact]
    public void LockCodesRulesCountAndLockout()
    {
        App.Fresh();
        // Length is checked before content: 3 and 9 digits fail the 4 to 8 range, while 12a4
        // passes the length check but fails the digits-only rule. The three easy sequences below
        // all get the same refusal.
        Assert.Equal("Le code doit contenir 4 à 8 chiffres.", LockService.SetPin("123"));
        Assert.Equal("Le code doit contenir 4 à 8 chiffres.", LockService.SetPin("135792468"));
        Assert.Equal("Le code ne doit contenir que des chiffres.", LockService.SetPin("12a4"));
        foreach (var easy in new[] { "3456", "8765", "0000" })
            Assert.Equal("Code trop facile à deviner : évitez 1234, 0000…", LockService.SetPin(easy));
        Assert.Equal("Le mot de passe doit contenir 6 à 64 caractères.", LockService.SetPassword("ab12"));
        Assert.Equal("Mélangez des lettres et des chiffres (ex. : Soleil2026).", LockService.SetPassword("12345678"));
        // Rejected secrets store nothing, so HasPin is still false. Each accepted secret then
        // replaces the kind, first password, then pin.
        Assert.False(LockService.HasPin);
        Assert.Null(LockService.SetPassword("Soleil2026"));
        Assert.Equal("password", LockService.Kind);
        Assert.Null(LockService.SetPin("1357"));
        Assert.Equal("pin", LockService.Kind);

        // Seeding pin_streak at 6 starts the counter part-way: the next four misses report 4 down
        // to 1 tries left, the fifth trips the lockout, and even the right code 1357 is then
        // refused with the remaining wait in seconds and ok false.
        Settings.Set("pin_streak", 6);
        bool ok;
        for (int i = 4; i > 0; i--)
            Assert.Equal("Code incorrect (" + i + " essai(s) restant(s)).", LockService.Verify("2468", out ok));
        Assert.Equal("Trop d'essais. Patientez avant de réessayer.", LockService.Verify("2468", out ok));
        Assert.Equal("Trop d'essais. Réessayez dans 960 s.", LockService.Verify("1357", out ok));
        Assert.False(ok);
        // Clearing the private lockoutUntil ends the wait by hand. A miss then reports 4 tries
        // left again, and the right code succeeds, sets ok and resets pin_streak to 0.
        App.Static(typeof(LockService), "lockoutUntil", DateTime.MinValue);
        Assert.Equal("Code incorrect (4 essai(s) restant(s)).", LockService.Verify("2468", out ok));
        Assert.Null(LockService.Verify("1357", out ok));
        Assert.True(ok);
        Assert.Equal(0, Settings.GetInt("pin_streak", -1));

        // Forget removes the code and deletes pin_streak entirely, so reading it gives the -1
        // default instead of 0.
        LockService.Forget();
        Assert.False(LockService.HasPin);
        Assert.Equal(-1, Settings.GetInt("pin_streak", -1));
    }

    [Fact]
    public void JsonAndSettingsEdgeCases()
    {
        // Malformed text and a top-level value of the wrong shape give empty results instead of
        // throwing: Read expects an object and ReadArray an array.
        Assert.Empty(Json.Read("{not json"));
        Assert.Empty(Json.Read("[1,2]"));
        Assert.Empty(Json.ReadArray("{\"a\":1}"));
        var d = Json.Read("{\"n\":12.5,\"big\":99999999999999999999,\"t\":true,\"one\":1,\"s\":\"TRUE\",\"z\":null}");
        // Str renders numbers as text and gives empty for null values, missing keys and a null
        // dictionary. Long gives 0 for a fraction, a value beyond long range and a string, so the
        // sum is 0. Bool accepts true, 1 and the string TRUE, but not 12.5.
        Assert.Equal("12.5", Json.Str(d, "n"));
        Assert.Equal("", Json.Str(d, "z") + Json.Str(d, "missing") + Json.Str(null, "n"));
        Assert.Equal(0, Json.Long(d, "n") + Json.Long(d, "big") + Json.Long(d, "s"));
        Assert.True(Json.Bool(d, "t") && Json.Bool(d, "one") && Json.Bool(d, "s"));
        Assert.False(Json.Bool(d, "n"));

        App.Fresh();
        // Empty strings and null count as unset, so Get returns the default for a and b. GetInt
        // also falls back to its default on a non-integer such as 7.5.
        Settings.Set("a", "");
        Settings.Set("b", "x");
        Settings.Set("c", 7);
        Settings.Set("b", null);
        Assert.Equal("def", Settings.Get("a", "def"));
        Assert.Equal("def", Settings.Get("b", "def"));
        Assert.Equal(3, Settings.GetInt("a", 3));
        Settings.Set("a", "7.5");
        Assert.Equal(3, Settings.GetInt("a", 3));
        // Nulling the private data cache forces a reload from the settings file. 7 survives, so
        // Set had persisted it. A file holding garbage reloads as empty values instead of failing.
        App.Static(typeof(Settings), "data", null);
        Assert.Equal(7, Settings.GetInt("c", 3));
        File.WriteAllText(Paths.SettingsFile, "garbage");
        App.Static(typeof(Settings), "data", null);
        Assert.Equal("", Settings.Get("c"));
    }

    [Fact]
    public void SchoolAddressRules()
    {
        School S(string url) => new School { Url = url };
        // IsSet requires https, except for localhost, where http in any letter case is accepted;
        // plain http elsewhere and an empty URL are rejected. Host is lower-cased and empty when
        // there is no scheme. ApiBase drops the trailing slash before appending /api/v1.
        Assert.True(S("https://ecole.example").IsSet);
        Assert.True(S("HTTP://LOCALHOST:8080/x").IsSet);
        Assert.False(S("http://ecole.example").IsSet);
        Assert.False(S("").IsSet);
        Assert.Equal("ecole.example", S("https://Ecole.Example/demo").Host);
        Assert.Equal("", S("ecole/demo").Host);
        Assert.Equal("https://ecole.example/demo/api/v1", S("https://ecole.example/demo/").ApiBase);
    }
}
