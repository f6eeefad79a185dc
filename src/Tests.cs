/*
 * Runs an assertion suite against the save engine inside a new temporary folder and returns 0 on
 * success or 1 on the first failure. It builds a synthetic world with Fixture and drives Engine
 * through Execute requests and direct calls, checking each outcome with Check. Steps depend on
 * their order: the snapshot published early (id, dest) is renamed, moved, cloned, crash-tested,
 * compared and finally deleted. The last part starts Program.Main on a background thread and
 * reaches it only through request and response files. The single catch writes the failing
 * exception and the count reached to the results file.
 */
using Json=System.Text.Json.JsonSerializer;using System.Text;using System.Diagnostics;using System.Runtime.InteropServices;
namespace NativeSaves;
/// <summary>
/// Check throws on the first false condition, which stops the whole run, and counts every success
/// in passed; passed is never reset, so a second Run in one process continues from the earlier
/// count.
/// </summary>
public static class Tests{static int passed;static void Check(bool ok,string label){if(!ok)throw new Exception("FAIL: "+label);passed++;}
// The game's own writes to a live database go through a second SQLite connection.
[DllImport("e_sqlite3")]static extern int sqlite3_open([MarshalAs(UnmanagedType.LPUTF8Str)]string name,out IntPtr db);[DllImport("e_sqlite3")]static extern int sqlite3_exec(IntPtr db,[MarshalAs(UnmanagedType.LPUTF8Str)]string sql,IntPtr callback,IntPtr arg,IntPtr error);[DllImport("e_sqlite3")]static extern int sqlite3_close(IntPtr db);
/// <summary>
/// A bare catch means any exception counts as the expected refusal, so Reject proves only that the
/// action failed, not for which reason.
/// </summary>
static void Reject(Action action,string label){bool threw=false;try{action();}catch{threw=true;}Check(threw,label);}
/// <summary>
/// Builds a fresh manifest for a given save id with build "test-build", the same build string most
/// Compare calls pass as current, so only the "other-build" case reports a build mismatch; its mod
/// list starts empty.
/// </summary>
static Manifest Manifest(string id)=>new(1,id,"snapshot",DateTimeOffset.Now.ToString("O"),DateTime.UtcNow.ToString("O"),"test-build",new(){{"character","Test Ștefan"}},new(),null,null);
/// <summary>
/// Creates the set of files that Engine.Verify accepts: a version file, three non-empty map files,
/// two databases made by Sqlite.Run, a thumbnail and a nested data file that proves copies recurse
/// into subfolders.
/// </summary>
static void Fixture(string p){Directory.CreateDirectory(p);File.WriteAllBytes(Path.Combine(p,"map_ver.bin"),new byte[]{0,0,0,249,0,0,0,1,0,0x41});foreach(string c in new[]{"map.bin","map_t.bin","map_sand.bin"})File.WriteAllBytes(Path.Combine(p,c),new byte[]{1,2,3,4});foreach(string d in new[]{"players.db","vehicles.db"})Sqlite.Run(Path.Combine(p,d),true);File.WriteAllBytes(Path.Combine(p,"thumb.png"),new byte[]{0x89,80,78,71,13,10,26,10,0});Directory.CreateDirectory(Path.Combine(p,"map","nested"));File.WriteAllText(Path.Combine(p,"map","nested","world.data"),"complete world fixture");}
/// <summary>
/// Every request gets a new Guid id; where the same request is sent twice below, its id is replaced
/// before the second Execute.
/// </summary>
static Dictionary<string,string> Query(string op)=>new(){{"id",Guid.NewGuid().ToString()},{"protocol","1"},{"op",op}};
/// <summary>
/// outer is unique per run and is not deleted afterwards, so its path is printed on both success
/// and failure for inspection.
/// </summary>
public static int Run(){string outer=Path.Combine(Path.GetTempPath(),"NativeSaves-tests-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(outer);string results=Path.Combine(AppContext.BaseDirectory,"test-results.txt");try{
    // SavePath turns a relative "Sandbox/..." name into a folder under the engine's saves root;
    // the fixture there is the source for every later prepare and publish.
    Engine e=new(outer);string source=e.SavePath("Sandbox/Source");Fixture(source);
    // The version string is checked again through the file-based helper near the end.
    Check(e.Execute(Query("ping"))["version"]=="0.4.0","helper protocol version");
    // captureEpochMs is set three minutes before now; with T as the current time it carries T
    // minus 180000 ms. The returned token names the prepared JSON under Work/prepared, which is
    // loaded directly to inspect what prepare stored.
    DateTimeOffset captured=DateTimeOffset.Now.AddMinutes(-3);var prepare=Query("prepare");prepare["source"]="Sandbox/Source";prepare["target"]="";prepare["name"]="Timestamp test";prepare["enabled"]="";prepare["modCount"]="0";prepare["build"]="test-build";prepare["meta.captureEpochMs"]=captured.ToUnixTimeMilliseconds().ToString();prepare["mapOrder"]="MapA;MapB";var preparedResult=e.Execute(prepare);var prepared=Engine.Load<Prepared>(Path.Combine(e.Work,"prepared",preparedResult["token"]+".json"));
    // The stored time must fall within one second of the supplied click time; a manifest stamped
    // when prepare ran would be about 180 seconds off.
    Check(Math.Abs((DateTimeOffset.Parse(prepared.Manifest.CapturedUtc)-captured.ToUniversalTime()).TotalSeconds)<1,"captured timestamp comes from save click time");
    // The baseline is the thumbnail's UTC write time in ticks; hotfinalize later compares against
    // it, which is why Touch moves that time forward.
    long thumbBefore=prepared.ThumbWriteTicks;Check(thumbBefore==File.GetLastWriteTimeUtc(Path.Combine(source,"thumb.png")).Ticks,"prepare records thumbnail baseline");
    // The semicolon-separated mapOrder must come back as the list MapA, MapB in that order. Verify
    // throws on failure rather than returning a result, so its success is counted by hand.
    Check(prepared.Manifest.MapOrder!=null&&prepared.Manifest.MapOrder.SequenceEqual(new[]{"MapA","MapB"}),"prepare captures historical map order");Engine.Verify(source,true);passed++;
    // Refused names cover parent references, separators, reserved device names even with an
    // extension, trailing dot or space, a colon and the empty string; non-Latin letters stay
    // valid.
    foreach(string badName in new[]{"..","../outside","A/B","NUL","CON.txt","trailing.", " trailing","x:y",""})Check(!Engine.ValidName(badName),"invalid name "+badName);Check(Engine.ValidName("Bază Ștefan 日本語"),"Unicode name");
    // Each path either leaves the saves root, is rooted at a drive, names a device or uses a
    // backslash parent step, and SavePath must throw for all of them.
    foreach(string badPath in new[]{"../outside","Sandbox/../outside","C:/outside","Sandbox/CON","Sandbox\\.."})Reject(()=>{e.SavePath(badPath);},"path confinement");
    // The round trip uses newline, tab, quotes, percent and equals signs; the second file lacks
    // the END line the helper requests carry below and must be refused, as must protocol 9.
    string wire=Path.Combine(outer,"wire.txt");var text=new Dictionary<string,string>{{"text","Ștefan 日本語\n%=\t'\""}};Wire.Write(wire,text);Check(Wire.Read(wire)["text"]==text["text"],"Unicode wire round trip");File.WriteAllText(wire,"text=bad\n");Reject(()=>Wire.Read(wire),"partial request rejected");Reject(()=>e.Execute(new(){{"protocol","9"},{"id",Guid.NewGuid().ToString()}}),"protocol version");
    // Publish copies the source into dest under the given save id; Find must locate it by that id,
    // and the stored previewFile name must point at a file inside the snapshot.
    string id=Guid.NewGuid().ToString();string dest=e.SavePath("Sandbox/Bază Ștefan 日本語");e.Publish(Guid.NewGuid().ToString(),source,dest,Manifest(id));Check(File.ReadAllText(Path.Combine(dest,"map","nested","world.data"))=="complete world fixture","recursive snapshot");Check(e.Find(id).Path==dest,"identity scan");Check(e.Meta(dest).Metadata.TryGetValue("previewFile",out string? storedPreview)&&File.Exists(Path.Combine(dest,storedPreview!)),"custom preview alias stored with snapshot");
    // Publishing again to the same folder with the same id replaces it; the preview entry must get
    // a new file name and the old file must be gone.
    Manifest overwrite=Manifest(id);overwrite.Metadata["captureEpochMs"]="1770000000123";string transactionIdForCleanup=Guid.NewGuid().ToString();e.Publish(transactionIdForCleanup,source,dest,overwrite);Check(e.Meta(dest).Metadata.TryGetValue("previewFile",out string? rotatedPreview)&&rotatedPreview!=storedPreview&&File.Exists(Path.Combine(dest,rotatedPreview!)),"overwrite rotates preview cache key");Check(!File.Exists(Path.Combine(dest,storedPreview!)),"stale custom preview alias removed on overwrite");
    // The transaction id is kept only to confirm that its hidden backup of the previous copy is
    // removed once the new copy verifies.
    Check(!Directory.Exists(Path.Combine(e.Work,"transactions",transactionIdForCleanup,"previous")),"successful overwrite removes hidden full backup after verification");
    var resolve=Query("resolve");resolve["path"]="Sandbox/Bază Ștefan 日本語";var resolved=e.Execute(resolve);Check(resolved["managed"]=="1"&&resolved["saveId"]==id&&resolved["kind"]=="snapshot","resolve managed snapshot by vanilla path");
    // A folder without managed metadata must resolve as unmanaged.
    Fixture(e.SavePath("Sandbox/Vanilla only"));resolve=Query("resolve");resolve["path"]="Sandbox/Vanilla only";Check(e.Execute(resolve)["managed"]=="0","resolve leaves vanilla save unmanaged");
    // Rename changes the folder name but not the id; after an outside Directory.Move, Find must
    // locate it again. dest is refreshed each time because later steps rely on it.
    var rename=Query("rename");rename["target"]=id;rename["name"]="Renamed save";e.Execute(rename);Check(e.Find(id).Path.EndsWith("Renamed save"),"rename keeps UUID");dest=e.Find(id).Path;Directory.Move(dest,e.SavePath("Sandbox/Vanilla rename"));Check(e.Find(id).Path.EndsWith("Vanilla rename"),"external rename rediscovered");dest=e.Find(id).Path;
    // The rename request still targets the same id; naming that save's current folder as active
    // must make the engine refuse.
    rename["active"]="Sandbox/Vanilla rename";Reject(()=>e.Execute(rename),"active save refused");
    // GetRelativePath gives backslashes on Windows, so they become forward slashes to match
    // request paths; when active is the snapshot itself, preclone must defer.
    var preclone=Query("preclone");preclone["target"]=id;preclone["active"]=Path.GetRelativePath(e.Saves,dest).Replace('\\','/');Check(e.Execute(preclone)["defer"]=="1","preclone defers when selected snapshot is the live world");
    // With a different active world, preclone returns a relative path to a new working copy whose
    // ParentId is the snapshot's id and whose nested data was copied.
    preclone=Query("preclone");preclone["target"]=id;preclone["active"]="Sandbox/OtherWorkingWorld";var working=e.Execute(preclone);string workingPath=e.SavePath(working["path"]);Check(e.Meta(workingPath).Kind=="working"&&e.Meta(workingPath).ParentId==id,"preclone creates verified working copy before unload");Check(File.ReadAllText(Path.Combine(workingPath,"map","nested","world.data"))=="complete world fixture","fast working copy keeps world data");
    // clone is refused until phase says main-menu, and the clone it then makes gets its own save
    // id.
    var clone=Query("clone");clone["target"]=id;Reject(()=>e.Execute(clone),"clone missing lifecycle handshake");clone["phase"]="main-menu";var loaded=e.Execute(clone);string loadedPath=e.SavePath(loaded["path"]);Check(e.Meta(loadedPath).Kind=="working"&&e.Meta(loadedPath).SaveId!=id,"load working clone independent ID");
    // The working clone must resolve as managed, report kind working and name its parent snapshot.
    resolve=Query("resolve");resolve["path"]=Path.GetRelativePath(e.Saves,loadedPath).Replace('\\','/');var resolvedWorking=e.Execute(resolve);Check(resolvedWorking["managed"]=="1"&&resolvedWorking["kind"]=="working"&&resolvedWorking["parentId"]==id,"working clone resolves for vanilla Continue preflight");
    // Writing to the clone's map file must leave the snapshot's first byte at 1, the fixture
    // value, so the two files cannot be hard links.
    File.WriteAllText(Path.Combine(loadedPath,"map.bin"),"changed");Check(File.ReadAllBytes(Path.Combine(dest,"map.bin"))[0]==1,"no hardlinks");
    // For each named stage Fault throws to cut Publish short; Fault is cleared before Recover so
    // recovery runs normally. Source and dest hold the same map bytes, so the check proves a valid
    // copy remains, not which one.
    foreach(string fail in new[]{"copy","verified","swapping","old-retained","published"}){byte[] original=File.ReadAllBytes(Path.Combine(dest,"map.bin"));e.Fault=stage=>{if(stage==fail)throw new IOException("Simulated crash at "+stage);};Reject(()=>e.Publish(Guid.NewGuid().ToString(),source,dest,Manifest(id)),"crash injected "+fail);e.Fault=null;e.Recover();Engine.Verify(dest,true);Check(File.ReadAllBytes(Path.Combine(dest,"map.bin")).SequenceEqual(original),"old or new valid copy after "+fail);}
    // FileShare.None holds the database exclusively, so the snapshot must fail; Recover then runs
    // after that aborted publish.
    using(FileStream handle=new(Path.Combine(source,"players.db"),FileMode.Open,FileAccess.ReadWrite,FileShare.None))Reject(()=>e.Publish(Guid.NewGuid().ToString(),source,e.SavePath("Sandbox/Locked"),Manifest(Guid.NewGuid().ToString())),"locked DB cannot snapshot");e.Recover();
    // This handle shares read, write and delete, as a running game would, and the live copy must
    // still verify and include the nested world file.
    string liveCopy=e.SavePath("Sandbox/LiveCopy");using(FileStream handle=new(Path.Combine(source,"players.db"),FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))e.CopyLiveVerified(source,liveCopy);Engine.Verify(liveCopy,true);passed++;Check(File.ReadAllText(Path.Combine(liveCopy,"map","nested","world.data"))=="complete world fixture","live snapshot copies ordinary world files");
    // A game that keeps writing the database restarts the online backup at every step; the copy must still end with an IOException at its deadline.
    string busy=Path.Combine(outer,"busy.db");sqlite3_open(busy,out IntPtr writer);sqlite3_exec(writer,"PRAGMA journal_mode=WAL;PRAGMA synchronous=OFF;CREATE TABLE t(x);WITH RECURSIVE c(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM c WHERE i<20000) INSERT INTO t SELECT randomblob(1000) FROM c;",0,0,0);bool writing=true;Thread game=new(()=>{while(Volatile.Read(ref writing)){sqlite3_exec(writer,"UPDATE t SET x=randomblob(1000) WHERE rowid=1;",0,0,0);Thread.Sleep(1);}});game.Start();var backup=Task.Run(()=>Sqlite.Backup(busy,Path.Combine(outer,"busy-copy.db")));bool ended=Task.WaitAny(new Task[]{backup},20000)==0;Volatile.Write(ref writing,false);game.Join();sqlite3_close(writer);Check(ended&&backup.Exception?.InnerException is IOException,"backup of a database written without pause ends at its deadline");
    // map_t.bin gets one byte back before the second case, so that refusal can only come from the
    // non-database text in players.db.
    string bad=e.SavePath("Sandbox/Bad");Fixture(bad);File.WriteAllBytes(Path.Combine(bad,"map_t.bin"),Array.Empty<byte>());Reject(()=>Engine.Verify(bad,true),"empty required file");File.WriteAllBytes(Path.Combine(bad,"map_t.bin"),new byte[]{1});File.WriteAllText(Path.Combine(bad,"players.db"),"broken");Reject(()=>Engine.Verify(bad,true),"bad database header");
    // The edit keeps the length and also moves the write time two seconds forward, so the check
    // fails if the fingerprint uses sizes alone.
    string mod=Path.Combine(outer,"mods","Test");string common=Path.Combine(mod,"common");string version=Path.Combine(mod,"42");Directory.CreateDirectory(common);Directory.CreateDirectory(version);string lua=Path.Combine(version,"test.lua");File.WriteAllText(lua,"return 1");string mh=Engine.Fingerprint(common,version);File.WriteAllText(lua,"return 2");File.SetLastWriteTimeUtc(lua,DateTime.UtcNow.AddSeconds(2));Check(Engine.Fingerprint(common,version)!=mh,"fingerprint detects same-length changes");
    // Fields for mod 1 follow the "m.1.*" keys with empty version, common and versionDir, so only
    // the source root remains to fingerprint.
    var modFields=new Dictionary<string,string>{{"modCount","1"},{"m.1.id","NoVersion"},{"m.1.name","No Version"},{"m.1.version",""},{"m.1.workshop",""},{"m.1.source",mod},{"m.1.common",""},{"m.1.versionDir",""},{"m.1.requires",""}};var inventory=e.Inventory(modFields,true,null);Check(inventory.Count==1&&inventory[0].Hash.Length>0,"unversioned mod falls back to source-root fingerprint");
    // The new media/maps folder under the source root must make the same inventory mark the mod as
    // a map.
    Directory.CreateDirectory(Path.Combine(mod,"media","maps","RootMap"));inventory=e.Inventory(modFields,true,null);Check(inventory[0].Map,"root-layout mod map contribution detected when common/version folders are not supplied");
    // Compare takes the saved manifest, current mods, enabled ids, current build and map order and
    // returns difference lines. A hash change is ignored while both versions are declared, but
    // with both versions empty it is reported.
    var m=new Mod("A","Alpha","1","123",mod,common,version,Array.Empty<string>(),false,mh);var man=Manifest(Guid.NewGuid().ToString())with{Mods=new(){m}};Check(Engine.Compare(man,new(){m},new(){"A"},"test-build",null).Count==0,"no differences silent");var diff=Engine.Compare(man,new List<Mod>(),new(){"A"},"test-build",null);Check(diff.Any(x=>x.Contains("MISSING")),"missing mod");var diff2=Engine.Compare(man,new(){m},new(),"test-build",null);Check(diff2.Any(x=>x.Contains("DISABLED")),"disabled mod");var diff3=Engine.Compare(man,new(){m with{Version="2"}},new(){"A"},"test-build",null);Check(diff3.Any(x=>x.Contains("Saved: 1 | Current: 2")),"declared version difference");var diff4=Engine.Compare(man,new(){m with{Hash="different-but-versioned"}},new(){"A"},"test-build",null);Check(!diff4.Any(x=>x.Contains("CONTENT CHANGED")),"declared versions do not require expensive content fingerprint");var diff5=Engine.Compare(man with{Mods=new(){m with{Version=""}}},new(){m with{Version="",Hash="changed"}},new(){"A"},"test-build",null);Check(diff5.Any(x=>x.Contains("version not declared")),"unknown version content changed");var diff6=Engine.Compare(man,new(){m with{Workshop="456"}},new(){"A"},"test-build",null);Check(diff6.Any(x=>x.Contains("SOURCE")),"source changed");var dep=m with{Requires=new[]{"B"}};Check(Engine.Compare(man,new(){dep},new(){"A"},"test-build",null).Any(x=>x.Contains("DEPENDENCY")),"dependency missing");
    // Map mods get warnings when added, removed or updated; a different build string must be
    // reported.
    var map=m with{Id="B",Map=true};Check(Engine.Compare(man,new(){m,map},new(){"A","B"},"test-build",null).Any(x=>x.Contains("MAP MOD ADDED")),"map added");Check(Engine.Compare(man with{Mods=new(){m with{Map=true}}},new(),new(),"test-build",null).Any(x=>x.Contains("WARNING - MAP MOD")),"map removed");Check(Engine.Compare(man with{Mods=new(){m with{Map=true}}},new(){m with{Map=true,Version="2"}},new(){"A"},"test-build",null).Any(x=>x.Contains("WARNING - MAP MOD: VERSION")),"map updated");Check(Engine.Compare(man,new(){m},new(){"A"},"other-build",null).Any(x=>x.Contains("GAME BUILD")),"build mismatch");
    // man carries no map order of its own, so a current order given for it must not produce a
    // difference.
    var orderAware=man with{MapOrder=new(){"MapA","MapB"}};Check(!Engine.Compare(orderAware,new(){m},new(){"A"},"test-build",new(){"MapA","MapB"}).Any(x=>x.Contains("MAP ORDER CHANGED")),"identical map order is silent");Check(Engine.Compare(orderAware,new(){m},new(){"A"},"test-build",new(){"MapB","MapA"}).Any(x=>x.Contains("MAP ORDER CHANGED")),"map order change warned");Check(!Engine.Compare(man,new(){m},new(){"A"},"test-build",new(){"MapA"}).Any(x=>x.Contains("MAP ORDER CHANGED")),"legacy manifest without map order does not invent a difference");
    // Each slot holds only a metadata file; the saves made earlier bring the total above 105, so
    // the check uses a lower bound.
    for(int i=0;i<105;i++){string p=e.SavePath("Sandbox/Slot "+i);Directory.CreateDirectory(p);Engine.Store(Path.Combine(p,Engine.MetaFile),Manifest(Guid.NewGuid().ToString()));}Check(int.Parse(e.Execute(Query("scan"))["count"])>=106,"100+ slots");
    // The recovery copy sits under trash in a folder named by the delete request's id, not the
    // save id.
    var deleted=Query("delete");deleted["target"]=id;e.Execute(deleted);Reject(()=>e.Find(id),"delete disappears from scan");Check(Directory.Exists(Path.Combine(e.Work,"trash",deleted["id"],"save")),"delete recovery copy");
    // Each prepare below snapshots the source fixture; Touch stands in for the game's own save, which rewrites thumb.png after prepare.
    Dictionary<string,string> Prepare(string name,Dictionary<string,string>? mods=null){var q=Query("prepare");q["source"]="Sandbox/Source";q["name"]=name;foreach(var kv in mods??new())q[kv.Key]=kv.Value;return e.Execute(q);}void Touch(){string thumb=Path.Combine(source,"thumb.png");File.SetLastWriteTimeUtc(thumb,File.GetLastWriteTimeUtc(thumb).AddSeconds(1));}
    // arm needs exactly one running ProjectZomboid64; the README's test command starts the stand-in stubs/ProjectZomboid64 for it.
    var armed=e.Execute(Query("arm"));var guard=Query("checkguard");guard["guard"]=armed["guard"];Check(e.Execute(guard)["ok"]=="1","checkguard accepts the armed game process");var unload=Prepare("Unload test");Touch();var finalize=Query("finalize");finalize["token"]=unload["token"];finalize["guard"]=armed["guard"];Reject(()=>e.Execute(finalize),"finalize without main-menu handshake refused");finalize["phase"]="main-menu";var finalized=e.Execute(finalize);Check(finalized["path"]=="Sandbox/Unload test"&&e.Find(finalized["saveId"]).Path==e.SavePath(finalized["path"]),"safe-unload finalize publishes prepared snapshot");
    // hotfinalize must ask for fallback while the thumbnail still has its prepare-time write time;
    // after Touch, with a fresh id, it publishes in place.
    var live=Prepare("Live test",new(modFields){{"enabled","NoVersion"}});var hot=Query("hotfinalize");hot["token"]=live["token"];Check(e.Execute(hot)["fallback"]=="1","hotfinalize without refreshed thumbnail asks for fallback");Touch();hot["id"]=Guid.NewGuid().ToString();var hotResult=e.Execute(hot);Check(hotResult["fallback"]=="0"&&e.Find(hotResult["saveId"]).Path==e.SavePath(hotResult["path"]),"hotfinalize publishes in-place snapshot");
    // The snapshot holds the unversioned map mod NoVersion: first it is gone, then its content changed, which makes Execute fingerprint it again.
    var compare=Query("compare");compare["target"]=hotResult["saveId"];var gone=e.Execute(compare);Check(gone["differenceCount"]=="1"&&gone["differences"].Contains("MISSING: No Version")&&gone["mapWarning"]=="1"&&gone["unavailable"]=="NoVersion","compare reports removed map mod unavailable");
    // The script's write time moves four seconds ahead, beyond the two-second move earlier, so the
    // mod must be reported as changed while staying available.
    foreach(var kv in modFields)compare[kv.Key]=kv.Value;compare["enabled"]="NoVersion";compare["id"]=Guid.NewGuid().ToString();File.WriteAllText(lua,"return 3");File.SetLastWriteTimeUtc(lua,DateTime.UtcNow.AddSeconds(4));var changed=e.Execute(compare);Check(changed["differenceCount"]=="1"&&changed["differences"].Contains("CONTENT CHANGED")&&changed["unavailable"]=="","compare fingerprints changed unversioned mod");
    // The helper itself runs on a background thread over a fresh folder that already holds a job finished two days ago and a request with a repeated key.
    string helperRoot=Path.Combine(outer,"helper");string ipc=Path.Combine(helperRoot,"Lua","NativeSaves");Directory.CreateDirectory(ipc);string stale=Path.Combine(ipc,Guid.NewGuid().ToString());File.WriteAllText(stale+".req.txt","END\n");File.WriteAllText(stale+".res.txt","END\n");File.SetLastWriteTimeUtc(stale+".res.txt",DateTime.UtcNow.AddDays(-2));string repeated=Guid.NewGuid().ToString();File.WriteAllText(Path.Combine(ipc,repeated+".req.txt"),$"id={repeated}\nprotocol=1\nop=ping\nop=ping\nEND\n");new Thread(()=>Program.Main(new[]{"--user-data",helperRoot})){IsBackground=true}.Start();
    // Answer polls for the response about ten seconds, 100 tries at 100 ms, then reads it; a
    // missing response makes Wire.Read throw and fails the run. The second request carries a valid
    // ping under a file name that differs from its id.
    Dictionary<string,string> Answer(string job){string res=Path.Combine(ipc,job+".res.txt");for(int i=0;i<100&&!File.Exists(res);i++)Thread.Sleep(100);return Wire.Read(res);}var ping=Query("ping");string wrongName=Guid.NewGuid().ToString();Wire.Write(Path.Combine(ipc,ping["id"]+".req.txt"),ping);Wire.Write(Path.Combine(ipc,wrongName+".req.txt"),ping);
    // A second Main on the same folder must exit with 2 while the background helper still runs
    // there.
    Check(Answer(ping["id"])["version"]=="0.4.0","helper answers request file");var refused=Answer(wrongName);Check(refused["ok"]=="0"&&refused["error"].StartsWith("Request filename does not match its ID."),"request under another job's name refused");var again=Query("ping");Wire.Write(Path.Combine(ipc,again["id"]+".req.txt"),again);Check(Answer(again["id"])["ok"]=="1","helper keeps answering after a request with a repeated key");Check(!File.Exists(stale+".req.txt")&&!File.Exists(stale+".res.txt"),"day-old job removed");Check(File.Exists(Path.Combine(ipc,"heartbeat.txt")),"heartbeat written");Check(Program.Main(new[]{"--user-data",helperRoot})==2,"second helper on the same folder exits 2");
    // Only this path writes the PASS summary and returns 0.
    string text2=$"PASS: {passed} assertions.\nSynthetic fixtures only; no user saves touched.\nTest artifacts: {outer}\n";File.WriteAllText(results,text2);Console.WriteLine(text2);return 0;
}catch(Exception ex){File.WriteAllText(results,$"FAIL after {passed} assertions\n{ex}\nArtifacts: {outer}\n");Console.WriteLine(ex);return 1;}}}
