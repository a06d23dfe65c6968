/*
 * Reads characters, houses, dynasties, cultures, titles, governments and military records out of a
 * running CK3 process's memory. It follows pointers from record addresses by the offsets in
 * `_layout`, and turns integer handles into addresses through the pooled databases.
 * `ReadCharacterFull` is the main assembler: it resolves the character, then gathers family,
 * wounds, culture, primary title, honorific and government through the private helpers into one
 * `LiveCharacter`. Per-reader caches keep repeat lookups from touching memory again (characters by
 * handle, cultures by character handle, type definitions by pointer, men-at-arms vtables once).
 * The file also reads the pending joust, turns a tournament melee into a two-sided `LiveBattle`,
 * and reads a war's occupation split all-or-none.
 */
using JalleDex.Core.Ck3;
using JalleDex.Ck3.Agent;

namespace JalleDex.Ck3;

public sealed partial class BattleReader
{
    /// <summary>
    /// Whether the character is an independent ruler — <see cref="Ck3SubjectContract"/>,
    /// the single source for it.
    /// </summary>
    private bool? IsIndependentRuler(long holder)
    {
        return Ck3SubjectContract.IsIndependentRuler(_process, _layout, holder);
    }

    /// <summary>The government rules the holder's realm runs under.</summary>
    private ulong? GovernmentRulesOf(long holder)
    {
        // Goes on only when the death-record slot reads exactly zero. A nonzero value returns
        // null, and so does a failed read, because null is also "not 0L".
        if (_process.ReadInt64(holder + _layout.CharacterDeathRecord) is not 0L)
        {
            return null;
        }
        // The chain runs character, then realm, then government, then rules, and any link that
        // fails to read or is not a pointer ends it with null.
        if (_process.ReadInt64(holder + _layout.CharacterRealm) is not { } realm
            || !IsPointer(realm))
        {
            return null;
        }
        if (_process.ReadInt64(realm + _layout.RealmGovernment) is not { } government
            || !IsPointer(government))
        {
            return null;
        }
        // The rules value is not pointer-checked; its 64 bits are only reinterpreted as unsigned,
        // so a read of -1 comes back as 0xFFFFFFFFFFFFFFFF.
        if (_process.ReadInt64(government + _layout.GovernmentRules) is not { } rules)
        {
            return null;
        }
        return (ulong)rules;
    }

    /// <summary>
    /// Returns a dynasty record's address, not its id: it reads the house's 32-bit dynasty id and
    /// resolves it in the newest dynasty pool that holds it.
    /// </summary>
    private long? DynastyOf(long house)
    {
        if (_process.ReadInt32(house + _layout.HouseDynasty) is not { } dynasty)
        {
            return null;
        }
        return ResolveNewest(_dynastyDbs, "CDynasty", _layout.DynastyId, dynasty);
    }

    /// <summary>
    /// The house's own coat-of-arms id wins. For example, a read of 42 returns 42, while -1 means
    /// the house has none of its own and the dynasty's is used instead.
    /// </summary>
    private int? HouseCoatOfArmsId(long? house)
    {
        if (house is not { } from || _process.ReadInt32(from + _layout.HouseCoatOfArms) is not { } own)
        {
            return null;
        }
        if (own != -1)
        {
            return own;
        }

        if (DynastyOf(from) is not { } dynasty)
        {
            return null;
        }
        // May still be null when the dynasty's field does not read.
        return _process.ReadInt32(dynasty + _layout.DynastyCoatOfArms);
    }

    /// <summary>
    /// Every title's definition key in the newest title pool, indexed once.
    /// </summary>
    private Dictionary<string, long> BuildTitleKeyIndex()
    {
        // Ordinal keys, so lookups must match the definition key's exact case.
        var index = new Dictionary<string, long>(StringComparer.Ordinal);
        // With no title pools loaded the index is empty, not null.
        if (_titleDbs.Count == 0)
        {
            return index;
        }

        // Only the last title pool is walked; older generations are left out of the index.
        var newest = new[] { _titleDbs[^1] };
        foreach (var (_, title) in _databases.Walk(newest, "CLandedTitle", _layout.TitleId))
        {
            // Definition values at or below 0x10000 are skipped as not being addresses.
            if (_process.ReadInt64(title + _layout.TitleDefinition) is not { } definition
                || definition <= 0x10000)
            {
                continue;
            }
            var key = Ck3String.Read(_process, definition + _layout.TitleDefinitionKey);
            if (!string.IsNullOrWhiteSpace(key))
            {
                // On a duplicate key the first title walked keeps the slot and later ones are
                // ignored.
                index.TryAdd(key, title);
            }
        }

        return index;
    }

