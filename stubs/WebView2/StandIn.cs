// Stand-in for the Microsoft Edge WebView2 control (package Microsoft.Web.WebView2), used where
// that control cannot run (no Windows, no Edge runtime). It offers the same namespaces and the
// members the program calls, with the real signatures, and does for real what needs no browser
// engine: navigation with HttpClient, virtual-host folders, cookies, history, downloads.
//
// This file plays the page's own part, which a browser would: lines from standard input (or
// StandIn.Input) are what pages do, and StandIn.Output (and standard output) carries what the
// program tells pages, one line each:
//   in:  "<address prefix> <json>"  WebMessageReceived on every live view whose address starts
//                                   with the prefix
//        "download <url>"           DownloadStarting on the view showing that URL's host
//        "open <url>"               NewWindowRequested on the view showing that URL's host
//   out: "webview2 post <address> <json>", "webview2 navigate <uri> <ok|failed|cancelled>",
//        "webview2 print <address> dialog <kind>",
//        "webview2 print <address> copies=<n> page=<width>x<height>in printer=<name>"
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public static class StandIn
    {
        static readonly List<CoreWebView2> views = new List<CoreWebView2>();
        static readonly object writing = new object();
        static int reading;

        // Every line written to standard output, without its line break.
        public static event Action<string> Output;

        // One line, as it would come from standard input.
        public static void Input(string line)
        {
            line = (line ?? "").Trim();
            int space = line.IndexOf(' ');
            if (space <= 0) return;
            string head = line.Substring(0, space), rest = line.Substring(space + 1).Trim();
            if (head == "download") ShowingHost(rest)?.Download(rest);
            else if (head == "open") ShowingHost(rest)?.RequestNewWindow(rest);
            else foreach (CoreWebView2 view in Live()) view.Deliver(head, rest);
        }

        internal static void Write(string line)
        {
            lock (writing)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
            Output?.Invoke(line);
        }

        // Started once, with the first environment.
        internal static void StartReading()
        {
            if (Interlocked.Exchange(ref reading, 1) == 1) return;
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        try { Input(line); }
                        catch (Exception x) when (!(x is ThreadAbortException)) { Console.Error.WriteLine("webview2 stand-in: " + x.Message); }
                    }
                }
                catch (ThreadAbortException) { }   // Mono ends background threads this way at exit
                catch (Exception x) { Console.Error.WriteLine("webview2 stand-in: stdin: " + x.Message); }
            }) { IsBackground = true, Name = "WebView2 stand-in input" }.Start();
        }

        internal static void Add(CoreWebView2 view) { lock (views) views.Add(view); }
        internal static void Remove(CoreWebView2 view) { lock (views) views.Remove(view); }
        static CoreWebView2[] Live() { lock (views) return views.ToArray(); }

        // The newest view showing that host and port, else the newest showing that host.
        static CoreWebView2 ShowingHost(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri target)) return null;
            CoreWebView2 sameHost = null;
            CoreWebView2[] live = Live();
            for (int i = live.Length - 1; i >= 0; i--)
            {
                if (!Uri.TryCreate(live[i].Source, UriKind.Absolute, out Uri shown) || shown.IsFile) continue;
                if (!string.Equals(shown.Host, target.Host, StringComparison.OrdinalIgnoreCase)) continue;
                if (shown.Port == target.Port) return live[i];
                sameHost ??= live[i];
            }
            return sameHost;
        }
    }
}
