/*
 * Routes printing from the embedded WebView2 page to local printers. Each format key (thermal, a6,
 * a5, a4) has a profile held in Settings under "print_<key>_…" entries. PrintPage takes the page's
 * requested format, or asks DetectScript for one, and prints silently through WebView2 with that
 * profile's printer and paper size. When silent printing is off, unconfigured or fails, it falls
 * back to the browser print dialog. Receipt printers can instead receive raw ESC/POS bytes through
 * the winspool calls in SendRaw, and TestPage draws a framed sample page with System.Drawing
 * printing.
 */
namespace BraroVo {
  using System;
  using System.IO;
  using System.Drawing;
  using System.Windows.Forms;
  using System.Collections.Generic;
  using System.Drawing.Printing;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Threading.Tasks;
  using System.Linq;
  using Microsoft.Web.WebView2.Core;
  using Microsoft.Web.WebView2.WinForms;

  /// Impression unifiée dans l'application (V3).
  ///  - Mode direct : WebView2 imprime vers l'imprimante choisie dans le format choisi, sans boîte de dialogue.
  ///  - Sinon : boîte d'impression du navigateur.
  ///  - Imprimantes de reçus : envoi brut ESC/POS généré localement.
  public static class PrintService {
    // Détection du format côté page : meta explicite > ticket caisse > format A6/A5/A4.
    public const string DetectScript =
      "(function(){try{var m=document.querySelector('meta[name=\"brarovo-print\"]');if(m&&m.content)return m.content.toLowerCase();\r\n" +
      "var u=(location.pathname+location.search).toLowerCase();\r\n" +
      "if(document.querySelector('#receipt-print-page')||/thermique|thermal|escpos|ticket/.test(u))return 'thermal';\r\n" +
      "if(/a6/.test(u))return 'a6'; if(/a5/.test(u))return 'a5'; return 'a4';}catch(e){return 'a4';}})()";
    // Pont côté page : window.print() et EduDesktop.print() → shell natif.
    public const string PrintHookScript =
      "(function(){if(window.__eduPrint)return;window.__eduPrint=1;var orig=window.print;\r\n" +
      "window.print=function(){try{window.chrome.webview.postMessage({edu:'print'});}catch(e){orig.call(window);}};\r\n" +
      "window.EduDesktop={print:function(fmt){try{window.chrome.webview.postMessage({edu:'print',format:String(fmt||'')});}catch(e){orig.call(window);}},version:'" + Config.Version + "'};})();";

    // ---- Winspool P/Invoke ----
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class DOCINFO { public string pDocName, pOutputFile, pDataType; }
    /// <summary>
    /// Private winspool entry points used only by SendRaw, which calls them in spooler order: open,
    /// start document, start page, write, end page, end document, close.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string name, out IntPtr h, IntPtr d);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int StartDocPrinter(IntPtr h, int level, [In] DOCINFO di);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(IntPtr h, byte[] buf, int count, out int written);

    /// <summary>
    /// Only "thermal", "a6" and "a5" are kept as keys; anything else, including null, becomes a4.
    /// For example, "letter" yields Key a4, 210×297 mm, and reads the print_a4_* settings. HeightMm
    /// 0 for thermal means the height is measured from the page at print time.
    /// </summary>
    public static PrintProfile Profile(string key) {
      PrintProfile p = new PrintProfile {
        Key = key == "thermal" || key == "a6" || key == "a5" ? key : "a4",
        Label = key == "thermal" ? "Reçus thermiques" : key == "a6" ? "Format A6" : key == "a5" ? "Format A5" : "Documents A4",
        WidthMm = key == "thermal" ? Settings.GetInt("print_thermal_width", 80) : key == "a6" ? 105 : key == "a5" ? 148 : 210,
        HeightMm = key == "thermal" ? 0 : key == "a6" ? 148 : key == "a5" ? 210 : 297,
      };
      // An empty printer name means none has been chosen; PrintPage and TestPage both treat it as
      // not configured.
      p.Printer = Settings.Get("print_" + p.Key + "_printer", "");
      // The default uses the raw key, so only thermal starts in direct mode when nothing is
      // stored.
      p.Direct = Settings.Get("print_" + p.Key + "_direct", key == "thermal" ? "1" : "0") == "1";
      // Stored copies are clamped to 1..5, so a stored 9 becomes 5 and 0 becomes 1.
      p.Copies = Math.Max(1, Math.Min(5, Settings.GetInt("print_" + p.Key + "_copies", 1)));
      return p;
    }

