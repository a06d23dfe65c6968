namespace JalleDex.Ck3;

/// <summary>
/// One reading of a character's court grandeur: the score, the level it is at,
/// the level the game shows, and any grace period that holds an earlier level.
/// </summary>
public sealed record Ck3CourtGrandeurReading(
    Ck3CourtGrandeurStatus Status,
    string                 Why,
    long                   Court       = 0,
    long                   DormantCourt = 0,
    long                   Value       = 0,
    long                   Base        = 0,
    long                   Expected    = 0,
    int                    Level       = 0,
    int                    RawLevel    = 0,
    int                    ExpectedLevel = 0,
    int                    GraceLevel  = -1,
    int                    GraceEnd    = 0,
    bool                   InGrace     = false,
    int                    LevelCount  = 0)
{
    /// <summary>
    /// Only a Read status carries level fields; every other status leaves them at their defaults.
    /// </summary>
    public bool HasLevel => Status == Ck3CourtGrandeurStatus.Read;

    /// <summary>
    /// The reading as the shared model, for the text and report renderers.
    /// </summary>
    public global::JalleDex.Core.Ck3.CourtGrandeur ToModel() => Status switch
    {
        Ck3CourtGrandeurStatus.Read => new global::JalleDex.Core.Ck3.CourtGrandeur(
            global::JalleDex.Core.Ck3.CourtGrandeurKind.Read,
            Why,
            Level,
            Value / 100_000.0,
            Expected / 100_000.0,
            RawLevel,
            InGrace),
        Ck3CourtGrandeurStatus.NoCourt or Ck3CourtGrandeurStatus.NoRoyalCourtDlc
            => new global::JalleDex.Core.Ck3.CourtGrandeur(
                global::JalleDex.Core.Ck3.CourtGrandeurKind.None, Why),
        _ => new global::JalleDex.Core.Ck3.CourtGrandeur(
            global::JalleDex.Core.Ck3.CourtGrandeurKind.Unknown, Why),
    };
}

/// <summary>Every CK3 version's court-grandeur statics, keyed by build.</summary>
public static class Ck3CourtGrandeur
{
    /// <summary>The most grandeur thresholds a table may hold and still be read.</summary>
    public const int MostLevels = 64;

    /// <summary>How many times the court's grandeur is read before it is declared self-contradicting.</summary>
    public const int Attempts = 3;

    /// <summary>The date value CK3 stores as a court's grace end when no grace period runs (9999.1.1).</summary>
    public const int NoGraceDateValue = 131391240;

    /// <summary>The route to the court-grandeur statics for a build, or null with the reason.</summary>
    public static Ck3CourtGrandeurRoute? For(string? tables, out string problem)
    {
        if (!string.IsNullOrWhiteSpace(tables) && Known.TryGetValue(tables!, out var route))
        { problem = string.Empty; return route; }
        problem = "no court-grandeur statics are known for CK3 " + (tables ?? "(unknown build)")
                + "; they are RVAs into one specific executable";
        return null;
    }

    /// <summary>
    /// The level a score is at: the index of the first threshold it does not
    /// exceed, or the count of thresholds when it exceeds them all.
    /// </summary>
    public static int LevelOf(long value, IReadOnlyList<long> thresholds)
    {
        ArgumentNullException.ThrowIfNull(thresholds);
        for (var i = 0; i < thresholds.Count; i++)
            if (value <= thresholds[i]) return i;
        return thresholds.Count;
    }

    /// <summary>
    /// The level the game shows the court at: the held level while a grace
    /// period runs, the score's level otherwise.
    /// </summary>
    public static int ShownLevel(int graceEnd, int noGraceDate, int level, int graceLevel)
        => graceEnd != noGraceDate ? graceLevel : level;

    /// <summary>
    /// The threshold table, the no-grace date and the Royal Court DLC bit, read
    /// from the running game and checked rather than assumed.
    /// </summary>
    public static Ck3CourtGrandeurStatics? ReadStatics(ICk3Memory memory, Ck3CourtGrandeurRoute route,
                                                       out string problem)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(route);

        // Route fields are RVAs, so every static is found relative to the module base.
        var module = memory.ModuleBase.ToInt64();
        var array  = memory.ReadInt64(module + route.Levels);
        // The count sits LevelsCount bytes past the array pointer's slot, not past the array
        // itself.
        var count  = memory.ReadInt32(module + route.Levels + route.LevelsCount);
        if (array is not { } a || count is not { } n)
        { problem = "CK3's grandeur thresholds could not be read"; return null; }
        // The count is capped at MostLevels, so the read below is at most 512 bytes, and an empty
        // table is refused.
        if (n < 1 || n > MostLevels || !Plausible(a))
        { problem = $"CK3's grandeur thresholds do not look like a list (count {n}, at 0x{a:X})"; return null; }

