/*
 * Draws a strip filled from the left edge to Width × pos. Start resets the strip, and while active
 * each 16 ms tick moves the target 2% of the way toward 0.95, capped at 0.92. On every tick pos
 * closes 18% of its gap to the target. Done sets the target to 1, and once pos passes 0.995 both
 * values reset to zero and the timer stops.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraroVo;

// --------------------------------------------------------------------------
// Thin amber progress strip: it creeps forward while work is running, then
// completes and resets.
// --------------------------------------------------------------------------
public class ProgressStrip : Control
{
    readonly System.Windows.Forms.Timer t = new() { Interval = 16 };
    float pos, target;
    bool active;
    public Color Accent = Color.FromArgb(245, 158, 11);

    public ProgressStrip()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(11, 19, 36);
        t.Tick += (_, _) =>
        {
            // From a target of 0.25, one tick gives 0.25 + 0.70 × 0.02 = 0.264, and each later
            // step is smaller.
            if (active) target = Math.Min(0.92f, target + (0.95f - target) * 0.02f);
            pos += (target - pos) * 0.18f;
            if (!active && pos > 0.995f) { pos = 0; target = 0; t.Stop(); }
            Invalidate();
        };
    }

    public void Start()  { active = true; pos = 0.02f; target = 0.25f; t.Start(); }
    public void Done()   { active = false; target = 1f; t.Start(); }
    // The timer goes with the control.
    protected override void Dispose(bool disposing) { if (disposing) t.Dispose(); base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // At zero nothing is filled, so only the back colour shows.
        if (pos <= 0) return;
        using var b = new SolidBrush(Accent);
        e.Graphics.FillRectangle(b, 0, 0, Width * pos, Height);
    }
}
