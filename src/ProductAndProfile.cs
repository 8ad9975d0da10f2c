/*
 * Fits a general product definition to one package folder, or finds the single definition that
 * fits. Bind works on a JSON copy of the definition. It checks the manifest, finds each managed
 * BGL under its active or ".off" name, and records the real path, size and hash. It then drops the
 * groups, choices, files and preset entries that cannot work because optional parts are missing.
 * Finally it marks the copy "Fixed" and has Package.Read check it against the disk. Detect runs
 * Bind for every definition and needs exactly one to succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Evtevik
{
    /// <summary>
    /// A named set of selections; Bind treats the keys as group ids, removing those whose group is
    /// unavailable and dropping presets left empty.
    /// </summary>
    public class Preset
    {
        /// <summary>
        /// Each instance gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public string Description = "";
        public Dictionary<string, string> Selections = new Dictionary<string, string>();
    }

    /// <summary>
    /// Bind copies this through a JSON write and read, so the fields must survive that round trip.
    /// </summary>
    public class Product
    {
        public bool SimulatorVerified;
        public int SchemaVersion = 3;
        public string PackageId = "";
        public string PackageVersion = "";
        /// <summary>
        /// "Fixed" means already fitted to a folder: Bind returns a plain copy of it, and
        /// Package.Read refuses any other value.
        /// </summary>
        public string BindingMode = "Fixed";
        public string PresetsDescription = "";
        public string BackgroundJpeg = "";
        public int BackgroundOpacity = 14;
        public List<Preset> Presets = new List<Preset>();
        public string Icao = "";
        /// <summary>
        /// When true, Capture stores no manifest hash or anchors and Package.Read skips the
        /// manifest check and lets a layout entry use either name.
        /// </summary>
        public bool RenameOnly = true;
        public string Name = "New airport";
        public string Description = "Choose the airport options you prefer.";
        public string Simulator = "MSFS2024";
        public string ManifestHash = "";
        public string VerificationNotes = "";
        /// <summary>
        /// Relative path to expected hash; Package.Read rehashes each one and throws on any
        /// difference.
        /// </summary>
        public Dictionary<string, string> Anchors = new Dictionary<string, string>();
        public List<ManagedFile> Files = new List<ManagedFile>();
        public List<Group> Groups = new List<Group>();
    }

    public static class Profiles
    {
        public static string SimulatorFromManifest(Dictionary<string, object> data)
        {
            var builder = data.ContainsKey("builder") ? Convert.ToString(data["builder"]) : "";
            if (builder.IndexOf("Microsoft Flight Simulator 2024", StringComparison.OrdinalIgnoreCase) >= 0)
                return "MSFS2024";
            if (builder.Equals("Microsoft Flight Simulator 2020", StringComparison.OrdinalIgnoreCase))
                return "MSFS2020";
            var version = data.ContainsKey("minimum_game_version") ? Convert.ToString(data["minimum_game_version"]) : "";
            bool modern = data.ContainsKey("minimum_compatibility_version");
            if (string.IsNullOrEmpty(builder) && !modern)
            {
                if (version == "1.39.12" || version == "1.39.12.0")
                    return "MSFS2020";
            }
            return "";
        }

        /// <summary>
        /// Profiles with the same package id, ICAO, simulator and version produce the same key.
        /// </summary>
        public static string Key(Product p) => p.PackageId + "|" + p.Icao + "|" + p.Simulator + "|" + p.PackageVersion;

        public static BoundProfile Bind(Product definition, string root)
        {
            Rules.RequireValid(definition, true);
            root = Native.CanonicalRoot(root);
            // The definition is copied through JSON so that the path, hash and group pruning below
            // never change the caller's object.
            var p = Data.Read<Product>(Data.Json(definition));
            var result = new BoundProfile { Product = p, Root = root };
            if (p.BindingMode == "Fixed")
                return result;
            // Removing the trailing separator makes GetFileName return the folder name and lets
            // root.Length + 1 below skip exactly one separator.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // The folder must be named after PackageId, or, when there is a manifest, it must be a
            // Evtevik package whose title contains the ICAO.
            var folderOk = string.Equals(Path.GetFileName(root), p.PackageId, StringComparison.OrdinalIgnoreCase);
            var manifest = Data.Safe(root, "manifest.json");
            if (File.Exists(manifest))
            {
                var data = Data.Load<Dictionary<string, object>>(manifest);
                result.DetectedSimulator = SimulatorFromManifest(data);
                if (!data.ContainsKey("content_type") || Convert.ToString(data["content_type"]) != "SCENERY")
                    throw new Exception("Select a compiled airport package.");
                var title = data.ContainsKey("title") ? Convert.ToString(data["title"]) : "";
                var creator = data.ContainsKey("creator") ? Convert.ToString(data["creator"]) : "";
                folderOk = folderOk || (creator.Equals("Evtevik", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(p.Icao) && title.IndexOf(p.Icao, StringComparison.OrdinalIgnoreCase) >= 0);
                var builder = data.ContainsKey("builder") ? Convert.ToString(data["builder"]) : "";
                if (p.Simulator == "MSFS2020" && builder.Contains("2024"))
                    throw new Exception("Select the MSFS 2020 version of this airport.");
                var version = data.ContainsKey("package_version") ? Convert.ToString(data["package_version"]) : "";
                // A profile that names a release must match the manifest exactly; one that doesn't
                // takes the version from the manifest.
                if (!string.IsNullOrEmpty(p.PackageVersion) && version != p.PackageVersion)
                    throw new Exception("This profile is for a different airport release.");
                p.PackageVersion = version;
            }
            else if (!string.IsNullOrEmpty(p.PackageVersion))
                throw new Exception("The airport manifest is required to verify this release.");
            if (!folderOk)
                throw new Exception("Select the " + definition.Name + " airport package.");
            if (result.DetectedSimulator == "MSFS2020")
                p.Anchors.Clear();
            var missing = new HashSet<string>();
            foreach (var file in p.Files)
            {
                // On MSFS2020 the collisions file counts as missing whatever is on disk.
                if (result.DetectedSimulator == "MSFS2020" && file.Id == "collisions")
                {
                    missing.Add(file.Id);
                    continue;
                }
                var expected = Data.Safe(root, file.Path);
                var dir = Path.GetDirectoryName(expected);
                // With "SingleBglInFolder" any BGL in the folder matches; otherwise the name
                // without ".off" must equal the expected path, so "a.bgl.off" matches "a.bgl".
                var matches = Directory.Exists(dir)
                    ? Directory.GetFiles(dir).Where(IsBgl).Where(f => file.Match == "SingleBglInFolder" || string.Equals(BasePath(f), expected, StringComparison.OrdinalIgnoreCase)).ToList()
                    : new List<string>();
                if (matches.Count == 0)
                {
                    // For these five ids under Scenery/evtevik/, also look for the file name
                    // directly in that folder and in its modelib subfolder, under both names,
                    // keeping only files that exist.
                    var modelibs = new Dictionary<string, string> { { "animated", "modelib_People_anim" }, { "static", "modelib_People_static" }, { "boats", "modelib_boat_animation" }, { "interior", "modelib_Terminal_HighDetails" }, { "collisions", "modelib_Terminal_Collision" } };
                    string modelib;
                    if (modelibs.TryGetValue(file.Id, out modelib) && file.Path.StartsWith("Scenery/evtevik/", StringComparison.OrdinalIgnoreCase))
                        matches = new[] { Data.Safe(root, "Scenery/evtevik/" + Path.GetFileName(file.Path)), Data.Safe(root, "Scenery/evtevik/" + modelib + "/" + Path.GetFileName(file.Path)) }.SelectMany(text => new[] { text, text + ".off" }).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
                }
                // A missing optional file is recorded and, further down, takes away every group
                // that refers to it.
                if (matches.Count == 0 && file.OptionalModule)
                {
                    missing.Add(file.Id);
                    continue;
                }
                // Exactly one file must match; "a.bgl" and "a.bgl.off" together count as two and
                // throw.
                if (matches.Count != 1)
                    throw new Exception(matches.Count == 0
                        ? "A required airport component is missing. Select the complete airport folder."
                        : "An airport component has more than one matching file. Check the package before continuing.");
                var actual = matches[0];
                // Example: root "C:\P" and "C:\P\Scenery\a.bgl.off" give "Scenery/a.bgl",
                // relative, with forward slashes and without ".off".
                var activePath = BasePath(actual).Substring(root.Length + 1).Replace('\\', '/');
                Data.Safe(root, activePath);
                file.Path = activePath;
                file.Size = new FileInfo(actual).Length;
                // The path is now exact, so later lookups treat it as one file and no longer as
                // optional.
                file.Match = "File";
                file.OptionalModule = false;
            }
            // Prepare runs before hashing because each hash reads the file that
            // RuntimeCatalog.Actual returns for the path.
            RuntimeCatalog.Prepare(p, root, result.DetectedSimulator, missing);
            foreach (var file in p.Files.Where(f => !missing.Contains(f.Id)))
                file.Hash = Instancing.Hash(file.Path, RuntimeCatalog.Actual(root, file.Path));
            // Validate can add instancing and density groups, so it runs before groups are checked
            // for missing files.
            Release.Validate(p, root, result.DetectedSimulator);
            // A whole group becomes unavailable if any of its choices refers to a missing file.
            foreach (var group in p.Groups.Where(g => g.Choices.Any(c => c.Files.Any(missing.Contains))).ToList())
                result.UnavailableGroups.Add(group.Id);
            var inactiveChoices = new HashSet<string>(p.Groups.Where(g => result.UnavailableGroups.Contains(g.Id)).SelectMany(g => g.Choices).Select(c => c.Id));
            // Repeat until nothing changes, because each newly unavailable group can disable
            // groups that require its choices. Example: A is unavailable, B requires A and C
            // requires B, so it takes two passes.
            bool changed;
            do
            {
                changed = false;
                foreach (var group in p.Groups.Where(g => !result.UnavailableGroups.Contains(g.Id)).ToList())
                {
                    if (group.Choices.Any(c => c.Requires.Any(inactiveChoices.Contains)))
                    {
                        result.UnavailableGroups.Add(group.Id);
                        foreach (var choice in group.Choices)
                            inactiveChoices.Add(choice.Id);
                        changed = true;
                    }
                }
            } while (changed);
            // The files of unavailable groups are dropped along with the missing ones.
            var inactiveFiles = new HashSet<string>(p.Groups.Where(g => result.UnavailableGroups.Contains(g.Id)).SelectMany(g => g.Choices).SelectMany(c => c.Files));
            p.Groups.RemoveAll(g => result.UnavailableGroups.Contains(g.Id));
            p.Files.RemoveAll(f => missing.Contains(f.Id) || inactiveFiles.Contains(f.Id));
            // Excludes that point to removed choices are dropped so that the bound profile refers
            // to no ids that no longer exist.
            foreach (var choice in p.Groups.SelectMany(g => g.Choices))
                choice.Excludes.RemoveAll(inactiveChoices.Contains);
            foreach (var preset in p.Presets)
                foreach (var missingGroup in preset.Selections.Keys.Where(result.UnavailableGroups.Contains).ToList())
                    preset.Selections.Remove(missingGroup);
            p.Presets.RemoveAll(x => x.Selections.Count == 0);
            // Marking the copy Fixed lets RequireValid and Package.Read check the pruned profile
            // against the actual files; either one throws if they differ.
            p.BindingMode = "Fixed";
            Rules.RequireValid(p, true);
            Package.Read(p, root, true);
            return result;
        }

        private static bool IsBgl(string f) => f.EndsWith(".bgl", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".bgl.off", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Removes a trailing ".off" (four characters): "a.bgl.off" becomes "a.bgl".
        /// </summary>
        private static string BasePath(string f) => f.EndsWith(".off", StringComparison.OrdinalIgnoreCase) ? f.Substring(0, f.Length - 4) : f;

        /// <summary>
        /// Any exception discards that definition; zero or several successes throw.
        /// </summary>
        public static BoundProfile Detect(IEnumerable<Product> definitions, string root)
        {
            var matches = new List<BoundProfile>();
            foreach (var definition in definitions)
            {
                try
                {
                    var candidate = Bind(definition, root);
                    Package.Read(candidate.Product, candidate.Root, true);
                    matches.Add(candidate);
                }
                catch { }
            }
            if (matches.Count != 1)
                throw new Exception(matches.Count == 0
                    ? "No supported airport profile matches this folder."
                    : "More than one airport profile matches this folder. Use a specific release profile.");
            return matches[0];
        }
    }
}
