/*
 * Builds and caches a runtime context for each airport root. The context holds reference copies of
 * the two placement BGLs, per-record density ranks, instancing flag offsets and model library
 * hashes. Prepare is the entry point: it sorts model GUIDs into static, animated and car sets,
 * then tries stored snapshots. Only if none matches the files on disk does it read the live BGLs,
 * restoring thinned legacy files from embedded density data where it can. Sections, Placements and
 * Models parse the binary layout, with every offset checked through Range and Int. Contexts live in
 * a per-root dictionary guarded by Gate and are exposed through a thread-static Current, so
 * Activate or Prepare must run on a thread before PreferredPercent, RememberPercent or
 * PreserveReference are used on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Reflection;

namespace Evtevik
{
    /// <summary>
    /// All state is static: Roots keeps every prepared context for the life of the process, while
    /// the active one is chosen per thread.
    /// </summary>
    public static class RuntimeCatalog
    {
        /// <summary>
        /// Serializes Prepare and the lookup in Activate, so Roots is never read while Prepare is
        /// replacing an entry.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys are full paths with trailing backslashes trimmed and compared case-insensitively,
        /// so "C:\Air\" and "c:\air" reach the same context.
        /// </summary>
        private static readonly Dictionary<string, RuntimeContext> Roots = new Dictionary<string, RuntimeContext>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each thread sees only the context it last activated or prepared; a new thread starts
        /// with null, and every public reader then does nothing or returns null.
        /// </summary>
        [ThreadStatic] private static RuntimeContext current;
        public static RuntimeContext Current { get { return current; } }
        /// <summary>
        /// Only looks up an already prepared context and never builds one; an unknown root sets
        /// current to null.
        /// </summary>
        public static void Activate(string root)
        {
            lock (Gate) current = Roots.TryGetValue(Path.GetFullPath(root).TrimEnd('\\'), out RuntimeContext c) ? c : null;
        }
        /// <summary>
        /// The folder name is a hash of the lowercased full path, so the same root spelled with
        /// different casing shares one cache folder.
        /// </summary>
        public static string CacheRoot(string root)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evtevik",
                "AirportConfigurator",
                "Catalogs",
                Data.HashBytes(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant())));
        }
        /// <summary>
        /// The current snapshot folder, kept inside the airport root; PreserveReference writes
        /// here.
        /// </summary>
        public static string PortableRoot(string root)
        {
            return Data.Safe(root, "SceneryConfigData/placements");
        }
        /// <summary>
        /// Older in-root snapshot location; Prepare only reads it as a fallback and nothing here
        /// writes to it.
        /// </summary>
        private static string LegacyPortableRoot(string root)
        {
            return Data.Safe(root, ".evtevik-configurator/placements");
        }
        /// <summary>
        /// Each reference BGL goes to its own file, opened with CreateNew so no existing file is
        /// overwritten, and flushed to disk. snapshot.json, which lists the file names and content
        /// hashes, is written last. If writing stops partway, the earlier snapshot.json still names
        /// only its own earlier files.
        /// </summary>
        private static void SaveSnapshot(RuntimeContext c, string folder)
        {
            Directory.CreateDirectory(folder);
            // The random prefix keeps the files of successive snapshots apart in the same folder.
            string prefix = Guid.NewGuid().ToString("N");
            RuntimeSnapshot state = new RuntimeSnapshot
            {
                Simulator = c.Simulator,
                Models = c.ModelHashes,
                References = new Dictionary<string, string>(),
                Hashes = new Dictionary<string, string>()
            };
            // Files are numbered in dictionary order, giving names such as "<prefix>-0.reference"
            // and "<prefix>-1.reference".
            int i = 0;
            foreach (KeyValuePair<string, byte[]> item in c.References)
            {
                string file = prefix + "-" + i++ + ".reference";
                using (FileStream stream = new FileStream(Data.Safe(folder, file), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(item.Value, 0, item.Value.Length); stream.Flush(true); }
                state.References[item.Key] = file;
                state.Hashes[item.Key] = Data.HashBytes(item.Value);
            }
            Data.Save(Data.Safe(folder, "snapshot.json"), Data.Json(state));
        }
        /// <summary>
        /// Returns null when the snapshot has another schema or simulator, lacks either map, or
        /// covers a different set of BGL paths. It throws when a listed file is oversized,
        /// unreadable or altered. Both callers treat either result as no usable snapshot.
        /// </summary>
        private static Dictionary<string, byte[]> ReadSnapshot(string folder, string simulator, IEnumerable<string> paths)
        {
            RuntimeSnapshot state = Data.Load<RuntimeSnapshot>(Data.Safe(folder, "snapshot.json"));
            // Both path lists are sorted before comparing, so order does not matter, but a missing
            // or extra path rejects the snapshot.
            if (state.Schema != 1 || state.Simulator != simulator || state.References == null || state.Hashes == null || !state.References.Keys.OrderBy(x => x).SequenceEqual(paths.OrderBy(x => x))) return null;
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
            foreach (KeyValuePair<string, string> pair in state.References)
            {
                string part = Data.Safe(folder, pair.Value);
                // 268435456 bytes is 256 MiB; the size is checked before the whole file is read
                // into memory.
                if (new FileInfo(part).Length > 268435456L) throw new Exception("Placement reference is too large.");
                byte[] bytes = File.ReadAllBytes(part);
                // A hash mismatch means the reference file was changed after it was recorded.
                if (Data.HashBytes(bytes) != state.Hashes[pair.Key]) throw new Exception("Placement reference changed.");
                result[pair.Key] = bytes;
            }
            return result;
        }
        /// <summary>
        /// Requires a context prepared for this root in this process. A new portable snapshot is
        /// written unless the existing one already holds byte-identical copies of every reference.
        /// The pin on snapshot.json is held around both the check and the write.
        /// </summary>
        public static void PreserveReference(string root)
        {
            Activate(root);
            RuntimeContext c = current;
            if (c == null) throw new Exception("Analyse the airport before changing its settings.");
            string folder = PortableRoot(root);
            Directory.CreateDirectory(folder);
            using (new DirectoryPins(root, new[] { "SceneryConfigData/placements/snapshot.json" }))
            {
                try
                {
                    Dictionary<string, byte[]> existing = ReadSnapshot(folder, c.Simulator, c.Paths);
                    // ReadSnapshot has already required its key set to equal c.Paths, so each
                    // stored copy is compared with the matching in-memory reference.
                    if (existing != null && existing.All(pair => pair.Value.SequenceEqual(c.References[pair.Key]))) return;
                }
                catch { }
                SaveSnapshot(c, folder);
            }
        }
        /// <summary>
        /// A remembered percent is returned only while the stored hash equals the hash of the given
        /// bytes, so a changed file loses its choice; with no active context the result is null.
        /// </summary>
        public static int? PreferredPercent(string rel, byte[] bytes)
        {
            RuntimeContext c = current; if (c == null) return null;
            lock (c.PercentMemo) return c.PercentMemo.TryGetValue(rel, out RuntimePercent p) && p.Hash == Data.HashBytes(bytes) ? p.Percent : (int?)null;
        }
        /// <summary>
        /// Updates the memo and rewrites the whole density-selection.json under the memo lock, so
        /// concurrent callers on one context take turns; Build reads this file back.
        /// </summary>
        public static void RememberPercent(string rel, byte[] bytes, int percent)
        {
            RuntimeContext c = current; if (c == null) return;
            lock (c.PercentMemo)
            {
                c.PercentMemo[rel] = new RuntimePercent { Hash = Data.HashBytes(bytes), Percent = percent };
                string folder = CacheRoot(c.Root);
                Directory.CreateDirectory(folder);
                Data.Save(Path.Combine(folder, "density-selection.json"), Data.Json(c.PercentMemo));
            }
        }
        /// <summary>
        /// A BGL exists either enabled at rel or disabled with an ".off" suffix. Exactly one must
        /// exist: both present or both absent throws.
        /// </summary>
        public static string Actual(string root, string rel)
        {
            string enabled = Data.Safe(root, rel), disabled = enabled + ".off";
            if (File.Exists(enabled) == File.Exists(disabled)) throw new Exception("Missing or ambiguous BGL: " + rel);
            return File.Exists(enabled) ? enabled : disabled;
        }
        /// <summary>
        /// Checks that [at, at+length) lies inside [0, size). It tests length &gt; size - at
        /// instead of adding, so large values cannot overflow. For example, at=10, length=5,
        /// size=12 fails because 5 &gt; 2.
        /// </summary>
        private static void Range(long at, long length, long size)
        {
            if (at < 0 || length < 0 || at > size || length > size - at) throw new Exception("The BGL contains an invalid record boundary.");
        }
        /// <summary>
        /// Reads a 32-bit unsigned value and rejects anything above int.MaxValue, so offsets and
        /// counts taken from the file are never negative; 0x80000000 throws.
        /// </summary>
        private static int Int(byte[] b, int at)
        {
            Range(at, 4, b.Length);
            uint value = BitConverter.ToUInt32(b, at);
            if (value > int.MaxValue) throw new Exception("BGL value is too large.");
            return (int)value;
        }
        /// <summary>
        /// The header gives the section table offset at byte 4 and the section count at byte 20.
        /// Each 20-byte entry holds the kind at +0, the subsection count at +8, the subsection
        /// table offset at +12 and the table byte size at +16. The subsection record size is total
        /// / subsections and must be 16 or 20; for example, total 40 over 2 subsections gives 20.
        /// </summary>
        public static List<BglSub> Sections(byte[] b)
        {
            if (b.Length < 56 || BitConverter.ToUInt32(b, 0) != 0x19920201) throw new Exception("This file is not a supported compiled BGL.");
            int table = Int(b, 4), count = Int(b, 20);
            if (table < 56 || count < 1 || count > 4096) throw new Exception("Invalid BGL section table.");
            Range(table, count * 20L, b.Length);
            List<BglSub> result = new List<BglSub>();
            for (int i = 0; i < count; i++)
            {
                int o = table + i * 20, kind = Int(b, o), subsections = Int(b, o + 8), data = Int(b, o + 12), total = Int(b, o + 16);
                if (subsections < 1 || subsections > 100000 || total % subsections != 0) throw new Exception("Invalid BGL subsection table.");
                Range(data, total, b.Length);
                int recordSize;
                switch (recordSize = total / subsections)
                {
                    case 16: case 20: break;
                    default: throw new Exception("Unsupported BGL subsection format (" + recordSize + ").");
                }
                for (int j = 0; j < subsections; j++)
                {
                    // In 16-byte records the count, offset and size triple starts at +4, and in
                    // 20-byte records at +8. Table is set so that count always sits at Table+4,
                    // offset at +8 and size at +12, which is the layout RecoverLegacy writes
                    // through.
                    int e = data + j * recordSize, r = recordSize == 16 ? e + 4 : e + 8;
                    var sub = new BglSub { Type = kind, Table = e + (recordSize == 20 ? 4 : 0), Count = Int(b, r), Offset = Int(b, r + 4), Size = Int(b, r + 8) };
                    Range(sub.Offset, sub.Size, b.Length);
                    result.Add(sub);
                }
            }
            // Capacity is the distance to the next higher payload start, or to the file end. With
            // payloads at 100 and 300 in a 500-byte file, both capacities are 200. A Size larger
            // than its capacity throws.
            foreach (var sub in result) { int next = result.Where(x => x.Offset > sub.Offset).Select(x => x.Offset).DefaultIfEmpty(b.Length).Min(); sub.Capacity = next - sub.Offset; if (sub.Size > sub.Capacity) throw new Exception("Overlapping BGL payloads."); }
            return result;
        }
        /// <summary>
        /// Walks s.Count variable-length records, each starting with a uint16 type and a uint16
        /// size. A size below 4 is rejected so the walk always advances. Type 11 records must be
        /// 64, 80 or 92 bytes long, and their GUID is the 16 bytes ending 4 bytes before the record
        /// end. For a 92-byte record at 1000, that means bytes 1072 to 1087.
        /// </summary>
        public static List<BglPlacement> Placements(byte[] b, BglSub s)
        {
            List<BglPlacement> result = new List<BglPlacement>();
            int o = s.Offset;
            for (int i = 0; i < s.Count; i++)
            {
                Range(o, 4, s.Offset + s.Size);
                int t = BitConverter.ToUInt16(b, o), n = BitConverter.ToUInt16(b, o + 2);
                if (n < 4) throw new Exception("Invalid placement size.");
                Range(o, n, s.Offset + s.Size);
                var p = new BglPlacement { Type = t, Offset = o, Size = n };
                if (t == 11)
                {
                    switch (n)
                    {
                        case 64: case 80: case 92: break;
                        default: throw new Exception("Unsupported LibraryObject record size " + n + ". This BGL needs a parser update.");
                    }
                    byte[] guid = new byte[16]; Buffer.BlockCopy(b, o + n - 20, guid, 0, 16); p.Guid = new Guid(guid).ToString();
                }
                result.Add(p); o += n;
            }
            // The records must fill Size exactly, with no bytes left over.
            if (o != s.Offset + s.Size) throw new Exception("BGL placement count does not match its payload.");
            return result;
        }
        /// <summary>
        /// Reads a model library by seeking, without loading the whole file, and scans only
        /// sections of kind 0x2B. Each subsection points to materialCount 24-byte entries: a
        /// 16-byte GUID, then a uint32 offset relative to the entry block, then a uint32 length.
        /// Each entry's record must be a RIFF, and its chunks are walked to find the ModelInfo
        /// name. The result maps GUID to name, with an empty name when none is found; a repeated
        /// GUID keeps the last name.
        /// </summary>
        private static Dictionary<string, string> Models(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader r = new BinaryReader(stream))
            {
                if (stream.Length < 56 || r.ReadUInt32() != 0x19920201) throw new Exception("Invalid model library: " + path);
                long table = r.ReadInt32(); stream.Position = 20;
                int count = r.ReadInt32(); Range(table, count * 20L, stream.Length);
                if (count < 1 || count > 4096) throw new Exception("Invalid model library sections.");
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < count; i++)
                {
                    stream.Position = table + i * 20; int kind = r.ReadInt32(); r.ReadInt32(); int subsections = r.ReadInt32(); long data = r.ReadInt32(), total = r.ReadInt32();
                    if (kind != 0x2B) continue;
                    if (subsections < 1 || total % subsections != 0) throw new Exception("Invalid model library table.");
                    int recordSize;
                    switch (recordSize = (int)(total / subsections))
                    {
                        case 16: case 20: break;
                        default: throw new Exception("Unsupported model library table.");
                    }
                    Range(data, total, stream.Length);
                    for (int j = 0; j < subsections; j++)
                    {
                        stream.Position = data + j * recordSize + (recordSize == 16 ? 4 : 8);
                        int materialCount = r.ReadInt32(); long at = r.ReadInt32(), length = r.ReadInt32();
                        Range(at, length, stream.Length); Range(at, materialCount * 24L, at + length);
                        if (materialCount < 0 || materialCount > 100000) throw new Exception("Invalid model count.");
                        for (int k = 0; k < materialCount; k++)
                        {
                            stream.Position = at + k * 24;
                            string guid = new Guid(r.ReadBytes(16)).ToString(); long relative = r.ReadUInt32(), recordLength = r.ReadUInt32(), record = at + relative;
                            long end = record + recordLength; Range(record, recordLength, at + length);
                            stream.Position = record; byte[] header = r.ReadBytes(12);
                            // The RIFF size field excludes the 8-byte header, so a record length
                            // of 1008 needs a field value of 1000.
                            if (header.Length != 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || BitConverter.ToUInt32(header, 4) + 8L != recordLength) throw new Exception("Invalid model record.");
                            string name = "";
                            for (long position = record + 12; position + 8 <= end;)
                            {
                                stream.Position = position; string chunk = Encoding.ASCII.GetString(r.ReadBytes(4)); uint size = r.ReadUInt32();
                                Range(position + 8, size, end);
                                if (chunk == "GXML")
                                {
                                    if (size > 4194304) throw new Exception("Model XML is too large.");
                                    // Trailing NULs and a leading byte-order mark are removed
                                    // before parsing.
                                    string xml = Encoding.UTF8.GetString(r.ReadBytes((int)size)).TrimEnd('\0').TrimStart('\uFEFF');
                                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                                    // Wrapping the text in <root> lets several top-level fragments
                                    // parse. DTDs are prohibited and no resolver is set, so no
                                    // external entity is loaded. The first ModelInfo element wins.
                                    using (XmlReader reader = XmlReader.Create(new StringReader("<root>" + xml + "</root>"), settings)) while (reader.Read()) if (reader.NodeType == XmlNodeType.Element && reader.Name == "ModelInfo") { name = reader.GetAttribute("name") ?? ""; break; }
                                }
                                // RIFF chunks are padded to an even length, so a chunk of size 7
                                // advances 8 + 7 + 1 = 16 bytes.
                                position += 8 + size + size % 2;
                            }
                            result[guid] = name;
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Loads the embedded density table, keyed by BGL relative path: density2020.json for
        /// MSFS2020 and density.json for any other simulator.
        /// </summary>
        private static Dictionary<string, DensityFile> Legacy(string simulator)
        {
            string file = simulator == "MSFS2020" ? "density2020.json" : "density.json";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
            using (StreamReader reader = new StreamReader(stream)) return Data.Read<Dictionary<string, DensityFile>>(reader.ReadToEnd());
        }
        /// <summary>
        /// Reverses the base64 and gzip encoding that Build applies to each subsection copy.
        /// </summary>
        private static byte[] Original(DensitySub s)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(s.Data)), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream()) { gzip.CopyTo(output); return output.ToArray(); }
        }
        /// <summary>
        /// Hashes a copy of the record. When mutable is set, bit 0x10 of byte 17 is cleared first,
        /// so the key is the same whether that flag is set or not; the source array is left
        /// unchanged.
        /// </summary>
        private static string RecordKey(byte[] b, int off, int size, bool mutable)
        {
            byte[] copy = new byte[size]; Buffer.BlockCopy(b, off, copy, 0, size); if (mutable) copy[17] &= unchecked((byte)~0x10); return Data.HashBytes(copy);
        }
        /// <summary>
        /// Tries to rebuild full placements from a BGL that an earlier density change thinned, as
        /// described by the embedded table. The file length must match the table. The percent is
        /// inferred from the current record count, and every kept record is checked against the
        /// original in order. The table fields and zero padding are checked too, and only then are
        /// the original subsection bytes, count and size written back. Any mismatch or exception
        /// returns null.
        /// </summary>
        private static byte[] RecoverLegacy(string rel, byte[] b, string simulator)
        {
            DensityFile f;
            if (!Legacy(simulator).TryGetValue(rel, out f) || f.Size != b.Length) return null;
            try
            {
                int records = f.Subsections.Sum(s => Int(b, s.TableOffset + 4));
                // Example: subsection counts totalling 100, with Static 40 and Animated 20, give
                // at p=50 a total of 100-40-20+(2050/100)+(1050/100) = 60. The first p from 0 to
                // 100 that fits is used; if none fits, First throws and null is returned.
                int n = Enumerable.Range(0, 101).First(p => records == f.Subsections.Sum(s => s.Count) - f.Static - f.Animated + (f.Static * p + 50) / 100 + (f.Animated * p + 50) / 100);
                byte[] output = (byte[])b.Clone();
                foreach (DensitySub d in f.Subsections)
                {
                    byte[] old = Original(d); int p = d.Offset; int count = 0;
                    foreach (DensityRecord r in d.Records)
                    {
                        // A ranked record at or above the threshold was dropped at percent n, and
                        // records with rank -1 are always kept. With Static 40 and n 50, static
                        // ranks 0 to 19 remain.
                        if (r.Rank >= 0 && r.Rank >= ((r.Kind == "static" ? f.Static : f.Animated) * n + 50) / 100) continue;
                        // For MSFS2024 type-11 records, the instancing flag bit is ignored in the
                        // comparison.
                        bool mutable = simulator == "MSFS2024" && BitConverter.ToUInt16(old, r.Offset) == 11;
                        if (RecordKey(b, p, r.Size, mutable) != RecordKey(old, r.Offset, r.Size, mutable)) return null;
                        p += r.Size; count++;
                    }
                    if (Int(b, d.TableOffset + 4) != count || Int(b, d.TableOffset + 8) != d.Offset || Int(b, d.TableOffset + 12) != p - d.Offset) return null;
                    // The space after the kept records must be all zeros.
                    for (int i = p; i < d.Offset + d.Size; i++) if (b[i] != 0) return null;
                    Buffer.BlockCopy(old, 0, output, d.Offset, d.Size);
                    // The offset at +8 was already checked, so only the count at +4 and the size
                    // at +12 are restored.
                    Buffer.BlockCopy(BitConverter.GetBytes(d.Count), 0, output, d.TableOffset + 4, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(d.Size), 0, output, d.TableOffset + 12, 4);
                }
                return output;
            }
            catch { return null; }
        }

        /// <summary>
        /// Works on a clone of each reference BGL. For MSFS2024, library objects must be 92 bytes;
        /// their original flag bits are recorded, then cleared in the clone, so the hashes do not
        /// depend on the flag. Each library object is classed as static, animated or neither. Each
        /// placement subsection is stored gzip- and base64-encoded with per-record entries, and
        /// ranks are assigned. Density and Instancing are then filled, keyed by relative path.
        /// </summary>
        private static RuntimeContext Build(
            string root,
            string simulator,
            Dictionary<string, byte[]> references,
            Dictionary<string, string> modelHashes,
            HashSet<string> statics,
            HashSet<string> animated,
            HashSet<string> cars)
        {
            var context = new RuntimeContext { Root = root, Simulator = simulator, ModelHashes = modelHashes, References = references };
            string cacheRoot = CacheRoot(root);
            string selectionFile = Path.Combine(cacheRoot, "density-selection.json");
            if (File.Exists(selectionFile))
                try { context.PercentMemo = Data.Load<Dictionary<string, RuntimePercent>>(selectionFile); } catch { }
            Dictionary<string, DensityFile> exact = Legacy(simulator);
            foreach (var pair in references)
            {
                var bytes = (byte[])pair.Value.Clone();
                var entries = new List<BglPlacement>();
                var placementSections = Sections(bytes).Where(s => s.Type == 0x25).ToList();
                if (placementSections.Count == 0)
                    throw new Exception("No placement section found in " + pair.Key);
                foreach (var sub in placementSections)
                    entries.AddRange(Placements(bytes, sub));
                bool instancing = simulator == "MSFS2024";
                if (instancing && entries.Any(x => x.Guid != null && x.Size != 92)) throw new Exception("Unsupported MSFS 2024 LibraryObject layout.");
                // Taken before the flags are cleared, so the objects that were originally on are
                // preserved as DefaultOnOffsets.
                int[] legacyEntryFlagOffsets = entries.Where(x => x.Guid != null && (bytes[x.Offset + 17] & 0x10) != 0).Select(x => x.Offset + 17).ToArray();
                if (instancing)
                {
                    foreach (var e in entries.Where(x => x.Guid != null))
                        bytes[e.Offset + 17] &= unchecked((byte)~0x10);
                }
                var density = new DensityFile { Size = bytes.Length, Subsections = new List<DensitySub>() };
                // Persons are library objects whose GUID is static or a car, and for MSFS2024 they
                // must also pass Instancing.HasLevelAxes; their flag offsets become EnableOffsets.
                var persons = entries.Where(x => x.Guid != null && (statics.Contains(x.Guid) || cars.Contains(x.Guid)) && (!instancing || Instancing.HasLevelAxes(bytes, x.Offset, x.Size))).ToList();
                int[] entryFlagOffsets = entries.Where(x => x.Guid != null).Select(x => x.Offset + 17).ToArray();
                var normal = new List<BglPlacement>();
                foreach (BglSub subsection in placementSections)
                {
                    var records = new List<DensityRecord>();
                    foreach (var entry in entries.Where(x => x.Offset >= subsection.Offset && x.Offset < subsection.Offset + subsection.Size))
                    {
                        // A GUID found in both sets counts as static, because statics is checked
                        // first.
                        entry.Kind = entry.Guid == null ? "" : statics.Contains(entry.Guid) ? "static" : animated.Contains(entry.Guid) ? "animated" : "";
                        entry.Key = RecordKey(bytes, entry.Offset, entry.Size, instancing && entry.Guid != null);
                        entry.Record = new DensityRecord { Offset = entry.Offset - subsection.Offset, Size = entry.Size, Kind = entry.Kind, Rank = -1, Instancing = instancing && entry.Guid != null };
                        records.Add(entry.Record);
                        if (entry.Kind != "") normal.Add(entry);
                    }
                    byte[] original = bytes.Skip(subsection.Offset).Take(subsection.Size).ToArray();
                    string encoded;
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        using (GZipStream gzip = new GZipStream(buffer, CompressionMode.Compress, true)) gzip.Write(original, 0, original.Length);
                        encoded = Convert.ToBase64String(buffer.ToArray());
                    }
                    density.Subsections.Add(new DensitySub { TableOffset = subsection.Table, Offset = subsection.Offset, Size = subsection.Size, Count = subsection.Count, Data = encoded, Original = original, Records = records });
                }
                // Maps each record key to the queue of ranks it had in the embedded table, so
                // identical duplicate records get their old ranks in the original order.
                var retained = new Dictionary<string, Queue<int>>();
                if (exact.TryGetValue(pair.Key, out DensityFile legacy))
                    foreach (DensitySub legacySub in legacy.Subsections)
                    {
                        byte[] legacyBytes = Original(legacySub);
                        foreach (DensityRecord record in legacySub.Records.Where(x => x.Rank >= 0))
                        {
                            string key = RecordKey(legacyBytes, record.Offset, record.Size, instancing && BitConverter.ToUInt16(legacyBytes, record.Offset) == 11);
                            if (!retained.TryGetValue(key, out Queue<int> queue)) queue = retained[key] = new Queue<int>();
                            queue.Enqueue(record.Rank);
                        }
                    }
                foreach (string kind in new[] { "static", "animated" })
                {
                    var part = normal.Where(x => x.Kind == kind).ToList(); var ranks = new List<int>(); bool complete = true;
                    foreach (BglPlacement entry in part)
                    {
                        Queue<int> queue;
                        if (!retained.TryGetValue(entry.Key, out queue) || queue.Count == 0) { complete = false; break; }
                        entry.Record.Rank = queue.Dequeue(); ranks.Add(entry.Record.Rank);
                    }
                    // Old ranks are reused only if every entry of this kind received one and
                    // together they form exactly 0 to count-1. Otherwise ranks are recomputed by
                    // key and then offset. Example: keys "b", "a", "a" at offsets 40, 10 and 30
                    // give a@10 rank 0, a@30 rank 1 and b@40 rank 2.
                    if (!complete || !ranks.OrderBy(x => x).SequenceEqual(Enumerable.Range(0, part.Count)))
                    {
                        int index = 0;
                        foreach (var entry in part.OrderBy(x => x.Key, StringComparer.Ordinal).ThenBy(x => x.Offset)) entry.Record.Rank = index++;
                    }
                }
                density.Static = normal.Count(x => x.Kind == "static"); density.Animated = normal.Count(x => x.Kind == "animated");
                // The stored hash is of the flag-cleared clone, which Matches later compares with
                // Instancing.Hash of the file on disk.
                density.Hash = Data.HashBytes(bytes); context.Density[pair.Key] = density;
                context.Instancing[pair.Key] = new InstancingFile
                {
                    Size = bytes.Length,
                    Hash = density.Hash,
                    Offsets = entryFlagOffsets,
                    EnableOffsets = persons.Select(x => x.Offset + 17).ToArray(),
                    DefaultOnOffsets = legacyEntryFlagOffsets,
                    StaticCount = persons.Count(x => statics.Contains(x.Guid)),
                    CarCount = persons.Count(x => cars.Contains(x.Guid)),
                    OtherCount = entryFlagOffsets.Length - persons.Count,
                    FileTimeUtc = File.GetLastWriteTimeUtc(Actual(root, pair.Key)).ToFileTimeUtc()
                };
            }
            return context;
        }
        /// <summary>
        /// Leaves current pointing at c on a match and at null otherwise. It compares
        /// Instancing.Hash of each file on disk with the stored density hash, and any exception
        /// counts as no match.
        /// </summary>
        private static bool Matches(RuntimeContext c)
        {
            current = c;
            try { foreach (string rel in c.Paths) if (Instancing.Hash(rel, Actual(c.Root, rel)) != c.Density[rel].Hash) { current = null; return false; } return true; }
            catch { current = null; return false; }
        }
        /// <summary>
        /// Runs entirely under Gate. The cached context is reused if its simulator, BGL paths,
        /// model hashes and on-disk hashes all agree. Otherwise models are classified and snapshots
        /// tried, and the first that builds a matching context wins. Failing that, the live BGLs
        /// are read, checked and possibly restored from legacy data, then built, verified and saved
        /// to the local cache.
        /// </summary>
        public static void Prepare(Product p, string root, string simulator, HashSet<string> missing)
        {
            lock (Gate)
            {
                root = Path.GetFullPath(root).TrimEnd('\\');
                // Cleared first, so a failure leaves no context active on this thread.
                current = null;
                var files = p.Files.Where(f => !missing.Contains(f.Id)).ToList();
                var bgls = files.Where(f => f.Id == "v1" || f.Id == "v2").ToList();
                // Files with Id v1 or v2 are the placement BGLs, and both must remain after the
                // missing ones are removed.
                if (bgls.Count != 2) throw new Exception("Both LIPZ runway variants are required.");
                // Every other file is hashed, so a later change to a library forces a fresh
                // analysis.
                var modelHashes = files.Where(f => f.Id != "v1" && f.Id != "v2").ToDictionary(f => f.Path, f => Data.Hash(Actual(root, f.Path)));
                RuntimeContext cached;
                if (Roots.TryGetValue(root, out cached) && cached.Simulator == simulator
                    && cached.Paths.SequenceEqual(bgls.Select(f => f.Path).OrderBy(x => x), StringComparer.Ordinal)
                    && cached.ModelHashes.Count == modelHashes.Count
                    && cached.ModelHashes.All(x => modelHashes.ContainsKey(x.Key) && modelHashes[x.Key] == x.Value)
                    && Matches(cached))
                { current = cached; return; }

                var statics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var animated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagedFile file in files.Where(f => f.Id != "v1" && f.Id != "v2"))
                {
                    if (file.Id == "static" || file.Id == "animated" || file.Id == "models")
                    {
                        var models = Models(Actual(root, file.Path));
                        if (file.Id == "static") statics.UnionWith(models.Keys);
                        else if (file.Id == "animated") animated.UnionWith(models.Keys);
                        else foreach (var model in models) if (Regex.IsMatch(model.Value, @"^Car\d+(?:_|$)", RegexOptions.IgnoreCase)) cars.Add(model.Key);
                    }
                }
                // For MSFS2020 a GUID listed as both static and animated is kept as static only;
                // for other simulators such an overlap is an error.
                if (simulator == "MSFS2020") animated.ExceptWith(statics);
                else if (statics.Overlaps(animated)) throw new Exception("Static and animated people model GUIDs overlap.");
                // Cars never overlap the people sets.
                cars.ExceptWith(statics); cars.ExceptWith(animated);
                string cache = CacheRoot(root);
                // Snapshots are tried in this order: the in-root folder, the older in-root folder,
                // then the local cache. A failure in one is swallowed and the next is tried.
                foreach (string folder in new[] { PortableRoot(root), LegacyPortableRoot(root), cache })
                {
                    try
                    {
                        var references = ReadSnapshot(folder, simulator, bgls.Select(f => f.Path));
                        if (references != null)
                        {
                            var candidate = Build(root, simulator, references, modelHashes, statics, animated, cars);
                            if (Matches(candidate)) { Roots[root] = candidate; current = candidate; return; }
                        }
                    }
                    catch { current = null; }
                }
                // This check applies only when no stored snapshot matched the files on disk.
                if (Transaction.Pending(root))
                    throw new Exception("An interrupted change needs recovery with its matching placement reference before analysing a new build.");
                var runtimeBytes = new Dictionary<string, byte[]>();
                foreach (ManagedFile file in bgls)
                {
                    string part = Actual(root, file.Path);
                    if (new FileInfo(part).Length > 268435456L) throw new Exception("Placement BGL is too large.");
                    byte[] candidate = File.ReadAllBytes(part);
                    // Validate that current placements can safely seed a new per-airport setup.
                    foreach (var sub in Sections(candidate).Where(s => s.Type == 0x25)) Placements(candidate, sub);
                    // A recognized thinned legacy file is restored to full placements; otherwise
                    // the current bytes become the reference.
                    runtimeBytes[file.Path] = RecoverLegacy(file.Path, candidate, simulator) ?? candidate;
                }
                var built = Build(root, simulator, runtimeBytes, modelHashes, statics, animated, cars);
                if (!Matches(built)) throw new Exception("The current placement records could not be matched to the analysed BGL.");
                // A second hashing pass detects library edits made while the analysis ran.
                if (files.Where(f => f.Id != "v1" && f.Id != "v2").Any(f => Data.Hash(Actual(root, f.Path)) != modelHashes[f.Path]))
                    throw new Exception("A model library changed during BGL analysis. Please try again.");
                // The new snapshot goes only to the local cache; PreserveReference writes the
                // in-root copy.
                SaveSnapshot(built, cache);
                Roots[root] = built; current = built;
            }
        }
    }
}
