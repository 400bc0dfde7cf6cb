// Stand-in for the school's server, its web site and the school directory, used only to run and
// test the program here. This file makes the files the site serves: images, stylesheet, PDF,
// ESC/POS receipt and the update package.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SchoolServer;

public static class Files
{
    public static byte[] Logo = Array.Empty<byte>();
    public static byte[] Motif = Array.Empty<byte>();
    public static byte[] Package = Array.Empty<byte>();
    public static string PackageName = "";
    public static string PackageSha256 = "";

    public static void Make()
    {
        var p = Rgb(Store.D.School.Primary);
        var a = Rgb(Store.D.School.Accent);
        // Logo: the accent colour as a disc on the primary colour.
        Logo = Png(64, 64, (x, y) => (x - 31.5) * (x - 31.5) + (y - 31.5) * (y - 31.5) < 22 * 22 ? a : p);
        // Sidebar pattern: a faint checker of the primary colour.
        var q = ((byte)Math.Min(255, p.r + 16), (byte)Math.Min(255, p.g + 16), (byte)Math.Min(255, p.b + 16));
        Motif = Png(8, 8, (x, y) => ((x / 4 + y / 4) % 2 == 0) ? p : q);

        var u = Store.D.Update;
        PackageName = "BraroVoPro-" + u.Version + ".msi";
        var kept = Path.Combine(AppContext.BaseDirectory, "packages", PackageName);
        Package = File.Exists(kept)
            ? File.ReadAllBytes(kept)
            : Encoding.UTF8.GetBytes("Paquet de démonstration BraroVo Pro " + u.Version + "\n" + u.Notes + "\n"
                                     + new string('.', 4096) + "\n");
        PackageSha256 = Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant();
    }

    public static string Css()
    {
        var s = Store.D.School;
        return "body{margin:0;font-family:'Segoe UI',Arial,sans-serif;background:#f4f6f9;color:#222}\n"
             + ".main-sidebar{position:fixed;top:0;bottom:0;left:0;width:230px;color:#fff;background:" + s.Primary + " url(../img/motif.png) repeat}\n"
             + ".main-sidebar a{display:block;padding:8px 16px;color:#fff;text-decoration:none}\n"
             + ".main-sidebar img{display:block;margin:16px auto;width:64px;height:64px}\n"
             + ".content-wrapper{margin-left:230px;padding:16px 24px}\n"
             + ".content-header h1{margin:0 0 12px;color:" + s.Primary + "}\n"
             + ".main-container a{color:" + s.Accent + "}\n"
             + ".login-box{max-width:340px;margin:80px auto;padding:24px;background:#fff;border-top:4px solid " + s.Primary + "}\n"
             + ".login-box input{display:block;width:100%;margin:6px 0 12px;padding:8px;box-sizing:border-box}\n";
    }

    static (byte r, byte g, byte b) Rgb(string hex)
    {
        hex = (hex ?? "").TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return (31, 78, 140);
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    // A truecolour PNG: signature, IHDR, one zlib IDAT, IEND.
    static byte[] Png(int w, int h, Func<int, int, (byte r, byte g, byte b)> pixel)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < h; y++)
        {
            raw.WriteByte(0); // filter: none
            for (int x = 0; x < w; x++) { var c = pixel(x, y); raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); }
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);

        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h);
        ihdr[8] = 8; ihdr[9] = 2; // 8 bits, RGB
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4]; BE(len, 0, (uint)data.Length); s.Write(len);
        var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(td);
        var crc = new byte[4]; BE(crc, 0, Crc32(td)); s.Write(crc);
    }

    static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    static uint Crc32(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (var d in data)
        {
            c ^= d;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    // A one-page PDF (Helvetica, WinAnsi) with the given lines; the xref holds real offsets.
    public static byte[] Pdf(IList<string> lines)
    {
        var text = new StringBuilder("BT /F1 12 Tf 56 780 Td 16 TL\n");
        foreach (var l in lines)
            text.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        text.Append("ET");
        var content = Encoding.Latin1.GetBytes(text.ToString());

        var objects = new List<byte[]>
        {
            Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
            Encoding.ASCII.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Encoding.ASCII.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
            Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
            Encoding.ASCII.GetBytes("<< /Length " + content.Length + " >>\nstream\n").Concat(content).Concat(Encoding.ASCII.GetBytes("\nendstream")).ToArray()
        };
        var pdf = new MemoryStream();
        void W(string s) => pdf.Write(Encoding.ASCII.GetBytes(s));
        W("%PDF-1.4\n");
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Position);
            W((i + 1) + " 0 obj\n"); pdf.Write(objects[i]); W("\nendobj\n");
        }
        long xref = pdf.Position;
        W("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
        foreach (var o in offsets) W(o.ToString("D10") + " 00000 n \n");
        W("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return pdf.ToArray();
    }

    // Raw ESC/POS: initialise, code page 1252, centred bold heading, lines, feed and cut.
    public static byte[] EscPos(string heading, IList<string> lines)
    {
        var b = new MemoryStream();
        void Bytes(params byte[] x) => b.Write(x);
        void Text(string s) => b.Write(Encoding.Latin1.GetBytes(s + "\n"));
        Bytes(0x1B, 0x40);             // ESC @ initialise
        Bytes(0x1B, 0x74, 16);         // ESC t 16: WPC1252
        Bytes(0x1B, 0x61, 1);          // centre
        Bytes(0x1B, 0x45, 1); Text(heading); Bytes(0x1B, 0x45, 0);
        Bytes(0x1B, 0x61, 0);          // left
        foreach (var l in lines) Text(l);
        Bytes(0x1B, 0x64, 4);          // feed 4 lines
        Bytes(0x1D, 0x56, 66, 0);      // GS V 66 0: feed and partial cut
        return b.ToArray();
    }
}
