/*
 * Keeps user settings, scans simulator folders and turns the airports found into display rows.
 * AppSettings reads settings.json defensively, falling back to defaults on any problem and capping
 * each list. It saves through a temporary file swapped into place. LibraryScan calls the finder
 * once for each existing folder, drops airports whose root was already seen and turns failures
 * into notes. LibraryModel.Group merges entries that share an ICAO and marks missing, marketplace
 * and new installs. Arrange and Filter then order and narrow those rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace Evtevik {
public sealed class SimFolder {
  public string Simulator="";
  public string Path="";
}
public sealed class AppSettingsData {
  public int SchemaVersion=1;
  public bool SetupDone;
  public List<SimFolder> Folders=new List<SimFolder>();
  public List<string> Seen=new List<string>();
  public string Theme="";
  public List<string> Order=new List<string>();
}
public sealed class AppSettings {
  public readonly string PathName;
  public AppSettings(string path=null) {
    PathName=path??System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Evtevik","Configurator","settings.json");
  }
  /// <summary>
  /// A missing file, a file over 1 MiB, a wrong SchemaVersion or any exception yields fresh
  /// defaults rather than an error.
  /// </summary>
  public AppSettingsData Read() {
    try {
      if(!File.Exists(PathName)||new FileInfo(PathName).Length>1024*1024) return new AppSettingsData();
      var d=Data.Load<AppSettingsData>(PathName);
      if(d==null||d.SchemaVersion!=1) return new AppSettingsData();
      d.Folders=(d.Folders??new List<SimFolder>()).Where(f=>f!=null
        &&(f.Simulator=="MSFS2020"||f.Simulator=="MSFS2024")
        &&!string.IsNullOrWhiteSpace(f.Path)&&System.IO.Path.IsPathRooted(f.Path)).Take(32).ToList();
      d.Seen=(d.Seen??new List<string>()).Where(s=>!string.IsNullOrEmpty(s)).Take(1024).ToList();
      d.Theme=d.Theme=="light"||d.Theme=="dark"?d.Theme:"";
      // Order entries longer than 16 characters are dropped, and the rest are uppercased before
      // deduplication, so "egll" and "EGLL" collapse into one.
      d.Order=(d.Order??new List<string>()).Where(s=>!string.IsNullOrWhiteSpace(s)&&s.Length<=16)
        .Select(s=>s.ToUpperInvariant()).Distinct().Take(1024).ToList();
      return d;
    } catch { return new AppSettingsData(); }
  }
  /// <summary>
  /// Writes UTF-8 without BOM to a uniquely named temp file, then replaces the old file and keeps
  /// it as .bak. The finally block removes the temp file if the replace or move failed.
  /// </summary>
  public void Save(AppSettingsData d) {
    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName));
    var tmp=PathName+"."+Guid.NewGuid().ToString("N")+".tmp";
    try {
      File.WriteAllText(tmp,Data.Json(d),new System.Text.UTF8Encoding(false));
      if(File.Exists(PathName)) File.Replace(tmp,PathName,PathName+".bak");
      else File.Move(tmp,PathName);
    } finally { if(File.Exists(tmp)) File.Delete(tmp); }
  }
}
public sealed class InstallItem {
  public AirportEntry Entry;
  public bool Marketplace,Missing;
  public string Simulator { get { return Entry.Simulator; } }
  public string Source { get { return Marketplace?"Marketplace":"Community"; } }
  public string Year { get { return Entry.Simulator=="MSFS2024"?"2024":Entry.Simulator=="MSFS2020"?"2020":""; } }
  public string Label { get { return "MSFS "+Year+" · "+Source; } }
}
public sealed class AirportItem {
  public string Icao="", Name="", Profile="";
  public List<InstallItem> Installs=new List<InstallItem>();
  public bool IsNew;
  public bool AnyMissing { get { return Installs.Any(i=>i.Missing); } }
  public bool AllMissing { get { return Installs.All(i=>i.Missing); } }
  public IEnumerable<string> Years {
    get { return Installs.Select(i=>i.Year).Where(y=>y!="").Distinct().OrderBy(y=>y,StringComparer.Ordinal); }
  }
}
public static class LibraryModel {
  /// <summary>
  /// Slashes are normalized first, so "C:/x/Official/Steam/a" counts as Marketplace; any path
  /// without either segment is Community.
  /// </summary>
  public static string Kind(string root) {
    var p=root.Replace('/','\\');
    return p.IndexOf("\\Official\\OneStore\\",StringComparison.OrdinalIgnoreCase)>=0
      ||p.IndexOf("\\Official\\Steam\\",StringComparison.OrdinalIgnoreCase)>=0?"Marketplace":"Community";
  }
  /// <summary>
  /// Entries without a Root are skipped, and grouping uses the uppercased ICAO, with null treated
  /// as "". For folders that no longer exist, the source comes from Kind on the path instead of
  /// isMarketplace. Installs sort by year, then Community before Marketplace, then root. IsNew is
  /// set only when a seen list is given.
  /// </summary>
  public static List<AirportItem> Group(IEnumerable<AirportEntry> entries,Func<string,bool> folderExists,Func<string,bool> isMarketplace,ICollection<string> seen) {
    var output=new List<AirportItem>();
    foreach(var group in entries.Where(e=>e!=null&&!string.IsNullOrEmpty(e.Root)).GroupBy(e=>(e.Icao??"").ToUpperInvariant())) {
      var first=group.First();
      var item=new AirportItem { Icao=group.Key, Name=first.Name, Profile=first.Profile };
      foreach(var entry in group) {
        bool present=folderExists(entry.Root), market=present?isMarketplace(entry.Root):Kind(entry.Root)=="Marketplace";
        item.Installs.Add(new InstallItem { Entry=entry, Marketplace=market, Missing=!present });
      }
      item.Installs=item.Installs.OrderBy(i=>i.Year).ThenBy(i=>i.Marketplace).ThenBy(i=>i.Entry.Root).ToList();
      item.IsNew=seen!=null&&!seen.Contains(item.Icao);
      output.Add(item);
    }
    return output.OrderBy(a=>a.Icao,StringComparer.Ordinal).ToList();
  }
  /// <summary>
  /// ICAOs listed in order come first in that order, and the rest follow alphabetically: with order
  /// ["KJFK"], EGLL and KJFK arrange as KJFK, EGLL.
  /// </summary>
  public static List<AirportItem> Arrange(List<AirportItem> items,IList<string> order) {
    if(order==null||order.Count==0) return items;
    return items.OrderBy(a=>{ int i=order.IndexOf(a.Icao); return i<0?int.MaxValue:i; })
      .ThenBy(a=>a.Icao,StringComparer.Ordinal).ToList();
  }
  /// <summary>
  /// A blank query returns the same list instance; otherwise it matches a case-insensitive
  /// substring of the ICAO or the name.
  /// </summary>
  public static List<AirportItem> Filter(List<AirportItem> items,string query) {
    query=(query??"").Trim(); if(query=="") return items;
    return items.Where(a=>a.Icao.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0
      ||(a.Name??"").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0).ToList();
  }
  /// <summary>
  /// Adds the folder name only when another install shares the year and source, e.g. two 2024
  /// Community installs each show "MSFS 2024 · Community · &lt;folder&gt;".
  /// </summary>
  public static string Distinct(AirportItem a,InstallItem i) {
    if(a.Installs.Count(x=>x.Year==i.Year&&x.Marketplace==i.Marketplace)<=1) return i.Label;
    return i.Label+" · "+Path.GetFileName(i.Entry.Root.TrimEnd(new[]{'\\','/'}));
  }
}
public sealed class ScanResult {
  public List<AirportEntry> Found=new List<AirportEntry>();
  public List<string> Notes=new List<string>();
  public List<string> MissingFolders=new List<string>();
}
public static class LibraryScan {
  /// <summary>
  /// find can be replaced for testing, and otherwise calls AirportCatalog.Find. Missing folders are
  /// listed and skipped, and a folder that throws becomes a "path: message" note without stopping
  /// the scan. Roots are compared ignoring case and trailing slashes, and the first one seen wins.
  /// </summary>
  public static ScanResult Run(IList<Product> catalog,IEnumerable<SimFolder> folders,Func<IList<Product>,string,string,Discovery> find=null) {
    if(find==null) find=(c,p,s)=>AirportCatalog.Find(c,p,s);
    var result=new ScanResult();
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var folder in folders) {
      if(!Directory.Exists(folder.Path)) { result.MissingFolders.Add(folder.Path); continue; }
      try {
        var found=find(catalog,folder.Path,folder.Simulator);
        foreach(var entry in found.Airports) if(seen.Add(entry.Root.TrimEnd(new[] {'\\','/'}))) result.Found.Add(entry);
        result.Notes.AddRange(found.Notes);
      } catch(Exception caught) { result.Notes.Add(folder.Path+": "+caught.Message); }
    }
    return result;
  }
}
}
