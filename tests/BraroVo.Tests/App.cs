using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroVo.Tests;

// The program's own MainForm on one UI thread (Windows Forms under Xvfb), the WebView2 stand-in
// playing the pages, and a fresh data folder for each test.
public sealed partial class App : IDisposable
{
    public const string Shell = "https://app.brarovo/shell.html";
    static Control ui;
    public MainForm Form;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    readonly List<string> seen = new List<string>();

    // Not a static constructor: the UI thread reads `ui`, which would wait for that constructor.
    static void EnsureUi()
    {
        if (ui != null) return;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
    }

    static Control Ui() { lock (typeof(App)) EnsureUi(); return ui; }
    public static void OnUi(Action a) { Ui().Invoke(a); }
    public static T OnUi<T>(Func<T> f) { return (T)Ui().Invoke(f); }

    /// <summary>Empties the program's data and the statics that cache it.</summary>
    public static void Fresh()
    {
        var dir = Path.Combine(Path.GetTempPath(), "brarovo-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        LocalStore.CloseCurrent();
        Static(typeof(Settings), "data", null);
        Static(typeof(LockService), "failed", 0);
        Static(typeof(LockService), "lockoutUntil", DateTime.MinValue);
        NetMonitor.Last = new NetReport();
        SyncEngine.Last = new SyncProgress();
        Updater.Ready = null;
    }

    public static void Static(Type t, string name, object value)
    {
        t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
    }

    /// <summary>Starts the window; the data set up before (school, session) is what it finds.</summary>
    public App(bool fresh = true)
    {
        if (fresh) Fresh();
        StandIn.Output += OnLine;
        OnUi(() => { Form = new MainForm(); Form.Show(); });
        Next(l => l.StartsWith("webview2 navigate " + Shell));
    }

    void OnLine(string l) { lines.Add(l); }

    /// <summary>The page's own message to the program.</summary>
    public void Page(string json, string page = Shell) { StandIn.Input(page + " " + json); }

    /// <summary>The next output line that matches, within the time given.</summary>
    public string Next(Func<string, bool> match, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (lines.TryTake(out var l, 200))
            {
                seen.Add(l);
                if (match(l)) return l;
            }
        }
        throw new TimeoutException("nothing matched; seen:\n" + string.Join("\n", seen.Skip(Math.Max(0, seen.Count - 30))));
    }

    /// <summary>The next message of that type posted to the overlay page.</summary>
    public Dictionary<string, object> Post(string type, Func<Dictionary<string, object>, bool> match = null, int seconds = 20)
    {
        Dictionary<string, object> found = null;
        Next(l =>
        {
            if (!l.StartsWith("webview2 post " + Shell + " ")) return false;
            var d = Json.Read(l.Substring(("webview2 post " + Shell + " ").Length));
            if (Json.Str(d, "type") != type || (match != null && !match(d))) return false;
            found = d;
            return true;
        }, seconds);
        return found;
    }

    /// <summary>The next view the overlay is asked to show, by name.</summary>
    public Dictionary<string, object> View(string name, int seconds = 20)
    {
        return Post("view", d => Json.Str(d, "view") == name, seconds);
    }

    /// <summary>The next navigation of that address (a prefix) that ends as said.</summary>
    public string Navigated(string prefix, string end = "ok", int seconds = 20)
    {
        return Next(l => l.StartsWith("webview2 navigate " + prefix) && l.EndsWith(" " + end), seconds);
    }

    /// <summary>Waits until the condition holds, checked on the UI thread (state no output line announces).</summary>
    public static void Until(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!OnUi(condition))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            Thread.Sleep(50);
        }
    }

    /// <summary>A private field of the window's toolbar (its status, notice, download text).</summary>
    public T Bar<T>(string name)
    {
        return OnUi(() => (T)typeof(Toolbar).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Field<Toolbar>("bar")));
    }

    public T Field<T>(string name)
    {
        return OnUi(() => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form));
    }

    public object Call(string method, params object[] args)
    {
        return OnUi(() => typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, args));
    }

    public void Dispose()
    {
        StandIn.Output -= OnLine;
        // Disposing a form stops none of its timers: a closed window's network checks would
        // mark the next test's network as down.
        OnUi(() =>
        {
            foreach (var f in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer)))
                ((System.Windows.Forms.Timer)f.GetValue(Form)).Stop();
            Form.Dispose();
        });
    }
}