    /// <summary>Live titles, sampled.</summary>
    public IReadOnlyList<(int Handle, long Address)> SampleTitles(int count)
    {
        if (_titleDbs.Count == 0)
        {
            return Array.Empty<(int, long)>();
        }

        // Walks every title pool and sorts by handle, so the sample is the lowest `count` handles;
        // a `count` of zero or less yields an empty list.
        return _databases.Walk(_titleDbs, "CLandedTitle", _layout.TitleId)
            .OrderBy(kv => kv.Key).Take(count).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>A character by id, through the character register only.</summary>
    public long? AddressOfCharacter(int handle)
    {
        // An absent handle returns null before any pool is searched. Unlike `ReadCharacterFull`,
        // this goes straight to `Resolve` with no newest-first attempt.
        return PackedHandle.IsAbsent(handle) ? null : _databases.Resolve(_characterDbs, "CCharacter", _layout.CharacterId, handle);
    }

    /// <summary>A regiment by id, through the regiment register only.</summary>
    public long? AddressOfRegiment(int handle)
    {
        return PackedHandle.IsAbsent(handle) ? null : _databases.Resolve(_regimentDbs, "CArmyRegiment", _layout.RegimentId, handle);
    }

    /// <summary>Every present army, by every generation of the pool.</summary>
    public IReadOnlyDictionary<int, long> AllArmies() => _databases.Walk(_armyDbs, "CArmy", _layout.ArmyId);

    /// <summary>Every present regiment, by every generation of the pool.</summary>
    public IReadOnlyDictionary<int, long> AllRegiments() => _databases.Walk(_regimentDbs, "CArmyRegiment", _layout.RegimentId);

    /// <summary>
    /// A character's <i>current</i> government — the link through its current
    /// realm, to that realm's government, without the <c>_government</c> suffix.
    /// </summary>
    public string? GovernmentOf(long character)
    {
        // Realm and government addresses must lie strictly between 0x10000 and 0x7FFFFFFFFFFF;
        // anything outside gives null.
        if (_process.ReadInt64(character + _layout.CharacterRealm) is not { } realm || realm <= 0x10000 || realm >= 0x7FFFFFFFFFFF)
        {
            return null;
        }
        if (_process.ReadInt64(realm + _layout.RealmGovernment) is not { } government || government <= 0x10000 || government >= 0x7FFFFFFFFFFF)
        {
            return null;
        }

        var key = Ck3String.Read(_process, government + _layout.GovernmentKey);
        // Strips the suffix, so "abc_government" becomes "abc". A key without the suffix is
        // returned unchanged, and null stays null.
        return key is not null && key.EndsWith("_government", StringComparison.Ordinal)
            ? key[..^"_government".Length]
            : key;
    }

    /// <summary>A character's name and prowess.</summary>
    private (string? Name, int? Prowess) ReadCharacter(int handle)
    {
        // Shares `ReadCharacterFull`'s cache, so this costs no extra reads for a handle already
        // seen.
        var read = ReadCharacterFull(handle);
        return (read.Name, read.Prowess);
    }

    /// <summary>
    /// Reads one character through the character register, once per reader.
    /// </summary>
    public LiveCharacter ReadCharacterFull(int handle)
    {
        // Absent handles get an all-empty record that is not cached.
        if (PackedHandle.IsAbsent(handle))
        {
            return new LiveCharacter(
                null, null, null, null, 0, 0, string.Empty, string.Empty, null,
                null, null, null, null, null, null, null, null, null, null);
        }

        // The cache lives as long as the reader, so a second read of the same handle returns the
        // first snapshot even if memory has changed since.
        if (_characterCache.TryGetValue(handle, out var cached))
        {
            return cached;
        }

        // A character id recycles: the newest generation holding it is the one
        // standing now; failing that, any generation.
        var present = ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, handle)
            ?? _databases.Resolve(_characterDbs, "CCharacter", _layout.CharacterId, handle);
        // When the character does not resolve, family is all null and wounds are all null.
        var family = present is { } characterAddress ? Family(characterAddress) : default;
        var wounds = present is { } here ? Wounds(here) : (null, null, null);

        (Ck3HeldTitles.Held? Primary, string Honorific, string? Culture) style = (null, string.Empty, null);
        // Culture is read first because the honorific lookup needs both the culture and the
        // primary title.
        if (present is { } styled)
        {
            var culture = CultureAt(styled).Culture;
            var primary = StyleTitleOf(styled, handle);
            style = (primary, Honorific(styled, culture, primary), culture);
        }

        LiveCharacter read;
        if (present is { } characterHandle)
        {
            // The display name through localization, the raw name as a fallback.
            var displayName = _names.Value?.Display(Ck3String.Read(_process, characterHandle + _layout.CharacterName))
                ?? Ck3String.Read(_process, characterHandle + _layout.CharacterName);
            int? prowess = _process.ReadInt32(characterHandle + _layout.CharacterProwess);
            var sexByte = _process.Read(characterHandle + _layout.CharacterFemale, 1);
            // Only a byte equal to 1 counts as female; any other byte is false, and a failed read
            // is null.
            bool? female = sexByte is { Length: > 0 } ? sexByte[0] == 1 : null;
            string? nickname = Nickname(characterHandle);
            int? birth = _process.ReadInt32(characterHandle + _layout.CharacterBirth);
            // A birth field that fails to read is stored as 0.
            int birthDay = birth ?? 0;
            var ageByte = _process.Read(characterHandle + _layout.CharacterAge, 1);
            // Age comes from one unsigned byte (0 to 255); a failed read gives 0.
            int ageYears = ageByte is { } ? ageByte[0] : 0;
            read = new LiveCharacter(
                displayName,
                prowess,
                female,
                nickname,
                (uint)birthDay,
                ageYears,
                style.Primary?.Of ?? string.Empty,
                style.Honorific,
                HeldTitles.HoldsAny(handle),
                family.FamilyName,
                family.DynastyName,
                NicknameKey(characterHandle),
                style.Culture,
                _process.ReadInt32(characterHandle + _layout.CharacterMartial),
                wounds.WoundRank,
                wounds.Maimings,
                GovernmentOf(characterHandle),
                wounds.Traits,
                family.DynastyKey);
        }
        else
        {
            // Same empty shape as the absent-handle case, but this one is cached below.
            read = new LiveCharacter(
                null, null, null, null, 0, 0, string.Empty, string.Empty, null,
                null, null, null, null, null, null, null, null, null, null);
        }

        // Cached whether found or not, so a handle that failed to resolve keeps returning the
        // empty record from this reader.
        _characterCache[handle] = read;
        return read;
    }

