/*
 * Compares a product profile with a package folder in which every managed file exists either under
 * its path or under path + ".off", never both and never neither. Capture records reference sizes
 * and hashes, plus the manifest hash and bglIndex anchor unless the product is RenameOnly. Read
 * checks the folder against those records and against layout.json. It then returns each file's
 * state and the first valid selection that produces that state. NewLayout and Plan take the state
 * from Read and a target state and describe the change: new layout text and a readable list of
 * renames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evtevik
{
    public static class Package
    {
        public static void Capture(Product p, string root)
        {
            // Files are hashed the way Read compares them, under the same runtime context.
            RuntimeCatalog.Activate(root);
            // The RenameOnly branch hashes whichever name exists and clears the manifest hash and
            // anchors, so Read later checks only the files. Like the other branch, it assigns
            // the hashes only after every file has passed.
            if (p.RenameOnly)
            {
                var hashes = new List<string>();
                var sizes = new List<long>();
                foreach (var f in p.Files)
                {
                    var active = Data.Safe(root, f.Path);
                    var off = Data.Safe(root, f.Path + ".off");
                    if (File.Exists(active) == File.Exists(off))
                        throw new Exception("Expected one active or inactive file: " + f.Path);
                    var path = File.Exists(active) ? active : off;
                    hashes.Add(FileHash(p, f.Path, path));
                    sizes.Add(new FileInfo(path).Length);
                }
                for (int i = 0; i < p.Files.Count; i++)
                {
                    p.Files[i].Hash = hashes[i];
                    p.Files[i].Size = sizes[i];
                }
                p.ManifestHash = "";
                p.Anchors.Clear();
                return;
            }
            var manifest = Data.Safe(root, "manifest.json");
            var metadata = Data.Load<Dictionary<string, object>>(manifest);
            if (!metadata.ContainsKey("content_type") || Convert.ToString(metadata["content_type"]) != "SCENERY")
                throw new Exception("Reference must be a compiled scenery package.");
            if (metadata.ContainsKey("export_type") && Convert.ToString(metadata["export_type"]) != "Community")
                throw new Exception("Only unencrypted Community packages are supported.");
            var builder = metadata.ContainsKey("builder") ? Convert.ToString(metadata["builder"]) : "";
            if (p.Simulator == "MSFS2020" && builder.Contains("2024"))
                throw new Exception("This reference was built for MSFS 2024.");
            // The hashes are gathered into lists and assigned only after every file has passed, so
            // a throw partway through leaves p unchanged.
            var manifestHash = Data.Hash(manifest);
            var fileHashes = new List<string>();
            var fileSizes = new List<long>();
            foreach (var f in p.Files)
            {
                var active = Data.Safe(root, f.Path);
                var off = Data.Safe(root, f.Path + ".off");
                if (File.Exists(active) == File.Exists(off))
                    throw new Exception("Expected exactly one active/inactive file: " + f.Path);
                var path = File.Exists(active) ? active : off;
                fileHashes.Add(FileHash(p, f.Path, path));
                fileSizes.Add(new FileInfo(path).Length);
            }
            p.ManifestHash = manifestHash;
            p.Anchors.Clear();
            var index = Data.Safe(root, "bglIndex.bout");
            // The index becomes an anchor only if the reference has one; Read then requires it to
            // stay identical.
            if (File.Exists(index)) p.Anchors["bglIndex.bout"] = Data.Hash(index);
            for (int i = 0; i < p.Files.Count; i++)
            {
                p.Files[i].Hash = fileHashes[i];
                p.Files[i].Size = fileSizes[i];
            }
        }

        /// <summary>
        /// The hash that Capture records and Read compares: Instancing.Hash when instancing or
        /// density groups are present, and a plain file hash otherwise.
        /// </summary>
        public static string FileHash(Product p, string relative, string path)
        {
            return Instancing.Enabled(p) || Density.Enabled(p) ? Instancing.Hash(relative, path) : Data.Hash(path);
        }

        /// <summary>
        /// Throws unless there is a "content" key holding an ArrayList, which Entries then casts.
        /// </summary>
        public static Dictionary<string, object> Layout(string text)
        {
            var d = Data.Read<Dictionary<string, object>>(text);
            if (!d.ContainsKey("content") || !(d["content"] is ArrayList))
                throw new Exception("Invalid layout content.");
            return d;
        }

        /// <summary>
        /// Each element is cast to a dictionary lazily, so an element that is not an object throws
        /// only when it is reached.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> Entries(Dictionary<string, object> d)
        {
            return ((ArrayList)d["content"]).Cast<object>().Select(x => (Dictionary<string, object>)x);
        }

        public static Scan Read(Product p, string root, bool allowUnknown)
        {
            RuntimeCatalog.Activate(root);
            Rules.RequireValid(p, true);
            if (p.BindingMode != "Fixed")
                throw new Exception("Bind the airport mapping before reading or changing files.");
            // The manifest hash is checked only for non-RenameOnly products; Capture leaves it
            // empty for RenameOnly.
            if (!p.RenameOnly && Data.Hash(Data.Safe(root, "manifest.json")) != p.ManifestHash)
                throw new Exception("This is not the compiled package supported by this configurator. No files were changed.");
            foreach (var a in p.Anchors)
                if (Data.Hash(Data.Safe(root, a.Key)) != a.Value)
                    throw new Exception("Package metadata changed: " + a.Key);
            var scan = new Scan { Root = root };
            scan.Layout = File.ReadAllText(Data.Safe(root, "layout.json"));
            var layout = Layout(scan.Layout);
            var layoutPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Entries(layout))
            {
                // Paths are compared with forward slashes and without regard to case; a repeated
                // path makes the layout invalid.
                var path = Convert.ToString(entry["path"]).Replace('\\', '/');
                Data.Normalize(path);
                if (!layoutPaths.Add(path)) throw new Exception("Duplicate layout path: " + path);
            }
            foreach (var f in p.Files)
            {
                var active = Data.Safe(root, f.Path);
                var disabled = Data.Safe(root, f.Path + ".off");
                var enabled = File.Exists(active);
                var disabledExists = File.Exists(disabled);
                if (enabled == disabledExists) throw new Exception((enabled ? "Both names exist: " : "Missing file: ") + f.Path);
                var path = enabled ? active : disabled;
                // Size is checked first, then the hash that Capture recorded.
                if (new FileInfo(path).Length != f.Size || FileHash(p, f.Path, path) != f.Hash)
                    throw new Exception("File does not match the reference build: " + f.Path);
                if (f.Required && !enabled) throw new Exception("Required file is disabled: " + f.Path);
                // RenameOnly products accept a layout entry under either name and allow none.
                // Other products need exactly one entry under the current name, with the right
                // size, and no entry under the other name. Example: a disabled file needs
                // "x.bgl.off" and fails if "x.bgl" is also listed.
                var matches = Entries(layout).Where(x =>
                {
                    var value = Convert.ToString(x["path"]).Replace('\\', '/');
                    return string.Equals(value, p.RenameOnly ? f.Path : enabled ? f.Path : f.Path + ".off", StringComparison.OrdinalIgnoreCase)
                        || (p.RenameOnly && string.Equals(value, f.Path + ".off", StringComparison.OrdinalIgnoreCase));
                }).ToList();
                if (matches.Count > 1 || (!p.RenameOnly && matches.Count != 1) || (matches.Count == 1 &&
                    (Convert.ToInt64(matches[0]["size"]) != f.Size || (!p.RenameOnly && layoutPaths.Contains(enabled ? f.Path + ".off" : f.Path)))))
                    throw new Exception("Layout does not match the actual file state: " + f.Path);
                scan.State[f.Id] = enabled;
            }
            var instancingAbsent = false;
            if (Instancing.Enabled(p))
            {
                // Null means the state cannot be determined, which is allowed only when the caller
                // accepts unknown states and a transaction is pending. 1 means on and 2 means
                // default.
                var instancing = Instancing.State(root);
                instancingAbsent = instancing == null;
                if (instancingAbsent)
                {
                    if (!allowUnknown || !Transaction.Pending(root))
                        throw new Exception("Instancing settings are inconsistent. Restore the matching scenery files before continuing.");
                }
                scan.State["@instancing"] = instancing == 1;
                scan.State["@instancingDefault"] = instancing == 2;
            }
            if (Density.Enabled(p)) Density.ReadState(root, scan.State);
            var selectionState = Density.Enabled(p) ? Density.SelectionState(scan.State) : scan.State;
            // Takes the first valid selection whose resolved file state has the same signature as
            // the disk; the search is skipped when the instancing state is unknown.
            foreach (var selection in Rules.Enumerate(p, 0, new Dictionary<string, string>()))
                if (!instancingAbsent && Rules.SelectionErrors(p, selection).Count == 0 && Rules.Signature(p, Rules.Resolve(p, selection)) == Rules.Signature(p, selectionState)) { scan.Selection = selection; break; }
            // When instancing sits in its default state, "default" is replaced with the product's
            // default instancing choice and the search is retried. A match becomes only a
            // suggestion, so Selection stays null.
            if (scan.Selection == null && Instancing.Enabled(p) && Instancing.Defaults(scan.State))
            {
                var defaultState = new Dictionary<string, bool>(selectionState);
                defaultState["@instancingDefault"] = false;
                defaultState["@instancing"] = Rules.Defaults(p)["instancing"] == "instancing-on";
                foreach (var selection in Rules.Enumerate(p, 0, new Dictionary<string, string>()))
                    if (Rules.SelectionErrors(p, selection).Count == 0 && Rules.Signature(p, Rules.Resolve(p, selection)) == Rules.Signature(p, defaultState)) { scan.SuggestedSelection = selection; break; }
            }
            if (scan.Selection == null && !allowUnknown)
                throw new Exception("The files form an unknown combination. Choose a valid configuration explicitly to repair it.");
            return scan;
        }

        /// <summary>
        /// Returns the original text when nothing changed, so an unchanged layout is never
        /// serialized again.
        /// </summary>
        public static string NewLayout(Product p, Scan before, Dictionary<string, bool> after)
        {
            var d = Layout(before.Layout);
            bool changed = false;
            // For RenameOnly products, a disabled file loses its entry. An enabled file gets its
            // entry renamed to the active path, or a new entry with size and write time if it has
            // none.
            if (p.RenameOnly)
            {
                var content = (ArrayList)d["content"];
                foreach (var f in p.Files)
                {
                    var matches = Entries(d).Where(entry =>
                    {
                        var path = Convert.ToString(entry["path"]).Replace('\\', '/');
                        return string.Equals(path, f.Path, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(path, f.Path + ".off", StringComparison.OrdinalIgnoreCase);
                    }).ToList();
                    // A file listed under both names here is an error, not something to merge.
                    if (matches.Count > 1) throw new Exception("Duplicate managed layout entry: " + f.Path);
                    if (!after[f.Id])
                    {
                        foreach (var match in matches)
                        {
                            content.Remove(match);
                            changed = true;
                        }
                        continue;
                    }
                    if (matches.Count == 1)
                    {
                        var value = matches[0];
                        if (!string.Equals(Convert.ToString(value["path"]), f.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            value["path"] = f.Path;
                            changed = true;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(before.Root))
                            throw new Exception("The package folder is required to register: " + f.Path);
                        var activePath = Data.Safe(before.Root, f.Path);
                        // The file may still carry ".off" on disk, so either name is accepted for
                        // reading the size and time.
                        if (!File.Exists(activePath)) activePath = Data.Safe(before.Root, f.Path + ".off");
                        var info = new FileInfo(activePath);
                        if (!info.Exists || info.Length != f.Size) throw new Exception("Missing or changed file: " + f.Path);
                        content.Add(new Dictionary<string, object>
                        {
                            { "path", f.Path },
                            { "size", f.Size },
                            { "date", info.LastWriteTimeUtc.ToFileTimeUtc() }
                        });
                        changed = true;
                    }
                }
                return changed ? Data.Json(d) : before.Layout;
            }
            // An entry under a file's old name (path or path.off, from before.State) is renamed to
            // the target name; all other entries stay as they are.
            foreach (var entry in Entries(d))
            {
                foreach (var f in p.Files)
                {
                    var path = Convert.ToString(entry["path"]).Replace('\\', '/');
                    if (string.Equals(path, p.RenameOnly ? f.Path : before.State[f.Id] ? f.Path : f.Path + ".off", StringComparison.OrdinalIgnoreCase)
                        || (p.RenameOnly && string.Equals(path, f.Path + ".off", StringComparison.OrdinalIgnoreCase)))
                    {
                        var target = p.RenameOnly ? f.Path : after[f.Id] ? f.Path : f.Path + ".off";
                        if (!string.Equals(path, target, StringComparison.OrdinalIgnoreCase))
                        {
                            entry["path"] = target;
                            changed = true;
                        }
                    }
                }
            }
            return changed ? Data.Json(d) : before.Layout;
        }

        /// <summary>
        /// Only files whose state changes are listed. "Enable  " is padded to line up with "Disable
        /// ". Both dictionaries need every file id, or the lookup throws.
        /// </summary>
        public static string Plan(Product p, Dictionary<string, bool> before, Dictionary<string, bool> after)
        {
            var lines = p.Files.Where(f => before[f.Id] != after[f.Id])
                .Select(f => (after[f.Id] ? "Enable  " : "Disable ") + f.Path).ToList();
            if (lines.Count > 0 && !p.RenameOnly) lines.Add("Update matching layout.json entries; preserve all other entries.");
            return lines.Count == 0 ? "No file changes." : string.Join("\n", lines);
        }
    }
}
