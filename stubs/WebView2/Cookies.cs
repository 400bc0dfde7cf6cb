// Stand-in for the WebView2 control: the cookie manager and the profile, both working on the
// environment's cookie jar (System.Net.CookieContainer), which its fetches also use.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2CookieManager
    {
        readonly CoreWebView2Environment env;

        internal CoreWebView2CookieManager(CoreWebView2Environment env) { this.env = env; }

        // The cookies the jar would send to this address (an absolute address is required here).
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var list = new List<CoreWebView2Cookie>();
            foreach (Cookie c in env.Cookies.GetCookies(new Uri(uri))) list.Add(new CoreWebView2Cookie(c));
            return Task.FromResult(list);
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            Cookie c = cookie.Inner;
            var at = new Uri((c.Secure ? "https://" : "http://") + c.Domain.TrimStart('.') + (string.IsNullOrEmpty(c.Path) ? "/" : c.Path));
            env.Cookies.Add(at, c);
        }
    }

    public class CoreWebView2Cookie
    {
        internal readonly Cookie Inner;

        internal CoreWebView2Cookie(Cookie inner) { Inner = inner; }

        // A cookie without an expiry date lives as long as the browser session.
        public bool IsSession => Inner.Expires == DateTime.MinValue;

        public DateTime Expires
        {
            get => Inner.Expires;
            set => Inner.Expires = value;
        }
    }

    public class CoreWebView2Profile
    {
        readonly CoreWebView2Environment env;

        internal CoreWebView2Profile(CoreWebView2Environment env) { this.env = env; }

        // Only cookies are kept here, so only kinds that include cookies change anything.
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            const CoreWebView2BrowsingDataKinds withCookies = CoreWebView2BrowsingDataKinds.Cookies
                | CoreWebView2BrowsingDataKinds.AllSite | CoreWebView2BrowsingDataKinds.AllProfile;
            if ((dataKinds & withCookies) != 0) env.Cookies = new CookieContainer();
            return Task.CompletedTask;
        }
    }
}
