using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraroVo
{
    /// <summary>
    /// Journal local et télémétrie. Each line of the log is dated; each event waits as one file in
    /// Paths.Outbox until FlushAsync hands it to the school's API.
    /// </summary>
    public static class Probe
    {
        static readonly object LogGate = new object();
        static readonly SemaphoreSlim FlushGate = new SemaphoreSlim(1, 1);
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>Version of the web engine, set once it has started.</summary>
        public static string RuntimeVersion = "";

        public static void Log(string line)
        {
            try
            {
                lock (LogGate)
                    File.AppendAllText(Path.Combine(Paths.Logs, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>A step of the user's path, kept in the log to explain a later failure.</summary>
        public static void Crumb(string step) { Log("> " + step); }

        public static void Info(string name, Dictionary<string, object> data = null)
        {
            try
            {
                var e = new Dictionary<string, object>
                {
                    { "name", name }, { "at", DateTime.UtcNow.ToString("o") }, { "install_id", Settings.InstallId },
                    { "version", Config.Version }, { "data", data ?? new Dictionary<string, object>() }
                };
                // The tick count first keeps the files in the order the events happened.
                string file = DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
                File.WriteAllText(Path.Combine(Paths.Outbox, file), Json.Write(e));
            }
            catch (Exception ex) { Log("probe " + name + ": " + ex.Message); }
        }

        public static void Crash(Exception ex, string where, bool fatal = false)
        {
            Log((fatal ? "FATAL " : "error ") + where + ": " + ex);
            Info("crash", new Dictionary<string, object>
            {
                { "where", where }, { "fatal", fatal }, { "type", ex.GetType().Name }, { "message", ex.Message }
            });
        }

        public static void RendererFailure(string kind, string detail)
        {
            Log("renderer " + kind + " " + detail);
            Info("renderer_failure", new Dictionary<string, object> { { "kind", kind }, { "detail", detail }, { "runtime", RuntimeVersion } });
        }

        /// <summary>
        /// Posts the waiting events to the school's API and deletes those it accepted. Without a
        /// school, or when the server is unreachable, they wait for the next call.
        /// </summary>
        public static async Task FlushAsync()
        {
            var school = School.Load();
            if (!school.IsSet) return;
            await FlushGate.WaitAsync();
            try
            {
                var files = Directory.GetFiles(Paths.Outbox, "*.json").OrderBy(f => f).Take(200).ToList();
                if (files.Count == 0) return;
                var events = files.Select(f => (object)Json.Read(File.ReadAllText(f))).ToList();
                var body = Json.Write(new Dictionary<string, object> { { "events", events } });
                using (var r = await Http.PostAsync(school.ApiBase + "/app/probe.php", new StringContent(body, Encoding.UTF8, "application/json")))
                {
                    if (!r.IsSuccessStatusCode) return;
                    foreach (var f in files) try { File.Delete(f); } catch { }
                }
            }
            catch (Exception ex) { Log("probe flush: " + ex.Message); }
            finally { FlushGate.Release(); }
        }
    }
}
