/*
 * Shows a clickable capsule centred near the top of the host form that calls the form's
 * ToggleFullScreen when clicked. ShowPill keeps it up for four seconds and starts a 150 ms poll.
 * Each tick pushes the hide deadline 2.5 seconds ahead while the cursor sits in the form's top
 * strip or over the pill. It then changes visibility only when that differs from the current
 * state. HidePill stops the poll, so the pill stays hidden until the next ShowPill.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraroVo;

// --------------------------------------------------------------------------
// "Quit full screen" control. It appears while the mouse is at the top edge
// of the window or over the pill itself; a click toggles full screen.
// --------------------------------------------------------------------------
public class FullScreenPill : Control
{
    readonly MainForm form;
    readonly System.Windows.Forms.Timer watch = new() { Interval = 150 };
    /// <summary>
    /// UTC deadline; each tick keeps the pill visible while the current time is earlier than this.
    /// </summary>
    DateTime visibleUntil;
    /// <summary>
    /// Set by mouse enter and leave; it keeps the pill alive and switches the fill to the hover
    /// colour.
    /// </summary>
    bool hover;

    public FullScreenPill(MainForm f)
    {
        form = f;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(Ui.S(300), Ui.S(44));
        Cursor = Cursors.Hand;
        Visible = false;
        BackColor = Color.FromArgb(15, 23, 42);

        watch.Tick += (_, _) =>
        {
            var p = form.PointToClient(Cursor.Position);
            // The cursor is mapped to client coordinates, so a cursor left of or above the form
            // gives negative values and fails this test.
            bool near = p.Y >= 0 && p.Y < Ui.S(8) && p.X >= 0 && p.X < form.ClientSize.Width;
            if (near || hover) visibleUntil = DateTime.UtcNow.AddSeconds(2.5);
            bool shouldShow = DateTime.UtcNow < visibleUntil;
            // The pill is placed again only when it reappears, so it follows any change in the
            // form's width without being moved on every tick.
            if (shouldShow != Visible)
            {
                Visible = shouldShow;
                if (shouldShow) { Place(); BringToFront(); }
            }
        };
        Click += (_, _) => form.ToggleFullScreen();
    }

    /// <summary>
    /// Centred horizontally: a client width of 1920 and a pill width of 300 give X = 810.
    /// </summary>
    void Place() => Location = new Point((form.ClientSize.Width - Width) / 2, Ui.S(14));

    public void ShowPill()
    {
        visibleUntil = DateTime.UtcNow.AddSeconds(4);
        Place();
        Visible = true;
        BringToFront();
        watch.Start();
    }

    public void HidePill()
    {
        watch.Stop();
        Visible = false;
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The form's back colour fills the corners outside the capsule.
        g.Clear(form.BackColor);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = new GraphicsPath();
        // Two half-circle arcs whose diameter equals the height, joined by CloseFigure, form the
        // capsule outline.
        int d = Height - 1;
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        using (var dim = new SolidBrush(hover ? Color.FromArgb(37, 99, 235) : Color.FromArgb(235, 15, 23, 42)))
            g.FillPath(dim, path);
        using (var pen = new Pen(Color.FromArgb(90, 255, 255, 255)))
            g.DrawPath(pen, path);
        // The Region is rebuilt on each paint so that drawing and clicks are clipped to the
        // capsule.
        Region = new Region(path);
        using var font = new Font("Segoe UI Semibold", 10f);
        using var text = new SolidBrush(Color.White);
        using var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("✕   Quitter le plein écran  (F11)", font, text, r, centre);
    }
}
