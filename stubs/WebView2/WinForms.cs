// Stand-in for the WebView2 control: the Windows Forms control itself. It creates its
// CoreWebView2 on EnsureCoreWebView2Async, keeps the zoom factor and paints the address it
// shows as plain text, where the real control would render the page.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        double zoomFactor = 1.0;

        public WebView2()
        {
            BackColor = Color.White;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        // Null until EnsureCoreWebView2Async has run.
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            environment ??= await CoreWebView2Environment.CreateAsync();
            // Events reach the UI thread through BeginInvoke, which needs a window handle, even
            // while the control is hidden.
            _ = Handle;
            CoreWebView2 = new CoreWebView2(this, environment);
            Invalidate();
        }

        public double ZoomFactor
        {
            get => zoomFactor;
            set
            {
                if (value == zoomFactor) return;
                zoomFactor = value;
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> ZoomFactorChanged;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, new Rectangle(8, 8, Math.Max(0, Width - 16), Math.Max(0, Height - 16)),
                Color.DimGray, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
        }

        // A disposed view stops receiving events and messages.
        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