    /// <summary>
    /// The character's wound rank, the maimings it carries, and every trait it
    /// holds; all empty when the traits do not read.
    /// </summary>
    private (int? WoundRank, IReadOnlyList<string>? Maimings, IReadOnlyList<string>? Traits) Wounds(long character)
    {
        // Without the fate addresses for this layout, the traits cannot be located and all three
        // results are null.
        if (Ck3FateAddresses.For(_layout, out _) is not { } flags)
        {
            return (null, null, null);
        }
        // The character's own trait bitset.
        if (Ck3Traits.Held(_process, character, _layout, flags, out _) is not { } held)
        {
            return (null, null, null);
        }
        // The set makes membership tests cheap. Maimings are then listed in
        // `Ck3WoundModel.Maimings` order, not in the order the traits were held.
        var holds = new HashSet<string>(held, StringComparer.Ordinal);
        return (Ck3WoundModel.WoundRank(held),
                Ck3WoundModel.Maimings.Where(m => holds.Contains(m.Trait)).Select(m => m.Trait).ToList(),
                held);
    }

    /// <summary>
    /// A character's style honorific for its primary title, by government, sex
    /// and culture.
    /// </summary>
    private string Honorific(long address, string? cultureKey, Ck3HeldTitles.Held? primary)
    {
        // No title table or no primary title means no honorific, returned as an empty string
        // rather than null.
        var table = _titles.Value;
        if (table is null || primary is null)
        {
            return string.Empty;
        }
        // The government key, already stripped of "_government", is what the table is keyed on.
        var government = GovernmentOf(address);
        if (string.IsNullOrEmpty(government))
        {
            return string.Empty;
        }
        // A failed read of the sex byte counts as not female.
        var female = _process.Read(address + _layout.CharacterFemale, 1) is { } fb ? fb[0] : 0;
        // The table may find no honorific; that also becomes an empty string.
        return table.Honorific(primary.Tier, government, female == 1, cultureKey, FlagsOf(address))
            ?? string.Empty;
    }

