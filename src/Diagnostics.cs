/*
 * Runs a fixed series of workstation checks and returns one dictionary per check, each holding id,
 * title, state, detail and advice. RunAsync runs the network checks first. It measures speed only
 * when the server answered, then checks the clock, account, memory, disk, printers, Windows Hello
 * and version. Each entry goes through a local add delegate, which also passes it to the optional
 * step callback right away. State is "ok", "warn", "fail" or "info". The clock, memory and disk
 * checks swallow their exceptions and then add no entry, so the list length varies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;

namespace BraroVo
{
    /// <summary>
    /// Diagnostic du poste non technique : réseau, serveur de l'école, débit, horloge, compte, mémoire, disque,
    /// imprimantes, Windows Hello, mise à jour. Chaque contrôle dit simplement si tout va bien et quoi faire sinon.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>
        /// One shared client; a request that runs past 15 seconds throws, which in the clock check
        /// is caught and leaves no clock entry.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>Contrôle un à un et appelle step(résultat) à chaque étape, une fois le contrôle terminé.</summary>
        public static async Task<List<Dictionary<string, object>>> RunAsync(School school, Action<Dictionary<string, object>> step)
        {
            var list = new List<Dictionary<string, object>>();
            // Appending and notifying in one place keeps the callback order equal to the list
            // order; step may be null.
            Action<Dictionary<string, object>> add = delegate(Dictionary<string, object> d) { list.Add(d); if (step != null) step(d); };

            NetReport n = await NetMonitor.CheckAsync(school);
            add(n.Internet
                ? Item("internet", "Connexion internet", n.InternetMs > 1500 ? "warn" : "ok", "Réponse en " + n.InternetMs + " ms",
                    n.InternetMs > 1500 ? "Internet répond lentement : réseau chargé ou signal faible." : null)
                : Item("internet", "Connexion internet", "fail", "Aucune réponse", "Vérifiez le Wi-Fi, le câble réseau ou le forfait du modem."));
            // When the server is unreachable, the advice depends on n.Internet: with internet up
            // it points to the server, otherwise it asks to fix internet first.
            add(n.Server
                ? Item("server", "Serveur de l'école", n.ServerMs > 2500 ? "warn" : "ok", "Réponse en " + n.ServerMs + " ms",
                    n.ServerMs > 2500 ? "Le serveur répond lentement : les pages mettront du temps, l'application réessaie automatiquement." : null)
                : Item("server", "Serveur de l'école", "fail", "Injoignable",
                    n.Internet ? "Internet fonctionne mais le serveur de l'école ne répond pas : maintenance ou panne, prévenez l'administration."
                               : "Rétablissez d'abord la connexion internet."));

            // -1 marks "not measured" when the server did not answer and becomes a warn entry;
            // otherwise 35 Ko/s gives warn with advice, while 40 gives ok.
            double kbps = n.Server ? await NetMonitor.MeasureKbps(school) : -1;
            add(kbps < 0 ? Item("speed", "Débit", "warn", "Non mesuré", null)
                : Item("speed", "Débit", kbps < 40 ? "warn" : "ok", kbps + " Ko/s",
                    kbps < 40 ? "Débit faible : évitez les gros téléchargements pendant le travail, privilégiez une connexion plus stable." : null));

            try
            {
                // Only the Date header is needed, so the body is not waited for. When no school is
                // set, a fixed address is used instead.
                // No Date header, or a failed request, gives no clock entry at all.
                using (var resp = await Http.GetAsync(school.IsSet ? school.ApiBase + "/app/branding.php" : "https://licence.example", HttpCompletionOption.ResponseHeadersRead))
                if (resp.Headers.Date.HasValue)
                {
                    // The absolute value makes a clock ahead or behind count the same; a
                    // 7.4-minute gap gives fail with "Décalage de 7 min".
                    double minutes = Math.Abs((DateTimeOffset.UtcNow - resp.Headers.Date.Value).TotalMinutes);
                    add(Item("clock", "Heure de l'ordinateur", minutes > 5 ? "fail" : "ok",
                        minutes > 5 ? "Décalage de " + Math.Round(minutes) + " min" : "À l'heure",
                        minutes > 5 ? "Corrigez la date et l'heure (Paramètres > Heure et langue > Régler automatiquement) : sinon les connexions sécurisées échouent." : null));
                }
            }
            catch { }

            add(Auth.SignedIn ? Item("account", "Compte", "ok", Auth.UserName + " · " + Auth.UserRole, null)
                : Item("account", "Compte", "warn", "Non connecté", "Connectez-vous pour accéder au logiciel."));

            try
            {
                ComputerInfo ci = new ComputerInfo();
                // Dividing by 1073741824 (2^30) turns bytes into gigabytes, so 858993459 free
                // bytes shows as 0.8 and triggers the under-1 warning.
                double free = ci.AvailablePhysicalMemory / 1073741824.0, total = ci.TotalPhysicalMemory / 1073741824.0;
                add(Item("memory", "Mémoire", free < 1 ? "warn" : "ok", Math.Round(free, 1) + " Go libres sur " + Math.Round(total, 1) + " Go",
                    free < 1 ? "Peu de mémoire libre : fermez les programmes inutilisés (navigateurs, jeux) pour éviter les lenteurs." : null));
            }
            catch { }

            try
            {
                // Only the drive holding the downloads folder is checked; under 2 GB free gives
                // warn.
                var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Downloads.Folder));
                double freeGb = drive.AvailableFreeSpace / 1073741824.0;
                add(Item("disk", "Espace disque", freeGb < 2 ? "warn" : "ok", Math.Round(freeGb, 1) + " Go libres",
                    freeGb < 2 ? "Disque presque plein : supprimez d'anciens fichiers pour garantir les téléchargements et les mises à jour." : null));
            }
            catch { }

            var printers = PrintService.Printers();
            var thermal = PrintService.Profile("thermal");
            // The receipt printer counts only if its configured name is non-empty and exactly
            // equals the "name" of an installed printer; printers without that match still give
            // warn with setup advice.
            bool thermalOk = thermal.Printer != "" && printers.Any(delegate(Dictionary<string, object> p) { return (string)p["name"] == thermal.Printer; });
            add(Item("printers", "Imprimantes", printers.Count == 0 ? "warn" : (thermalOk ? "ok" : "warn"),
                printers.Count + " imprimante(s)" + (thermalOk ? " · reçus : " + thermal.Printer : ""),
                printers.Count == 0 ? "Aucune imprimante installée." : (thermalOk ? null : "Configurez l'imprimante des reçus dans « Imprimantes et formats ».")));

            bool hello = await Hello.AvailableAsync();
            // A machine without Hello gets "info" rather than warn, since that is not treated as a
            // fault; advice appears only when Hello is available but off.
            add(Item("hello", "Windows Hello", hello ? "ok" : "info", hello ? (Hello.Enabled ? "Activé pour le verrouillage" : "Disponible (non activé)") : "Non disponible sur cet ordinateur",
                hello && !Hello.Enabled ? "Activez-le dans « Verrouillage » pour déverrouiller par empreinte ou visage." : null));

            add(Item("engine", "Moteur web Microsoft Edge", "ok", Probe.RuntimeVersion, null));
            // A non-null Updater.Ready means an update is waiting, shown as warn with both
            // versions.
            add(Updater.Ready != null
                ? Item("version", "Version de l'application", "warn", Config.Version + " (mise à jour " + Updater.Ready.Version + " prête)", "Cliquez sur « Mettre à jour » dans la barre d'outils.")
                : Item("version", "Version de l'application", "ok", Config.Version, null));

            return list;
        }

        static Dictionary<string, object> Item(string id, string title, string state, string detail, string advice)
        {
            // Null advice becomes an empty string, so every entry's advice is a string.
            return new Dictionary<string, object>() { { "id", id }, { "title", title }, { "state", state }, { "detail", detail }, { "advice", advice ?? "" } };
        }
    }
}
