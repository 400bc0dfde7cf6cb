/*
 * Holds one connection check: an overall state, whether the internet and the server answered,
 * their latencies and a throughput figure. Each measurement starts at -1. Label and Advice turn
 * the state into French status and help text, recomputed on each read, and At holds the UTC
 * creation time.
 */
using System;

namespace BraroVo;

// Verdict of the connection watchdog.
public class NetReport
{
    public NetState State;
    public bool Internet;
    public bool Server;
    public long InternetMs = -1;
    public long ServerMs = -1;
    public double Kbps = -1;
    /// <summary>
    /// Good appends the server latency only when it is 0 or more. Slow and VerySlow print ServerMs
    /// as it stands. Any state not listed gives the checking text.
    /// </summary>
    public string Label => State switch
    {
        NetState.Good => "Connexion bonne" + (ServerMs >= 0 ? $" ({ServerMs} ms)" : ""),
        NetState.Slow => $"Connexion lente ({ServerMs} ms) : les pages mettent plus de temps",
        NetState.VerySlow => $"Connexion très lente ({ServerMs} ms) : patience, l'application réessaie seule",
        NetState.ServerDown => "Internet fonctionne, mais le serveur de l'école ne répond pas",
        NetState.Offline => "Pas de connexion internet",
        _ => "Vérification de la connexion…"
    };

    /// <summary>
    /// Good and any unlisted state fall through to the generic text about a failed page load.
    /// </summary>
    public string Advice => State switch
    {
        NetState.Offline => "L'ordinateur n'est pas connecté à internet. Vérifiez le Wi-Fi, le câble ou le forfait du modem : l'application reprendra toute seule dès le retour de la connexion.",
        NetState.ServerDown => "Votre internet fonctionne, mais le serveur de l'école ne répond pas (maintenance ou surcharge). Nouvel essai automatique ; si cela dure, prévenez l'administration.",
        NetState.VerySlow => $"Le réseau est très lent ({ServerMs} ms). Ce n'est pas une panne : l'application patiente et réessaie automatiquement.",
        NetState.Slow => "Le réseau est lent : la page a mis trop de temps à répondre. Nouvel essai automatique.",
        _ => "La page n'a pas pu être chargée. Nouvel essai automatique."
    };

    public DateTime At = DateTime.UtcNow;
}
