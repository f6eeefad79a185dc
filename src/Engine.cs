/*
 * Manages game world save folders under a root directory: it validates save paths, reads JSON
 * manifests, inventories installed mods with content fingerprints, and reports how a saved mod set
 * differs from the current one. Saves are copied into a per-request staging folder, verified by
 * hash or size, and then moved into place. Each step is written to a journal under
 * Work/transactions, so Recover can put back a displaced save after an interruption. Execute
 * dispatches string-keyed requests: prepare stores a Prepared record that a later hotfinalize or
 * finalize (the latter after arm) consumes. Clone builds working copies from snapshots, and the
 * static mod-hash cache is shared by every instance in the process.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NativeSaves;

/// <summary>
/// Every instance path comes from the root given to the constructor, while the static helpers work
/// only on the paths passed to them.
/// </summary>
public sealed class Engine {
 /// <summary>
 /// A save folder counts as managed only when it holds MetaFile and Meta accepts it. HelperVersion
 /// is what the ping operation reports.
 /// </summary>
 public const string MetaFile = "NativeSaves.json"; public const string HelperVersion = "0.4.0";
 /// <summary>
 /// Shared by Load and Store, so every manifest, journal, prepared record and guard file is written
 /// indented and read back with the same settings.
 /// </summary>
 static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
 /// <summary>
 /// Maps a full mod file path, compared case-insensitively, to the length, last-write ticks and
 /// hash seen when it was last hashed. The field is static, so the cache outlives any single Engine
 /// and is shared by all of them.
 /// </summary>
 static readonly Dictionary<string, (long Length, long Ticks, string Hash)> ModHashCache = new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Saves holds a two-level mode/save layout. Work holds helper.log and the transactions, prepared,
 /// guards and trash folders that Execute and the publish methods use.
 /// </summary>
 public readonly string Root, Saves, Work, Ipc;
 /// <summary>
 /// Progress receives status text for a UI. Fault is invoked with a stage name after each copied
 /// file, each move and each persisted journal state, which gives a hook between every pair of
 /// steps.
 /// </summary>
 public Action<string>? Progress, Fault;
 /// <summary>
 /// Creating the folders before NoLinks matters, because NoLinks skips entries that do not exist. A
 /// link on any of the four folders or any ancestor makes construction throw.
 /// </summary>
 public Engine(string root) { Root = Path.GetFullPath(root); Saves = Path.Combine(Root, "Saves"); Work = Path.Combine(Root, "NativeSaves"); Ipc = Path.Combine(Root, "Lua", "NativeSaves"); foreach (var d in new[] { Root, Saves, Work, Ipc }) { Directory.CreateDirectory(d); NoLinks(d); } }
 /// <summary>
 /// Each line gets a round-trip ("O") timestamp. The Work folder must exist, which the constructor
 /// ensures.
 /// </summary>
 public void Log(string s) => File.AppendAllText(Path.Combine(Work, "helper.log"), $"{DateTimeOffset.Now:O} {s}\n");
 /// <summary>
 /// Walks from the full path up through every parent until GetDirectoryName returns null at the
 /// drive root, and throws if any existing entry has the ReparsePoint attribute. For C:\G\Saves\M\A
 /// it checks A, M, Saves, G and C:\. Missing entries are skipped, so a destination that is not yet
 /// created can be checked.
 /// </summary>
 public static void NoLinks(string path) { for (var full = Path.GetFullPath(path); full is not null; full = Path.GetDirectoryName(full)) if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Symbolic links and reparse points are not supported: " + Path.GetFileName(full)); }
 /// <summary>
 /// Backslashes are turned into slashes first. The path must then have exactly two segments that
 /// both pass ValidName, so "Sandbox/World" resolves under Saves, while "a/b/c" and "../x" are
 /// rejected because ".." fails ValidName.
 /// </summary>
 public string SavePath(string relative) { var parts = relative.Replace('\\', '/').Split('/'); if (parts.Length != 2 || parts.Any(x => !ValidName(x))) throw new IOException("Invalid mode/save path."); var r = Path.GetFullPath(Path.Combine(Saves, parts[0], parts[1])); NoLinks(r); return r; }
 /// <summary>
 /// Accepts 1 to 120 characters with no leading or trailing whitespace, no trailing dot, no control
 /// characters and none of the reserved punctuation. Device names are rejected with or without an
 /// extension: "COM1" and "nul.txt" fail, while "COM10" passes because the pattern needs a dot or
 /// the end of the name right after the digit.
 /// </summary>
 public static bool ValidName(string s) => s.Length is > 0 and <= 120 && s == s.Trim() && !s.EndsWith('.') && !s.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c)) && s != "." && s != ".." && !Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase);
 /// <summary>
 /// Deserializing to null, for example from the JSON literal null, is reported as an IOException
 /// rather than returned.
 /// </summary>
 public static T Load<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) ?? throw new IOException("Invalid metadata.");
 /// <summary>
 /// Writing goes through Wire.Atomic, so each caller passes only the target file and the value.
 /// </summary>
 public static void Store<T>(string file, T value) => Wire.Atomic(file, JsonSerializer.Serialize(value, Json));
 /// <summary>
 /// Returns null for an unmanaged folder that has no metadata file. The size limit is checked
 /// before the file is read. Schema 1 and a parseable GUID SaveId are required before a manifest is
 /// handed to callers.
 /// </summary>
 public Manifest? Meta(string path) { var p = Path.Combine(path, MetaFile); NoLinks(p); if (!File.Exists(p)) return null; if (new FileInfo(p).Length > 8_000_000) throw new IOException("Metadata too large."); var m = Load<Manifest>(p); if (m.Schema != 1 || !Guid.TryParse(m.SaveId, out _)) throw new IOException("Unsupported save metadata."); return m; }
 /// <summary>
 /// Enumerates lazily, so errors surface while the caller iterates. A bad manifest is logged and
 /// skipped. A link on a mode or save folder is not caught and ends the enumeration with an
 /// exception.
 /// </summary>
 public IEnumerable<(string Path, Manifest Meta)> Scan() { foreach (var mode in Directory.EnumerateDirectories(Saves)) { NoLinks(mode); foreach (var d in Directory.EnumerateDirectories(mode)) { NoLinks(d); Manifest? m; try { m = Meta(d); } catch (Exception e) { Log("Skipping metadata: " + e.Message); continue; } if (m is not null) yield return (d, m); } } }
 /// <summary>
 /// The ID must parse as a GUID, but matching is an exact ordinal string comparison with the stored
 /// SaveId. No match and several matches fail the same way, so callers never act on an ambiguous
 /// identity.
 /// </summary>
 public (string Path, Manifest Meta) Find(string id) { if (!Guid.TryParse(id, out _)) throw new IOException("Invalid save ID."); var matches = Scan().Where(x => x.Meta.SaveId == id).ToArray(); if (matches.Length != 1) throw new IOException("Save missing or duplicate identity; refresh the browser."); return matches[0]; }
 /// <summary>
 /// Recursive and lazy: a folder's own files come before those of its subfolders. Every file and
 /// folder is passed through NoLinks, so a link anywhere in the tree throws once enumeration
 /// reaches it.
 /// </summary>
 static IEnumerable<string> Files(string root) { NoLinks(root); foreach (var f in Directory.EnumerateFiles(root)) { NoLinks(f); yield return f; } foreach (var d in Directory.EnumerateDirectories(root)) foreach (var f in Files(d)) yield return f; }
 /// <summary>
 /// A missing root is a no-op. Each entry is checked before it is deleted, so a link met partway
 /// stops the delete with an exception and leaves the rest of the tree in place.
 /// </summary>
 static void DeleteTreeNoLinks(string root) { if (!Directory.Exists(root)) return; NoLinks(root); foreach (var f in Directory.EnumerateFiles(root)) { NoLinks(f); File.Delete(f); } foreach (var d in Directory.EnumerateDirectories(root)) { NoLinks(d); DeleteTreeNoLinks(d); } Directory.Delete(root); }
 /// <summary>
 /// Returns an uppercase hex SHA-256. The read-only share mode makes the open fail while another
 /// handle is writing the file.
 /// </summary>
 static string Hash(string path) { using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return Convert.ToHexString(SHA256.HashData(f)); }
 /// <summary>
 /// A cached hash is reused only when both the length and the last-write ticks match what was
 /// stored. An edit that keeps both unchanged returns the old hash.
 /// </summary>
 static string HashModFile(string path) { var info = new FileInfo(path); var key = Path.GetFullPath(path); var stamp = (info.Length, info.LastWriteTimeUtc.Ticks); if (ModHashCache.TryGetValue(key, out var cached) && cached.Length == stamp.Length && cached.Ticks == stamp.Ticks) return cached.Hash; var hash = Hash(path); ModHashCache[key] = (stamp.Length, stamp.Ticks, hash); return hash; }
 /// <summary>
 /// Hashes the common and version roots into one SHA-256, counting a root only once when the two
 /// are equal ignoring case, and skipping roots that do not exist. Files are sorted by ordinal
 /// relative path. Each adds "common/" or "version/", the slash-separated relative path and a NUL,
 /// followed by the 32 raw bytes of its own hash. Renaming, moving or editing any file therefore
 /// changes the result, and with no existing root the result is the hash of empty input.
 /// </summary>
 public static string Fingerprint(string common, string version) { using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); foreach (var root in new[] { common, version }.Distinct(StringComparer.OrdinalIgnoreCase)) { if (!Directory.Exists(root)) continue; foreach (var f in Files(root).OrderBy(x => Path.GetRelativePath(root, x), StringComparer.Ordinal)) { var rel = Path.GetRelativePath(root, f).Replace('\\', '/'); h.AppendData(Encoding.UTF8.GetBytes((root == common ? "common/" : "version/") + rel + "\0")); h.AppendData(Convert.FromHexString(HashModFile(f))); } } return Convert.ToHexString(h.GetHashAndReset()); }
 /// <summary>
 /// Reads mods m.1 through m.{modCount}, with the count between 0 and 10000; entries whose source
 /// is empty or missing are skipped. The common and version paths must equal the source or lie
 /// under it: the separator in the prefix test keeps C:\Mods\A2 from counting as inside C:\Mods\A.
 /// Map detection and fingerprinting fall back to the source when no content root exists. A
 /// fingerprint is computed only when hash is set, the mod declares no version, and hashOnly is
 /// null or lists the ID; otherwise it is left empty. Duplicate IDs are rejected only after every
 /// entry has been processed.
 /// </summary>
 public List<Mod> Inventory(Dictionary<string, string> q, bool hash, HashSet<string>? hashOnly = null) { if (!int.TryParse(Wire.Get(q, "modCount", "0"), out var count) || count is < 0 or > 10000) throw new IOException("Invalid mod count."); var mods = new List<Mod>(); for (int i = 1; i <= count; i++) { var pref = "m." + i + "."; var source = Wire.Get(q, pref + "source"); var common = Wire.Get(q, pref + "common"); var version = Wire.Get(q, pref + "versionDir"); if (source.Length == 0 || !Directory.Exists(source)) continue; source = Path.GetFullPath(source); NoLinks(source); foreach (var candidate in new[] { common, version }) { if (candidate.Length == 0) continue; var full = Path.GetFullPath(candidate); if (!string.Equals(full, source, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Mod content path outside its source directory."); NoLinks(full); } string[] roots = new[] { common, version }.Where(x => x.Length > 0 && Directory.Exists(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); if (roots.Length == 0) roots = new[] { source }; bool map = roots.Any(x => Directory.Exists(Path.Combine(x, "media", "maps"))); Progress?.Invoke("Inspecting mod " + i + " / " + count); var explicitVersion = Wire.Get(q, pref + "version"); var fingerprintCommon = Directory.Exists(common) ? common : ""; var fingerprintVersion = Directory.Exists(version) ? version : ""; if (fingerprintCommon.Length == 0 && fingerprintVersion.Length == 0) fingerprintCommon = source; var id = Wire.Get(q, pref + "id"); var fingerprint = hash && explicitVersion.Length == 0 && (hashOnly is null || hashOnly.Contains(id)) ? Fingerprint(fingerprintCommon, fingerprintVersion) : ""; mods.Add(new(id, Wire.Get(q, pref + "name"), explicitVersion, Wire.Get(q, pref + "workshop"), source, common, version, Wire.Get(q, pref + "requires").Split(';', StringSplitOptions.RemoveEmptyEntries), map, fingerprint)); } if (mods.GroupBy(x => x.Id).Any(x => x.Count() > 1)) throw new IOException("Duplicate mod IDs in inventory."); return mods; }
 /// <summary>
 /// Warnings are added in a fixed order: build, then map order, then one pass per saved mod, then
 /// one per configured ID. Map order is checked only when the manifest recorded one, ignoring case
 /// but not order. A saved mod that is missing gets no further checks. Content is compared only
 /// when neither side declares a version and both have hashes. Example: saved A and B, installed A
 /// and C, configured A and C gives "MISSING: B" and "NEWLY ENABLED: C". A configured ID that is
 /// not installed is reported only when the saved manifest lacks it. ToDictionary throws if either
 /// list repeats an ID.
 /// </summary>
 public static List<string> Compare(Manifest saved, List<Mod> installed, HashSet<string> configured, string build, List<string>? configuredMapOrder = null) { var warnings = new List<string>(); var inv = installed.ToDictionary(x => x.Id); var old = saved.Mods.ToDictionary(x => x.Id); if (saved.Build != build) warnings.Add("GAME BUILD: saved " + saved.Build + "; current " + build); var currentMapOrder = configuredMapOrder ?? new List<string>(); var savedMapOrder = saved.MapOrder; if (savedMapOrder is not null && !savedMapOrder.SequenceEqual(currentMapOrder, StringComparer.OrdinalIgnoreCase)) { string Chain(List<string> values) => values.Count == 0 ? "(none)" : string.Join(" > ", values); warnings.Add("WARNING - MAP MOD: MAP ORDER CHANGED | Saved: " + Chain(savedMapOrder) + " | Current: " + Chain(currentMapOrder)); } foreach (var m in saved.Mods) { var name = m.Name + " [" + m.Id + "]"; var mapPrefix = m.Map ? "WARNING - MAP MOD: " : ""; if (!inv.TryGetValue(m.Id, out var now)) { warnings.Add(mapPrefix + "MISSING: " + name); continue; } if (!configured.Contains(m.Id)) warnings.Add(mapPrefix + "DISABLED: " + name); string Shown(string x) => x == "" ? "not declared" : x; if (m.Version != now.Version) warnings.Add(mapPrefix + "VERSION: " + name + " | Saved: " + Shown(m.Version) + " | Current: " + Shown(now.Version)); if (m.Version == "" && now.Version == "" && m.Hash.Length > 0 && now.Hash.Length > 0 && m.Hash != now.Hash) warnings.Add((m.Map || now.Map ? "WARNING - MAP MOD: " : "") + "CONTENT CHANGED: " + name + " (version not declared)"); if (m.Workshop != now.Workshop || !string.Equals(m.Source, now.Source, StringComparison.OrdinalIgnoreCase)) warnings.Add(mapPrefix + "SOURCE CHANGED: " + name); if (m.Map != now.Map) warnings.Add("WARNING - MAP CONTRIBUTION CHANGED: " + name); } foreach (var id in configured) { if (!inv.TryGetValue(id, out var now)) { if (!old.ContainsKey(id)) warnings.Add("MISSING CONFIGURED MOD: " + id); continue; } if (!old.ContainsKey(id)) warnings.Add((now.Map ? "WARNING - MAP MOD ADDED: " : "NEWLY ENABLED: ") + now.Name + " [" + id + "]"); foreach (var dep in now.Requires) if (!inv.ContainsKey(dep) || !configured.Contains(dep)) warnings.Add("DEPENDENCY MISSING/DISABLED: " + id + " requires " + dep); } return warnings; }
 /// <summary>
 /// The six required files must exist and be non-empty. map_ver.bin must hold at least 8 bytes
 /// whose first four, read big-endian, equal 249. Each database must start with the 16-byte SQLite
 /// header string, and thumb.png, unless thumb is false, must start with the 8-byte PNG signature.
 /// A missing thumb.png surfaces as the FileNotFoundException from OpenRead.
 /// </summary>
 public static void Verify(string path, bool thumb = true) { foreach (var f in new[] { "map_ver.bin", "map.bin", "map_t.bin", "map_sand.bin", "players.db", "vehicles.db" }) { var file = Path.Combine(path, f); NoLinks(file); if (!File.Exists(file) || new FileInfo(file).Length == 0) throw new IOException("Missing or empty required file: " + f); } var ver = File.ReadAllBytes(Path.Combine(path, "map_ver.bin")); if (ver.Length < 8 || BinaryPrimitives.ReadInt32BigEndian(ver) != 249) throw new IOException("This package supports world format 249; verify support after game updates."); foreach (var f in new[] { "players.db", "vehicles.db" }) { using var s = File.OpenRead(Path.Combine(path, f)); var h = new byte[16]; if (s.Read(h) != 16 || Encoding.ASCII.GetString(h) != "SQLite format 3\0") throw new IOException("Invalid SQLite header: " + f); } if (thumb) { using var s = File.OpenRead(Path.Combine(path, "thumb.png")); var b = new byte[8]; if (s.Read(b) != 8 || !b.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new IOException("Missing/invalid native thumbnail."); } }
 /// <summary>
 /// After checking the source, every file whose name contains ".db" (including -wal and -journal
 /// files) is opened with FileShare.None. Those handles stay open until the outer finally, so the
 /// databases cannot change during copy and verification. Free space must cover the total size plus
 /// 16 MiB. Each file goes to a CreateNew target, so an existing target throws. It is flushed
 /// through to disk, then hashed from the rewound source stream, giving the hash of what was read
 /// rather than what was written.
 /// </summary>
 public void CopyVerified(string source, string dest) { NoLinks(dest); Verify(source); Directory.CreateDirectory(dest); var files = Files(source).OrderBy(x => x, StringComparer.Ordinal).ToArray(); var hashes = new Dictionary<string, string>(); var snapshots = new List<FileStream>(); try { foreach (var f in files.Where(x => Path.GetFileName(x).Contains(".db", StringComparison.OrdinalIgnoreCase))) snapshots.Add(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)); var byPath = snapshots.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase); long total = files.Sum(x => new FileInfo(x).Length); if (new DriveInfo(Path.GetPathRoot(dest)!).AvailableFreeSpace < total + 16 * 1024 * 1024) throw new IOException("Insufficient disk space. Previous saves are unchanged."); foreach (var f in files) { var rel = Path.GetRelativePath(source, f); var target = Path.Combine(dest, rel); Directory.CreateDirectory(Path.GetDirectoryName(target)!); var wasOpen = byPath.TryGetValue(f, out var snap); snap ??= new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read); try { snap.Position = 0; using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None); snap.CopyTo(output); output.Flush(true); snap.Position = 0; hashes[rel] = Convert.ToHexString(SHA256.HashData(snap)); } finally { if (!wasOpen) snap.Dispose(); } Fault?.Invoke("copy"); }
  Progress?.Invoke("Verifying complete snapshot...");
  // Each copy is rehashed and compared with the recorded source hash. Held database files are
  // rehashed through their still-open streams, and other files by path, so a source edit made
  // after its copy shows up as "Source changed".
  foreach (var (rel, hash) in hashes) { if (Hash(Path.Combine(dest, rel)) != hash) throw new IOException("Copy verification failed: " + rel); var sourceFile = Path.Combine(source, rel); if (byPath.TryGetValue(sourceFile, out var snap)) { snap.Position = 0; if (Convert.ToHexString(SHA256.HashData(snap)) != hash) throw new IOException("Source changed."); } else if (Hash(sourceFile) != hash) throw new IOException("Source changed during snapshot."); }
  // A fresh ordinal-sorted listing must match the one taken at the start, which catches files
  // added or removed while copying.
  if (!files.SequenceEqual(Files(source).OrderBy(x => x, StringComparer.Ordinal))) throw new IOException("Source file list changed during snapshot.");
  // Format checks and Sqlite.Run on both databases run while the exclusive handles are still held.
  // The finally releases those handles whether or not these checks throw.
  Verify(dest); foreach (var db in new[] { "players.db", "vehicles.db" }) Sqlite.Run(Path.Combine(dest, db), false);
 } finally { foreach (var s in snapshots) s.Dispose(); } }
 /// <summary>
 /// True only for an exact ".db" extension, ignoring case. That is narrower than the ".db"
 /// substring test in CopyVerified, which also matches sidecar files.
 /// </summary>
 static bool IsDatabase(string path) => string.Equals(Path.GetExtension(path), ".db", StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// These are the -wal, -shm and -journal files. The live path skips them when stamping and
 /// byte-copying.
 /// </summary>
 static bool IsDatabaseSidecar(string path) { var name = Path.GetFileName(path); return name.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".db-journal", StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// The share flags let this open files that the running game still holds open for writing or
 /// deletion.
 /// </summary>
 static string HashLive(string path) { using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return Convert.ToHexString(SHA256.HashData(input)); }
 /// <summary>
 /// Records length and last-write ticks for every non-database, non-sidecar file, keyed by relative
 /// path compared case-insensitively. That skips the files the live copy handles through
 /// Sqlite.Backup.
 /// </summary>
 static Dictionary<string, (long Length, long Ticks)> LiveStamps(string root) { var stamps = new Dictionary<string, (long Length, long Ticks)>(StringComparer.OrdinalIgnoreCase); foreach (var file in Files(root)) { if (IsDatabase(file) || IsDatabaseSidecar(file)) continue; var info = new FileInfo(file); stamps[Path.GetRelativePath(root, file)] = (info.Length, info.LastWriteTimeUtc.Ticks); } return stamps; }
 /// <summary>
 /// Equal counts plus every key of a being found in b with the same tuple means both maps hold the
 /// same paths and stamps. One added, removed or touched file makes it false.
 /// </summary>
 static bool SameStamps(Dictionary<string, (long Length, long Ticks)> a, Dictionary<string, (long Length, long Ticks)> b) => a.Count == b.Count && a.All(x => b.TryGetValue(x.Key, out var y) && y == x.Value);
 /// <summary>
 /// Polls every 250 ms for up to 5 s, and any difference resets the counter. It returns after three
 /// comparisons in a row show no change. If nothing changes it returns after about 750 ms; if it
 /// never settles it throws at the deadline.
 /// </summary>
 public void WaitForLiveQuiescence(string source) { Progress?.Invoke("Waiting for world-stream writes to settle..."); var deadline = DateTime.UtcNow.AddSeconds(5); var previous = LiveStamps(source); int stable = 0; while (DateTime.UtcNow < deadline) { Thread.Sleep(250); var current = LiveStamps(source); if (SameStamps(previous, current)) { if (++stable >= 3) return; } else stable = 0; previous = current; } throw new IOException("World files kept changing after the native save. Safe in-place snapshot was not possible."); }
 /// <summary>
 /// Unlike Verify, this list also requires thumb.png. The format value is checked before waiting
 /// for writes to settle. Files are split into plain stream files and .db databases, and sidecar
 /// files are neither copied nor counted in the space check. The before stamps are taken after the
 /// settle, so any later change is measured from that point.
 /// </summary>
 public void CopyLiveVerified(string source, string dest) { NoLinks(dest); foreach (var f in new[] { "map_ver.bin", "map.bin", "map_t.bin", "map_sand.bin", "players.db", "vehicles.db", "thumb.png" }) { var file = Path.Combine(source, f); NoLinks(file); if (!File.Exists(file) || new FileInfo(file).Length == 0) throw new IOException("Missing or empty required live-save file: " + f); } var ver = File.ReadAllBytes(Path.Combine(source, "map_ver.bin")); if (ver.Length < 8 || BinaryPrimitives.ReadInt32BigEndian(ver) != 249) throw new IOException("Unsupported world format for live snapshot."); WaitForLiveQuiescence(source); Directory.CreateDirectory(dest); var files = Files(source).OrderBy(x => x, StringComparer.Ordinal).ToArray(); var streams = files.Where(x => !IsDatabase(x) && !IsDatabaseSidecar(x)).ToArray(); var databases = files.Where(IsDatabase).ToArray(); long total = streams.Sum(x => new FileInfo(x).Length) + databases.Sum(x => new FileInfo(x).Length); if (new DriveInfo(Path.GetPathRoot(dest)!).AvailableFreeSpace < total + 16 * 1024 * 1024) throw new IOException("Insufficient disk space. Previous saves are unchanged."); var before = LiveStamps(source); var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
 Progress?.Invoke("Creating in-place world snapshot...");
 foreach (var file in streams) { var rel = Path.GetRelativePath(source, file); var target = Path.Combine(dest, rel); Directory.CreateDirectory(Path.GetDirectoryName(target)!); using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete | FileShare.Write)) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); } hashes[rel] = Hash(target); Fault?.Invoke("live-copy"); }
 // Databases are copied through Sqlite.Backup and never enter hashes, so the byte checks below
 // cover stream files only.
 foreach (var file in databases) { var rel = Path.GetRelativePath(source, file); var target = Path.Combine(dest, rel); Directory.CreateDirectory(Path.GetDirectoryName(target)!); Progress?.Invoke("Snapshotting " + Path.GetFileName(file) + "..."); Sqlite.Backup(file, target); }
 Progress?.Invoke("Verifying in-place snapshot...");
 // Any stream file whose size or write time changed, or that appeared or vanished during the copy,
 // fails the snapshot here.
 var after = LiveStamps(source); if (!SameStamps(before, after)) throw new IOException("World files changed during the in-place snapshot.");
 // Rehashing each source with live sharing catches edits that keep the same size and timestamp.
 // Comparing the target hash against the same value then confirms the copy on disk matches.
 foreach (var (rel, hash) in hashes) { if (HashLive(Path.Combine(source, rel)) != hash) throw new IOException("World file changed while being copied: " + rel); if (Hash(Path.Combine(dest, rel)) != hash) throw new IOException("Snapshot verification failed: " + rel); }
 // Compares relative paths ordinally with those captured before copying, which catches a stream
 // file renamed in a way the case-insensitive stamp map would hide.
 var sourceList = streams.Select(x => Path.GetRelativePath(source, x)).OrderBy(x => x, StringComparer.Ordinal).ToArray(); var currentStreams = Files(source).Where(x => !IsDatabase(x) && !IsDatabaseSidecar(x)).Select(x => Path.GetRelativePath(source, x)).OrderBy(x => x, StringComparer.Ordinal).ToArray(); if (!sourceList.SequenceEqual(currentStreams, StringComparer.Ordinal)) throw new IOException("World file list changed during the in-place snapshot.");
 // Sqlite.Run is applied to every copied database at its relative location, not only to players.db
 // and vehicles.db.
 Verify(dest); foreach (var db in databases) Sqlite.Run(Path.Combine(dest, Path.GetRelativePath(source, db)), false); }
 /// <summary>
 /// Uses captureEpochMs only when it is 8 to 20 ASCII digits: "12345678" gives
 /// NativeSaves-preview-12345678.png, while "12a" or a missing value falls back to the SaveId with
 /// its dashes removed.
 /// </summary>
 static string PreviewFile(Manifest meta) { var epoch = meta.Metadata.GetValueOrDefault("captureEpochMs", ""); if (epoch.Length < 8 || epoch.Length > 20 || epoch.Any(c => c < '0' || c > '9')) epoch = meta.SaveId.Replace("-", ""); return "NativeSaves-preview-" + epoch + ".png"; }
 /// <summary>
 /// Removes earlier preview aliases, copies thumb.png under the new name and records that name in
 /// the manifest's Metadata. Because it changes the manifest in place, it must run before Store
 /// writes MetaFile, as every caller does. A missing thumb.png throws.
 /// </summary>
 static void RefreshPreviewAlias(string path, Manifest meta) { foreach (var old in Directory.EnumerateFiles(path, "NativeSaves-preview-*.png")) File.Delete(old); var current = Path.Combine(path, "thumb.png"); var alias = PreviewFile(meta); File.Copy(current, Path.Combine(path, alias), overwrite: true); meta.Metadata["previewFile"] = alias; }
 /// <summary>
 /// Staging failures, up to and including the staged Verify, are caught: the transaction folder is
 /// removed, the reason logged, and (false, reason) returned so the caller can fall back. The
 /// journal file sits beside that folder, not inside it, so clearing the folder leaves any journal
 /// in place. After staging, the journal moves verified, swapping, complete. The existing save is
 /// moved to previous before the stage is moved in. Exceptions from this point propagate and leave
 /// the journal for Recover.
 /// </summary>
 public (bool Ok, string Reason) PublishLive(string id, string source, string destination, Manifest meta) { NoLinks(destination); var tx = Path.Combine(Work, "transactions", id); var stage = Path.Combine(tx, "new"); var backup = Path.Combine(tx, "previous"); try { if (Directory.Exists(tx)) DeleteTreeNoLinks(tx); Directory.CreateDirectory(tx); CopyLiveVerified(source, stage); RefreshPreviewAlias(stage, meta); Store(Path.Combine(stage, MetaFile), meta); Verify(stage); } catch (Exception e) { try { if (Directory.Exists(tx)) DeleteTreeNoLinks(tx); } catch { } Log("Live snapshot unavailable; safe-unload fallback requested. Reason: " + e.Message); return (false, e.Message); } var journal = new Transaction(id, destination, stage, backup, "verified"); SaveJournal(journal); journal = journal with { State = "swapping" }; SaveJournal(journal); if (Directory.Exists(destination)) Directory.Move(destination, journal.Backup); Fault?.Invoke("old-retained"); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); Directory.Move(journal.StagePath, destination); Fault?.Invoke("published"); Verify(destination); journal = journal with { State = "complete" }; SaveJournal(journal); CleanupCompleted(journal); return (true, ""); }
 /// <summary>
 /// The journal is persisted before Fault receives the state name, so a hook that stops here always
 /// finds that state on disk.
 /// </summary>
 void SaveJournal(Transaction t) { Store(Path.Combine(Work, "transactions", t.Id + ".json"), t); Fault?.Invoke(t.State); }
 /// <summary>
 /// Copies up to four files at once (capped at the processor count, and at least one). File.Copy
 /// refuses existing targets, and each copy is checked only by size plus the final file list, not
 /// by hash. Format checks and Sqlite.Run on both databases finish the copy.
 /// </summary>
 public void CopyWorkingFast(string source, string dest) { Verify(source); NoLinks(dest); Directory.CreateDirectory(dest); var files = Files(source).OrderBy(x => x, StringComparer.Ordinal).ToArray(); long total = files.Sum(x => new FileInfo(x).Length); if (new DriveInfo(Path.GetPathRoot(dest)!).AvailableFreeSpace < total + 16 * 1024 * 1024) throw new IOException("Insufficient disk space. The rollback snapshot is unchanged."); var expected = files.Select(f => Path.GetRelativePath(source, f)).ToArray(); var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount)) }; Parallel.ForEach(files, options, f => { var rel = Path.GetRelativePath(source, f); var target = Path.Combine(dest, rel); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(f, target, overwrite: false); if (new FileInfo(f).Length != new FileInfo(target).Length) throw new IOException("Working-copy size verification failed: " + rel); }); var actual = Files(dest).Select(f => Path.GetRelativePath(dest, f)).OrderBy(x => x, StringComparer.Ordinal).ToArray(); if (!expected.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(actual, StringComparer.Ordinal)) throw new IOException("Working-copy file list verification failed."); Verify(dest); foreach (var db in new[] { "players.db", "vehicles.db" }) Sqlite.Run(Path.Combine(dest, db), false); }
 /// <summary>
 /// Refuses an existing destination, so no backup is ever moved. The journal starts at preparing;
 /// if the copy throws it stays there with the stage in place, and Recover only logs and keeps
 /// those artifacts.
 /// </summary>
 public void PublishWorking(string id, string source, string destination, Manifest meta) { NoLinks(destination); if (Directory.Exists(destination)) throw new IOException("Working-save destination already exists."); var tx = Path.Combine(Work, "transactions", id); Directory.CreateDirectory(tx); var t = new Transaction(id, destination, Path.Combine(tx, "new"), Path.Combine(tx, "previous"), "preparing"); SaveJournal(t); Progress?.Invoke("Preparing working copy for load..."); CopyWorkingFast(source, t.StagePath); RefreshPreviewAlias(t.StagePath, meta); Store(Path.Combine(t.StagePath, MetaFile), meta); t = t with { State = "verified" }; SaveJournal(t); t = t with { State = "swapping" }; SaveJournal(t); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); Directory.Move(t.StagePath, destination); Fault?.Invoke("published"); Verify(destination); t = t with { State = "complete" }; SaveJournal(t); CleanupCompleted(t); }
  /// <summary>
  /// Uses the same journal states as PublishWorking, but copies with CopyVerified and displaces an
  /// existing destination into previous. Between the two moves no save exists at the destination,
  /// and that is the case Recover reverses by moving previous back.
  /// </summary>
  public void Publish(string id, string source, string destination, Manifest meta) { NoLinks(destination); var tx = Path.Combine(Work, "transactions", id); Directory.CreateDirectory(tx); var t = new Transaction(id, destination, Path.Combine(tx, "new"), Path.Combine(tx, "previous"), "preparing"); SaveJournal(t); Progress?.Invoke("Creating full world snapshot..."); CopyVerified(source, t.StagePath); RefreshPreviewAlias(t.StagePath, meta); Store(Path.Combine(t.StagePath, MetaFile), meta); t = t with { State = "verified" }; SaveJournal(t); t = t with { State = "swapping" }; SaveJournal(t); if (Directory.Exists(destination)) { Directory.Move(destination, t.Backup); } Fault?.Invoke("old-retained"); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);  Directory.Move(t.StagePath, destination); Fault?.Invoke("published"); Verify(destination); t = t with { State = "complete" }; SaveJournal(t); CleanupCompleted(t); }
  /// <summary>
  /// Removes the backup, any leftover stage and, if empty, the transaction folder, but keeps the
  /// journal file that Execute reads to answer repeated requests. Errors are only logged, so a
  /// finished publish is not reported as failed; Recover retries complete journals later.
  /// </summary>
  void CleanupCompleted(Transaction t) { try { if (Directory.Exists(t.Backup)) DeleteTreeNoLinks(t.Backup); if (Directory.Exists(t.StagePath)) DeleteTreeNoLinks(t.StagePath); var folder = Path.GetDirectoryName(t.StagePath)!; if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); } catch (Exception e) { Log("Completed transaction cleanup deferred for " + t.Id + ": " + e.Message); } }
 /// <summary>
 /// Journals in complete state are cleaned up and recovered ones skipped. Any other journal must
 /// carry a GUID ID and exactly the expected stage and backup paths, and its destination must pass
 /// SavePath as mode/save under Saves; otherwise the method throws and later journals are not
 /// processed. If the destination is gone and a backup exists, the backup is moved back; otherwise
 /// both stage and backup stay on disk. Each processed journal is then marked recovered.
 /// </summary>
 public void Recover() { var dir = Path.Combine(Work, "transactions"); Directory.CreateDirectory(dir); foreach (var f in Directory.EnumerateFiles(dir, "*.json")) { var t = Load<Transaction>(f); if (t.State == "complete") { CleanupCompleted(t); continue; } if (t.State == "recovered") continue; if (!Guid.TryParse(t.Id, out _) || t.StagePath != Path.Combine(dir, t.Id, "new") || t.Backup != Path.Combine(dir, t.Id, "previous")) throw new IOException("Invalid recovery journal paths."); var dest = SavePath(Path.GetRelativePath(Saves, t.Destination)); NoLinks(t.StagePath); NoLinks(t.Backup); if (!Directory.Exists(dest) && Directory.Exists(t.Backup)) { Directory.Move(t.Backup, dest); Log("Recovered previous save for transaction " + t.Id); } else { Log("Preserved recovery artifacts for transaction " + t.Id + " state=" + t.State); } Store(f, t with { State = "recovered" }); } }
 /// <summary>
 /// Requires protocol "1" and a GUID request ID, which also names any transaction journal for the
 /// request. For the four publishing operations an existing journal means this ID already ran. A
 /// complete journal returns its recorded path and saveId without repeating work; any other state,
 /// including recovered, refuses the request.
 /// </summary>
 public Dictionary<string, string> Execute(Dictionary<string, string> q) { if (Wire.Get(q, "protocol") != "1" || !Guid.TryParse(Wire.Get(q, "id"), out _)) throw new IOException("Unsupported protocol or invalid request ID."); var op = Wire.Get(q, "op"); var id = Wire.Get(q, "id"); var o = new Dictionary<string, string> { ["ok"] = "1", ["id"] = id }; Log("Request " + id + " operation=" + op); var completedResult = Path.Combine(Work, "transactions", id + ".json"); if ((op is "finalize" or "hotfinalize" or "clone" or "preclone") && File.Exists(completedResult)) { var previous = Load<Transaction>(completedResult); if (previous.State != "complete") throw new IOException("This request was interrupted. Recovery artifacts were retained; retry as a new operation."); var completedPath = SavePath(Path.GetRelativePath(Saves, previous.Destination)); o["path"] = Path.GetRelativePath(Saves, completedPath).Replace('\\', '/'); o["saveId"] = Meta(completedPath)!.SaveId; return o; }
  // An existing trash entry for this request ID means the delete already ran, so it reports
  // success without looking the save up again.
  if (op == "delete" && Directory.Exists(Path.Combine(Work, "trash", id, "save"))) return o;
  switch (op) {
   // Reports the helper version so the caller can check compatibility.
   case "ping": o["version"] = HelperVersion; break;
   // Lists only snapshots as s.1., s.2., and so on, with a final count. Each manifest's Metadata
   // entries are copied under the same prefix after the fixed fields.
   case "scan": { int n = 0; foreach (var (path, m) in Scan().Where(x => x.Meta.Kind == "snapshot")) { string p = "s." + ++n + "."; o[p + "id"] = m.SaveId; o[p + "path"] = Path.GetRelativePath(Saves, path).Replace('\\', '/'); o[p + "name"] = Path.GetFileName(path); o[p + "kind"] = m.Kind; o[p + "parentId"] = m.ParentId ?? ""; o[p + "local"] = m.CapturedLocal; o[p + "utc"] = m.CapturedUtc; o[p + "build"] = m.Build; o[p + "mods"] = m.Mods.Count.ToString(); foreach (var kv in m.Metadata) o[p + kv.Key] = kv.Value; } o["count"] = n.ToString(); break; }
   // managed=0 covers both a missing folder and a folder without metadata. Invalid metadata throws
   // instead.
   case "resolve": { string p = SavePath(Wire.Get(q, "path")); if (!Directory.Exists(p)) { o["managed"] = "0"; break; } var m = Meta(p); if (m is null) { o["managed"] = "0"; break; } o["managed"] = "1"; o["saveId"] = m.SaveId; o["kind"] = m.Kind; o["parentId"] = m.ParentId ?? ""; o["path"] = Path.GetRelativePath(Saves, p).Replace('\\', '/'); o["name"] = Path.GetFileName(p); break; }
   // A target, when given, must be an existing snapshot other than the source. Only enabled mods
   // are hashed, and each enabled ID must appear in the inventory. meta.* keys are stored with the
   // prefix removed; a parseable captureEpochMs sets the capture time, and an out-of-range value
   // keeps the current time. Overwriting keeps the target's SaveId, while a new save gets a fresh
   // GUID. thumb.png's write ticks, or 0 if it is missing, are recorded so finalize can tell
   // whether a save ran afterwards. The request ID becomes the token.
   case "prepare": { string source = SavePath(Wire.Get(q, "source")); if (!Directory.Exists(source)) throw new IOException("Current save folder was not found."); string target = Wire.Get(q, "target"), name = Wire.Get(q, "name"); if (!ValidName(name)) throw new IOException("Choose a valid Windows save name (maximum 120 characters)."); if (target != "") { var t = Find(target); if (t.Meta.Kind != "snapshot" || t.Path == source) throw new IOException("Cannot overwrite a working/current save."); } var enabled = Wire.Get(q, "enabled").Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet(); var inv = Inventory(q, true, enabled).Where(m => enabled.Contains(m.Id)).ToList(); if (enabled.Any(x => inv.All(m => m.Id != x))) throw new IOException("Enabled mod inventory incomplete; cannot capture an accurate manifest."); var meta = q.Where(x => x.Key.StartsWith("meta.")).ToDictionary(x => x.Key[5..], x => x.Value); DateTimeOffset local = DateTimeOffset.Now; if (long.TryParse(meta.GetValueOrDefault("captureEpochMs"), out var epochMilliseconds)) { try { local = DateTimeOffset.FromUnixTimeMilliseconds(epochMilliseconds).ToLocalTime(); } catch (ArgumentOutOfRangeException) { } } var mapOrder = Wire.Get(q, "mapOrder").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList(); var manifest = new Manifest(1, target == "" ? Guid.NewGuid().ToString() : target, "snapshot", local.ToString("O"), local.UtcDateTime.ToString("O"), Wire.Get(q, "build"), meta, inv, null, mapOrder); var current = Path.Combine(source, "thumb.png"); long thumbTicks = File.Exists(current) ? File.GetLastWriteTimeUtc(current).Ticks : 0; var prepared = new Prepared(id, Wire.Get(q, "source"), target, name, manifest, DateTime.UtcNow, thumbTicks); Store(Path.Combine(Work, "prepared", id + ".json"), prepared); o["token"] = id; break; }
   // An expired or missing preparation fails. A thumb.png that was not rewritten after prepare, or
   // a failed live snapshot, returns fallback=1 with a reason rather than throwing. A new save
   // goes to the source's mode folder under the prepared name; an overwrite goes to the target's
   // current folder. The transaction is keyed by this request's ID, not by the token.
   case "hotfinalize": { string token = Wire.Get(q, "token"); if (!Guid.TryParse(token, out _)) throw new IOException("Invalid preparation token."); var p = Load<Prepared>(Path.Combine(Work, "prepared", token + ".json")); if (DateTime.UtcNow - p.CreatedUtc > TimeSpan.FromMinutes(30)) throw new IOException("Preparation expired. Retry the save."); string source = SavePath(p.Source); string thumb = Path.Combine(source, "thumb.png"); if (!File.Exists(thumb) || File.GetLastWriteTimeUtc(thumb).Ticks <= p.ThumbWriteTicks) { o["fallback"] = "1"; o["reason"] = "Project Zomboid did not refresh thumb.png during the in-place save."; break; } string dest = p.TargetId == "" ? SavePath(p.Source.Replace('\\', '/').Split('/')[0] + "/" + p.Name) : Find(p.TargetId).Path; if (p.TargetId == "" && Directory.Exists(dest)) throw new IOException("A save with this name already exists. Choose another name."); var result = PublishLive(id, source, dest, p.Manifest); if (!result.Ok) { o["fallback"] = "1"; o["reason"] = result.Reason; break; } o["fallback"] = "0"; o["path"] = Path.GetRelativePath(Saves, dest).Replace('\\', '/'); o["saveId"] = p.Manifest.SaveId; break; }
   // Needs the main-menu handshake and a live guard. An unrefreshed thumbnail is an error here,
   // with no fallback, and Publish makes a full exclusive copy that replaces any existing target.
   case "finalize": { if (Wire.Get(q, "phase") != "main-menu") throw new IOException("World unload handshake missing."); CheckGuard(Wire.Get(q, "guard")); string token = Wire.Get(q, "token"); if (!Guid.TryParse(token, out _)) throw new IOException("Invalid preparation token."); var prepared = Load<Prepared>(Path.Combine(Work, "prepared", token + ".json")); if (DateTime.UtcNow - prepared.CreatedUtc > TimeSpan.FromMinutes(30)) throw new IOException("Preparation expired. Return to your world and retry."); string current = SavePath(prepared.Source); string thumb = Path.Combine(current, "thumb.png"); if (!File.Exists(thumb) || File.GetLastWriteTimeUtc(thumb).Ticks <= prepared.ThumbWriteTicks) throw new IOException("Native thumbnail was not refreshed by the save lifecycle."); string dest = prepared.TargetId == "" ? SavePath(prepared.Source.Replace('\\', '/').Split('/')[0] + "/" + prepared.Name) : Find(prepared.TargetId).Path;  if (prepared.TargetId == "" && Directory.Exists(dest)) throw new IOException("A save with this name already exists. Choose another name."); Publish(id, current, dest, prepared.Manifest); o["path"] = Path.GetRelativePath(Saves, dest).Replace('\\', '/'); o["saveId"] = prepared.Manifest.SaveId; break; }
   // Only clone needs the main-menu handshake. Preclone returns defer=1 when the chosen snapshot
   // is the active save. The working copy goes to the snapshot's mode folder as "NS Play" plus a
   // local yyyy-MM-dd HH-mm-ss stamp and the first eight characters of a new ID. Its manifest has
   // that ID, kind working, and the snapshot's ID as parent.
   case "preclone": case "clone": if (op == "clone" && Wire.Get(q, "phase") != "main-menu") throw new IOException("World unload handshake missing."); var chosen = Find(Wire.Get(q, "target")); if (chosen.Meta.Kind != "snapshot") throw new IOException("Only snapshots can be loaded through the manager."); if (op == "preclone" && Wire.Get(q, "active").Length > 0 && string.Equals(Path.GetRelativePath(Saves, chosen.Path).Replace('\\', '/'), Wire.Get(q, "active"), StringComparison.OrdinalIgnoreCase)) { o["defer"] = "1"; break; } string newId = Guid.NewGuid().ToString(); string mode = Path.GetFileName(Path.GetDirectoryName(chosen.Path)!); string workingPath = SavePath(mode + "/NS Play " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + newId[..8]); PublishWorking(id, chosen.Path, workingPath, chosen.Meta with { SaveId = newId, Kind = "working", ParentId = chosen.Meta.SaveId }); o["path"] = Path.GetRelativePath(Saves, workingPath).Replace('\\', '/'); o["saveId"] = newId; break;
   // A first inventory skips hashing. Only mods with no declared version on both sides are hashed,
   // in a second pass, which makes content comparison possible without hashing everything. The
   // unavailable list holds saved mods that are not installed, plus dependencies of saved,
   // installed mods that are missing from the saved list or not installed, with duplicates
   // removed.
   case "compare": { var target = Find(Wire.Get(q, "target")); var enabled = Wire.Get(q, "enabled").Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet(); var allInstalled = Inventory(q, false); var undeclaredVersionIds = target.Meta.Mods.Where(old => old.Version.Length == 0).Join(allInstalled.Where(now => now.Version.Length == 0), old => old.Id, now => now.Id, (old, now) => old.Id).ToHashSet(); var installed = undeclaredVersionIds.Count == 0 ? allInstalled : Inventory(q, true, undeclaredVersionIds); var configuredMapOrder = Wire.Get(q, "mapOrder").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList(); var warnings = Compare(target.Meta, installed, enabled, Wire.Get(q, "build"), configuredMapOrder); o["differences"] = string.Join("\n\n", warnings); o["differenceCount"] = warnings.Count.ToString(); o["mapWarning"] = warnings.Any(x => x.Contains("MAP MOD", StringComparison.OrdinalIgnoreCase) || x.Contains("MAP CONTRIBUTION", StringComparison.OrdinalIgnoreCase)) ? "1" : "0"; o["savedIds"] = string.Join(';', target.Meta.Mods.Select(x => x.Id)); o["savedMapOrderKnown"] = target.Meta.MapOrder is null ? "0" : "1"; o["savedMapOrder"] = string.Join(';', target.Meta.MapOrder ?? new List<string>()); List<string> unavailable = target.Meta.Mods.Where(x => installed.All(m=>m.Id != x.Id)).Select(x=>x.Id).ToList(); foreach(var available in installed.Where(x=>target.Meta.Mods.Any(s=>s.Id==x.Id))) foreach(var dep in available.Requires) if(target.Meta.Mods.All(x=>x.Id!=dep) || installed.All(x=>x.Id!=dep)) unavailable.Add(dep); o["unavailable"] = string.Join(';',unavailable.Distinct()); Log("Comparison " + id + " differences=" + warnings.Count); break; }
   // Requires exactly one process with this name and records its ID, start time in UTC ticks and
   // the arm time. The request ID becomes the guard token that finalize and checkguard check.
   case "arm": var processes = Process.GetProcessesByName("ProjectZomboid64"); if (processes.Length != 1) throw new IOException("Safe unload requires exactly one ProjectZomboid64 process. Start the game using its normal executable."); using (var p = processes[0]) { Store(Path.Combine(Work, "guards", id + ".json"), new GameGuard(p.Id, p.StartTime.ToUniversalTime().Ticks, DateTime.UtcNow)); } o["guard"] = id; break;
   // Success returns only ok and id; a failed check throws.
   case "checkguard": CheckGuard(Wire.Get(q,"guard")); break;
   // Only snapshots that are not the active save qualify. Opening players.db with FileShare.None
   // and closing it at once makes a save that is in use fail before anything moves. Rename stays
   // in the same mode folder and does nothing when the new name resolves to the same path ignoring
   // case. Delete moves the folder to trash/{request id}/save with an origin.json, so nothing is
   // erased.
   case "rename": case "delete": { var t = Find(Wire.Get(q,"target")); if (t.Meta.Kind != "snapshot" || Path.GetRelativePath(Saves,t.Path).Replace('\\','/') == Wire.Get(q,"active")) throw new IOException("Cannot change the active/working save."); using (new FileStream(Path.Combine(t.Path,"players.db"),FileMode.Open,FileAccess.Read,FileShare.None)) { } if(op=="rename"){ if(!ValidName(Wire.Get(q,"name"))) throw new IOException("Invalid save name."); string dest = SavePath(Path.GetFileName(Path.GetDirectoryName(t.Path))+"/"+Wire.Get(q,"name")); if(string.Equals(dest,t.Path,StringComparison.OrdinalIgnoreCase)) break; if(Directory.Exists(dest)) throw new IOException("A save with that name already exists."); Directory.Move(t.Path,dest); } else { var trash=Path.Combine(Work,"trash",id); Directory.CreateDirectory(trash); Store(Path.Combine(trash,"origin.json"),new{relative=Path.GetRelativePath(Saves,t.Path),saveId=t.Meta.SaveId}); Directory.Move(t.Path,Path.Combine(trash,"save")); } break; }
   // Unknown operations throw, so no response carries ok=1 for them.
   default: throw new IOException("Unknown operation.");
  }
  // Every failure above surfaces as an exception, so a response returned from here or from an
  // early return always carries ok=1.
  return o;
 }
 /// <summary>
 /// The guard file must exist for the GUID. GetProcessById throws if the recorded process has
 /// exited. The process must still have the expected name and recorded start time, which rules out
 /// a restarted game that reuses the ID, and the guard must be under 30 minutes old.
 /// </summary>
 void CheckGuard(string id) { if (!Guid.TryParse(id, out _)) throw new IOException("Unload session guard missing."); var g = Load<GameGuard>(Path.Combine(Work, "guards", id + ".json")); using var p = Process.GetProcessById(g.Pid); if (p.ProcessName != "ProjectZomboid64" || p.StartTime.ToUniversalTime().Ticks != g.StartedTicks || DateTime.UtcNow - g.ArmedUtc > TimeSpan.FromMinutes(30)) throw new IOException("The game restarted or the operation expired. Pending operation was not resumed; previous snapshots are retained."); }
}
