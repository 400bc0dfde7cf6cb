using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraroVo
{
    /// <summary>A newer version announced by the school's API, and its package once fetched.</summary>
    public class UpdateInfo
    {
        public string Version = "";
        public string Notes = "";
        public bool Mandatory;
        public string Url = "";
        public string Sha256 = "";
        /// <summary>The downloaded package, checked against Sha256.</summary>
        public string File = "";
    }

    /// <summary>Mises à jour : recherche, téléchargement contrôlé, installation.</summary>
    public static class Updater
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        static int checking;

        /// <summary>The downloaded and checked update, or null.</summary>
        public static UpdateInfo Ready;
        /// <summary>Raised once an update is downloaded and checked.</summary>
        public static event Action<UpdateInfo> ReadyChanged;

        /// <summary>The update service is installed, so the update installs without the user.</summary>
        public static bool Silent
        {
            get
            {
                try { return ServiceController.GetServices().Any(s => s.ServiceName == "BraroVoProUpdate"); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Asks the school's API for a newer version, downloads its package into Paths.Updates
        /// and keeps it only when its SHA-256 matches. Overlapping calls are skipped.
        /// </summary>
        public static async Task CheckAsync(School school)
        {
            if (!school.IsSet || Interlocked.Exchange(ref checking, 1) == 1) return;
            try
            {
                var j = Json.Read(await Http.GetStringAsync(school.ApiBase + "/app/desktop_update.php"));
                var u = new UpdateInfo
                {
                    Version = Json.Str(j, "version"), Notes = Json.Str(j, "notes"), Mandatory = Json.Bool(j, "mandatory"),
                    Url = Json.Str(j, "url"), Sha256 = Json.Str(j, "sha256").ToLowerInvariant()
                };
                if (!System.Version.TryParse(u.Version, out var offered) || offered <= new Version(Config.Version)
                    || !u.Url.StartsWith("http") || u.Sha256.Length != 64) return;
                if (Ready != null && Ready.Version == u.Version) return;
                u.File = Path.Combine(Paths.Updates, "BraroVoPro-" + offered + ".msi");
                if (!File.Exists(u.File) || Hash.Sha256File(u.File) != u.Sha256)
                {
                    string part = u.File + ".part";
                    using (var net = await Http.GetStreamAsync(u.Url))
                    using (var disk = File.Create(part))
                        await net.CopyToAsync(disk);
                    if (Hash.Sha256File(part) != u.Sha256)
                    {
                        File.Delete(part);
                        Probe.Info("update_rejected", new Dictionary<string, object> { { "version", u.Version } });
                        return;
                    }
                    if (File.Exists(u.File)) File.Delete(u.File);
                    File.Move(part, u.File);
                }
                Ready = u;
                Probe.Info("update_ready", new Dictionary<string, object> { { "version", u.Version } });
                ReadyChanged?.Invoke(u);
            }
            catch (Exception ex) { Probe.Log("update: " + ex.Message); }
            finally { Interlocked.Exchange(ref checking, 0); }
        }

        /// <summary>
        /// Hands the package to the update service, or else starts msiexec. Returns null when the
        /// installation has started, or the reason it could not.
        /// </summary>
        public static string Install(bool relaunch)
        {
            var u = Ready;
            if (u == null) return "Aucune mise à jour prête.";
            if (Silent)
            {
                string refused = UpdateChannel.Request(u.File, u.Sha256, relaunch);
                if (refused == null) { Probe.Info("update_install", new Dictionary<string, object> { { "mode", "service" } }); return null; }
                Probe.Log("update service: " + refused);
            }
            try
            {
                Process.Start(new ProcessStartInfo("msiexec.exe", "/i \"" + u.File + "\" /passive /norestart") { UseShellExecute = true });
                Probe.Info("update_install", new Dictionary<string, object> { { "mode", "msiexec" } });
                return null;
            }
            catch (Exception ex) { return "Installation impossible : " + ex.Message; }
        }
    }

    /// <summary>Client side of the update service's pipe, and the folder both share.</summary>
    public static class UpdateChannel
    {
        public const string PipeName = "BraroVoPro.Update.v1";

        public static string SharedDir
        {
            get
            {
                var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraroVoPro", "Updates");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>One JSON line {msi, sha256, relaunch} out, {ok, error} back. Returns null when accepted.</summary>
        public static string Request(string msi, string sha256, bool relaunch)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(3000);
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    var reader = new StreamReader(pipe, Encoding.UTF8);
                    writer.WriteLine(Json.Write(new Dictionary<string, object> { { "msi", msi }, { "sha256", sha256 }, { "relaunch", relaunch } }));
                    var answer = Json.Read(reader.ReadLine() ?? "");
                    if (Json.Bool(answer, "ok")) return null;
                    return Json.Str(answer, "error") != "" ? Json.Str(answer, "error") : "le service n'a pas répondu";
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    /// <summary>
    /// Thumbprints of signing certificates trusted for update packages even without a trusted
    /// root. None is pinned: packages need a valid Authenticode signature from the publisher.
    /// </summary>
    public static class SigningPins
    {
        public static readonly string[] Thumbprints = new string[0];
    }
}