        var bytes = memory.Read(a, n * 8);
        if (bytes is null)
        { problem = $"CK3's {n} grandeur thresholds could not be read"; return null; }
        var thresholds = Enumerable.Range(0, n).Select(i => BitConverter.ToInt64(bytes, i * 8)).ToArray();
        // Equal neighbours are allowed; only a drop between neighbours rejects the table.
        for (var i = 1; i < thresholds.Length; i++)
            if (thresholds[i] < thresholds[i - 1])
            {
                problem = "CK3's grandeur thresholds are not in ascending order, so they are not the list "
                        + "CK3 loaded: " + string.Join(", ", thresholds.Select(Fixed));
                return null;
            }

        if (memory.ReadInt32(module + route.NoGraceDate) is not { } noGrace)
        { problem = "CK3's no-grace date could not be read"; return null; }
        // The known value confirms the route's RVA points at the right static before any of the
        // table is used.
        if (noGrace != NoGraceDateValue)
        { problem = $"CK3's no-grace date reads {noGrace}, not 9999.1.1 ({NoGraceDateValue}), so the "
                  + "static is not the one this build's route names"; return null; }

        if (memory.ReadInt64(module + route.Features) is not { } features || !Plausible(features)
            || memory.Read(features + route.FeatureBits + route.RoyalCourtBit / 8, 1) is not { Length: 1 } bits)
        { problem = "CK3's DLC feature bits could not be read"; return null; }

