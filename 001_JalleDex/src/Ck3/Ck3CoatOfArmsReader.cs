/*
 * Reads one coat of arms out of CK3's memory and turns it into a LiveCoatOfArmsRead holding a
 * pattern, colours, emblems and placements. Create finds the database address once, through a
 * module global and the game state. ReadForTitle and ReadById then look the id up in the hash
 * table, which is read in one block, cached, and rewalked once on a miss. The first render
 * description is always read, and a second one is read when quartering asks for it. Each
 * description gives a pattern, three colour slots and its coloured emblems with their placements,
 * and most failures come back as a Failed read with a reason rather than an exception.
 */
using System.Buffers;
using System.Buffers.Binary;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Where CK3 keeps a coat of arms, and the whole of one read in a single pass.
///
/// The root global leads to the game state, which holds the coat-of-arms database; the
/// database holds a hash table of buckets, each with an occupied flag, a key and an entry.
/// The global is resolved through <see cref="Ck3DatabaseGlobals"/>.
/// </summary>
public sealed class Ck3CoatOfArmsReader
{
    /// <summary>Any coat declaring more emblems than this is a wrong read.</summary>
    private const int MaximumEmblems = 64;

    /// <summary>Any emblem declaring more placements than this is a wrong read.</summary>
    private const int MaximumInstances = 64;

    /// <summary>A table declaring more buckets than this is not a table.</summary>
    private const long MaximumBuckets = 1 << 20;

    private readonly ICk3Memory _process;
    private readonly Ck3Layout _layout;
    private readonly long _database;
    /// <summary>
    /// Null both before the first read and after a failed one; _readTable tells these apart, and
    /// _tableProblem keeps the reason from the last failed read.
    /// </summary>
    private Dictionary<int, long>? _table;
    private bool _readTable;
    private string _tableProblem = string.Empty;

    /// <summary>
    /// Only Create calls this, so _database always lies inside a game state pointer that passed
    /// Plausible.
    /// </summary>
    private Ck3CoatOfArmsReader(ICk3Memory process, Ck3Layout layout, long database)
    {
        _process = process;
        _layout = layout;
        _database = database;
    }

    /// <summary>The root global's target differs every launch, so it is read,
    /// not remembered.</summary>
    public static Ck3CoatOfArmsReader? Create(ICk3Memory process, Ck3Layout layout, out string problem)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(layout);

        // The symbol is an offset into the module, not an address. A non-empty reason from the
        // lookup is passed on as it stands; otherwise the build is named in the message.
        if (!Ck3DatabaseGlobals.For(layout.Tables, out var why).TryGetValue("CCoatOfArmsScriptDatabase", out var symbol))
        {
            problem = why.Length > 0 ? why : $"CK3 {layout.Build} has no known coat-of-arms database global";
            return null;
        }

        // The global's address is the module base plus the symbol, and the root pointer is the
        // value stored there.
        var global = process.ModuleBase.ToInt64() + symbol;
        if (process.ReadInt64(global) is not { } root || !Plausible(root))
        {
            problem = "CK3's coat-of-arms root global is empty — no campaign is loaded";
            return null;
        }

        if (process.ReadInt64(root + layout.CoatOfArmsGameState) is not { } state || !Plausible(state))
        {
            problem = "CK3's game state could not be read from the coat-of-arms root";
            return null;
        }

