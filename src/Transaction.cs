/*
 * Changes which optional files of a package are enabled, as one recoverable transaction. Each file
 * is switched by renaming it to or from a ".off" name, and a layout file is rewritten.
 * Construction takes a per-package named mutex and holds handles on the package, so one
 * Transaction must be disposed before another can act on the same package. Apply writes a journal
 * with status "pending" before touching anything, runs Execute forward, and on failure runs
 * Execute in reverse. Restore replays the journal in reverse later, and Pending reports whether an
 * earlier run stopped between those states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace Evtevik {
public sealed class Transaction:IDisposable{
 readonly Product p; readonly string root, dir, journalPath;
 readonly System.Threading.Mutex mutex; FileStream lockFile; DirectoryPins pins;DirectoryPins journalPins; bool held;
 public static bool SimulatorRunning(){
  return Process.GetProcessesByName("FlightSimulator").Length>0 || Process.GetProcessesByName("FlightSimulator2024").Length>0;
 }
 /// <summary>
 /// An unrecognised simulator name, including the empty string SimulatorOf returns on error, falls
 /// back to checking both process names.
 /// </summary>
 public static bool SimulatorRunning(string simulator){
  if(simulator=="MSFS2020") return Process.GetProcessesByName("FlightSimulator").Length>0;
  if(simulator=="MSFS2024") return Process.GetProcessesByName("FlightSimulator2024").Length>0;
  return SimulatorRunning();
 }
 static string SimulatorOf(string packageRoot){
  try{return Profiles.SimulatorFromManifest(AirportCatalog.Manifest(packageRoot)??new Dictionary<string,object>());}catch{return "";}
 }
 public static Action<int> Fault;
 public Transaction(Product product,string packageRoot){
  p=product; root=Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar);
  RuntimeCatalog.Activate(root);
  Data.Safe(root,"manifest.json"); string id=Native.Identity(root);
  mutex=new System.Threading.Mutex(false,@"Global\EvtevikAirport-"+id);
  // An AbandonedMutexException still grants ownership when a previous holder exited without
  // releasing, so that case counts as held.
  try{held=mutex.WaitOne(0);}catch(System.Threading.AbandonedMutexException){held=true;}
  // The mutex is disposed here because a throwing constructor leaves no object for the caller to
  // dispose.
  if(!held){mutex.Dispose();throw new Exception("Another configurator is already changing this package.");}
  try{
   pins=new DirectoryPins(root,p.Files.Select(f=>f.Path).Concat(new[]{"manifest.json","layout.json"}));
   if(!p.RenameOnly)lockFile=new FileStream(Data.Safe(root,"manifest.json"),FileMode.Open,FileAccess.Read,FileShare.Read);
   dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Evtevik","AirportConfigurator",id);
   // The return value is unused, so only an exception from this call affects the outcome.
   Data.Safe(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Evtevik/AirportConfigurator/"+id+"/transaction.json");
   Directory.CreateDirectory(dir); journalPath=Path.Combine(dir,"transaction.json"); journalPins=new DirectoryPins(dir,new[]{"transaction.json"});
  }catch{Dispose();throw;}
 }
 public static string JournalPath(string root){string id=Native.Identity(Path.GetFullPath(root));return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Evtevik","AirportConfigurator",id,"transaction.json");}
 /// <summary>
 /// Any status other than "complete" or "rolledBack", such as "pending", means a run stopped
 /// midway.
 /// </summary>
 public static bool Pending(string root){string path=JournalPath(root);if(!File.Exists(path))return false;var j=Data.LoadJournal(path);return j.Status!="complete" && j.Status!="rolledBack";}
 public void Dispose(){
  if(lockFile!=null){lockFile.Dispose();lockFile=null;}
  if(pins!=null){pins.Dispose();pins=null;} if(journalPins!=null){journalPins.Dispose();journalPins=null;}
  if(held){mutex.ReleaseMutex();held=false;}
  mutex.Dispose();
 }
 public void Apply(Dictionary<string,string> selection){
  if(!p.RenameOnly && !p.SimulatorVerified) throw new Exception("This definition is an unverified authoring sample. Complete simulator integration tests in the editor before enabling package changes.");
  var errors=ConfigSession.PeopleRuleErrors(selection); if(errors.Count>0)throw new Exception(errors[0]);
  if(SimulatorRunning(SimulatorOf(root))) throw new Exception("Close Microsoft Flight Simulator before applying changes.");
  if(Pending(root)) throw new Exception("An interrupted operation needs recovery first.");
  Scan s=Package.Read(p,root,true); var target=Rules.Resolve(p,selection);
  // If the scanned state and layout already equal the target, nothing is journaled or changed.
  if(Rules.Signature(p,s.State)==Rules.Signature(p,target) && s.Layout==Package.NewLayout(p,s,target))return;
  if(Density.Enabled(p)) RuntimeCatalog.PreserveReference(root);
  Journal j=new Journal{ProductHash=Data.HashBytes(System.Text.Encoding.UTF8.GetBytes(Data.Json(p))),Root=root,Before=s.State,After=target,BeforeLayout=s.Layout,AfterLayout=Package.NewLayout(p,s,target),Status="pending"};
  // The journal is saved before the first mutation, so a crash during Execute leaves Pending true.
  Data.SaveJournal(journalPath,j);
  try{Execute(j,false);j.Status="complete";Data.SaveJournal(journalPath,j);}
  catch(Exception ex){
   j.Error=ex.ToString(); try{File.WriteAllText(Path.Combine(dir,"last-error.log"),DateTime.UtcNow.ToString("o")+"\nPackage: "+root+"\n"+ex.ToString());}catch{}
   // A successful rollback still ends in an exception, so the caller always learns the change
   // failed.
   try{Execute(j,true);j.Status="rolledBack";Data.SaveJournal(journalPath,j);}
   catch(Exception re){j.Error=j.Error+"; recovery: "+re.Message;try{Data.SaveJournal(journalPath,j);}catch{} throw new Exception("Change failed: "+ex.Message+"\nRecovery also failed: "+re.Message+"\nKeep the simulator closed. Recovery record: "+journalPath);}
   throw new Exception("Change failed; the previous state was restored. "+ex.Message);
  }
 }
 public void Restore(){
  if(SimulatorRunning(SimulatorOf(root))) throw new Exception("Close Microsoft Flight Simulator before restoring an interrupted change.");
  if(!File.Exists(journalPath))throw new Exception("No previous change is available.");
  var j=Data.LoadJournal(journalPath);
  if(j.Version!=1 || j.ProductHash!=Data.HashBytes(System.Text.Encoding.UTF8.GetBytes(Data.Json(p))))throw new Exception("Recovery record does not match this definition.");
  if(j.Status=="rolledBack")throw new Exception("The previous change has already been restored.");
  // Only a completed journal is compared with the disk here; for a pending journal, Execute
  // accepts either the before or the after layout.
  if(j.Status=="complete"){Scan c=Package.Read(p,root,true);if(Rules.Signature(p,c.State)!=Rules.Signature(p,j.After)||c.Layout!=j.AfterLayout)throw new Exception("The package changed since the last operation. Undo cannot safely overwrite it.");}
  Execute(j,true);j.Status="rolledBack";Data.SaveJournal(journalPath,j);
 }
 void Execute(Journal j,bool reverse){
  // The expected entry count is the file count plus 2 instancing keys and 14 density keys when
  // those are enabled. For example, 10 files with both enabled gives 26 entries in Before and in
  // After.
  if(j.Before==null || j.After==null || j.Before.Count!=p.Files.Count+(Instancing.Enabled(p)?Instancing.StateBits:0)+(Density.Enabled(p)?Density.StateBits:0) || j.After.Count!=p.Files.Count+(Instancing.Enabled(p)?Instancing.StateBits:0)+(Density.Enabled(p)?Density.StateBits:0) || p.Files.Any(f=>!j.Before.ContainsKey(f.Id)||!j.After.ContainsKey(f.Id))) throw new Exception("Invalid recovery file state.");
  if(Instancing.Enabled(p) && (!j.Before.ContainsKey("@instancing")||!j.After.ContainsKey("@instancing")||!j.Before.ContainsKey("@instancingDefault")||!j.After.ContainsKey("@instancingDefault")||(j.Before["@instancing"]&&Instancing.Defaults(j.Before))||(j.After["@instancing"]&&Instancing.Defaults(j.After)))) throw new Exception("Instancing recovery state is invalid.");
  var target=reverse?j.Before:j.After; string untrustedTarget=reverse?j.BeforeLayout:j.AfterLayout;
  // The after-layout is recomputed from the journal's before state. A journal whose stored
  // AfterLayout disagrees is rejected before any mutation.
  if(Package.NewLayout(p,new Scan{State=j.Before,Layout=j.BeforeLayout,Root=root},j.After)!=j.AfterLayout)throw new Exception("Recovery metadata is invalid.");
  if(!p.RenameOnly && Data.Hash(Data.Safe(root,"manifest.json"))!=p.ManifestHash) throw new Exception("Package identity changed.");
  // An interrupted run may have written either layout, so both are accepted as the current one.
  string cur=File.ReadAllText(Data.Safe(root,"layout.json")); if(cur!=j.BeforeLayout && cur!=j.AfterLayout) throw new Exception("Layout was modified by another tool.");
  // Preflight every path and managed file before mutating any layout layer.
  // Enabling is two-phase: all disabling renames run before any enabling ones.
  foreach(var f in p.Files){
   string a=Data.Safe(root,f.Path), b=Data.Safe(root,f.Path+".off");
   if(File.Exists(a)==File.Exists(b))throw new Exception("Ambiguous/missing file during recovery: "+f.Path);
   string src=File.Exists(a)?a:b; string actual=Package.FileHash(p,f.Path,src);
   if(actual!=f.Hash)throw new Exception("Unexpected file content: "+f.Path);
   // Opening with FileShare.None throws if another process holds the file open, so a locked file
   // aborts the run before any rename.
   using(var probe=new FileStream(src,FileMode.Open,FileAccess.Read,FileShare.None)){}
  }
  int step=0;
  // With enablePass false first, every file whose target is disabled is renamed before any file
  // whose target is enabled.
  foreach(bool enablePass in new[]{false,true})foreach(var f in p.Files.Where(f=>target[f.Id]==enablePass)){
   string on=Data.Safe(root,f.Path),off=Data.Safe(root,f.Path+".off");
   bool currentlyOn=File.Exists(on); bool want=target[f.Id];
   // Files already in the wanted state are skipped, which lets a reverse run resume after a
   // partial forward run. Fault gets a running step count only on forward runs.
   if(currentlyOn!=want){Native.Rename(currentlyOn?on:off,currentlyOn?off:on,f.Hash,(Instancing.Enabled(p)||Density.Enabled(p))&&Instancing.Mutable(f.Path)?f.Path:null);if(!reverse && Fault!=null)Fault(++step);}
  }
  if(Density.Enabled(p)){
   // Density state is written with the instancing flag folded in, so WriteState for instancing
   // runs only when density is off.
   Density.WriteState(root,target,Instancing.Enabled(p)&&target["@instancing"],!reverse&&Fault!=null?new System.Action(()=>Fault(++step)):null);
  } else if(Instancing.Enabled(p))Instancing.WriteState(root,target["@instancing"],!reverse&&Fault!=null?new System.Action(()=>Fault(++step)):null,Instancing.Defaults(target));
  // The layout is re-read here because it must still equal the one checked at the start, before it
  // is overwritten.
  if(File.ReadAllText(Data.Safe(root,"layout.json"))!=cur)throw new Exception("Layout changed during operation.");
  if(cur!=untrustedTarget)Data.Save(Data.Safe(root,"layout.json"),untrustedTarget);
  if(!reverse&&Fault!=null)Fault(++step); var after=Package.Read(p,root,true);
  // A fresh scan must match both the target layout and the target signature, or the run counts as
  // failed, which in Apply triggers rollback.
  if(after.Layout!=untrustedTarget||Rules.Signature(p,after.State)!=Rules.Signature(p,target))throw new Exception("Verification after operation failed.");
 }
}
}
