/*
 * Tests the help screen's tutorial videos and the reporting of watched ones to the school server,
 * read back through its admin state. Watched ids are held locally in the videos_watched setting
 * until a report sends them and clears the list, and unforced reports are spaced out in time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class VideoTests
{
    static Dictionary<string, object> D(object o) => (Dictionary<string, object>)o;

    /// <summary>
    /// Lists the ids of watched videos that the server has recorded, in the order it holds them.
    /// </summary>
    static List<string> Watched(Server server)
    {
        return ((object[])server.Admin("/admin/state")["watched"]).Select(w => Json.Str(D(w), "id")).ToList();
    }

    [Fact]
    public void HelpListsVideosAndReportsTheWatchedOne()
    {
        using var server = new Server();
        using var app = App.OnSite(server);
        app.Page("{\"cmd\":\"help\"}");
        app.View("help");
        app.Page("{\"cmd\":\"videos-load\"}");
        Assert.Equal(new[] { "bvp-connexion01", "bvp-horsligne02", "bvp-support03" },
            ((object[])app.Post("videos")["items"]).Select(v => Json.Str(D(v), "id")));

        app.Page("{\"cmd\":\"video-open\",\"id\":\"bvp-support03\",\"title\":\"Contacter le support\"}");
        // Opening a video points the embedded browser at the YouTube no-cookie embed address for
        // that id.
        app.Next(l => l.StartsWith("webview2 navigate https://www.youtube-nocookie.com/embed/bvp-support03?"));
        // A network tick sends the watched list, and Until polls until the server has recorded it.
        app.Call("OnNetTick", null, EventArgs.Empty);
        App.Until(() => Watched(server).Contains("bvp-support03"));
    }

    [Fact]
    public void UsageReportIsHeldForAnHourUnlessForced()
    {
        using var server = new Server();
        App.Fresh();
        var school = server.School();
        school.Save();
        Videos.Watched("bvp-support03");
        // The first report goes out at once and empties the local list.
        Videos.ReportUsageAsync(school, false).Wait();
        Assert.Equal(new[] { "bvp-support03" }, Watched(server));
        Assert.Equal("[]", Settings.Get("videos_watched"));

        Videos.Watched("bvp-horsligne02");
        // A second report within the hour is held, so the server still has one id; forcing the
        // report sends the new one.
        Videos.ReportUsageAsync(school, false).Wait();
        Assert.Single(Watched(server));
        Videos.ReportUsageAsync(school, true).Wait();
        Assert.Equal(new[] { "bvp-support03", "bvp-horsligne02" }, Watched(server));
        Assert.Equal("[]", Settings.Get("videos_watched"));
    }
}
