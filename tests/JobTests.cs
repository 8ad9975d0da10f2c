// One test a job, through the program's own classes; nothing here loads WPF or calls Native.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Evtevik.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartLoadsAndValidatesTheEmbeddedDefinition()
        {
            // As Customer.Main does before any mode.
            Product definition;
            using (var s = typeof(Customer).Assembly.GetManifestResourceStream("definition.json"))
            using (var r = new StreamReader(s)) definition = Data.Read<Product>(r.ReadToEnd());
            Rules.RequireValid(definition, true);
            Assert.Equal("LIPZ", definition.Icao);
            Assert.Equal(new[] { "runway", "people", "boats", "interior" }, definition.Groups.Select(g => g.Id));
        }

        [Fact]
        public void SelfCheckPassesOnTheEmbeddedCatalogs()
        {
            RuntimeCatalog.Activate(Sample.Temp());
            Release.CheckCatalog(); Instancing.CheckCatalog(); Density.CheckCatalog();
        }

        [Fact]
        public void CommunityPathsPutTheConfiguredFolderFirst()
        {
            string roaming = Sample.Temp(), local = Sample.Temp(), sim = Path.Combine(roaming, "Microsoft Flight Simulator");
            Directory.CreateDirectory(sim);
            File.WriteAllText(Path.Combine(sim, "UserCfg.opt"), "{Version\n}\nInstalledPackagesPath \"" + Path.Combine(roaming, "Packages") + "\"\n");
            var list = CommunityPaths.For("MSFS2020", roaming, local);
            Assert.Equal(Path.Combine(roaming, "Packages", "Community"), list[0].Path);
            Assert.False(list[0].NotUsed);
            Assert.True(list[1].NotUsed);
            Assert.Equal(Path.Combine(sim, "Packages", "Community"), list[1].Path);
            Assert.False(list[2].NotUsed);
            Assert.Equal(3, list.Count);
            Assert.Throws<Exception>(() => CommunityPaths.For("", roaming, local));
        }

        [Fact]
        public void LibraryScanTurnsFailuresIntoNotesAndDropsDuplicates()
        {
            string good = Sample.Temp(), bad = Sample.Temp(), gone = Path.Combine(good, "missing");
            var entry = new AirportEntry { Root = "/sim/Community/lipz", Icao = "LIPZ" };
            var scan = LibraryScan.Run(new List<Product>(), new[] { new SimFolder { Path = good }, new SimFolder { Path = bad }, new SimFolder { Path = gone }, new SimFolder { Path = good } },
                (c, path, sim) => { if (path == bad) throw new Exception("unreadable"); var d = new Discovery(); d.Airports.Add(entry); d.Notes.Add("note"); return d; });
            Assert.Single(scan.Found);
            Assert.Equal(new[] { gone }, scan.MissingFolders);
            Assert.Equal(new[] { "note", bad + ": unreadable", "note" }, scan.Notes);
        }

        [Fact]
        public void AirportListAndSettingsRoundTrip()
        {
            string dir = Sample.Temp();
            var store = new AirportStore(Path.Combine(dir, "airports.json"));
            store.Add(new[] { new AirportEntry { Root = "/sim/Community/lipz", Profile = "p", Icao = "LIPZ", Simulator = "MSFS2020" } });
            store.Add(new[] { new AirportEntry { Root = "/SIM/Community/LIPZ/", Profile = "p", Icao = "LIPZ", Simulator = "MSFS2024" }, new AirportEntry { Root = "/sim/Community/egll", Profile = "q", Icao = "EGLL", Name = "Heathrow", Simulator = "MSFS2024" } });
            Assert.Equal(new[] { "MSFS2024", "MSFS2024" }, store.Read().Airports.Select(a => a.Simulator));
            store.Remove("/sim/community/egll");
            Assert.Equal("LIPZ", store.Read().Airports.Single().Icao);

            var settings = new AppSettings(Path.Combine(dir, "settings.json"));
            settings.Save(new AppSettingsData { SetupDone = true, Theme = "dark", Order = new List<string> { "egll", "EGLL", "lipz" }, Folders = new List<SimFolder> { new SimFolder { Simulator = "MSFS2020", Path = "/sim/Community" }, new SimFolder { Simulator = "X", Path = "/x" } } });
            var read = settings.Read();
            Assert.True(read.SetupDone);
            Assert.Equal(new[] { "EGLL", "LIPZ" }, read.Order);
            Assert.Equal("/sim/Community", read.Folders.Single().Path);

            var entries = new[] { new AirportEntry { Root = "/a/lipz", Icao = "lipz", Name = "Venice", Simulator = "MSFS2024" }, new AirportEntry { Root = "/b/lipz", Icao = "LIPZ", Simulator = "MSFS2020" }, new AirportEntry { Root = "/c/egll", Icao = "EGLL", Name = "Heathrow", Simulator = "MSFS2020" } };
            var items = LibraryModel.Group(entries, r => r != "/c/egll", r => false, new[] { "EGLL" });
            Assert.Equal(new[] { "EGLL", "LIPZ" }, items.Select(a => a.Icao));
            Assert.True(items[0].AllMissing); Assert.False(items[0].IsNew); Assert.True(items[1].IsNew);
            Assert.Equal(new[] { "2020", "2024" }, items[1].Installs.Select(i => i.Year));
            Assert.Equal(new[] { "LIPZ", "EGLL" }, LibraryModel.Arrange(items, read.Order.Skip(1).ToList()).Select(a => a.Icao));
            Assert.Equal("EGLL", LibraryModel.Filter(items, " heath ").Single().Icao);
        }

        [Fact]
        public void SimulatorIsReadFromTheManifest()
        {
            Assert.Equal("MSFS2024", Profiles.SimulatorFromManifest(new Dictionary<string, object> { { "builder", "Microsoft Flight Simulator 2024 - 1.2" } }));
            Assert.Equal("MSFS2020", Profiles.SimulatorFromManifest(new Dictionary<string, object> { { "minimum_game_version", "1.39.12" } }));
            Assert.Equal("", Profiles.SimulatorFromManifest(new Dictionary<string, object> { { "minimum_game_version", "1.39.12" }, { "minimum_compatibility_version", "4" } }));
        }

        [Fact]
        public void BglAnalysisReadsPlacementsAndRefusesOtherFiles()
        {
            var bytes = Sample.Placements(true, false);
            var section = RuntimeCatalog.Sections(bytes).Single();
            Assert.Equal(0x25, section.Type);
            var placements = RuntimeCatalog.Placements(bytes, section);
            Assert.Equal(8, placements.Count);
            Assert.Equal(new Guid(Sample.S1).ToString(), placements[0].Guid);
            Assert.Null(placements[7].Guid);
            bytes[0] = 0;
            Assert.Equal("This file is not a supported compiled BGL.", Assert.Throws<Exception>(() => RuntimeCatalog.Sections(bytes)).Message);
        }

        [Fact]
        public void ReleaseAddsTheRunTimeGroupsForItsSimulator()
        {
            foreach (var sim in new[] { "MSFS2024", "MSFS2020" })
            {
                var root = Sample.Package(sim); var p = Sample.Definition();
                Sample.Analyse(p, root, sim);
                Release.Validate(p, root, sim);
                Assert.Equal(sim == "MSFS2024", Instancing.Enabled(p));
                Assert.True(Density.Enabled(p));
                Assert.Equal("density", p.Groups[2].Id);
                Assert.Equal("The simulator version could not be identified.", Assert.Throws<Exception>(() => Release.Validate(p, root, "")).Message);
            }
        }

        [Fact]
        public void SessionsEditOptionsUnderTheirRules()
        {
            var root = Sample.Package("MSFS2020");
            var p = Sample.Bound(root, "MSFS2020");
            var scan = Package.Read(p, root, false);
            var s = new NormalSession(p, root, "MSFS2020", null, scan, false);
            Assert.Equal("density-100", s.Saved["density"]);
            Assert.False(s.HasChanges);
            Assert.True(s.Choose("runway", "taxiway"));
            Assert.True(s.Choose("interior", "partial"));
            Assert.Equal("people-off", s.Selected["people"]);
            Assert.False(s.Choose("people", "static"));
            Assert.True(s.MessageIsWarning);
            s.SetDensity(140);
            Assert.Equal(100, s.Density);
            s.SetDensity(35);
            Assert.Equal(new[] { "Runway operations", "People", "Terminal interior" }, s.ChangedNames());
            s.Undo();
            Assert.Equal(100, s.Density);
            s.ApplyPreset(s.Presets.Single(x => x.Id == "default"));
            Assert.Equal("density-50", s.Selected["density"]);
            Assert.Empty(s.Errors());
            s.Discard();
            Assert.False(s.CanUndo);
            Assert.False(s.HasChanges);

            var m = new MarketplaceSession(root, new MarketplaceState { Options = new MarketplaceOptions { Runway = 2, People = "off", Density = 120, Boats = false, Interior = false } }, false);
            Assert.Equal("taxiway", m.Selected["runway"]);
            Assert.Equal("density-100", m.Selected["density"]);
            m.ApplyPreset(m.Presets[0]);
            Assert.True(m.ChoosesDefault);
            Assert.True(m.Choose("people", "animated"));
            Assert.Equal(new[] { "Animated people are not available for this installation." }, m.Errors());
            var o = MarketplaceSession.ToOptions(m.Selected);
            Assert.Equal(new object[] { 1, "animated", 50, true, true }, new object[] { o.Runway, o.People, o.Density, o.Boats, o.Interior });
        }

        [Fact]
        public void ApplyPlansRenamesLayoutDensityAndRendering()
        {
            var root = Sample.Package("MSFS2024");
            var p = Sample.Bound(root, "MSFS2024");
            var scan = Package.Read(p, root, true);
            Assert.Null(scan.Selection);
            // Capturing the unchanged package records the hashes that Read compares, in both modes;
            // a product that is not rename-only lists disabled files under their ".off" names.
            foreach (var renameOnly in new[] { true, false })
            {
                var captured = Sample.Bound(root, "MSFS2024");
                captured.RenameOnly = renameOnly; captured.Simulator = "MSFS2024";
                if (!renameOnly) File.WriteAllText(Path.Combine(root, "layout.json"), Data.Json(new Dictionary<string, object> { { "content",
                    Directory.GetFiles(root, "*.bgl*", SearchOption.AllDirectories).Select(f => new Dictionary<string, object> { { "path", f.Substring(root.Length + 1).Replace('\\', '/') }, { "size", new FileInfo(f).Length } }).ToList() } }));
                Package.Capture(captured, root);
                Assert.Equal(scan.State, Package.Read(captured, root, true).State);
            }
            File.WriteAllText(Path.Combine(root, "layout.json"), scan.Layout);
            var chosen = new Dictionary<string, string>(scan.SuggestedSelection) { ["runway"] = "taxiway" };
            var after = Rules.Resolve(p, chosen);
            Assert.False(after["v1"]); Assert.True(after["v2"]); Assert.True(after["@instancing"]);
            Assert.Equal("Disable Scenery/evtevik/LIPZ_Version1.bgl\nEnable  Scenery/evtevik/LIPZ_Version2.bgl", Package.Plan(p, scan.State, after));
            var paths = Package.Entries(Package.Layout(Package.NewLayout(p, scan, after))).Select(e => (string)e["path"]).ToList();
            Assert.Contains(Sample.V2, paths);
            Assert.DoesNotContain(Sample.V1, paths);

            // The embedded release catalogs describe the same two files.
            RuntimeCatalog.Activate(Sample.Temp());
            var full = File.ReadAllBytes(Path.Combine(root, Sample.V1));
            var half = Density.Build(Sample.V1, full, 50);
            Assert.Equal(50, Density.Percent(Sample.V1, half));
            // 2 of 3 static, 1 of 2 animated and the 3 other records stay.
            Assert.Equal(6, BitConverter.ToInt32(half, 76 + 4));
            Assert.Equal(full, Density.Build(Sample.V1, half, 100));
            Assert.Throws<Exception>(() => Density.Build(Sample.V1, full, 101));

            Assert.Equal(2, Instancing.State(root));
            foreach (var enabled in new[] { true, false })
            {
                foreach (var rel in new[] { Sample.V1, Sample.V2 })
                {
                    var path = RuntimeCatalog.Actual(root, rel); var bytes = File.ReadAllBytes(path);
                    Instancing.SetFlags(rel, bytes, enabled);
                    File.WriteAllBytes(path, bytes);
                }
                Assert.Equal(enabled ? 1 : 0, Instancing.State(root));
            }
        }

        [Fact]
        public void RecoveryJournalRoundTripsAndRefusesAChangedByte()
        {
            string path = Path.Combine(Sample.Temp(), "transaction.json");
            Data.SaveJournal(path, new Journal { ProductHash = "h", Root = "/sim/lipz", BeforeLayout = "{}", AfterLayout = "{}", Status = "pending", Before = new Dictionary<string, bool> { { "v1", true } }, After = new Dictionary<string, bool> { { "v1", false } } });
            var j = Data.LoadJournal(path);
            Assert.Equal("pending", j.Status);
            Assert.False(j.After["v1"]);
            var raw = Convert.FromBase64String(File.ReadAllText(path));
            raw[raw.Length / 2] ^= 1;
            File.WriteAllText(path, Convert.ToBase64String(raw));
            Assert.ThrowsAny<Exception>(() => Data.LoadJournal(path));
        }

        [Fact]
        public void CompanionPackageChecksItsInstallationAndData()
        {
            Assert.Equal("Invalid Marketplace settings.", Assert.Throws<Exception>(() => Marketplace2020.Build(new MarketplaceOptions { People = "many" })).Message);
            Assert.Equal("Missing built-in Marketplace data: market-v1.gz", Assert.Throws<Exception>(() => Marketplace2020.Build(new MarketplaceOptions())).Message);
            string sim = Sample.Temp(), root = Path.Combine(sim, "Official", "Steam", "zendeza-evtevik-airport-lipz-venice");
            Directory.CreateDirectory(root);
            Assert.Equal("MSFS 2020 Community folder not found.", Assert.Throws<Exception>(() => Marketplace2020.Community(root)).Message);
            Directory.CreateDirectory(Path.Combine(sim, "Community"));
            Assert.Equal(Path.Combine(sim, "Community"), Marketplace2020.Community(root));
            Assert.Null(Marketplace2020.Read(root));
            Assert.Throws<Exception>(() => Marketplace2020.Community(Path.Combine(sim, "Community", "x")));
        }
    }
}