    /// <summary>
    /// The script variable names the character's coat-of-arms scope carries.
    /// </summary>
    private IReadOnlyCollection<string>? FlagsOf(long address)
    {
        // Both the duel route and the coat-of-arms script database must be known. Otherwise there
        // are no flags, and the honorific lookup receives null.
        if (Ck3Duel.For(_layout.Tables, out _) is not { } route
            || !Ck3DatabaseGlobals.For(_layout.Tables, out _).TryGetValue("CCoatOfArmsScriptDatabase", out var database))
        {
            return null;
        }
        return Ck3Duel.VariableNamesOf(_process, _layout, route, database, address);
    }

    private string? Nickname(long character)
    {
        return ReadString(character + _layout.CharacterNickname);
    }

    private (string? FamilyName, string? DynastyName, string? DynastyKey) Family(long character)
    {
        // The character's own house, resolved in the newest house pool, and
        // that house's dynasty.
        if (_houseDbs.Count == 0)
        {
            // Without house pools there is nothing to resolve, and all three names come back null.
            return default;
        }

        // The house id is 32 bits; an absent handle stops here before any pool lookup.
        if (_process.ReadInt32(character + _layout.CharacterHouse) is not { } houseId || PackedHandle.IsAbsent(houseId))
        {
            return default;
        }

        if (ResolveNewest(_houseDbs, "CDynastyHouse", _layout.HouseId, houseId) is not { } house)
        {
            return default;
        }
        // The house supplies the family name, and its dynasty supplies the dynasty name and key.
        var (dynastyName, dynastyKey) = Dynasty(house);
        return (ReadString(house + _layout.HouseName), dynastyName, dynastyKey);
    }

    /// <summary>A house's dynasty — its name and definition key.</summary>
    private (string? Name, string? Key) Dynasty(long house)
    {
        if (_dynastyDbs.Count == 0)
        {
            return default;
        }

        if (_process.ReadInt32(house + _layout.HouseDynasty) is not { } dynastyId || PackedHandle.IsAbsent(dynastyId))
        {
            return default;
        }

        if (ResolveNewest(_dynastyDbs, "CDynasty", _layout.DynastyId, dynastyId) is not { } dynasty)
        {
            return default;
        }
        // A negative `DynastyNameKey` offset marks a layout without that field, so the key is null
        // and no read is attempted there.
        return (ReadString(dynasty + _layout.DynastyName),
                _layout.DynastyNameKey < 0 ? null : ReadString(dynasty + _layout.DynastyNameKey));
    }

    /// <summary>The key of the character's nickname definition.</summary>
    private string? NicknameKey(long character)
    {
        // Unlike the nickname text, the key comes through a pointer to the nickname's definition
        // record, which must pass `IsPointer`.
        if (_process.ReadInt64(character + _layout.CharacterNicknameDefinition) is not { } definition || !IsPointer(definition))
        {
            return null;
        }
        return ReadString(definition + _layout.DefinitionKey);
    }

    /// <summary>The men-at-arms types' vtables, read once per reader.</summary>
    private HashSet<long> MenAtArmsTypeVtables =>
        _menAtArmsTypeVtables ??= new(_databases.VtablesOf("CMenAtArmsType"));

    /// <summary>Whether the men-at-arms types' vtables are knowable at all.</summary>
    private bool MenAtArmsTypeKnown => MenAtArmsTypeVtables.Count > 0;

    /// <summary>
    /// Whether <paramref name="pointer"/> addresses an instance whose vtable is
    /// one of the <c>CMenAtArmsType</c> vtables.
    /// </summary>
    private bool IsMenAtArmsType(long pointer)
    {
        // Non-pointers are rejected before any memory read.
        if (!IsPointer(pointer))
        {
            return false;
        }

        // The first eight bytes of the instance are taken as its vtable and matched against the
        // cached set. Because `??=` keeps an empty set, an empty first lookup stays empty for this
        // reader.
        return _process.ReadInt64(pointer) is { } vtable && MenAtArmsTypeVtables.Contains(vtable);
    }

