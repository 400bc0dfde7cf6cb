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
}
