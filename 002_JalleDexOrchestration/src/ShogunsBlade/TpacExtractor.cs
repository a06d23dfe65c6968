/*
 * Reads the resource directories of TPAC packages, picks out the resources a build plan and its
 * scenes need, and writes them into one new package that is then read back and checked. Extract
 * drives the sequence: ReadTable decodes every source and game package, and Closure walks metadata
 * and dependency references outward from the roots. Shadowing and the missing-name checks refuse
 * unsafe inputs, Write lays out the chosen records followed by their payloads, and Verify rereads
 * the result. A Resource carries its raw record bytes plus the positions of the fields Write
 * patches, so records are copied rather than rebuilt. Each refusal is raised through Refuse as a
 * ShogunsBladeBuildException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace JalleDex.Orchestration.ShogunsBlade;

// The selective TPAC extractor: only the resources a map references, not the whole input.
public static class TpacExtractor
{
    /// <summary>
    /// Header layout as read and written here, all little-endian: magic at byte 0, version at 4,
    /// package GUID in bytes 8 to 23, resource count at 24, resource-table byte length at 28, and a
    /// zero word at 32.
    /// </summary>
    private const uint Magic = 0x43415054;
    private const uint Version = 2;
    private const int Header = 36;

    /// <summary>
    /// Share of the combined progress bar given to writing; the remaining 0.9 goes to verification.
    /// </summary>
    public const double WritingShare = 0.1;

    // The namespace of the container identifier's UUIDv5.
    private static readonly byte[] PackageNamespace = Convert.FromHexString("6f1a2d3c4b5e4f608a719b2c3d4e5f60");

    public static readonly Guid MeshKind = new("a08f8b97-197c-4bea-b95b-53846cae834e");

    /// <summary>
    /// One directory record from one package file, with the fields that the closure and the writer
    /// need already located inside Record.
    /// </summary>
    public sealed class Resource
    {
        /// <summary>
        /// The package file the record came from; Write and Verify reopen it to copy and hash the
        /// payload.
        /// </summary>
        public required string Path { get; init; }

        // Position in the package's resource directory - the file's key order.
        public required int Index { get; init; }

        // type(16) + guid(16) + version(4) + name-length(4) + name, metadata-length(8), metadata,
        // 8 bytes, segment-count(4), segments of 69 bytes each, then dependency-count(4) and
        // dependencies of 48 bytes each.
        public required byte[] Record { get; init; }
        public required Guid Guid { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Start and end of the metadata bytes, relative to the start of Record rather than of the
        /// table.
        /// </summary>
        public required (int Start, int End) MetaSpan { get; init; }
        /// <summary>
        /// Offset is where the segment's 24-byte entry starts within Record, so Write can overwrite
        /// its first 8 bytes; Transform is the payload's byte offset in Path; Size is its length.
        /// </summary>
        public required List<(int Offset, ulong Transform, ulong Size)> Segments { get; init; }
        /// <summary>
        /// Each entry is the raw 48-byte dependency, whose first 16 bytes are the referenced GUID.
        /// </summary>
        public required List<byte[]> Deps { get; init; }

        public ReadOnlySpan<byte> Metadata => Record.AsSpan(MetaSpan.Start, MetaSpan.End - MetaSpan.Start);
        /// <summary>
        /// Built from the first 16 bytes of the record, the type field.
        /// </summary>
        public Guid Type => new(Record.AsSpan(0, 16).ToArray());
    }

    // --- reading ---

    // The resource directory. Only what the closure consumes is decoded; the record's bytes
    // travel unmodified, and Write replays them with each segment's offset patched in.
    public static List<Resource> ReadTable(string path)
    {
        // Decodes the header, then walks the table that follows it one record at a time. It
        // refuses on a wrong magic or version, on a short file, or when the records do not end
        // exactly at the table's declared length.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[Header];
        if (stream.ReadAtLeast(header, Header, throwOnEndOfStream: false) != Header)
            throw Refuse(path + ": shorter than a TPAC header");
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0));
        var version = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        var count = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));
        var dirOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(28));
        if (magic != Magic || version != Version)
            throw Refuse($"{path}: not a version-{Version} TPAC");
        // The field at byte 28 is used as the table's length, and the table is read immediately
        // after the 36-byte header.
        var table = new byte[(int)dirOffset];
        if (stream.ReadAtLeast(table, table.Length, throwOnEndOfStream: false) != table.Length)
            throw Refuse(path + ": resource table truncated");

        var resources = new List<Resource>();
        var pos = 0;
        // Returns the next n bytes and advances pos, refusing before any read would pass the
        // table's end.
        ReadOnlySpan<byte> Take(int n)
        {
            if (pos + n > table.Length) throw Refuse($"{path}: resource table truncated at byte {pos}");
            pos += n;
            return table.AsSpan(pos - n, n);
        }
        // count is unsigned, so the comparison is widened to long to cover values above
        // int.MaxValue.
        for (var index = 0; index < (long)count; index++)
        {
            // start marks the record's first byte, so metadata and segment positions can be stored
            // relative to it.
            var start = pos;
            Take(16); // type
            var guid = new Guid(Take(16).ToArray());
            Take(4); // version
            // A 4-byte length prefix, then that many UTF-8 bytes; checked throws on a length above
            // int.MaxValue instead of wrapping to a negative number.
            var name = System.Text.Encoding.UTF8.GetString(Take(checked((int)BinaryPrimitives.ReadUInt32LittleEndian(Take(4)))));
            var metaLen = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
            var metaStart = pos - start;
            Take(checked((int)metaLen));
            var metaEnd = pos - start;
            // Eight bytes between the metadata and the segment count are carried in Record but not
            // decoded.
            Take(8);
            var segments = new List<(int, ulong, ulong)>();
            var segCount = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
            for (var s = 0; s < (long)segCount; s++)
            {
                var span = pos - start;
                // Only the first 24 bytes of each 69-byte segment are read: bytes 0 to 7 hold the
                // payload offset and 16 to 23 its size, while bytes 8 to 15 and the trailing 45
                // stay opaque.
                var segment = Take(24);
                var offset = BinaryPrimitives.ReadUInt64LittleEndian(segment);
                var size = BinaryPrimitives.ReadUInt64LittleEndian(segment[16..]);
                Take(45);
                segments.Add((span, offset, size));
            }
            var deps = new List<byte[]>();
            var depCount = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
            for (var d = 0; d < (long)depCount; d++) deps.Add(Take(48).ToArray());
            // Record copies this entry's exact byte range, so the output can replay it unchanged
            // apart from the patched offsets.
            resources.Add(new Resource
            {
                Path = path, Index = index, Record = table.AsSpan()[start..pos].ToArray(), Guid = guid, Name = name, MetaSpan = (metaStart, metaEnd),
                Segments = segments, Deps = deps,
            });
        }
        if (pos != table.Length) throw Refuse($"{path}: resource table ends at {pos}, declared {table.Length}");
        return resources;
    }

    // --- closure ---

    // The roots plus what their metadata and dependencies reach. Also returns the game resources
    // they reference that the source does not supply, in first-use order.
    public static (List<Resource> Chosen, List<Resource> UsesGame) Closure(IReadOnlyList<string> roots, List<Resource> source, List<Resource> game, IReadOnlyList<Guid> guidRoots)
    {
        // Works as a depth-first walk with an explicit stack. The queue starts with every source
        // resource carrying a root name, plus the GUID roots, and each popped resource not yet
        // seen is chosen and scanned for references. known maps GUIDs to both game and source
        // resources; source is added last, so a GUID present in both resolves to the source copy.
        var known = new Dictionary<Guid, Resource>();
        foreach (var r in game) known[r.Guid] = r;
        foreach (var r in source) known[r.Guid] = r;
        var sourceGuids = source.Select(r => r.Guid).ToHashSet();

        // A name may appear in several source packages, and every resource with a root name
        // becomes a root.
        var byName = new Dictionary<string, List<Resource>>(StringComparer.Ordinal);
        foreach (var r in source) (byName.TryGetValue(r.Name, out var list) ? list : byName[r.Name] = new List<Resource>()).Add(r);
        // Missing names are sorted ordinally so the error text is the same on every run.
        var missing = roots.Where(n => !byName.ContainsKey(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (missing.Count > 0) throw Refuse("not in the source packages: " + string.Join(", ", missing));
        var byGuid = new Dictionary<Guid, Resource>();
        foreach (var r in source) byGuid[r.Guid] = r;
        var missingGuid = guidRoots.Where(g => !byGuid.ContainsKey(g)).ToList();
        if (missingGuid.Count > 0) throw Refuse("not in the source packages: " + string.Join(", ", missingGuid.Select(g => g.ToString("D"))));

        var seen = new Dictionary<Guid, Resource>();
        var chosen = new List<Resource>();
        var usesGame = new Dictionary<Guid, Resource>();
        var usesGameOrder = new List<Resource>();
        var queue = roots.SelectMany(n => byName[n]).Concat(guidRoots.Select(g => byGuid[g])).ToList();

        // Looks a 16-byte GUID up in known. Unknown GUIDs and self-references are ignored, source
        // resources are pushed for a visit, and game resources are recorded once, in first-use
        // order.
        void Reference(ReadOnlySpan<byte> reference, Resource self)
        {
            if (!known.TryGetValue(new Guid(reference.ToArray()), out var referenced) || referenced == self) return;
            if (sourceGuids.Contains(referenced.Guid)) queue.Add(referenced);
            else if (usesGame.TryAdd(referenced.Guid, referenced)) usesGameOrder.Add(referenced);
            else usesGame[referenced.Guid] = referenced;
        }

        while (queue.Count > 0)
        {
            var r = queue[^1];
            queue.RemoveAt(queue.Count - 1);
            // A resource reached along several paths is pushed more than once; this check makes it
            // chosen only once, which also ends reference cycles.
            if (seen.ContainsKey(r.Guid)) continue;
            seen[r.Guid] = r;
            chosen.Add(r);
            // The windows advance one byte at a time, so metadata of length 40 is tested at
            // offsets 0 through 24, which is 25 lookups.
            var metadata = r.Metadata;
            // Every 16-byte window of the metadata that names a known resource is a reference.
            for (var offset = 0; offset + 16 <= metadata.Length; offset++)
                Reference(metadata.Slice(offset, 16), r);
            // Only the first 16 bytes of each 48-byte dependency are taken as its GUID.
            foreach (var dep in r.Deps) Reference(dep.AsSpan(0, 16), r);
        }

        // Only dependency GUIDs must resolve; a metadata window that matches nothing is simply not
        // a reference. The list is made distinct and sorted for a stable message.
        var unknown = chosen.SelectMany(r => r.Deps).Select(d => new Guid(d.AsSpan(0, 16).ToArray())).Where(g => !known.ContainsKey(g))
            .Distinct().Select(g => g.ToString("D")).OrderBy(s => s, StringComparer.Ordinal).ToList();
        if (unknown.Count > 0) throw Refuse("dependencies found neither in the source nor in the game: " + string.Join(", ", unknown));
        return (chosen, usesGameOrder);
    }

    // Chosen names the game defines, with the same type, under a different GUID.
    public static List<string> Shadowing(IEnumerable<Resource> chosen, IEnumerable<Resource> game)
    {
        // Groups game GUIDs by (type, name). A chosen resource is reported when its pair exists in
        // the game but none of those GUIDs equals its own; a chosen resource sharing one of those
        // GUIDs is not reported.
        var gameNames = new Dictionary<(Guid type, string name), HashSet<Guid>>();
        foreach (var r in game) (gameNames.TryGetValue((r.Type, r.Name), out var ids) ? ids : gameNames[(r.Type, r.Name)] = new HashSet<Guid>()).Add(r.Guid);
        return chosen.Where(r => gameNames.TryGetValue((r.Type, r.Name), out var ids) && !ids.Contains(r.Guid))
            .Select(r => r.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    // --- writing ---

    // UUIDv5 over the newline-join of the chosen resources' GUIDs, sorted ordinally. The first
    // three groups are byte-swapped, as in .NET's mixed-endian Guid layout.
    public static byte[] PackageGuid(IEnumerable<Resource> chosen)
    {
        // The identifier depends only on the set of chosen GUIDs, not on their order or on which
        // package supplied them, because the "D" strings are sorted before joining.
        var joined = string.Join("\n", chosen.Select(r => r.Guid.ToString("D")).OrderBy(s => s, StringComparer.Ordinal));
        // SHA-1 over the namespace bytes followed by the UTF-8 text, truncated to 16 bytes, as
        // UUIDv5 prescribes.
        var uuid = SHA1.HashData(PackageNamespace.Concat(System.Text.Encoding.UTF8.GetBytes(joined)).ToArray()).AsSpan()[..16].ToArray();
        // The high nibble of byte 6 becomes 5 to mark the version, and the top two bits of byte 8
        // become 10 to mark the RFC variant.
        uuid[6] = (byte)((uuid[6] & 0x0F) | 0x50);
        uuid[8] = (byte)((uuid[8] & 0x3F) | 0x80);
        // Reverses bytes 0 to 3 and swaps 4 with 5 and 6 with 7, so that new Guid over the stored
        // header bytes yields the same text as the big-endian UUID; bytes 8 to 15 are kept as they
        // are.
        return new byte[] { uuid[3], uuid[2], uuid[1], uuid[0], uuid[5], uuid[4], uuid[7], uuid[6] }.Concat(uuid.Skip(8)).ToArray();
    }

    // progress receives the payload bytes copied against their total, reported after each segment.
    public static List<Resource> Write(string path, IEnumerable<Resource> chosen, byte[] packageGuid, Action<long, long>? progress = null)
    {
        // Output order is by source file name, compared ordinally, then by position in that file's
        // directory. Verify depends on receiving this same list back.
        var ordered = chosen.OrderBy(r => Path.GetFileName(r.Path), StringComparer.Ordinal).ThenBy(r => r.Index).ToList();
        var bodySize = ordered.Sum(r => (long)r.Record.Length);
        // Payloads start right after the header and all records. Example: records of 100 and 200
        // bytes with one segment each, of 50 and 70 bytes, put the first payload at 36 + 300 = 336
        // and the second at 386.
        ulong running = (ulong)Header + (ulong)bodySize;
        var blobs = new List<byte[]>();
        foreach (var r in ordered)
        {
            // The record is cloned so the patched offsets do not reach the Resource the caller
            // holds.
            var b = (byte[])r.Record.Clone();
            foreach (var (offset, _, size) in r.Segments)
            {
                // Overwrites the first 8 bytes of the segment entry, the offset field that
                // ReadTable reads back.
                BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(offset), running);
                running += size;
            }
            blobs.Add(b);
        }

        var total = ordered.Sum(r => r.Segments.Sum(s => (long)s.Size));
        var copied = 0L;
        // CreateNew makes the open fail if the file already exists, so an existing package is
        // never truncated.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
        var header = new byte[Header];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0), Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), Version);
        packageGuid.CopyTo(header, 8);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), (uint)ordered.Count);
        // checked throws OverflowException when the records exceed what the 32-bit length field
        // can hold.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), checked((uint)bodySize));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(32), 0);
        output.Write(header);
        foreach (var b in blobs) output.Write(b);

        // An 8 MiB copy buffer. Each read is capped at what is left of the segment, so
        // neighbouring source data is not copied.
        var buffer = new byte[1 << 23];
        foreach (var r in ordered)
        {
            using var input = new FileStream(r.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            foreach (var (_, offset, size) in r.Segments)
            {
                // Payloads are copied in the same order their offsets were assigned above, so each
                // one lands where its patched record points.
                input.Seek((long)offset, SeekOrigin.Begin);
                var left = (long)size;
                while (left > 0)
                {
                    var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    // A source file shorter than a declared segment causes a refusal rather than a
                    // short payload.
                    if (read == 0) throw Refuse(r.Path + ": segment of " + r.Name + " runs past the end of the file");
                    output.Write(buffer, 0, read);
                    left -= read;
                    copied += read;
                }
                // Reported once per segment, not per buffer, so one large segment advances the bar
                // only when it finishes.
                progress?.Invoke(copied, total);
            }
        }
        return ordered;
    }

    // Read back, hashing every segment against its source.
    public static void Verify(string path, IReadOnlyList<Resource> order, Action<long, long>? progress = null)
    {
        // Rereading through ReadTable also checks the new file's header and table structure.
        // Records are then compared pairwise against the order Write returned.
        var output = ReadTable(path);
        if (output.Count != order.Count || output.Zip(order).Any(p => p.First.Guid != p.Second.Guid || p.First.Name != p.Second.Name || !p.First.Metadata.SequenceEqual(p.Second.Metadata)))
            throw Refuse("the written resource table does not match the chosen records");

        var total = order.Sum(r => r.Segments.Sum(s => (long)s.Size));
        var checkedBytes = 0L;
        using var outputStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        foreach (var (a, b) in output.Zip(order))
        {
            using var sourceStream = new FileStream(b.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            // Each output segment is located by its patched offset and each source segment by its
            // original offset. Both ranges are hashed with SHA-256 over the length taken from the
            // output record.
            foreach (var ((_, aOffset, size), (_, bOffset, _)) in a.Segments.Zip(b.Segments))
            {
                if (!SegmentHash(outputStream, aOffset, size).AsSpan().SequenceEqual(SegmentHash(sourceStream, bOffset, size)))
                    throw Refuse("segment of " + b.Name + " differs from its source");
                checkedBytes += (long)size;
                progress?.Invoke(checkedBytes, total);
            }
        }
    }

    // The progress each half reports is the whole bar's: writing owns its first tenth, and the
    // check - reading and hashing every output byte again - owns the rest.
    // total 0 is an empty part and counts as complete.
    public static double Writing(long done, long total) => WritingShare * Fraction(done, total);
    /// <summary>
    /// Example: halfway through checking gives 0.1 + 0.9 × 0.5 = 0.55, while halfway through
    /// writing gives 0.05.
    /// </summary>
    public static double Checking(long done, long total) => WritingShare + (1 - WritingShare) * Fraction(done, total);

    // An empty part is complete.
    private static double Fraction(long done, long total) => total == 0 ? 1.0 : Math.Clamp(done / (double)total, 0, 1);

    /// <summary>
    /// Seeks to offset and hashes up to length bytes in 1 MiB reads, stopping early if the stream
    /// ends.
    /// </summary>
    private static byte[] SegmentHash(FileStream stream, ulong offset, ulong length)
    {
        stream.Seek((long)offset, SeekOrigin.Begin);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        var left = (long)length;
        while (left > 0)
        {
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0) break;
            hasher.AppendData(buffer, 0, read);
            left -= read;
        }
        return hasher.GetHashAndReset();
    }

    // The stock game's own resources, without the replacement packages.
    private static List<Resource> Stock(IEnumerable<Resource> game) => game.Where(r => !ReplacementPackage(r.Path)).ToList();

    internal static bool ReplacementPackage(string path)
    {
        // The module is the name of the directory two levels above the file: for
        // Modules/X/AssetPackages/a.tpac it is X. It is matched case-insensitively against three
        // fixed module names and the id of LockedModule.DreamsOfLegends.
        var module = Directory.GetParent(Path.GetDirectoryName(path)!)?.Name;
        return string.Equals(module, "ShogunsBlade", StringComparison.OrdinalIgnoreCase)
            || string.Equals(module, "JalleDexShokuhoPreview", StringComparison.OrdinalIgnoreCase)
            || string.Equals(module, "ShogunsBladeShogunate", StringComparison.OrdinalIgnoreCase)
            || string.Equals(module, LockedModule.DreamsOfLegends.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flattens every list in the map into one distinct, ordinally sorted list of names; the keys
    /// are ignored.
    /// </summary>
    private static List<string> Union(IReadOnlyDictionary<string, List<string>> map) =>
        map.Values.SelectMany(v => v).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();

    // --- the whole ---

    public static int Extract(string shokuhoPackages, string bannerlord, TpacPlan plan, string output, Action<double>? progress = null)
    {
        // Returns the number of resources written. This check runs before any package is read, and
        // Write's CreateNew repeats the guard when the file is opened.
        if (File.Exists(output)) throw Refuse(output + " already exists; a package is never written over.");

        // The source packages: every *.tpac under the given directory, in path order.
        string sourceRoot = PyPaths.Resolve(shokuhoPackages);
        var source = PyPaths.Sorted(PyPaths.Glob(sourceRoot, "*.tpac")).SelectMany(ReadTable).ToList();

        // The game packages: every module's AssetPackages, without the source and without the
        // replacement packages - a rebuild must not find its own earlier output there.
        var game = PyPaths.Sorted(PyPaths.Glob(Path.Combine(bannerlord, "Modules"), "*/AssetPackages/*.tpac"))
            .Where(p => !PyPaths.IsRelativeTo(PyPaths.Resolve(p), sourceRoot) && !ReplacementPackage(p))
            .SelectMany(ReadTable).ToList();
        // Game packages under the source directory are excluded too, so no source package also
        // counts as a game package. An empty source or game list causes a refusal.
        if (source.Count == 0 || game.Count == 0)
            throw Refuse("no source packages or no game packages were found");

        var meshesN = Union(plan.Meshes);
        var materialsN = Union(plan.Materials);
        var bodiesN = Union(plan.Bodies);
        // Meshes and materials form one named set. Bodies and named variants keep only names not
        // already in an earlier set, so each name appears in just one list.
        var named = meshesN.Union(materialsN, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var bodiesOnly = bodiesN.Except(named, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var variantsOnly = Union(plan.NamedVariants).Except(named, StringComparer.Ordinal).Except(bodiesOnly, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();

        var sourceNames = source.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
        var gameNames = game.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
        // Named meshes, materials and bodies must exist in the source or the game. Variant names
        // are not checked and are used only when the source supplies them.
        var missing = named.Where(n => !sourceNames.Contains(n) && !gameNames.Contains(n)).ToList();
        if (missing.Count > 0) throw Refuse("named by the plan but in no package: " + string.Join(", ", missing));
        var missingBodies = bodiesOnly.Where(n => !sourceNames.Contains(n) && !gameNames.Contains(n)).ToList();
        if (missingBodies.Count > 0) throw Refuse("collision bodies in no package (a battle would hang preloading them; substitute a Native body): " + string.Join(", ", missingBodies));

        // The plan's names the source supplies are the closure's roots.
        var roots = named.Concat(bodiesOnly).Concat(variantsOnly).Where(sourceNames.Contains).ToList();

        // What the map's scenes name, by name and by GUID.
        var add = new[] { "meshes", "materials", "textures", "bodies" }.SelectMany(k => plan.Scenes[k]).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        // GUIDs are deduplicated and sorted by their byte form through ByteOrder, so the root
        // order is the same on every run.
        var guids = plan.Scenes["guids"].Select(g => Guid.Parse(g)).Distinct().OrderBy(g => g.ToByteArray(), ByteOrder.Instance).ToList();
        var stock = Stock(game);
        var stockNames = stock.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
        var stockGuids = stock.Select(r => r.Guid).ToHashSet();
        var sourceGuids = source.Select(r => r.Guid).ToHashSet();
        // Each scene name or GUID must be in the stock game or the source; otherwise the map names
        // something no package provides.
        var stockMissing = add.Where(n => !stockNames.Contains(n) && !sourceNames.Contains(n)).Concat(guids.Where(g => !stockGuids.Contains(g) && !sourceGuids.Contains(g)).Select(g => g.ToString("D"))).ToList();
        if (stockMissing.Count > 0) throw Refuse("named by a map but in no package: " + string.Join(", ", stockMissing));

        // Scene names the stock game lacks join the roots; GUIDs it lacks are roots of their own.
        foreach (var n in add.Where(n => !stockNames.Contains(n))) if (!roots.Contains(n)) roots.Add(n);
        // Likewise, each GUID kept here is in the source. GUIDs the stock game has are left for
        // the game to supply.
        var guidRoots = guids.Where(g => !stockGuids.Contains(g)).ToList();
        // The game resources the closure reaches are discarded here; only the chosen source
        // resources are written.
        var (chosen, _) = Closure(roots, source, game, guidRoots);
        var shadows = Shadowing(chosen, game);
        if (shadows.Count > 0) throw Refuse("these names would shadow a different game resource: " + string.Join(", ", shadows));

        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // progress receives a single fraction of the whole bar, with writing mapped into 0 to 0.1
        // and checking into 0.1 to 1. If Verify throws, the written package is deleted before the
        // exception propagates.
        var order = Write(output, chosen, PackageGuid(chosen), (done, total) => progress?.Invoke(Writing(done, total)));
        try { Verify(output, order, (done, total) => progress?.Invoke(Checking(done, total))); }
        catch { File.Delete(output); throw; }
        return order.Count;
    }

    private static ShogunsBladeBuildException Refuse(string message) => new(message);

    /// <summary>
    /// Orders byte arrays lexicographically, byte by byte, with a shorter prefix sorting first.
    /// Used to sort GUIDs by their ToByteArray form.
    /// </summary>
    private sealed class ByteOrder : IComparer<byte[]>
    {
        public static readonly ByteOrder Instance = new();
        public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y.AsSpan());
    }
}
