/*
 * Reads parts of a CK3 battle and its surroundings out of the game's memory through `_process`,
 * using field offsets from `_layout`. Small readers for length-prefixed arrays of 4-byte handles
 * or 8-byte pointers feed the checks on a side's participants and on an attacker's units. Province
 * winter severity is read from the game state's province table and then drives the map snow
 * estimate, which reads the winter of every province around a battle spot. Most readers report
 * failure as null or an Unknown result paired with a `why` text, so callers can tell "could not
 * read" apart from "no".
 */
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Reads a CK3 battle from the game's live memory.
/// </summary>
public sealed partial class BattleReader
{
    /// <summary>Whether a side holds a character among its participants.</summary>
    private bool? SideHas(long side, int character, out string why)
    {
        // Null here means the list could not be read, not that the side is empty; `ReadPointers`
        // discards the whole list if any entry fails its pointer check.
        var participants = ReadPointers(side + _layout.ParticipantArray, side + _layout.ParticipantCount);
        if (participants is null)
        {
            why = "a side's participants did not read";
            return null;
        }

        // Stops at the first match, so a participant that fails to read before the match makes the
        // answer null even when a later participant would have matched.
        foreach (var participant in participants)
        {
            if (_process.ReadInt32(participant + _layout.ParticipantCharacter) is not { } who)
            {
                why = "a participant did not read";
                return null;
            }

            if (who == character)
            {
                why = string.Empty;
                return true;
            }
        }

        // False only when every participant read and none matched; an empty side also lands here.
        why = string.Empty;
        return false;
    }

    /// <summary>
    /// A landless claimant who has arrived with whatever he could hire.
    /// </summary>
    private bool? LandlessAttackerLost(OccupationWar read, out string why)
    {
        var characters = AddressOfCharacter(read.Attacker);
        long attacker;
        // The character's address must resolve and its realm field must read; either failure makes
        // the answer unknown.
        if (characters is { } at && _process.ReadInt64(at + _layout.CharacterRealm) is { } realm)
        {
            attacker = realm;
        }
        else
        {
            why = $"the attacker {read.Attacker} did not resolve";
            return null;
        }

        why = string.Empty;
        // A realm value of zero ends the check with false and an empty `why`, without touching any
        // realm fields.
        if (attacker == 0)
        {
            return false;
        }

        if (!IsPointer(attacker) || _process.ReadInt32(attacker + _layout.RealmCapitalBarony) is not { } capital)
        {
            why = "the attacker's realm did not read";
            return null;
        }

        // A present capital barony or a clear flag bit 18 (mask 0x40000) each end the check with
        // false, before any units are read.
        if (PackedHandle.IsPresent(capital) || (read.Flags & (1 << 18)) == 0)
        {
            return false;
        }

        var handles = ReadHandles(attacker + _layout.RealmUnits, attacker + _layout.RealmUnitCount);
        if (handles is null)
        {
            why = "the attacker's units did not read";
            return null;
        }

        // Every unit handle must resolve to its newest CUnit; the first unit whose gate field is
        // zero gives false. If the realm has no units, the loop is skipped and the method returns
        // true.
        foreach (var handle in handles)
        {
            if (ResolveNewest(_unitDbs, "CUnit", _layout.UnitId, handle) is not { } unit
                || _process.ReadInt32(unit + _layout.UnitSiegeGateA) is not { } gateA)
            {
                why = $"the attacker's unit {handle} did not resolve";
                return null;
            }

            if (gateA == 0)
            {
                return false;
            }
        }

        return true;
    }

    private List<int>? ReadHandles(long pointerAt, long countAt)
    {
        // Negative counts or counts above `MostInAList` are rejected, so a garbage count never
        // turns into one huge memory read.
        if (_process.ReadInt32(countAt) is not { } count || count is < 0 or > MostInAList)
        {
            return null;
        }

        if (count == 0)
        {
            // A zero count returns an empty list without reading the data pointer, so a null array
            // pointer is accepted when the count is zero.
            return [];
        }

        // The whole array is read in one block of count × 4 bytes; for example, a count of 3 reads
        // 12 bytes and the third handle starts at offset 8.
        if (_process.ReadInt64(pointerAt) is not { } data || !IsPointer(data)
            || _process.Read(data, count * 4) is not { } bytes)
        {
            return null;
        }

        var handles = new List<int>(count);
        for (var i = 0; i < count; i++)
        {
            handles.Add(BitConverter.ToInt32(bytes, i * 4));
        }

        return handles;
    }

    private List<long>? ReadPointers(long pointerAt, long countAt)
    {
        if (_process.ReadInt32(countAt) is not { } count || count is < 0 or > MostInAList)
        {
            return null;
        }

        if (count == 0)
        {
            return [];
        }

        if (_process.ReadInt64(pointerAt) is not { } data || !IsPointer(data)
            || _process.Read(data, count * 8) is not { } bytes)
        {
            return null;
        }

        var pointers = new List<long>(count);
        for (var i = 0; i < count; i++)
        {
            var value = BitConverter.ToInt64(bytes, i * 8);
            // Each element must itself pass `IsPointer`; one bad entry rejects the whole list
            // rather than returning a partial one.
            if (!IsPointer(value))
            {
                return null;
            }

            pointers.Add(value);
        }

        return pointers;
    }

