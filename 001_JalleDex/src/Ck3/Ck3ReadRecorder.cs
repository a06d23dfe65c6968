using System.Globalization;

namespace JalleDex.Ck3;

/// <summary>
/// An <see cref="ICk3Memory"/> that remembers what it read, so a live
/// session's evidence can leave the machine it was taken on. Reads
/// pass through untouched — a recorder must never change a read, only
/// keep a copy of it.
/// </summary>
public sealed class Ck3ReadRecorder : ICk3Memory
{
    private readonly ICk3Memory _inner;
    /// <summary>
    /// Kept in read order, with repeats of the same address. Capture keeps only the last copy for
    /// each address and length.
    /// </summary>
    private readonly List<Ck3CapturedRegion> _regions = new();
    /// <summary>
    /// Maps a character handle to its last resolved address. A later resolution of the same handle
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<int, long> _characters = new();

    /// <param name="inner">The live memory being observed.</param>
    public Ck3ReadRecorder(ICk3Memory inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <inheritdoc/>
    public int Pid => _inner.Pid;
    /// <inheritdoc/>
    public nint ModuleBase => _inner.ModuleBase;
    /// <inheritdoc/>
    public long ModuleSize => _inner.ModuleSize;
    /// <inheritdoc/>
    public string ExePath => _inner.ExePath;
    /// <inheritdoc/>
    public string Instance => _inner.Instance;
    /// <inheritdoc/>
    public long Reads => _inner.Reads;

    /// <summary>Every region that was read, in the order it was read.</summary>
    public IReadOnlyList<Ck3CapturedRegion> Regions => _regions;

    /// <inheritdoc/>
    public byte[] Read(long address, int length)
    {
        // A failed read returns null and leaves no record.
        byte[] got = _inner.Read(address, length);
        if (got is not null)
        {
            // Stores a copy, so a caller changing the returned array cannot alter what was
            // captured.
            _regions.Add(new(address, (byte[])got.Clone()));
        }
        return got;
    }

    /// <inheritdoc/>
    public int? ReadInt32(long address)
    {
        // Goes through this class's own Read so the four bytes are recorded. The value is decoded
        // in the machine's byte order.
        byte[] b = Read(address, 4);
        return b is null ? null : BitConverter.ToInt32(b, 0);
    }

    /// <inheritdoc/>
    public long? ReadInt64(long address)
    {
        // Recorded like ReadInt32. ReadAscii and PrivateRegions pass straight to the inner memory
        // and leave no copy.
        byte[] b = Read(address, 8);
        return b is null ? null : BitConverter.ToInt64(b, 0);
    }

    /// <inheritdoc/>
    public string ReadAscii(long address, int maxLength = 64) =>
        _inner.ReadAscii(address, maxLength);

    /// <inheritdoc/>
    public IEnumerable<(long Address, long Size)> PrivateRegions(
        bool writableOnly = true) => _inner.PrivateRegions(writableOnly);

    /// <summary>
    /// Wraps a handle-to-address function so that every answer it
    /// resolves is remembered for the capture. Unresolved handles are
    /// not recorded.
    /// </summary>
    public Func<int, long?> Remember(Func<int, long?> resolve)
    {
        if (resolve is null)
        {
            throw new ArgumentNullException(nameof(resolve));
        }
        return handle =>
        {
            long? r = resolve(handle);
            if (r.HasValue)
            {
                // Only resolved handles are stored. A null answer leaves any earlier address for
                // that handle in place.
                _characters[handle] = r.Value;
            }
            return r;
        };
    }

    /// <summary>
    /// The capture so far, stamped with the build and this session's
    /// module base, keeping the last read for each address and length.
    /// </summary>
    public Ck3ReadCapture Capture(string build, DateTime capturedUtc) => new(
        build,
        ModuleBase.ToInt64(),
        capturedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        new Dictionary<int, long>(_characters),
        _regions
            .GroupBy(r => (r.Address, r.Bytes.Length))
            .Select(g => g.Last())
            .ToList());
}

/// <summary>One region copied out of game memory at a moment in time.</summary>
public sealed record Ck3CapturedRegion(long Address, byte[] Bytes);
