/*
 * Keeps the airport library as a JSON file in local application data and defines the plain data
 * types shared with discovery and binding. Read validates size, schema and entries before
 * returning anything. Update serializes read, edit and write behind an exclusive lock file and
 * writes through a temporary file, and Add and Remove are built on it, matching roots with Same.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Evtevik {
    // Airport library: remember found packages between sessions
    public sealed class AirportEntry { public string Root = "", Profile = "", Simulator = "", Name = "", Icao = "", Version = ""; }
    /// <summary>
    /// Read accepts only SchemaVersion 1.
    /// </summary>
    public sealed class AirportLibraryData { public int SchemaVersion = 1; public List<AirportEntry> Airports = new List<AirportEntry>(); }
    public sealed class AirportStore {
        public readonly string PathName; public AirportStore(string path = null){PathName = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evtevik", "Configurator", "airports.json");}
        /// <summary>
        /// A missing file is an empty library. An oversized file, missing keys, another schema,
        /// more than 256 entries, or an entry with an empty or relative root or empty profile throw
        /// without touching the file. It is parsed twice: untyped to confirm both keys exist, then
        /// typed.
        /// </summary>
        public AirportLibraryData Read(){if(!File.Exists(PathName))return new AirportLibraryData(); if(new FileInfo(PathName).Length>1024*1024)throw new Exception("The airport library could not be read. Your saved file has been kept at "+PathName);var raw=Data.Load<Dictionary<string,object>>(PathName);if(raw==null||!raw.ContainsKey("SchemaVersion")||!raw.ContainsKey("Airports"))throw new Exception("The saved airport library is invalid. Your file has been kept at "+PathName);var d=Data.Load<AirportLibraryData>(PathName);if(d==null||d.SchemaVersion!=1||d.Airports==null||d.Airports.Count>256||d.Airports.Any(a=>a==null||string.IsNullOrWhiteSpace(a.Root)||!Path.IsPathRooted(a.Root)||string.IsNullOrEmpty(a.Profile)))throw new Exception("The saved airport library is not supported. Your file has been kept at "+PathName); return d;}
        // An exclusive lock file so that concurrent writers cannot overwrite each other
        public void Update(Action<List<AirportEntry>> edit){
            Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            // FileShare.None makes a second concurrent Update fail opening the lock rather than
            // wait. The lock file is left in place afterwards.
            using(FileStream gate=new FileStream(PathName+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                // The limit is checked after the edit, so an overfull result throws before
                // anything is written.
                var d=Read(); edit(d.Airports); if(d.Airports.Count>256) throw new Exception("Your library is full. Remove an unused airport first.");
                string tmp=PathName+"."+Guid.NewGuid().ToString("N")+".tmp";
                try{
                    File.WriteAllText(tmp,Data.Json(d),new System.Text.UTF8Encoding(false));
                    // File.Replace keeps the previous library as a .bak copy.
                    if(File.Exists(PathName))File.Replace(tmp,PathName,PathName+".bak"); else File.Move(tmp,PathName);
                }finally{if(File.Exists(tmp))File.Delete(tmp);} // removes the temporary file on any failure
            }
        }
        /// <summary>
        /// Entries are materialized before taking the lock. Each added entry replaces any with the
        /// same root, so among duplicates the last one wins.
        /// </summary>
        public void Add(IEnumerable<AirportEntry> entries,string replaceRoot=null){var add=entries.ToList(); Update(items=>{
            if(replaceRoot!=null)items.RemoveAll(x=>Same(x.Root,replaceRoot));
            foreach(var entry in add){items.RemoveAll(x=>Same(x.Root,entry.Root));items.Add(entry);}
        });}
        public void Remove(string root){Update(items=>items.RemoveAll(x=>Same(x.Root,root)));}
        /// <summary>
        /// Trailing slashes and case are ignored, e.g. "C:\A\" equals "c:\a". A null argument
        /// throws.
        /// </summary>
        public static bool Same(string a,string b){return string.Equals(a.TrimEnd('\\','/'),b.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase);}
    }
    public sealed class BglSub { public int Type, Table, Offset, Size, Count, Capacity; }
    public sealed class BglPlacement { public int Offset, Size, Type; public string Guid, Kind, Key; public DensityRecord Record; }
    public sealed class BoundProfile { public Product Product; public string Root, DetectedSimulator=""; public HashSet<string> UnavailableGroups=new HashSet<string>(); }
    public class Choice {
        /// <summary>
        /// Each new instance gets a fresh identifier unless one is assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "New option";
        public string Description = "";
        public string Warning = "";
        public List<string> Files = new List<string>(), Requires = new List<string>(), Excludes = new List<string>();
        /// <summary>
        /// Returns Name so list controls display the option's name.
        /// </summary>
        public override string ToString(){return Name;}
    }
}
