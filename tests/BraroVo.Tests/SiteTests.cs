/*
 * Follows the signed-in school site inside the embedded web view. It covers entering the site,
 * off-site navigation and history, popups, the offline view with its back-off, the offline space
 * for staff, session renewal with cookie conversion, recovery from a crashed browser process, and
 * the wording of each network state. Navigation completions are simulated with app.Navigated.
 * Private handlers such as OnHalfDayTick, OnWatchTick and OnProcessFailed are invoked directly, so
 * no timer has to fire.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class SiteTests
{

    [Fact]
    public void TheSchoolSiteOpensWithItsTitleHistoryAndPopupsUntilTheSessionEnds()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("eleve.mavinga", "Eleve2026");
        using var app = new App(fresh: false);
        string dashboard = server.SchoolUrl + "/tableau-de-bord.php";
        // Entering goes through a prepare view at step 2, whose progress must reach 90 percent
        // before the ticket page finishes. After that the shell view is none, the web view is
        // visible and it shows the dashboard.
        app.Call("EnterSoftware", "");
        app.View("prepare");
        Assert.Equal(2L, Json.Long(app.Post("prepare-step"), "step"));
        app.Post("prepare-progress", d => Json.Str(d, "percent") == "90");
        app.Navigated(server.SchoolUrl + "/auth/ticket.php");
        Assert.Equal("none", app.Field<string>("view"));
        Assert.Equal(dashboard, app.Web.Source);
        Assert.True(App.OnUi(() => app.Field<WebView2>("web").Visible));
        // The window title joins the page title and the school name.
        Assert.Equal("Tableau de bord · Institut Démo — BraroVo Pro", App.OnUi(() => app.Form.Text));

        // A navigation to another host ends as cancelled, so history holds only school pages, and
        // back and forward move between the dashboard and the notes page.
        App.OnUi(() => app.Web.Navigate("https://ailleurs.example/page"));
        app.Navigated("https://ailleurs.example/page", "cancelled");
        App.OnUi(() => app.Web.Navigate(server.SchoolUrl + "/notes.php"));
        app.Navigated(server.SchoolUrl + "/notes.php");
        App.OnUi(() => app.Form.Command("back"));
        app.Navigated(dashboard);
        App.OnUi(() => app.Form.Command("forward"));
        app.Navigated(server.SchoolUrl + "/notes.php");

        // An open command fed through StandIn opens an owned PopupForm with the same title
        // formula; it is disposed here so it does not outlive the test.
        StandIn.Input("open " + dashboard);
        app.Navigated(dashboard);
        var popup = App.OnUi(() => app.Form.OwnedForms.OfType<PopupForm>().Single());
        Assert.Equal("Tableau de bord · Institut Démo — BraroVo Pro", App.OnUi(() => popup.Text));
        App.OnUi(() => popup.Dispose());

        // Revoking the session on the server makes the next entry fall back to login with an
        // expiry error and clears the signed-in state.
        server.Admin("/admin/revoke", new { username = "eleve.mavinga" });
        app.Call("EnterSoftware", "");
        var login = app.View("login");
        Assert.Equal("Votre session a expiré : reconnectez-vous.", Json.Str(App.Map(login["data"]), "error"));
        Assert.False(Auth.SignedIn);
    }

    [Fact]
    public void AnUnreachableServerShowsTheOfflineViewAndRetriesByItself()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("eleve.mavinga", "Eleve2026");
        using var app = new App(fresh: false);
        app.OpenSite(server.SchoolUrl);
        // Disposing the server makes it unreachable, so a retry lands on the offline view. The
        // first attempt waits 3 s and the second 6 s, matching RetryDelaySeconds for indexes 0 and
        // 1.
        server.Dispose();
        app.Page("{\"cmd\":\"retry\"}");
        var first = App.Map(app.View("offline")["data"]);
        Assert.Equal("Offline", Json.Str(first, "state"));
        Assert.Equal(new NetReport { State = NetState.Offline }.Advice, Json.Str(first, "status"));
        Assert.Equal(1L, Json.Long(first, "attempt"));
        Assert.Equal(3L, Json.Long(first, "delay"));
        var second = App.Map(app.View("offline", 15)["data"]);
        Assert.Equal(2L, Json.Long(second, "attempt"));
        Assert.Equal(6L, Json.Long(second, "delay"));
    }

    [Fact]
    public void AnUnreachableServerOpensTheOfflineSpaceForStaffWithALocalCopy()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("prof.lukusa", "Enseignant2026");
        using var app = new App(fresh: false);
        app.OpenSite(server.SchoolUrl);
        // SyncDone leaves a local copy for the teacher role, so losing the server sends the web
        // view to the offline page with #auto rather than to the offline view.
        app.SyncDone();
        server.Dispose();
        app.Page("{\"cmd\":\"retry\"}");
        app.Navigated(App.OfflinePage + "#auto");
        Assert.True(app.Field<bool>("inOffline"));
        Assert.Equal("none", app.Field<string>("view"));
    }

    [Fact]
    public void TheSessionIsRenewedItsCookiesKeptAndTheEngineRebuilt()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("eleve.mavinga", "Eleve2026");
        using var app = new App(fresh: false);
        app.OpenSite(server.SchoolUrl);

        string token = Auth.Token;
        // A renewal stamp ten hours old is not old enough, so the token stays unchanged for a
        // second. At twelve hours the tick renews the token and rewrites token_renewed to the
        // current time.
        Settings.Set("token_renewed", DateTime.UtcNow.AddHours(-10).ToString("o"));
        app.Call("OnHalfDayTick", null, EventArgs.Empty);
        Assert.Throws<TimeoutException>(() => App.Until(() => Auth.Token != token, 1));
        Settings.Set("token_renewed", DateTime.UtcNow.AddHours(-12).ToString("o"));
        app.Call("OnHalfDayTick", null, EventArgs.Empty);
        App.Until(() => Auth.Token != token);
        App.Until(() => DateTime.UtcNow - DateTime.Parse(Settings.Get("token_renewed"), null, System.Globalization.DateTimeStyles.RoundtripKind) < TimeSpan.FromMinutes(1));

        // sessions maps each cookie of the school URL to whether it is a session cookie. The watch
        // tick turns them all into persistent cookies and stops its own timer.
        Func<bool[]> sessions = () => App.OnUi(() => app.Web.CookieManager.GetCookiesAsync(server.SchoolUrl)).Result.Select(c => c.IsSession).ToArray();
        Assert.Contains(true, sessions());
        var watch = App.OnUi(() => { var t = new Timer { Interval = 30000 }; t.Start(); return t; });
        app.Call("OnWatchTick", watch);
        App.Until(() => sessions().Length > 0 && !sessions().Contains(true));
        Assert.False(App.OnUi(() => watch.Enabled));

        var web = app.Field<WebView2>("web");
        // The event args have no public constructor, so one is built by reflection and set to
        // BrowserProcessExited. The handler rebuilds the web view, which reloads the shell and
        // replays splash and boot up to setup, leaving a different WebView2 instance.
        var failed = (CoreWebView2ProcessFailedEventArgs)Activator.CreateInstance(typeof(CoreWebView2ProcessFailedEventArgs), true);
        typeof(CoreWebView2ProcessFailedEventArgs).GetProperty("ProcessFailedKind").SetValue(failed, CoreWebView2ProcessFailedKind.BrowserProcessExited);
        app.Call("OnProcessFailed", web.CoreWebView2, failed);
        app.Navigated(App.Shell);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("splash");
        app.Post("boot", d => Json.Long(d, "percent") == 100);
        app.View("setup");
        Assert.NotSame(web, app.Field<WebView2>("web"));
    }

    [Fact]
    public void NetReportNamesEachStateWithItsAdviceAndRetriesBackOff()
    {
        // A ServerMs of -1 means nothing was measured, so the Good label omits the milliseconds.
        NetReport R(NetState s, long ms = -1) => new NetReport { State = s, ServerMs = ms };
        Assert.Equal("Connexion bonne", R(NetState.Good).Label);
        Assert.Equal("Connexion bonne (120 ms)", R(NetState.Good, 120).Label);
        Assert.Equal("Connexion lente (1200 ms) : les pages mettent plus de temps", R(NetState.Slow, 1200).Label);
        Assert.Equal("Connexion très lente (3000 ms) : patience, l'application réessaie seule", R(NetState.VerySlow, 3000).Label);
        Assert.Equal("Internet fonctionne, mais le serveur de l'école ne répond pas", R(NetState.ServerDown).Label);
        Assert.Equal("Pas de connexion internet", R(NetState.Offline).Label);
        Assert.Equal("Vérification de la connexion…", R(NetState.NoServer).Label);

        Assert.StartsWith("L'ordinateur n'est pas connecté à internet.", R(NetState.Offline).Advice);
        Assert.StartsWith("Votre internet fonctionne, mais le serveur de l'école ne répond pas", R(NetState.ServerDown).Advice);
        Assert.Equal("Le réseau est très lent (3000 ms). Ce n'est pas une panne : l'application patiente et réessaie automatiquement.", R(NetState.VerySlow, 3000).Advice);
        Assert.StartsWith("Le réseau est lent", R(NetState.Slow).Advice);
        Assert.Equal("La page n'a pas pu être chargée. Nouvel essai automatique.", R(NetState.Good).Advice);

        // Indexes -1 and 0 both give 3 s, 1 gives 6, 2 gives 12, and 3 and 9 both give 20.
        Assert.Equal(new[] { 3, 3, 6, 12, 20, 20 }, new[] { -1, 0, 1, 2, 3, 9 }.Select(NetMonitor.RetryDelaySeconds));
    }
}