    /// <summary>
    /// When a recorder is given it replaces the process as the memory source, so the reads go
    /// through it.
    /// </summary>
    public Ck3MeleeEffectReading ReadMeleeEffect(Ck3TournamentMelee melee, Ck3ReadRecorder? recorder = null) =>
        Ck3MeleeEffect.Read(recorder ?? (ICk3Memory)_process, _layout, melee);

    public Ck3TournamentMeleeReading ReadMelee(Ck3ReadRecorder? recorder = null, Ck3PendingEventsReading? pending = null)
    {
        // Without a route from the layout's tables, nothing else is read and the reading carries
        // only the start value.
        var route = Ck3Duel.For(_layout.Tables, out var start);
        if (route is null)
        {
            return new Ck3TournamentMeleeReading(null, start, null, false);
        }

        // When the caller passes no pending events, only events keyed "contest_events.0610" are
        // gathered.
        pending ??= ReadPendingEvents(recorder, key => key == "contest_events.0610");
        if (Ck3TournamentMelees.FindEvent(pending, out var start2) is null)
        {
            return new Ck3TournamentMeleeReading(null, start2, null, false);
        }

        var view = ReadActivityView(recorder);

        // Character handles resolve to the newest CCharacter; when recording, `Remember` wraps
        // this resolver.
        Func<int, long?> resolve = handle =>
            ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, handle);

