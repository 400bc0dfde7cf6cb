/*
 * Opens a separate window with a WebView2 that uses the environment passed in. Setup runs in the
 * Load handler. It hooks title updates, script-requested closing, downloads and the print script
 * plus its message handler. Ready completes with true once all of that is in place, or false if
 * setup threw, so callers should await it before touching Core.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroVo;

public class PopupForm : Form
{
    readonly WebView2 web;
    /// <summary>
    /// Completed once from the Load handler; TrySetResult does not throw if a result is already
    /// set.
    /// </summary>
    readonly TaskCompletionSource<bool> ready;

    public Task Ready => ready.Task;
    /// <summary>
    /// Null until EnsureCoreWebView2Async has finished.
    /// </summary>
    public CoreWebView2? Core => web.CoreWebView2;

    public PopupForm(CoreWebView2Environment env, Form owner)
    {
        web = new WebView2 { Dock = DockStyle.Fill };
        ready = new TaskCompletionSource<bool>();
        Text = "BraroVo Pro";
        Icon = MainForm.LoadIcon();
        var wa = Screen.FromControl(owner).WorkingArea;
        StartPosition = FormStartPosition.Manual;
        // The window is centred on the owner's screen: a 1920×1040 working area at the origin
        // gives bounds 240, 104, 1440×832.
        Bounds = new Rectangle(wa.X + wa.Width / 8, wa.Y + wa.Height / 10, wa.Width * 3 / 4, wa.Height * 4 / 5);
        Controls.Add(web);

        Load += async (_, _) =>
        {
            try
            {
                await web.EnsureCoreWebView2Async(env);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.DocumentTitleChanged += (_, _) =>
                    Text = web.CoreWebView2.DocumentTitle + " — BraroVo Pro";
                web.CoreWebView2.WindowCloseRequested += (_, _) => Close();
                Downloads.Attach(web.CoreWebView2);

                // Same print command as the main window — without it the
                // record printing inside a popup did nothing.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PrintService.PrintHookScript);
                // Only messages whose "edu" field is "print" are handled; the "format" field goes
                // to PrintPage, and a returned string is shown as a toast only when the owner is a
                // MainForm.
                web.CoreWebView2.WebMessageReceived += async (_, e) =>
                {
                    try
                    {
                        var msg = Json.Read(e.WebMessageAsJson);
                        if (Json.Str(msg, "edu") == "print")
                        {
                            var result = await PrintService.PrintPage(web.CoreWebView2, env, Json.Str(msg, "format"));
                            if (result != null && owner is MainForm mf) mf.Toast(result);
                        }
                    }
                    catch (Exception ex) { Probe.Crash(ex, "popup_print", false); }
                };
                // Signalled last, so any navigation made after awaiting Ready already has the
                // print script and handlers.
                ready.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Probe.Crash(ex, "popup_init", false);
                ready.TrySetResult(false);
            }
        };
    }
}
