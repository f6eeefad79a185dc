/*
 * Reads and writes key=value files with URI-escaped values and a closing END line; writes go to a
 * unique temp file that is flushed to disk, then moved over the target.
 */
using System.Text;

namespace NativeSaves;
public static class Wire{
public static string Encode(string s)=>Uri.EscapeDataString(s);
public static string Decode(string s)=>Uri.UnescapeDataString(s);
public static Dictionary<string,string>Read(string path){
 var info=new FileInfo(path);if(info.Length>8_000_000)throw new IOException("Request exceeds protocol limit.");
 var lines=File.ReadAllLines(path,Encoding.UTF8);if(lines.Length==0||lines[^1]!="END")throw new IOException("Incomplete request.");
 // Splits at the first '=', so "a=b=c" gives key "a", value "b=c"; i<1 rejects empty keys and
 // lines with no '='.
 var d=new Dictionary<string,string>();foreach(var line in lines[..^1]){int i=line.IndexOf('=');if(i<1)throw new IOException("Invalid protocol record.");if(!d.TryAdd(line[..i],Decode(line[(i+1)..])))throw new IOException("Repeated protocol record.");}
 return d;}
public static void Write(string path,Dictionary<string,string>data){Atomic(path,string.Concat(data.Select(x=>x.Key+"="+Encode(x.Value)+"\n"))+"END\n");}
/// <summary>
/// Flush(true) pushes bytes to disk before the overwriting move.
/// </summary>
public static void Atomic(string path,string content){Engine.NoLinks(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+".tmp-"+Guid.NewGuid().ToString("N");using(var fs=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var b=Encoding.UTF8.GetBytes(content);fs.Write(b);fs.Flush(true);}File.Move(tmp,path,true);}
public static string Get(this Dictionary<string,string>d,string key,string fallback="")=>d.GetValueOrDefault(key,fallback);}
