using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroVo.Tests;

// Helpers of the school site, the offline page and the window's timers and toolbar.
public sealed partial class App
{
    public const string OfflinePage = "https://app.brarovo/offline.html";
    int rpcId;

    public CoreWebView2 Web => OnUi(() => Field<WebView2>("web").CoreWebView2);

    /// <summary>The school site through the program's own entry (what Continue runs once unlocked).</summary>
    public void OpenSite(string school)
    {
        Call("EnterSoftware", "");
        Navigated(school + "/auth/ticket.php");
    }

    /// <summary>The offline space opened from the page, once its first sync (no local copy yet) is done.</summary>
    public void OpenOfflineSpace()
    {
        Page("{\"cmd\":\"offline-open\"}");
        SyncDone();
        Until(() => Web.Source == OfflinePage);
    }

    /// <summary>
    /// The end of a sync pass. Progress posts read the pass's state when the window gets to them,
    /// so an earlier one may already say "done" while the pass still runs.
    /// </summary>
    public Dictionary<string, object> SyncDone(Func<Dictionary<string, object>, bool> match = null)
    {
        return Post("sync", d => Json.Str(d, "phase") == "done" && !Json.Bool(d, "running") && (match == null || match(d)));
    }

    /// <summary>The offline page's rpc and its reply.</summary>
    public Dictionary<string, object> Rpc(string method, object args = null, int seconds = 20)
    {
        string id = "t" + Interlocked.Increment(ref rpcId);
        Page(Json.Write(new Dictionary<string, object> { { "type", "rpc" }, { "id", id }, { "method", method }, { "args", args ?? new Dictionary<string, object>() } }), OfflinePage);
        return ToOffline("rpc", d => Json.Str(d, "id") == id, seconds);
    }

    /// <summary>The next message of that type posted to the offline page.</summary>
    public Dictionary<string, object> ToOffline(string type, Func<Dictionary<string, object>, bool> match = null, int seconds = 20)
    {
        Dictionary<string, object> found = null;
        Next(l =>
        {
            if (!l.StartsWith("webview2 post " + OfflinePage)) return false;
            var d = Json.Read(l.Substring(l.IndexOf(' ', ("webview2 post " + OfflinePage).Length) + 1));
            if (Json.Str(d, "type") != type || (match != null && !match(d))) return false;
            found = d;
            return true;
        }, seconds);
        return found;
    }

    /// <summary>One tick of a window timer, as its interval would give.</summary>
    public void Tick(string timer)
    {
        OnUi(() => typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Field<System.Windows.Forms.Timer>(timer), new object[] { EventArgs.Empty }));
    }

    public static Dictionary<string, object> Map(object o) => (Dictionary<string, object>)o;
}
