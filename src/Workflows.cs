/*
 * Scans a chosen folder for installed airport scenery packages, lists the community folders to
 * look in for each store, and starts the program in one of its modes. Find reads each candidate
 * folder's manifest, matches it against the product definitions by creator, ICAO code, content
 * type, simulator and version, and returns found airports plus notes explaining skipped folders.
 * CommunityPaths reads the simulator's UserCfg.opt to prefer its configured package folder over
 * the default one. Main loads the embedded definition, validates it, then runs a command-line mode
 * or opens a window.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Evtevik {
    public static class AirportCatalog {
        public static string Key(Product p) { return Profiles.Key(p); }
        /// <summary>
        /// Returns null, which callers treat as not a package, when manifest.json is absent or
        /// larger than 1 MiB.
        /// </summary>
        public static Dictionary<string, object> Manifest(string root){root = Native.CanonicalRoot(root); string m=Data.Safe(root,"manifest.json"); if(!File.Exists(m) || new FileInfo(m).Length>1024*1024) return null; return Data.Load<Dictionary<string,object>>(m);}
        public static string Value(Dictionary<string,object> m,string key){return m==null || !m.ContainsKey(key) ? "" : Convert.ToString(m[key]);}
        /// <summary>
        /// Root and simulator come from the bound profile, and the version from the bound product
        /// rather than from the manifest.
        /// </summary>
        public static AirportEntry Entry(Product definition,BoundProfile b){return new AirportEntry{Root=b.Root,Profile=Key(definition),Simulator=b.DetectedSimulator,Name=definition.Name,Icao=definition.Icao,Version=b.Product.PackageVersion};}
        public static Discovery Find(IEnumerable<Product> profiles, string selected, string simulator) {
            // The profiles are materialized once because they are filtered again for every
            // candidate folder.
            Discovery d=new Discovery(); List<Product> definitions=profiles.ToList(); string root=Native.CanonicalRoot(selected);
            List<string> candidates=new List<string>{root};
            // A folder that is itself a package is scanned alone; otherwise its immediate
            // subfolders become candidates.
            if(!File.Exists(Path.Combine(root,"manifest.json"))){
                // Take(10001) stops enumerating huge folders early while still letting the check
                // below see that the limit was crossed, e.g. the root plus 10001 subfolders gives
                // 10002 and throws.
                candidates.AddRange(Directory.EnumerateDirectories(root).Take(10001));
                string leaf=Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar));
                // An Official folder holds packages one level deeper, under each store's
                // subfolder.
                if(leaf.Equals("Official",StringComparison.OrdinalIgnoreCase))foreach(string storage in new[]{"OneStore","Steam"}){string sub=Path.Combine(root,storage); if(Directory.Exists(sub))candidates.AddRange(Directory.EnumerateDirectories(sub).Take(10001));}
                // For MSFS2020 a Community selection also pulls in the sibling Official store
                // folders, so both kinds of installation are found in one scan.
                if(leaf.Equals("Community",StringComparison.OrdinalIgnoreCase) && simulator=="MSFS2020"){string parent=Directory.GetParent(root).FullName; foreach(string storage in new[]{"OneStore","Steam"}){string sub=Path.Combine(parent,"Official",storage); if(Directory.Exists(sub))candidates.AddRange(Directory.EnumerateDirectories(sub).Take(10001));}}
            }
            if(candidates.Count>10001) throw new Exception("This folder contains too many folders. Select an airport package directly.");
            // Overlapping sources can reach the same package twice; only the first canonical root
            // is kept.
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(string folder in candidates){
                // The marketplace control folder is skipped only when its state file is present.
                if(Path.GetFileName(folder).Equals("zz-evtevik-lipz-marketplace-control",StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(folder,"evtevik-marketplace-state.json")))continue;
                bool packageLike=false; string label=Path.GetFileName(folder);
                // Any exception below is caught per folder: before a match it is dropped silently,
                // after one it becomes a note, with the missing-component message reworded as an
                // incomplete release.
                try{Dictionary<string,object> m=Manifest(folder); if(m==null)continue;
                    // Empty ICAO codes are excluded because IndexOf with an empty string returns 0
                    // and would match every title. The content type comparison is case-sensitive.
                    var matchedAll=definitions.Where(p=>Value(m,"creator").Equals("Evtevik",StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(p.Icao) && Value(m,"title").IndexOf(p.Icao,StringComparison.OrdinalIgnoreCase)>=0 && Value(m,"content_type")=="SCENERY").ToList(); if(matchedAll.Count==0)continue;
                    // From here on failures are reported. The label reads like "ABCD 1.2.0 in
                    // “folder”", or without the version when the manifest has none.
                    packageLike=true; string version=Value(m,"package_version"); label=matchedAll[0].Icao+(string.IsNullOrEmpty(version)?"":" "+version)+" in “"+Path.GetFileName(folder)+"”";
                    // A package for the other simulator is noted and skipped, e.g. "MSFS2024" is
                    // shown as "MSFS 2024". An empty detected or selected simulator skips this
                    // check.
                    string detected=Profiles.SimulatorFromManifest(m); if(detected != "" && simulator!="" && detected!=simulator){d.Notes.Add(Path.GetFileName(folder)+": belongs to "+detected.Replace("MSFS","MSFS ")+". Select that simulator to add it.");continue;}
                    // Zero or several surviving profiles both throw, so an ambiguous release is
                    // reported instead of guessed.
                    var matched=matchedAll.Where(p=>(p.Simulator=="MSFSBoth"||detected==""||p.Simulator==detected) && (string.IsNullOrEmpty(p.PackageVersion) || p.PackageVersion==Value(m,"package_version"))).ToList(); if(matched.Count!=1)throw new Exception("No unique supported profile for this airport release.");
                    // Marketplace packages are recorded without binding, always as MSFS2020, with
                    // the manifest's version.
                    if(Marketplace2020.IsMarketplace(folder)){if(seen.Add(Native.CanonicalRoot(folder)))d.Airports.Add(new AirportEntry{Root=Native.CanonicalRoot(folder),Profile=Key(matched[0]),Simulator="MSFS2020",Name=matched[0].Name,Icao=matched[0].Icao,Version=Value(m,"package_version")}); continue;}
                    // Bind may throw; its message then becomes the skip note.
                    BoundProfile b=Profiles.Bind(matched[0],folder); if(seen.Add(b.Root))d.Airports.Add(Entry(matched[0],b));
                }catch(Exception ex){if(packageLike){string reason=ex.Message.StartsWith("A required airport component is missing",StringComparison.Ordinal)?"some of its files are missing, so it is probably an older or incomplete release. It cannot be configured.":ex.Message;d.Notes.Add(label+" was skipped: "+reason);}}
            }
            return d;
        }
    }

    // Location of the simulator's community folder, separately for each store
    public sealed class CommunityLocation { public string Label, Path, Typical; public bool NotUsed; }

    public static class CommunityPaths {
        /// <summary>
        /// Index 0 of roots and stores is the roaming application-data install, index 1 the local
        /// package cache; the parameters let callers substitute those base folders.
        /// </summary>
        public static List<CommunityLocation> For(string sim, string roaming=null, string local=null){
            if(sim!="MSFS2020" && sim!="MSFS2024") throw new Exception("Select a simulator first.");
            roaming=roaming??Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            local=local??Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string title=sim=="MSFS2024"?"Microsoft Flight Simulator 2024":"Microsoft Flight Simulator";
            string package=sim=="MSFS2024"?"Microsoft.Limitless_8wekyb3d8bbwe":"Microsoft.FlightSimulator_8wekyb3d8bbwe";
            string[] roots={Path.Combine(roaming,title),Path.Combine(local,"Packages",package,"LocalCache")};
            string[] stores={"Steam","Microsoft Store / Xbox app"};
            List<CommunityLocation> result=new List<CommunityLocation>();
            for(int i=0;i<2;i++){
                // The typical path keeps environment variables unexpanded for display.
                string typical=(i==0?"%APPDATA%\\"+title:"%LOCALAPPDATA%\\Packages\\"+package+"\\LocalCache")+"\\Packages\\Community";
                // Follow the simulator's own configured location
                string configured=null; string userCfg=Path.Combine(roots[i],"UserCfg.opt");
                // Only IO and access errors are swallowed; other exceptions propagate to the
                // caller.
                try{if(File.Exists(userCfg) && new FileInfo(userCfg).Length<1024*1024)configured=ConfiguredCommunity(File.ReadAllText(userCfg));}
                catch(IOException){} // transient read/lock condition: the typical location is still offered
                catch(UnauthorizedAccessException){}
                // The detected location is listed first. The default is dropped when it is the
                // same folder, otherwise kept and marked NotUsed, so each store yields one or two
                // entries.
                if(configured!=null){ result.Add(new CommunityLocation{Label=stores[i]+" · detected location",Path=configured,Typical=configured}); if(AirportStore.Same(configured,Path.Combine(roots[i],"Packages","Community")))continue; }
                result.Add(new CommunityLocation{Label=stores[i]+" · default location",Path=Path.Combine(roots[i],"Packages","Community"),Typical=typical,NotUsed=configured!=null});
            }
            return result;
        }
        // InstalledPackagesPath as declared by the simulator; null when not declared or unusable
        public static string ConfiguredCommunity(string text){
            // Matches a whole line of the form InstalledPackagesPath "value", with the value free
            // of quotes and line breaks; the first such line wins.
            System.Text.RegularExpressions.Match m=System.Text.RegularExpressions.Regex.Match(text,"(?m)^\\s*InstalledPackagesPath\\s+\"([^\"\\r\\n]+)\"\\s*$");
            if(!m.Success)return null; string folder=Environment.ExpandEnvironmentVariables(m.Groups[1].Value);
            // Environment variables are expanded before the rooted check, e.g. "D:\Sim" gives
            // D:\Sim\Community, while a relative value gives null.
            return Path.IsPathRooted(folder)?Path.Combine(folder,"Community"):null;
        }
    }

    public static class Customer {
        [STAThread] public static int Main(string[] args){
            try{
                // A missing resource stream throws, ending in exit code 1.
                Product definition; using(Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("definition.json")){if(s==null)throw new Exception("Embedded definition is missing."); using(StreamReader r=new StreamReader(s))definition=Data.Read<Product>(r.ReadToEnd());}
                Rules.RequireValid(definition,true);
                // Self-check runs before the executable folder is resolved and needs no window.
                if(args.Length==1&&args[0]=="--self-check"){Release.CheckCatalog();Instancing.CheckCatalog();Density.CheckCatalog();return 0;}
                // The other modes treat the executable's own folder as the package root.
                string root=Native.CanonicalRoot(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                if(args.Length==1&&args[0]=="--verify-package"){Package.Read(Profiles.Bind(definition,root).Product,root,false);return 0;}
                // Snapshot needs the mode name plus at least one more argument.
                if(args.Length>=2&&args[0]=="--snapshot"){return Snapshot.Run(definition,args);}
                // The Application is created only once no command-line mode has returned.
                Application app=new Application(); UI.Theme(app);
                if(args.Length==1&&args[0]=="--classic-ui")return app.Run(new LibraryWindow(new[]{definition},null).Window);
                return app.Run(new MainWindow(new[]{definition},null,null).Window);
            }catch(Exception ex){
                // With any argument, including one that fell through to the main window, errors go
                // to standard error; otherwise a message box is shown. Either way the exit code is
                // 1.
                if(args.Length!=0)Console.Error.WriteLine(ex.Message); else MessageBox.Show(ex.Message,"Evtevik · Cannot start",MessageBoxButton.OK,MessageBoxImage.Error); return 1;
            }
        }
    }
}
