/*
 * Switches object rendering mode by setting or clearing bit 0x10 at catalog-listed byte offsets in
 * scenery files. Each InstancingFile spec comes from the embedded instancing.json or
 * RuntimeCatalog.Current and gives a file's size, hash and offset sets. CheckCatalog validates
 * these specs before AddGroup offers the two-choice group. Files are hashed with every listed flag
 * bit cleared, so one hash fits both modes. State reports which offset set the bits match, and
 * WriteState rewrites only the bytes that differ. JsonGuard walks JSON text to reject malformed,
 * too deeply nested or duplicate-key input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Evtevik {
public class Group {
  public string Section="", Id=Guid.NewGuid().ToString("N"), Name="New group", Description="", Default="", NoneLabel="Off";
  public bool Optional;
  public List<Choice> Choices=new List<Choice>();
}
public static class Instancing {
  public const string Key="@instancing",DefaultKey="@instancingDefault";
  public const int StateBits=2;
  /// <summary>
  /// Loaded once when the type initializes, so a missing resource surfaces as a
  /// TypeInitializationException on first use.
  /// </summary>
  static readonly Dictionary<string,InstancingFile> Embedded=Load();
  static Dictionary<string,InstancingFile> Catalog {
    // A runtime catalog, when present, replaces the embedded one for every lookup, check and
    // write.
    get { return RuntimeCatalog.Current==null?Embedded:RuntimeCatalog.Current.Instancing; }
  }
  public static Dictionary<string,InstancingFile> CurrentCatalog { get { return Catalog; } }
  public static bool Defaults(Dictionary<string,bool> state) {
    bool b; return state.TryGetValue(DefaultKey,out b)&&b;
  }
  /// <summary>
  /// Gives "D" when DefaultKey is true; otherwise Key must be present or the indexer throws, and it
  /// gives "1" or "0".
  /// </summary>
  public static string Signature(Dictionary<string,bool> state) {
    return Defaults(state)?"D":state[Key]?"1":"0";
  }
  /// <summary>
  /// True only for a 92-byte record lying wholly inside bytes whose Int32 values at +60 and +64,
  /// times the scale factor, are within 0.1 of zero: 1,000,000 scales to about 0.084 and passes,
  /// while 2,000,000 gives about 0.168 and fails.
  /// </summary>
  public static bool HasLevelAxes(byte[] bytes,int offset,int size) {
    return size==92&&offset>=0&&offset<=bytes.Length-size&&
      Math.Abs(BitConverter.ToInt32(bytes,offset+60)*8.381903171539307E-08)<=0.1&&
      Math.Abs(BitConverter.ToInt32(bytes,offset+64)*8.381903171539307E-08)<=0.1;
  }
  /// <summary>
  /// Defaults mode keeps every default-on flag that FlagOffsets reports. Otherwise each enable flag
  /// needs a record starting 0x11 bytes earlier whose UInt16 size at o-15 passes HasLevelAxes. For
  /// example, a flag at 0x111 checks the record at 0x100 and reads its size at 0x102.
  /// </summary>
  static HashSet<int> SelectedOffsets(string relative,byte[] bytes,InstancingFile spec,bool defaults) {
    var all=Density.FlagOffsets(relative,bytes,defaults?spec.DefaultOnOffsets:spec.EnableOffsets);
    var level=defaults?all:all.Where(o=>o>=0x11&&HasLevelAxes(bytes,o-0x11,BitConverter.ToUInt16(bytes,o-17+2)));
    return new HashSet<int>(level);
  }
  static Dictionary<string,InstancingFile> Load() {
    using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("instancing.json")) {
      if(stream==null) throw new Exception("Instancing data is missing.");
      using(var reader=new StreamReader(stream))
        return new Dictionary<string,InstancingFile>(Data.Read<Dictionary<string,InstancingFile>>(reader.ReadToEnd()),StringComparer.OrdinalIgnoreCase);
    }
  }
  public static bool Enabled(Product p) { return p.Groups.Any(g=>g.Id=="instancing"); }
  public static bool Mutable(string relative) { return Catalog.ContainsKey(relative); }
  public static void CheckCatalog() {
    if(Catalog.Count!=2) throw new Exception("Invalid instancing release.");
    foreach(var e in Catalog) {
      Data.Normalize(e.Key);
      var s=e.Value;
      // A release has exactly two files. Each is 1 byte to 256 MiB and lists distinct offsets from
      // 0x11 up to Size, one for each static, car and other flag. Each also carries a 64-character
      // hash. The 0x11 floor matches the record lookup in SelectedOffsets.
      if(s.Size<1||s.Size>256L*1024*1024||s.Offsets==null||s.Offsets.Length!=s.StaticCount+s.CarCount+s.OtherCount
        ||s.Offsets.Length!=s.Offsets.Distinct().Count()||s.Offsets.Any(o=>o<0x11||o>=s.Size)
        ||s.Hash==null||s.Hash.Length!=64)
        throw new Exception("Invalid instancing release data.");
      // Enable offsets are exactly the static and car flags, distinct and drawn from Offsets.
      if(s.EnableOffsets==null||s.EnableOffsets.Length!=s.StaticCount+s.CarCount
        ||s.EnableOffsets.Distinct().Count()!=s.EnableOffsets.Length
        ||s.EnableOffsets.Except(s.Offsets).Any())
        throw new Exception("Invalid enabled rendering set.");
      if(s.DefaultOnOffsets==null||s.DefaultOnOffsets.Distinct().Count()!=s.DefaultOnOffsets.Length
        ||s.DefaultOnOffsets.Except(s.Offsets).Any())
        throw new Exception("Invalid default rendering data.");
    }
  }
  public static void AddGroup(Product p) {
    // Validates first, so a bad release throws before the choice is offered; the group is added at
    // most once per product.
    CheckCatalog();
    if(!Enabled(p)) p.Groups.Add(new Group {
      Id="instancing",Name="Object rendering",Section="Scenery details",
      Description="If you experience FPS issues, try switching to the other mode.",Default="instancing-on",Optional=false,
      Choices=new List<Choice>{
        new Choice{Id="instancing-on",Name="Mode 1"},
        new Choice{Id="instancing-off",Name="Mode 2"}
      }});
  }
  static byte[] ReadBytes(Stream stream,InstancingFile spec) {
    // The size must match exactly. Read is looped because it may return fewer bytes than asked,
    // and a zero read means the stream ended early.
    if(stream.Length!=spec.Size) throw new Exception("Scenery file size does not match the supported build.");
    stream.Position=0;
    var data=new byte[checked((int)spec.Size)];
    for(int offset=0;offset<data.Length;) {
      int read=stream.Read(data,offset,data.Length-offset);
      if(read==0) throw new Exception("Scenery file is incomplete.");
      offset+=read;
    }
    return data;
  }
  static string Normalized(string relative,byte[] data,InstancingFile spec) {
    var copy=Density.Canonical(relative,data);
    // Clearing bit 0x10 at every listed offset makes the hash ignore the mode: a flag byte of 0x13
    // becomes 0x03, the same as its cleared form.
    foreach(var o in spec.Offsets) copy[o]&=0xEF;
    return Data.HashBytes(copy);
  }
  public static string HashStream(string relative,Stream stream) {
    if(Density.Is2020(relative,stream.Length)) {
      stream.Position=0; using(var memory=new MemoryStream()) { stream.CopyTo(memory); return Density.Hash2020(relative,memory.ToArray()); }
    }
    var spec=Catalog[relative];
    return Normalized(relative,ReadBytes(stream,spec),spec);
  }
  public static string Hash(string relative,string actual) {
    // With an MSFS2020 runtime catalog, catalog files hash their canonical bytes without masking;
    // files outside the catalog hash as stored, and the rest go through HashStream.
    if(RuntimeCatalog.Current!=null&&RuntimeCatalog.Current.Simulator=="MSFS2020"&&Mutable(relative))
      return Data.HashBytes(Density.Canonical(relative,File.ReadAllBytes(actual)));
    if(!Mutable(relative)) return Data.Hash(actual);
    using(var fs=File.OpenRead(actual)) return HashStream(relative,fs);
  }
  static string Actual(string root,string relative) {
    // Exactly one of the file or its .off twin must exist; both or neither throws.
    var raw=Data.Safe(root,relative);
    var off=Data.Safe(root,relative+".off");
    if(File.Exists(raw)==File.Exists(off)) throw new Exception("Missing or ambiguous scenery version: "+relative);
    return File.Exists(raw)?raw:off;
  }
  /// <summary>
  /// Checks size and masked hash first, then returns 0 when no listed flag is set and 1 when the
  /// set flags match the enable selection in every file. It returns 2 when they match the
  /// default-on set and null for any other mix; 1 wins when both match.
  /// </summary>
  public static int? State(string root) {
    int markers=0;
    bool canDefault=true,canOn=true;
    foreach(var entry in Catalog) {
      var bytes=File.ReadAllBytes(Actual(root,entry.Key));
      var spec=entry.Value;
      if(bytes.Length!=spec.Size||Normalized(entry.Key,bytes,spec)!=spec.Hash)
        throw new Exception("Scenery file does not match the supported instancing build.");
      var defaults=new HashSet<int>(Density.FlagOffsets(entry.Key,bytes,spec.DefaultOnOffsets));
      var on=SelectedOffsets(entry.Key,bytes,spec,false);
      foreach(var o in Density.FlagOffsets(entry.Key,bytes,spec.Offsets)) {
        bool actual=(bytes[o]&0x10)!=0; if(actual) markers++;
        if(actual!=defaults.Contains(o)) canDefault=false;
        if(actual!=on.Contains(o)) canOn=false;
      }
    }
    if(markers==0) return 0;
    if(canOn) return 1;
    return canDefault?2:(int?)null;
  }
  /// <summary>
  /// Edits the array in place: a found offset keeps bit 0x10 only when it is selected and the call
  /// enables or uses defaults, so enabled=false clears them all.
  /// </summary>
  public static void SetFlags(string relative,byte[] bytes,bool enabled,bool defaults=false) {
    var spec=Catalog[relative];
    var on=SelectedOffsets(relative,bytes,spec,defaults);
    foreach(var o in Density.FlagOffsets(relative,bytes,spec.Offsets)) {
      bool target=(defaults||enabled)&&on.Contains(o);
      bytes[o]=target?(byte)(bytes[o]|0x10):(byte)(bytes[o]&0xEF);
    }
  }
  /// <summary>
  /// Each file is reread through its own handle and its masked hash checked again just before
  /// writing, which passes in either mode.
  /// </summary>
  public static void WriteState(string root,bool enabled,Action changed,bool defaults=false) {
    foreach(var entry in Catalog) {
    var actual=Actual(root,entry.Key); var spec=entry.Value;
    using(var handle=Native.Open(actual,false,true)) using(var stream=new FileStream(handle,FileAccess.ReadWrite)) {
      var data=ReadBytes(stream,spec);
      if(Normalized(entry.Key,data,spec)!=spec.Hash) throw new Exception("Scenery changed before the instancing update.");
      var on=SelectedOffsets(entry.Key,data,spec,defaults);
      foreach(var o in Density.FlagOffsets(entry.Key,data,spec.Offsets)) {
        byte target=(defaults||enabled)&&on.Contains(o)?(byte)(data[o]|0x10):(byte)(data[o]&0xEF);
        if(target==data[o]) continue;
        stream.Position=o; stream.WriteByte(target);
        // With a callback, each single-byte write is flushed to disk before changed runs.
        if(changed!=null) { stream.Flush(true); changed(); }
      }
      stream.Flush(true);
    }
    // Runs after the stream closes and resets the last-write time to the catalog's FileTimeUtc, a
    // Windows file time.
    File.SetLastWriteTimeUtc(actual,DateTime.FromFileTimeUtc(spec.FileTimeUtc));
    }
  }
}
public sealed class InstancingFile {
  public long Size,FileTimeUtc;
  public string Hash;
  public int[] Offsets,DefaultOnOffsets,EnableOffsets;
  public int StaticCount, CarCount, OtherCount;
}
public class Journal {
  public int Version=1;
  public string ProductHash, Root, BeforeLayout, AfterLayout, Status;
  public string Error="";
  public Dictionary<string,bool> Before,After;
}
/// <summary>
/// Validates JSON without building values: i is a cursor shared by every helper, and Check demands
/// one value followed only by whitespace.
/// </summary>
public sealed class JsonGuard {
  readonly string s; int i;
  JsonGuard(string value) { s=value; }
  public static void Check(string text) {
    var g=new JsonGuard(text); g.Value(0); g.White();
    if(g.i!=text.Length) throw new Exception("Unexpected data after JSON.");
  }
  void White() { while(i<s.Length&&char.IsWhiteSpace(s[i])) i++; }
  char Peek() { White(); return i<s.Length?s[i]:'\0'; }
  void Need(char c) { if(Peek()!=c) throw new Exception("Invalid JSON structure."); i++; }
  string String() {
    // Scans to the unescaped closing quote and rejects raw control characters. It then decodes the
    // quoted slice with the serializer, so bad escapes throw and keys compare by decoded text.
    White(); int start=i; Need('"'); bool closed=false;
    while(i<s.Length) { char c=s[i++]; if(c=='\\') {
      if(i>=s.Length) throw new Exception("Incomplete JSON escape."); i++;
    } else if(c=='"') { closed=true; break; } else if(c<' ') throw new Exception("Invalid character in JSON string.");
    }
    if(!closed) throw new Exception("Incomplete JSON string.");
    return Data.Serializer().Deserialize<string>(s.Substring(start,i-start));
  }
  void Value(int depth) {
    // The top value is depth 0, so any value at depth 33 throws.
    if(depth>32) throw new Exception("JSON nesting limit exceeded.");
    char c=Peek();
    if(c=='{') {
      // Keys compare case-insensitively, so "a" and "A" in one object count as duplicates.
      i++; var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      if(Peek()=='}') { i++; return; }
      while(true) { var key=String(); if(!seen.Add(key)) throw new Exception("Duplicate JSON key: "+key); Need(':'); Value(depth+1);
        char n=Peek(); if(n=='}') break; Need(',');
      }
      i++;
    } else if(c=='[') {
      i++; if(Peek()==']') { i++; return; }
      while(true) { Value(depth+1); char n=Peek(); if(n==']') break; Need(','); }
      i++;
    } else if(c=='"') String();
    else {
      // Scalars run to the next delimiter or whitespace and are parsed by the serializer, so text
      // it cannot parse throws.
      int start=i;
      while(i<s.Length&&s[i]!=','&&s[i]!=']'&&s[i]!='}'&&!char.IsWhiteSpace(s[i])) i++;
      if(i==start) throw new Exception("Missing JSON value.");
      Data.Serializer().DeserializeObject(s.Substring(start,i-start));
    }
  }
}
}