        problem = string.Empty;
        // The bit index picks a byte and a bit within it; % binds tighter than <<. With
        // RoyalCourtBit 5 the byte read is FeatureBits + 0 and the mask is 1 << 5 = 0x20.
        return new Ck3CourtGrandeurStatics(thresholds, noGrace, (bits[0] & (1 << route.RoyalCourtBit % 8)) != 0);
    }

    /// <summary>
    /// Reads what a character's court holds. READ-ONLY: the realm, its court
    /// pointers, and the court's grandeur block.
    /// </summary>
    public static Ck3CourtGrandeurReading Read(ICk3Memory memory, Ck3Layout layout,
                                               long character, Ck3CourtGrandeurStatics statics)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(statics);
        if (!statics.RoyalCourtDlc)
            return new Ck3CourtGrandeurReading(Ck3CourtGrandeurStatus.NoRoyalCourtDlc,
                "the Royal Court DLC is not active in this game, so CK3 applies no court grandeur");

        if (memory.ReadInt64(character + layout.CharacterRealm) is not { } realm)
            return Unreadable("the realm pointer would not read");
        // A zero realm is a real state, not a failed read, so it reports NoCourt.
        if (realm == 0) return new Ck3CourtGrandeurReading(Ck3CourtGrandeurStatus.NoCourt, "rules no realm, so holds no royal court");
        if (!Plausible(realm)
            || memory.ReadInt64(realm + layout.RealmRoyalCourt) is not { } court
            || memory.ReadInt64(realm + layout.RealmDormantRoyalCourt) is not { } dormant)
            return Unreadable("the realm's court pointers would not read");

        // With no active court, a dormant court pointer is still reported so the caller can see
        // it.
        if (court == 0)
            return new Ck3CourtGrandeurReading(Ck3CourtGrandeurStatus.NoCourt,
                dormant == 0 ? "holds no royal court"
                             : "holds no active royal court, only a dormant one kept from a lost title",
                DormantCourt: dormant);
        // The court and dormant pointers are passed on even when unreadable, for diagnosis.
        if (!Plausible(court)) return Unreadable($"the court pointer 0x{court:X} is not one", court, dormant);

        var block = court + layout.RoyalCourtGrandeur;
        var thresholds = statics.Thresholds;

        string? last = null;
        // The game keeps running between reads, so one pass may mix old and new fields. A
        // contradiction is retried, but a failed read returns at once.
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            var value         = memory.ReadInt64(block + layout.GrandeurValue);
            var baseValue     = memory.ReadInt64(block + layout.GrandeurBase);
            var expected      = memory.ReadInt64(block + layout.GrandeurExpected);
            var graceLevel    = memory.ReadInt32(block + layout.GrandeurGraceLevel);
            var graceEnd      = memory.ReadInt32(block + layout.GrandeurGraceEnd);
            var level         = memory.ReadInt32(block + layout.GrandeurLevel);
            var expectedLevel = memory.ReadInt32(block + layout.GrandeurExpectedLevel);
            if (value is not { } v || baseValue is not { } b || expected is not { } e
                || graceLevel is not { } g || graceEnd is not { } end
                || level is not { } l || expectedLevel is not { } xl)
                return Unreadable("the court's grandeur would not read", court, dormant);

            last = Contradiction(v, e, l, xl, g, end, statics);
            // The last contradiction is kept so the final message can name it.
            if (last is not null) continue;

            // Contradiction has already ensured that a grace period here has a held level of 0 or
            // more.
            var inGrace = end != statics.NoGraceDate;
            var shown = ShownLevel(end, statics.NoGraceDate, l, g);
            return new Ck3CourtGrandeurReading(Ck3CourtGrandeurStatus.Read,
                Describe(shown, v, l, e, xl, inGrace, g, end),
                court, dormant, v, b, e, shown, l, xl, g, end, inGrace, thresholds.Count);
        }
        // Every attempt was read but contradicted itself; the count of levels is still reported.
        return new Ck3CourtGrandeurReading(Ck3CourtGrandeurStatus.SelfCheckFailed,
            $"the court's grandeur contradicts itself ({last}) on {Attempts} reads, so it is "
            + "not CK3's record or not this build's layout",
            court, dormant, LevelCount: thresholds.Count);
    }

    /// <summary>What a reading's own numbers have no right to be.</summary>
    static string? Contradiction(long value, long expected, int level, int expectedLevel,
                                 int graceLevel, int graceEnd, Ck3CourtGrandeurStatics statics)
    {
        var thresholds = statics.Thresholds;
        if (level != LevelOf(value, thresholds))
            return $"level {level} beside a grandeur of {Fixed(value)}, which is level "
                 + LevelOf(value, thresholds);
        if (expectedLevel != LevelOf(expected, thresholds))
            return $"expected level {expectedLevel} beside an expected {Fixed(expected)}, which is "
                 + $"level {LevelOf(expected, thresholds)}";
        // == and != share precedence and bind left to right, so this compares (no grace period)
        // with (held level negative). The two must agree: a grace period always has a held level,
        // and no grace period has none.
        if (graceEnd == statics.NoGraceDate != (graceLevel < 0))
            return graceEnd != statics.NoGraceDate
                 ? $"a grace period with no held level ({graceLevel})"
                 : $"a held level of {graceLevel} with no grace period";
        // Only -1 is accepted as "no held level"; any lower value counts as a contradiction.
        return graceLevel < -1 ? $"a held level of {graceLevel}" : null;
    }

    static string Describe(int shown, long value, int level, long expected, int expectedLevel,
        bool inGrace, int graceLevel, int graceEnd)
    {
        // Stored values are scaled by 100,000, so 1234567 shows as 12.35.
        var text = $"court grandeur level {shown}: grandeur {Fixed(value)}";
        if (inGrace)
        {
            // The date is stored as an int but described as unsigned; when it cannot be described,
            // the raw number is shown.
            var date = Ck3CampaignDate.Describe((uint)graceEnd) ?? $"date {graceEnd}";
            text += $" is level {level}, and level {graceLevel} is held until {date}";
        }
        return text + $"; the realm expects {Fixed(expected)} (level {expectedLevel})";
    }

    static Ck3CourtGrandeurReading Unreadable(string why, long court = 0, long dormant = 0)
        => new(Ck3CourtGrandeurStatus.Unreadable, why, court, dormant);

    /// <summary>A stored grandeur value as a decimal number, at most two places.</summary>
    public static string Fixed(long value)
        => (value / 100_000.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// This rejects null, the low pages and anything above the 47-bit user address range.
    /// </summary>
    static bool Plausible(long pointer) => pointer > 0x10000 && pointer < 0x7FFF_FFFF_FFFF;

    /// <summary>The statics' addresses for each known build.</summary>
    private static readonly Dictionary<string, Ck3CourtGrandeurRoute> Known
        = new Dictionary<string, Ck3CourtGrandeurRoute>(StringComparer.Ordinal)
        {
            ["1.19.0.6"] = new Ck3CourtGrandeurRoute(0x4F628D8, 12, 0x57365A0, 0x576CC68,
                0x2B0, 5),
            ["1.20.1"] = new Ck3CourtGrandeurRoute(0x5469EB8, 12, 0x5C96C68, 0x5CCC748,
                0x2B0, 5),
            ["1.20.1.1"] = new Ck3CourtGrandeurRoute(0x5469EB8, 12, 0x5C96BE8, 0x5CCC6C8,
                0x2B0, 5),
            ["1.20.1.2"] = new Ck3CourtGrandeurRoute(0x546AEB8, 12, 0x5C97D28, 0x5CCD808,
                0x2B0, 5),
            ["1.21.0"] = new Ck3CourtGrandeurRoute(0x5D3E0E8, 12, 0x696FBB8, 0x6A643B8,
                0x2B0, 5),
            ["1.21.1.1"] = new Ck3CourtGrandeurRoute(0x5D9F148, 12, 0x69DCCB8, 0x6AD0B18,
                0x2B0, 5),
        };
}
