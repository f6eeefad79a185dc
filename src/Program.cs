/*
 * Runs a long-lived helper that polls an IPC folder for GUID-named request files, runs each one
 * through the engine and writes a matching response file. A lock file opened with no sharing is
 * held for the whole run, so a second helper on the same work folder fails at startup. Each pass
 * of the loop does up to three things: stale-exchange cleanup once a minute, a heartbeat every two
 * seconds, and handling of every unanswered request. During a request, a progress callback
 * rewrites the heartbeat and a per-request status file. Any exception that escapes the loop is
 * logged, and Main returns 2.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NativeSaves;

public static class Program
{
    /// <summary>
    /// Only response files drive the scan, so an exchange that has no response is never removed
    /// here. An error on one entry is logged and the scan moves on.
    /// </summary>
    private static void CleanupIpc(Engine e)
    {
        var cutoff = DateTime.UtcNow.AddDays(-1);
        foreach (var f in Directory.EnumerateFiles(e.Ipc, "*.res.txt"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(f) >= cutoff)
                    continue;
                // Strips the suffix, so "x.res.txt" yields "x".
                var id = Path.GetFileName(f)[..^".res.txt".Length];
                // Files whose names are not GUIDs are left alone, so unrelated files in the folder
                // are never deleted.
                if (!Guid.TryParse(id, out _))
                    continue;
                foreach (var suffix in new[] { ".req.txt", ".res.txt", ".status.txt" })
                {
                    var candidate = Path.Combine(e.Ipc, id + suffix);
                    if (File.Exists(candidate))
                        File.Delete(candidate);
                }
            }
            catch (Exception ex)
            {
                e.Log("IPC cleanup skipped entry: " + ex.Message);
            }
        }
    }

    public static int Main(string[] args)
    {
        if (args.Contains("--self-test"))
            return Tests.Run();
        // A "--user-data" flag that is followed by a value replaces this default; a trailing flag
        // with no value keeps it.
        var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
        var userIndex = Array.IndexOf(args, "--user-data");
        if (userIndex >= 0 && userIndex + 1 < args.Length)
            user = args[userIndex + 1];

        Engine e = null;
        try
        {
            e = new Engine(user);
            // FileShare.None makes a second helper's open throw, which reaches the outer catch and
            // returns 2.
            using var instance = new FileStream(Path.Combine(e.Work, "helper.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Recovery runs here once before any request is served, and again after each failed
            // request.
            e.Recover();
            e.Log("Helper started " + Engine.HelperVersion);
            var lastCleanup = DateTime.MinValue;
            var lastHeartbeat = DateTime.MinValue;
            while (true)
            {
                var now = DateTime.UtcNow;
                // Both timers start at DateTime.MinValue, so the first pass cleans up and writes a
                // heartbeat at once.
                if (now - lastCleanup > TimeSpan.FromMinutes(1))
                {
                    CleanupIpc(e);
                    lastCleanup = now;
                }
                if (now - lastHeartbeat > TimeSpan.FromSeconds(2))
                {
                    Wire.Write(Path.Combine(e.Ipc, "heartbeat.txt"), new()
                    {
                        ["utc"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                        ["version"] = Engine.HelperVersion,
                    });
                    lastHeartbeat = now;
                }
                foreach (var req in Directory.EnumerateFiles(e.Ipc, "*.req.txt"))
                {
                    var id = Path.GetFileName(req)[..^".req.txt".Length];
                    if (!Guid.TryParse(id, out _))
                        continue;
                    var resp = Path.Combine(e.Ipc, id + ".res.txt");
                    // An existing response marks the request as handled, so each request runs only
                    // once even though its file stays until cleanup.
                    if (File.Exists(resp))
                        continue;
                    Dictionary<string, string> r;
                    // No response is written after a failed read, so the request is retried on a
                    // later pass.
                    try { r = Wire.Read(req); } catch (IOException) { continue; }
                    var watch = Stopwatch.StartNew();
                    // The callback is replaced for each request and captures its id, so stages go
                    // to that request's status file.
                    e.Progress = stage =>
                    {
                        Wire.Write(Path.Combine(e.Ipc, "heartbeat.txt"), new()
                        {
                            ["utc"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                            ["version"] = Engine.HelperVersion,
                        });
                        Wire.Write(Path.Combine(e.Ipc, id + ".status.txt"), new() { ["stage"] = stage });
                    };
                    try
                    {
                        // A body id that differs from the file name takes the failure path below.
                        if (Wire.Get(r, "id", "") != id)
                            throw new IOException("Request filename does not match its ID.");
                        var output = e.Execute(r);
                        e.Progress("Complete");
                        Wire.Write(resp, output);
                        e.Log("Completed " + id + " elapsed=" + watch.Elapsed);
                    }
                    catch (Exception ex)
                    {
                        // If Recover or the write below throws, the exception reaches the outer
                        // catch and the helper exits.
                        e.Log("Failed " + id + ": " + ex);
                        e.Recover();
                        Wire.Write(resp, new()
                        {
                            ["ok"] = "0",
                            ["id"] = id,
                            ["error"] = ex.Message + " Previous saves and recovery copies are retained. See NativeSaves/helper.log.",
                        });
                    }
                }
                Thread.Sleep(200);
            }
        }
        catch (Exception ex)
        {
            // The null check covers a failed Engine constructor, and the try keeps a failing log
            // from changing the exit code.
            try { e?.Log("Helper stopped: " + ex); } catch { }
            return 2;
        }
    }
}
