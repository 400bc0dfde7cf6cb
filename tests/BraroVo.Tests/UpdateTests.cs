/*
 * Checks the desktop update flow: the school's update feed is polled, the package is downloaded,
 * its SHA-256 is verified against the feed, and the update is then offered or refused. The first
 * two tests run the app against a school server and read its update notice and admin state. The
 * third serves a hand-made feed from an HttpListener whose hash does not match the package. An
 * update that downloads and passes its check appears on the page and in the toolbar, but
 * installing it fails on a test machine and the window must stay open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class UpdateTests
{
    static readonly HttpClient Http = new HttpClient();

    [Fact]
    public void UpdateIsFetchedCheckedAndOfferedButCannotInstallHere()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("eleve.mavinga", "Eleve2026");
        using var app = new App(fresh: false);
        app.Call("OnUpdateTick", null, EventArgs.Empty);
        // The update tick polls the feed and downloads the package before the page receives its
        // notice.
        var notice = app.Post("update");
        var feed = server.Admin("/ecole-demo/api/v1/app/desktop_update.php");
        // The notice must echo the feed's version and notes and must not be silent.
        Assert.Equal(("3.2.0", Json.Str(feed, "notes"), false), (Json.Str(notice, "version"), Json.Str(notice, "notes"), Json.Bool(notice, "silent")));
        // The MSI saved in the updates folder hashes to the value the feed announced.
        Assert.Equal(Json.Str(feed, "sha256"), Hash.Sha256File(Path.Combine(Paths.Updates, "BraroVoPro-3.2.0.msi")));
        Assert.Equal("3.2.0", app.Bar<UpdateInfo>("update").Version);

        app.Page("{\"cmd\":\"install-update\"}");
        // Installing cannot succeed on the test machine, so the failure shows as a toast and the
        // form stays open.
        App.Until(() => app.Bar<string>("toast").StartsWith("Installation impossible : "));
        Assert.False(App.OnUi(() => app.Form.IsDisposed));
    }

    [Fact]
    public void MandatoryUpdateWhileLockedIsTriedWhileAway()
    {
        // SCHOOL_SERVER holds the path of the school server assembly, and its folder also holds
        // the demo school.json.
        string dll = Environment.GetEnvironmentVariable("SCHOOL_SERVER");
        string dir = Path.Combine(Path.GetTempPath(), "school-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string data = Path.Combine(dir, "school.json");
        string json = File.ReadAllText(Path.Combine(Path.GetDirectoryName(dll), "school.json"));
        // Writes a private copy of the data with the update made mandatory, which leaves the
        // shared file untouched.
        File.WriteAllText(data, json.Replace("\"mandatory\": false", "\"mandatory\": true"));
        // Port 0 lets the server pick a free port, and it prints the address it listens on as its
        // first output line.
        using var server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 0 --data \"" + data + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            string url = server.StandardOutput.ReadLine().Substring("listening ".Length).Trim();
            App.Fresh();
            var school = new School { Id = "101", Name = "Institut Démo", Url = url + "/ecole-demo" };
            school.Save();
            Assert.True(Auth.Login(school, "eleve.mavinga", "Eleve2026").Result.Ok);
            // A PIN is set before the app starts, so the mandatory update arrives while the app is
            // locked.
            LockService.SetPin(App.Pin);
            using var app = new App(fresh: false);
            app.Call("OnUpdateTick", null, EventArgs.Empty);
            Assert.Equal("3.2.0", Json.Str(app.Post("update"), "version"));
            // The empty UI call waits until work already queued on the UI thread has run; the
            // probe queue is then flushed so the event reaches the server.
            App.OnUi(() => { });
            Probe.FlushAsync().Wait();
            var events = (Dictionary<string, object>)Json.Read(Http.GetStringAsync(url + "/admin/state").Result)["events"];
            Assert.Equal(1, Convert.ToInt32(events["update_while_locked"]));
            Assert.False(App.OnUi(() => app.Form.IsDisposed));
        }
        finally
        {
            // Kill and delete run even when an assertion fails, so no server process or temp
            // folder outlives the test.
            server.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PackageWhoseHashDiffersIsRefused()
    {
        App.Fresh();
        // Finds a free port by binding port 0 and releasing it, then gives that port to
        // HttpListener, which needs a fixed prefix.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string root = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        string version = "3.9.0";
        int fetched = 0;
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("paquet");
                    // The feed announces the hash of a different text, so any downloaded package
                    // fails its check; every other path serves the package and counts one
                    // download.
                    if (ctx.Request.Url.AbsolutePath.EndsWith("/desktop_update.php"))
                    {
                        string other = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("autre"))).Replace("-", "").ToLowerInvariant();
                        body = Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object>
                            { { "version", version }, { "url", root + "paquet.msi" }, { "sha256", other } }));
                    }
                    else Interlocked.Increment(ref fetched);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();

        var school = new School { Url = root + "ecole" };
        Updater.CheckAsync(school).Wait();
        // The package is rejected: nothing is ready, it was downloaded once, no file is left in
        // the updates folder and an update_rejected event waits in the outbox.
        Assert.Null(Updater.Ready);
        Assert.Equal(1, fetched);
        Assert.Empty(Directory.GetFiles(Paths.Updates));
        Assert.Contains("update_rejected", Directory.GetFiles(Paths.Outbox).Select(f => Json.Str(Json.Read(File.ReadAllText(f)), "name")));

        // With 3.1.0 announced, the check fetches no package, so the counter stays at 1.
        version = "3.1.0";
        Updater.CheckAsync(school).Wait();
        Assert.Equal(1, fetched);
        Assert.Null(Updater.Ready);
    }
}
