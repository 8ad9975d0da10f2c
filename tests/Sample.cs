// Builds a small LIPZ package in a temp folder, laid out as definition.json expects, with
// placement BGLs and model libraries in the compiled formats that RuntimeCatalog reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Evtevik.Tests
{
    static class Sample
    {
        public const string V1 = "Scenery/evtevik/LIPZ_Version1.bgl", V2 = "Scenery/evtevik/LIPZ_Version2.bgl";
        public static readonly DateTime Time = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        // Static people, animated people, a car and a bench.
        public static readonly string S1 = "11111111-0000-0000-0000-000000000001", S2 = "11111111-0000-0000-0000-000000000002", S3 = "11111111-0000-0000-0000-000000000003",
            A1 = "22222222-0000-0000-0000-000000000001", A2 = "22222222-0000-0000-0000-000000000002", Car = "33333333-0000-0000-0000-000000000001", Bench = "44444444-0000-0000-0000-000000000001";

        public static string DefinitionText()
        {
            using (var s = typeof(Product).Assembly.GetManifestResourceStream("definition.json"))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        public static Product Definition() { return Data.Read<Product>(DefinitionText()); }

        public static string Temp()
        {
            var dir = Path.Combine(Path.GetTempPath(), "evtevik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static byte[] Header(int kind, byte[] table, byte[] payload)
        {
            // Header (56 bytes), one section entry, one 16-byte subsection entry, then the payload.
            var b = new byte[92 + payload.Length];
            Put(b, 0, 0x19920201); Put(b, 4, 56); Put(b, 20, 1);
            Put(b, 56, kind); Put(b, 64, 1); Put(b, 68, 76); Put(b, 72, 16);
            Buffer.BlockCopy(table, 0, b, 76, 16);
            Buffer.BlockCopy(payload, 0, b, 92, payload.Length);
            return b;
        }

        static void Put(byte[] b, int at, int value) { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, b, at, 4); }

        /// <summary>
        /// LibraryObject records (92 bytes with level axes for MSFS 2024, 64 for MSFS 2020), one
        /// other record, and flag bit 0x10 on S1 and the car as shipped.
        /// </summary>
        public static byte[] Placements(bool is2024, bool v2)
        {
            var guids = v2 ? new[] { S1, S2, A1, Car, Bench } : new[] { S1, S2, S3, A1, A2, Car, Bench };
            int n = is2024 ? 92 : 64;
            var records = new List<byte>();
            for (int i = 0; i < guids.Length; i++)
            {
                var r = new byte[n];
                r[0] = 11; r[2] = (byte)n;
                for (int k = 4; k < 16; k++) r[k] = (byte)(i * 16 + k + (v2 ? 7 : 0));
                if (guids[i] == S1 || guids[i] == Car) r[17] = 0x10;
                Buffer.BlockCopy(new Guid(guids[i]).ToByteArray(), 0, r, n - 20, 16);
                records.AddRange(r);
            }
            var other = new byte[16]; other[0] = 3; other[2] = 16; other[8] = (byte)(v2 ? 2 : 1);
            records.AddRange(other);
            var table = new byte[16];
            Put(table, 4, guids.Length + 1); Put(table, 8, 92); Put(table, 12, records.Count);
            return Header(0x25, table, records.ToArray());
        }

        /// <summary>A model library: one GUID entry per model, each a RIFF record with a ModelInfo name.</summary>
        public static byte[] Models(params string[] guidAndName)
        {
            int count = guidAndName.Length / 2;
            var entries = new byte[count * 24];
            var records = new List<byte>();
            for (int i = 0; i < count; i++)
            {
                var xml = Encoding.UTF8.GetBytes("<ModelInfo name=\"" + guidAndName[i * 2 + 1] + "\"/>" + (guidAndName[i * 2 + 1].Length % 2 == 0 ? "" : " "));
                var riff = new List<byte>(Encoding.ASCII.GetBytes("RIFF"));
                riff.AddRange(BitConverter.GetBytes(12 + xml.Length)); riff.AddRange(Encoding.ASCII.GetBytes("MDL9GXML"));
                riff.AddRange(BitConverter.GetBytes(xml.Length)); riff.AddRange(xml);
                Buffer.BlockCopy(new Guid(guidAndName[i * 2]).ToByteArray(), 0, entries, i * 24, 16);
                Put(entries, i * 24 + 16, entries.Length + records.Count); Put(entries, i * 24 + 20, riff.Count);
                records.AddRange(riff);
            }
            var table = new byte[16];
            Put(table, 4, count); Put(table, 8, 92); Put(table, 12, entries.Length + records.Count);
            return Header(0x2B, table, entries.Concat(records).ToArray());
        }

        /// <summary>
        /// The package as shipped: both runways' files, the second one and the animated people
        /// disabled with ".off", and layout.json listing the active files.
        /// </summary>
        public static string Package(string simulator, string parent = null)
        {
            string root = Path.Combine(parent ?? Temp(), "evtevik-airport-lipz-venice");
            bool is2024 = simulator == "MSFS2024";
            var files = new Dictionary<string, byte[]>
            {
                { V1, Placements(is2024, false) },
                { V2 + ".off", Placements(is2024, true) },
                { "Scenery/evtevik/modelib_People_static.bgl", Models(S1, "Person_Static_1", S2, "Person_Static_2", S3, "Person_Static_3") },
                { "Scenery/evtevik/modelib_People_anim.bgl.off", Models(A1, "Person_Walk_1", A2, "Person_Walk_2") },
                { "Scenery/evtevik/modelib.bgl", Models(Car, "Car01_Red", Bench, "Bench") },
                { "Scenery/evtevik/modelib_boat_animation.bgl", Models("55555555-0000-0000-0000-000000000001", "Boat") },
                { "Scenery/evtevik/modelib_Terminal_HighDetails.bgl", Models("66666666-0000-0000-0000-000000000001", "Terminal") },
            };
            var content = new List<Dictionary<string, object>>();
            foreach (var f in files)
            {
                string path = Path.Combine(root, f.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, f.Value);
                File.SetLastWriteTimeUtc(path, Time);
                if (!f.Key.EndsWith(".off")) content.Add(new Dictionary<string, object> { { "path", f.Key }, { "size", f.Value.Length }, { "date", Time.ToFileTimeUtc() } });
            }
            File.WriteAllText(Path.Combine(root, "layout.json"), Data.Json(new Dictionary<string, object> { { "content", content } }));
            File.WriteAllText(Path.Combine(root, "manifest.json"), Data.Json(new Dictionary<string, object> {
                { "creator", "Evtevik" }, { "title", "LIPZ Venice Marco Polo" }, { "content_type", "SCENERY" }, { "package_version", "1.2.0" },
                { "builder", simulator == "MSFS2024" ? "Microsoft Flight Simulator 2024" : "Microsoft Flight Simulator 2020" } }));
            return root;
        }

        /// <summary>
        /// Stores the placement BGLs as the package's reference snapshot, the way
        /// RuntimeCatalog.PreserveReference keeps them, and prepares the analysis from it.
        /// </summary>
        public static void Analyse(Product p, string root, string simulator)
        {
            string folder = RuntimeCatalog.PortableRoot(root);
            Directory.CreateDirectory(folder);
            var state = new RuntimeSnapshot { Simulator = simulator, Models = new Dictionary<string, string>(), References = new Dictionary<string, string>(), Hashes = new Dictionary<string, string>() };
            foreach (var rel in new[] { V1, V2 })
            {
                var bytes = File.ReadAllBytes(RuntimeCatalog.Actual(root, rel));
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(rel) + ".reference"), bytes);
                state.References[rel] = Path.GetFileName(rel) + ".reference";
                state.Hashes[rel] = Data.HashBytes(bytes);
            }
            File.WriteAllText(Path.Combine(folder, "snapshot.json"), Data.Json(state));
            RuntimeCatalog.Prepare(p, root, simulator, new HashSet<string>());
        }

        /// <summary>
        /// The definition fitted to the sample package as Profiles.Bind leaves it (Bind itself
        /// resolves the folder through kernel32): analysed, fingerprinted and fixed.
        /// </summary>
        public static Product Bound(string root, string simulator)
        {
            var p = Definition();
            Analyse(p, root, simulator);
            foreach (var f in p.Files)
            {
                string actual = RuntimeCatalog.Actual(root, f.Path);
                f.Size = new FileInfo(actual).Length;
                f.Hash = Instancing.Hash(f.Path, actual);
            }
            Release.Validate(p, root, simulator);
            p.BindingMode = "Fixed";
            return p;
        }
    }
}
