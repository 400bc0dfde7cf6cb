/*
 * Locks the application after idle time, and lets the user back in only with a stored PIN or
 * password. SetPin and SetPassword check the input, then Store saves a random salt and a PBKDF2
 * hash in Settings and records which kind is in use. Verify counts failures in memory. On the
 * fifth failure it sets a lockout whose length doubles with a streak count kept in Settings.
 * IdleTime reads the time since the last keyboard or mouse input through the Windows
 * GetLastInputInfo call.
 */
using System;
using System.Security.Cryptography;

namespace BraroVo
{
    /// <summary>Verrou de session de l'application : apres une periode d'inactivite,
    /// seul le code (PIN) ou le mot de passe defini permet de reprendre.
    /// Le code n'est jamais stocke en clair — seulement un haché PBKDF2 salé.</summary>
    public static class LockService
    {
        public static bool HasPin { get { return Settings.Get("pin_hash", "") != ""; } }
        public const int MaxAttempts = 5;
        static int failed;

        /// <summary>Minutes d'inactivité avant verrouillage (réglage persistant).</summary>
        public static int IdleMinutes
        {
            // Clamped to 1–60 on both read and write: 0 becomes 1 and 90 becomes 60.
            get { return Math.Max(1, Math.Min(60, Settings.GetInt("lock_idle_min", 5))); }
            set { Settings.Set("lock_idle_min", Math.Max(1, Math.Min(60, value))); }
        }

        public static string Kind
        {
            get { return Settings.Get("lock_kind", "pin") == "password" ? "password" : "pin"; }
        }

        /// <summary>Définit le mot de passe de verrouillage (lettres et chiffres, 6 à 64 caractères).</summary>
        public static string SetPassword(string pw)
        {
            if (pw == null || pw.Length < 6 || pw.Length > 64)
                return "Le mot de passe doit contenir 6 à 64 caractères.";
            bool hasLetter = false, hasDigit = false;
            foreach (char c in pw)
            { if (char.IsLetter(c)) hasLetter = true; if (char.IsDigit(c)) hasDigit = true; }
            if (!hasLetter || !hasDigit) return "Mélangez des lettres et des chiffres (ex. : Soleil2026).";
            var err = Store(pw);
            if (err == null) Settings.Set("lock_kind", "password");
            return err;
        }

        /// <summary>Définit le code de verrouillage (4 à 8 chiffres).</summary>
        public static string SetPin(string pin)
        {
            if (pin == null || pin.Length < 4 || pin.Length > 8) return "Le code doit contenir 4 à 8 chiffres.";
            foreach (char c in pin) if (c < '0' || c > '9') return "Le code ne doit contenir que des chiffres.";
            // Rejects any run taken from the ascending or descending digit strings, and any single
            // repeated digit: "2345", "8765" and "0000" fail, while "2580" passes.
            if ("0123456789".Contains(pin) || "9876543210".Contains(pin)
                || new string(pin[0], pin.Length) == pin)
                return "Code trop facile à deviner : évitez 1234, 0000…";
            var err = Store(pin);
            if (err == null) Settings.Set("lock_kind", "pin");
            return err;
        }

        static string Store(string secret)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            Settings.Set("pin_salt", Convert.ToBase64String(salt));
            Settings.Set("pin_hash", Derive(secret, salt));
            // A new secret clears both the failure count and any lockout in progress.
            failed = 0; lockoutUntil = DateTime.MinValue;
            return null;
        }

        /// <summary>Vérifie un code saisi. Temporisation croissante après 5 échecs.</summary>
        public static string Verify(string pin, out bool ok)
        {
            ok = false;
            if (DateTime.UtcNow < lockoutUntil)
                return "Trop d'essais. Réessayez dans " +
                       (int)Math.Ceiling((lockoutUntil - DateTime.UtcNow).TotalSeconds) + " s.";
            byte[] salt;
            try { salt = Convert.FromBase64String(Settings.Get("pin_salt", "")); }
            catch { return "Code non configuré."; }
            // A missing salt decodes to zero bytes, but the hash is then compared with an empty
            // stored hash and fails.
            if (SlowEquals(Derive(pin ?? "", salt), Settings.Get("pin_hash", "")))
            { ok = true; failed = 0; Settings.Set("pin_streak", 0); return null; }
            failed++;
            if (failed >= MaxAttempts)
            {
                int streak = Settings.GetInt("pin_streak", 0) + 1;
                Settings.Set("pin_streak", streak);
                // Lockout is 30 × 2^min(streak − 1, 5) seconds: 30 s for the first streak, then
                // 60, 120 and so on, up to 960 s from the sixth on.
                lockoutUntil = DateTime.UtcNow.AddSeconds(30 * Math.Pow(2, Math.Min(streak - 1, 5)));
                // Failures restart at 0 after each lockout, and the streak resets only on a
                // correct entry.
                failed = 0;
                Probe.Info("lock_lockout");
                return "Trop d'essais. Patientez avant de réessayer.";
            }
            return "Code incorrect (" + (MaxAttempts - failed) + " essai(s) restant(s)).";
        }

        static DateTime lockoutUntil = DateTime.MinValue;

        public static void Forget()
        {
            Settings.Remove("pin_hash", "pin_salt", "pin_streak", "lock_kind");
            failed = 0; lockoutUntil = DateTime.MinValue;
        }

        static string Derive(string pin, byte[] salt)
        {
            // PBKDF2 with 120,000 iterations and the class's default HMAC-SHA1, giving 32 bytes as
            // Base64.
            using (var kdf = new Rfc2898DeriveBytes(pin, salt, 120000))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }

        static bool SlowEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            // A length difference alone makes diff non-zero; the loop then ORs in every character
            // difference up to the shorter length.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>Durée depuis la dernière interaction clavier/souris de l'utilisateur.</summary>
        public static TimeSpan IdleTime()
        {
            var lii = new LASTINPUTINFO();
            lii.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(lii);
            if (!GetLastInputInfo(ref lii)) return TimeSpan.Zero;
            // Unchecked uint arithmetic keeps the result correct when the tick counter wraps past
            // its 32-bit maximum; a failed call reads as zero idle time.
            uint elapsed = unchecked((uint)Environment.TickCount - lii.dwTime);
            return TimeSpan.FromMilliseconds(elapsed);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
    }
}