        return Ck3TournamentMelees.Read(recorder ?? (ICk3Memory)_process, _layout, route, pending, view, recorder?.Remember(resolve) ?? resolve,
            x => ReadCharacterFull(x).Name);
    }

    /// <summary>The provinces CK3's map holds.</summary>
    public int? ProvinceCount()
    {
        if (GameStateObject() is not { } gameState)
        {
            return null;
        }

        // Null when the game state or the count does not read.
        return _process.ReadInt32(gameState + _layout.GameStateProvinceCount);
    }

    public Ck3ProvinceWinter ReadProvinceWinter(int? province)
    {
        // Every failure path returns null severity and level together with the 0.2/0.5/0.9
        // thresholds, so callers always get threshold values.
        if (province is not { } id || id <= 0)
        {
            return new Ck3ProvinceWinter(null, null, "the battle's province is not known",
                0.2, 0.5, 0.9);
        }

        if (GameStateObject() is not { } gameState || _process.ReadInt32(gameState + _layout.GameStateProvinceCount) is not { } count)
        {
            return new Ck3ProvinceWinter(null, null, "CK3's game state would not read",
                0.2, 0.5, 0.9);
        }

        // Valid ids run from 1 to count − 1; id 0 was already rejected above.
        if (id >= count)
        {
            return new Ck3ProvinceWinter(null, null, $"province {id} is past CK3's {count}",
                0.2, 0.5, 0.9);
        }

        // The province table is an array of 8-byte pointers indexed by id. The entry must pass the
        // province vtable check, and its stored province id must equal `id`, before any field of
        // it is used.
        if (_process.ReadInt64(gameState + _layout.GameStateProvinces) is not { } entries || !IsPointer(entries)
            || _process.ReadInt64(entries + id * 8L) is not { } provinceObject
            || !IsPointer(provinceObject) || !Ck3ClassVtables.IsProvince(_process, _layout, provinceObject)
            || _process.ReadInt32(provinceObject + _layout.LocationProvince) != id)
        {
            return new Ck3ProvinceWinter(null, null, $"province {id} did not read as a province",
                0.2, 0.5, 0.9);
        }

        if (_process.ReadInt64(provinceObject + _layout.ProvinceWinterSeverity) is not { } raw)
        {
            return new Ck3ProvinceWinter(null, null, $"province {id}'s winter did not read",
                0.2, 0.5, 0.9);
        }

        // The raw value is scaled down by 100000; for example, a raw 45000 gives a severity of
        // 0.45.
        var severity = raw / 1e5;
        if (severity is < 0 or > MostWinterSeverity)
        {
            return new Ck3ProvinceWinter(null, null,
                $"province {id}'s winter read as {raw}, which is no severity CK3 would keep",
                0.2, 0.5, 0.9);
        }

        // The text names the thresholds according to `TryRead`'s result, while the values
        // themselves fall back to 0.2/0.5/0.9 whenever `unread` is non-empty.
        var thresholdsAreCks = Ck3WinterDefines.TryRead(_process, _layout.Build,
            out var mild, out var normal, out var harsh, out var unread);
        var thresholds = thresholdsAreCks
            ? $"CK3's thresholds {mild:0.##}/{normal:0.##}/{harsh:0.##}"
            : $"CK3's shipped thresholds {0.2:0.##}/{0.5:0.##}/{0.9:0.##} ({unread})";
        if (unread.Length > 0)
        {
            mild = 0.2;
            normal = 0.5;
            harsh = 0.9;
        }

        var level = BattleWeather.LevelOf(severity, mild, normal, harsh);

        return new Ck3ProvinceWinter(severity, level,
            $"province {id}'s winter severity {severity:0.###} = {level.ToString().ToLowerInvariant()} by {thresholds}",
            mild, normal, harsh);
    }

    /// <summary>
    /// The snow CK3's map is showing at a battle, from that map's data and the
    /// date the battle was fought.
    /// </summary>
    public MapSnowReading ReadMapSnow(int? province, int? month, int? day,
        Ck3MapSnowGround? ground, Ck3ProvinceGeography? geography, int harshnessPercent = 100, string groundProblem = "")
    {
        // The guards run in order: ground, geography, battle spot, date; the first one that fails
        // supplies the reason.
        if (ground is null)
        {
            return MapSnowReading.Unknown($"CK3's map snow did not read: {(groundProblem.Length > 0 ? groundProblem : "no install")}");
        }

        if (geography is null)
        {
            return MapSnowReading.Unknown("CK3's map did not read, so the winters around the spot are not known");
        }

        if (province is not { } id || ground.Spot(id) is not { } spot)
        {
            return MapSnowReading.Unknown($"province {province?.ToString() ?? "(not known)"} has no battle spot on CK3's map");
        }

        // Only the month is range-checked; the day only has to be present.
        if (month is not { } m || m is < 1 or > 12 || day is not { } d)
        {
            return MapSnowReading.Unknown("CK3's date did not read");
        }

        // This first pass only collects the snow cells the interpolation will touch; its callback
        // result is discarded. The set keeps each cell once.
        var cells = new HashSet<(int Column, int Row)>();
        MapSnow.GridAt(spot.X, spot.Z, geography.MapWidth, geography.MapHeight, geography.SnowColumns, geography.SnowRows,
            (column, row) => { cells.Add((column, row)); return 0; });

        var painted = new Dictionary<int, double>();
        foreach (var cell in cells)
        {
            foreach (var (inset, bravo) in geography.InSnowCell(cell.Column, cell.Row))
            {
                // Each province's winter is read only once, even when it appears in several cells.
                if (painted.ContainsKey(inset))
                {
                    continue;
                }

                var winter = ReadProvinceWinter(inset);
                // One unreadable province around the spot makes the whole snow reading unknown.
                if (BattleWeather.WinterAt(winter.Severity, harshnessPercent, winter.Mild, winter.Normal, winter.Harsh, out var setting) is not { } level)
                {
                    return MapSnowReading.Unknown($"the winter around the spot did not read: {winter.Why}");
                }

                painted[inset] = MapSnow.LevelValue(ground.Look, level);
            }
        }

        // Called with the same arguments as the collecting pass, so `painted` already holds the
        // provinces of the cells that pass reported.
        var bilinear = MapSnow.GridAt(spot.X, spot.Z, geography.MapWidth, geography.MapHeight, geography.SnowColumns, geography.SnowRows,
            (column, row) =>
            {
                // The cell's own snow map: area-weighted across the provinces
                // its positions cover.
                var area = 0d;
                var weighted = 0d;
                foreach (var (inset, bravo) in geography.InSnowCell(column, row))
                {
                    // Provinces are weighted by their share of the cell. For example, weights 3
                    // and 1 with values 1.0 and 0.0 give 0.75; a cell with no weight gives 0.
                    area += bravo;
                    weighted += bravo * painted[inset];
                }

                return area > 0 ? weighted / area : 0;
            });

        var day365 = MapSnow.DayOfYear(m, d);
        var calendar = MapSnow.Calendar(ground.Look, day365);
        // The latitude term is the spot's Z as a fraction of the map height, combined with the
        // interpolated snow, the spot's height and its no-snow mark.
        var cover = MapSnow.Cover(ground.Look, ground.Noise, calendar, spot.Z / ground.MapHeight, bilinear, spot.Height, spot.NoSnow);
        return new MapSnowReading(cover, MapSnow.Describe(day365, calendar, bilinear, spot.Height, spot.NoSnow, cover));
    }

    /// <summary>No sides, for the reason given.</summary>
    internal static Ck3WarSides? Na(string reason, out string why)
    {
        // Fills the `out` reason and yields null in one expression, for use in `return`
        // statements.
        why = reason;
        return null;
    }

    /// <summary>
    /// Like the readers above, each live record carries a `Why` text explaining how its values were
    /// reached.
    /// </summary>
    public sealed record LiveWhereabouts(int Character, bool AtHome, string Why);

    public sealed record LiveEmployer(int? Handle, string Why);

    public sealed record LiveAllegiance(int ArmyOwner, LiveRealmName Realm, string Why);

    public sealed partial record LiveCharacter(string Name, int? Prowess, bool? Female, string Nickname,
        uint BirthHours = 0, int Age = 0, string Of = "", string Honorific = "",
        bool? Landed = null, string? House = null, string? Dynasty = null, string? NicknameKey = null,
        string? CultureKey = null, int? Martial = null, int? WoundRank = null, IReadOnlyList<string>? Maimings = null,
        string? Government = null, IReadOnlyList<string>? Traits = null, string? DynastyNameKey = null);
}
