// Stand-in for the WebView2 control: the environment, its options and print settings. An
// environment holds the cookie jar its views share and makes the HttpClient they fetch with.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        const string Version = "0.0.0.0 (stand-in)";
        internal const string DefaultUserAgent =
            "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/0.0.0.0 Safari/537.36 Edg/0.0.0.0 WebView2StandIn";

        // Replaced, not emptied, when browsing data is cleared: a CoreWebView2 fetch made before
        // keeps the old jar.
        internal volatile CookieContainer Cookies = new CookieContainer();
        internal readonly string Language;

        CoreWebView2Environment(string language) { Language = language; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            StandIn.StartReading();
            return Task.FromResult(new CoreWebView2Environment(options?.Language));
        }

        public string BrowserVersionString => Version;

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();

        // A client on this environment's cookies, following redirects.
        internal HttpClient Client() =>
            new HttpClient(new HttpClientHandler { CookieContainer = Cookies, UseCookies = true, AllowAutoRedirect = true });

        internal HttpRequestMessage Request(string uri, string userAgent)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent ?? DefaultUserAgent);
            if (!string.IsNullOrEmpty(Language)) request.Headers.TryAddWithoutValidation("Accept-Language", Language);
            return request;
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string Language { get; set; }
    }

    // Never thrown by the stand-in: its "runtime" is always present.
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() { }
    }

    // Defaults as in the real package (sizes and margins in inches).
    public class CoreWebView2PrintSettings
    {
        internal CoreWebView2PrintSettings() { }
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; } = 1;
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
    }
}
