#nullable disable warnings
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace NativeSaves;

public static class Sqlite
{
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string name, out IntPtr db, int flags, IntPtr vfs);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_close(IntPtr db);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_prepare_v2(IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int len, out IntPtr stmt, IntPtr tail);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_step(IntPtr stmt);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_busy_timeout(IntPtr db, int ms);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr sqlite3_backup_init(IntPtr destination, [MarshalAs(UnmanagedType.LPUTF8Str)] string destinationName, IntPtr source, [MarshalAs(UnmanagedType.LPUTF8Str)] string sourceName);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_backup_step(IntPtr backup, int pages);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_backup_finish(IntPtr backup);
    /// <summary>
    /// The step results are SQLITE_ROW (100, a row is ready) and SQLITE_DONE (101, finished);
    /// backup steps also return OK while pages remain.
    /// </summary>
    private const int SQLITE_OK = 0, SQLITE_BUSY = 5, SQLITE_LOCKED = 6, SQLITE_ROW = 100, SQLITE_DONE = 101;
    private const int SQLITE_OPEN_READONLY = 0x1, SQLITE_OPEN_READWRITE = 0x2, SQLITE_OPEN_CREATE = 0x4;

    /// <summary>
    /// Off Windows, the winsqlite3.dll import resolves to the e_sqlite3 library that the NuGet
    /// package SQLitePCLRaw.lib.e_sqlite3 ships; on Windows the system's winsqlite3.dll still loads.
    /// </summary>
    static Sqlite()
    {
        if (OperatingSystem.IsWindows())
            return;
        // For any other library name the resolver returns IntPtr.Zero, which leaves loading to the
        // default probing.
        NativeLibrary.SetDllImportResolver(typeof(Sqlite).Assembly, (name, assembly, searchPath) =>
            name == "winsqlite3.dll" ? NativeLibrary.Load("e_sqlite3", assembly, searchPath) : IntPtr.Zero);
    }

    public static void Backup(string source, string destination)
    {
        // A leftover file at the destination is removed before any handle is opened; if the delete
        // throws, nothing needs closing.
        if (File.Exists(destination))
            File.Delete(destination);
        IntPtr src;
        if (sqlite3_open_v2(source, out src, SQLITE_OPEN_READONLY, IntPtr.Zero) != SQLITE_OK)
        {
            // sqlite3_open_v2 can hand back a handle even when it fails, and that handle still has
            // to be closed.
            if (src != IntPtr.Zero) sqlite3_close(src);
            throw new IOException("Cannot open live SQLite source for backup: " + Path.GetFileName(source));
        }
        // The handle starts at IntPtr.Zero so the outer finally can tell whether the destination
        // was ever opened.
        IntPtr dst = IntPtr.Zero;
        try
        {
            if (sqlite3_open_v2(destination, out dst, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, IntPtr.Zero) != SQLITE_OK)
                throw new IOException("Cannot create SQLite snapshot: " + Path.GetFileName(destination));
            // For up to 5000 ms, SQLite retries a locked database on its own before it reports
            // BUSY to this code.
            sqlite3_busy_timeout(src, 5000);
            sqlite3_busy_timeout(dst, 5000);
            // "main" names the primary database on each of the two connections.
            var backup = sqlite3_backup_init(dst, "main", src, "main");
            if (backup == IntPtr.Zero)
                throw new IOException("SQLite online backup could not start: " + Path.GetFileName(source));
            try
            {
                var deadline = DateTime.UtcNow.AddSeconds(8);
                int rc;
                // The copy moves 256 pages per step, so the game can write between steps; if the
                // source changes, SQLite restarts the copy; the deadline also ends a copy that keeps
                // restarting.
                while ((rc = sqlite3_backup_step(backup, 256)) != SQLITE_DONE)
                {
                    // If OK comes back after the deadline, the copy stops. BUSY or LOCKED before
                    // the deadline sleeps 25 ms and steps again. Any other code, or BUSY or LOCKED
                    // after the deadline, throws.
                    if (rc == SQLITE_OK && DateTime.UtcNow >= deadline)
                        throw new IOException("SQLite online backup did not finish in time: " + Path.GetFileName(source));
                    if (rc != SQLITE_OK)
                    {
                        if (!((rc == SQLITE_BUSY || rc == SQLITE_LOCKED) && DateTime.UtcNow < deadline))
                            throw new IOException("SQLite online backup was busy/locked too long: " + Path.GetFileName(source) + " (code " + rc + ")");
                        Thread.Sleep(25);
                    }
                }
            }
            finally
            {
                // This runs on every exit from the loop so the backup object is always released; a
                // failure code here throws as well.
                var result = sqlite3_backup_finish(backup);
                if (result != SQLITE_OK)
                    throw new IOException("SQLite online backup finalization failed: " + Path.GetFileName(source) + " (code " + result + ")");
            }
        }
        finally
        {
            if (dst != IntPtr.Zero) sqlite3_close(dst);
            sqlite3_close(src);
        }
        // The check runs only after both handles are closed, and reopens the snapshot read-only. A
        // failed check throws and leaves the snapshot file on disk.
        Run(destination);
    }

    /// <summary>
    /// By default, opens read-only and requires quick_check to give exactly one row, "ok", followed
    /// by DONE. With create set, it opens or creates the file and runs the fixture CREATE TABLE,
    /// which must return DONE.
    /// </summary>
    public static void Run(string path, bool create = false)
    {
        IntPtr db;
        if (sqlite3_open_v2(path, out db, create ? (SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE) : SQLITE_OPEN_READONLY, IntPtr.Zero) != SQLITE_OK)
        {
            if (db != IntPtr.Zero) sqlite3_close(db);
            throw new IOException("Cannot open copied SQLite database.");
        }
        try
        {
            const string sql = "PRAGMA quick_check;";
            const string fixtureSql = "CREATE TABLE test (id INTEGER PRIMARY KEY, value TEXT);";
            IntPtr stmt;
            // A length of -1 tells SQLite to read the SQL up to its null terminator.
            if (sqlite3_prepare_v2(db, create ? fixtureSql : sql, -1, out stmt, IntPtr.Zero) != SQLITE_OK)
                throw new IOException("Cannot verify copied SQLite database.");
            try
            {
                var step = sqlite3_step(stmt);
                // When it finds problems, quick_check returns error text instead of "ok", possibly
                // over several rows. A first row other than "ok" fails the check, and so does any
                // second row.
                if (create ? step != SQLITE_DONE :
                    (step != SQLITE_ROW || Marshal.PtrToStringUTF8(sqlite3_column_text(stmt, 0)) != "ok" || sqlite3_step(stmt) != SQLITE_DONE))
                    throw new IOException(create ? "Fixture creation failed." : "SQLite quick_check failed. Previous save retained.");
            }
            finally { sqlite3_finalize(stmt); }
        }
        finally { sqlite3_close(db); }
    }
}
