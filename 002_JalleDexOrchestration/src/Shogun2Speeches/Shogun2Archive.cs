/*
 * Opens a classic uncompressed PFH3 pack file, reads its index once into a name-to-range map, and
 * then serves entries by seeking the same open stream. The constructor validates the whole index
 * up front, so every entry it keeps lies back to back from the payload start to the end of the
 * file. Callers dispose it to close the file.
 */
using System.Buffers.Binary;
using System.Text;

namespace JalleDex.Orchestration.Shogun2Speeches;

internal sealed class Shogun2Archive : IDisposable
{
    const int HeaderSize = 32;
    const int MaxIndexBytes = 16 * 1024 * 1024;

    readonly FileStream _stream;
    readonly Dictionary<string, (long Offset, int Size)> _entries;

    /// <summary>
    /// If reading the index throws, the stream is closed before the exception propagates, because
    /// no object reaches the caller to dispose.
    /// </summary>
    internal Shogun2Archive(string path)
    {
        _stream = File.OpenRead(path);
        try
        {
            _entries = ReadIndex(_stream);
        }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    internal IEnumerable<string> Names => _entries.Keys;

    /// <summary>
    /// Returns null for an unknown name, and the lookup ignores case. A zero-size entry, or one
    /// larger than limit, throws rather than allocating.
    /// </summary>
    internal byte[]? Read(string name, int limit)
    {
        if (!_entries.TryGetValue(name, out var range)) return null;
        if (range.Size is <= 0 || range.Size > limit)
            throw new InvalidDataException($"Unexpected size for archive entry {name}.");
        _stream.Position = range.Offset;
        var data = new byte[range.Size];
        _stream.ReadExactly(data);
        return data;
    }

    static Dictionary<string, (long Offset, int Size)> ReadIndex(Stream stream)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        stream.ReadExactly(header);
        var version = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        if (!header[..4].SequenceEqual("PFH3"u8) || version is not (1 or 2))
            throw new InvalidDataException(
                "Expected an uncompressed classic Shogun 2 PFH3 archive.");

        var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(header[16..]);
        var indexSize = BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
        var indexSizeSize = BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
        // The payload starts after the header, a skipped block of indexSize bytes, and the index
        // itself.
        var payloadOffset = HeaderSize + indexSize + (long)indexSizeSize;
        // Each entry takes at least five index bytes, so a count above indexSizeSize / 5 cannot
        // fit.
        if (indexSizeSize > MaxIndexBytes || entryCount > indexSizeSize / 5 ||
            payloadOffset > stream.Length)
            throw new InvalidDataException("Invalid Shogun 2 archive index length.");

        stream.Position = HeaderSize + indexSize;
        var index = new byte[(int)indexSizeSize];
        stream.ReadExactly(index);

        var entries = new Dictionary<string, (long Offset, int Size)>(
            (int)entryCount, StringComparer.OrdinalIgnoreCase);
        var offset = payloadOffset;
        var cursor = 0;
        // Each entry is a little-endian size followed by a zero-terminated Latin-1 name, and
        // offsets accumulate. For example, with the payload at 1000 and sizes 10 and 20, the
        // entries start at 1000 and 1010 and the file must end at 1030.
        for (var i = 0; i < entryCount; i++)
        {
            if (cursor > index.Length - 6)
                throw new InvalidDataException("Truncated Shogun 2 archive entry.");
            var size = BinaryPrimitives.ReadInt32LittleEndian(index.AsSpan(cursor));
            var end = Array.IndexOf(index, (byte)0, cursor + 4);
            if (end <= cursor + 4 || size < 0 || offset + size > stream.Length)
                throw new InvalidDataException("Invalid Shogun 2 archive entry.");
            var name = Encoding.Latin1.GetString(index, cursor + 4, end - cursor - 4)
                .Replace('/', '\\');
            if (!entries.TryAdd(name, (offset, size)))
                throw new InvalidDataException($"Duplicate archive entry {name}.");
            cursor = end + 1;
            offset += size;
        }
        // Leftover index bytes, or payload bytes not covered by any entry, both reject the file.
        if (cursor != index.Length || offset != stream.Length)
            throw new InvalidDataException(
                "Shogun 2 archive index and payload lengths differ.");
        return entries;
    }

    public void Dispose() => _stream.Dispose();
}
