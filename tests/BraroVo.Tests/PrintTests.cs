/*
 * Tests printing settings and output paths. The printers view lists installed printers, each with
 * a thermal guess, plus the four profiles, and print-save stores a profile. A test page goes to
 * the PDF printer's output folder, and a raw ESC/POS ticket goes to the thermal printer's spool. A
 * print request from the site becomes a direct print or the browser dialog, depending on the
 * profile of its format. A second test checks profile defaults, the limits on copies and width,
 * the fallback for an unknown key, and the private LooksThermal rule reached by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class PrintTests
{
    /// <summary>
    /// Folders where printed output appears; each is listed before printing so the new file can be
    /// found.
    /// </summary>
    const string Spool = "/var/spool/brarovo", PdfDir = "/root/PDF";

    static Dictionary<string, object> D(object o) => (Dictionary<string, object>)o;

    static string WithoutDate(byte[] b)
    {
        // Code page 28591 turns each byte into one character so binary ESC/POS survives; removing
        // the date-and-time line lets two tickets printed at different moments compare equal.
        return Regex.Replace(Encoding.GetEncoding(28591).GetString(b), @"\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\n", "");
    }

    [Fact]
    public void PrintersProfilesTestPagesAndSitePrinting()
    {
        using var server = new Server();
        using var app = App.OnSite(server);
        app.Page("{\"cmd\":\"printers\"}");
        var data = D(app.View("printers")["data"]);
        var printers = ((object[])data["printers"]).Select(D).ToDictionary(p => Json.Str(p, "name"));
        Assert.True(Json.Bool(printers["POS-80mm"], "thermal"));
        Assert.False(Json.Bool(printers["PDF"], "thermal"));
        Assert.Equal(new[] { "thermal", "a6", "a5", "a4" }, ((object[])data["profiles"]).Select(p => Json.Str(D(p), "key")));

        app.Page("{\"cmd\":\"print-save\",\"key\":\"a4\",\"printer\":\"PDF\",\"direct\":true,\"copies\":2,\"width\":0}");
        app.Post("saved");
        var a4 = PrintService.Profile("a4");
        Assert.Equal(("PDF", true, 2), (a4.Printer, a4.Direct, a4.Copies));
        app.Page("{\"cmd\":\"print-save\",\"key\":\"thermal\",\"printer\":\"POS-80mm\",\"direct\":true,\"copies\":1,\"width\":80}");
        app.Post("saved");

        var pdfs = App.Files(PdfDir, "*.pdf");
        app.Page("{\"cmd\":\"print-test\",\"key\":\"a4\"}");
        Assert.True(Json.Bool(app.Post("print-result", seconds: 60), "ok"));
        string pdf = App.Written(PdfDir, "*.pdf", pdfs);
        // The PDF is still being written when it appears, so the test waits for its closing %%EOF.
        App.Until(() => File.ReadAllText(pdf).TrimEnd().EndsWith("%%EOF"), 60);
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));

        var receipts = App.Files(Spool, "POS-80mm.bin");
        app.Page("{\"cmd\":\"print-test-escpos\"}");
        Assert.Equal("Ticket ESC/POS envoyé (avec coupe du papier).", Json.Str(app.Post("print-result"), "message"));
        var ticket = File.ReadAllBytes(App.Written(Spool, "POS-80mm.bin", receipts));
        // The spooled ticket must equal EscPosTest for the school's name, apart from the time
        // line.
        Assert.Equal(WithoutDate(PrintService.EscPosTest("Institut Démo")), WithoutDate(ticket));

        app.Page("{\"edu\":\"print\",\"format\":\"a4\"}", server.SchoolUrl);
        // The a4 profile is direct with two copies; 210 × 297 mm gives the 8.27 × 11.69 in page.
        Assert.EndsWith(" copies=2 page=8.27x11.69in printer=PDF", app.Next(l => l.StartsWith("webview2 print " + server.SchoolUrl)));
        app.Page("{\"edu\":\"print\",\"format\":\"a5\"}", server.SchoolUrl);
        // a5 is not direct by default, so the browser print dialog opens instead.
        Assert.EndsWith(" dialog Browser", app.Next(l => l.StartsWith("webview2 print " + server.SchoolUrl)));

        // A printer name that is not installed makes the ESC/POS test fail with ok false.
        app.Page("{\"cmd\":\"print-save\",\"key\":\"thermal\",\"printer\":\"Caisse-2\",\"direct\":true,\"copies\":1,\"width\":80}");
        app.Post("saved");
        app.Page("{\"cmd\":\"print-test-escpos\"}");
        var missing = app.Post("print-result");
        Assert.Equal("Imprimante « Caisse-2 » introuvable.", Json.Str(missing, "message"));
        Assert.False(Json.Bool(missing, "ok"));
    }

    [Fact]
    public void ProfilesKeepTheirDefaultsAndBounds()
    {
        App.Fresh();
        var thermal = PrintService.Profile("thermal");
        // Defaults for thermal: no printer, direct, one copy, 80 mm wide, height 0.
        Assert.Equal(("", true, 1, 80, 0), (thermal.Printer, thermal.Direct, thermal.Copies, thermal.WidthMm, thermal.HeightMm));
        Assert.False(PrintService.Profile("a5").Direct);
        // An unknown key such as "lettre" falls back to the a4 profile, 210 × 297 mm.
        Assert.Equal(("a4", 210, 297), (PrintService.Profile("lettre").Key, PrintService.Profile("lettre").WidthMm, PrintService.Profile("lettre").HeightMm));

        // Nine copies are capped at five; width 58 is kept.
        PrintService.Save("thermal", "POS-80mm", false, 9, 58);
        thermal = PrintService.Profile("thermal");
        Assert.Equal(("POS-80mm", false, 5, 58), (thermal.Printer, thermal.Direct, thermal.Copies, thermal.WidthMm));
        // Zero copies becomes one; width 72 is not taken and the saved 58 stays.
        PrintService.Save("thermal", "POS-80mm", true, 0, 72);
        thermal = PrintService.Profile("thermal");
        Assert.Equal((1, 58), (thermal.Copies, thermal.WidthMm));
        // A value of 12 written straight into the settings is still read back as 5, so the cap
        // also applies when reading.
        Settings.Set("print_a6_copies", 12);
        Assert.Equal(5, PrintService.Profile("a6").Copies);

        var looksThermal = typeof(PrintService).GetMethod("LooksThermal", BindingFlags.Static | BindingFlags.NonPublic);
        bool Thermal(string name) => (bool)looksThermal.Invoke(null, new object[] { name });
        // Receipt printer names in lower case count as thermal; a laser model and pdf do not.
        Assert.True(Thermal("pos-80mm"));
        Assert.True(Thermal("epson tm-t20iii"));
        Assert.True(Thermal("xprinter xp-58iih"));
        Assert.False(Thermal("canon lbp6030"));
        Assert.False(Thermal("pdf"));
    }
}