    private (string? Name, string? BaseType) ReadTypeDefinition(long pointer)
    {
        // Same address window as `GovernmentOf`; out-of-range pointers are not cached.
        if (pointer <= 0x10000 || pointer >= 0x7FFFFFFFFFFF)
        {
            return (null, null);
        }

        // Keyed by the definition's address, so every regiment sharing a type reads its strings
        // only once.
        if (_typeCache.TryGetValue(pointer, out var cached))
        {
            return cached;
        }

        var read = (
            Name: ReadString(pointer + _layout.TypeDefinitionName),
            BaseType: ReadString(pointer + _layout.TypeDefinitionBaseType));
        // Cached even when both strings fail to read.
        _typeCache[pointer] = read;
        return read;
    }

    /// <summary>The culture key and display name a character record's culture resolves to.</summary>
    private (string? Culture, string? Display) CultureAt(long characterAddress)
    {
        // The culture handle must be present, not merely non-absent, before it is resolved.
        if (_process.ReadInt32(characterAddress + _layout.CharacterCulture) is not { } cultureHandle || !PackedHandle.IsPresent(cultureHandle))
        {
            return (null, null);
        }

        if (_databases.Resolve(_cultureDbs, "CCulture", _layout.CultureId, cultureHandle) is not { } cultureAddress)
        {
            return (null, null);
        }
        // The key comes through `CultureKeyOf` and the display name straight from the culture
        // record.
        return (CultureKeyOf(cultureAddress), ReadString(cultureAddress + _layout.CultureDisplayName));
    }

    /// <summary>
    /// Starts from a character handle rather than an address, resolving it with `Resolve` and not
    /// the newest-first lookup that `ReadCharacterFull` tries first.
    /// </summary>
    private (string? Culture, string? Display) ReadCultureOf(int characterHandle)
    {
        if (PackedHandle.IsAbsent(characterHandle))
        {
            return (null, null);
        }

        if (_cultureCache.TryGetValue(characterHandle, out var cached))
        {
            return cached;
        }

        // Starts as a null pair, so any broken link in the chain below caches and returns (null,
        // null).
        var read = (Culture: (string?)null, Display: (string?)null);
        if (_databases.Resolve(_characterDbs, "CCharacter", _layout.CharacterId, characterHandle) is { } characterAddress
            && _process.ReadInt32(characterAddress + _layout.CharacterCulture) is { } cultureHandle
            && PackedHandle.IsPresent(cultureHandle)
            && _databases.Resolve(_cultureDbs, "CCulture", _layout.CultureId, cultureHandle) is { } cultureAddress)
        {
            read = (CultureKeyOf(cultureAddress), ReadString(cultureAddress + _layout.CultureDisplayName));
        }

        // Failures are cached too, so a character whose culture did not read stays without one for
        // this reader.
        _cultureCache[characterHandle] = read;
        return read;
    }

    /// <summary>
    /// The live joust bout, read from the tournament's pending joust event, or
    /// no bout with the reason when it does not read.
    /// </summary>
    public Ck3TournamentJoustReading ReadJoust(Ck3ReadRecorder? recorder = null, Ck3PendingEventsReading? pending = null)
    {
        // Without a duel route for these tables no bout can be read, and the reason is passed
        // back.
        if (Ck3Duel.For(_layout.Tables, out var why) is not { } route)
        {
            return new(null, why, null, false, null);
        }

        // A caller-supplied pending-events reading is reused as is. Otherwise only events keyed
        // "contest_events.0860" are read.
        var read = pending ?? ReadPendingEvents(recorder, key => key == "contest_events.0860");
        // `why` is overwritten with the reason the joust event was not found.
        if (Ck3TournamentJousts.FindEvent(read, route, out why) is null)
        {
            return new(null, why, null, false, null);
        }
        // When a recorder is given, it serves as the memory source so the joust's reads go through
        // it; otherwise the process is read directly.
        return Ck3TournamentJousts.Read(recorder ?? (ICk3Memory)_process, _layout, route, read, ReadActivityView(recorder));
    }

