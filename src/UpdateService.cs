/*
 * Runs a Windows service that installs application updates requested over a local named pipe. Loop
 * serves one client at a time and hands it to Handle. Handle reads one JSON line and has Stage
 * copy the package into the shared folder and check its hash, signature (UpdateTrust), UpgradeCode
 * and version (Msi). It then answers and queues Install on the thread pool. Install closes running
 * copies of the application and runs msiexec silently, leaving a relaunch flag that
 * RelaunchPending uses to reopen the application through UserSession.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace BraroVo
{
    /// <summary>
    /// Service Windows « BraroVoProUpdate ». Il installe, pour la machine, les mises à jour
    /// demandées par l'application via un canal nommé local.
    ///
    /// Le paquet est copié dans le dossier partagé du service, son empreinte puis sa signature
    /// sont vérifiées, puis on exige qu'il soit bien un paquet BraroVo Pro et qu'il soit plus
    /// récent que la version installée. Seuls les paquets qui passent ces contrôles sont installés.
    /// </summary>
    public class UpdateService : ServiceBase
    {
        /// <summary>
        /// Pipe listener thread; background so it never keeps the process alive on its own.
        /// </summary>
        private Thread worker;
        /// <summary>
        /// Set by OnStop and read by the listener thread without a lock; volatile so the loop sees
        /// the change.
        /// </summary>
        private volatile bool stopping = false;

        /// <summary>
        /// Gives the session of the process at the other end of the pipe; Handle uses it to know
        /// where to relaunch the application.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientSessionId(IntPtr pipe, out uint sessionId);

        // Évite deux installations simultanées.
        private static readonly object InstallGate = new object();

        // Paquet contrôlé, tenu ouvert jusqu'à la fin de son installation.
        private FileStream stagedHold;

        public UpdateService()
        {
            // AutoLog is off; the service records its events itself through Log in the shared
            // folder.
            ServiceName = "BraroVoProUpdate";
            CanStop = true;
            AutoLog = false;
        }

        private string LogFile { get { return Path.Combine(UpdateChannel.SharedDir, "update-service.log"); } }
        /// <summary>
        /// Swallows every exception, so a locked or missing log file never interrupts pipe handling
        /// or an installation; each entry is local time in the sortable "s" format followed by the
        /// message.
        /// </summary>
        private void Log(string m) { try { File.AppendAllText(LogFile, DateTime.Now.ToString("s") + "  " + m + Environment.NewLine); } catch { } }

        protected override void OnStart(string[] args)
        {
            stopping = false;
            // The listener blocks in WaitForConnection, so it runs on its own thread and OnStart
            // can return immediately.
            worker = new Thread(Loop) { IsBackground = true, Name = "pipe" };
            worker.Start();
            // Une réouverture de l'application peut être restée en attente : on l'effectue
            // au démarrage du service.
            ThreadPool.QueueUserWorkItem(_ => RelaunchPending());
        }

        protected override void OnStop()
        {
            // The flag is set first, then the listener is woken. WaitForConnection has no timeout,
            // so a throwaway client connection (up to 300 ms) unblocks it; Loop then sees stopping
            // and breaks. Failures are ignored, e.g. when no pipe instance is listening.
            stopping = true;
            try { using (var c = new NamedPipeClientStream(".", UpdateChannel.PipeName)) c.Connect(300); } catch { }
        }

        private void Loop()
        {
            while (!stopping)
            {
                try
                {
                    var security = new PipeSecurity();
                    // Aussi bien le service lui-même que les utilisateurs connectés peuvent s'y
                    // adresser — indispensable pour que l'application d'un enseignant se rebranche.
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

                    // A new pipe instance is created for every client. With
                    // maxNumberOfServerInstances 1, only one client is served at a time; the next
                    // waits until Handle returns and the loop recreates the pipe.
                    using (var pipe = new NamedPipeServerStream(UpdateChannel.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, security))
                    {
                        pipe.WaitForConnection();
                        // A connection arriving after OnStop set the flag is the wake-up
                        // connection from OnStop, not a request, so it is dropped unread.
                        if (stopping) break;
                        Handle(pipe);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, whether creating the pipe or handling a request, ends up here;
                    // the one-second pause keeps a persistent error, such as the pipe name being
                    // taken, from spinning the loop.
                    Log("pipe: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        private void Handle(NamedPipeServerStream pipe)
        {
            // Protocol: one UTF-8 JSON line in, one JSON line out. The writer omits the BOM and
            // flushes every line, so the client gets the answer before the pipe is closed.
            var reader = new StreamReader(pipe, Encoding.UTF8);
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };

            string line = reader.ReadLine() ?? "";
            // ReadLine has already consumed the whole line; the cap only rejects requests longer
            // than 8192 characters before they are parsed.
            if (line.Length > 8192) { writer.WriteLine("{\"ok\":false,\"error\":\"requête trop longue\"}"); return; }

            var request = Json.Read(line);
            uint session = 0;
            // The session stays 0 if the call fails; Install then writes 0 to the flag and
            // RelaunchPending ignores it, so nothing is relaunched.
            GetNamedPipeClientSessionId(pipe.SafePipeHandle.DangerousGetHandle(), out session);

            string staged;
            // The client sends the package path ("msi") and its expected SHA-256 ("sha256"); the
            // hash is lowercased before Stage compares it exactly with Hash.Sha256File's result.
            var error = Stage(Json.Str(request, "msi"), Json.Str(request, "sha256").ToLowerInvariant(), out staged);
            if (error != null)
            {
                Log("refusé : " + error);
                writer.WriteLine(Json.Write(new Dictionary<string, object> { { "ok", false }, { "error", error } }));
                return;
            }

            // La réponse part tout de suite : l'application n'a aucune raison d'attendre la fin
            // d'une installation qui la ferme.
            writer.WriteLine("{\"ok\":true}");
            // With "relaunch" true, Install receives the client's session; otherwise -1, which
            // makes Install skip writing the relaunch flag.
            bool relaunch = Json.Bool(request, "relaunch");

            // Ownership of the open package stream moves from the field to the work item, which
            // disposes it only after Install returns, so the staged file stays locked through
            // msiexec. Clearing the field keeps a later request from seeing a stale handle.
            var hold = stagedHold;
            stagedHold = null;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Install(staged, relaunch ? (int)session : -1); }
                finally { if (hold != null) hold.Dispose(); }
            });
        }

        /// <summary>Copie, vérifie et contrôle le paquet. Renvoie le motif de refus, ou null.</summary>
        private string Stage(string source, string sha, out string staged)
        {
            // Cheap checks come first: the source must be an existing file ending in .msi, and the
            // hash must be 64 characters, the length of hex SHA-256. Every refusal returns a
            // message and leaves staged null.
            staged = null;
            if (source == "" || !source.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
                return "paquet introuvable";
            if (sha.Length != 64) return "empreinte absente";

            string dir = UpdateChannel.SharedDir;
            string dest = Path.Combine(dir, "BraroVoPro-update.msi");
            // Always copied to the same fixed name, overwriting an earlier copy; all checks and
            // the installation then use this copy, never the client's path.
            File.Copy(source, dest, true);

            // Le paquet reste ouvert en lecture partagée, sans écriture ni suppression possibles,
            // depuis les contrôles jusqu'à la fin de l'installation.
            var hold = new FileStream(dest, FileMode.Open, FileAccess.Read, FileShare.Read);
            bool accepted = false;
            try
            {
                // Each refusal releases the stream before deleting, because the file cannot be
                // deleted while this handle, opened without delete sharing, is still open.
                if (Hash.Sha256File(dest) != sha) { hold.Dispose(); File.Delete(dest); return "empreinte différente"; }

                string trust = UpdateTrust.Check(dest);
                if (trust != null) { hold.Dispose(); File.Delete(dest); return trust; }

                // À ce stade la signature est acceptée ; reste à s'assurer qu'il s'agit d'BraroVo
                // Pro et pas d'un autre logiciel qui transiterait par là.
                var product = Msi.Property(dest, "UpgradeCode");
                var version = Msi.Property(dest, "ProductVersion");
                // Only the expected UpgradeCode is accepted; Msi.Property returns an empty string
                // on any read error, which also fails this comparison.
                if (!string.Equals(product, "{6F1C2B7E-3D4A-4E8B-9C21-5A7D0E9B4F12}", StringComparison.OrdinalIgnoreCase))
                { hold.Dispose(); File.Delete(dest); return "ce n'est pas un paquet BraroVo Pro"; }

                Version candidate, current;
                // Both sides must parse as Version, and the candidate must be strictly newer. With
                // Config.Version "2.3.0", "2.3.1" passes, while "2.3.0" or an unparsable value is
                // refused. Components compare numerically, so "2.10" is newer than "2.9".
                if (!Version.TryParse(version, out candidate) || !Version.TryParse(Config.Version, out current) || candidate <= current)
                { hold.Dispose(); File.Delete(dest); return "version non plus récente (" + version + ")"; }

                accepted = true;
            }
            finally
            {
                // Also covers exceptions thrown by the checks, so the file handle is never left
                // open when Stage fails.
                if (!accepted) hold.Dispose();
            }

            // Only an accepted package reaches here; Handle takes this stream over and disposes it
            // after installation.
            stagedHold = hold;
            staged = dest;
            return null;
        }

        /// <summary>
        /// Installation silencieuse, puis réouverture de l'application pour l'enseignant qu'elle
        /// a fermée. Toutes les sessions de l'application sont fermées : le MSI remplace les
        /// fichiers, mais l'exécutable en cours persiste en mémoire.
        /// </summary>
        private void Install(string msi, int session)
        {
            // InstallGate is static and held for the whole installation, so two queued requests
            // run msiexec one after the other, never together.
            lock (InstallGate)
            {
                try
                {
                    // Un seul chemin : celui de l'installation existante. On la retrouve par le
                    // processus en fonctionnement — son MainModule est l'exécutable tel qu'il a
                    // été démarré, quel que soit le fichier du paquet.
                    string appPath = Process.GetCurrentProcess().MainModule.FileName;

                    // CloseMainWindow asks each copy to close normally. The loop below re-queries
                    // every 500 ms for at most 60 tries (30 s); installation then proceeds whether
                    // or not every copy has exited.
                    foreach (var p in OtherAppProcesses(appPath))
                        try { p.CloseMainWindow(); } catch { }
                    for (int tries = 0; tries < 60 && OtherAppProcesses(appPath).Any(); tries++) Thread.Sleep(500);

                    // Written before msiexec runs, so a relaunch survives a stop and restart of
                    // this service during installation: OnStart calls RelaunchPending, which picks
                    // the flag up.
                    if (session >= 0)
                        File.WriteAllText(Path.Combine(UpdateChannel.SharedDir, "relaunch.txt"), session.ToString());

                    string log = Path.Combine(UpdateChannel.SharedDir, "install.log");
                    Log("installation silencieuse de " + Msi.Property(msi, "ProductVersion"));

                    // /i installs, /qn shows no UI, /norestart suppresses reboots, EDU_SILENT=1 is
                    // passed to the package as a property, and /l*v writes a verbose log to
                    // install.log.
                    var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                        "/i \"" + msi + "\" /qn /norestart EDU_SILENT=1 /l*v \"" + log + "\"") { UseShellExecute = false, CreateNoWindow = true };
                    using (var p = Process.Start(psi))
                    {
                        // Blocks this pool thread, still holding InstallGate, until msiexec exits;
                        // last-update.json then records the exit code and UTC time, replacing the
                        // previous result.
                        p.WaitForExit();
                        Log("msiexec terminé : code " + p.ExitCode);
                        File.WriteAllText(Path.Combine(UpdateChannel.SharedDir, "last-update.json"),
                            Json.Write(new Dictionary<string, object> { { "code", p.ExitCode }, { "at", DateTime.UtcNow.ToString("o") } }));

                        // 3010 = redémarrage réclamé mais l'installation est faite : l'application
                        // ne doit pas rester fermée.
                        if (p.ExitCode != 0 && p.ExitCode != 3010)
                            RelaunchPending();
                    }
                }
                catch (Exception ex) { Log("installation : " + ex.Message); RelaunchPending(); /* ne jamais laisser la salle sans application */ }
            }
        }

        /// <summary>Réouvre l'application pour la session qui l'avait menée à la mise à jour.</summary>
        private void RelaunchPending()
        {
            // Single-use flag file holding the session number written by Install.
            string flag = Path.Combine(UpdateChannel.SharedDir, "relaunch.txt");
            try
            {
                if (!File.Exists(flag)) return;
                int session;
                int.TryParse(File.ReadAllText(flag).Trim(), out session);
                // Deleted before launching, so each flag gives exactly one attempt even if the
                // launch fails; a missing or unparsable number gives 0 and nothing is launched.
                File.Delete(flag);
                if (session <= 0) return;

                Thread.Sleep(1500);
                // The program relaunched is this service's own executable, started with --updated
                // in the user's session.
                string target = Process.GetCurrentProcess().MainModule.FileName;
                string err = UserSession.Launch((uint)session, target, "--updated");
                Log(err == null ? "application rouverte (session " + session + ")" : "réouverture impossible : " + err);
            }
            catch (Exception ex) { Log("réouverture : " + ex.Message); }
        }

        private static IEnumerable<Process> OtherAppProcesses(string exe)
        {
            // The service runs the same image, so it is excluded by process id, and anything in
            // session 0 is skipped. Only copies in user sessions count as the application. Results
            // are yielded lazily, so each call takes a fresh snapshot.
            int me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                if (p.Id != me && p.SessionId != 0) yield return p;
        }
    }

    /// <summary>
    /// Vérifie la signature d'un fichier AVANT qu'on le confie à msiexec.
    /// Un certificat épinglé (SigningPins) est accepté même si sa racine n'est pas approuvée ;
    /// sinon, il faut une signature Authenticode valide au nom de l'éditeur attendu.
    /// </summary>
    public static class UpdateTrust
    {
        /// <summary>
        /// Action identifier passed to WinVerifyTrust.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// HRESULTs that Check tolerates for pinned certificates only.
        /// </summary>
        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
        private const int CERT_E_CHAINING = unchecked((int)0x800B010A);
        private const int CERT_E_UNTRUSTEDTESTROOT = unchecked((int)0x800B010D);

        [System.Runtime.InteropServices.DllImport("wintrust.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData; public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice; public IntPtr pFile; public uint dwStateAction;
            public IntPtr hWVTStateData; public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public IntPtr pSignatureSettings;
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

        /// <summary>
        /// Has Windows verify the file's Authenticode signature without UI and without revocation
        /// checks; the result is 0 when trusted, otherwise an HRESULT such as CERT_E_UNTRUSTEDROOT.
        /// </summary>
        private static int Verify(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = path };
            // The file-info struct must live in unmanaged memory because WINTRUST_DATA holds only
            // a pointer to it; the finally block frees it whatever WinVerifyTrust returns.
            IntPtr pFile = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileInfo));
            try
            {
                System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = pFile,
                    dwStateAction = 0,
                    dwProvFlags = 0x00000080, // WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                // A window handle of -1 means no interactive window; dwStateAction 0 keeps no
                // state, so nothing has to be released afterwards.
                return WinVerifyTrust((IntPtr)(-1), GenericVerifyV2, ref data);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(pFile); }
        }

        /// <summary>Vérifie la confiance d'un fichier. Renvoie le motif de refus, ou null si tout est bon.</summary>
        public static string Check(string path)
        {
            X509Certificate2 signer;
            // CreateFromSignedFile throws when the file carries no Authenticode signature, which
            // maps to the unsigned refusal; the certificate it returns is the signer whose
            // thumbprint and name are checked below.
            try { signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); }
            catch { return "paquet non signé"; }

            // Verification runs even for pinned certificates, because a pin only tolerates chain
            // and root errors; any other non-zero result, such as a bad signature, is refused
            // either way.
            int result = Verify(path);

            // Tout d'abord l'épinglage.
            bool pinned = false;
            // Thumbprints match case-insensitively. Example: a pinned certificate whose chain ends
            // at an untrusted root yields 0x800B0109 and is accepted; the same result for an
            // unpinned certificate falls through and is refused.
            foreach (var t in SigningPins.Thumbprints)
                if (string.Equals(t, signer.Thumbprint, StringComparison.OrdinalIgnoreCase)) { pinned = true; break; }

            // Certificat épinglé : une racine non approuvée ou une chaîne incomplète est tolérée.
            if (pinned && (result == 0 || result == CERT_E_UNTRUSTEDROOT || result == CERT_E_CHAINING || result == CERT_E_UNTRUSTEDTESTROOT))
                return null;
            // Repli : signature Authenticode valide et éditeur attendu.
            if (result == 0 && string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), "AlviTo", StringComparison.OrdinalIgnoreCase))
                return null;
            // X8 shows the negative HRESULT as eight hex digits, e.g. -2146762487 becomes
            // 800B0109.
            return "signature refusée (0x" + result.ToString("X8") + ", " + signer.Subject + ")";
        }
    }

    /// <summary>Lit les propriétés d'un paquet .msi (UpgradeCode, ProductVersion) sans l'installer.</summary>
    public static class Msi
    {
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint MsiOpenDatabase(string path, IntPtr persist, out IntPtr db);
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint MsiDatabaseOpenView(IntPtr db, string query, out IntPtr view);
        [System.Runtime.InteropServices.DllImport("msi.dll")]
        private static extern uint MsiViewExecute(IntPtr view, IntPtr record);
        [System.Runtime.InteropServices.DllImport("msi.dll")]
        private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint MsiRecordGetString(IntPtr record, uint field, System.Text.StringBuilder value, ref uint len);
        [System.Runtime.InteropServices.DllImport("msi.dll")]
        private static extern uint MsiCloseHandle(IntPtr h);

        /// <summary>
        /// Reads one row of the package's Property table. Every failure, including a missing
        /// property or an exception, yields an empty string, so callers cannot tell the two apart.
        /// </summary>
        public static string Property(string path, string name)
        {
            IntPtr db = IntPtr.Zero, view = IntPtr.Zero, rec = IntPtr.Zero;
            try
            {
                if (MsiOpenDatabase(path, IntPtr.Zero, out db) != 0) return "";
                // Single quotes are stripped from the name so it cannot close the quoted literal
                // in the query.
                if (MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property` = '" + name.Replace("'", "") + "'", out view) != 0) return "";
                if (MsiViewExecute(view, IntPtr.Zero) != 0) return "";
                if (MsiViewFetch(view, out rec) != 0) return "";
                // The buffer holds 256 characters; a longer value makes MsiRecordGetString return
                // a non-zero code, and the method then returns an empty string.
                var sb = new System.Text.StringBuilder(256); uint len = 256;
                return MsiRecordGetString(rec, 1, sb, ref len) == 0 ? sb.ToString() : "";
            }
            catch { return ""; }
            finally
            {
                // Handles are closed in reverse order of opening, each only if it was obtained.
                if (rec != IntPtr.Zero) MsiCloseHandle(rec);
                if (view != IntPtr.Zero) MsiCloseHandle(view);
                if (db != IntPtr.Zero) MsiCloseHandle(db);
            }
        }
    }

    /// <summary>
    /// Lance un programme dans la session graphique d'un utilisateur (réouverture après mise à jour),
    /// via WTSQueryUserToken, CreateEnvironmentBlock et CreateProcessAsUser.
    /// </summary>
    internal static class UserSession
    {
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [System.Runtime.InteropServices.DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [System.Runtime.InteropServices.DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr env);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string app, string cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
            public int dwX; public int dwY; public int dwXSize; public int dwYSize; public int dwXCountChars; public int dwYCountChars; public int dwFillAttribute;
            public int dwFlags; public short wShowWindow; public short cbReserved2; public IntPtr lpReserved2; public IntPtr hStdInput; public IntPtr hStdOutput; public IntPtr hStdError;
        }
        private struct PROCESS_INFORMATION { public IntPtr hProcess; public IntPtr hThread; public int dwProcessId; public int dwThreadId; }

        /// <summary>Renvoie null si le lancement a réussi, sinon le motif.</summary>
        public static string Launch(uint session, string exe, string args)
        {
            IntPtr token;
            // WTSQueryUserToken needs the SE_TCB_NAME privilege held by LocalSystem, and fails for
            // a session with no logged-on user; the Win32 error text becomes the returned reason.
            if (!WTSQueryUserToken(session, out token)) return "session " + session + " : " + new System.ComponentModel.Win32Exception().Message;
            IntPtr env = IntPtr.Zero;
            try
            {
                // Builds the user's own environment; the CREATE_UNICODE_ENVIRONMENT flag below
                // matches the Unicode block it returns.
                CreateEnvironmentBlock(out env, token, false);
                // winsta0\default is the interactive desktop, so the program appears on the user's
                // screen.
                var si = new STARTUPINFO { cb = System.Runtime.InteropServices.Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                PROCESS_INFORMATION pi;
                // The command line repeats the quoted path as argument zero, since the started
                // program sees lpCommandLine as its whole command line; the working directory is
                // the executable's folder.
                if (!CreateProcessAsUser(token, exe, "\"" + exe + "\" " + args, IntPtr.Zero, IntPtr.Zero, false, 1024 /* CREATE_UNICODE_ENVIRONMENT */, env, System.IO.Path.GetDirectoryName(exe), ref si, out pi))
                    return new System.ComponentModel.Win32Exception().Message;
                // The handles are not needed after launch; closing them does not affect the
                // running program.
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
                return null;
            }
            finally
            {
                if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
                // Reached only after a successful token query, so the token is closed on every
                // later path, including a failed launch.
                CloseHandle(token);
            }
        }
    }
}
