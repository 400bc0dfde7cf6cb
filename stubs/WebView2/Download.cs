// Stand-in for the WebView2 control: a download. The file is really fetched with the
// environment's cookies: the response headers come first (for the file name and size), then
// DownloadStarting is raised, then, unless cancelled, the body is written to ResultFilePath with
// BytesReceivedChanged and a final StateChanged (Completed, or Interrupted with a reason).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Unlike WebView2's download operation, this stub has no Cancel, Pause or ResultFilePath, no
    /// EstimatedEndTime or its change event, and no MimeType or ContentDisposition.
    /// </summary>
    public class CoreWebView2DownloadOperation
    {
        readonly CoreWebView2 view;
        readonly CoreWebView2Environment env;
        string path;

        CoreWebView2DownloadOperation(CoreWebView2 view, CoreWebView2Environment env, string uri)
        {
            this.view = view;
            this.env = env;
            Uri = uri;
        }

        // State, progress and reason change on the UI thread only, right before their event.
        public string Uri { get; }
        public long BytesReceived { get; private set; }
        public ulong? TotalBytesToReceive { get; private set; }
        public CoreWebView2DownloadState State { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public bool CanResume => State == CoreWebView2DownloadState.Interrupted && InterruptReason.ToString().StartsWith("Network");

        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;

        // Fetches again from the start into the same file.
        public void Resume()
        {
            if (!CanResume) return;
            State = CoreWebView2DownloadState.InProgress;
            InterruptReason = CoreWebView2DownloadInterruptReason.None;
            StateChanged?.Invoke(this, null);
            Task.Run(() => Fetch(false));
        }

        internal static void Begin(CoreWebView2 view, CoreWebView2Environment env, string uri)
        {
            var op = new CoreWebView2DownloadOperation(view, env, uri);
            Task.Run(() => op.Fetch(true));
        }

        async Task Fetch(bool first)
        {
            HttpClient http = env.Client();
            HttpResponseMessage response = null;
            try
            {
                Exception failed = null;
                try { response = await http.SendAsync(env.Request(Uri, view.Settings.UserAgent), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false); }
                catch (Exception x) { failed = x; }

                if (first)
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    var starting = new CoreWebView2DownloadStartingEventArgs(this, Path.Combine(folder, FileName(response)));
                    bool raised = await view.OnUi(() => view.RaiseDownloadStarting(starting)).ConfigureAwait(false);
                    if (!raised) return;
                    if (starting.Cancel)
                    {
                        view.Post(() => { State = CoreWebView2DownloadState.Interrupted; InterruptReason = CoreWebView2DownloadInterruptReason.UserCanceled; });
                        return;
                    }
                    path = starting.ResultFilePath;
                }

                if (failed != null) { End(NetworkReason(failed)); return; }
                if (!response.IsSuccessStatusCode) { End(ServerReason(response.StatusCode)); return; }
                long? length = response.Content.Headers.ContentLength;
                view.Post(() => { BytesReceived = 0; TotalBytesToReceive = (ulong?)length; });

                Stream body;
                try { body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false); }
                catch (Exception x) { End(NetworkReason(x)); return; }
                Stream file;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    file = File.Create(path);
                }
                catch (Exception x) { End(FileReason(x)); return; }

                long total = 0;
                using (body)
                using (file)
                {
                    var buffer = new byte[65536];
                    DateTime told = DateTime.MinValue;
                    while (true)
                    {
                        int n;
                        try { n = await body.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false); }
                        catch (Exception x) { End(NetworkReason(x)); return; }
                        if (n == 0) break;
                        try { file.Write(buffer, 0, n); }
                        catch (Exception x) { End(FileReason(x)); return; }
                        total += n;
                        // At most ten progress events a second.
                        if ((DateTime.UtcNow - told).TotalMilliseconds >= 100)
                        {
                            told = DateTime.UtcNow;
                            Progress(total);
                        }
                    }
                    Progress(total);
                }
                if (length.HasValue && total != length.Value) { End(CoreWebView2DownloadInterruptReason.ServerContentLengthMismatch); return; }
                End(CoreWebView2DownloadInterruptReason.None);
            }
            finally
            {
                response?.Dispose();
                http.Dispose();
            }
        }

        void Progress(long bytes) => view.Post(() => { BytesReceived = bytes; BytesReceivedChanged?.Invoke(this, null); });

        // None means completed.
        void End(CoreWebView2DownloadInterruptReason reason) => view.Post(() =>
        {
            State = reason == CoreWebView2DownloadInterruptReason.None ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted;
            InterruptReason = reason;
            StateChanged?.Invoke(this, null);
        });

        // The name the server gives (Content-Disposition), else the last part of the address.
        string FileName(HttpResponseMessage response)
        {
            var disposition = response?.Content.Headers.ContentDisposition;
            string name = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
            if (string.IsNullOrEmpty(name) && System.Uri.TryCreate(Uri, UriKind.Absolute, out Uri u))
                name = System.Uri.UnescapeDataString(u.Segments.LastOrDefault() ?? "").Trim('/');
            if (!string.IsNullOrEmpty(name)) name = Path.GetFileName(name);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name?.Replace(c, '_');
            return string.IsNullOrEmpty(name) ? "download" : name;
        }

        static CoreWebView2DownloadInterruptReason NetworkReason(Exception x)
        {
            for (Exception e = x; e != null; e = e.InnerException)
                if (e is TaskCanceledException || (e is WebException w && w.Status == WebExceptionStatus.Timeout))
                    return CoreWebView2DownloadInterruptReason.NetworkTimeout;
            return CoreWebView2DownloadInterruptReason.NetworkFailed;
        }

        static CoreWebView2DownloadInterruptReason ServerReason(HttpStatusCode status)
        {
            switch (status)
            {
                case HttpStatusCode.Unauthorized: case HttpStatusCode.ProxyAuthenticationRequired: return CoreWebView2DownloadInterruptReason.ServerUnauthorized;
                case HttpStatusCode.Forbidden: return CoreWebView2DownloadInterruptReason.ServerForbidden;
                case HttpStatusCode.NotFound: case HttpStatusCode.Gone: return CoreWebView2DownloadInterruptReason.ServerBadContent;
                default: return CoreWebView2DownloadInterruptReason.ServerFailed;
            }
        }

        static CoreWebView2DownloadInterruptReason FileReason(Exception x) =>
            x is UnauthorizedAccessException ? CoreWebView2DownloadInterruptReason.FileAccessDenied
            : x is PathTooLongException ? CoreWebView2DownloadInterruptReason.FileNameTooLong
            : CoreWebView2DownloadInterruptReason.FileFailed;
    }
}
