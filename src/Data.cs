/*
 * Loads, migrates and strictly checks JSON project files, keeps the encrypted recovery record, and
 * writes files through a temporary file plus replace. Read is the single parse path: for Product
 * it runs Migrate, then Shape, then re-serializes so the typed deserializer only sees upgraded,
 * fully checked data. Load and LoadJournal check file size before reading and then call Read. Save
 * and SaveJournal both go through ReplaceFile when the target exists. Normalize and Safe turn
 * package-relative paths into full paths and reject any path they cannot accept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Evtevik {
  public static class Data {
    /// <summary>
    /// MaxJsonLength matches the character limit that Read checks. RecursionLimit caps how deeply
    /// nested the project JSON may be.
    /// </summary>
    public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 8388608, RecursionLimit = 40 }; }
    public static string Json(object value) { return Serializer().Serialize(value); }
    /// <summary>
    /// JsonGuard.Check runs before any parse. Only Product goes through migration and the shape
    /// check; every other type is deserialized directly.
    /// </summary>
    public static T Read<T>(string value) {
      if (value.Length > 8388608) throw new Exception("File is too large.");
      JsonGuard.Check(value);
      if(typeof(T)==typeof(Product)){
        var raw = Serializer().Deserialize<Dictionary<string,object>>(value);
        Migrate(raw);
        Shape(raw,typeof(Product));
        value=Serializer().Serialize(raw);
      }
      return Serializer().Deserialize<T>(value);
    }
    /// <summary>
    /// Upgrades run in a chain: 1 becomes 2, then 2 becomes 3, then schema 3 gets its optional
    /// fields filled in. A missing or non-integer SchemaVersion leaves the dictionary untouched.
    /// Each step throws if a field it would add is already there, so a file that claims an old
    /// version but carries newer fields is rejected.
    /// </summary>
    static void Migrate(Dictionary<string,object>raw){
      object version;int v;if(!raw.TryGetValue("SchemaVersion",out version)||!(version is int))return;v=(int)version;
      if(v==1){
        ShapeLegacy(raw);
        raw["Icao"]="";
        raw["RenameOnly"]=false;
        foreach(var oGroup in (ArrayList)raw["Groups"]) foreach(var oChoice in (ArrayList)((Dictionary<string,object>)oGroup)["Choices"]) ((Dictionary<string,object>)oChoice)["Warning"]="";
        // Only the local v changes here. That lets the version-2 block run next, and that block
        // writes SchemaVersion itself.
        v=2;
      }
      if(v==2){
        foreach(string removed in new[]{"BackgroundJpeg","BackgroundOpacity","Presets"}) if(raw.ContainsKey(removed)) throw new Exception("Unexpected legacy field: "+removed);
        raw["BackgroundJpeg"]="";raw["BackgroundOpacity"]=14;raw["Presets"]=new ArrayList();
        foreach(var oGroup in (ArrayList)raw["Groups"]){var group=(Dictionary<string,object>)oGroup;if(group.ContainsKey("NoneLabel"))throw new Exception("Unexpected legacy field.");group["NoneLabel"]="Off";}
        raw["SchemaVersion"]=3;
      }
      // Any other version is left for Shape to accept or reject unchanged.
      if(Convert.ToInt32(raw["SchemaVersion"])!=3)return;
      if(!raw.ContainsKey("PresetsDescription"))raw["PresetsDescription"]="";
      // BindingMode defaults to "Fixed"; PackageId and PackageVersion default to an empty string.
      foreach(string key in new[]{"PackageId","PackageVersion","BindingMode"})if(!raw.ContainsKey(key))raw[key]=key=="BindingMode"?"Fixed":"";
      foreach(var oFile in (ArrayList)raw["Files"]){var file=(Dictionary<string,object>)oFile;if(!file.ContainsKey("OptionalModule"))file["OptionalModule"]=false;if(!file.ContainsKey("Match"))file["Match"]="File";}
      foreach(var oGroup in (ArrayList)raw["Groups"]){var group=(Dictionary<string,object>)oGroup;if(!group.ContainsKey("Section"))group["Section"]="";}
    }
    static void ShapeLegacy(Dictionary<string,object>raw){
      if(raw.ContainsKey("Icao")||raw.ContainsKey("RenameOnly"))throw new Exception("Unexpected legacy project fields.");
      foreach(var oGroup in (ArrayList)raw["Groups"])foreach(var oChoice in (ArrayList)((Dictionary<string,object>)oGroup)["Choices"])if(((Dictionary<string,object>)oChoice).ContainsKey("Warning"))throw new Exception("Unexpected legacy choice field.");
    }
    /// <summary>
    /// Walks raw alongside the public fields and properties of type, recursing into each one. Every
    /// member must be present, and no extra keys are allowed.
    /// </summary>
    static void Shape(object raw,Type type){
      if(type==typeof(string)){if(!(raw is string))throw new Exception("Project text must be a string.");return;}
      if(type==typeof(bool)){if(!(raw is bool))throw new Exception("Project boolean must be true or false.");return;}
      // Integer JSON numbers deserialize as int or long. Values with a fraction fail here.
      if(type==typeof(int)||type==typeof(long)){if(!(raw is int||raw is long))throw new Exception("Project numbers must be integers.");return;}
      // An anchor map must be a JSON object whose values are all strings.
      if(type==typeof(Dictionary<string,string>)){var dict=raw as Dictionary<string,object>;if(dict!=null&&!dict.Values.Any(x=>!(x is string)))return;throw new Exception("Invalid anchor map.");}
      if(type.IsGenericType&&type.GetGenericTypeDefinition()==typeof(List<>)){
        if(!(raw is ArrayList))throw new Exception("Project list is missing or invalid.");
        foreach(var item in (ArrayList)raw)Shape(item,type.GetGenericArguments()[0]);return;
      }
      var obj=raw as Dictionary<string,object>;if(obj==null)throw new Exception("Invalid project object.");
      var members=type.GetFields().ToDictionary(f=>f.Name,f=>f.FieldType);foreach(var p in type.GetProperties())members[p.Name]=p.PropertyType;
      if(obj.Keys.Any(k=>!members.ContainsKey(k))||members.Keys.Any(k=>!obj.ContainsKey(k)))throw new Exception("Missing or unknown fields in "+type.Name+". Reopen a supported project file.");
      foreach(var pair in members)Shape(obj[pair.Key],pair.Value);
    }
    public static T Load<T>(string path){
      if(new FileInfo(path).Length>8388608L)throw new Exception("File is too large.");
      return Read<T>(File.ReadAllText(path));
    }
    /// <summary>
    /// Lowercase hex with no separators, the same format as Hash.
    /// </summary>
    public static string HashBytes(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
    public static string Hash(string path){using(var stream=File.OpenRead(path)){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}}
    /// <summary>
    /// The record is Base64 text around DPAPI data bound to the current Windows user and a fixed
    /// entropy string. Only that user can unprotect it, and Unprotect throws for anyone else or if
    /// the data was altered.
    /// </summary>
    public static Journal LoadJournal(string path){
      if(new FileInfo(path).Length>16777216L)throw new Exception("Recovery record too large.");
      var encoded=Convert.FromBase64String(File.ReadAllText(path));
      var protectedBytes=ProtectedData.Unprotect(encoded,Encoding.UTF8.GetBytes("Evtevik.Transaction.v1"),DataProtectionScope.CurrentUser);
      return Read<Journal>(Encoding.UTF8.GetString(protectedBytes));
    }
    public static void SaveJournal(string path,Journal value){
      var plain=Encoding.UTF8.GetBytes(Json(value));
      var encoded=ProtectedData.Protect(plain,Encoding.UTF8.GetBytes("Evtevik.Transaction.v1"),DataProtectionScope.CurrentUser);
      Save(path,Convert.ToBase64String(encoded));
    }
    /// <summary>
    /// Writes UTF-8 without a BOM to a uniquely named temp file (CreateNew) and flushes it to disk
    /// before swapping it in. The finally block removes the temp file if the write, move or replace
    /// left it behind.
    /// </summary>
    public static void Save(string path,string text){
      var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
      try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=new UTF8Encoding(false).GetBytes(text);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
      if(File.Exists(path))ReplaceFile(temp,path);else File.Move(temp,path);}
      finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// File.Replace keeps a backup. If the replace fails and the destination is gone, the backup is
    /// moved back before the error is rethrown with its HResult. The backup is deleted only after a
    /// successful replace.
    /// </summary>
    public static void ReplaceFile(string temp,string path){
      string backup=path+"."+Guid.NewGuid().ToString("N")+".bak";bool complete=false;
      try{File.Replace(temp,path,backup,true);complete=true;}
      catch(Exception failure){if(!File.Exists(path)&&File.Exists(backup))File.Move(backup,path);throw new IOException("Cannot replace "+path+" (0x"+failure.HResult.ToString("X8")+"): "+failure.Message,failure);}
      finally{if(complete&&File.Exists(backup)&&File.Exists(path))File.Delete(backup);}
    }
    /// <summary>
    /// Returns the input unchanged or throws. Device names are checked on the part before the first
    /// dot, so "con.txt" and "lpt3.dds" are both rejected.
    /// </summary>
    public static string Normalize(string relative){
      if(string.IsNullOrWhiteSpace(relative)||relative.Length>220||relative.Contains('\\')||relative.StartsWith("/")||relative.Contains(':'))throw new Exception("Use a relative path with forward slashes: "+relative);
      foreach(string part in relative.Split('/')){
        string stem=part.Split('.')[0].ToUpperInvariant();
        if(part.Length==0||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0
          ||new[]{"CON","PRN","AUX","NUL"}.Contains(stem)||System.Text.RegularExpressions.Regex.IsMatch(stem,"^(COM|LPT)[0-9]$"))
          throw new Exception("Unsafe path: "+relative);
      }
      return relative;
    }
    /// <summary>
    /// The separator is appended to root before the prefix check, so a sibling folder such as
    /// "root2" does not count as inside "root". The loop then checks the target and every ancestor,
    /// up to the drive root, and rejects any existing reparse point.
    /// </summary>
    public static string Safe(string root,string relative){
      Normalize(relative);
      root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
      string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
      if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Path escapes package.");
      for(string item=full;item!=null;item=Path.GetDirectoryName(item))
        if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new Exception("Symbolic links and junctions are not supported: "+item);
      return full;
    }
  }
}
