/*
 * Captures the look of the page shown in the WebView so it can be redrawn offline. CaptureScript
 * runs inside the page, collects stylesheet entries and a stripped copy of the body, and posts
 * them as a message. SaveAsync takes that message as a dictionary and fetches the sheets. It
 * inlines their imports, url() assets and the shell's images as data URIs, sanitizes the shell,
 * and stores one JSON blob plus a timestamp in LocalStore. Due decides when a new capture is
 * wanted and Stored hands the blob back. The static busy flag makes Due false and makes a second
 * SaveAsync return at once while a save is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net.Http;

namespace BraroVo {
    public static class ThemeCache {
        /// <summary>
        /// Meta key for the saved JSON; SaveAsync writes it and Stored reads it, while the
        /// timestamp lives separately under "theme_at".
        /// </summary>
        const string MetaKey = "theme";
        /// <summary>
        /// Acts only in a top-level window that has both a sidebar and a content wrapper. It picks
        /// portal or admin from the body class and takes as base the href prefix before that kind's
        /// layout stylesheet (the match must not start at index 0). It then fetches a fixed page
        /// list under that base to gather more sheets. From pages with a different shell it keeps
        /// only sheets inside the content scope and skips framework sheets. Duplicates are keyed by
        /// href without query, or by text length plus the first 200 characters. The body clone's
        /// content slot becomes an empty edu-offline-root, and the title and crumb are emptied.
        /// </summary>
        public const string CaptureScript = "(async function(){try{\n"
            + "if(window.top!==window)return;\n"
            + "var side=document.querySelector('.main-sidebar'),cw=document.querySelector('.content-wrapper');\n"
            + "if(!side||!cw)return;\n"
            + "var portal=document.body.classList.contains('staff-portal');\n"
            + "var kind=portal?'portal':'admin';\n"
            + "var links=[].slice.call(document.querySelectorAll('link[rel~=stylesheet][href]'));\n"
            + "var base='';links.some(function(l){var h=l.href,i=h.indexOf(portal?'portal_personnel/portal.css':'css/layout.css');if(i>0){base=h.slice(0,i);return true}return false});\n"
            + "if(!base)return;\n"
            + "var entries=[],seen={};\n"
            + "function add(e){var k=e.href?'h:'+e.href.split('?')[0]:'t:'+e.text.length+':'+e.text.slice(0,200);if(seen[k])return;seen[k]=1;entries.push(e)}\n"
            + "var FW=/bootstrap|adminlte|font-?awesome|fonts\\.googleapis|\\/css\\/layout\\.css|portal\\.css|staff-shell\\.css|discipline-ui|salaires-ui/i;\n"
            + "function harvest(doc,url,own,scope){var root=scope?doc.querySelector(scope):doc;if(!root)return;\n"
            + " [].slice.call(root.querySelectorAll('link[rel~=stylesheet][href],style')).forEach(function(n){\n"
            + "  if(n.tagName==='STYLE'){var t=n.textContent||'';if(t.trim()&&t.length<400000)add({text:t,base:url});return}\n"
            + "  var h=new URL(n.getAttribute('href'),url).href;if(!own&&FW.test(h))return;if(/^https?:/.test(h))add({href:h})})}\n"
            + "harvest(document,location.href,true,null);\n"
            + "var pages=portal?['portal_personnel/evaluations.php','portal_personnel/cahier.php']\n"
            + " :['comptabilite/interfaceEnregistrerPaiement.php','presence/interfaceAppelEleves.php','discipline/interfaceSignalerIncident.php','evaluations/interfaceevaluation.php'];\n"
            + "for(var i=0;i<pages.length;i++){try{var r=await fetch(base+pages[i],{credentials:'same-origin',cache:'no-store'});\n"
            + " if(!r.ok||(r.headers.get('content-type')||'').indexOf('html')<0)continue;\n"
            + " var d=new DOMParser().parseFromString(await r.text(),'text/html');\n"
            + " var same=portal?d.body&&d.body.classList.contains('staff-portal'):!!d.getElementById('mainSidebar')&&!d.body.classList.contains('staff-portal');\n"
            + " harvest(d,r.url,same,same?null:(portal?'.content-wrapper':'.main-container'))}catch(e){}}\n"
            + "var b=document.body.cloneNode(true);\n"
            + "[].slice.call(b.querySelectorAll('script,noscript,iframe,template,object,embed,dialog,link,style,.modal,.modal-backdrop,.toast,[class*=loader],[id*=Loader],[class*=whatsapp],.license-grace-banner,input[type=hidden],#staffOptionalEmailReminder,.save-toast')).forEach(function(n){n.remove()});\n"
            + "[].slice.call(b.querySelectorAll('*')).forEach(function(el){[].slice.call(el.attributes).forEach(function(a){if(/^on/i.test(a.name))el.removeAttribute(a.name)})});\n"
            + "[].slice.call(b.querySelectorAll('img[src]')).forEach(function(im){im.setAttribute('src',im.src)});\n"
            + "[].slice.call(b.querySelectorAll('a[href]')).forEach(function(a){a.setAttribute('href',a.href)});\n"
            + "var slot=portal?(b.querySelector('.content-wrapper section.content > .container-fluid')||b.querySelector('.content-wrapper section.content')):(b.querySelector('.content-wrapper .main-container')||b.querySelector('.content-wrapper'));\n"
            + "if(!slot)return;slot.innerHTML='<div id=\"edu-offline-root\"></div>';\n"
            + "var h1=b.querySelector('.content-header h1');if(h1){h1.id='edu-offline-title';h1.textContent=''}\n"
            + "var bc=b.querySelector('.content-header .breadcrumb-item.active');if(bc){bc.id='edu-offline-crumb';bc.textContent=''}\n"
            + "var at={};[].slice.call(document.documentElement.attributes).forEach(function(a){if(/^(class|data-[\\w-]+|lang|dir)$/.test(a.name))at[a.name]=a.value});\n"
            + "chrome.webview.postMessage({edu:'theme-capture',kind:kind,page:location.href,base:base,entries:entries,shell:b.innerHTML,bodyClass:document.body.className,html:at});\n"
            + "}catch(e){}})();";

        /// <summary>
        /// Minimum age of a stored theme before Due asks for a new capture.
        /// </summary>
        static readonly TimeSpan Every = TimeSpan.FromHours(12);
        static bool busy;
        /// <summary>
        /// Group 1 is an optional quote and \1 demands the same closing quote; group 2 is the
        /// reference, so url('img/a.png') yields img/a.png.
        /// </summary>
        static readonly Regex UrlRx = new Regex(@"url\(\s*(['""]?)([^'""\)]+)\1\s*\)", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the import target. The match runs to the semicolon, so a media list after it
        /// is replaced as well.
        /// </summary>
        static readonly Regex ImportRx = new Regex(@"@import\s+(?:url\()?\s*['""]?([^'""\)\s;]+)['""]?\s*\)?[^;]*;", RegexOptions.Compiled);

        /// <summary>
        /// Example: theme_at stored at 08:00 UTC gives false at 19:59 and true just after 20:00,
        /// because the age must exceed 12 hours.
        /// </summary>
        public static bool Due() {
            var s = LocalStore.Current;
            if (s == null || busy) return false;
            var at = s.MetaLong("theme_at");
            if (at <= 0) return true;
            return DateTime.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(at).UtcDateTime > Every;
        }

        /// <summary>
        /// An entry with an href is downloaded and inlined against its own URL. An entry with text
        /// is inlined against its captured base. A failure on one entry is logged and that sheet is
        /// dropped without stopping the rest.
        /// </summary>
        public static async Task SaveAsync(Dictionary<string, object> m, string userAgent) {
            var s = LocalStore.Current; if (s == null) return;
            if (busy) return; busy = true;
            try {
                // With no entries, or entries that are not a sequence, css stays empty and nothing
                // is saved below.
                var entries = m.ContainsKey("entries") ? m["entries"] as System.Collections.IEnumerable : null;
                // cache maps absolute URL to data URI, or null when the fetch failed. Inline and
                // InlineImages share it, so an asset used by several sheets or images is fetched
                // once per save.
                var css = new List<string>(); var cache = new Dictionary<string, string>();
                using (var http = new HttpClient()) {
                    http.Timeout = TimeSpan.FromSeconds(20);
                    if (!string.IsNullOrEmpty(userAgent)) http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
                    if (entries != null) foreach (var o in entries) {
                            var e = o as Dictionary<string, object>; if (e == null) continue;
                            var href = Json.Str(e, "href"); var text = Json.Str(e, "text");
                            try {
                                // Non-http(s) hrefs are skipped before any request is made.
                                if (href != "") { if (!IsHttp(href)) continue; var t = await http.GetStringAsync(href); css.Add(await Inline(http, t, href, cache, 0)); }
                                else if (text != "") { css.Add(await Inline(http, text, Json.Str(e, "base"), cache, 0)); }
                            } catch (Exception ex) { Probe.Log("theme css " + href + ": " + ex.Message); }
                        }
                    // Sanitized before images are inlined, so the data URIs added afterwards are
                    // not touched by the sanitizer's patterns.
                    var shell = Sanitize(Json.Str(m, "shell"));
                    shell = await InlineImages(http, shell, cache);
                    var data = new Dictionary<string, object>();
                    // Any kind value other than "portal" is stored as "admin".
                    data.Add("kind", Json.Str(m, "kind") == "portal" ? "portal" : "admin");
                    data.Add("css", css);
                    data.Add("shell", shell);
                    data.Add("bodyClass", Clean(Json.Str(m, "bodyClass")));
                    data.Add("html", m.ContainsKey("html") ? m["html"] : null);
                    data.Add("base", Json.Str(m, "base"));
                    data.Add("at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // A capture with no sheets, or a shell under 200 characters, is discarded. The
                    // previous theme and timestamp stay, so Due keeps returning true.
                    if (css.Count > 0 && shell.Length >= 200) {
                        s.Meta(MetaKey, Json.WriteBig(data));
                        s.Meta("theme_at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
                        // kb is the serialized length divided by 1024 with integer division, so a
                        // 3000-character blob reports 2.
                        Probe.Info("theme_captured", new Dictionary<string, object> { { "kind", data["kind"] }, { "sheets", css.Count }, { "kb", Json.WriteBig(data).Length / 1024 } });
                    }
                }
            } catch (Exception ex) { Probe.Log("theme: " + ex.Message); }
            finally { busy = false; }
        }

        /// <summary>
        /// Returns the text "null" when there is no store or no saved value, so the result is
        /// always JSON text.
        /// </summary>
        public static string Stored() {
            var s = LocalStore.Current;
            var v = s == null ? "" : s.Meta(MetaKey);
            return string.IsNullOrEmpty(v) ? "null" : v;
        }

        static bool IsHttp(string u) {
            return u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }

        static async Task<string> Inline(HttpClient http, string css, string baseUrl, Dictionary<string, string> cache, int depth) {
            Uri b; Uri.TryCreate(baseUrl ?? "", UriKind.Absolute, out b);
            // The matches are taken from the text before any replacement, and Replace removes
            // every identical copy of the import text.
            foreach (Match m in ImportRx.Matches(css).Cast<Match>().ToList()) {
                var u = Resolve(b, m.Groups[1].Value);
                var rep = "";
                if (u != null && depth < 3) {
                    try { rep = await Inline(http, await http.GetStringAsync(u), u, cache, depth + 1); } catch { }
                }
                css = css.Replace(m.Value, rep);
            }
            // Checked after imports are inlined, so woff fonts from imported sheets count too.
            var hasWoff = css.IndexOf(".woff", StringComparison.OrdinalIgnoreCase) >= 0;
            var raw = UrlRx.Matches(css).Cast<Match>().Select(x => x.Groups[2].Value.Trim()).Distinct().ToList();
            var map = new Dictionary<string, string>();
            foreach (var u in raw) {
                // data: URIs and fragment references get no map entry, so the final replace leaves
                // them as written.
                if (u.StartsWith("data:") || u.StartsWith("#")) continue;
                var abs = Resolve(b, u);
                if (abs == null) { map[u] = "about:invalid"; continue; }
                var low = abs.Split('?', '#')[0].ToLowerInvariant();
                var heavy = Regex.IsMatch(low, @"\.(woff2?|ttf|otf|eot)$") || (low.EndsWith(".svg") && abs.Contains("#"));
                // Drops fallback font formats. eot is always dropped, and so are SVG fonts (svg
                // with a fragment). ttf and otf are dropped only when a .woff reference exists.
                // Example: a woff2 and a ttf source keep the woff2 and set the ttf to
                // about:invalid.
                if (heavy && (low.EndsWith(".eot") || low.EndsWith(".svg") || (hasWoff && (low.EndsWith(".ttf") || low.EndsWith(".otf"))))) { map[u] = "about:invalid"; continue; }
                string du;
                // Fonts and SVG fonts may be up to 1228800 bytes, and anything else up to 307200.
                // A null result is cached too, and the reference is then rewritten to its absolute
                // URL.
                if (!cache.TryGetValue(abs, out du)) { du = await DataUri(http, abs, heavy ? 1228800 : 307200); cache[abs] = du; }
                map[u] = du != null ? du : abs;
            }
            // Every mapped reference is rewritten as url("...") with double quotes, whatever
            // quoting it had.
            return UrlRx.Replace(css, x => { var k = x.Groups[2].Value.Trim(); string v; return map.TryGetValue(k, out v) ? "url(\"" + v + "\")" : x.Value; });
        }

        /// <summary>
        /// A protocol-relative reference becomes https. An absolute URI that is not http(s) gives
        /// null. A relative reference needs a base, and any exception also gives null.
        /// </summary>
        static string Resolve(Uri b, string r) {
            try {
                Uri abs;
                if (r.StartsWith("//")) return "https:" + r;
                if (Uri.TryCreate(r, UriKind.Absolute, out abs)) return IsHttp(abs.AbsoluteUri) ? abs.AbsoluteUri : null;
                return b == null ? null : new Uri(b, r).AbsoluteUri;
            } catch { return null; }
        }

        /// <summary>
        /// Returns null on a non-success status, an empty body, a body longer than max, an HTML or
        /// missing content type, or any exception.
        /// </summary>
        static async Task<string> DataUri(HttpClient http, string url, int max) {
            try {
                using (var res = await http.GetAsync(url)) {
                    if (!res.IsSuccessStatusCode) return null;
                    var bytes = await res.Content.ReadAsByteArrayAsync();
                    if (bytes.Length == 0 || bytes.Length > max) return null;
                    var mime = res.Content.Headers.ContentType != null ? res.Content.Headers.ContentType.MediaType : "";
                    var low = url.Split('?', '#')[0].ToLowerInvariant();
                    // An HTML response (a sign-in or error page) is never embedded as an asset.
                    if (mime.Contains("html")) return null;
                    // For font and SVG extensions the file extension overrides the server's
                    // content type. Other files keep the header type.
                    if (low.EndsWith(".woff2")) mime = "font/woff2"; else if (low.EndsWith(".woff")) mime = "font/woff"; else if (low.EndsWith(".ttf")) mime = "font/ttf"; else if (low.EndsWith(".otf")) mime = "font/otf"; else if (low.EndsWith(".svg")) mime = "image/svg+xml";
                    if (string.IsNullOrEmpty(mime)) return null;
                    return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                }
            } catch { return null; }
        }

        /// <summary>
        /// Only double-quoted absolute http(s) src values match. Groups 1 and 3 keep the
        /// surrounding tag text, so only the URL is swapped.
        /// </summary>
        static readonly Regex ImgRx = new Regex(@"(<img\b[^>]*?\bsrc\s*=\s*"")(https?://[^""]+)("")", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static async Task<string> InlineImages(HttpClient http, string html, Dictionary<string, string> cache) {
            // At most 40 distinct images are inlined, each up to 409600 bytes. Attribute text is
            // HTML-decoded first, so &amp; matches the real URL.
            var urls = ImgRx.Matches(html).Cast<Match>().Select(x => System.Net.WebUtility.HtmlDecode(x.Groups[2].Value)).Distinct().Take(40).ToList();
            var map = new Dictionary<string, string>();
            foreach (var u in urls) {
                string d;
                if (!cache.TryGetValue(u, out d)) { d = await DataUri(http, u, 409600); cache[u] = d; }
                // Only image/ data URIs are used. Any other type leaves the original src in place.
                if (d != null && d.StartsWith("data:image/")) map[u] = d;
            }
            // Decodes each match the same way as above so it finds the map key built from the
            // decoded URL.
            return ImgRx.Replace(html, x => { var u = System.Net.WebUtility.HtmlDecode(x.Groups[2].Value); string rep; return map.TryGetValue(u, out rep) ? x.Groups[1].Value + rep + x.Groups[3].Value : x.Value; });
        }

        /// <summary>
        /// Works as ordered regex passes over markup text. Script blocks are removed with their
        /// contents first. Then the remaining listed opening tags are dropped, except that form
        /// tags become div tags so their contents remain.
        /// </summary>
        public static string Sanitize(string html) {
            if (string.IsNullOrEmpty(html)) return "";
            html = Regex.Replace(html, @"<script\b[\s\S]*?</script\s*>", "", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<(script|iframe|object|embed|frame|frameset|meta|base|link|style|form)\b[^>]*>", m => m.Groups[1].Value.ToLowerInvariant() == "form" ? "<div>" : "", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"</(iframe|object|embed|frameset|style|form)\s*>", m => m.Groups[1].Value.ToLowerInvariant() == "form" ? "</div>" : "", RegexOptions.IgnoreCase);
            // Removes on* attributes whether double-quoted, single-quoted or unquoted.
            html = Regex.Replace(html, @"\son[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "", RegexOptions.IgnoreCase);
            // A quoted javascript:, vbscript: or data:text: URL in the listed attributes is
            // replaced with "#" in the same quotes.
            html = Regex.Replace(html, @"(href|src|action|formaction|xlink:href)\s*=\s*([""'])\s*(javascript|vbscript|data:text):[^""']*\2", "$1=$2#$2", RegexOptions.IgnoreCase);
            return html;
        }

        /// <summary>
        /// Keeps only word characters, hyphens and spaces, so "sidebar-mini &lt;x&gt;" becomes
        /// "sidebar-mini x".
        /// </summary>
        static string Clean(string cls) { return Regex.Replace(cls ?? "", @"[^\w\- ]", ""); }
    }
}