    /// <summary>
    /// The key is stored as given, while Profile reads only the four normalized keys, so callers
    /// should pass a value from Keys.
    /// </summary>
    public static void Save(string key, string printer, bool direct, int copies, int width) {
      Settings.Set("print_" + key + "_printer", printer ?? "");
      Settings.Set("print_" + key + "_direct", direct ? "1" : "0");
      Settings.Set("print_" + key + "_copies", Math.Max(1, Math.Min(5, copies)));
      // Any receipt width other than 58 or 80 is ignored and the previous stored width stays.
      if (key == "thermal" && (width == 58 || width == 80)) Settings.Set("print_thermal_width", width);
    }

    public static readonly string[] Keys = new[] {"thermal", "a6", "a5", "a4"};

    /// <summary>
    /// Returns one dictionary per installed queue with name, default, virtual and thermal flags. If
    /// the default lookup throws, no entry is marked default. If enumeration throws, the error is
    /// logged and the entries gathered so far are returned.
    /// </summary>
    public static List<Dictionary<string, object>> Printers() {
      List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
      string def = "";
      try { def = new PrinterSettings().PrinterName; } catch { }
      try {
        foreach (string n in PrinterSettings.InstalledPrinters) {
          string low = n.ToLowerInvariant();
          // Name-based guess for queues that write to files or applications rather than paper.
          bool virt = low.Contains("pdf") || low.Contains("xps") || low.Contains("onenote") || low.Contains("fax")
            || low.Contains("evernote") || low.Contains("document writer") || low.Contains("send to") || low.Contains("snagit");
          list.Add(new Dictionary<string, object>() {
            {"name", n}, {"default", n == def}, {"virtual", virt}, {"thermal", LooksThermal(low)},
          });
        }
      } catch (System.Exception x) { Probe.Log("printers: " + x.Message); }
      return list;
    }

    /// <summary>
    /// Expects a lowercased name and matches substrings, so "xp-58iih" matches through both "58"
    /// and "xp-".
    /// </summary>
    static bool LooksThermal(string n) {
      string[] hints = new[] {"pos", "thermal", "thermique", "receipt", "ticket", "58", "80mm", "xp-", "xprinter", "tm-t", "tm-m", "epson tm", "rongta", "goojprt", "hprt", "bixolon", "star tsp", "sunmi", "zjiang", "munbyn"};
      return hints.Any(n.Contains);
    }

