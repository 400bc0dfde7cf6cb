using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BraroVo {
 public class SyncTarget {
  public string ApiBase = "", Name = "";
  /// <summary>
  /// Defaults give an empty token and a refresh that reports failure.
  /// </summary>
  public Func<string> Token = () => "";
  public Func<Task<bool>> Refresh = () => Task.FromResult(false);
  public bool Lan = false;
  public string RelayToken = "";
  public string Pin = "";
  /// <summary>
  /// Token reads Auth.Token on each call, so a refreshed token is picked up.
  /// </summary>
  public static SyncTarget Cloud(School s) {
   return new SyncTarget { ApiBase = s.ApiBase, Name = s.Name,
     Token = () => Auth.Token,
     Refresh = async () => { var r = await Auth.RefreshAsync(s); return r.Ok; } };
  }
 }
 public class SyncProgress {
  public string Phase = "idle", Label = "", Error = "", Target = "";
  public double Percent = 0;
  public long Received = 0, Sent = 0, Rejected = 0;
  public bool Running = false, Ok = false, Lan = false;
  public Dictionary<string, object> ToJson() {
   return new Dictionary<string, object> {
    {"phase", Phase}, {"label", Label}, {"error", Error}, {"percent", Math.Round(Percent, 1)},
    {"received", Received}, {"sent", Sent}, {"rejected", Rejected},
    {"running", Running}, {"ok", Ok}, {"lan", Lan}, {"target", Target}
   };
  }
 }
 /// <summary>NoDone: the pass did not start (Detail says why).</summary>
 public enum SyncOutcome { NoDone, Done, Failed }

 public class SyncResult {
  public SyncOutcome What;
  public string Detail = "";
  /// <summary>The server rejected entries during the pass.</summary>
  public bool ServerRefused;
  /// <summary>sent, failed (still waiting) and dead (rejected for good), each only when non-zero.</summary>
  public Dictionary<string, object> QueueReport = new Dictionary<string, object>();
  /// <summary>The pass stopped on an expired session while fingerprint unlock is on.</summary>
  public bool HintFingerprint;
 }

 public static partial class SyncEngine {
  static SyncResult NoDone(string why) { return new SyncResult { What = SyncOutcome.NoDone, Detail = why }; }

  /// <summary>
  /// One background or manual pass through OfflineHub.SyncNow, for signed-in staff with a local
  /// copy, when the network or a paired school server can be reached.
  /// </summary>
  public static async Task<SyncResult> RefreshAsync(bool manual) {
   var store = LocalStore.Current;
   if (store == null) return NoDone("aucune copie locale sur ce poste.");
   if (!MainForm.OfflineRole) return NoDone("réservé au personnel de l'école.");
   if (Running) return NoDone("une synchronisation est déjà en cours.");
   if (!OfflineHub.IsOnline() && !LanClient.Paired) return NoDone("pas de réseau et aucun serveur d'école appairé.");
   var p = await OfflineHub.SyncNow(manual);
   if (p == null) return NoDone("aucune copie locale sur ce poste.");
   var r = new SyncResult { What = p.Ok ? SyncOutcome.Done : SyncOutcome.Failed, Detail = p.Ok ? p.Label : p.Error,
     ServerRefused = p.Rejected > 0 };
   var counts = store.QueueCounts();
   if (p.Sent > 0) r.QueueReport["sent"] = p.Sent;
   if (counts["pending"] > 0) r.QueueReport["failed"] = counts["pending"];
   if (counts["error"] > 0) r.QueueReport["dead"] = counts["error"];
   // The session counts as expired when the server answers but the token cannot be renewed.
   if (!p.Ok && Biometric.Enabled && OfflineHub.IsOnline())
     r.HintFingerprint = !(await Auth.RefreshAsync(School.Load())).Ok;
   return r;
  }
 }
}
