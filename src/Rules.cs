/*
 * Checks scenery product definitions and turns option selections into file on/off states. A
 * selection maps each group id to a choice id, and an empty string stands for the group's off
 * choice. SelectionErrors checks a selection against group membership and the requires/excludes
 * rules. Resolve turns a valid selection into a map from file id to enabled flag, and Signature
 * flattens that map into a string. Validate first checks structure and limits, then walks every
 * combination from Enumerate to prove that each valid one yields a distinct state and that every
 * choice is reachable. Presets are partial selections merged over the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evtevik {
    public static class Rules {
        public static bool PresetMatches(Dictionary<string, string> saved, Preset preset) {
            // A preset matches only when each of its pairs equals the saved value; extra saved
            // keys are ignored, and a null saved map or an empty preset never matches.
            return saved != null && preset.Selections.Count > 0 && preset.Selections.All(x => saved.ContainsKey(x.Key) && saved[x.Key] == x.Value);
        }

        /// <summary>
        /// Copies current and overwrites only the preset's keys, so groups the preset omits keep
        /// their values; e.g. current {a:"x", b:""} with preset {b:"y"} gives {a:"x", b:"y"}.
        /// </summary>
        public static Dictionary<string, string> PresetSelection(Product p, Dictionary<string, string> current, Preset preset) {
            var selection = new Dictionary<string, string>(current);
            foreach (var item in preset.Selections) {
                // A preset key absent from current throws before anything is returned.
                if (!selection.ContainsKey(item.Key)) throw new Exception("Preset refers to a removed section.");
                selection[item.Key] = item.Value;
            }
            var errors = SelectionErrors(p, selection);
            // The merged selection must pass the same checks as a manual one, or every message is
            // thrown joined by newlines.
            if (errors.Count > 0) throw new Exception(string.Join("\n", errors));
            return selection;
        }

        public static string ChoiceName(Product p, Group g, string id) {
            // An empty id is the group's off choice and shows NoneLabel; any other id goes through
            // Name, which falls back to the raw id.
            return id == "" ? g.NoneLabel : Name(p, id);
        }

        /// <summary>
        /// ToDictionary throws on repeated group ids, which Validate reports before it calls this.
        /// </summary>
        public static Dictionary<string, string> Defaults(Product p) { return p.Groups.ToDictionary(g => g.Id, g => g.Default); }

        public static List<string> SelectionErrors(Product p, Dictionary<string, string> selection) {
            var errors = new List<string>();
            // Built from all selected values across groups, so a requirement on a choice in a
            // later group is still seen.
            var enabledChoices = new HashSet<string>(selection.Values.Where(x => !string.IsNullOrEmpty(x)));
            // Catches missing or extra group keys; checking still continues per group so every
            // message is collected.
            if (selection.Count != p.Groups.Count || selection.Keys.Any(x => !p.Groups.Any(g => g.Id == x))) errors.Add("Selection does not match the product groups.");
            foreach (var g in p.Groups) {
                // A missing key, an empty id in a non-optional group, or an id outside the group's
                // choices gives one error and skips that group's dependency checks.
                string id; if (!selection.TryGetValue(g.Id, out id) || (string.IsNullOrEmpty(id) ? !g.Optional : !g.Choices.Any(candidate => candidate.Id == id))) { errors.Add("Choose a valid option for " + g.Name + "."); continue; }
                var c = g.Choices.FirstOrDefault(x => x.Id == id);
                // Only reached for an empty id in an optional group, which carries no requires or
                // excludes.
                if (c == null) continue;
                foreach (var required in c.Requires) if (!enabledChoices.Contains(required)) errors.Add(c.Name + " requires " + Name(p, required) + ".");
                foreach (var excluded in c.Excludes) if (enabledChoices.Contains(excluded)) errors.Add(c.Name + " cannot be used with " + Name(p, excluded) + ".");
            }
            return errors;
        }

        public static string Name(Product p, string id) {
            // Searches every group and takes the first match; an unknown id is returned unchanged.
            var x = p.Groups.SelectMany(g => g.Choices).FirstOrDefault(candidate => candidate.Id == id);
            return x == null ? id : x.Name;
        }

        public static Dictionary<string, bool> Resolve(Product p, Dictionary<string, string> selection) {
            var errors = SelectionErrors(p, selection);
            // Resolve refuses invalid selections by throwing all messages at once.
            if (errors.Count > 0) throw new Exception(string.Join("\n", errors));
            // Choice ids are unique across the product once Validate passes, so matching on
            // selection values picks exactly the selected choices.
            var enabled = new HashSet<string>(p.Groups.SelectMany(g => g.Choices).Where(c => selection.Values.Contains(c.Id)).SelectMany(c => c.Files));
            // Required files are always on; an optional file is on only if some selected choice
            // lists it.
            var result = p.Files.ToDictionary(f => f.Id, f => f.Required || enabled.Contains(f.Id));
            if (Instancing.Enabled(p)) {
                // Reads the "instancing" entry directly, so the selection must contain that key
                // whenever Instancing.Enabled is true; any other value leaves both flags false.
                result["@instancing"] = selection["instancing"] == "instancing-on";
                result["@instancingDefault"] = selection["instancing"] == "instancing-default";
            }
            // Density.Resolve receives the result map and the "density" choice.
            if (Density.Enabled(p)) Density.Resolve(result, selection["density"]);
            return result;
        }

        /// <summary>
        /// Depth-first over groups in list order, mutating current in place; start with index 0 and
        /// an empty map.
        /// </summary>
        public static IEnumerable<Dictionary<string, string>> Enumerate(Product p, int index, Dictionary<string, string> current) {
            // Each yield is a copy, so callers can keep results while current keeps changing.
            if (index == p.Groups.Count) { yield return new Dictionary<string, string>(current); yield break; }
            var g = p.Groups[index];
            var opts = g.Choices.Select(c => c.Id).ToList();
            // Optional groups try the off choice first; e.g. group A {x,y} and optional B {z}
            // yield {A:x,B:""}, {A:x,B:z}, {A:y,B:""}, {A:y,B:z}.
            if (g.Optional) opts.Insert(0, "");
            foreach (var id in opts) { current[g.Id] = id; foreach (var r in Enumerate(p, index + 1, current)) yield return r; }
        }

        /// <summary>
        /// One character per file in p.Files order, followed by the Instancing and Density parts
        /// when enabled, so equal strings mean equal states; state must hold every file id.
        /// </summary>
        public static string Signature(Product p, Dictionary<string, bool> state) { return string.Join("", p.Files.Select(f => state[f.Id] ? "1" : "0")) + (Instancing.Enabled(p) ? Instancing.Signature(state) : "") + (Density.Enabled(p) ? Density.Signature(state) : ""); }

        public static List<string> Validate(Product p, bool fingerprints) {
            var errors = new List<string>();
            // Early returns discard earlier messages and are used where later checks would
            // dereference missing data.
            if (p == null) return new List<string> { "Missing definition." };
            if (p.BindingMode != "Fixed" && p.BindingMode != "OnOpen") errors.Add("Unsupported file binding mode.");
            if (p.PackageId == null || p.PackageVersion == null || p.PackageId.Length > 160 || p.PackageVersion.Length > 80) errors.Add("Invalid package identity.");
            if (p.BindingMode == "OnOpen" && string.IsNullOrWhiteSpace(p.PackageId)) errors.Add("Mapped profiles require a package identifier.");
            if (p.BindingMode == "OnOpen" && !p.RenameOnly) errors.Add("Mapped profiles require rename-only mode.");
            if (p.Simulator == "MSFSBoth" && !p.RenameOnly) errors.Add("Universal profiles require filename switching.");
            if (p.SchemaVersion != 3) errors.Add("Unsupported schema version.");
            if (p.Simulator != "MSFS2020" && p.Simulator != "MSFS2024" && p.Simulator != "MSFSBoth") errors.Add("Select MSFS 2020 or MSFS 2024.");
            if (string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 160) errors.Add("Product name must be 1-160 characters.");
            if (p.Files == null || p.Groups == null || p.Anchors == null) return new List<string> { "Missing files, groups or anchors." };
            if (p.Description == null || p.VerificationNotes == null || p.Description.Length > 10000 || p.VerificationNotes.Length > 10000) errors.Add("Description/evidence is missing or too long.");
            foreach (var anchor in p.Anchors) {
                try { Data.Normalize(anchor.Key); if (!ValidHash(anchor.Value)) errors.Add("Invalid anchor fingerprint."); } catch (Exception e) { errors.Add(e.Message); }
            }
            if (p.Files.Count == 0) errors.Add("Add at least one managed BGL file.");
            if (p.Files.Count > 2000 || p.Groups.Count > 100) return new List<string> { "Definition exceeds the safety limit (2,000 files / 100 groups)." };
            var ids = new HashSet<string>(); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in p.Files) {
                if (f == null) return new List<string> { "Null file definition." };
                if (string.IsNullOrEmpty(f.Id) || !ids.Add(f.Id)) errors.Add("Duplicate or missing file ID.");
                // Each file claims its path and that path with ".off" appended,
                // case-insensitively, so a repeated path is reported as overlapping; if
                // Data.Normalize throws, its message is recorded and the other path checks for
                // that file are skipped.
                try { Data.Normalize(f.Path); if (!f.Path.EndsWith(".bgl", StringComparison.OrdinalIgnoreCase)) errors.Add("Only BGL files can be managed: " + f.Path); if (!paths.Add(f.Path) || !paths.Add(f.Path + ".off")) errors.Add("File paths overlap: " + f.Path); } catch (Exception e) { errors.Add(e.Message); }
                if (f.Match != "File" && f.Match != "SingleBglInFolder") errors.Add("Unsupported file mapping.");
                if (f.Required && f.OptionalModule) errors.Add("Required shared files cannot be optional modules.");
                // Fingerprints are demanded only when the caller asks for them and the binding
                // mode is Fixed.
                if (fingerprints && p.BindingMode == "Fixed" && (!ValidHash(f.Hash) || f.Size < 1)) errors.Add("Capture the reference fingerprint: " + f.Path);
            }
            if (fingerprints && p.BindingMode == "Fixed" && !p.RenameOnly && !ValidHash(p.ManifestHash)) errors.Add("Capture a reference package.");
            // The pattern also accepts an empty code; otherwise exactly four uppercase letters or
            // digits.
            if (p.Icao == null || !System.Text.RegularExpressions.Regex.IsMatch(p.Icao, "^([A-Z0-9]{4})?$")) errors.Add("ICAO must contain four letters or digits.");
            var choiceIds = new HashSet<string>(); var groupIds = new HashSet<string>();
            foreach (var g in p.Groups) {
                if (g == null || g.Choices == null) return new List<string> { "Missing group data." };
                if (g.Section == null || g.Section.Length > 160) errors.Add("Invalid section heading.");
                if (string.IsNullOrEmpty(g.Id) || !groupIds.Add(g.Id)) errors.Add("Duplicate or missing group ID.");
                if (string.IsNullOrWhiteSpace(g.Name) || g.Name.Length > 160 || g.Description == null || g.Description.Length > 10000 || g.Choices.Count == 0 || g.Choices.Count > 2000) errors.Add("Each group needs a name and 1-2,000 options; text lengths are limited.");
                foreach (var c in g.Choices) {
                    if (c == null || c.Files == null || c.Requires == null || c.Excludes == null) return new List<string> { "Missing option data." };
                    if (string.IsNullOrEmpty(c.Id) || !choiceIds.Add(c.Id)) errors.Add("Duplicate or missing option ID.");
                    if (string.IsNullOrWhiteSpace(c.Name)) errors.Add("An option needs a name.");
                    if (c.Warning == null || c.Warning.Length > 10000) errors.Add("Warning text is missing or too long.");
                }
            }
            var assigned = new Dictionary<string, string>();
            foreach (var g in p.Groups) foreach (var c in g.Choices) {
                // Several choices in one group may list the same file, but a second group listing
                // it is an error; the first group to list it keeps ownership.
                foreach (var fileId in c.Files) { if (!ids.Contains(fileId)) errors.Add(c.Name + ": unknown file."); else if (p.Files.First(f => f.Id == fileId).Required) errors.Add(c.Name + ": required files must not be assigned to choices."); string owner; if (assigned.TryGetValue(fileId, out owner) && owner != g.Id) errors.Add("A file is controlled by more than one group: " + fileId); else assigned[fileId] = g.Id; }
                // choiceIds holds every option in the product, so cross-group references are
                // allowed, but self-references are not.
                foreach (var id in c.Requires.Concat(c.Excludes)) if (!choiceIds.Contains(id) || id == c.Id) errors.Add(c.Name + ": invalid dependency or exclusion.");
            }
            // Every optional file must be switchable by at least one option.
            foreach (var f in p.Files) if (!f.Required && !assigned.ContainsKey(f.Id)) errors.Add("Assign this optional file to an option: " + f.Path);
            if (p.PresetsDescription == null || p.PresetsDescription.Length > 2000) errors.Add("Presets description must be at most 2000 characters.");
            if (p.BackgroundOpacity < 4 || p.BackgroundOpacity > 24) errors.Add("Photo visibility must be 4 to 24 percent.");
            // An empty string means no photo. Otherwise the text is limited to 819,200 characters
            // and the decoded bytes to 614,400, starting with 255, 216 (the JPEG start marker);
            // bad Base64 lands in the same message.
            try { if (p.BackgroundJpeg == null || p.BackgroundJpeg.Length > 819200) throw new Exception(); if (p.BackgroundJpeg != "") { var b = Convert.FromBase64String(p.BackgroundJpeg); if (b.Length > 614400 || b.Length < 4 || b[0] != 255 || b[1] != 216) throw new Exception(); } } catch { errors.Add("Background photo must be a compressed JPEG of at most 600 KB."); }
            if (p.Presets == null || p.Presets.Count > 100) errors.Add("At most 100 presets are supported.");
            else {
                var presetIds = new HashSet<string>();
                foreach (var preset in p.Presets) {
                    if (preset == null || string.IsNullOrWhiteSpace(preset.Id) || !presetIds.Add(preset.Id) || string.IsNullOrWhiteSpace(preset.Name) || preset.Name.Length > 160 || preset.Description == null || preset.Description.Length > 10000 || preset.Selections == null || preset.Selections.Count == 0) { errors.Add("Each preset needs a unique ID, name and at least one setting."); continue; }
                    // An empty value is allowed only for an optional group.
                    foreach (var pair in preset.Selections) { var g = p.Groups.FirstOrDefault(x => x.Id == pair.Key); if (g == null || (pair.Value == "" ? !g.Optional : !g.Choices.Any(c => c.Id == pair.Value))) errors.Add(preset.Name + ": select an existing section and choice."); }
                }
            }
            foreach (var g in p.Groups) { if (string.IsNullOrWhiteSpace(g.NoneLabel) || g.NoneLabel.Length > 160) errors.Add("Enter a short name for the off choice."); }
            var combinationCount = 1L;
            // Multiplies option counts, adding one for each optional group; e.g. groups of 3, 3
            // and an optional 3 give 3*3*4 = 36. It stops at the first product over 100,000.
            foreach (var g in p.Groups) { combinationCount *= g.Choices.Count + (g.Optional ? 1 : 0); if (combinationCount > 100000) { errors.Add("More than 100,000 combinations. Split the project into smaller verified definitions; validation never skips combinations."); break; } }
            // The exhaustive search runs only on a definition with no earlier errors; Distinct
            // merges repeated messages.
            if (errors.Count > 0) return errors.Distinct().ToList();
            // Invalid defaults are reported but do not stop the search.
            errors.AddRange(SelectionErrors(p, Defaults(p)).Select(x => "Default: " + x));
            var states = new HashSet<string>(); var reached = new HashSet<string>(); var valid = 0;
            foreach (var selection in Enumerate(p, 0, new Dictionary<string, string>())) {
                if (SelectionErrors(p, selection).Count > 0) continue;
                valid++;
                // The first colliding signature ends the search, so choices not yet visited also
                // show up as unreachable below.
                if (!states.Add(Signature(p, Resolve(p, selection)))) { errors.Add("Two selections produce the same file state. Merge those choices so the current state can be detected reliably."); break; }
                // Only valid selections mark choices as reached.
                foreach (var id in selection.Values) reached.Add(id);
            }
            if (valid == 0) errors.Add("No valid configuration exists.");
            // A choice is unreachable when no valid combination contains it, such as one requiring
            // a choice that excludes it.
            foreach (var c in p.Groups.SelectMany(g => g.Choices)) if (!reached.Contains(c.Id)) errors.Add("Option cannot be reached: " + c.Name);
            return errors.Distinct().ToList();
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hexadecimal characters.
        /// </summary>
        private static bool ValidHash(string hash) { return hash != null && System.Text.RegularExpressions.Regex.IsMatch(hash, "^[a-f0-9]{64}$"); }
        /// <summary>
        /// Throws a single exception whose message joins all errors with newlines.
        /// </summary>
        public static void RequireValid(Product p, bool hashes) { var errors = Validate(p, hashes); if (errors.Count > 0) throw new Exception(string.Join("\n", errors)); }
    }
}