        // The database sits inside the game state at a fixed offset, so this is an addition, not a
        // further pointer read.
        var database = state + layout.CoatOfArmsDatabase;
        problem = string.Empty;
        return new Ck3CoatOfArmsReader(process, layout, database);
    }

    /// <summary>
    /// Read the coat a title carries for itself, resolved to names and colours.
    /// </summary>
    public LiveCoatOfArmsRead ReadForTitle(long titleAddress)
    {
        if (_process.ReadInt32(titleAddress + _layout.TitleCoatOfArms) is not { } coatId)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, "the title's coat-of-arms id could not be read");
        }

        // A negative id means the title has no coat of its own, so it is refused before any table
        // work.
        if (coatId < 0)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, "this title carries no coat of arms of its own");
        }

        return ReadById(coatId);
    }

    /// <summary>Minus one is "no coat of arms", and is never looked up.</summary>
    public LiveCoatOfArmsRead ReadById(int coatId)
    {
        if (coatId < 0)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, "there is no coat of arms to read (id -1)");
        }

        if (!TryFindCoatOfArms(coatId, out var coat, out var why))
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, why);
        }

        return ReadCoatOfArms(coat);
    }

    /// <summary>
    /// The table is rewalked once on a miss, so a record added after the first
    /// read does not refuse a title for as long as this reader lives.
    /// </summary>
    private bool TryFindCoatOfArms(int id, out long coat, out string problem)
    {
        if (TryFindIn(Table(refresh: false), id, out coat, out problem))
        {
            return true;
        }

        // A null table here means the table read itself failed. Rereading is skipped, and that
        // failure stays cached for the life of this reader because Table returns the cached null
        // whenever no refresh is asked for.
        if (_table is null)
        {
            return false;
        }

        return TryFindIn(Table(refresh: true), id, out coat, out problem);
    }

    private bool TryFindIn(Dictionary<int, long>? table, int id, out long coat, out string problem)
    {
        coat = 0L;
        if (table is null)
        {
            problem = _tableProblem;
            return false;
        }

        if (!table.TryGetValue(id, out var found))
        {
            problem = $"coat of arms {id} is not in CK3's table";
            return false;
        }

        // An entry is rejected if its address lies outside the Plausible range, even when its key
        // matches.
        if (!Plausible(found))
        {
            problem = $"coat of arms {id} is filed under an unreadable address";
            return false;
        }

        coat = found;
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Every occupied bucket of CK3's coat-of-arms table, by id. Read once and
    /// kept until a refresh is asked for.
    /// </summary>
    private Dictionary<int, long>? Table(bool refresh)
    {
        // After any attempt, successful or not, the cached result is returned until a refresh is
        // asked for.
        if (_readTable && !refresh)
        {
            return _table;
        }

        _readTable = true;
        // The old table is dropped before the walk, so a failed refresh leaves null rather than
        // stale entries.
        _table = null;

        if (_process.ReadInt64(_database + _layout.CoatOfArmsBucketArray) is not { } array ||
            _process.ReadInt32(_database + _layout.CoatOfArmsBucketMask) is not { } mask ||
            !Plausible(array))
        {
            _tableProblem = "CK3's coat-of-arms table could not be read";
            return null;
        }

        // The mask is widened to long before adding one, so an int.MaxValue mask cannot wrap. For
        // example, a mask of 1023 gives 1024 buckets, while a mask of -1 gives 0 and is refused by
        // the check below.
        var buckets = mask + 1L;
        if (mask < 0 || buckets > MaximumBuckets)
        {
            _tableProblem = $"CK3's coat-of-arms table declares {buckets:N0} buckets, which is not a table";
            return null;
        }

        // With at most 2^20 buckets, checked arithmetic throws OverflowException rather than
        // wrapping if buckets times stride passes int.MaxValue.
        var size = checked((int)(buckets * _layout.CoatOfArmsBucketStride));
        var raw = _process.Read(array, size);
        if (raw is null)
        {
            _tableProblem = $"CK3's coat-of-arms table ({size:N0} bytes) could not be read";
            return null;
        }

        var table = new Dictionary<int, long>();
        // The bound keeps every bucket wholly inside raw, so a short read is never indexed past
        // its end.
        for (var at = 0; at + _layout.CoatOfArmsBucketStride <= raw.Length; at += _layout.CoatOfArmsBucketStride)
        {
            if (raw[at + _layout.CoatOfArmsBucketOccupied] == 0)
            {
                continue;
            }

            // If two occupied buckets share a key, TryAdd keeps the first one met and ignores the
            // later one.
            table.TryAdd(
                BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(at + _layout.CoatOfArmsBucketKey)),
                BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(at + _layout.CoatOfArmsBucketValue)));
        }

        _table = table;
        return _table;
    }

    private LiveCoatOfArmsRead ReadCoatOfArms(long coat)
    {
        var raw = _process.Read(coat, _layout.CoatOfArmsSize);
        if (raw is null)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, "the coat of arms could not be read");
        }

        // The render array pointer and its count come from the coat's own bytes, both at layout
        // offsets.
        var array = BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(_layout.CoatOfArmsRenderArray));
        var count = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(_layout.CoatOfArmsRenderCount));
        if (!Plausible(array) || count <= 0)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, "the coat of arms holds no render description");
        }

        // A failure of the first description is returned unchanged, because quartering cannot be
        // judged without it.
        var first = ReadRenderDescription(array);
        if (first.Outcome != LiveCoatOfArmsReadOutcome.Read)
        {
            return first;
        }

        var chosen = first;
        string? note = null;
        if (count > 1)
        {
            // Element 0 is drawn as it is; any other element means the second
            // render description is read instead.
            var element = LiveCoatOfArmsQuartering.ElementToDraw(first.CoatOfArms);
            // For example, with count 2 and ElementToDraw returning 0, the first description is
            // reused. Any non-zero element instead reads the description one stride after the
            // first.
            chosen = element == 0
                ? first
                : ReadRenderDescription(array + _layout.CoatOfArmsRenderStride);
            if (chosen.Outcome != LiveCoatOfArmsReadOutcome.Read)
            {
                return chosen;
            }

            // The note records the count and the chosen element, and is attached as Approximation
            // only when there was more than one description.
            note = LiveCoatOfArmsQuartering.Note(count, element);
        }

        // Usability is judged on the chosen description, not on the first one.
        if (!chosen.CoatOfArms.IsUsable)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused,
                "the coat of arms names no pattern and no emblem");
        }

        return note is null ? chosen : chosen with { Approximation = note };
    }

    private LiveCoatOfArmsRead ReadRenderDescription(long array)
    {
        // The whole description is read as one block for its fixed fields. The pattern is read
        // separately from the process because Ck3String.Read is given an address, not these bytes.
        var raw = _process.Read(array, _layout.CoatOfArmsRenderStride);
        if (raw is null)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, "the render description could not be read");
        }

        if (Ck3String.Read(_process, array + _layout.RenderPattern) is not { } pattern)
        {
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Refused, "the coat of arms' pattern could not be read");
        }

        var colors = ColorsAt(raw, _layout.RenderColor1, _layout.RenderColorStride);

        if (!TryReadEmblems(raw, array, out var emblems, out var why))
        {
            // Emblem failures are reported as Corrupt, while every other failure in this reader is
            // Refused.
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.Corrupt, why);
        }

        return LiveCoatOfArmsRead.Success(new LiveCoatOfArms(pattern, colors, emblems));
    }

    /// <summary>Any read that produces a pointer that could not then be
    /// followed is already wrong.</summary>
    private bool TryReadEmblems(
        byte[] description,
        long descriptionAddress,
        out IReadOnlyList<LiveCoatOfArmsEmblem> emblems,
        out string problem)
    {
        emblems = Array.Empty<LiveCoatOfArmsEmblem>();

        var array = BinaryPrimitives.ReadInt64LittleEndian(description.AsSpan(_layout.RenderColoredEmblemArray));
        var count = BinaryPrimitives.ReadInt32LittleEndian(description.AsSpan(_layout.RenderColoredEmblemCount));
        // Zero emblems is a valid coat. The array pointer is not checked in that case, because it
        // is never followed.
        if (count == 0)
        {
            problem = string.Empty;
            return true;
        }

        // Counts are accepted only from 1 to MaximumEmblems, and only with a Plausible array
        // pointer.
        if (count < 0 || count > MaximumEmblems || !Plausible(array))
        {
            problem = $"the coat of arms declares {count} colored emblems, which is not a coat of arms";
            return false;
        }

        var result = new List<LiveCoatOfArmsEmblem>(count);
        for (var index = 0; index < count; index++)
        {
            // Each emblem is read on its own from the array address plus index times
            // ColoredEmblemStride. Its texture is read from process memory rather than from raw.
            var address = array + (long)index * _layout.ColoredEmblemStride;
            var raw = _process.Read(address, _layout.ColoredEmblemStride);
            if (raw is null)
            {
                problem = $"colored emblem {index + 1} of {count} could not be read";
                return false;
            }

            if (Ck3String.Read(_process, address + _layout.ColoredEmblemTexture) is not { } texture ||
                string.IsNullOrWhiteSpace(texture))
            {
                problem = $"colored emblem {index + 1} of {count} names no texture";
                return false;
            }

            if (!TryReadInstances(raw, out var instances, out var why))
            {
                problem = $"colored emblem '{texture}': {why}";
                return false;
            }

            result.Add(new LiveCoatOfArmsEmblem(
                texture,
                ColorsAt(raw, _layout.ColoredEmblemColor1, _layout.EmblemColorStride),
                instances));
        }

        emblems = result;
        problem = string.Empty;
        return true;
    }

    private bool TryReadInstances(byte[] emblem, out IReadOnlyList<LiveCoatOfArmsInstance> instances, out string problem)
    {
        instances = Array.Empty<LiveCoatOfArmsInstance>();

        var array = BinaryPrimitives.ReadInt64LittleEndian(emblem.AsSpan(_layout.ColoredEmblemInstanceArray));
        var count = BinaryPrimitives.ReadInt32LittleEndian(emblem.AsSpan(_layout.ColoredEmblemInstanceCount));

        if (count == 0)
        {
            // An emblem with no placements is drawn once, at the default placement.
            instances = new[] { LiveCoatOfArmsInstance.Default };
            problem = string.Empty;
            return true;
        }

        // Counts are limited to MaximumInstances, which also keeps count * EmblemInstanceStride
        // small in the single block read below.
        if (count < 0 || count > MaximumInstances || !Plausible(array))
        {
            problem = $"it declares {count} placements";
            return false;
        }

        if (_process.Read(array, count * _layout.EmblemInstanceStride) is not { } raw)
        {
            problem = $"its {count} placement(s) could not be read";
            return false;
        }

        var result = new List<LiveCoatOfArmsInstance>(count);
        for (var index = 0; index < count; index++)
        {
            // Each placement is decoded at index times the stride inside that one block. The first
            // implausible placement refuses the whole emblem.
            var instance = DecodeInstance(raw, index * _layout.EmblemInstanceStride, _layout);
            if (!instance.IsPlausible)
            {
                problem = $"placement {index + 1} of {count} holds numbers CK3 would not write";
                return false;
            }

            result.Add(instance);
        }

        instances = result;
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// One element of an emblem's instance array: position, scale and rotation.
    /// </summary>
    public static LiveCoatOfArmsInstance DecodeInstance(byte[] bytes, int at, Ck3Layout layout) =>
        new(
            BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(at + layout.InstancePositionX)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(at + layout.InstancePositionY)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(at + layout.InstanceScaleX)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(at + layout.InstanceScaleY)),
            BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + layout.InstanceRotation)));

    /// <summary>
    /// Three slots lie at first, first + stride and first + 2 * stride; for example, first 16 and
    /// stride 8 give 16, 24 and 32. A slot is null when its present byte is zero or lies past the
    /// end of raw.
    /// </summary>
    private LiveCoatOfArmsColors ColorsAt(byte[] raw, int first, int stride)
    {
        LiveColor? Slot(int index)
        {
            var at = first + (index * stride);
            return at + _layout.ColorSlotPresent < raw.Length &&
                raw[at + _layout.ColorSlotPresent] != 0
                ? LiveColor.FromPackedArgb(BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(at + _layout.ColorSlotValue)))
                : null;
        }

        return new LiveCoatOfArmsColors(Slot(0), Slot(1), Slot(2));
    }

    /// <summary>
    /// Accepts only addresses strictly between 0x10000 and 0x7FFFFFFFFFFF, which rejects null,
    /// small integers and negative values read as pointers.
    /// </summary>
    private static bool Plausible(long address) => address > 0x10000 && address < 0x7FFFFFFFFFFF;
}