    /// Mode direct : applique l'imprimante et le format du profil ; pour un ticket, lit la hauteur réelle
    /// de la page et l'applique comme hauteur de sortie, sans marge. Sinon, ouvre la boîte d'impression.
    /// Retour : message pour l'utilisateur, ou null.
    public static async Task<string> PrintPage(CoreWebView2 core, CoreWebView2Environment env, string format) {
      // ExecuteScriptAsync returns the script result as JSON text, so wrapping it as {"f":…} lets
      // Json.Read decode the quoted string. A non-string result becomes null and then a4 on the
      // next line.
      if (string.IsNullOrEmpty(format)) {
        try { format = Json.Read("{\"f\":" + await core.ExecuteScriptAsync(DetectScript) + "}")["f"] as string; } catch { format = "a4"; }
      }
      PrintProfile profile = Profile(format ?? "a4");
      // Direct printing needs all three: direct mode on, a printer name, and that printer still
      // installed.
      if (!profile.Direct || string.IsNullOrEmpty(profile.Printer) || !Exists(profile.Printer)) {
        core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        return null;
      }
      try {
        CoreWebView2PrintSettings s = env.CreatePrintSettings();
        s.PrinterName = profile.Printer;
        s.ShouldPrintBackgrounds = true;
        s.ShouldPrintHeaderAndFooter = false;
        s.Copies = profile.Copies;
        s.Orientation = CoreWebView2PrintOrientation.Portrait;
        // WebView2 print margins are in inches: none on receipts, 0.2 in on sheet formats.
        s.MarginTop = s.MarginBottom = s.MarginLeft = s.MarginRight = (profile.Key == "thermal" ? 0.0 : 0.2);
        // Millimetres to inches, e.g. 80 mm → 3.15 in, 210 mm → 8.27 in.
        s.PageWidth = profile.WidthMm / 25.4;
        if (profile.HeightMm > 0) s.PageHeight = profile.HeightMm / 25.4;
        else {
          // Fallback height in CSS pixels if measuring the receipt element or the document scroll
          // height fails.
          double scrollPx = 900;
          try {
            string hv = await core.ExecuteScriptAsync("(function(){var r=document.querySelector('#receipt,.receipt,[data-receipt]');return Math.ceil(r?r.getBoundingClientRect().height:Math.max(document.body.scrollHeight,document.documentElement.scrollHeight));})()");
            double parsed;
            // The script result arrives as JSON number text such as "612", parsed with the
            // invariant culture so a comma locale does not break it.
            if (double.TryParse(hv, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)) scrollPx = parsed;
          } catch { }
          // 96 CSS px per inch plus 0.4 in of slack, clamped to 2..60 in: 600 px gives 6.65 in,
          // 100 px gives 1.44 and is raised to 2.
          s.PageHeight = Math.Max(2.0, Math.Min(60.0, (scrollPx / 96.0) + 0.4));
        }
        CoreWebView2PrintStatus st = await core.PrintAsync(s);
        if (st == CoreWebView2PrintStatus.Succeeded) { Probe.Info("print_ok", new Dictionary<string, object>() {{"format", profile.Key}, {"mode", "direct"}}); return "Imprimé sur « " + profile.Printer + " » (" + profile.Label + ")."; }
        Probe.Info("print_error", new Dictionary<string, object>() {{"format", profile.Key}, {"status", st.ToString()}});
        core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        // Only PrinterUnavailable produces a user message; other statuses show the dialog and
        // return null.
        return st == CoreWebView2PrintStatus.PrinterUnavailable ? "Imprimante « " + profile.Printer + " » indisponible : choisissez-en une autre." : null;
      } catch (Exception x) { Probe.Crash(x, "print_direct", false); core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); return null; }
    }

    /// <summary>
    /// Exact, case-sensitive match against installed queue names; enumeration errors count as not
    /// found.
    /// </summary>
    static bool Exists(string printer) {
      try { foreach (string n in PrinterSettings.InstalledPrinters) if (n == printer) return true; } catch { }
      return false;
    }

    // ---- ESC/POS (imprimantes de reçus) ----
    public static string SendRaw(string printer, byte[] data, string docName) {
      // Returns null on success or a French message for the user on failure.
      if (string.IsNullOrEmpty(printer)) return "Choisissez d'abord l'imprimante des reçus (Imprimantes et formats).";
      IntPtr h;
      if (!OpenPrinter(printer, out h, IntPtr.Zero)) return "Imprimante « " + printer + " » introuvable.";
      try {
        // The "RAW" datatype passes the bytes to the printer without driver rendering; level 1
        // matches the three-string DOCINFO layout.
        DOCINFO di = new DOCINFO { pDocName = docName, pDataType = "RAW" };
        if (StartDocPrinter(h, 1, di) == 0) return "L'imprimante refuse le document (pilote « RAW » requis).";
        // The nested finally blocks pair EndDocPrinter with a successful StartDocPrinter, and
        // ClosePrinter with OpenPrinter, even on the early returns.
        try {
          StartPagePrinter(h);
          int written;
          bool ok = WritePrinter(h, data, data.Length, out written);
          EndPagePrinter(h);
          // Success requires WritePrinter to report true and the full byte count written.
          if (!ok || written != data.Length) return "Envoi incomplet vers l'imprimante.";
        } finally { EndDocPrinter(h); }
      } finally { ClosePrinter(h); }
      Probe.Info("print_ok", new Dictionary<string, object>() {{"format", "escpos"}, {"mode", "raw"}});
      return null;
    }

