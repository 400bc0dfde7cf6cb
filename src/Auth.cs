/*
 * Keeps a school sign-in session in Settings and exchanges it with the school's auth endpoints
 * over one shared HttpClient. Each sign-in route builds a JSON body and goes through Post, which
 * turns the response into an AuthResult and, by default, stores it through Apply. Apply writes the
 * token, refresh token, school URL and user fields, then SaveAccount copies the session into the
 * remembered-accounts list. RefreshAsync, ResumeAccount, VerifyAccountPassword and WebTicketUrl
 * reuse that stored state, and the refresh and password paths compare the returned user id with
 * user_id before storing anything. A device-pending answer carries a poll token that PollDevice
 * checks later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BraroVo
{
    /// <summary>
    /// Holds no session fields of its own; apart from the HttpClient, all state lives in Settings,
    /// so every property reads the current stored value.
    /// </summary>
    public static class Auth
    {
        /// <summary>
        /// Sent as "device" in every login body, so renaming the machine changes what the server
        /// sees.
        /// </summary>
        public static string DeviceName { get { return "Windows · " + Environment.MachineName; } }
        /// <summary>
        /// Two Windows users on the same PC get different fingerprints because the user name is
        /// hashed together with the machine GUID.
        /// </summary>
        public static string Fingerprint
        {
            get
            {
                // If the key cannot be opened or read, the catch replaces this with the machine
                // name plus a fixed suffix, so a fingerprint is still produced.
                var guid = "";
                try
                {
                    // Chemin EXPLICITEMENT canonique (64 bits) : le preflight côté poste exige
                    // SOFTWARE\Microsoft\Cryptography\MachineGuid, et une app 32-bits sans vue
                    // explicite tomberait sur le noeud WOW6432Node (GUID différent).
                    using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        guid = Convert.ToString(k.GetValue("MachineGuid"));
                }
                catch { guid = Environment.MachineName + "amd64"; }
                using (var sha = SHA256.Create())
                {
                    // The "|" separator keeps the GUID and user name apart inside the hashed text.
                    var raw = sha.ComputeHash(Encoding.UTF8.GetBytes(guid + "|" + Environment.UserName));
                    // BitConverter yields dash-separated uppercase hex (64 digits once dashes go);
                    // only the first 16 digits, that is 8 of the 32 hash bytes, are kept after the
                    // prefix.
                    return "WIN-" + BitConverter.ToString(raw).Replace("-", "").Substring(0, 16);
                }
            }
        }
        /// <summary>
        /// Both tokens read as "" when absent, and callers test against "" rather than null.
        /// </summary>
        public static string Token        { get { return Settings.Get("jwt", ""); } }
        public static string RefreshToken { get { return Settings.Get("jwt_refresh", ""); } }
        /// <summary>
        /// A token issued for another school does not count: loading a different school makes this
        /// false without deleting the token.
        /// </summary>
        public static bool SignedIn       { get { return Token != "" && Settings.Get("jwt_school", "") == School.Load().Url; } }
        public static string UserName     { get { return Settings.Get("user_name", ""); } }
        public static string UserRole     { get { return Settings.Get("user_role", ""); } }

        /// <summary>
        /// Order matters: jwt_refresh is updated before SaveAccount, so when r.Refresh is empty the
        /// saved account falls back to the refresh token already kept for the same user.
        /// </summary>
        static void Apply(AuthResult r, School s)
        {
            Settings.Set("jwt", r.Token);
            // Un login/pull sans refresh (ex. connexion parent) ne doit PAS effacer
            // le refresh existant du même compte — sinon la session expire sans recours.
            // Another account's refresh token is dropped, never saved with this one.
            if (r.Refresh != "") Settings.Set("jwt_refresh", r.Refresh);
            else if (Json.Str(r.User, "id") != "" && Json.Str(r.User, "id") != Settings.Get("user_id", "")) Settings.Remove("jwt_refresh");
            // jwt_school is what SignedIn compares with the loaded school's URL.
            Settings.Set("jwt_school", s.Url);
            // Written only after the refresh step above, because that step needs the id of the
            // account being replaced. Example: stored id 12, new id 15, empty refresh, so
            // jwt_refresh is removed and account 15 is saved with an empty refresh.
            Settings.Set("user_id", Json.Str(r.User, "id"));
            // A blank or whitespace-only displayName falls back to username.
            Settings.Set("user_name", FirstNonEmpty(Json.Str(r.User, "displayName"), Json.Str(r.User, "username")));
            Settings.Set("user_role", Json.Str(r.User, "role"));
            Settings.Set("user_photo", Json.Str(r.User, "photo"));  // photo Google
            Settings.Set("user_matricule", Json.Str(r.User, "matricule"));
            // Must stay last: SaveAccount reads RefreshToken, which the steps above have just
            // settled.
            SaveAccount(s, r);
        }
        public static void SignOut()
        {
            // The remembered "accounts" list and "login_user" are not removed, so the account
            // switcher still lists earlier sessions after sign-out.
            Settings.Remove("jwt", "jwt_refresh", "jwt_school", "user_id", "user_name",
                            "user_role", "user_photo", "user_matricule", "relay_token", "relay_exp");
        }

        /* ───────── Comptes mémorisés (fiche profil « Changer de compte ») ───────── */
        public static List<Dictionary<string, object>> Accounts()
        {
            // An absent setting reads as an empty array; entries that are not objects are dropped
            // by OfType.
            return (Json.ReadArray(Settings.Get("accounts", "[]"))).OfType<Dictionary<string, object>>().ToList();
        }
        /// <summary>
        /// The key is the school URL, "#", then the user id. A session with no user id gives a key
        /// ending in "#", so all such sessions of one school share one entry.
        /// </summary>
        static void SaveAccount(School s, AuthResult r)
        {
            var list = Accounts();
            var key = s.Url + "#" + Json.Str(r.User, "id");
            // Removing the old entry before inserting keeps one entry per key, with the latest
            // session at the front.
            list.RemoveAll(x => Json.Str(x, "key") == key);
            list.Insert(0, new Dictionary<string, object> {
                { "key", key }, { "school_url", s.Url }, { "school_name", s.Name }, { "school_logo", s.LogoUrl },
                { "user_id", Json.Str(r.User, "id") },
                { "name", FirstNonEmpty(Json.Str(r.User, "displayName"), Json.Str(r.User, "username")) },
                { "role", Json.Str(r.User, "role") }, { "photo", Json.Str(r.User, "photo") },
                { "token", r.Token }, { "refresh", r.Refresh != "" ? r.Refresh : RefreshToken },
                { "at", DateTime.UtcNow.ToString("o") }
            });
            // Only the 8 most recent accounts are kept; older ones are dropped at this write.
            Settings.Set("accounts", Json.Write(list.Take(8).ToList()));
        }
        /// <summary>
        /// Affects only the remembered list; the current session keys stay untouched, and an
        /// unknown key leaves the list as it was.
        /// </summary>
        public static void ForgetAccount(string key)
        { var list = Accounts(); list.RemoveAll(x => Json.Str(x, "key") == key); Settings.Set("accounts", Json.Write(list)); }

        /// <summary>
        /// Loads the stored account into the live session keys, then lets RefreshAsync confirm it
        /// with the server.
        /// </summary>
        public static async Task<AuthResult> ResumeAccount(School s, string key)
        {
            var acc = Accounts().FirstOrDefault(x => Json.Str(x, "key") == key);
            if (acc == null) return Fail("Compte introuvable.");
            // These writes must come before RefreshAsync, which reads the refresh token and
            // user_id from Settings.
            Settings.Set("jwt", Json.Str(acc, "token"));
            Settings.Set("jwt_refresh", Json.Str(acc, "refresh"));
            Settings.Set("jwt_school", s.Url);
            // The refresh checks the returned user against user_id, which still names the
            // account being left.
            Settings.Set("user_id", Json.Str(acc, "user_id"));
            var r = await RefreshAsync(s);
            // The previous session was already overwritten above, so signing out leaves no mix of
            // two accounts. The remembered entry itself is kept.
            if (!r.Ok) { SignOut(); return Fail("Session expirée pour ce compte : reconnectez-vous."); }
            return r;
        }

        // Login : applique la session (jeton + user), toujours retournée à l'appelant.
        public static async Task<AuthResult> Login(School s, string user, string pass)
        {
            // Post applies the session itself on success, so nothing more is stored here apart
            // from login_user.
            var r = await Post(s, "/auth/login.php", new Dictionary<string, object> {
                { "username", user }, { "password", pass }, { "device", DeviceName }, { "fingerprint", Fingerprint }
            });
            // Also saved while the device is pending, so the name is known once approval arrives.
            // Only this route sets login_user.
            if (r.Ok || r.DevicePending) Settings.Set("login_user", user);  // identifiant du compte (switch par mot de passe)
            return r;
        }

        /// Reconnexion d'UN compte mémorisé par son mot de passe. null = OK. Vérifie
        /// l'identité : un mot de passe ne doit pas ouvrir un autre compte.
        public static async Task<string> VerifyAccountPassword(School s, string pass)
        {
            if (LoginUser == "") return "Ce compte ne se connecte pas par mot de passe : utilisez une autre méthode.";
            // applyOnSuccess is false: nothing is stored until the identity check below passes.
            var r = await Post(s, "/auth/login.php", new Dictionary<string, object> {
                { "username", LoginUser }, { "password", pass }, { "device", DeviceName }, { "fingerprint", Fingerprint }
            }, false);
            if (!r.Ok) return r.DevicePending ? "Cet ordinateur doit d'abord être approuvé par l'administration." : r.Error;
            // An empty id in the response skips the check and the session is applied.
            if (Json.Str(r.User, "id") != "" && Json.Str(r.User, "id") != Settings.Get("user_id", ""))
                return "Ce mot de passe correspond à un autre compte.";
            Apply(r, s);
            return null;
        }
        public static string LoginUser { get { return Settings.Get("login_user", ""); } }

        /// <summary>
        /// Unlike password and Google logins, no fingerprint is sent here.
        /// </summary>
        public static Task<AuthResult> LoginQr(School s, string raw)
        {
            var t = ExtractQrToken(raw);
            // The server picks the role ("auto"). A device-pending reply comes back with a
            // PollToken for PollDevice.
            return Post(s, "/auth/qr.php", new Dictionary<string, object> {
                { "token", t }, { "role", "auto" }, { "device", DeviceName }, { "device_secret", "" }
            });
        }
        /// <summary>
        /// If the reply holds a "credentials" object, Post copies its login and password into
        /// ParentLogin and ParentPassword.
        /// </summary>
        public static Task<AuthResult> LoginParent(School s, string login, string pass)
        {
            return Post(s, "/auth/parent.php", new Dictionary<string, object> {
                { "action", "login" }, { "login_id", login }, { "password", pass }, { "device", DeviceName }
            });
        }
        public static Task<AuthResult> ActivateParent(School s, string code)
        {
            return Post(s, "/auth/parent.php", new Dictionary<string, object> {
                { "action", "activate" }, { "code", code }, { "device", DeviceName }
            });
        }
        /// <summary>
        /// The code is passed to the server unchanged; the session is stored by Post on success.
        /// </summary>
        public static Task<AuthResult> LoginGoogle(School s, string code)
        {
            return Post(s, "/auth/google.php", new Dictionary<string, object> {
                { "code", code }, { "device", DeviceName }, { "fingerprint", Fingerprint }
            });
        }

        /// Sondage périodique d'un appareil en attente d'approbation.
        /// Retourne "approved" (session appliquée), "rejected", ou "pending".
        public static async Task<string> PollDevice(School s, string pollToken)
        {
            // Any exception, from the network or parsing, is reported as "pending" so the caller
            // keeps polling.
            try
            {
                var raw = await Http.GetStringAsync(s.ApiBase +
                    "/auth/device_status.php?poll_token=" + Uri.EscapeDataString(pollToken));
                var j = Json.Read(raw);
                var status = Json.Str(j, "status");
                if (status == "approved" && Json.Str(j, "token") != "")
                {
                    var r = new AuthResult {
                        Ok = true, Token = Json.Str(j, "token"), Refresh = Json.Str(j, "refresh"),
                        User = Json.Read(Json.Write(j.ContainsKey("user") ? (object)j["user"] : new Dictionary<string, object>()))
                    };
                    // Applied without the user_id comparison RefreshAsync makes.
                    Apply(r, s);
                }
                // An empty status counts as "pending"; any other value is returned as is.
                return status == "" ? "pending" : status;
            }
            catch { return "pending"; }
        }

        /// Renouvellement du JWT à partir du jeton de rafraîchissement.
        public static async Task<AuthResult> RefreshAsync(School s)
        {
            // Without a stored refresh token this fails without a network call.
            if (RefreshToken == "") return Fail("Session expirée.");
            // Not applied by Post so the user check below can run first.
            var r = await Post(s, "/auth/refresh.php", new Dictionary<string, object> {
                { "refresh", RefreshToken }
            }, false);
            if (r.Ok)
            {
                // On a mismatch nothing has been stored yet, so the current session is left as it
                // was.
                if (Json.Str(r.User, "id") != "" && Json.Str(r.User, "id") != Settings.Get("user_id", ""))
                    return Fail("Session invalide.");  // le serveur a renvoyé un autre compte
                Apply(r, s);
            }
            return r;
        }

        /* ─────────────── Jeton à usage unique → session Web ───────────────
         * L'URL ouverte dans WebView2 est toujours fabriquée par l'API, jamais
         * bricolée côté navigateur. */

        /// URL de connexion Web à usage unique. null = indisponible.
        public static async Task<string> WebTicketUrl(School s, string redirect)
        {
            // At most two attempts: a 401 on the first triggers RefreshAsync and, if that
            // succeeds, one retry.
            for (int tentative = 0; tentative < 2; tentative++)
                try
                {
                    using (var rq = new HttpRequestMessage(HttpMethod.Post, s.ApiBase + "/auth/web_ticket.php"))
                    {
                        // Token is read on each attempt, so the retry carries the refreshed token.
                        rq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
                        rq.Content = new StringContent(Json.Write(new Dictionary<string, object> { { "redirect", redirect ?? "" } }),
                                                       Encoding.UTF8, "application/json");
                        using (var resp = await Http.SendAsync(rq))
                        {
                            var j = Json.Read(await resp.Content.ReadAsStringAsync());
                            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && tentative == 0)
                            {
                                var retry = await RefreshAsync(s);
                                if (retry.Ok) continue;
                                return null;
                            }
                            var u = Json.Str(j, "url");
                            // Only a successful response whose url starts with "http" is returned;
                            // anything else gives null.
                            return (resp.IsSuccessStatusCode && u.StartsWith("http")) ? u : null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and reported as null, the same result as an unusable
                    // response.
                    Probe.Log("ticket: " + ex.Message);
                    return null;
                }
            // Every path inside the loop returns, so this is not reached in practice; C# still
            // requires a return here.
            return null;
        }

        /* ---------------- Internes ---------------- */
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Shared by every auth call; applyOnSuccess decides whether a successful answer is stored
        /// through Apply before it is returned.
        /// </summary>
        static async Task<AuthResult> Post(School s, string path, Dictionary<string, object> body,
                                           bool applyOnSuccess = true)
        {
            try
            {
                var resp = await Http.PostAsync(s.ApiBase + path,
                    new StringContent(Json.Write(body), Encoding.UTF8, "application/json"));
                var j = Json.Read(await resp.Content.ReadAsStringAsync());

                // Approbation admin : réponse SUCCÈS (200) avec device_pending — la tuile
                // QR le gère ; ici, on le remonte à l'appelant sans jamais ouvrir de
                // session (aucun jeton dans cette réponse).
                if (Json.Bool(j, "device_pending"))
                    return new AuthResult {
                        DevicePending = true, PollToken = Json.Str(j, "poll_token"),
                        Error = FirstNonEmpty(Json.Str(j, "message"), "Cet ordinateur doit être approuvé par l'administration.")
                    };

                // A 200 reply without a token still counts as a failure.
                if (!resp.IsSuccessStatusCode || Json.Str(j, "token") == "")
                    return Fail(Friendly(Json.Str(j, "message"), Json.Str(j, "error"), (int)resp.StatusCode));

                var r = new AuthResult {
                    Ok = true, Token = Json.Str(j, "token"), Refresh = Json.Str(j, "refresh"),
                };
                // "user" is taken only when it is a JSON object; otherwise User is left unset
                // here.
                if (j.TryGetValue("user", out var u) && u is Dictionary<string, object> ud) r.User = ud;
                if (j.TryGetValue("credentials", out var c) && c is Dictionary<string, object> cd)
                { r.ParentLogin = Json.Str(cd, "login_id"); r.ParentPassword = Json.Str(cd, "password"); }
                // Callers that must check identity pass false and call Apply themselves.
                if (applyOnSuccess) Apply(r, s);
                return r;
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 30-second timeout as TaskCanceledException.
                return Fail("Le serveur de l'école ne répond pas. Vérifiez votre connexion internet.");
            }
            catch (HttpRequestException)
            {
                return Fail("Pas de connexion au serveur de l'école. Vérifiez votre connexion internet.");
            }
            catch (Exception ex)
            {
                // Other failures are recorded with the endpoint path as context, and the user gets
                // a generic message.
                Probe.Crash(ex, "auth" + path);
                return Fail("Connexion impossible pour le moment.");
            }
        }

        /// Messages en français : celui du serveur d'abord, sinon selon le code d'erreur.
        static string Friendly(string message, string error, int status)
        {
            // The server's message wins; then known error codes; then status 500 and up; else a
            // generic refusal. Example: message "", error "foo", status 403 gives "Connexion
            // refusée (foo).".
            if (message != "") return message;
            switch (error)
            {
                case "invalid_credentials": return "Identifiant, mot de passe ou code incorrect.";
                case "missing_credentials": return "Saisissez votre identifiant et votre mot de passe.";
                case "account_disabled":    return "Votre compte est désactivé. Contactez l'administration.";
                case "license_blocked":     return "La licence de l'établissement est suspendue.";
                case "rate_limited": case "too_many_attempts":
                                            return "Trop de tentatives. Patientez quelques minutes.";
            }
            if (status >= 500) return "Le serveur de l'école rencontre un problème. Réessayez dans un instant.";
            return "Connexion refusée" + (error != "" ? " (" + error + ")" : "") + ".";
        }

        /// Un texte lu au scanner/collé est souvent une URL complète, un JSON ou un
        /// token brut selon l'origine. Les liens QR d'BraroVo Pro restent COMPLETS :
        /// ils sont transmis tels quels au serveur.
        public static string ExtractQrToken(string raw)
        {
            // null becomes "". Text with one of the two link markers is returned whole before any
            // token parsing.
            var t = (raw ?? "").Trim();
            if (t.Contains("evaluateurs/acces.php") || t.Contains("connexion_qr_portail.php"))
                return t;
            // The value stops at "&" or "#". Example: "…?token=ab%2Bc&x=1" gives "ab+c".
            var m = Regex.Match(t, @"[?&]token=([^&#]+)", RegexOptions.IgnoreCase);
            if (m.Success) return Uri.UnescapeDataString(m.Groups[1].Value).Trim();
            // JSON is only tried when the text starts with "{"; token wins over matricule, and
            // JSON with neither falls back to the whole text.
            if (t.StartsWith("{"))
            {
                var j = Json.Read(t);
                if (Json.Str(j, "token") != "") return Json.Str(j, "token");
                if (Json.Str(j, "matricule") != "") return Json.Str(j, "matricule");
            }
            return t;
        }

        /// <summary>
        /// Only Ok and Error are set, so DevicePending stays false on these failures.
        /// </summary>
        private static AuthResult Fail(string msg) { return new AuthResult { Ok = false, Error = msg }; }
        /// <summary>
        /// Only a is checked for whitespace; b is returned as is, with null turned into "".
        /// </summary>
        private static string FirstNonEmpty(string a, string b) { return string.IsNullOrWhiteSpace(a) ? (b ?? "") : a; }
    }
}
