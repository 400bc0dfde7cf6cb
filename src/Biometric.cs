using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace BraroVo
{
    /// <summary>
    /// Empreinte digitale (lecteur d'empreintes) pour la connexion, via l'API Windows Biometric.
    /// L'identification fait correspondre l'empreinte posée à un compte enrôlé dans Windows ; l'application
    /// connaît alors l'utilisateur par son identifiant de sécurité. L'API est optionnelle : pilotée à l'exécution,
    /// donc l'absence d'un lecteur ou d'un pilote n'empêche pas l'application de démarrer.
    /// </summary>
    public static class Biometric
    {
        /// <summary>
        /// 8 selects the fingerprint factor and 1 the system pool; every call here uses both, so
        /// readers enrolled only in another pool are never seen.
        /// </summary>
        const uint TYPE_FINGERPRINT = 8, POOL_SYSTEM = 1;
        const int E_UNKNOWN_ID = unchecked((int)0x80098005); // doigt non enrôlé sur ce lecteur
        const int E_BAD_CAPTURE = unchecked((int)0x80098008); // lecture imparfaite : poser à nouveau
        const int E_CANCELED = unchecked((int)0x80098004);
        const int E_NO_MATCH = unchecked((int)0x80098006);
        static readonly object Gate = new object();
        static uint current;
        static bool scanning;

        [DllImport("winbio.dll")] static extern int WinBioEnumBiometricUnits(uint factor, out IntPtr schemaArray, out IntPtr count);
        [DllImport("winbio.dll")] static extern int WinBioFree(IntPtr address);
        [DllImport("winbio.dll")] static extern int WinBioOpenSession(uint factor, uint poolType, uint flags, IntPtr unitArray, IntPtr unitCount, IntPtr databaseId, out uint session);
        [DllImport("winbio.dll")] static extern int WinBioCloseSession(uint session);
        [DllImport("winbio.dll")] static extern int WinBioCancel(uint session);
        [DllImport("winbio.dll")] static extern int WinBioIdentify(uint session, out uint unitId, IntPtr identity, out byte subFactor, out uint rejectDetail);

        public static bool Enabled
        {
            // Only a stored "1" turns the feature on; any other stored value, or none, reads as
            // off.
            get { return Settings.Get("finger_enabled", "") == "1"; }
            set { Settings.Set("finger_enabled", value ? "1" : "0"); }
        }

        /// <summary>Vrai s'il y a au moins un lecteur d'empreintes exploitable.</summary>
        public static bool Available()
        {
            // When winbio.dll cannot be loaded, the P/Invoke throws and the catch reports no
            // reader instead of failing startup.
            try
            {
                IntPtr schema, count;
                if (WinBioEnumBiometricUnits(TYPE_FINGERPRINT, out schema, out count) != 0) return false;
                // The unit array is only counted, so it is freed at once.
                if (schema != IntPtr.Zero) WinBioFree(schema);
                if (count.ToInt64() < 1) return false;
                uint s;
                // A listed unit still has to accept a session before it counts as usable; the test
                // session is closed straight away.
                if (WinBioOpenSession(TYPE_FINGERPRINT, POOL_SYSTEM, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out s) != 0) return false;
                WinBioCloseSession(s);
                return true;
            }
            catch { return false; }
        }

        public static bool Busy { get { lock (Gate) return scanning; } }

        /// <summary>
        /// Lit un doigt et retourne null si l'empreinte correspond au compte Windows de ce poste,
        /// "busy", "canceled" ou un message d'erreur sinon.
        /// </summary>
        public static Task<string> ScanAsync(Action<string> onState, CancellationToken ct)
        {
            // WinBioIdentify blocks until a finger is placed, so the scan runs off the caller's
            // thread.
            return Task.Run<string>(delegate
            {
                uint session;
                // The check and the open share one lock, so two overlapping calls can't both open
                // a session; the second returns "busy".
                lock (Gate)
                {
                    if (scanning) return "busy";
                    if (WinBioOpenSession(TYPE_FINGERPRINT, POOL_SYSTEM, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out session) != 0)
                        return "Lecteur d'empreintes inaccessible : utilisez votre code.";
                    current = session; scanning = true;
                }
                // 96 bytes is more than the type, length and 68-byte SID area read below.
                IntPtr identity = Marshal.AllocHGlobal(96);
                try
                {
                    // Cancelling makes the blocked WinBioIdentify return. The registration is
                    // disposed before the finally block closes the session.
                    using (ct.Register(delegate { try { WinBioCancel(session); } catch { } }))
                    {
                        // identité Windows de l'utilisateur qui a ouvert la session
                        string me = WindowsIdentity.GetCurrent().User.Value;
                        // At most six reads. Bad captures, unknown fingers and other accounts each
                        // use one; any other error stops at once.
                        for (int attempt = 0; attempt < 6 && !ct.IsCancellationRequested; attempt++)
                        {
                            onState("scan");
                            // Zeroed on each pass so a failed read can't leave the previous
                            // identity behind.
                            for (int i = 0; i < 96; i++) Marshal.WriteByte(identity, i, 0);
                            uint unit; byte sub; uint reject;
                            int hr = WinBioIdentify(session, out unit, identity, out sub, out reject);
                            if (ct.IsCancellationRequested || hr == E_CANCELED) return "canceled";
                            if (hr == 0)
                            {
                                // type 3 : WINBIO_IDENTITY_WELL_KNOWN_SID
                                int type = Marshal.ReadInt32(identity, 0);
                                if (type == 3)
                                {
                                    int len = Marshal.ReadInt32(identity, 4);
                                    // The copy is capped at 68 bytes so an oversized length can't
                                    // read past the SID area. A malformed SID throws and ends in
                                    // the catch below.
                                    byte[] sid = new byte[Math.Min(len, 68)];
                                    Marshal.Copy(identity + 8, sid, 0, sid.Length);
                                    string who = new SecurityIdentifier(sid, 0).Value;
                                    if (who == me) return null; // empreinte reconnue : ce compte
                                }
                                onState("other"); // doigt reconnu mais pas celui de ce compte
                            }
                            else if (hr == E_BAD_CAPTURE) onState("retry");
                            else if (hr == E_UNKNOWN_ID || hr == E_NO_MATCH) onState("unknown");
                            else return "Lecture impossible (code 0x" + hr.ToString("X8") + ") : utilisez votre code.";
                        }
                        return ct.IsCancellationRequested ? "canceled" : "Trop d'essais : utilisez votre code.";
                    }
                }
                catch (Exception exc)
                {
                    Probe.Crash(exc, "fingerprint", false);
                    return "Lecteur d'empreintes indisponible : utilisez votre code.";
                }
                finally
                {
                    Marshal.FreeHGlobal(identity);
                    // The flag is cleared only after the session is closed, so a new scan can't
                    // open a session while this one is still open.
                    lock (Gate) { try { WinBioCloseSession(session); } catch { } scanning = false; }
                }
            });
        }
    }
}
