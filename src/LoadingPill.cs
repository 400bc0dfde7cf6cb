/*
 * Shows a spinning-arc indicator with a label on top of a form. Begin attaches it to the host and
 * positions it, then resets the fade and starts a 16 ms timer. Each tick turns the arc by 7
 * degrees and makes its length swing. It also steps alpha by 0.12 toward 1, or toward 0 once End
 * has been called. When the fade-out reaches zero the timer stops and the control hides. OnPaint
 * scales every colour by alpha, so the whole pill fades together.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraroVo;

// --------------------------------------------------------------------------
// A small floating loading pill drawn over the host window, either centred
// or near the bottom edge, fading in and out.
// --------------------------------------------------------------------------
public class LoadingPill : Control
{
    readonly System.Windows.Forms.Timer anim = new() { Interval = 16 };
    /// <summary>
    /// The sweep swings between 20 and 160 degrees as 90 ± 70·sin(3t).
    /// </summary>
    float angle, sweep = 90;
    DateTime started;
    float alpha;
    bool ending;
    /// <summary>
    /// When set, it replaces the label text, and the next Begin widens the pill to Ui.S(320).
    /// </summary>
    public string? BootText;

    public LoadingPill()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(Ui.S(250), Ui.S(46));
        Visible = false;
        anim.Tick += (_, _) =>
        {
            angle = (angle + 7) % 360;
            sweep = 90 + 70 * (float)Math.Sin((DateTime.UtcNow - started).TotalSeconds * 3);
            // Starting from 0, alpha reaches 1 after nine ticks (9 × 0.12 = 1.08, clamped).
            alpha = ending ? Math.Max(0, alpha - 0.12f) : Math.Min(1, alpha + 0.12f);
            if (ending && alpha <= 0) { anim.Stop(); Visible = false; }
            Invalidate();
        };
    }

    public void Begin(Form host, bool centered = false)
    {
        // A second Begin on the same host does not add the control again, but it restarts the fade
        // from 0.
        if (Parent != host) host.Controls.Add(this);
        if (BootText != null) Width = Ui.S(320);
        Location = centered
            ? new Point((host.ClientSize.Width - Width) / 2, (host.ClientSize.Height - Height) / 2)
            : new Point((host.ClientSize.Width - Width) / 2, host.ClientSize.Height - Height - Ui.S(28));
        started = DateTime.UtcNow;
        ending = false;
        alpha = 0;
        Visible = true;
        BringToFront();
        anim.Start();
    }

    // The animation timer goes with the control.
    protected override void Dispose(bool disposing) { if (disposing) anim.Dispose(); base.Dispose(disposing); }

    public void End()
    {
        // On a hidden pill this does nothing, so a later Begin is not cut short by a stale
        // fade-out.
        if (Visible) ending = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(11, 19, 36));
        // At full fade the fill alpha is 235 out of 255.
        int a = (int)(235 * alpha);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = new GraphicsPath())
        {
            int d = Height - 1;
            path.AddArc(r.X, r.Y, d, d, 90, 180);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
            path.CloseFigure();
            Region = new Region(path);
            using var bg = new SolidBrush(Color.FromArgb(a, 15, 23, 42));
            g.FillPath(bg, path);
        }
        // The ring's diameter is the height less Ui.S(18), and it is centred vertically.
        int s = Height - Ui.S(18);
        var ring = new Rectangle(Ui.S(14), (Height - s) / 2, s, s);
        using (var track = new Pen(Color.FromArgb((int)(60 * alpha), 255, 255, 255), Ui.S(3)))
            g.DrawEllipse(track, ring);
        using (var arc = new Pen(Color.FromArgb(a, 245, 158, 11), Ui.S(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arc, ring, angle, sweep);
        double sec = (DateTime.UtcNow - started).TotalSeconds;
        // The dot count cycles 1, 2, 3 at 2.5 steps per second: at 1.0 s, (int)2.5 = 2, 2 % 3 = 2,
        // plus 1 gives three dots.
        var dots = new string('.', 1 + (int)(sec * 2.5) % 3);
        // Without BootText, the label turns into the slow-connection message with no dots after 4
        // seconds.
        var label = BootText != null ? BootText + dots
            : sec > 4 ? "Connexion lente, patience…" : "Chargement" + dots;
        using var f = new Font("Segoe UI Semibold", 9.5f);
        using var b = new SolidBrush(Color.FromArgb(a, 255, 255, 255));
        using var middle = new StringFormat { LineAlignment = StringAlignment.Center };
        g.DrawString(label, f, b,
            new RectangleF(ring.Right + Ui.S(12), 0, Width - ring.Right - Ui.S(20), Height), middle);
    }
}
