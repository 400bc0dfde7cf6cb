using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace BraroVo.Tests;

// Helpers of the support, videos, printing, downloads and updates tests.
public sealed partial class App
{
    public const string Pin = "2580";
    const string PostLine = "webview2 post " + Shell + " ";

    /// <summary>Signs in with a lock code, starts the window, unlocks it and waits for the school site.</summary>
    public static App OnSite(Server server)
    {
        Fresh();
        server.SignIn("eleve.mavinga", "Eleve2026", Pin);
        var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("lock");
        app.Page("{\"cmd\":\"unlock\",\"pin\":\"" + Pin + "\"}");
        app.Next(l => l.StartsWith("webview2 navigate " + server.SchoolUrl + "/auth/ticket.php") && l.EndsWith(" ok"), 30);
        return app;
    }

    /// <summary>The messages posted to the overlay page, in order, until enough have come.</summary>
    public List<Dictionary<string, object>> Posts(Func<List<Dictionary<string, object>>, bool> enough, int seconds = 30)
    {
        var got = new List<Dictionary<string, object>>();
        Next(l =>
        {
            if (!l.StartsWith(PostLine)) return false;
            got.Add(Json.Read(l.Substring(PostLine.Length)));
            return enough(got);
        }, seconds);
        return got;
    }

    /// <summary>
    /// Plays a download in the site; returns the program's done notice, with the toolbar's text
    /// read after each progress step the window handled.
    /// </summary>
    public Dictionary<string, object> Download(string url, List<string> toolbar)
    {
        var done = new BlockingCollection<Dictionary<string, object>>();
        Action<Dictionary<string, object>> finished = done.Add;
        Action<string, double, bool> progress = (name, frac, end) =>
        {
            if (!end) Form.BeginInvoke(new Action(() => toolbar.Add(Bar<string>("download"))));
        };
        Downloads.Finished += finished;
        Downloads.Progress += progress;
        try
        {
            StandIn.Input("download " + url);
            Assert.True(done.TryTake(out var notice, 30000), "no download notice");
            OnUi(() => { });
            return notice;
        }
        finally
        {
            Downloads.Finished -= finished;
            Downloads.Progress -= progress;
        }
    }

    /// <summary>The files of a folder with their write times.</summary>
    public static Dictionary<string, DateTime> Files(string dir, string pattern)
    {
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, pattern).ToDictionary(f => f, File.GetLastWriteTimeUtc)
            : new Dictionary<string, DateTime>();
    }

    /// <summary>A file of the folder that is new or rewritten since the snapshot (a print job ending in it).</summary>
    public static string Written(string dir, string pattern, Dictionary<string, DateTime> before, int seconds = 60)
    {
        string found = null;
        Until(() => (found = Files(dir, pattern).FirstOrDefault(f => !before.TryGetValue(f.Key, out var t) || t != f.Value).Key) != null, seconds);
        return found;
    }
}
