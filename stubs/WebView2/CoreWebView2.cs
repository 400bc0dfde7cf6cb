// Stand-in for the WebView2 control: CoreWebView2, the browser part of one view. It has no
// rendering or script engine. Navigate really loads the address (a mapped virtual-host file, an
// http(s) page through HttpClient with the environment's cookies, or about:blank), keeps a
// back/forward list and raises the navigation events; what pages would send comes from StandIn.
// Every event is raised on the UI thread through the owning control's BeginInvoke.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        readonly Control control;
        readonly CoreWebView2Environment env;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        readonly List<string> history = new List<string>();
        int current = -1;       // index of the shown entry in history
        int navigation;         // id of the latest navigation that was not cancelled
        volatile bool closed;

        internal CoreWebView2(Control control, CoreWebView2Environment env)
        {
            this.control = control;
            this.env = env;
            Settings = new CoreWebView2Settings();
            CookieManager = new CoreWebView2CookieManager(env);
            Profile = new CoreWebView2Profile(env);
            StandIn.Add(this);
        }

        public CoreWebView2Settings Settings { get; }
        public CoreWebView2CookieManager CookieManager { get; }
        public CoreWebView2Profile Profile { get; }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "about:blank";
        public bool CanGoBack => current > 0;
        public bool CanGoForward => current < history.Count - 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning disable CS0067 // never raised here: no browser process, permission prompt, menu or window.close
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<object> WindowCloseRequested;
#pragma warning restore CS0067

        // ── Navigation ──────────────────────────────────────────────

        const int NewEntry = -1, SameEntry = -2;

        public void Navigate(string uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            Start(uri, NewEntry);
        }

        public void Reload() => Start(Source, SameEntry);

        public void GoBack() { if (CanGoBack) Start(history[current - 1], current - 1); }

        public void GoForward() { if (CanGoForward) Start(history[current + 1], current + 1); }

        // NavigationStarting is raised later on the UI thread, never inside the caller's call.
        void Start(string uri, int entry)
        {
            Post(() =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { StandIn.Write("webview2 navigate " + uri + " cancelled"); return; }
                int id = ++navigation;
                string userAgent = Settings.UserAgent;
                string file = MappedFile(uri);
                Task.Run(async () =>
                {
                    Page page = await Load(uri, file, userAgent);
                    Post(() => Commit(uri, id, entry, page));
                });
            });
        }

        sealed class Page
        {
            public string Source, Title;
            public bool Ok;
            public CoreWebView2WebErrorStatus Error;
        }

        async Task<Page> Load(string uri, string file, string userAgent)
        {
            var page = new Page { Source = uri, Title = uri };
            try
            {
                // Only mapped hosts, http(s) and about:blank load here; any other scheme, such as
                // file: or data:, ends as a failed navigation, while WebView2 loads those
                // addresses.
                var u = new Uri(uri);
                if (file != null)
                {
                    page.Ok = file.Length > 0 && File.Exists(file);
                    if (page.Ok) page.Title = TitleOf(File.ReadAllText(file)) ?? uri;
                }
                else if (u.Scheme == "http" || u.Scheme == "https")
                {
                    using (var http = env.Client())
                    using (var request = env.Request(uri, userAgent))
                    using (var response = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Uri final = response.RequestMessage?.RequestUri;
                        if (final != null && !final.Equals(u)) page.Source = final.AbsoluteUri;
                        page.Title = TitleOf(body) ?? page.Source;
                        page.Ok = true;   // a response came, whatever its status code
                    }
                }
                else page.Ok = uri == "about:blank";
            }
            catch (Exception x) { page.Error = ErrorOf(x); }
            return page;
        }

        // On the UI thread, once the content is in (or the attempt failed).
        void Commit(string uri, int id, int entry, Page page)
        {
            if (id != navigation)
            {
                // A later navigation replaced this one before it finished.
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                StandIn.Write("webview2 navigate " + uri + " cancelled");
                return;
            }
            Source = page.Source;
            if (entry >= 0 && entry < history.Count) current = entry;
            else if (entry == SameEntry && current >= 0) history[current] = Source;
            else
            {
                history.RemoveRange(current + 1, history.Count - current - 1);
                history.Add(Source);
                current = history.Count - 1;
            }
            control.Invalidate();
            if (page.Ok)
            {
                ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
                DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());
                WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs());
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(page.Ok, page.Error));
            if (page.Title != DocumentTitle)
            {
                DocumentTitle = page.Title;
                DocumentTitleChanged?.Invoke(this, null);
            }
            HistoryChanged?.Invoke(this, null);
            StandIn.Write("webview2 navigate " + uri + (page.Ok ? " ok" : " failed"));
        }

        // The file behind a virtual-host address, or null when the host is not mapped.
        string MappedFile(string uri)
        {
            var u = new Uri(uri);
            if ((u.Scheme != "https" && u.Scheme != "http") || !folders.TryGetValue(u.Host, out string folder)) return null;
            string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
            // A path climbing out of the folder finds nothing ("").
            return path.StartsWith(folder, StringComparison.Ordinal) ? path : "";
        }

        static string TitleOf(string html)
        {
            Match m = Regex.Match(html ?? "", @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
        }

        static CoreWebView2WebErrorStatus ErrorOf(Exception x)
        {
            for (Exception e = x; e != null; e = e.InnerException)
            {
                if (e is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
                if (e is AuthenticationException) return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                if (e is SocketException s)
                    switch (s.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.HostNotFound: case SocketError.NoData: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                        case SocketError.ConnectionReset: return CoreWebView2WebErrorStatus.ConnectionReset;
                        case SocketError.ConnectionAborted: return CoreWebView2WebErrorStatus.ConnectionAborted;
                        case SocketError.NetworkUnreachable: case SocketError.HostUnreachable: return CoreWebView2WebErrorStatus.ServerUnreachable;
                    }
                if (e is WebException w)
                    switch (w.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                        case WebExceptionStatus.TrustFailure: case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                        case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.ReceiveFailure: return CoreWebView2WebErrorStatus.ConnectionAborted;
                        case WebExceptionStatus.ServerProtocolViolation: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                    }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            string folder = Path.GetFullPath(folderPath);
            // The accessKind argument is ignored in this stub. WebView2 uses it to decide whether
            // pages from other origins may reach the mapped folder's files.
            folders[hostName] = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
        }

        // ── Scripts and messages (no script engine) ─────────────────

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>
        /// The script is only stored under a new id and never runs, since there is no script
        /// engine. WebView2 runs it in every new document before that document's own scripts.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id = (scripts.Count + 1).ToString(CultureInfo.InvariantCulture);
            scripts[id] = javaScript;
            return Task.FromResult(id);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            // JSON allows line breaks only as white space, so one line says the same.
            string json = (webMessageAsJson ?? "").Replace("\r", " ").Replace("\n", " ");
            // Nothing reaches a page in this stub; the message is only written to StandIn.
            // WebView2 delivers it to the page's message event listeners.
            StandIn.Write("webview2 post " + Source + " " + json);
        }

        // From StandIn: a message the page at this address sends.
        internal void Deliver(string prefix, string json)
        {
            Post(() =>
            {
                if (Source.StartsWith(prefix, StringComparison.Ordinal))
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
            });
        }

        // From StandIn: the page asks for a new window on this address.
        internal void RequestNewWindow(string uri)
        {
            Post(() =>
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
                NewWindowRequested?.Invoke(this, e);
                // If no handler supplies NewWindow, nothing opens in this stub. WebView2 opens the
                // address in a new popup window of its own unless a handler sets Handled.
                e.Done.ContinueWith(_ => e.NewWindow?.Navigate(uri));
            });
        }

        // From StandIn: a link on this page starts a download.
        internal void Download(string uri) => CoreWebView2DownloadOperation.Begin(this, env, uri);

        internal void RaiseDownloadStarting(CoreWebView2DownloadStartingEventArgs e) => DownloadStarting?.Invoke(this, e);

        // ── Printing (reported, not printed) ────────────────────────

        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind)
        {
            // No dialog is shown in this stub; the call is only written to StandIn. WebView2 opens
            // the browser's or the system's print dialog.
            StandIn.Write("webview2 print " + Source + " dialog " + printDialogKind);
        }

        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            var inv = CultureInfo.InvariantCulture;
            StandIn.Write("webview2 print " + Source + " copies=" + printSettings.Copies.ToString(inv)
                + " page=" + printSettings.PageWidth.ToString("0.##", inv) + "x" + printSettings.PageHeight.ToString("0.##", inv) + "in"
                + " printer=" + printSettings.PrinterName);
            // This always reports Succeeded, and it throws when printSettings is null. WebView2
            // prints with default settings when given null, and can report a failure such as an
            // unavailable printer.
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        // ── The UI thread ───────────────────────────────────────────

        // Runs the action on the control's UI thread later.
        internal void Post(Action action) => OnUi(action);

        // Runs the action on the UI thread and completes after it; false when the view is gone.
        // A handler's exception still reaches the message loop, as a handler's would.
        internal Task<bool> OnUi(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                if (closed) done.TrySetResult(false);
                else control.BeginInvoke(new MethodInvoker(() =>
                {
                    if (closed) { done.TrySetResult(false); return; }
                    try { action(); done.TrySetResult(true); }
                    catch (Exception x) { done.TrySetException(x); throw; }
                }));
            }
            catch (InvalidOperationException) { done.TrySetResult(false); }   // handle gone or disposed
            return done.Task;
        }

        internal void Close()
        {
            closed = true;
            StandIn.Remove(this);
        }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public string UserAgent { get; set; } = CoreWebView2Environment.DefaultUserAgent;
    }
}
