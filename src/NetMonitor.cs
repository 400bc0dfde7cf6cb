/*
 * Measures connectivity by timing HTTP GETs to a public connectivity-test URL and, when a school
 * is set, to that school's API, run in parallel, then turns the two results into a NetState.
 * CheckAsync stores each report in Last and raises Changed only when the state differs from the
 * previous one; VerySlow, ServerDown and Offline transitions are also passed to
 * BraroVo.Probe.Info. A static flag stops cycles from overlapping. MeasureKbps and
 * RetryDelaySeconds are standalone helpers that share the same HttpClient.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BraroVo
{
    /// <summary>
    /// Internet vs server connectivity analysis.
    /// </summary>
    public static class NetMonitor
    {
        /// <summary>
        /// A probe that hangs throws once this 12-second timeout expires, and Probe's catch turns
        /// that into -1.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

        /// <summary>Raised whenever the connectivity state changes.</summary>
        public static event Action<NetReport> Changed;
        public static NetReport Last = new NetReport();
        static int running;

        /// <summary>Runs one analysis cycle (internet probe + school API probe). Overlapping calls are skipped.</summary>
        public static async Task<NetReport> CheckAsync(School school)
        {
            // Exchange returns the old value, so a caller arriving mid-cycle gets the previous
            // Last without probing.
            if (Interlocked.Exchange(ref running, 1) == 1) return Last;            // another cycle already in flight
            try
            {
                var r = new NetReport();
                var net = Probe("http://www.msftconnecttest.com/connecttest.txt");
                // Without a set school the server result is -1, which yields NoServer rather than
                // ServerDown below.
                var srv = school != null && school.IsSet ? Probe(school.ApiBase + "/app/branding.php") : Task.FromResult(-1L);
                await Task.WhenAll(net, srv).ConfigureAwait(false);
                r.InternetMs = net.Result; r.ServerMs = srv.Result;
                r.Internet = r.InternetMs >= 0; r.Server = r.ServerMs >= 0;
                // Once the server answers, latency alone decides the state, even if the internet
                // probe failed: 1200 ms is Slow and 3000 ms is VerySlow.
                if (!r.Internet && !r.Server) r.State = NetState.Offline;
                else if (!r.Server) r.State = school != null && school.IsSet ? NetState.ServerDown : NetState.NoServer;
                else if (r.ServerMs > 2500) r.State = NetState.VerySlow;
                else if (r.ServerMs > 900) r.State = NetState.Slow;
                else r.State = NetState.Good;

                // Compared before Last is overwritten, so only transitions raise Changed.
                bool changed = r.State != Last.State;
                Last = r;
                if (changed)
                {
                    // The local copy keeps a handler removed between the null check and the call
                    // from being invoked as null.
                    var h = Changed;
                    if (h != null) h(r);
                    if (r.State == NetState.VerySlow || r.State == NetState.ServerDown || r.State == NetState.Offline)
                        ReportState(r);
                }
                return r;
            }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        static void ReportState(NetReport r)
        {
            BraroVo.Probe.Info("network_state", new System.Collections.Generic.Dictionary<string, object> {
                { "state", r.State.ToString() }, { "internet_ms", r.InternetMs }, { "server_ms", r.ServerMs } });
        }

        /// <summary>GET the URL; returns round-trip milliseconds or -1 on any failure.</summary>
        static async Task<long> Probe(string url)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    sw.Stop();
                    // The timer stops once headers arrive, not after the body. Any status below
                    // 500, even 404, counts as reachable.
                    return (int)resp.StatusCode < 500 ? sw.ElapsedMilliseconds : -1;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Cheap bandwidth estimate: downloads the school logo once and reports KB/s (-1 if unknown).
        /// </summary>
        public static async Task<double> MeasureKbps(School school)
        {
            try
            {
                if (school == null || string.IsNullOrEmpty(school.LogoUrl)) return -1;
                var sw = Stopwatch.StartNew();
                // The ticks value makes each URL unique so caches are bypassed. It is added with &
                // when a query string already exists.
                var u = school.LogoUrl + (school.LogoUrl.Contains("?") ? "&" : "?") + "nc=" + DateTime.UtcNow.Ticks;
                var bytes = await Http.GetByteArrayAsync(u).ConfigureAwait(false);
                sw.Stop();
                if (sw.ElapsedMilliseconds <= 0) return -1;
                // For example, 50 KB in 250 ms gives 50 / 0.25 = 200.0 KB/s.
                return Math.Round((bytes.Length / 1024.0) / (sw.ElapsedMilliseconds / 1000.0), 1);
            }
            catch { return -1; }
        }

        /// <summary>Suggested retry delay (seconds) for exponential back-off after n failures.</summary>
        public static int RetryDelaySeconds(int attempt)
        {
            // Gives 3, 6 and 12 seconds, then stays at 20 from the third retry onward.
            if (attempt <= 0) return 3;
            if (attempt == 1) return 6;
            if (attempt == 2) return 12;
            return 20;
        }
    }
}
