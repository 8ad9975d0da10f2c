/*
 * Holds the editable model of a scenery configuration: option groups with their choices, presets,
 * and a selection map keyed by group id. ConfigSession keeps Selected as the live map and Saved as
 * the last known on-disk map. Every edit builds a new dictionary and pushes the old one onto an
 * undo stack, so a replaced map is never mutated afterwards. Choose, SetDensity and ApplyPreset
 * all pass through the people rule, which forces people off while the interior is partial.
 * NormalSession builds its options from a Product and a Scan, while MarketplaceSession hard-codes
 * its options and converts to and from MarketplaceOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Evtevik {
    /// <summary>
    /// Per-package runtime data keyed by file path; the dictionaries compare keys
    /// case-insensitively, so paths that differ only in case share one entry.
    /// </summary>
    public sealed class RuntimeContext {
        public string Root;
        public Dictionary<string, DensityFile> Density = new Dictionary<string, DensityFile>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, InstancingFile> Instancing = new Dictionary<string, InstancingFile>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, RuntimePercent> PercentMemo = new Dictionary<string, RuntimePercent>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt on every read and sorted ordinally, so the order does not depend on dictionary
        /// insertion order.
        /// </summary>
        public string[] Paths { get { return Density.Keys.OrderBy(delegate(string x) { return x; }, StringComparer.Ordinal).ToArray(); } }
        public string Simulator;
        public Dictionary<string, string> ModelHashes;
        public Dictionary<string, byte[]> References;
    }
    public sealed class RuntimePercent {
        public string Hash;
        public int Percent;
    }
    public sealed class RuntimeSnapshot {
        public int Schema = 1;
        public string Simulator;
        public Dictionary<string, string> Models;
        public Dictionary<string, string> References;
        public Dictionary<string, string> Hashes;
    }
    /// <summary>
    /// Result of reading a package: Selection is the matching known configuration or null, and
    /// SuggestedSelection is the fallback NormalSession.Reload uses when Selection is null.
    /// </summary>
    public class Scan {
        public Dictionary<string, bool> State = new Dictionary<string, bool>();
        public Dictionary<string, string> Selection;
        public Dictionary<string, string> SuggestedSelection;
        public string Layout;
        public string Root;
    }
    /// <summary>
    /// An empty Id is the "none" choice that NormalSession adds for optional groups.
    /// </summary>
    public sealed class OptionChoice { public string Id = ""; public string Name = ""; public string Warning = ""; }
    public sealed class OptionModel {
        /// <summary>
        /// Available false makes Choose refuse the group and makes ApplyPreset and PresetMatches
        /// skip it.
        /// </summary>
        public string Id = ""; public string Name = ""; public string Description = ""; public bool Wide; public bool Available = true;
        public string UnavailableReason = "";
        public List<OptionChoice> Choices = new List<OptionChoice>();
    }
    public sealed class PresetModel { public string Id = ""; public string Name = ""; public string Description = ""; public Dictionary<string, string> Selections = new Dictionary<string, string>(); }
    public abstract class ConfigSession {
        public const string InteriorGroup = "interior";
        public const string InteriorPartial = "partial";
        public const string PeopleGroup = "people";
        public const string PeopleOff = "people-off";
        public const string DensityGroup = "density";
        public readonly List<OptionModel> Options = new List<OptionModel>();
        public readonly List<PresetModel> Presets = new List<PresetModel>();
        /// <summary>
        /// The key set fixes which groups a session has: Choose and SetDensity refuse any group not
        /// already present here.
        /// </summary>
        public Dictionary<string, string> Selected = new Dictionary<string, string>();
        /// <summary>
        /// Null means no known on-disk configuration, which makes Changed and the base HasChanges
        /// report everything as changed.
        /// </summary>
        public Dictionary<string, string> Saved;
        public string Message = "";
        public bool MessageIsWarning;
        /// <summary>
        /// Previous Selected maps; since each edit installs a fresh copy, the maps stored here stay
        /// as they were.
        /// </summary>
        private readonly Stack<Dictionary<string, string>> history = new Stack<Dictionary<string, string>>();
        public abstract string Kind { get; }
        public abstract string Simulator { get; }
        public abstract string Root { get; }
        /// <summary>
        /// Density is only a selection key, not an entry in Options, so its presence is checked on
        /// Selected.
        /// </summary>
        public virtual bool HasDensity { get { return Selected.ContainsKey(DensityGroup); } }
        public bool CanUndo { get { return history.Count > 0; } }
        public bool PartialInterior { get { string v; return Selected.TryGetValue(InteriorGroup, out v) && v == InteriorPartial; } }
        public bool HasPeopleRule { get { return Selected.ContainsKey(InteriorGroup) && Selected.ContainsKey(PeopleGroup); } }
        /// <summary>
        /// Parses the text after the 8-character "density-" prefix, so "density-35" gives 35; a
        /// missing key, another prefix or a non-number gives 50.
        /// </summary>
        public int Density { get { string v; int n; return Selected.TryGetValue(DensityGroup, out v) && v.StartsWith("density-", StringComparison.Ordinal) && int.TryParse(v.Substring(8), out n) ? n : 50; } }
        public OptionModel Option(string id) { return Options.FirstOrDefault(delegate(OptionModel o) { return o.Id == id; }); }
        /// <summary>
        /// Falls back to the raw id when the option is null or has no choice with that id.
        /// </summary>
        public static string ChoiceName(OptionModel o, string id) { OptionChoice c = o == null ? null : o.Choices.FirstOrDefault(delegate(OptionChoice x) { return x.Id == id; }); return c == null ? id : c.Name; }
        /// <summary>
        /// Works on a copy and leaves the input untouched; people is overwritten only when the
        /// interior is partial and a people key already exists.
        /// </summary>
        public static Dictionary<string, string> WithPeopleRule(Dictionary<string, string> s) { Dictionary<string, string> r = new Dictionary<string, string>(s); string interior; if (r.TryGetValue(InteriorGroup, out interior) && interior == InteriorPartial && r.ContainsKey(PeopleGroup)) r[PeopleGroup] = PeopleOff; return r; }
        /// <summary>
        /// Null input yields an empty list.
        /// </summary>
        public static List<string> PeopleRuleErrors(Dictionary<string, string> s) { List<string> e = new List<string>(); string interior, people; if (s != null && s.TryGetValue(InteriorGroup, out interior) && interior == InteriorPartial && s.TryGetValue(PeopleGroup, out people) && people != PeopleOff) e.Add("People must be off when the terminal interior is partial."); return e; }
        /// <summary>
        /// Returns false for an unknown group, an unavailable option or a refused people choice;
        /// returns true when the choice is applied or already selected.
        /// </summary>
        public bool Choose(string group, string choice) {
            if (!Selected.ContainsKey(group)) return false;
            OptionModel o = Option(group);
            if (o != null && !o.Available) return false;
            // Turning people on under a partial interior is refused with a warning rather than
            // changing the interior automatically.
            if (group == PeopleGroup && choice != PeopleOff && PartialInterior) { Message = "People need the full terminal interior. Choose Full interior first."; MessageIsWarning = true; return false; }
            // Re-selecting the current value pushes no history, so Undo never steps through empty
            // edits; the message is left as it was.
            if (Selected[group] == choice) return true;
            Dictionary<string, string> next = new Dictionary<string, string>(Selected); next[group] = choice;
            // switchedPeople is computed before the rule runs, so the notice appears only if
            // people were actually on: interior full, people static, choose partial gives
            // people-off plus the notice.
            bool switchedPeople = group == InteriorGroup && choice == InteriorPartial && next.ContainsKey(PeopleGroup) && next[PeopleGroup] != PeopleOff; next = WithPeopleRule(next); Push(next); if (switchedPeople) { Message = "Partial interior selected, so people are turned off."; MessageIsWarning = false; } else Message = "";
            return true;
        }
        public void SetDensity(int percent) {
            if (!Selected.ContainsKey(DensityGroup)) return;
            // Clamped to 0..100, so 140 becomes "density-100" and -5 becomes "density-0".
            percent = Math.Max(0, Math.Min(100, percent));
            string id = "density-" + percent;
            if (Selected[DensityGroup] == id) return;
            Dictionary<string, string> next = new Dictionary<string, string>(Selected); next[DensityGroup] = id;
            Push(next);
            Message = "";
        }
        /// <summary>
        /// Only groups already in the selection and available are overwritten; preset keys the
        /// session lacks are ignored.
        /// </summary>
        public void ApplyPreset(PresetModel preset) {
            Dictionary<string, string> next = new Dictionary<string, string>(Selected);
            foreach (KeyValuePair<string, string> kv in preset.Selections) {
                OptionModel o = Option(kv.Key);
                if (next.ContainsKey(kv.Key) && (o == null || o.Available)) next[kv.Key] = kv.Value;
            }
            next = WithPeopleRule(next);
            // History grows only when the preset changes something, but the message is set either
            // way.
            if (!Same(next, Selected)) Push(next);
            Message = preset.Name + " selected. Apply changes to save it.";
            MessageIsWarning = false;
        }
        /// <summary>
        /// Every preset key must be absent from s, equal to its value there, or belong to an
        /// unavailable option; an empty preset never matches, and a null map never matches.
        /// </summary>
        public bool PresetMatches(PresetModel preset, Dictionary<string, string> s) {
            return s != null && preset.Selections.Count > 0 && preset.Selections.All(delegate(KeyValuePair<string,string> x) { return !s.ContainsKey(x.Key) || s[x.Key] == x.Value || (Option(x.Key) != null && !Option(x.Key).Available); });
        }
        /// <summary>
        /// Does nothing when the history is empty.
        /// </summary>
        public void Undo() { if (history.Count > 0) { Selected = history.Pop(); Message = ""; } }
        /// <summary>
        /// Restores a copy of Saved and clears history, so discarded edits cannot be undone back;
        /// with Saved null the selection stays as it is.
        /// </summary>
        public void Discard() { if (Saved != null) Selected = new Dictionary<string, string>(Saved); history.Clear(); Message = ""; }
        public void ResetHistory() { history.Clear(); }
        private void Push(Dictionary<string, string> next) { history.Push(Selected); Selected = next; }
        public static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) { if (a == null || b == null) return a == b; return a.Count == b.Count && a.All(delegate(KeyValuePair<string,string> x) { string v; return b.TryGetValue(x.Key, out v) && v == x.Value; }); }
        /// <summary>
        /// A missing key reads as null, so a group present on only one side counts as changed.
        /// </summary>
        public bool Changed(string group) { if (Saved == null) return true; string a; Saved.TryGetValue(group, out a); string b; Selected.TryGetValue(group, out b); return a != b; }
        /// <summary>
        /// Density has no entry in Options in either session, so a density change is listed under
        /// People when people are not off; unavailable options are never listed.
        /// </summary>
        public List<string> ChangedNames() { List<string> r = new List<string>(); foreach (OptionModel o in Options) if ((Changed(o.Id) || (o.Id == PeopleGroup && HasDensity && Changed(DensityGroup) && Selected[PeopleGroup] != PeopleOff)) && o.Available) r.Add(o.Name); return r; }
        public virtual bool HasChanges { get { return Saved == null || !Same(Saved, Selected); } }
        public virtual List<string> Errors() { return PeopleRuleErrors(Selected); }
    }
    public sealed class NormalSession : ConfigSession {
        public readonly Product Product; public Scan Scan; private readonly string root; private readonly string simulator; public readonly HashSet<string> Unavailable; public bool RecoveryNeeded;
        public override string Kind { get { return "Community"; } }
        public override string Simulator { get { return simulator; } }
        public override string Root { get { return root; } }
        /// <summary>
        /// Build fills options and presets once; Reload sets the selection and history and can run
        /// again later with a new scan. A null unavailable set becomes empty.
        /// </summary>
        public NormalSession(Product bound, string packageRoot, string detectedSimulator, HashSet<string> unavailable, Scan scan, bool recoveryNeeded) { Product = bound; root = packageRoot; simulator = detectedSimulator; Unavailable = unavailable ?? new HashSet<string>(); Scan = scan; RecoveryNeeded = recoveryNeeded; Build(); Reload(scan); }
        private void Build() {
            // The density group never becomes an option; it is edited through SetDensity.
            foreach (Group g in Product.Groups.Where(delegate(Group g) { return g.Id != ConfigSession.DensityGroup; })) {
                OptionModel o = new OptionModel { Id = g.Id, Name = g.Name, Description = g.Description ?? "", Wide = g.Id == "runway", Available = !Unavailable.Contains(g.Id), UnavailableReason = Unavailable.Contains(g.Id) ? "Not available for this installation." : "" };
                // Optional groups get a leading choice with an empty id, labelled by the group's
                // NoneLabel.
                if (g.Optional) o.Choices.Add(new OptionChoice { Id = "", Name = g.NoneLabel });
                foreach (Choice ch in g.Choices) o.Choices.Add(new OptionChoice { Id = ch.Id, Name = ch.Name, Warning = ch.Warning ?? "" });
                Options.Add(o);
            }
            Presets.Add(new PresetModel { Id = "default", Name = "Default", Description = "The scenery as Evtevik ships it.", Selections = Rules.Defaults(Product) });
            // The preset with id "lowend" is always shown as "Performance"; selections are copied
            // so edits to the session cannot reach the product.
            foreach (Preset p in Product.Presets) Presets.Add(new PresetModel { Id = p.Id, Name = p.Id == "lowend" ? "Performance" : p.Name, Description = p.Description ?? "", Selections = new Dictionary<string, string>(p.Selections) });
        }
        public void Reload(Scan scan) {
            Scan = scan; ResetHistory();
            // Without a scan, Saved is null, so everything counts as changed and the selection
            // starts from product defaults.
            if (scan == null) { Saved = null; Selected = Rules.Defaults(Product); return; }
            Saved = scan.Selection == null ? null : new Dictionary<string, string>(scan.Selection);
            // Fallback order: the recognised selection, then the suggested one, then product
            // defaults.
            Selected = scan.Selection == null ? (scan.SuggestedSelection == null ? Rules.Defaults(Product) : new Dictionary<string, string>(scan.SuggestedSelection)) : new Dictionary<string, string>(scan.Selection);
            if (Saved == null) { Message = "The airport files do not match a known configuration. Choose your settings and apply them."; MessageIsWarning = true; }
        }
        public override bool HasChanges {
            // Two different selections may resolve to the same files, so signatures of the
            // resolved selection and the scanned state decide; any exception counts as changed.
            get { if (Scan == null || Saved == null) return true; if (Same(Saved, Selected)) return false; try { return Rules.Signature(Product, Rules.Resolve(Product, Selected)) != Rules.Signature(Product, Scan.State); } catch { return true; } }
        }
        /// <summary>
        /// Distinct drops any message produced by both checks.
        /// </summary>
        public override List<string> Errors() { List<string> e = Rules.SelectionErrors(Product, Selected); e.AddRange(ConfigSession.PeopleRuleErrors(Selected)); return e.Distinct().ToList(); }
        public bool CanApplyProduct { get { return Product.RenameOnly || Product.SimulatorVerified; } }
    }
    public sealed class MarketplaceSession : ConfigSession {
        /// <summary>
        /// Includes a density key, so HasDensity is true even though no density option exists.
        /// </summary>
        public static readonly Dictionary<string, string> Defaults = new Dictionary<string, string> { {"runway", "runway"}, {ConfigSession.PeopleGroup, "static"}, {ConfigSession.DensityGroup, "density-50"}, {"boats", "boats-on"}, {ConfigSession.InteriorGroup, "full"} };
        private readonly string root; public MarketplaceState State; public bool AnimationAvailable = true;
        public override string Kind { get { return "Marketplace"; } }
        public override string Simulator { get { return "MSFS2020"; } }
        public override string Root { get { return root; } }
        public bool UsingPackageDefault { get { return State == null; } }
        public MarketplaceSession(string installedRoot, MarketplaceState state, bool animationAvailable) {
            root = installedRoot; AnimationAvailable = animationAvailable;
            Options.Add(new OptionModel { Id = "runway", Name = "Runway operations", Description = "Select the active runway configuration.", Wide = true, Choices = { new OptionChoice { Id = "runway", Name = "Both RWY Ops (04R/22L, 04L/22R)" }, new OptionChoice { Id = "taxiway", Name = "Single RWY Ops (04R/22L)" } } });
            // Animated is always listed; only its warning text changes, and Errors rejects it when
            // animation is unavailable.
            Options.Add(new OptionModel { Id = ConfigSession.PeopleGroup, Name = "People", Description = "", Choices = { new OptionChoice { Id = ConfigSession.PeopleOff, Name = "Off" }, new OptionChoice { Id = "static", Name = "Static" }, new OptionChoice { Id = "animated", Name = "Animated", Warning = animationAvailable ? "Animated people may reduce performance." : "Animated people are not available for this installation." } } });
            Options.Add(new OptionModel { Id = "boats", Name = "Boat traffic", Description = "Enable or disable animated boats.", Choices = { new OptionChoice { Id = "boats-off", Name = "Off" }, new OptionChoice { Id = "boats-on", Name = "On" } } });
            Options.Add(new OptionModel { Id = ConfigSession.InteriorGroup, Name = "Terminal interior", Description = "Full detail or a lighter, partial interior.", Choices = { new OptionChoice { Id = ConfigSession.InteriorPartial, Name = "Partial" }, new OptionChoice { Id = "full", Name = "Full" } } });
            Presets.Add(new PresetModel { Id = "default", Name = "Default", Description = "The scenery as Evtevik ships it.", Selections = new Dictionary<string, string>(Defaults) });
            // Leaves runway and density untouched, so applying it keeps their current values.
            Presets.Add(new PresetModel { Id = "lowend", Name = "Performance", Description = "Disables people, boat traffic, and uses a partial terminal interior.", Selections = new Dictionary<string, string> { { ConfigSession.PeopleGroup, ConfigSession.PeopleOff }, { "boats", "boats-off" }, { ConfigSession.InteriorGroup, ConfigSession.InteriorPartial } } });
            Reload(state);
        }
        /// <summary>
        /// Saved is never null here, so HasChanges is a plain map comparison.
        /// </summary>
        public void Reload(MarketplaceState state) { State = state; ResetHistory(); Saved = state == null ? new Dictionary<string, string>(Defaults) : FromOptions(state.Options); Selected = new Dictionary<string, string>(Saved); }
        /// <summary>
        /// Runway 2 maps to "taxiway" and anything else to "runway"; people "off" becomes
        /// people-off and other strings pass through; density is clamped, so 120 gives
        /// "density-100"; Interior false gives partial.
        /// </summary>
        public static Dictionary<string, string> FromOptions(MarketplaceOptions o) { return new Dictionary<string, string> { {"runway", o.Runway == 2 ? "taxiway" : "runway"}, {ConfigSession.PeopleGroup, o.People == "off" ? ConfigSession.PeopleOff : o.People}, {ConfigSession.DensityGroup, "density-" + Math.Max(0, Math.Min(100, o.Density))}, {"boats", o.Boats ? "boats-on" : "boats-off"}, {ConfigSession.InteriorGroup, o.Interior ? "full" : ConfigSession.InteriorPartial} }; }
        /// <summary>
        /// Requires all five keys; density stays 50 when the prefix is missing, while a failed
        /// parse leaves 0 because TryParse sets its output to zero, so "density-abc" gives 0.
        /// </summary>
        public static MarketplaceOptions ToOptions(Dictionary<string, string> s) { string people=s[ConfigSession.PeopleGroup]; int density=50; if (s[ConfigSession.DensityGroup].StartsWith("density-",StringComparison.Ordinal)) int.TryParse(s[ConfigSession.DensityGroup].Substring(8), out density); return new MarketplaceOptions { Runway = s["runway"] == "taxiway" ? 2 : 1, People = people == ConfigSession.PeopleOff ? "off" : people, Density = density, Boats = s["boats"] == "boats-on", Interior = s[ConfigSession.InteriorGroup] == "full" }; }
        public override bool HasChanges { get { return !Same(Saved, Selected); } }
        /// <summary>
        /// True when the selection equals the built-in defaults exactly, key for key.
        /// </summary>
        public bool ChoosesDefault { get { return Same(Selected, Defaults); } }
        public override List<string> Errors() { List<string> e = ConfigSession.PeopleRuleErrors(Selected); if (Selected[ConfigSession.PeopleGroup] == "animated" && !AnimationAvailable) e.Add("Animated people are not available for this installation."); return e; }
    }
}
