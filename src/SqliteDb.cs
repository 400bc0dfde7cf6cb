/*
 * Wraps one native SQLite connection on a file, opened read-write and created if absent, then set
 * to WAL journaling with foreign keys enforced. Every statement goes through Prepare, which binds
 * positional arguments by their .NET type. Exec steps a statement to completion, Query turns each
 * row into an object array, and Scalar takes the first cell of Query. Each public call locks the
 * public Gate, which is re-entrant, so Transaction can hold it while its body calls Exec or Query
 * on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;

namespace BraroVo {
// Base locale autonome (sqlite3 embarqué)
public sealed class SqliteDb : IDisposable {
  IntPtr db;
  public readonly object Gate = new object();

  public SqliteDb(string path) {
    int rc = Sql3.sqlite3_open_v2(Utf8(path), out db,
      0x00000002 /*RW*/ | 0x00000004 /*CREATE*/ | 0x00010000 /*FULLMUTEX*/, IntPtr.Zero);
    // The message is read before closing, since Error needs the handle still set.
    if (rc != 0) { string e = Error(); Sql3.sqlite3_close_v2(db); db = IntPtr.Zero; throw new SqliteException("Ouverture de la base locale impossible : " + e); }
    // Waits up to 5000 ms on a locked file before a call fails as busy.
    Sql3.sqlite3_busy_timeout(db, 5000);
    // A file that is no database fails here, after the open: the handle is closed before the
    // error goes on.
    try {
      Exec("PRAGMA journal_mode=WAL");
      Exec("PRAGMA synchronous=NORMAL");
      Exec("PRAGMA foreign_keys=ON");
    } catch { Dispose(); throw; }
  }

  /// <summary>
  /// A NUL is appended because the native calls read C strings, and null becomes an empty string.
  /// </summary>
  static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes((s ?? "") + "\0"); }
  string Error() {
    if (db == IntPtr.Zero) return "base fermée";
    return Marshal.PtrToStringUni(Sql3.sqlite3_errmsg16(db)) ?? "erreur inconnue";
  }

  IntPtr Prepare(string sql, object[] args) {
    IntPtr st;
    int rc = Sql3.sqlite3_prepare_v2(db, Utf8(sql), -1, out st, IntPtr.Zero);
    if (rc != 0) throw new SqliteException(Error() + " — " + sql);
    // Parameters are 1-based, so args {5, "x"} bind 5 to ?1 and "x" to ?2; bool goes in as 0 or 1,
    // and other types go in as invariant-culture text.
    for (int i = 0; args != null && i < args.Length; i++) {
      object a = args[i]; int b;
      if (a == null) b = Sql3.sqlite3_bind_null(st, i + 1);
      else if (a is byte[]) { byte[] bb = (byte[])a; b = Sql3.sqlite3_bind_blob(st, i + 1, bb, bb.Length, Sql3.TRANSIENT); }
      else if (a is long || a is int || a is bool) b = Sql3.sqlite3_bind_int64(st, i + 1, a is bool ? ((bool)a ? 1 : 0) : Convert.ToInt64(a));
      else { byte[] s = Encoding.UTF8.GetBytes(Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)); b = Sql3.sqlite3_bind_text(st, i + 1, s, s.Length, Sql3.TRANSIENT); }
      // The statement is finalized before the throw, because the caller never receives it.
      if (b != 0) { Sql3.sqlite3_finalize(st); throw new SqliteException(Error()); }
    }
    return st;
  }

  // Exécution d'une instruction sans résultat. Retourne le nombre de lignes modifiées.
  public int Exec(string sql, params object[] args) {
    lock (Gate) {
      IntPtr st = Prepare(sql, args);
      // Any rows a statement yields are stepped past and dropped.
      try { int r; do { r = Sql3.sqlite3_step(st); } while (r == 100 /*ROW*/);
            if (r != 101 /*DONE*/) throw new SqliteException(Error());
            return Sql3.sqlite3_changes(db);
      } finally { Sql3.sqlite3_finalize(st); }
    }
  }

  public List<object[]> Query(string sql, params object[] args) {
    var rows = new List<object[]>();
    lock (Gate) {
      IntPtr st = Prepare(sql, args);
      try {
        int cols = Sql3.sqlite3_column_count(st), r;
        while ((r = Sql3.sqlite3_step(st)) == 100) {
          object[] row = new object[cols];
          for (int c = 0; c < cols; c++) {
            // SQLite type 1 is integer, 4 blob and 5 null; 2 (float) and 3 (text) both take the
            // UTF-8 text branch.
            int t = Sql3.sqlite3_column_type(st, c);
            if (t == 1) row[c] = Sql3.sqlite3_column_int64(st, c);
            else if (t == 4) { int len = Sql3.sqlite3_column_bytes(st, c); byte[] b = new byte[len];
                               // A zero-length blob gives an empty array, not null.
                               if (len > 0) Marshal.Copy(Sql3.sqlite3_column_blob(st, c), b, 0, len); row[c] = b; }
            else if (t == 5) row[c] = null;
            else { IntPtr p = Sql3.sqlite3_column_text(st, c); int len = Sql3.sqlite3_column_bytes(st, c);
                   byte[] b = new byte[len]; if (len > 0) Marshal.Copy(p, b, 0, len); row[c] = Encoding.UTF8.GetString(b); }
          }
          rows.Add(row);
        }
        if (r != 101) throw new SqliteException(Error());
      } finally { Sql3.sqlite3_finalize(st); }
    }
    return rows;
  }

  public object Scalar(string sql, params object[] args) {
    var rows = Query(sql, args);
    // Returns null both when there is no row and when the first cell is NULL.
    return (rows.Count > 0 && rows[0].Length > 0) ? rows[0][0] : null;
  }

  // Atomicité application : toute une action ou rien
  public void Transaction(Action body) {
    lock (Gate) {
      // IMMEDIATE takes the write lock at the start instead of at the first write.
      Exec("BEGIN IMMEDIATE");
      // A failing ROLLBACK is ignored so the body's own exception is the one rethrown.
      try { body(); Exec("COMMIT"); } catch { try { Exec("ROLLBACK"); } catch {} throw; }
    }
  }

  /// <summary>
  /// Resetting the handle makes a second Dispose do nothing.
  /// </summary>
  public void Dispose() { lock (Gate) { if (db != IntPtr.Zero) { Sql3.sqlite3_close_v2(db); db = IntPtr.Zero; } } }
}

}