    /// <summary>
    /// Builds a complete receipt as one byte array for SendRaw: reset, code page, centred large
    /// title, details, left-aligned footer, feed, cut.
    /// </summary>
    public static byte[] EscPosTest(string school) {
      MemoryStream ms = new MemoryStream();
      Action<byte[]> w = b => ms.Write(b, 0, b.Length);
      Action<string> t = s => w(Encoding.GetEncoding(858).GetBytes(s)); // CP-858 : accents + €
      w(new byte[] {0x1B, 0x40});       // init
      w(new byte[] {0x1B, 0x74, 19});   // table de caractères euro
      w(new byte[] {0x1B, 0x61, 1});    // centré
      w(new byte[] {0x1D, 0x21, 0x11}); // double largeur/hauteur
      t("BRAROVO PRO\n");
      w(new byte[] {0x1D, 0x21, 0x00});
      t((school ?? "") + "\n");
      t("--------------------------------\n");
      t("Test d'impression ESC/POS\n");
      t(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "\n");
      t("Accents : é è à ç ô ù\n");
      t("--------------------------------\n");
      // ESC a 0 returns to left alignment for the closing text.
      w(new byte[] {0x1B, 0x61, 0x00});
      // The trailing blank lines feed the printed text past the cutter before the cut command.
      t("Si ce ticket est lisible et coupé,\nl'imprimante est prête.\n\n\n\n");
      w(new byte[] {0x1D, 0x56, 0x42, 0x00}); // découpe
      return ms.ToArray();
    }

    // Page de test : rend un cadre dimensionné au mm exact du format choisi.
    public static string TestPage(string key, string school) {
      // Returns null once the page is sent, otherwise a message for the user.
      PrintProfile profile = Profile(key);
      if (string.IsNullOrEmpty(profile.Printer)) return "Choisissez d'abord une imprimante pour « " + profile.Label + " ».";
      try {
        using (var doc = new PrintDocument()) {
          doc.PrinterSettings.PrinterName = profile.Printer;
          if (!doc.PrinterSettings.IsValid) return "Imprimante « " + profile.Printer + " » introuvable.";
          doc.DocumentName = "BraroVo Pro — test " + profile.Label;
          // PaperSize takes hundredths of an inch: A4 gives 827×1169, and an 80 mm receipt gives
          // 315×472 because receipts use a 120 mm length.
          int wHund = (int)Math.Round(profile.WidthMm / 25.4 * 100), hHund = (int)Math.Round((profile.HeightMm > 0 ? profile.HeightMm : 120) / 25.4 * 100);
          doc.DefaultPageSettings.PaperSize = new PaperSize(profile.Label, wHund, hHund);
          // Margins are also in hundredths of an inch, so 0.1 in on each side.
          doc.DefaultPageSettings.Margins = new Margins(10, 10, 10, 10);
          doc.PrintPage += (s, e) => {
            Graphics g = e.Graphics;
            Rectangle m = e.MarginBounds;
            // Fonts scale with the printable width relative to 380 hundredths: A4 (807) clamps to
            // 1.4, and a 58 mm roll (208) clamps to 0.6.
            float scale = Math.Max(0.6f, Math.Min(1.4f, m.Width / 380f));
            using (Pen pen = new Pen(Color.Black, 1.5f)) g.DrawRectangle(pen, m);
            using (Font title = new Font("Segoe UI", 15 * scale, FontStyle.Bold))
            using (Font body = new Font("Segoe UI", 9.5f * scale))
            using (Font small = new Font("Segoe UI", 7.5f * scale)) {
              float y = m.Top + 8;
              StringFormat center = new StringFormat() { Alignment = StringAlignment.Center };
              g.DrawString("BraroVo Pro", title, Brushes.Black, new RectangleF(m.Left, y, m.Width, 40 * scale), center); y += 34 * scale;
              g.DrawString(school ?? "", body, Brushes.Black, new RectangleF(m.Left, y, m.Width, 22 * scale), center); y += 26 * scale;
              g.DrawString("Page de test — " + profile.Label + " (" + profile.WidthMm + (profile.HeightMm > 0 ? " × " + profile.HeightMm : "") + " mm)", body, Brushes.Black, new RectangleF(m.Left + 6, y, m.Width - 12, 40 * scale), center); y += 40 * scale;
              g.DrawString("Imprimante : " + profile.Printer + "\nDate : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "\nAccents : é è à ç ô ù — 1 234 567,89 FC\nSi le cadre est complet, le format est correct.",
                small, Brushes.Black, new RectangleF(m.Left + 8, y, m.Width - 16, m.Bottom - y - 8));
            }
            // The test always fits on a single page.
            e.HasMorePages = false;
          };
          // Print runs the page handler above before returning, so drawing errors reach the catch
          // below and become a message.
          doc.Print();
        }
        Probe.Info("print_ok", new Dictionary<string, object>() {{"format", key}, {"mode", "test"}});
        return null;
      } catch (Exception x) { Probe.Crash(x, "print_test", false); return "Impression impossible : " + x.Message; }
    }
  }
}
