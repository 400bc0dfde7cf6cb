/*
 * Declares the P/Invoke entry points into the native sqlite3 library, plus an exception type that
 * carries only a message. Calls pass raw IntPtr handles from one to the next. sqlite3_open_v2
 * yields a database handle. sqlite3_prepare_v2 turns SQL bytes into a statement handle, the bind
 * calls fill its parameters, and sqlite3_step runs it. The column calls read the current row, and
 * sqlite3_finalize releases the statement before sqlite3_close_v2 closes the database. Strings
 * cross as byte arrays, so callers must do the encoding and any terminating zero themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace BraroVo {
// Appels natifs sqlite3 utilisés par SqliteDb.
static class Sql3 {
  /// <summary>
  /// Every import below names this same library, so it is resolved once by the runtime's native
  /// library probing.
  /// </summary>
  const string Lib = "sqlite3";
  // SQLITE_TRANSIENT: sqlite copies the bound bytes before the call returns.
  public static readonly IntPtr TRANSIENT = new IntPtr(-1);

  /// <summary>
  /// filename must be zero-terminated UTF-8. sqlite usually hands back a handle in db even when
  /// opening fails, and that handle still needs sqlite3_close_v2.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_close_v2(IntPtr db);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_busy_timeout(IntPtr db, int ms);
  /// <summary>
  /// The returned UTF-16 text is owned by sqlite and stays valid only until the next call on db, so
  /// copy it out at once and never free it.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr sqlite3_errmsg16(IntPtr db);
  /// <summary>
  /// nbytes -1 makes sqlite read sql up to its first zero byte. tail may be IntPtr.Zero when the
  /// rest of the text is not wanted.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int nbytes, out IntPtr stmt, IntPtr tail);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_null(IntPtr stmt, int index);
  /// <summary>
  /// Parameter indexes start at 1. With TRANSIENT as destructor, sqlite copies value, so the
  /// managed array may move or be collected after the call.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_blob(IntPtr stmt, int index, byte[] value, int n, IntPtr destructor);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
  /// <summary>
  /// n is a byte count, not a character count, and -1 reads up to the first zero byte.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] value, int n, IntPtr destructor);
  /// <summary>
  /// Returns 100 (SQLITE_ROW) while a row is ready and 101 (SQLITE_DONE) when finished; any other
  /// code is an error.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_step(IntPtr stmt);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_finalize(IntPtr stmt);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_changes(IntPtr db);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_column_count(IntPtr stmt);
  /// <summary>
  /// Column indexes start at 0, unlike bind indexes.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_column_type(IntPtr stmt, int col);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern long sqlite3_column_int64(IntPtr stmt, int col);
  /// <summary>
  /// Call this after sqlite3_column_blob or sqlite3_column_text for the same column, since those
  /// calls can convert the value and change its size.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_column_bytes(IntPtr stmt, int col);
  /// <summary>
  /// The pointer stays valid only until the next step or finalize, so copy the bytes first; a
  /// zero-length blob gives a null pointer.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr sqlite3_column_blob(IntPtr stmt, int col);
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
}

public class SqliteException : Exception {
  public SqliteException(string message) : base(message) { }
}
}
