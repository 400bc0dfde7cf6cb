/*
 * Covers each sign-in route end to end. These are a password with a wrong then a right secret, and
 * a computer that an administrator must approve before the session starts. The others are a QR
 * code, parent sign-in with one-time parent activation, a cancelled Google return delivered the
 * way a second start delivers it, and switching between saved accounts. Each test resets the
 * profile with App.Fresh, saves the school or signs in through the test Server, then opens App
 * without resetting, so the page starts from that state. Commands go in with Page, and the page's
 * posts and views are awaited in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class SignInTests
{
    [Fact]
    public void PasswordSignInSavesSessionAndAsksForLockCode()
    {
        using var server = new Server();
        App.Fresh();
        server.School().Save();
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("login");
        app.Page("{\"cmd\":\"login\",\"user\":\"prof.lukusa\",\"pass\":\"faux\"}");
        // A wrong password leaves the page on login with the generic French refusal posted as
        // auth-error.
        Assert.Equal("Identifiant, mot de passe ou code incorrect.", Json.Str(app.Post("auth-error"), "message"));
        app.Page("{\"cmd\":\"login\",\"user\":\"prof.lukusa\",\"pass\":\"Enseignant2026\"}");
        var setup = app.View("setup");
        Assert.True(Auth.SignedIn);
        Assert.Equal("enseignant", Auth.UserRole);
        // The account list sent to the setup view holds one entry, and that entry carries no token
        // field, so the session token is not handed to the page.
        var accounts = (object[])setup["accounts"];
        Assert.Single(accounts);
        Assert.False(((Dictionary<string, object>)accounts[0]).ContainsKey("token"));
    }

    [Fact]
    public void DeviceWaitsForApprovalThenContinues()
    {
        using var server = new Server();
        App.Fresh();
        server.School().Save();
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("login");
        app.Page("{\"cmd\":\"login\",\"user\":\"secretariat\",\"pass\":\"Secretariat2026\"}");
        Assert.StartsWith("Cet ordinateur doit être approuvé", Json.Str(app.Post("device-wait"), "message"));
        // Cancelling drops the private pollToken. The second attempt gets a new token, and once
        // the admin endpoint approves it, the program reaches setup without any further command,
        // signed in with the secretary role.
        app.Page("{\"cmd\":\"cancel-device\"}");
        app.View("login");
        Assert.Null(app.Field<string>("pollToken"));
        app.Page("{\"cmd\":\"login\",\"user\":\"secretariat\",\"pass\":\"Secretariat2026\"}");
        app.Post("device-wait");
        Assert.False(Auth.SignedIn);
        var token = app.Field<string>("pollToken");
        Assert.Equal("approved", Json.Str(server.Admin("/admin/device", new { poll_token = token, decision = "approve" }), "status"));
        app.View("setup");
        Assert.True(Auth.SignedIn);
        Assert.Equal("secretaire", Auth.UserRole);
    }

    [Fact]
    public void QrParentActivationAndGoogleSignIns()
    {
        using var server = new Server();
        App.Fresh();
        server.School().Save();
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        app.View("login");
        app.Page("{\"cmd\":\"login-qr\",\"code\":\"QR-PROF-2B8D41\"}");
        app.View("setup");
        Assert.Equal("Didier Lukusa", Auth.UserName);
        app.Page("{\"cmd\":\"login-parent\",\"user\":\"P-10001\",\"pass\":\"Parent2026\"}");
        app.View("setup");
        Assert.Equal("parent", Auth.UserRole);

        // Activation creates a new parent login with a ten-character password shown on
        // parent-ready, and parent-continue signs in with it. Sending the same code again is
        // refused as already used.
        app.Page("{\"cmd\":\"activate-parent\",\"code\":\"ACT-4821-XK\"}");
        var ready = app.Post("parent-ready");
        Assert.Equal("P-10002", Json.Str(ready, "login"));
        Assert.Equal(10, Json.Str(ready, "password").Length);
        app.Page("{\"cmd\":\"parent-continue\"}");
        app.View("setup");
        Assert.Equal("Parent de Kevin Ilunga", Auth.UserName);
        app.Page("{\"cmd\":\"activate-parent\",\"code\":\"ACT-4821-XK\"}");
        Assert.StartsWith("Ce code d'activation a déjà été utilisé", Json.Str(app.Post("auth-error"), "message"));

        // A return link with a state but no code counts as a cancelled Google sign-in, and the
        // login view carries that error.
        app.Page("{\"cmd\":\"google\"}");
        app.Post("google-wait");
        CopyData(app, "brarovo://auth?state=x");
        var login = app.View("login");
        Assert.Equal("Connexion Google annulée.", Json.Str((Dictionary<string, object>)login["data"], "error"));
    }

    [Fact]
    public void SavedAccountsSwitchToANewSessionAndForget()
    {
        using var server = new Server();
        App.Fresh();
        server.SignIn("eleve.mavinga", "Eleve2026");
        server.SignIn("prof.lukusa", "Enseignant2026", "2580");
        // Accounts()[0] is the later sign-in, the one with PIN 2580, and [1] the earlier one;
        // their keys identify them in the commands below.
        string prof = Auth.Accounts()[0]["key"].ToString(), eleve = Auth.Accounts()[1]["key"].ToString();
        using var app = new App(fresh: false);
        app.Page("{\"cmd\":\"ready\"}");
        // With a PIN saved, the start stops at the lock view, and unlocking opens the school site.
        app.View("lock");
        app.Page("{\"cmd\":\"unlock\",\"pin\":\"2580\"}");
        app.Navigated(server.SchoolUrl);
        // Form commands must run on the UI thread, hence OnUi.
        App.OnUi(() => app.Form.Command("accounts"));
        app.View("login");
        app.Page(Json.Write(new { cmd = "account", key = eleve }));
        app.Navigated(server.SchoolUrl);
        Assert.Equal("Grâce Mavinga", Auth.UserName);
        // Switching to a saved account starts its session and announces it in a toast.
        Assert.Equal("Vous êtes maintenant connecté en tant que Grâce Mavinga.", app.Bar<string>("toast"));
        // Forgetting the other account leaves only the current one in the login list.
        app.Page(Json.Write(new { cmd = "forget-account", key = prof }));
        var accounts = (object[])app.View("login")["accounts"];
        Assert.Equal(new[] { eleve }, accounts.Select(a => Json.Str((Dictionary<string, object>)a, "key")));
    }

    /// <summary>
    /// Matches the Win32 COPYDATASTRUCT layout: a tag, a byte count and a pointer to the bytes.
    /// </summary>
    struct CopyDataStruct { public IntPtr dwData; public int cbData; public IntPtr lpData; }

    // WM_COPYDATA as a second start sends it (Program.Forward).
    static void CopyData(App app, string link)
    {
        // The link is sent as UTF-16, and the terminating null is counted in cbData.
        byte[] bytes = Encoding.Unicode.GetBytes(link + "\0");
        // Both blocks are unmanaged memory, so the pointers stay valid while WndProc reads them;
        // the finally block frees them even if the call throws.
        IntPtr text = Marshal.AllocHGlobal(bytes.Length), data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CopyDataStruct)));
        try
        {
            Marshal.Copy(bytes, 0, text, bytes.Length);
            Marshal.StructureToPtr(new CopyDataStruct { dwData = IntPtr.Zero, cbData = bytes.Length, lpData = text }, data, false);
            // The form's WndProc is called directly with message 0x004A, whose lParam points at
            // the structure.
            app.Call("WndProc", Message.Create(IntPtr.Zero, 0x004A, IntPtr.Zero, data));
        }
        finally { Marshal.FreeHGlobal(text); Marshal.FreeHGlobal(data); }
    }
}
