/*
 * Checks the main window's full-screen toggle, its per-screen zoom stored relative to a density
 * base, and that window bounds and zoom survive a restart. Private members are reached through
 * App.Field, App.Call and reflection, and every control read or write goes through App.OnUi so
 * that it runs on the UI thread.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class WindowTests
{
    [Fact]
    public void FullScreenZoomDensityAndBoundsKept()
    {
        using (var app = new App())
        {
            var form = app.Form;
            var web = app.Field<WebView2>("web");
            var bar = app.Field<Toolbar>("bar");
            var pill = app.Field<FullScreenPill>("pill");
            // With the default density the starting zoom is 0.9.
            App.Until(() => web.ZoomFactor == 0.9);

            // F11 is sent through ProcessCmdKey, the same way a real key press would arrive.
            app.Call("ProcessCmdKey", new Message(), Keys.F11);
            Assert.True(app.Field<bool>("fullScreen"));
            Assert.Equal((FormBorderStyle.None, false, true), App.OnUi(() => (form.FormBorderStyle, bar.Visible, pill.Visible)));
            // OnClick is protected, so it is invoked by reflection to click the pill, and the
            // click leaves full screen.
            App.OnUi(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pill, new object[] { EventArgs.Empty }));
            Assert.Equal((FormBorderStyle.Sizable, true, false), App.OnUi(() => (form.FormBorderStyle, bar.Visible, pill.Visible)));

            // Zoom is saved per screen under a key built from the form's ScreenKey.
            string key = "zoom_rel:" + App.OnUi(() => (string)typeof(MainForm).GetProperty("ScreenKey", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
            App.OnUi(() => web.ZoomFactor = 0.72);
            // The stored value is relative to the density base: 0.72 / 0.9 = 0.8.
            Assert.Equal("0.8", Settings.Get(key));
            App.OnUi(() => form.Command("density:0"));
            Assert.Equal(0, Settings.GetInt("density", 1));
            // Density 0 keeps the relative zoom, so 0.8 times a base of 0.85 gives 0.68.
            Assert.Equal(0.68, App.OnUi(() => web.ZoomFactor));
            App.OnUi(() => web.ZoomFactor = 1.5);
            // A zoom of 1.5 is pulled back to 1.0, and 1.0 / 0.85 rounds to the stored 1.18.
            App.Until(() => web.ZoomFactor == 1.0);
            Assert.Equal("1.18", Settings.Get(key));

            App.OnUi(() => { form.WindowState = FormWindowState.Normal; form.Bounds = new Rectangle(100, 80, 1000, 700); form.Close(); });
        }
        using var again = new App(fresh: false);
        // The second instance keeps the saved settings, so it reopens at the saved bounds and
        // zoom.
        Assert.Equal((new Rectangle(100, 80, 1000, 700), FormWindowState.Normal), App.OnUi(() => (again.Form.Bounds, again.Form.WindowState)));
        var restored = again.Field<WebView2>("web");
        App.Until(() => restored.ZoomFactor == 1.0);
    }
}
