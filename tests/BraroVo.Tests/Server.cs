using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;

namespace BraroVo.Tests;

// The school server stand-in (stubs/SchoolServer), one process on loopback for each test that
// needs it, and the program's settings pointed at it.
public sealed class Server : IDisposable
{
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    readonly Process process;
    public readonly string Url;
    public string SchoolUrl => Url + "/ecole-demo";

    public Server()
    {
        string dll = Environment.GetEnvironmentVariable("SCHOOL_SERVER");
        if (string.IsNullOrEmpty(dll))
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            dll = Path.Combine(dir.FullName, "stubs", "SchoolServer", "bin", "Debug", "net10.0", "SchoolServer.dll");
        }
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 0")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string line = process.StandardOutput.ReadLine() ?? "";
        if (!line.StartsWith("listening ")) throw new InvalidOperationException("school server: " + line + process.StandardError.ReadToEnd());
        Url = line.Substring("listening ".Length).Trim();
        Environment.SetEnvironmentVariable("BRAROVO_DIRECTORY_URL", Url);
    }

    /// <summary>The school as the program saves it once chosen.</summary>
    public School School()
    {
        return new School { Id = "101", Name = "Institut Démo", City = "Kinshasa", Url = SchoolUrl };
    }

    /// <summary>Chooses the school and signs in through the program's own Auth, as the login page would.</summary>
    public void SignIn(string user, string pass, string pin = null)
    {
        var s = School();
        s.Save();
        var r = Auth.Login(s, user, pass).Result;
        if (!r.Ok) throw new InvalidOperationException("sign-in: " + r.Error);
        if (pin != null && LockService.SetPin(pin) != null) throw new InvalidOperationException("pin");
        // The X server has had no input since it started: a long run must not lock by itself.
        LockService.IdleMinutes = 60;
    }

    /// <summary>A call of the school's side (admin routes).</summary>
    public Dictionary<string, object> Admin(string path, object body = null)
    {
        var r = body == null ? Http.GetAsync(Url + path).Result
            : Http.PostAsync(Url + path, new StringContent(Json.Write(body), Encoding.UTF8, "application/json")).Result;
        return Json.Read(r.Content.ReadAsStringAsync().Result);
    }

    public void Dispose()
    {
        try { process.Kill(); } catch { }
        process.Dispose();
    }
}
