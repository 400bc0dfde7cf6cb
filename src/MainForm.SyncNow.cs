using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BraroVo;

public partial class MainForm : Form
{
    // One offline sync pass in the background. Only signed-in staff may sync;
    // a manual run reports its outcome in the status bar.
    async void SyncNowAsync(bool manual)
    {
        if (!Auth.SignedIn || !OfflineRole)
        {
            if (manual) bar.Toast("La synchronisation hors ligne est réservée au personnel de l'école.");
            return;
        }
        // A pass already running makes this call return; only a manual call reports it, a
        // background call stays silent.
        if (SyncEngine.Running)
        {
            if (manual) bar.Toast("Synchronisation déjà en cours…");
            return;
        }
        try
        {
            var result = await Task.Run(() => OfflineHub.SyncNow(false, false));
            if (manual && result != null)
                bar.Toast(result.Ok ? "Synchronisation terminée : données à jour." : "Synchronisation impossible : " + result.Error);
            UpdateSyncStatus(SyncEngine.Last);
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown: this is async void, so an escaping exception would
            // have no caller to catch it.
            Probe.Crash(ex, "sync_background", false);
        }
    }
}