    /// <summary>
    /// A tournament melee read as a live battle.
    /// </summary>
    public LiveBattle? MeleeAsBattle(Ck3TournamentMelee melee, out string problem)
    {
        // A null melee throws rather than returning a problem.
        if (melee is null)
        {
            throw new ArgumentNullException(nameof(melee));
        }

        // The team CK3 fielded the player into plays the player's side; the
        // player's opponents are the other.
        var team = melee.Alpha.Members.Any(m => m.Handle == melee.You.Handle) ? melee.Alpha : melee.Beta;
        // The player's team is whichever side lists the player's handle, falling back to Beta when
        // Alpha does not. The player's team is built first, the opposing team second.
        var opposing = team == melee.Alpha ? melee.Beta : melee.Alpha;
        var sides = new List<LiveSide>();
        int playerSide = -1;
        foreach (var team_ in new[] { team, opposing })
        {
            // The team facing the one being built, whose captain each member is paired against.
            var opponents = team_ == team ? opposing : team;

            // Each entrant fights the opposing captain; the captain first.
            var ordered = team_.Members.OrderByDescending(m => m.Handle == team_.Captain.Handle).ToList();
            var members = new List<LiveSide>();
            foreach (var member in ordered)
            {
                // Each member is read as a two-fighter bout against the opposing captain, and only
                // the member's own side of that bout is kept. One failed bout ends the whole melee
                // with that bout's problem.
                var bout = TwoFightersAsBattle(
                    melee.Event.Instance, member.Handle, opponents.Captain.Handle, melee.Venue,
                    team_.Key + " entrant", "opposing captain", out problem);
                if (bout is null)
                {
                    return null;
                }
                members.Add(bout.Sides[0]);
            }

            // A team without entrants cannot form a side.
            if (members.Count == 0)
            {
                problem = "CK3's " + team_.Key + " has no entrants";
                return null;
            }
            // `sides.Count` gives the side's index (0 for the player's team, then 1), and
            // `playerSide` is threaded through by reference across both calls.
            var side = ContestantsSide(members, sides.Count, ref playerSide, out problem);
            if (side is null)
            {
                return null;
            }
            sides.Add(side);
        }

        // The problem is cleared only once both sides were built.
        problem = string.Empty;
        return new(melee.Event.Instance, 0, 1, -1, sides, melee.Venue, null, null);
    }

    /// <summary>
    /// The war's occupation split for both sides, and the landless-attacker
    /// rule, read all-or-none.
    /// </summary>
    private (Ck3WarOccupation Attackers, Ck3WarOccupation Defenders, bool LandlessAttackerLost)? ReadOccupation(
        long war,
        Ck3WarSideLedger attackers,
        Ck3WarSideLedger defenders,
        out string why)
    {
        // With no occupation data for this war, `why` already holds the reason and nothing else is
        // read.
        if (OccupationWarOf(war, out why) is not { } battery)
        {
            return null;
        }

        // Each side's participant handles serve once as the side measured and once as the
        // opponents of the other side.
        var attackerHandles = attackers.Participants.Select(p => p.Handle).ToList();
        var defenderHandles = defenders.Participants.Select(p => p.Handle).ToList();

        // Attackers are measured on war side A against the defender; only they get the
        // liege-against-vassal setting.
        if (OccupationOf(
            battery,
            war + _layout.WarSideA,
            attackerHandles,
            defenderHandles,
            battery.Defender,
            10,
            23,
            battery.AttackerScale,
            battery.AttackerCap,
            battery.LiegeAgainstVassal,
            out var attackerWhy) is not { } attackerSpread)
        {
            why = "the attackers' occupation did not read: " + attackerWhy;
            return null;
        }
        // Defenders are measured on side B against the attacker, with their own scale and cap and
        // the liege rule switched off.
        if (OccupationOf(
            battery,
            war + _layout.WarSideB,
            defenderHandles,
            attackerHandles,
            battery.Attacker,
            9,
            22,
            battery.DefenderScale,
            battery.DefenderCap,
            false,
            out var defenderWhy) is not { } defenderSpread)
        {
            why = "the defenders' occupation did not read: " + defenderWhy;
            return null;
        }

        // And the landless-attacker rule.
        if (LandlessAttackerLost(battery, out var ruleWhy) is not { } lost)
        {
            // Any of the three reads failing discards the others, so the result is all or none.
            why = "the landless-attacker rule did not read: " + ruleWhy;
            return null;
        }

        // On success `why` carries a summary rather than an error. For example, 3 of 12 and 0 of 8
        // with no capitals held reads "the attackers hold 3 of 12 baronies, the defenders 0 of 8".
        why = $"the attackers hold {attackerSpread.Occupied} of {attackerSpread.Baronies} baronies" +
            (attackerSpread.CapitalHeld ? " and the defender's capital" : string.Empty) +
            $", the defenders {defenderSpread.Occupied} of {defenderSpread.Baronies}" +
            (defenderSpread.CapitalHeld ? " and the attacker's capital" : string.Empty) +
            (lost ? "; the landless attacker has no army left" : string.Empty);
        return (attackerSpread, defenderSpread, lost);
    }
}
