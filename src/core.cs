/*
 * Locates and creates the app's folders under the user's local application data, and wraps
 * JavaScriptSerializer with lenient readers that turn bad input into empty results. It also keeps
 * a key-value settings store, encrypted with DPAPI for the current user, that loads lazily on
 * first use and is rewritten under one lock on every change. School is read from and written to
 * that store one key at a time. Ui caches a screen scale factor, Hash gives lowercase hex digests,
 * and AuthResult carries the outcome of a sign-in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BraroVo
{
    /// <summary>Emplacements sur le disque de l'application.</summary>
    public static class Paths
    {
        /// <summary>
        /// Root is recomputed on every read, and CreateDirectory does nothing when the folder
        /// already exists, so callers can always write into the returned path.
        /// </summary>
        public static string Root
        {
            get
            {
                var p = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "BraroVoPro");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        /// <summary>
        /// Sub also creates the named subfolder on each call, so the four folder properties below
        /// touch the disk every time they are read.
        /// </summary>
        public static string Sub(string name)
        {
            var p = Path.Combine(Root, name);
            Directory.CreateDirectory(p);
            return p;
        }
        public static string WebData => Sub("WebView2");
        public static string Outbox  => Sub("probe-outbox");
        public static string Updates => Sub("updates");
        public static string Logs    => Sub("logs");
        /// <summary>
        /// SettingsFile, AppDir and UiDir create nothing; only Root's folder is ensured here.
        /// </summary>
        public static string SettingsFile => Path.Combine(Root, "settings.dat");
        public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;
        public static string UiDir => Path.Combine(AppDir, "ui");
    }

    public static class Json
    {
        /// <summary>
        /// S caps JSON text at 8 * 1024 * 1024 = 8,388,608 characters, while Big has the cap raised
        /// to int.MaxValue for larger payloads.
        /// </summary>
        static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        static readonly JavaScriptSerializer Big = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public static string Write(object o) { return S.Serialize(o); }

        /// <summary>Variante sans limite de taille : ici MaxJsonLength est levé.</summary>
        public static string WriteBig(object o) { return Big.Serialize(o); }
        /// <summary>
        /// A parse failure, or JSON whose top level is not an object (an array or a number, say),
        /// yields an empty dictionary rather than null or an exception.
        /// </summary>
        public static Dictionary<string, object> ReadBig(string s)
        {
            try { return Big.DeserializeObject(s) as Dictionary<string, object>
                  ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        public static Dictionary<string, object> Read(string s)
        {
            try { return S.DeserializeObject(s) as Dictionary<string, object>
                  ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// Returns an empty array when the text fails to parse or is not a JSON array.
        /// </summary>
        public static object[] ReadArray(string s)
        {
            try { return S.DeserializeObject(s) as object[] ?? new object[0]; }
            catch { return new object[0]; }
        }
        /// <summary>
        /// Str maps a null dictionary, a missing key or a null value to "", and formats numbers
        /// with the invariant culture, so 1.5 stays "1.5" under any locale.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return (d != null && d.TryGetValue(k, out v) && v != null)
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// Anything that is not a whole number falls back to 0: "12" gives 12, but "12.5" or ""
        /// give 0.
        /// </summary>
        public static long Long(Dictionary<string, object> d, string k)
        {
            long n; return long.TryParse(Str(d, k), out n) ? n : 0;
        }
        /// <summary>
        /// Only "true" or "1" count as true, in any letter case; a JSON true reaches Str as "True"
        /// and is lowercased here.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            var s = Str(d, k).ToLowerInvariant();
            return s == "true" || s == "1";
        }
    }

    /// <summary>Réglages persistés, chiffrés par DPAPI pour l'utilisateur courant.</summary>
    public static class Settings
    {
        /// <summary>
        /// Gate serializes every access to the cached dictionary and every write of the settings
        /// file.
        /// </summary>
        static readonly object Gate = new object();
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BraroVoPro.Windows.v2");
        static Dictionary<string, object> data;

        /// <summary>
        /// D reads the file once and then returns the cached dictionary. If the file is missing,
        /// cannot be decrypted or does not hold a JSON object, settings start empty, and the next
        /// Save overwrites the file.
        /// </summary>
        static Dictionary<string, object> D
        {
            get
            {
                if (data != null) return data;
                data = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(Paths.SettingsFile))
                    {
                        var raw = ProtectedData.Unprotect(File.ReadAllBytes(Paths.SettingsFile), Entropy,
                            DataProtectionScope.CurrentUser);
                        data = Json.Read(Encoding.UTF8.GetString(raw));
                    }
                }
                catch { data = new Dictionary<string, object>(); }
                return data;
            }
        }
        public static string Get(string k, string def = "")
        {
            // A stored empty string cannot be told apart from a missing key: both return def.
            lock (Gate) { var v = Json.Str(D, k); return v == "" ? def : v; }
        }
        /// <summary>
        /// Get falls back to "", which fails to parse, so a missing key returns def.
        /// </summary>
        public static int GetInt(string k, int def) { int n; return int.TryParse(Get(k), out n) ? n : def; }
        public static void Set(string k, object v)
        {
            lock (Gate)
            {
                // Passing null deletes the key, and each call rewrites the whole file.
                if (v == null) D.Remove(k); else D[k] = v;
                Save();
            }
        }
        public static void Remove(params string[] keys)
        {
            lock (Gate) { foreach (var k in keys) D.Remove(k); Save(); }
        }
        /// <summary>
        /// The encrypted blob is written to a .tmp file and then swapped in, so an interrupted
        /// write leaves the previous file in place. Errors are logged and swallowed, and the
        /// in-memory values stay changed even though they were not persisted.
        /// </summary>
        static void Save()
        {
            try
            {
                var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(D)), Entropy,
                    DataProtectionScope.CurrentUser);
                var tmp = Paths.SettingsFile + ".tmp";
                File.WriteAllBytes(tmp, blob);
                if (File.Exists(Paths.SettingsFile)) File.Replace(tmp, Paths.SettingsFile, null);
                else File.Move(tmp, Paths.SettingsFile);
            }
            catch (Exception e) { Probe.Log("settings save: " + e.Message); }
        }

        /// <summary>install_id, généré une fois puis conservé.</summary>
        public static string InstallId
        {
            get
            {
                // Generated once and saved, under the settings lock so that two first readers get
                // the same id. If the save fails, the id only lasts for this process.
                lock (Gate)
                {
                    // C# locks are reentrant, so Get and Set taking Gate again inside this block
                    // does not deadlock.
                    var v = Get("install_id", "");
                    if (v == "") { v = Guid.NewGuid().ToString("N"); Set("install_id", v); }
                    return v;
                }
            }
        }
    }

    /// <summary>Établissement rattaché à l'installation.</summary>
    public class School
    {
        public string Id = "";
        public string Name = "";
        public string City = "";
        public string Url = "";
        public string LogoUrl = "";
        public string Primary = "#1D4ED8";
        public string Accent = "#F59E0B";
        public string Tagline = "";
        public string Sigle = "";

        /// <summary>
        /// IsSet accepts https URLs, or http URLs starting with localhost.
        /// </summary>
        public bool IsSet => Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || IsLocalDev;
        bool IsLocalDev => Url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase);
        public string Host
        {
            // Returns "" when Url is empty or not an absolute URI.
            get { try { return new Uri(Url).Host.ToLowerInvariant(); } catch { return ""; } }
        }
        /// <summary>
        /// Trailing slashes are trimmed before "/api/v1" is appended, so the join never holds a
        /// double slash.
        /// </summary>
        public string ApiBase => Url.TrimEnd('/') + "/api/v1";

        public static School Load()
        {
            // Primary and Accent fall back to the same colours as the field initializers when
            // unset.
            return new School
            {
                Id = Settings.Get("school_id", ""),
                Name = Settings.Get("school_name", ""),
                City = Settings.Get("school_city", ""),
                Url = Settings.Get("school_url", ""),
                LogoUrl = Settings.Get("school_logo", ""),
                Primary = Settings.Get("school_primary", "#1D4ED8"),
                Accent = Settings.Get("school_accent", "#F59E0B"),
                Tagline = Settings.Get("school_tagline", ""),
                Sigle = Settings.Get("school_sigle", ""),
            };
        }
        /// <summary>
        /// Each Set takes the lock and rewrites the encrypted file, so this makes nine separate
        /// saves and a failure partway can leave only some fields stored.
        /// </summary>
        public void Save()
        {
            Settings.Set("school_id", Id); Settings.Set("school_name", Name);
            Settings.Set("school_city", City); Settings.Set("school_url", Url);
            Settings.Set("school_logo", LogoUrl); Settings.Set("school_primary", Primary);
            Settings.Set("school_accent", Accent); Settings.Set("school_tagline", Tagline);
            Settings.Set("school_sigle", Sigle);
        }
        /// <summary>
        /// Keys here are short names ("logo", "primary") and differ from the "school_" settings
        /// keys used by Load and Save.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "id", Id }, { "name", Name }, { "city", City }, { "url", Url },
                { "logo", LogoUrl }, { "primary", Primary }, { "accent", Accent },
                { "tagline", Tagline }, { "sigle", Sigle },
            };
        }
    }

    /// <summary>Mise à l'échelle selon le DPI de l'écran.</summary>
    public static class Ui
    {
        static float scale = -1;
        public static float Scale
        {
            get
            {
                if (scale > 0) return scale;
                // A zero window handle gives a desktop Graphics, and DpiX / 96 turns 144 DPI into
                // 1.5. On failure the scale falls back to 1.
                try { using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f; }
                catch { scale = 1f; }
                return scale;
            }
        }
        /// <summary>
        /// At scale 1.5, S(10) gives 15; Math.Round defaults to round-half-to-even, so S(5) gives
        /// 7.5, which rounds to 8.
        /// </summary>
        public static int S(int px) { return (int)Math.Round(px * Scale); }
    }

    public static class Hash
    {
        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
        public static string Sha1(string s)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>Résultat d'authentification : connexion établie, ou code d'appareil en attente.</summary>
    public class AuthResult
    {
        public bool Ok;
        public bool DevicePending;
        /// <summary>
        /// Strings default to "" and User to an empty dictionary, so readers need no null checks on
        /// those fields.
        /// </summary>
        public string Error = "";
        public string PollToken = "";
        public string Token = "";
        public string Refresh = "";
        public Dictionary<string, object> User = new Dictionary<string, object>();
        public string ParentLogin = "";
        public string ParentPassword = "";
    }
}
