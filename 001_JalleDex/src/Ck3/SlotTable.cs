using System.Runtime.CompilerServices;

namespace JalleDex.Ck3;

/// <summary>
/// Finds what a handle points at, by the slot it names.
///
/// The low 24 bits of a handle are the slot, so finding a handle is a read of that slot
/// in each table, either from the dump copy of the table or, where the dump shipped
/// without it, from live memory.
///
/// Walks the tables newest first.
/// </summary>
public sealed class SlotTable
{
    /// <summary>The low 24 bits of a handle are the slot. Everything above covers realm,
    /// khan and army.</summary>
    public const int IndexMask = 0x00FF_FFFF;

    private readonly IReadOnlyList<Table> _tables;
    private readonly IReadOnlyCollection<long> _vtables;
    private readonly ICk3Memory? _memory;
    private readonly int _stride;

    internal SlotTable(
        IReadOnlyList<Table> tables,
        int stride,
        IReadOnlyCollection<long>? vtables = null,
        ICk3Memory? memory = null)
    {
        // A null table list counts as none, so Loaded is false and At yields nothing.
        _tables = tables ?? Array.Empty<Table>();
        _vtables = vtables ?? Array.Empty<long>();

        _stride = stride;
        _memory = memory;
    }

    /// <summary>Whether an object of this class is one the table holds.</summary>
    public bool Accepts(long vtable)
    {
        foreach (var candidate in _vtables)
        {
            if (candidate == vtable) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether any table is loaded.
    /// </summary>
    public bool Loaded => _tables.Count > 0;

    /// <summary>How many heaps are searched. Zero means no match was ever
    /// <i>absent</i> - it was <i>unknown</i>.</summary>
    public int Tables => _tables.Count;

    /// <summary>How many of the heaps shipped without their index. A degraded snapshot
    /// and a consistent one are both <see cref="Tables"/>, and were the same to every
    /// question - this is how they are told apart.</summary>
    public int Degraded
    {
        get
        {
            int count = 0;
            foreach (var table in _tables)
            {
                // A table without a dump copy of its slots is the degraded kind.
                if (table.Slots is null) count++;
            }
            return count;
        }
    }

    public IEnumerable<long> At(int handle)
    {
        int index = handle & IndexMask;
        // The same slot is read in every table, so one handle can yield one value per table, the
        // last table's first.
        for (int i = _tables.Count - 1; i >= 0; i--)
        {
            var table = _tables[i];
            // Slots past a table's capacity are skipped rather than read beyond it.
            if (index >= table.Capacity) continue;

            // The multiply is done in long so a 24-bit slot times the stride cannot overflow.
            long offset = (long)index * _stride;
            long value;

            // Prefer the in-memory dump copy when present (cheap byte reads).
            // When the dump shipped without its index the table is handle-
            // only: read the live entry through the same ReadInt64 path the
            // rest of the engine uses. Either way the consumer sees an
            // eight-byte little-endian value at `index * stride`.
            if (table.Slots is { } bytes)
            {
                // A dump copy shorter than its capacity suggests is bounds-checked so the
                // eight-byte read stays inside it.
                if (offset < 0 || offset + 8 > bytes.Length) continue;
                value = BitConverter.ToInt64(bytes, (int)offset);
            }
            else if (_memory is not null &&
                     _memory.ReadInt64(table.Base + offset) is { } live)
            {
                value = live;
            }
            else
            {
                continue;
            }

            // Zero is empty, small values are handles, and nothing addressable is
            // down here.
            if (value <= 0x0001_0000L || value >= 0x0000_7FFF_FFFF_FFFFL) continue;
            yield return value;
        }
    }

    /// <summary>
    /// Empty has no tables, so Loaded is false and every lookup yields nothing.
    /// </summary>
    public static SlotTable Empty { get; } = new(Array.Empty<Table>(), 0x10);

    internal readonly record struct Table(byte[]? Slots, long Base, uint Capacity);
}
