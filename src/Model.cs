namespace NativeSaves;
/// <summary>
/// Positional record; equality compares every value, but the Requires array compares by reference,
/// not by contents.
/// </summary>
public record Mod(string Id,string Name,string Version,string Workshop,string Source,string Common,string VersionDir,string[] Requires,bool Map,string Hash);
/// <summary>
/// ParentId and MapOrder default to null, so callers may leave them out; copies made with "with"
/// share the same Metadata and Mods collections.
/// </summary>
public record Manifest(int Schema,string SaveId,string Kind,string CapturedLocal,string CapturedUtc,string Build,Dictionary<string,string>Metadata,List<Mod>Mods,string? ParentId=null,List<string>?MapOrder=null);
public record Prepared(string RequestId,string Source,string TargetId,string Name,Manifest Manifest,DateTime CreatedUtc,long ThumbWriteTicks);
public record Transaction(string Id,string Destination,string StagePath,string Backup,string State);
