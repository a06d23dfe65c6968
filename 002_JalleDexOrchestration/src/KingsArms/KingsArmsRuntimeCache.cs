/*
 * Merges an editor package with its runtime-cache file into a new expanded package that holds both
 * the editor's own segments and the cached payloads. Expand reads the editor resource table and
 * header, checks that the cache file is named for the package GUID, and uses Read to parse and
 * bounds-check the cache. It then rebuilds each resource record with the extra segment
 * descriptions, writes absolute payload offsets into them, and streams the header, records and
 * payload bytes to a file that did not exist before. Finally it re-reads the output and compares
 * each segment by SHA-256 with its source, deleting the output on any failure.
 */
namespace JalleDex.Orchestration.KingsArms;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using JalleDex.Orchestration.ShogunsBlade;
using static JalleDex.Orchestration.ShogunsBlade.TpacExtractor;

public static class KingsArmsRuntimeCache {
    public static int Expand(
        string editorPackage, string runtimeCache, string output,
        CancellationToken cancellationToken = default) {
        // Refusing an existing path here, together with FileMode.CreateNew below, means the output
        // is always a file this call created.
        if (File.Exists(output) || Directory.Exists(output)) throw new KingsArmsBuildException("The expanded package already exists.");
        var resources = ReadTable(editorPackage);
        // The first 36 bytes of the editor package are its header; bytes 8 to 24 hold the package
        // GUID, and the same buffer is reused as the output header.
        var pending = new byte[36];
        using (var stream = File.OpenRead(editorPackage)) stream.ReadExactly(pending);
        var editorPackageGuid = new Guid(pending.AsSpan(8, 16).ToArray());
        if (!Guid.TryParse(Path.GetFileNameWithoutExtension(runtimeCache), out var expectedPackage) || expectedPackage != editorPackageGuid)
            throw new KingsArmsBuildException("Runtime cache does not belong to the editor package: " + editorPackage);
        var cached = Read(runtimeCache);
        var known = resources.Select(resource => resource.Guid).ToHashSet();
        var runtimeOwners = cached.Select(entry => entry.Asset).ToHashSet();
        var runtimeTypes = new HashSet<Guid> {
            new("a08f8b97-197c-4bea-b95b-53846cae834e"), new("c974cbcb-5f1c-49f6-9a32-2b5b6c92c2e8"),
        };
        // Every editor resource whose record begins with one of the two listed type GUIDs must own
        // at least one cache entry, otherwise the expansion is refused.
        if (resources.Any(resource =>
            runtimeTypes.Contains(new Guid(resource.Record.AsSpan(0, 16).ToArray())) &&
            !runtimeOwners.Contains(resource.Guid)))
            throw new KingsArmsBuildException("An editor mesh or texture is missing its runtime-cache payload.");
        // Cache entries for assets that are not in the editor table are dropped, so the returned
        // count covers only merged entries.
        cached = cached.Where(segment =>
            known.Contains(segment.Asset)).ToList();
        var records = new List<byte[]>();
        var payloads = new List<Payload>();
        foreach (var resource in resources) {
            cancellationToken.ThrowIfCancellationRequested();
            int size = resource.MetaSpan.Item2;
            int directory = size + 8;
            using var record = new MemoryStream();
            // Each record is rebuilt as its unchanged prefix, a new int32 segment count, the
            // original 69-byte descriptions, the appended cache descriptions, and then the
            // original tail after the old description list.
            record.Write(resource.Record.AsSpan(0, directory));
            var hybrids = cached.Where(segment => segment.Asset == resource.Guid)
                .Select(segment => segment.Payload).ToList();
            record.Write(BitConverter.GetBytes(resource.Segments.Count + hybrids.Count));
            foreach (var (offset, sourceOffset, sourceSize) in resource.Segments) {
                var descriptionBytes = resource.Record.AsSpan(offset, 69);
                var description = descriptionBytes.ToArray();
                // Payloads is filled in exactly the order in which descriptions are written, and
                // the offset pass and the verification loop both rely on that order.
                payloads.Add(new Payload(
                    editorPackage, sourceOffset, sourceSize, description));
                record.Write(description);
            }
            foreach (var hybrid in hybrids) {
                payloads.Add(hybrid);
                record.Write(hybrid.Description);
            }
            int directoryOffset = directory + 4 + resource.Segments.Count * 69;
            record.Write(resource.Record.AsSpan(directoryOffset));
            records.Add(record.ToArray());
        }
        // Payload data starts right after the 36-byte header and all the records. With records of
        // 500 and 300 bytes, the first payload lands at 836.
        ulong cursor = checked((ulong)(36L + records.Sum(record => (long)record.Length)));
        int payload = 0;
        foreach (var record in records) {
            // The segment count is found by parsing the record: an int32 length at 36, that many
            // bytes after byte 40, then a uint64 length, that many bytes and 8 more.
            int size = BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(36));
            int directory = 40 + size;
            int asset = checked((int)BinaryPrimitives.ReadUInt64LittleEndian(record.AsSpan(directory)));
            int offsets = directory + 8 + asset + 8;
            int count = BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(offsets));
            for (int index = 0; index < count; index++) {
                // The first 8 bytes of each description are overwritten with the segment's
                // absolute offset in the output, and the cursor moves on by the payload size.
                BinaryPrimitives.WriteUInt64LittleEndian(
                    record.AsSpan(offsets + 4 + index * 69), cursor);
                cursor = checked(cursor + payloads[payload++].Size);
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        var complete = false;
        try {
            using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Complete becomes true only after CreateNew succeeds, so the catch never deletes
                // a file that another writer already owns.
                complete = true;
                // Header bytes 28 to 32 are patched with the new total record length, which is
                // checked to fit in a uint32.
                BinaryPrimitives.WriteUInt32LittleEndian(pending.AsSpan(28), checked((uint)records.Sum(record => record.Length)));
                stream.Write(pending);
                foreach (var record in records) stream.Write(record);
                var buffer = new byte[1024 * 1024];
                foreach (var segment in payloads) {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var source = File.OpenRead(segment.Path);
                    source.Position = checked((long)segment.Offset);
                    CopyExactly(source, stream, checked((long)segment.Size), buffer, cancellationToken);
                }
            }
            var actual = ReadTable(output);
            // Verification parses the written file again and requires the same resource GUIDs in
            // the same order.
            if (actual.Count != resources.Count || !actual.Select(resource => resource.Guid).SequenceEqual(
                resources.Select(resource => resource.Guid)))
                throw new KingsArmsBuildException("Expanded runtime package failed its resource-table verification.");
            var written = actual.SelectMany(resource => resource.Segments).ToList();
            if (written.Count != payloads.Count)
                throw new KingsArmsBuildException("Expanded runtime package lost a segment.");
            using var output1 = File.OpenRead(output);
            for (int index = 0; index < written.Count; index++) {
                cancellationToken.ThrowIfCancellationRequested();
                using var source = File.OpenRead(payloads[index].Path);
                // For each segment, the size read back from the table must match the payload, and
                // the SHA-256 of the written bytes must equal that of the source range.
                if (written[index].Item3 != payloads[index].Size || !HashSegment(output1, written[index].Item2, written[index].Item3).SequenceEqual(
                    HashSegment(source, payloads[index].Offset, payloads[index].Size)))
                    throw new KingsArmsBuildException("Expanded runtime package differs from its locked source segments.");
            }
            // This returns the number of cache entries merged after orphans were filtered out.
            return cached.Count;
        } catch {
            if (complete) File.Delete(output);
            throw;
        }
    }

    /// <summary>
    /// This parses the cache as a 20-byte header ("RDC0", a zero uint32, an entry count and a table
    /// byte length) followed by 145-byte entries and then the payloads.
    /// </summary>
    private static List<Cached> Read(string path) {
        using var stream = File.OpenRead(path);
        var header = new byte[20];
        stream.ReadExactly(header);
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        ulong table = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(12));
        if (Encoding.ASCII.GetString(header, 0, 4) != "RDC0" ||
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) != 0
            || count > 100_000 || table != count * 145UL || table > (ulong)(stream.Length - 20))
            throw new KingsArmsBuildException("Unsupported or damaged contest runtime cache: " + path);
        var table1 = new byte[checked((int)table)];
        stream.ReadExactly(table1);
        var result = new List<Cached>();
        // Payloads must be packed back to back after the table. With 2 entries the table is 290
        // bytes, so the first payload sits at 310; if its uncompressed size is 100, the next must
        // start at 410.
        ulong cursor = (ulong)20 + table;
        var expected = new byte[] { 250, 250, 250, 250 };
        for (int index = 0; index < count; index++) {
            var entry = table1.AsSpan(index * 145, 145);
            ulong source = BinaryPrimitives.ReadUInt64LittleEndian(entry[48..]);
            ulong compressed = BinaryPrimitives.ReadUInt64LittleEndian(entry[56..]);
            ulong uncompressed = BinaryPrimitives.ReadUInt64LittleEndian(entry[64..]);
            byte type = entry[144];
            // Type must be 0 or 1, a type-0 entry must have equal compressed and uncompressed
            // sizes, and bytes 140 to 144 must all be 250.
            if (source != cursor || uncompressed > (ulong)(stream.Length - (long)source) ||
                compressed == 0 || uncompressed == 0 || type > 1 || type == 0 && compressed != uncompressed ||
                !entry.Slice(140, 4).SequenceEqual(expected))
                throw new KingsArmsBuildException("Invalid runtime-cache segment bounds or storage format: " + path);
            cursor = checked(source + uncompressed);
            // The description takes the three uint64 fields from entry bytes 48 to 72, then the 32
            // bytes from entry bytes 16 to 48 at position 24, leaves bytes 56 to 68 zero, and ends
            // with the type byte.
            var description = new byte[69];
            entry.Slice(48, 24).CopyTo(description);
            entry.Slice(16, 32).CopyTo(description.AsSpan(24));
            description[68] = type;
            result.Add(new Cached(new Guid(entry[..16].ToArray()), new Payload(
                path, source, uncompressed, description)));
        }
        // The last payload must end exactly at the end of the file, so trailing bytes are
        // rejected.
        if (cursor != (ulong)stream.Length)
            throw new KingsArmsBuildException("Runtime cache has unaccounted payload bytes: " + path);
        return result;
    }

    /// <summary>
    /// This copies exactly the requested number of bytes through the shared buffer, checking for
    /// cancellation on each chunk, and throws if the source ends early.
    /// </summary>
    private static void CopyExactly(
        Stream source, Stream target, long remaining, byte[] buffer,
        CancellationToken cancellation) {
        while (remaining > 0) {
            cancellation.ThrowIfCancellationRequested();
            int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0) throw new KingsArmsBuildException("A runtime segment is truncated.");
            target.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// This seeks to the offset and hashes exactly size bytes with SHA-256, throwing if the stream
    /// ends early so that a short segment cannot match.
    /// </summary>
    private static byte[] HashSegment(Stream stream, ulong offset, ulong size) {
        stream.Position = checked((long)offset);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        var remaining = checked((long)size);
        while (remaining > 0) {
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0) throw new KingsArmsBuildException("An expanded segment is truncated.");
            hash.AppendData(buffer, 0, read);
            remaining -= read;
        }
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Description is the 69-byte segment entry that is written into a record, and Offset and Size
    /// locate its bytes in Path.
    /// </summary>
    private sealed record Payload(string Path, ulong Offset, ulong Size, byte[] Description);
    private sealed record Cached(Guid Asset, Payload Payload);
}
