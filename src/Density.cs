/*
 * Reads and sets the people density of two scenery placement files by keeping the top-ranked
 * records from catalogs that describe each file's subsections. Canonical checks a file against its
 * catalog and rebuilds the full layout. Build then writes out only the records kept at a
 * percentage, packed together. The percentage for each file is stored in a state dictionary as 7
 * bits per file index, and the index comes from the ordinal order of catalog paths. WriteState
 * confirms each file's hash before and during the update, then replaces it through
 * Data.ReplaceFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Evtevik {
  /// <summary>
  /// Size is the exact expected byte length. Static and Animated are the numbers of ranked records
  /// of each kind, and Hash is the file hash expected before an update.
  /// </summary>
  public sealed class DensityFile { public int Size,Static,Animated; public string Hash; public List<DensitySub>Subsections; }
  public static class Density {
    public const string GroupId="density";
    /// <summary>
    /// Seven bits for each of the two catalog files.
    /// </summary>
    public const int StateBits=14;
    /// <summary>
    /// Both catalogs load once when the type initializes, with each subsection's gzip Base64 Data
    /// unpacked into Original.
    /// </summary>
    static readonly Dictionary<string,DensityFile> Embedded=Load("density.json");
    static readonly Dictionary<string,DensityFile> Catalog2020=Load("density2020.json");
    static Dictionary<string,DensityFile>Catalog{get{return RuntimeCatalog.Current==null?Embedded:RuntimeCatalog.Current.Density;}}
    /// <summary>
    /// Ordinal order makes index 0 and 1 stable. ReadState, WriteState and the state keys depend on
    /// this order.
    /// </summary>
    static string[]Paths{get{return Catalog.Keys.OrderBy(x=>x,StringComparer.Ordinal).ToArray();}}
    static Dictionary<string,DensityFile>Load(string resource){using(var manifest=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))using(var reader=new StreamReader(manifest)){var result=new Dictionary<string,DensityFile>(Data.Read<Dictionary<string,DensityFile>>(reader.ReadToEnd()),StringComparer.OrdinalIgnoreCase);foreach(var f in result.Values)foreach(var s in f.Subsections)using(var gzip=new GZipStream(new MemoryStream(Convert.FromBase64String(s.Data)),CompressionMode.Decompress))using(var output=new MemoryStream()){gzip.CopyTo(output);s.Original=output.ToArray();}return result;}}
    public static bool Enabled(Product p){return p.Groups.Any(g=>g.Id==GroupId);}
    /// <summary>
    /// Without a runtime catalog, a file counts as the 2020 layout only when its path is in that
    /// catalog and its byte length matches.
    /// </summary>
    public static bool Is2020(string rel,long size){
      if(RuntimeCatalog.Current!=null)return RuntimeCatalog.Current.Simulator=="MSFS2020"&&Catalog.ContainsKey(rel);
      DensityFile file;return Catalog2020.TryGetValue(rel,out file)&&file.Size==size;
    }
    /// <summary>
    /// Without a runtime catalog, the byte length decides which catalog describes the file.
    /// </summary>
    static DensityFile FileSpec(string rel,byte[]b){
      if(RuntimeCatalog.Current!=null)return Catalog[rel];
      return Is2020(rel,b.Length)?Catalog2020[rel]:Catalog[rel];
    }
    public static bool Supports2020(Product p){
      if(RuntimeCatalog.Current!=null)return RuntimeCatalog.Current.Simulator=="MSFS2020";
      // Every 2020 catalog entry must match a product file by path (case-insensitive), size and
      // hash.
      return Catalog2020.All(pair=>p.Files.Any(f=>string.Equals(f.Path,pair.Key,StringComparison.OrdinalIgnoreCase)&&f.Size==pair.Value.Size&&f.Hash==pair.Value.Hash));
    }
    public static string Hash2020(string rel,byte[]bytes){return Data.HashBytes(Canonical(rel,bytes));}
    public static void AddGroup(Product p){
      CheckCatalog();
      if(!Enabled(p)){
        var group=new Group{Id=GroupId,Name="People density",Section="Scenery details",Default="density-50"};
        // Adds 101 choices, density-0 through density-100.
        for(int i=0;i<=100;i++)group.Choices.Add(new Choice{Id="density-"+i,Name=i+"%"});
        // If there is no "people" group, FindIndex returns -1, so the group goes first.
        p.Groups.Insert(p.Groups.FindIndex(x=>x.Id=="people")+1,group);
      }
    }
    public static void CheckCatalog(){
      // Exactly two files are required. Without a runtime catalog, the 2020 catalog must hold the
      // same two paths.
      if(Catalog.Count!=2||RuntimeCatalog.Current==null&&(Catalog2020.Count!=2||!Paths.SequenceEqual(Catalog2020.Keys.OrderBy(x=>x,StringComparer.Ordinal))))throw new Exception("People density data is incomplete.");
      foreach(var file in RuntimeCatalog.Current==null?Catalog.Values.Concat(Catalog2020.Values):Catalog.Values){
        if(file.Size<1||file.Static<0||file.Animated<0||file.Subsections.Count<1)throw new Exception("Invalid people density data.");
        foreach(var s in file.Subsections){
          if(s.Original.Length!=s.Size||s.Records.Count!=s.Count||s.Records.Sum(x=>x.Size)!=s.Size)throw new Exception("Invalid placement catalog.");
          // Records must tile the subsection from offset 0 with no gaps, and each must be at least
          // 4 bytes.
          int expected=0;foreach(var r in s.Records){if(r.Offset!=expected||r.Size<4||expected+r.Size>s.Size)throw new Exception("Invalid placement boundary.");expected+=r.Size;}
        }
        foreach(var pair in new[]{Tuple.Create("static",file.Static),Tuple.Create("animated",file.Animated)}){
          int[] ranks=file.Subsections.SelectMany(x=>x.Records).Where(x=>x.Kind==pair.Item1).Select(x=>x.Rank).OrderBy(x=>x).ToArray();
          // The ranks of each kind must be exactly 0 through count-1, with no duplicates.
          if(!ranks.SequenceEqual(Enumerable.Range(0,pair.Item2)))throw new Exception("Invalid density ranks for "+pair.Item1+": expected "+pair.Item2+", got "+ranks.Length+", distinct "+ranks.Distinct().Count()+".");
        }
      }
    }
    /// <summary>
    /// Rounds half up. For example, 7 static records at 50% gives (350+50)/100 = 4.
    /// </summary>
    static int Count(DensityFile f,string kind,int percent){return (((kind=="static"?f.Static:f.Animated)*percent)+50)/100;}
    /// <summary>
    /// Records with a negative rank are always kept.
    /// </summary>
    static bool Keep(DensityFile f,DensityRecord r,int percent){return r.Rank<0||r.Rank<Count(f,r.Kind,percent);}
    static int Int(byte[]b,int at){return BitConverter.ToInt32(b,at);}
    static void Put(byte[]b,int at,int value){Buffer.BlockCopy(BitConverter.GetBytes(value),0,b,at,4);}
    public static int Percent(string rel,byte[]b){
      var file=FileSpec(rel,b);
      if(b.Length!=file.Size)throw new Exception("Scenery size changed.");
      // Sums the record counts stored in each subsection's table entry.
      int records=file.Subsections.Sum(s=>Int(b,s.TableOffset+4));
      // Finds every percentage that would produce this record count. For example, 10 records with
      // 4 static and 2 animated at 50% gives 10-6+2+1 = 7. Several percentages can give the same
      // count.
      int[]candidates=Enumerable.Range(0,101).Where(n=>records==file.Subsections.Sum(s=>s.Count)-file.Static-file.Animated+Count(file,"static",n)+Count(file,"animated",n)).ToArray();
      int? preferred=RuntimeCatalog.PreferredPercent(rel,b);if(preferred.HasValue&&candidates.Contains(preferred.Value))return preferred.Value;
      // A remembered percentage wins if it matches. After that the order is 100, then 50, then the
      // lowest match.
      if(candidates.Contains(100))return 100;if(candidates.Contains(50))return 50;if(candidates.Length!=0)return candidates[0];
      throw new Exception("Unsupported people density in "+rel);
    }
    /// <summary>
    /// Rebuilds the full layout. Each subsection is restored from Original, and every record kept
    /// at the current percentage must match the original byte for byte in its packed position.
    /// </summary>
    public static byte[] Canonical(string rel,byte[]b){
      var file=FileSpec(rel,b);
      int current=Percent(rel,b);var result=(byte[])b.Clone();
      foreach(var s in file.Subsections){
        Buffer.BlockCopy(s.Original,0,result,s.Offset,s.Size);
        int position=s.Offset,count=0;
        foreach(var r in s.Records){
          if(!Keep(file,r,current))continue;
          for(int i=0;i<r.Size;i++){
            byte actual=b[position+i],original=s.Original[r.Offset+i];
            // Bit 0x10 of byte 17 in instancing records may differ. Its current value is carried
            // into the rebuilt file, and the bit is ignored in the comparison.
            if(r.Instancing&&i==17){actual&=0xEF;original&=0xEF;result[s.Offset+r.Offset+i]=(byte)(original|(b[position+i]&0x10));}
            if(actual!=original)throw new Exception("Placement data changed outside supported settings.");
          }
          position+=r.Size;count++;
        }
        // The table entry holds the record count at +4, the subsection offset at +8 and the used
        // length at +12. All of them must agree with the packed records.
        if(Int(b,s.TableOffset+8)!=s.Offset||Int(b,s.TableOffset+12)!=position-s.Offset||Int(b,s.TableOffset+4)!=count)throw new Exception("Invalid placement subsection.");
        // Bytes after the packed records must be zero, which matches how Build leaves them.
        for(int i=position;i<s.Offset+s.Size;i++)if(b[i]!=0)throw new Exception("Unexpected placement padding.");
        // Writes the full record count and size so the result describes the full layout.
        Put(result,s.TableOffset+4,s.Count);Put(result,s.TableOffset+12,s.Size);
      }
      return result;
    }
    /// <summary>
    /// Maps flag offsets given in the full layout to the packed layout at the current percentage.
    /// Offsets outside every subsection pass through unchanged.
    /// </summary>
    public static int[]FlagOffsets(string rel,byte[]b,int[]original){
      var file=FileSpec(rel,b);
      int percent=Percent(rel,b);
      var result=original.Where(o=>!file.Subsections.Any(s=>o>=s.Offset&&o<s.Offset+s.Size)).ToList();
      var set=new HashSet<int>(original);
      foreach(var s in file.Subsections){
        int offset=s.Offset;
        foreach(var r in s.Records){
          if(!Keep(file,r,percent))continue;
          if(r.Instancing&&set.Contains(s.Offset+r.Offset+17))result.Add(offset+17);
          offset+=r.Size;
        }
      }
      return result.ToArray();
    }
    public static byte[] Build(string rel,byte[]current,int percent){
      if(percent<0||percent>100)throw new Exception("People density must be 0-100%.");
      var canon=Canonical(rel,current);var result=(byte[])canon.Clone();
      var file=FileSpec(rel,current);
      foreach(var s in file.Subsections){
        // Clearing first leaves the unused tail zero, as Canonical requires.
        Array.Clear(result,s.Offset,s.Size);
        int position=s.Offset,count=0;
        foreach(var r in s.Records)if(Keep(file,r,percent)){Buffer.BlockCopy(canon,s.Offset+r.Offset,result,position,r.Size);position+=r.Size;count++;}
        Put(result,s.TableOffset+4,count);
        Put(result,s.TableOffset+12,position-s.Offset);
      }
      return result;
    }
    static string Key(int file,int bit){return "@density"+file+"_"+bit;}
    static void Set(Dictionary<string,bool>state,int file,int value){for(int i=0;i<7;i++)state[Key(file,i)]=(value&(1<<i))!=0;}
    /// <summary>
    /// Every bit must be present, and values above 100 are rejected, even though 7 bits could hold
    /// up to 127.
    /// </summary>
    public static int Get(Dictionary<string,bool>state,int file){int value=0;for(int i=0;i<7;i++){bool bit;if(!state.TryGetValue(Key(file,i),out bit))throw new Exception("Missing density recovery state.");if(bit)value|=1<<i;}if(value>100)throw new Exception("Invalid density recovery state.");return value;}
    /// <summary>
    /// "density-37" sets 37 for both files.
    /// </summary>
    public static void Resolve(Dictionary<string,bool>state,string selection){int value;if(selection==null||!selection.StartsWith("density-")||!int.TryParse(selection.Substring(8),out value)||value<0||value>100)throw new Exception("Invalid density.");Set(state,0,value);Set(state,1,value);}
    public static string Signature(Dictionary<string,bool>state){return ":"+Get(state,0)+":"+Get(state,1);}
    /// <summary>
    /// Exactly one of the file and its ".off" copy must exist; otherwise it throws.
    /// </summary>
    static string Actual(string root,string rel){
      string original=Data.Safe(root,rel),disabled=original+".off";
      if(File.Exists(original)==File.Exists(disabled))throw new Exception("Missing or ambiguous scenery file.");
      return File.Exists(original)?original:disabled;
    }
    public static void ReadState(string root,Dictionary<string,bool>state){
      for(int i=0;i<Paths.Length;i++)Set(state,i,Percent(Paths[i],File.ReadAllBytes(Actual(root,Paths[i]))));
    }
    public static Dictionary<string,bool>SelectionState(Dictionary<string,bool>state){
      var result=new Dictionary<string,bool>(state);
      // If "v1" is true the value comes from file 0, otherwise from file 1, and it is copied to
      // both.
      int source=state.ContainsKey("v1")&&state["v1"]?0:1;
      int value=Get(state,source);Set(result,0,value);Set(result,1,value);
      return result;
    }
    public static void WriteState(string root,Dictionary<string,bool>target,bool instancing,Action changed){
      for(int i=0;i<Paths.Length;i++){
        string rel=Paths[i];
        string actual=Actual(root,rel);
        var before=File.ReadAllBytes(actual);
        // Compares Instancing.Hash of the file on disk with the catalog hash before anything is
        // built.
        if(Instancing.Hash(rel,actual)!=FileSpec(rel,before).Hash)throw new Exception("Scenery changed before density update.");
        var bytes=Build(rel,before,Get(target,i));
        if(!Is2020(rel,before.Length))Instancing.SetFlags(rel,bytes,instancing,Instancing.Defaults(target));
        // Files that would not change are not rewritten, but their percentage is still remembered.
        if(bytes.SequenceEqual(before)){RuntimeCatalog.RememberPercent(rel,bytes,Get(target,i));continue;}
        string temp=actual+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
          using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
          // The new file keeps the old last-write time.
          File.SetLastWriteTimeUtc(temp,File.GetLastWriteTimeUtc(actual));
          // The file is reopened and hashed again so that a change made after it was read stops
          // the replace.
          using(var handle=Native.Open(actual,false,false))using(var stream=new FileStream(handle,FileAccess.Read))
          {if(Data.HashBytes(before)!=HashStream(stream))throw new Exception("Scenery changed during density update.");}
          // changed is called once for each file actually replaced.
          Data.ReplaceFile(temp,actual);RuntimeCatalog.RememberPercent(rel,bytes,Get(target,i));if(changed!=null)changed();
        }finally{if(File.Exists(temp))File.Delete(temp);}
      }
    }
    /// <summary>
    /// Same hex format as Data.HashBytes, computed from a stream.
    /// </summary>
    static string HashStream(Stream stream){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  }
}
