/*
 * Holds a Native.Open handle on every directory above the given files, from each file's folder up
 * to the path root, until disposed; shared ancestors are opened once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Evtevik {
public sealed class DirectoryPins:IDisposable {
  readonly List<SafeFileHandle> handles=new List<SafeFileHandle>();
  public DirectoryPins(string root,IEnumerable<string> files) {
    var dirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var f in files) for(var d=Path.GetDirectoryName(Data.Safe(root,f));d!=null;d=Path.GetDirectoryName(d)) dirs.Add(d);
    // If any open throws, the handles already opened are released before the exception is
    // rethrown.
    try { foreach(var d in dirs) handles.Add(Native.Open(d,true,false)); }
    catch { Dispose(); throw; }
  }
  public void Dispose() { foreach(var h in handles) h.Dispose(); handles.Clear(); }
}
}
