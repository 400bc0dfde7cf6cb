/*
 * Draws a custom WinForms toolbar and turns clicks on it into command strings for the main form.
 * The setter methods only store display state in fields and call Invalidate. OnPaint then lays
 * everything out from scratch and rebuilds the hits list of command rectangles. The mouse handlers
 * read that list for the hover highlight, the cursor and clicks. Left buttons advance rightward
 * and right buttons advance inward from the edge, and the middle text gets whatever width is left
 * between them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraroVo;

// --------------------------------------------------------------------------
// The window's toolbar: history and site buttons on the left, the school and
// the user, the current status or a short notice in the middle, then the
// connection, the display density and the app's own buttons on the right.
// Every button goes through MainForm.Command.
// --------------------------------------------------------------------------
public class Toolbar : Control
{
    readonly MainForm form;
    /// <summary>
    /// Each toast stays visible for 5000 ms and is then cleared by the Tick handler.
    /// </summary>
    readonly System.Windows.Forms.Timer toastTimer = new() { Interval = 5000 };
    /// <summary>
    /// Rebuilt on every paint, so hit-testing always matches the last drawn layout. Disabled
    /// buttons are never added, so they can be neither hovered nor clicked.
    /// </summary>
    readonly List<(string cmd, Rectangle r)> hits = new();
    readonly ContextMenuStrip densityMenu = new();
    string school = "BraroVo Pro", user = "", status = "", toast = "", net = "", zoom = "", download = "";
    bool warn, canBack, canForward;
    Color netColor = Color.Gray;
    UpdateInfo update;
    /// <summary>
    /// Command name under the mouse, or empty when none; only the button with this name gets the
    /// hover shading.
    /// </summary>
    string hover = "";

    public Toolbar(MainForm f)
    {
        form = f;
        // Full custom painting with double buffering keeps the toolbar from flickering on the
        // frequent Invalidate calls.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = Ui.S(40);
        BackColor = Color.FromArgb(11, 19, 36);
        // The timer stops itself, so it fires once per toast.
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); toast = ""; Invalidate(); };
        for (int i = 0; i < MainForm.DensityNames.Length; i++)
        {
            // Copies the loop index so that each menu item's lambda captures its own value;
            // capturing i directly would give every item the final count.
            int n = i;
            densityMenu.Items.Add(MainForm.DensityNames[i], null, (_, _) => form.Command("density:" + n));
        }
    }

    /// <summary>
    /// An empty school name falls back to the product name.
    /// </summary>
    public void SetSchool(School s) { school = s.Name != "" ? s.Name : "BraroVo Pro"; Invalidate(); }
    /// <summary>
    /// Name N with role R shows "N · R", and N alone shows just "N". An empty name hides the role
    /// as well.
    /// </summary>
    public void SetUser(string name, string role) { user = name == "" ? "" : name + (role != "" ? " · " + role : ""); Invalidate(); }
    /// <summary>
    /// null becomes empty so that the paint code's comparisons with "" hold.
    /// </summary>
    public void SetStatus(string text, bool isWarning) { status = text ?? ""; warn = isWarning; Invalidate(); }
    public void SetHistory(bool back, bool forward) { canBack = back; canForward = forward; Invalidate(); }
    /// <summary>
    /// While update is non-null, a highlighted update button showing its version appears on the
    /// right.
    /// </summary>
    public void SetUpdate(UpdateInfo u, bool silent) { update = u; Invalidate(); }

    public void SetNet(NetReport r)
    {
        (net, netColor) = r.State switch
        {
            NetState.Good => ("En ligne", Color.FromArgb(34, 197, 94)),
            NetState.Slow => ("Connexion lente", Color.FromArgb(245, 158, 11)),
            NetState.VerySlow => ("Très lente", Color.FromArgb(249, 115, 22)),
            NetState.ServerDown => ("Serveur injoignable", Color.FromArgb(239, 68, 68)),
            NetState.Offline => ("Hors connexion", Color.FromArgb(239, 68, 68)),
            _ => ("", Color.Gray)
        };
        Invalidate();
    }

    public void SetDownload(string name, double frac, bool done)
    {
        // frac is a 0–1 fraction: 0.456 shows "⬇ name · 46 %", and a negative value shows only the
        // name. done clears the download text so the status shows again.
        download = done ? "" : "⬇ " + name + (frac >= 0 ? " · " + Math.Round(frac * 100) + " %" : "");
        Invalidate();
    }

    public void SetZoom(double rel, double factor, string densityName)
    {
        // A factor of 1.25 with density name D shows "D · 125 %". The density button appears only
        // once this has been called, since an empty zoom hides it.
        zoom = densityName + " · " + Math.Round(factor * 100) + " %";
        Invalidate();
    }

    public void Toast(string text)
    {
        // Empty text is ignored, so it never wipes a toast that is still showing.
        if (string.IsNullOrEmpty(text)) return;
        toast = text;
        // Stop then Start restarts the countdown, so every new toast gets the full 5 seconds.
        toastTimer.Stop();
        toastTimer.Start();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // Cleared before drawing because Button re-adds every enabled button as it is drawn.
        hits.Clear();
        using var font = new Font("Segoe UI", 9f);
        using var bold = new Font("Segoe UI Semibold", 9.5f);
        int pad = Ui.S(6), x = pad;

        // Left: history and site buttons, then the school and the user (a click opens the accounts).
        x = Button(g, font, x, "back", "◀", canBack);
        x = Button(g, font, x, "forward", "▶", canForward);
        x = Button(g, font, x, "reload", "⟳", true);
        x = Button(g, font, x, "home", "⌂", true);
        // The school and user button sits an extra pad away from the history buttons and is drawn
        // in white.
        x = Button(g, bold, x + pad, "accounts", school + (user != "" ? "  —  " + user : ""), true, Color.White);

        // Right, from the edge inwards.
        int right = Width - pad;
        right = ButtonLeft(g, font, right, "fullscreen", "⛶");
        right = ButtonLeft(g, font, right, "hub", "Centre de contrôle");
        if (update != null) right = ButtonLeft(g, font, right, "update", "Mettre à jour (" + update.Version + ")", Color.FromArgb(245, 158, 11));
        right = ButtonLeft(g, font, right, "sync", "Synchroniser");
        right = ButtonLeft(g, font, right, "offline", "Hors ligne");
        if (zoom != "") right = ButtonLeft(g, font, right, "density", zoom);
        if (net != "")
        {
            var size = g.MeasureString(net, font);
            // The text width plus Ui.S(18) covers the Ui.S(8) dot, the gap to the text at Ui.S(12)
            // and a trailing margin.
            right -= (int)size.Width + Ui.S(18);
            using (var dot = new SolidBrush(netColor)) g.FillEllipse(dot, right, (Height - Ui.S(8)) / 2, Ui.S(8), Ui.S(8));
            using (var text = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                g.DrawString(net, font, text, right + Ui.S(12), (Height - size.Height) / 2);
        }

        // Middle: a notice first, else a download, else the status.
        string middle = toast != "" ? toast : download != "" ? download : status;
        // The middle text is drawn only when more than Ui.S(40) remains between the two sides. It
        // is clipped with an ellipsis to that gap.
        if (middle != "" && right - x > Ui.S(40))
        {
            // A toast is orange, a warning status is amber, and anything else is translucent
            // white.
            var color = toast != "" ? Color.FromArgb(245, 158, 11) : warn ? Color.FromArgb(251, 191, 36) : Color.FromArgb(200, 255, 255, 255);
            using var b = new SolidBrush(color);
            g.DrawString(middle, font, b, new RectangleF(x + pad, 0, right - x - 2 * pad, Height),
                new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
        }
    }

    /// <summary>
    /// Returns the x where the next button starts, Ui.S(2) past this one. The rectangle keeps a
    /// Ui.S(6) margin above and below, and only enabled buttons are shaded on hover and registered
    /// for clicks.
    /// </summary>
    int Button(Graphics g, Font font, int x, string cmd, string label, bool enabled, Color? color = null)
    {
        var size = g.MeasureString(label, font);
        var r = new Rectangle(x, Ui.S(6), (int)size.Width + Ui.S(14), Height - Ui.S(12));
        if (enabled && hover == cmd)
            using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillRectangle(b, r);
        using (var text = new SolidBrush(enabled ? color ?? Color.FromArgb(220, 255, 255, 255) : Color.FromArgb(70, 255, 255, 255)))
            g.DrawString(label, font, text, r, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap });
        if (enabled) hits.Add((cmd, r));
        return r.Right + Ui.S(2);
    }

    /// <summary>
    /// Measures first so that the button ends exactly at right, then returns the edge for the next
    /// button, Ui.S(2) further left.
    /// </summary>
    int ButtonLeft(Graphics g, Font font, int right, string cmd, string label, Color? color = null)
    {
        int w = (int)g.MeasureString(label, font).Width + Ui.S(14);
        Button(g, font, right - w, cmd, label, true, color);
        return right - w - Ui.S(2);
    }

    string HitAt(Point p)
    {
        foreach (var (cmd, r) in hits) if (r.Contains(p)) return cmd;
        return "";
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var h = HitAt(e.Location);
        Cursor = h != "" ? Cursors.Hand : Cursors.Default;
        // Repaints only when the hovered command changes, not on every mouse move.
        if (h != hover) { hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    /// <summary>
    /// Clears the highlight when the mouse leaves, since no further move events arrive.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = ""; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var cmd = HitAt(e.Location);
        // The density button opens its menu at the click point instead of sending a command; the
        // menu items then send "density:" followed by the item index.
        if (cmd == "density") densityMenu.Show(this, e.Location);
        else if (cmd != "") form.Command(cmd);
    }
}
