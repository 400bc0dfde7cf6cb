/*
 * Redirects every WebView2 download either into a per-user documents folder or, for receipt files,
 * into an escpos subfolder, then follows each operation to its end. Attach only hooks
 * DownloadStarting. Track subscribes to the operation's own events and reports through the static
 * Progress and Finished events. Network interruptions are resumed up to three times. Completed
 * documents are recorded by Remember in the "downloads" setting as a JSON array, which History,
 * Forget and Act read back. Receipts are printed and deleted instead of being recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroVo
{
    /// <summary>Downloaded documents: captured on WebView2 DownloadStarting, stored in a
    /// subfolder of the user's Downloads, re-openable / printable from the history.</summary>
    public static class Downloads
    {
        /// <summary>
        /// Maps each in-flight operation to the file name the page proposed. The entry is removed
        /// when the state leaves InProgress and put back while a resume is pending.
        /// </summary>
        static readonly Dictionary<CoreWebView2DownloadOperation, string> Live =
            new Dictionary<CoreWebView2DownloadOperation, string>();
        /// <summary>
        /// Resume attempts per operation. A missing entry counts as zero, and the entry is dropped
        /// on completion or final failure.
        /// </summary>
        static readonly Dictionary<CoreWebView2DownloadOperation, int> Resumes =
            new Dictionary<CoreWebView2DownloadOperation, int>();

        /// <summary>name, 0..1 (-1 when the size is unknown), done.</summary>
        public static event Action<string, double, bool> Progress;
        /// <summary>Result notification dictionary (name, ok, path, message, printed?).</summary>
        public static event Action<Dictionary<string, object>> Finished;

        public static string Folder
        {
            get
            {
                // Reading Folder creates the directory each time, so callers can write into it
                // without checking first.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                             "Downloads", "BraroVo Pro");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static void Attach(CoreWebView2 core)
        {
            core.DownloadStarting += (s, e) =>
            {
                try
                {
                    string file = Path.GetFileName(e.ResultFilePath);
                    // Case-insensitive, so "ticket.BIN" or a URI containing "ESCPOS" is also
                    // treated as a receipt.
                    bool escpos = file.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) ||
                                  e.DownloadOperation.Uri.IndexOf("escpos", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Receipts get a GUID name, so two with the same proposed name never overwrite
                    // each other. Other files get a sanitized name made unique inside Folder.
                    string target = escpos
                        ? Path.Combine(Paths.Sub("escpos"), Guid.NewGuid().ToString("N") + ".bin")
                        : Unique(Path.Combine(Folder, Safe(file)));
                    e.ResultFilePath = target;
                    // Handled = true suppresses WebView2's default download UI; progress is
                    // reported only through the events here.
                    e.Handled = true;
                    // The unsanitized proposed name is passed on and used in progress and result
                    // messages.
                    Track(e.DownloadOperation, file, target, escpos);
                }
                catch (Exception x) { Probe.Crash(x, "download_start", false); }
            };
        }

        static void Track(CoreWebView2DownloadOperation op, string name, string target, bool escpos)
        {
            Live[op] = name;
            op.BytesReceivedChanged += (s, e) =>
            {
                // An unknown total gives 0 and so a fraction of -1. For example, 512 of 2048 bytes
                // reports 0.25.
                long total = (long)(op.TotalBytesToReceive ?? 0);
                var p = Progress;
                if (p != null) p(name, total > 0 ? (double)op.BytesReceived / total : -1, false);
            };
            op.StateChanged += (s, e) =>
            {
                // StateChanged also fires when a resumed download returns to InProgress; that case
                // is ignored.
                if (op.State == CoreWebView2DownloadState.InProgress) return;
                Live.Remove(op);
                var p = Progress;
                // A done signal goes out for every end state, including an interruption that is
                // about to be retried.
                if (p != null) p(name, 1, true);
                if (op.State == CoreWebView2DownloadState.Interrupted)
                {
                    int n;
                    Resumes.TryGetValue(op, out n);
                    // Only resumable interruptions whose reason name starts with "Network" are
                    // retried. Once n reaches 3, the code falls through to the failure path.
                    if (op.CanResume && n < 3 &&
                        op.InterruptReason.ToString().StartsWith("Network"))
                    {
                        Resumes[op] = n + 1;       // network drop: retry after a growing delay
                        Live[op] = name;           // still counted as in flight
                        // The delay grows with the attempt: 4000 ms, then 8000, then 12000.
                        var timer = new Timer { Interval = 4000 * (n + 1) };
                        // This timer fires once. A Forms timer ticks on the UI thread, where the
                        // WebView2 operation is used.
                        // A resume that fails ends the download as an interrupted one.
                        timer.Tick += (sx, ex) => { timer.Stop(); timer.Dispose();
                            try { op.Resume(); }
                            catch
                            {
                                Live.Remove(op);
                                Resumes.Remove(op);
                                Notify(new Dictionary<string, object> { { "name", name }, { "ok", false },
                                    { "message", "Téléchargement interrompu (" + op.InterruptReason + ")." } });
                            } };
                        timer.Start();
                        return;
                    }
                    // Final failure: the retry count is cleared, the reason is logged and a failed
                    // result is sent.
                    Resumes.Remove(op);
                    Probe.Info("download_failed", new Dictionary<string, object>
                        { { "reason", op.InterruptReason.ToString() } });
                    Notify(new Dictionary<string, object> { { "name", name }, { "ok", false },
                        { "message", "Téléchargement interrompu ("
                            + op.InterruptReason + ")." } });
                    return;
                }
                // Completed: its retry count is no longer needed.
                Resumes.Remove(op);
                // A receipt is read whole, sent raw to the printer of the "thermal" profile, then
                // deleted. A null error means success. Receipts never enter the history.
                if (escpos)
                {
                    // Receipts go straight to the thermal printer.
                    string error = PrintService.SendRaw(PrintService.Profile("thermal").Printer,
                                                        File.ReadAllBytes(target), name);
                    // A failed delete is ignored; the result is still reported.
                    try { File.Delete(target); } catch { }
                    Notify(new Dictionary<string, object>
                    {
                        { "name", name }, { "ok", error == null }, { "printed", true },
                        { "message", error ?? "Reçu envoyé à l'imprimante thermique." }
                    });
                    return;
                }
                // The history entry takes its name from the target path, so it may read "facture
                // (1).pdf" rather than the proposed name.
                Remember(name, target);
                Notify(new Dictionary<string, object>
                {
                    { "name", name }, { "ok", true }, { "path", target },
                    { "message", "Téléchargé : " + name }
                });
            };
        }

        static void Notify(Dictionary<string, object> d)
        {
            var f = Finished;
            if (f != null) f(d);
        }

        /// <summary>Newest first; flags missing files.</summary>
        public static List<Dictionary<string, object>> History()
        {
            // "exists" is set on the returned copies only and is not written back to the setting.
            var list = Json.ReadArray(Settings.Get("downloads", "[]"))
                .OfType<Dictionary<string, object>>().ToList();
            foreach (var h in list) h["exists"] = File.Exists(Json.Str(h, "path"));
            return list;
        }

        static void Remember(string name, string path)
        {
            var list = Json.ReadArray(Settings.Get("downloads", "[]"))
                .OfType<Dictionary<string, object>>().ToList();
            // Any older entry for the same path is removed, so a re-download moves to the top
            // instead of being listed twice.
            list.RemoveAll(d => Json.Str(d, "path") == path);
            // If the file cannot be read, the size is recorded as 0.
            long size = 0; try { size = new FileInfo(path).Length; } catch { }
            list.Insert(0, new Dictionary<string, object>
            {
                { "name", Path.GetFileName(path) }, { "path", path }, { "size", size },
                { "at", DateTime.Now.ToString("dd/MM/yyyy HH:mm") }
            });
            // Only the 40 newest entries are kept.
            Settings.Set("downloads", Json.Write(list.Take(40).ToList()));
        }

        public static void Forget(string path)
        {
            var list = Json.ReadArray(Settings.Get("downloads", "[]"))
                .OfType<Dictionary<string, object>>().ToList();
            // Forget removes the history entry but leaves the file on disk.
            list.RemoveAll(d => Json.Str(d, "path") == path);
            Settings.Set("downloads", Json.Write(list));
        }

        /// <summary>action: open | print | folder (path = "" for the folder action).</summary>
        public static string Act(string action, string path)
        {
            try
            {
                // "folder" with an empty path opens Folder itself. With a path, it selects that
                // file instead.
                if (action == "folder" && string.IsNullOrEmpty(path))
                {
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + Folder + "\"");
                    return null;
                }
                // GetFullPath resolves ".." segments, so the prefix test below sees the real
                // location. An empty path for open or print throws here and returns as "Action
                // impossible".
                string full = Path.GetFullPath(path ?? "");
                // Only existing files inside Folder are acted on; the separator keeps a sibling
                // folder whose name starts the same (e.g. "BraroVo Pro (ancien)") out.
                if (!full.StartsWith(Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                    return "Fichier introuvable (déplacé ou supprimé).";
                // An unknown action does nothing and returns null, which reports success.
                switch (action)
                {
                    case "open":
                        // Shell execution opens the file with the application associated with its
                        // type. The "print" case below uses that association's print verb.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(full)
                            { UseShellExecute = true });
                        break;
                    case "folder":
                        // /select opens Explorer on the containing folder with the file
                        // highlighted.
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + full + "\"");
                        break;
                    case "print":
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(full)
                            { UseShellExecute = true, Verb = "print" });
                        break;
                }
                return null;
            }
            catch (Exception x) { return "Action impossible : " + x.Message; }
        }

        static string Safe(string n)
        {
            // Each invalid character becomes '_', so "a:b.pdf" becomes "a_b.pdf". A name left
            // blank or whitespace becomes "document".
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return string.IsNullOrWhiteSpace(n) ? "document" : n;
        }

        static string Unique(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path),
                   name = Path.GetFileNameWithoutExtension(path),
                   ext = Path.GetExtension(path);
            // Tries " (1)" up to " (499)", so an existing "facture.pdf" gives "facture (1).pdf".
            // If all are taken, the original existing path is returned.
            for (int i = 1; i < 500; i++)
            {
                string candidate = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return path;
        }
    }
}
