using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroVo
{
    /// <summary>Vidéos d'aide : la liste de l'école, et ce qui a été regardé.</summary>
    public static class Videos
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        static readonly object Gate = new object();

        static bool Within(string key, TimeSpan span)
        {
            return DateTime.TryParse(Settings.Get(key, ""), null, DateTimeStyles.RoundtripKind, out var at)
                && DateTime.UtcNow - at < span;
        }

        static List<Dictionary<string, object>> Read(string key)
        {
            return Json.ReadArray(Settings.Get(key, "[]")).OfType<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// The list is kept in Settings and fetched again when forced, when older than a day, or
        /// when empty. When the school cannot be reached the kept list is returned.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> LoadAsync(bool force)
        {
            var kept = Read("videos");
            var school = School.Load();
            if (!school.IsSet || (!force && kept.Count > 0 && Within("videos_at", TimeSpan.FromDays(1)))) return kept;
            try
            {
                var j = Json.Read(await Http.GetStringAsync(school.ApiBase + "/app/videos.php"));
                j.TryGetValue("videos", out var v);
                var list = (v as object[] ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
                Settings.Set("videos", Json.Write(list));
                Settings.Set("videos_at", DateTime.UtcNow.ToString("o"));
                return list;
            }
            catch (Exception ex) { Probe.Log("videos: " + ex.Message); return kept; }
        }

        /// <summary>Notes a watched video until the next report.</summary>
        public static void Watched(string id)
        {
            lock (Gate)
            {
                var list = Read("videos_watched");
                list.Add(new Dictionary<string, object> { { "id", id }, { "at", DateTime.UtcNow.ToString("o") } });
                Settings.Set("videos_watched", Json.Write(list));
            }
        }

        /// <summary>
        /// Sends what was watched to the school's API, at most once an hour unless forced. What
        /// the server accepted is removed; anything watched meanwhile stays for the next report.
        /// </summary>
        public static async Task ReportUsageAsync(School school, bool force)
        {
            var sent = Read("videos_watched");
            if (sent.Count == 0 || !school.IsSet || (!force && Within("videos_reported", TimeSpan.FromHours(1)))) return;
            try
            {
                var body = Json.Write(new Dictionary<string, object> { { "install_id", Settings.InstallId }, { "watched", sent } });
                using (var r = await Http.PostAsync(school.ApiBase + "/app/videos.php", new StringContent(body, Encoding.UTF8, "application/json")))
                    if (!r.IsSuccessStatusCode) return;
                Settings.Set("videos_reported", DateTime.UtcNow.ToString("o"));
                lock (Gate)
                {
                    var done = new HashSet<string>(sent.Select(x => Json.Str(x, "id") + "@" + Json.Str(x, "at")));
                    var left = Read("videos_watched");
                    left.RemoveAll(x => done.Contains(Json.Str(x, "id") + "@" + Json.Str(x, "at")));
                    Settings.Set("videos_watched", Json.Write(left));
                }
            }
            catch (Exception ex) { Probe.Log("videos report: " + ex.Message); }
        }
    }

    /// <summary>Fenêtre d'une vidéo d'aide.</summary>
    public class VideoForm : PopupForm
    {
        public VideoForm(CoreWebView2Environment env, Form owner, string id, string title) : base(env, owner)
        {
            Text = title + " — BraroVo Pro";
            Shown += async (_, _) =>
            {
                await Ready;
                if (Core == null) return;
                Core.Navigate("https://www.youtube-nocookie.com/embed/" + id + "?autoplay=1&rel=0");
                Videos.Watched(id);
            };
        }
    }
}
