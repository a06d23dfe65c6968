namespace JalleDex.Ck3;

/// <summary>
/// CK3's object databases (TPdxRefDatabase&lt;C&gt;): where each class's databases stand in the running game,
/// and the objects in their slots — walked whole, snapshotted as slot tables, or resolved one handle at a time.
/// </summary>
/// <remarks>
/// A database is found at its build's known global when there is one, else by the singleton locator, else
/// by sweeping the game's private memory for objects whose first word is the database's vtable.
/// </remarks>
public sealed class Ck3RefDatabase
{
    /// <summary>How a sweep of one class's databases went: the objects it met, and whether it met every slot.</summary>
    public sealed record SweepCensus(int Objects, bool Complete, string Why);

    readonly ICk3Memory _memory;
    readonly Ck3Image _image;
    readonly Ck3Layout _layout;
    readonly IProgress<Ck3ScanProgress>? _progress;
    readonly ICk3SingletonLocator? _locator;
    readonly long _moduleBase;
    readonly IReadOnlyDictionary<string, long> _globals;
    readonly Dictionary<string, IReadOnlyList<long>> _found = new(StringComparer.Ordinal);

    public Ck3RefDatabase(ICk3Memory memory, Ck3Image image, Ck3Layout layout,
        IProgress<Ck3ScanProgress>? progress, ICk3SingletonLocator? locator)
    {
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
        _image = image ?? throw new ArgumentNullException(nameof(image));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _progress = progress;
        _locator = locator;
        _moduleBase = memory.ModuleBase.ToInt64();
        _globals = Ck3DatabaseGlobals.For(layout.Tables, out _);
    }

    /// <summary>What was found, by class, for the on-disk cache.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<long>> Found => _found;

    /// <summary>Hand in databases remembered from an earlier open of this same process.</summary>
    public void Seed(IReadOnlyDictionary<string, IReadOnlyList<long>> databases)
    {
        foreach (var (name, addresses) in databases) _found[name] = addresses;
    }

    /// <summary>The databases of one class, oldest first; empty when none is found.</summary>
    public IReadOnlyList<long> Find(string className)
    {
        if (_found.TryGetValue(className, out var known)) return known;
        IReadOnlyList<long> found = Array.Empty<long>();
        if (_globals.TryGetValue(className, out var rva) && Bound(_moduleBase + rva) is not null)
            found = new[] { _moduleBase + rva };
        else if (_locator?.Locate(new[] { Ck3Image.RefDatabaseOf(className) }, out _) is { } located
                 && located.TryGetValue(Ck3Image.RefDatabaseOf(className), out var at) && at.Count > 0)
            found = at;
        else if (_moduleBase != 0)
            found = Sweep(_image.RefDatabaseVtableRvas(className).Select(v => _moduleBase + v).ToHashSet());
        _found[className] = found;
        return found;
    }

    /// <summary>Whether every named class has a database holding objects: a campaign is loaded.</summary>
    public bool CampaignPresent(IEnumerable<string> classNames) =>
        classNames.All(name => Find(name).Any(db => Bound(db) is > 0));

    /// <summary>The vtables of a class's objects, as addresses in the running game.</summary>
    public IReadOnlyList<long> VtablesOf(string className) =>
        _image.VtableRvas(className).Select(rva => _moduleBase + rva).ToList();

    public IReadOnlyDictionary<int, long> Walk(IReadOnlyList<long> databases, string className, int idOffset) =>
        Walk(databases, className, idOffset, out _);

    /// <summary>Every object in the databases by its id; a later database's object wins an id.</summary>
    public IReadOnlyDictionary<int, long> Walk(IReadOnlyList<long> databases, string className, int idOffset, out SweepCensus census)
    {
        var objects = new Dictionary<int, long>();
        int unread = 0;
        foreach (var db in databases)
        {
            if (Slots(db) is not { } table) { unread++; continue; }
            for (int slot = Math.Max(0, _layout.DatabaseFirstSlot); slot < table.Capacity; slot++)
            {
                long at = (long)slot * _layout.DatabaseSlotStride;
                if (at + 8 > table.Slots!.Length) break;
                long pointer = BitConverter.ToInt64(table.Slots, (int)at);
                if (!IsPointer(pointer)) continue;
                if (_memory.ReadInt32(pointer + idOffset) is { } id) objects[id] = pointer;
                else unread++;
            }
        }
        census = new SweepCensus(objects.Count, unread == 0 && databases.Count > 0,
            databases.Count == 0 ? $"no {className} database was found"
            : unread == 0 ? string.Empty : $"{unread} of the {className} slots or databases did not read");
        return objects;
    }

    /// <summary>The databases' slots copied now, so a whole scan sees one state.</summary>
    public SlotTable Snapshot(IReadOnlyList<long> databases, string className) =>
        new(databases.Select(Slots).Where(t => t is not null).Select(t => t!.Value).ToList(),
            _layout.DatabaseSlotStride, VtablesOf(className), _memory);

    /// <summary>The databases' slots read live, one handle at a time.</summary>
    public SlotTable Lazy(IReadOnlyList<long> databases, string className) =>
        new(databases.Select(db => (_memory.ReadInt64(db + _layout.DatabaseSlotArray), Bound(db)))
                .Where(t => t.Item1 is { } a && IsPointer(a) && t.Item2 is > 0)
                .Select(t => new SlotTable.Table(null, t.Item1!.Value, (uint)t.Item2!.Value)).ToList(),
            _layout.DatabaseSlotStride, VtablesOf(className), _memory);

    /// <summary>The object a handle names, checked by its id; newest database first.</summary>
    public long? Resolve(IReadOnlyList<long> databases, string className, int idOffset, int handle)
    {
        foreach (var candidate in Lazy(databases, className).At(handle))
            if (_memory.ReadInt32(candidate + idOffset) == handle) return candidate;
        return null;
    }

    int? Bound(long database) =>
        _memory.ReadInt32(database + _layout.DatabaseBound) is { } bound && bound >= 0 && bound <= SlotTable.IndexMask + 1 ? bound : null;

    SlotTable.Table? Slots(long database)
    {
        if (_memory.ReadInt64(database + _layout.DatabaseSlotArray) is not { } array || !IsPointer(array)
            || Bound(database) is not { } bound) return null;
        return _memory.Read(array, bound * _layout.DatabaseSlotStride) is { } bytes
            ? new SlotTable.Table(bytes, array, (uint)bound) : null;
    }

    /// <summary>Every 8-byte-aligned word in the game's private memory that is one of the vtables.</summary>
    List<long> Sweep(HashSet<long> vtables)
    {
        var hits = new List<long>();
        if (vtables.Count == 0) return hits;
        var regions = _memory.PrivateRegions().ToList();
        long total = regions.Sum(r => r.Size), done = 0;
        const int Chunk = 1 << 20;
        foreach (var (start, size) in regions)
        {
            for (long offset = 0; offset < size; offset += Chunk)
            {
                int length = (int)Math.Min(Chunk, size - offset);
                if (_memory.Read(start + offset, length) is { } bytes)
                    for (int i = 0; i + 8 <= bytes.Length; i += 8)
                        if (vtables.Contains(BitConverter.ToInt64(bytes, i))) hits.Add(start + offset + i);
                done += length;
                _progress?.Report(new Ck3ScanProgress(done, total, regions.Count, hits.Count));
            }
        }
        return hits;
    }

    static bool IsPointer(long value) => value > 0x10000 && value < 0x7FFF_FFFF_FFFF;
}
