/*
 * Builds and manages a companion package in the simulator's Community folder that overrides one
 * scenery file of a recognised store-installed airport package. Apply checks the installation with
 * IsMarketplace and Community and validates any existing companion with CheckedExisting. It then
 * stages new content under a process-wide mutex: Build filters placement records out of an
 * embedded BGL, and WriteAnimation and WriteTextures add the animated-people payload. Finally it
 * swaps the staged folder into place, keeping a backup until the move succeeds. Reset and Read
 * reuse the same installation checks and the folder name held in Folder, and every file written is
 * verified by SHA-256 against embedded reference hashes.
 */
using Microsoft.Win32;
using SevenZip.Compression.LZMA;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace Evtevik
{
    /// <summary>
    /// Plain data record for a file entry; every field is public and has a default, so a new
    /// instance is usable without further setup.
    /// </summary>
    public class ManagedFile
    {
        public bool OptionalModule;
        public long Size;
        public bool Required;
        public string Match = "File";
        /// <summary>
        /// Each new instance gets a fresh random identifier in "N" format: 32 hex digits with no
        /// hyphens.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Path = "";
        public string Hash = "";
        public string Description = "";
    }

    /// <summary>
    /// User choices for the companion package; the defaults are runway layout 1, density 50, static
    /// people, and boats and interior both shown.
    /// </summary>
    public sealed class MarketplaceOptions
    {
        public int Runway = 1;
        public int Density = 50;
        public string People = "static";
        public bool Boats = true;
        public bool Interior = true;
    }

    /// <summary>
    /// Persisted as evtevik-marketplace-state.json inside the companion; CheckedExisting accepts
    /// only Schema 1 with non-null Options, and Textures stays null unless people are animated.
    /// </summary>
    public sealed class MarketplaceState
    {
        public int Schema = 1;
        public MarketplaceOptions Options;
        public string BglHash = "";
        public string AnimationHash = "";
        public Dictionary<string, string> Textures;
    }

    public static class Marketplace2020
    {
        /// <summary>
        /// Name of the companion folder created under Community; Apply, Reset, Read and
        /// HasCompanion all locate the package through it.
        /// </summary>
        public const string Folder = "zz-evtevik-lipz-marketplace-control";
        /// <summary>
        /// Expected lowercase hex SHA-256 of the decompressed embedded data for runway layout 1,
        /// compared in Build.
        /// </summary>
        const string Ref1 = "c0058fe86d9758b052d0f71392e58e93b254b21b6d45e617acb3b4221de86510";
        const string Ref2 = "90580199050d1adab4d77f4b8c0c2e081814de3629c3ed1905aea9f961b4f909";
        /// <summary>
        /// Expected SHA-256 of the animated-people file, checked both on the source payload and on
        /// the copy written into the companion.
        /// </summary>
        const string Anim = "4be192426da0dd8bf563492b2dad83f487009c911dce4fb564e4cf69c30cc728";

        /// <summary>
        /// Recognises a supported installation: the folder name, the creator, a title containing
        /// LIPZ, an exact package_version of 1.0.4 or 1.0.5, the simulator read from the manifest,
        /// and at least one .fsarchive file under Scenery must all match. Any exception, such as an
        /// unreadable manifest, yields false rather than propagating.
        /// </summary>
        public static bool IsMarketplace(string root)
        {
            try
            {
                var m = AirportCatalog.Manifest(root);
                string scenery = Path.Combine(root, "Scenery");
                return Path.GetFileName(root.TrimEnd('\\', '/')).Equals("zendeza-evtevik-airport-lipz-venice", StringComparison.OrdinalIgnoreCase)
                    && AirportCatalog.Value(m, "creator").Equals("Evtevik", StringComparison.OrdinalIgnoreCase)
                    && AirportCatalog.Value(m, "title").IndexOf("LIPZ", StringComparison.OrdinalIgnoreCase) >= 0
                    && new[] { "1.0.4", "1.0.5" }.Contains(AirportCatalog.Value(m, "package_version"))
                    && Profiles.SimulatorFromManifest(m) == "MSFS2020"
                    && Directory.Exists(scenery) && Directory.GetFiles(scenery, "*.fsarchive").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Derives the Community folder from the package path, which must sit at
        /// &lt;base&gt;\Official\OneStore|Steam\&lt;package&gt;. For example, X\Official\Steam\pkg
        /// gives the variable pkg X\Official\Steam and store X\Official, and the result is
        /// X\Community, which must already exist.
        /// </summary>
        public static string Community(string root)
        {
            string pkg = Directory.GetParent(Path.GetFullPath(root)).FullName;
            string store = Directory.GetParent(pkg).FullName;
            if (!Path.GetFileName(store).Equals("Official", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Select the installed MSFS 2020 Marketplace package in Official/OneStore or Official/Steam.");
            }
            string variant = Path.GetFileName(pkg);
            if (!new[] { "OneStore", "Steam" }.Contains(variant, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception("Unsupported simulator installation.");
            }
            string community = Path.Combine(Directory.GetParent(store).FullName, "Community");
            if (!Directory.Exists(community))
            {
                throw new Exception("MSFS 2020 Community folder not found.");
            }
            return community;
        }

        /// <summary>
        /// Returns a gzip-compressed manifest resource fully decompressed into memory, and throws
        /// if the resource is absent.
        /// </summary>
        static byte[] Resource(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new Exception("Missing built-in Marketplace data: " + name);
                }
                using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
                using (var memory = new MemoryStream())
                {
                    gzip.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns SHA-256 as 64 lowercase hex characters without separators, the same form as the
        /// reference constants and the stored state hashes.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 instead of loading it whole, which matters for the
        /// large animation file; the output format matches Hash.
        /// </summary>
        static string HashPath(string path)
        {
            using (var file = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Loads the GUID lists from an uncompressed JSON resource and indexes each category into a
        /// case-insensitive set; Build looks up the "people", "boat" and "interior" keys.
        /// </summary>
        static Dictionary<string, HashSet<string>> Guids()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("market-guids.json"))
            using (var reader = new StreamReader(stream))
            {
                return Data.Read<Dictionary<string, string[]>>(reader.ReadToEnd())
                    .ToDictionary(x => x.Key, x => new HashSet<string>(x.Value, StringComparer.OrdinalIgnoreCase));
            }
        }

        static Dictionary<string, DensityFile> Specs()
        {
            // The parsed dictionary is copied with a case-insensitive comparer so that lookups by
            // scenery path ignore letter case.
            return new Dictionary<string, DensityFile>(Data.Read<Dictionary<string, DensityFile>>(Encoding.UTF8.GetString(Resource("market-density.gz"))), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces the filtered scenery bytes. The embedded layout is checked against its
        /// reference hash and the density catalog, and every record in the single placement
        /// subsection is walked in order. Enabled records are copied back-to-back into a
        /// zero-cleared region of a same-length copy, and the table header is then patched with the
        /// new record count and byte size.
        /// </summary>
        public static byte[] Build(MarketplaceOptions o)
        {
            // Accepted input: runway 1 or 2, density 0 to 100 inclusive, and people exactly "off",
            // "static" or "animated" (case-sensitive); anything else, including null, throws.
            if (o == null || (o.Runway != 1 && o.Runway != 2) || o.Density < 0 || o.Density > 100
                || !new[] { "off", "static", "animated" }.Contains(o.People))
            {
                throw new Exception("Invalid Marketplace settings.");
            }
            byte[] b = Resource("market-v" + o.Runway + ".gz");
            if (Hash(b) != (o.Runway == 1 ? Ref1 : Ref2))
            {
                throw new Exception("Built-in airport data failed its integrity check.");
            }
            // The catalog key follows the chosen runway, but Apply always writes the result to
            // LIPZ_Version1.bgl.
            string key = "Scenery/evtevik/LIPZ_Version" + o.Runway + ".bgl";
            var specs = Specs();
            DensityFile file = specs[key];
            // Guards the catalog against the actual bytes: the size and hash must match b, and
            // only a single subsection is supported.
            if (file.Size != b.Length || file.Hash != Hash(b) || file.Subsections.Count != 1)
            {
                throw new Exception("Unsupported placement catalog.");
            }
            DensitySub collection = file.Subsections[0];
            var guids = Guids();
            // The records span [Offset, Offset+Size) within b. The table needs 16 bytes because
            // the count and size fields at +4 and +12 are overwritten later, and the catalog
            // record list must agree with the declared count.
            int records = collection.Offset, end = records + collection.Size;
            if (records < 0 || end > b.Length || collection.TableOffset < 0
                || collection.TableOffset + 16 > b.Length || collection.Records.Count != collection.Count)
            {
                throw new Exception("Invalid placement catalog bounds.");
            }
            // Working on a clone keeps everything outside the record region identical. Clearing
            // the region first means that any bytes left after the compacted records are zero.
            byte[] output = (byte[])b.Clone();
            Array.Clear(output, records, collection.Size);
            int write = records, count = 0, offset = 0, people = 0, boats = 0, interiors = 0;
            foreach (var item in collection.Records)
            {
                // Catalog entries must be contiguous and in order: each one starts where the
                // previous one ended, is at least 4 bytes long (enough for its kind and size
                // header) and stays inside the subsection.
                if (item.Offset != offset || item.Size < 4 || offset + item.Size > collection.Size)
                {
                    throw new Exception("Invalid placement catalog record.");
                }
                int start = records + offset;
                // Each record begins with a 16-bit kind and a 16-bit total size, read
                // little-endian through BitConverter, and the size must equal the catalog's value.
                ushort kind = BitConverter.ToUInt16(b, start);
                int size = BitConverter.ToUInt16(b, start + 2);
                if (size != item.Size)
                {
                    throw new Exception("Unexpected placement record.");
                }
                string guid = "";
                // For kind 11 records of at least 64 bytes, the 16 bytes ending 4 bytes before the
                // record's end are read as a GUID. With size 64 that is bytes 44 to 59 of the
                // record. Other records use an empty string for the category lookups.
                if (kind == 11 && size >= 64)
                {
                    byte[] raw = new byte[16];
                    Buffer.BlockCopy(b, start + size - 20, raw, 0, 16);
                    guid = new Guid(raw).ToString();
                }
                bool person = guids["people"].Contains(guid);
                bool boat = guids["boat"].Contains(guid);
                bool interior = guids["interior"].Contains(guid);
                // People records must be catalogued as "static" with a non-negative rank, because
                // the rank drives density filtering below.
                if (person) { people++; if (item.Kind != "static" || item.Rank < 0) throw new Exception("People catalog mismatch."); }
                if (boat) boats++;
                if (interior) interiors++;
                // A person is kept when people are not off and its rank is below round(Static ×
                // Density / 100); the +50 rounds the integer division. With Static 1000 and
                // Density 50 the limit is 500, so ranks 0 to 499 stay; Density 0 gives limit 0 and
                // keeps none. Boats and interior records are kept only when their option is on,
                // and all other records are always kept.
                bool enabled = (!person || (o.People != "off" && item.Rank < (file.Static * o.Density + 50) / 100))
                    && (!boat || o.Boats) && (!interior || o.Interior);
                if (enabled) { Buffer.BlockCopy(b, start, output, write, size); write += size; count++; }
                offset += size;
            }
            // The walk must consume the subsection exactly and find exactly 1096 people, 1 boat
            // and 6 interior records, so any other layout of the embedded data is rejected.
            if (offset != collection.Size || people != 1096 || boats != 1 || interiors != 6)
            {
                throw new Exception("Airport feature catalog mismatch.");
            }
            // Writes the number of kept records into the table header at +4 and their total byte
            // length at +12, as 32-bit little-endian values.
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, output, collection.TableOffset + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(write - records), 0, output, collection.TableOffset + 12, 4);
            return output;
        }

        /// <summary>
        /// Prefers the disabled copy shipped inside the installed package, and otherwise uses
        /// OptionalData beside the executable; the returned path may not exist.
        /// </summary>
        static string Payload(string root)
        {
            string installed = Path.Combine(root, @"Scenery\evtevik\modelib_People_anim.BGL.off");
            if (File.Exists(installed)) return installed;
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "OptionalData", "modelib_People_anim.BGL");
        }

        public static bool HasAnimation(string root)
        {
            string path = Payload(root);
            // Because && binds tighter than ||, this is true either when the payload file has the
            // expected length and hash, or when the compressed copy is embedded, even if no file
            // is present.
            return File.Exists(path) && new FileInfo(path).Length == 179158696 && HashPath(path) == Anim
                || Assembly.GetExecutingAssembly().GetManifestResourceInfo("market-anim.lzma") != null;
        }

        /// <summary>
        /// Only the presence of the state file is checked here; any failure to resolve Community
        /// counts as no companion.
        /// </summary>
        public static bool HasCompanion(string root)
        {
            try
            {
                return File.Exists(Path.Combine(Community(root), Folder, "evtevik-marketplace-state.json"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the companion folder. A missing folder is a silent no-op, and a folder without a
        /// state file or with any reparse point inside it is refused. allowFixture skips only the
        /// running-simulator check.
        /// </summary>
        public static void Reset(string root, bool allowFixture = false)
        {
            if (!allowFixture && Transaction.SimulatorRunning("MSFS2020"))
            {
                throw new Exception("Close Microsoft Flight Simulator before resetting.");
            }
            if (!IsMarketplace(root))
            {
                throw new Exception("This Marketplace version is not supported.");
            }
            string community = Community(root);
            string path = Path.Combine(community, Folder);
            if (!Directory.Exists(path))
            {
                return;
            }
            if (!File.Exists(Path.Combine(path, "evtevik-marketplace-state.json")))
            {
                throw new Exception("Unknown folder zz-evtevik-lipz-marketplace-control; no changes made.");
            }
            // Reparse points (junctions, symlinks) are refused before the recursive delete so that
            // it cannot reach content outside the folder.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
                || Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories).Any(x => (File.GetAttributes(x) & FileAttributes.ReparsePoint) != 0))
            {
                throw new Exception("The airport settings contain links; no changes made.");
            }
            // A named local mutex serialises Reset and Apply across processes. WaitOne(0) does not
            // block: a second configurator fails at once, and since it never owned the mutex it
            // does not release it.
            using (var m = new Mutex(false, @"Local\EvtevikMarketplaceLIPZ2020"))
            {
                if (!m.WaitOne(0))
                {
                    throw new Exception("Another configuration is in progress.");
                }
                try
                {
                    // Renaming first removes the folder from Community in one step, so the
                    // simulator never sees a half-deleted package. The backup name sits beside
                    // Community, on the same volume, which Directory.Move requires.
                    string backup = Path.Combine(Directory.GetParent(community).FullName, ".evtevik-backup-" + Guid.NewGuid().ToString("N"));
                    Directory.Move(path, backup);
                    Directory.Delete(backup, true);
                }
                finally
                {
                    m.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Puts the animated-people file at target. A verified installed payload is copied as-is.
        /// Otherwise the embedded LZMA stream is decoded, using its 5 property bytes, skipping its
        /// 8-byte size header and treating the remaining Length-13 bytes as input. The output
        /// length is fixed to the expected size, and CreateNew fails if target already exists.
        /// </summary>
        static void WriteAnimation(string root, string target)
        {
            string installed = Payload(root);
            if (File.Exists(installed) && new FileInfo(installed).Length == 179158696 && HashPath(installed) == Anim)
            {
                File.Copy(installed, target);
                return;
            }
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("market-anim.lzma"))
            {
                if (stream == null)
                {
                    throw new Exception("Built-in animated people data is missing.");
                }
                byte[] properties = new byte[5], size = new byte[8];
                if (stream.Read(properties, 0, 5) != 5 || stream.Read(size, 0, 8) != 8)
                {
                    throw new Exception("Invalid animated people data.");
                }
                var decoder = new SevenZip.Compression.LZMA.Decoder();
                decoder.SetDecoderProperties(properties);
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    decoder.Code(stream, output, stream.Length - 13, 179158696, null);
                }
            }
        }

        /// <summary>
        /// Decodes the embedded texture bundle into memory and checks its length and hash. It then
        /// unpacks 238 entries into the stage's texture folder, each stored as a uint16 name
        /// length, a UTF-8 name, an int32 data size and the data. It returns each file's hash keyed
        /// by its backslash relative path and appends one layout row per file to content.
        /// </summary>
        static Dictionary<string, string> WriteTextures(string stage, List<Dictionary<string, object>> content)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("market-textures.lzma"))
            {
                if (stream == null)
                {
                    throw new Exception("Built-in people textures are missing.");
                }
                byte[] properties = new byte[5], size = new byte[8];
                if (stream.Read(properties, 0, 5) != 5 || stream.Read(size, 0, 8) != 8)
                {
                    throw new Exception("Invalid texture data.");
                }
                using (var memory = new MemoryStream())
                {
                    var decoder = new SevenZip.Compression.LZMA.Decoder();
                    decoder.SetDecoderProperties(properties);
                    decoder.Code(stream, memory, stream.Length - 13, 51419652, null);
                    byte[] raw = memory.ToArray();
                    if (raw.Length != 51419652 || Hash(raw) != "4c3fdfc9e49f05408ba21026f994e1f88581626b95b6ea4d1dc87853619a69f0")
                    {
                        throw new Exception("Texture data failed integrity check.");
                    }
                    memory.Position = 0;
                    using (var reader = new BinaryReader(memory, Encoding.UTF8, true))
                    {
                        int files = reader.ReadInt32();
                        if (files != 238)
                        {
                            throw new Exception("Invalid texture count.");
                        }
                        var textures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        string folder = Path.Combine(stage, @"Scenery\evtevik\texture");
                        Directory.CreateDirectory(folder);
                        for (var i = 0; i < files; i++)
                        {
                            // Name lengths are limited to 1 to 180 bytes, and the name must be a
                            // bare file name without directory parts or invalid characters, ending
                            // in .DDS or .DDS.json, so no entry can write outside the texture
                            // folder.
                            int name = reader.ReadUInt16();
                            if (name < 1 || name > 180)
                            {
                                throw new Exception("Invalid texture name.");
                            }
                            string file = Encoding.UTF8.GetString(reader.ReadBytes(name));
                            if (!Path.GetFileName(file).Equals(file, StringComparison.Ordinal) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                                || (!file.EndsWith(".DDS", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".DDS.json", StringComparison.OrdinalIgnoreCase)))
                            {
                                throw new Exception("Invalid texture name.");
                            }
                            int dataSize = reader.ReadInt32();
                            // Each entry is capped at 10,000,000 bytes. ReadBytes returns fewer
                            // bytes at the end of the stream, so a short read means the bundle is
                            // truncated.
                            if (dataSize < 0 || dataSize > 10000000)
                            {
                                throw new Exception("Invalid texture size.");
                            }
                            byte[] data = reader.ReadBytes(dataSize);
                            if (data.Length != dataSize)
                            {
                                throw new Exception("Truncated texture data.");
                            }
                            string path = Path.Combine(folder, file);
                            string relative = "Scenery/evtevik/texture/" + file;
                            // The file is re-read after writing and must hash the same as the
                            // in-memory data. The state keeps backslash keys for CheckedExisting,
                            // while layout.json uses forward slashes.
                            File.WriteAllBytes(path, data);
                            string itemHash = Hash(data);
                            if (HashPath(path) != itemHash)
                            {
                                throw new Exception("Texture write failed verification.");
                            }
                            // Add throws on a duplicate name, compared case-insensitively, so a
                            // bundle cannot list the same texture twice.
                            textures.Add(relative.Replace('/', '\\'), itemHash);
                            content.Add(new Dictionary<string, object> { { "path", relative }, { "size", dataSize }, { "date", File.GetLastWriteTimeUtc(path).ToFileTimeUtc() } });
                        }
                        // The bundle must be consumed exactly, with no trailing bytes after the
                        // 238th entry.
                        if (memory.Position != memory.Length)
                        {
                            throw new Exception("Unexpected texture data.");
                        }
                        return textures;
                    }
                }
            }
        }

        /// <summary>
        /// Validates an existing companion before it is replaced, and returns its state path, or ""
        /// when the folder is absent. The folder may hold no links. Its file set must match what
        /// the state implies exactly, and the scenery, animation and texture hashes must match the
        /// stored ones. Anything else throws, so Apply leaves folders it does not recognise
        /// untouched.
        /// </summary>
        static string CheckedExisting(string dest)
        {
            if (!Directory.Exists(dest))
            {
                return "";
            }
            if ((File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0
                || Directory.EnumerateFileSystemEntries(dest, "*", SearchOption.AllDirectories).Any(x => (File.GetAttributes(x) & FileAttributes.ReparsePoint) != 0))
            {
                throw new Exception("Companion contains links; no changes made.");
            }
            string state = Path.Combine(dest, "evtevik-marketplace-state.json");
            if (!File.Exists(state))
            {
                throw new Exception("Unknown companion folder; no changes made.");
            }
            MarketplaceState s = Data.Load<MarketplaceState>(state);
            if (s.Schema != 1 || s.Options == null)
            {
                throw new Exception("Unsupported companion state.");
            }
            // The order matters: index 3 is the scenery file and index 4 the animation file, which
            // is added only for animated people; textures are appended after them.
            List<string> expected = new List<string> { "layout.json", "manifest.json", "evtevik-marketplace-state.json", @"Scenery\evtevik\LIPZ_Version1.bgl" };
            if (s.Options.People == "animated")
            {
                expected.Add(@"Scenery\evtevik\modelib_People_static.BGL");
            }
            if (s.Textures != null)
            {
                // Textures are valid only with animated people, and then there must be all 238 of
                // them.
                if (s.Options.People != "animated" || s.Textures.Count != 238)
                {
                    throw new Exception("Invalid companion textures.");
                }
                foreach (var texture in s.Textures)
                {
                    // Each key must be a plain file name directly under Scenery\evtevik\texture\,
                    // so a stored path cannot point elsewhere.
                    if (!texture.Key.StartsWith(@"Scenery\evtevik\texture\", StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(texture.Key) != texture.Key.Substring(@"Scenery\evtevik\texture\".Length))
                    {
                        throw new Exception("Invalid texture path.");
                    }
                    expected.Add(texture.Key);
                    if (!File.Exists(Path.Combine(dest, texture.Key)) || HashPath(Path.Combine(dest, texture.Key)) != texture.Value)
                    {
                        throw new Exception("Companion texture changed.");
                    }
                }
            }
            // Relative paths are formed by stripping dest plus one separator. Comparing both the
            // count and membership requires the folder to hold exactly the expected files.
            string[] actual = Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Select(x => x.Substring(dest.Length + 1)).ToArray();
            if (actual.Length != expected.Count || expected.Any(x => !actual.Contains(x, StringComparer.OrdinalIgnoreCase)))
            {
                throw new Exception("Companion folder contains unexpected files.");
            }
            if (HashPath(Path.Combine(dest, expected[3])) != s.BglHash)
            {
                throw new Exception("Companion scenery was modified.");
            }
            if (s.Options.People == "animated")
            {
                if (s.AnimationHash != Anim || HashPath(Path.Combine(dest, expected[4])) != Anim)
                {
                    throw new Exception("Companion animation data changed.");
                }
            }
            return state;
        }

        /// <summary>
        /// Returns null when no companion exists; a companion that fails validation throws instead
        /// of returning a state.
        /// </summary>
        public static MarketplaceState Read(string root)
        {
            string path = CheckedExisting(Path.Combine(Community(root), Folder));
            return path == "" ? null : Data.Load<MarketplaceState>(path);
        }

        /// <summary>
        /// Writes the companion, or removes it when options is null. After the checks it stages all
        /// files in a fresh folder beside Community, confirms the simulator is still closed, and
        /// moves any existing companion to a backup. It then moves the stage into place, restoring
        /// the backup if that move fails, and deletes the backup only after success.
        /// </summary>
        public static void Apply(string root, MarketplaceOptions options, bool allowFixture = false)
        {
            if (!allowFixture && Transaction.SimulatorRunning("MSFS2020"))
            {
                throw new Exception("Close Microsoft Flight Simulator before applying changes.");
            }
            if (!IsMarketplace(root))
            {
                throw new Exception("This Marketplace version is not supported.");
            }
            string community = Community(root);
            string path = Path.Combine(community, Folder);
            if (Directory.Exists(Path.Combine(community, "zz-evtevik-lipz-marketplace-probe")))
            {
                throw new Exception("Remove the earlier test companion first.");
            }
            // Called for its checks only; an unknown, linked or modified companion stops the apply
            // before anything is written.
            CheckedExisting(path);
            // Turning off the interior requires people to be off, and animated people require the
            // payload to be available.
            if (options != null && !options.Interior && options.People != "off")
            {
                throw new Exception("People must be off when the terminal interior is partial.");
            }
            if (options != null && options.People == "animated" && !HasAnimation(root))
            {
                throw new Exception("The matching animated people file is not available in this Marketplace installation.");
            }
            using (var m = new Mutex(false, @"Local\EvtevikMarketplaceLIPZ2020"))
            {
                if (!m.WaitOne(0))
                {
                    throw new Exception("Another configuration is in progress.");
                }
                string parent = Directory.GetParent(community).FullName;
                // The stage and backup folders use new random names in Community's parent, which
                // is on the same volume, so the moves below are renames.
                string stage = Path.Combine(parent, ".evtevik-stage-" + Guid.NewGuid().ToString("N"));
                string backup = Path.Combine(parent, ".evtevik-backup-" + Guid.NewGuid().ToString("N"));
                bool moved = false;
                try
                {
                    if (options != null)
                    {
                        Directory.CreateDirectory(Path.Combine(stage, @"Scenery\evtevik"));
                        string bgl = Path.Combine(stage, @"Scenery\evtevik\LIPZ_Version1.bgl");
                        byte[] raw = Build(options);
                        File.WriteAllBytes(bgl, raw);
                        // Re-reads the written scenery file and compares its hash with the built
                        // bytes before anything else depends on it.
                        if (HashPath(bgl) != Hash(raw))
                        {
                            throw new Exception("Prepared file failed verification.");
                        }
                        var rows = new List<Dictionary<string, object>> {
                            new Dictionary<string, object> { {"path", "Scenery/evtevik/LIPZ_Version1.bgl"}, {"size", raw.Length}, {"date", File.GetLastWriteTimeUtc(bgl).ToFileTimeUtc()} }
                        };
                        string animation = "";
                        Dictionary<string, string> textures = null;
                        if (options.People == "animated")
                        {
                            // The animated payload is written under the static-people file name,
                            // so it takes that file's place, and its hash is checked again after
                            // writing.
                            string dest = Path.Combine(stage, @"Scenery\evtevik\modelib_People_static.BGL");
                            WriteAnimation(root, dest);
                            animation = HashPath(dest);
                            if (animation != Anim)
                            {
                                throw new Exception("Animated people file changed during copying.");
                            }
                            rows.Add(new Dictionary<string, object> { {"path", "Scenery/evtevik/modelib_People_static.BGL"}, {"size", new FileInfo(dest).Length}, {"date", File.GetLastWriteTimeUtc(dest).ToFileTimeUtc()} });
                            textures = WriteTextures(stage, rows);
                        }
                        var state = new MarketplaceState { Options = options, BglHash = Hash(raw), AnimationHash = animation, Textures = textures };
                        File.WriteAllText(Path.Combine(stage, "evtevik-marketplace-state.json"), Data.Json(state), new UTF8Encoding(false));
                        File.WriteAllText(Path.Combine(stage, "layout.json"), Data.Json(new Dictionary<string, object> { { "content", rows } }), new UTF8Encoding(false));
                        // The manifest's total size is the sum of the layout rows, formatted to 20
                        // digits with leading zeros; for example, 1234 becomes
                        // "00000000000000001234".
                        long total = rows.Sum(x => Convert.ToInt64(x["size"]));
                        Dictionary<string, object> manifest = new Dictionary<string, object> {
                            {"dependencies", new object[0]}, {"content_type", "SCENERY"},
                            {"title", "Evtevik LIPZ Marketplace configuration"}, {"creator", "Evtevik"},
                            {"package_version", "0.3.0"}, {"minimum_game_version", "1.39.12"},
                            {"total_package_size", total.ToString("D20")}
                        };
                        File.WriteAllText(Path.Combine(stage, "manifest.json"), Data.Json(manifest), new UTF8Encoding(false));
                    }
                    // The simulator is checked again because preparation can take long enough for
                    // it to start.
                    if (!allowFixture && Transaction.SimulatorRunning("MSFS2020"))
                    {
                        throw new Exception("Simulator started during preparation; no changes made.");
                    }
                    if (Directory.Exists(path))
                    {
                        Directory.Move(path, backup);
                        moved = true;
                    }
                    try
                    {
                        if (options != null)
                        {
                            Directory.Move(stage, path);
                        }
                    }
                    catch
                    {
                        // Only if the old companion was moved away and nothing took its place is
                        // the backup moved back, so a failed swap leaves the previous companion
                        // active.
                        if (moved && !Directory.Exists(path))
                        {
                            Directory.Move(backup, path);
                            moved = false;
                        }
                        throw;
                    }
                    if (moved)
                    {
                        Directory.Delete(backup, true);
                        moved = false;
                    }
                }
                finally
                {
                    // The stage is always removed: after a successful swap it no longer exists,
                    // and on any failure its partial contents are discarded before the mutex is
                    // released.
                    if (Directory.Exists(stage))
                    {
                        Directory.Delete(stage, true);
                    }
                    m.ReleaseMutex();
                }
            }
        }
    }
}
