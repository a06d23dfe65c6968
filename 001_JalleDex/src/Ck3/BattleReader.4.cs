/*
 * Reads a running game's memory to name the realms, employers, allegiances, house arms and
 * cultures of characters in a battle, and to fill out armies with side champions and regiment
 * masters. Most lookups resolve a short character handle to a record address through the newest
 * character database, then read fields at offsets from _layout. RealmNameFrom is the central realm
 * reader: it prefers the title the character's realm pointer names and falls back to the
 * held-title index's complete primary title. LevyLords, ReadRealmName, RealmOf and
 * OwnedRealmNameFrom all build on it. A failed read along any chain ends in null, an empty list or
 * a result carrying a reason, and culture reads are cached per character handle in _cultureCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

public sealed partial class BattleReader
{
    /// <summary>
    /// Maps each distinct present lord of a levy regiment's masters, across all armies, to his
    /// realm name; lords whose realm cannot be named are left out, so the map can be smaller than
    /// the set of lords.
    /// </summary>
    private Dictionary<int, LiveRealmName> LevyLords(IReadOnlyList<LiveArmy> armies)
    {
        var lords = new Dictionary<int, LiveRealmName>();
        foreach (var lord in armies
                     .SelectMany(a => a.Regiments)
                     .Where(r => r.Kind == RegimentKind.Levy)
                     .SelectMany(r => r.Masters)
                     .Select(m => m.Lord)
                     .Where(PackedHandle.IsPresent)
                     .Distinct())
        {
            // Distinct upstream means each lord reaches Add once, so Add never meets a duplicate
            // key.
            if (RealmNameFrom(lord, RealmParticipantSource.LevyLord) is { } realm)
                lords.Add(lord, realm);
        }
        return lords;
    }

    /// <summary>
    /// Maps each distinct present knight of a champion regiment whose FromSideOnly flag is set to
    /// the key of his realm's primary title; knights with no readable title are omitted.
    /// </summary>
    private Dictionary<int, string> RealmTitlesOfChampions(IReadOnlyList<LiveArmy> armies)
    {
        var titles = new Dictionary<int, string>();
        foreach (var knight in armies
                     .SelectMany(a => a.Regiments)
                     .Where(r => r.Kind == RegimentKind.Champion && r.FromSideOnly)
                     .Select(r => r.KnightHandle)
                     .Where(PackedHandle.IsPresent)
                     .Distinct())
        {
            if (RealmTitleKeyOf(knight) is { } key)
                titles.Add(knight, key);
        }
        return titles;
    }

    /// <summary>
    /// The side identity is tried first, then each distinct present army owner in army order, and
    /// the first that yields a realm wins. Example: if the identity has no realm and the owners are
    /// 7 then 9, owner 7 is tried before 9.
    /// </summary>
    private LiveRealmName? ReadRealmName(int identityHandle, IReadOnlyList<LiveArmy> armies)
    {
        var candidates = new List<(int Handle, RealmParticipantSource Source)>
        {
            (identityHandle, RealmParticipantSource.SideIdentity),
        };
        foreach (var owner in armies.Select(a => a.OwnerHandle).Where(PackedHandle.IsPresent).Distinct())
            candidates.Add((owner, RealmParticipantSource.ArmyOwner));

        foreach (var (handle, source) in candidates)
        {
            if (RealmNameFrom(handle, source) is { } realm)
                return realm;
        }
        return null;
    }

    /// <summary>
    /// The same lookup as ReadRealmName's first candidate, with no fallback to army owners.
    /// </summary>
    public LiveRealmName? RealmOf(int character) =>
        RealmNameFrom(character, RealmParticipantSource.SideIdentity);

    /// <summary>
    /// Whose court a character serves in, read through his court data's
    /// employer.
    /// </summary>
    /// <returns>
    /// The employer and why; <see cref="LiveEmployer.Handle"/> is null when
    /// nobody employs him or his court could not be read.
    /// </returns>
    public LiveEmployer EmployerOf(int character)
    {
        // The chain runs character record, then court-data pointer, then employer handle; each
        // failing link yields a null handle with a reason naming the link that failed.
        if (ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, character) is not { } employerAddress)
            return new LiveEmployer(null, $"character {character} would not resolve, so his court is not known");

        if (_process.ReadInt64(employerAddress + _layout.CharacterCourtData) is not { } courtData)
            return new LiveEmployer(null, "his court data would not read, so his court is not known");

        // A zero court-data pointer means he is in no court, unlike an unreadable or non-pointer
        // value, which leaves his court unknown.
        if (courtData == 0)
            return new LiveEmployer(null, "he is in nobody's court");
        if (!IsPointer(courtData))
            return new LiveEmployer(null, $"his court data is not a pointer (0x{courtData:X}), so his court is not known");

        if (_process.ReadInt32(courtData + _layout.CourtDataEmployer) is not { } employer)
            return new LiveEmployer(null, "his employer would not read, so his court is not known");

        // Absent means he is nobody's.
        if (PackedHandle.IsAbsent(employer))
            return new LiveEmployer(null, "he is in nobody's court");

        // The employer must also resolve as a character, so a handle with no record is not
        // reported as an employer.
        if (ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, employer) is null)
            return new LiveEmployer(null, $"his employer, character {employer}, would not resolve");

        // When the employer's name does not read, the reason falls back to "character N".
        var who = ReadCharacterFull(employer).Name ?? $"character {employer}";
        return new LiveEmployer(employer, "he is " + who + "'s courtier");
    }

    /// <summary>
    /// Whose cause a fighter fights for: the realm he rules himself, and
    /// failing that the realm of the lord whose court he serves in.
    /// </summary>
    public LiveAllegiance? AllegianceOf(int fighter)
    {
        // The name is read first so every reason string below can use it.
        var who = ReadCharacterFull(fighter).Name ?? $"character {fighter}";
        // A realm he rules himself wins over any court he serves in.
        if (OwnedRealmNameFrom(fighter) is { } own)
            return new LiveAllegiance(fighter, own, $"{who} rules {own.Display.Name}, and fights for it");

        var court = EmployerOf(fighter);
        // Being listed as his own employer is treated like having none, since his own realm
        // already failed to read just above.
        if (court.Handle is not { } lord || lord == fighter)
            return new LiveAllegiance(fighter, null, $"{who} rules nothing and {court.Why}: he fights for nobody but himself");

        if (OwnedRealmNameFrom(lord) is not { } realm)
            return new LiveAllegiance(fighter, null, $"{who} rules nothing and {court.Why}, whose realm would not read: he fights for nobody but himself");

        // Here the allegiance carries the lord's handle, not the fighter's, together with the
        // lord's realm.
        return new LiveAllegiance(lord, realm, $"{who} rules nothing and {court.Why}: he fights for {realm.Display.Name}, as a knight rides in his lord's army");
    }

    // A ruled realm is one whose title's holder is this character: tried on
    // the title his realm names, then on the primary title he holds.
    private LiveRealmName? OwnedRealmNameFrom(int character)
    {
        // Resolves a title handle to its newest record and checks that this character is its
        // holder.
        bool Holds(int title) =>
            ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, title) is { } address &&
            HoldsTitleAt(address, character);

        // If RealmNameFrom names no realm at all, there is no fallback and null is returned, even
        // when the held-title index records a title for him.
        if (RealmNameFrom(character, RealmParticipantSource.ArmyOwner) is not { } viaPointer)
            return null;
        // The realm RealmNameFrom gives may come from the realm pointer or the index, so it is
        // only accepted once its title's holder is confirmed to be him.
        if (Holds(viaPointer.TitleHandle))
            return viaPointer;

        // The second try uses the index's complete primary title directly, and must also pass the
        // holder check.
        var held = HeldTitles.CompletePrimaryOf(character);
        if (held is null || !Holds(held.Id))
            return null;

        if (ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, character) is not { } characterAddress)
            return null;

        // The name is built as RealmNameFrom would build it, but is tagged as coming from a held
        // title.
        var cultureKey = RealmCultureKey(characterAddress);
        if (FormatRealmName(characterAddress, held, cultureKey) is not { } name)
            return null;

        return new LiveRealmName(character, held.Id,
            new SideRealmName(name, RealmNameSource.HeldTitle, held.Key, RankOf(held.Tier)),
            RealmParticipantSource.ArmyOwner, cultureKey);
    }

    /// <summary>
    /// The key a character's house arms are read under, or null when he has
    /// no house or its arms do not read.
    /// </summary>
    public string? HouseArmsKeyOf(int character)
    {
        // Any failing link returns null; the pattern is not >= 0 turns away both an unreadable
        // arms id and a negative one.
        if (ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, character) is not { } characterAddress
            || _process.ReadInt32(characterAddress + _layout.CharacterHouse) is not { } house
            || PackedHandle.IsAbsent(house)
            || ResolveNewest(_houseDbs, "CDynastyHouse", _layout.HouseId, house) is not { } houseAddress
            || HouseCoatOfArmsId(houseAddress) is not >= 0)
        {
            return null;
        }

        // The key is the prefix followed by the decimal house handle in invariant culture, which
        // HouseArmsOf parses back. Example: house 1234 gives HouseArmsKeyPrefix + "1234".
        return HouseArmsKeyPrefix + house.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Whether a character is from a house at all, or from none.</summary>
    /// <remarks>
    /// <c>CCharacter.house</c> holds the packed-entity "absent" value for a
    /// character who belongs to no house.
    /// </remarks>
    /// <param name="character">A character's short handle.</param>
    /// <returns>
    /// True when he belongs to no house, or null when his record could not
    /// be read.
    /// </returns>
    public bool? LowbornOf(int character) =>
        ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, character) is { } address
        && _process.ReadInt32(address + _layout.CharacterHouse) is { } house
            ? PackedHandle.IsAbsent(house)
            : null;

    /// <summary>
    /// Reverses HouseArmsKeyOf: the key must begin with HouseArmsKeyPrefix, and only the text after
    /// it is parsed.
    /// </summary>
    private LiveCoatOfArmsRead HouseArmsOf(string key)
    {
        if (!int.TryParse(key.AsSpan(HouseArmsKeyPrefix.Length), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var houseHandle) ||
            PackedHandle.IsAbsent(houseHandle))
        {
            // An unparseable or absent handle is reported with the no-house-record outcome.
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.CharacterHasNoHouseRecord,
                $"'{key}' names no house");
        }

        if (ResolveNewest(_houseDbs, "CDynastyHouse", _layout.HouseId, houseHandle) is not { } houseAddress)
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.CharacterHasNoHouseRecord,
                $"house {houseHandle} is in no house database");

        // An arms id that does not read is also reported under the no-house-record outcome.
        var read = HouseCoatOfArmsId(houseAddress) is { } armsId
            ? _coatOfArms.ReadById(armsId)
            : LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.CharacterHasNoHouseRecord,
                $"house {houseHandle}'s arms would not read");
        // Every result, success or failure, is labelled as his house's arms.
        return read with { Whose = "his house's arms" };
    }

    /// <summary>
    /// Both the realm-pointer path and the held-title path need a name from FormatRealmName, and a
    /// name that fails on the first path drops through to the second.
    /// </summary>
    private LiveRealmName? RealmNameFrom(int participantHandle, RealmParticipantSource source)
    {
        // An absent handle or an unresolvable character ends the read before any culture or title
        // is read.
        if (PackedHandle.IsAbsent(participantHandle) ||
            ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, participantHandle) is not { } character)
        {
            return null;
        }

        var responsibleEntityHandle = participantHandle;
        // The culture is read once and used for whichever title ends up naming the realm.
        var cultureKey = RealmCultureKey(character);

        // The title the character's realm names outranks the primary title
        // the held-title index records for him.
        if (ExactPrimaryTitleOf(character) is { } directTitle &&
            FormatRealmName(character, directTitle, cultureKey) is { } exactName)
        {
            return new LiveRealmName(responsibleEntityHandle, directTitle.Id,
                new SideRealmName(exactName, RealmNameSource.RealmPointer, directTitle.Key, RankOf(directTitle.Tier)),
                source, cultureKey);
        }

        // Fallback: the held-title index's complete primary title for the same handle, tagged as a
        // held-title name.
        if (HeldTitles.CompletePrimaryOf(responsibleEntityHandle) is not { } courtTitle
            || FormatRealmName(character, courtTitle, cultureKey) is not { } courtName)
        {
            return null;
        }

        return new LiveRealmName(responsibleEntityHandle, courtTitle.Id,
            new SideRealmName(courtName, RealmNameSource.HeldTitle, courtTitle.Key, RankOf(courtTitle.Tier)),
            source, cultureKey);
    }

    /// <summary>
    /// Only the five listed title tiers map to a realm tier; any other tier value gives null.
    /// </summary>
    internal static RealmTier? RankOf(TitleTier tier) => tier switch
    {
        TitleTier.Barony => RealmTier.Barony,
        TitleTier.County => RealmTier.County,
        TitleTier.Duchy => RealmTier.Duchy,
        TitleTier.Kingdom => RealmTier.Kingdom,
        TitleTier.Empire => RealmTier.Empire,
        _ => null,
    };
    /// <summary>
    /// For callers that need the title entry but not its address.
    /// </summary>
    private Ck3HeldTitles.Held? ExactPrimaryTitleOf(long character) => ExactPrimaryTitleOf(character, out _);

    /// <summary>
    /// Reads the character's realm pointer, then that realm's title array, and takes the first
    /// entry as the primary title; the realm must list at least one title.
    /// </summary>
    private Ck3HeldTitles.Held? ExactPrimaryTitleOf(long character, out long titleAddress)
    {
        // The address stays zero on every failing path, which HoldsTitleAt treats as holding
        // nothing.
        titleAddress = 0;
        if (_process.ReadInt64(character + _layout.CharacterRealm) is not { } realm || !IsPointer(realm))
            return null;
        if (_process.ReadInt64(realm + _layout.RealmTitleArray) is not { } entries
            || !IsPointer(entries)
            || _process.ReadInt32(realm + _layout.RealmTitleCount) is not > 0
            || _process.ReadInt32(entries) is not { } primary
            || !PackedHandle.IsPresent(primary))
        {
            return null;
        }
        if (ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, primary) is not { } titleValue)
            return null;

        // The address is set only once the title has resolved, so StyleTitleOf can check its
        // holder.
        titleAddress = titleValue;
        return _directTitles.AtVerifiedAddress(primary, titleValue);
    }

    /// <summary>
    /// Returns false for a zero address or an absent handle before any memory is read, and true
    /// only when the stored holder equals the handle.
    /// </summary>
    private bool HoldsTitleAt(long titleAddress, int characterHandle) =>
        titleAddress != 0
        && PackedHandle.IsPresent(characterHandle)
        && _process.ReadInt32(titleAddress + _layout.TitleHolder) is { } holder
        && holder == characterHandle;

    /// <summary>
    /// Takes the character's record address and his handle separately: the realm pointer's title is
    /// used only if he holds it; otherwise HeldTitles.PrimaryOf is used, not the CompletePrimaryOf
    /// used elsewhere.
    /// </summary>
    private Ck3HeldTitles.Held? StyleTitleOf(long character, int handle)
    {
        if (ExactPrimaryTitleOf(character, out var titleAddress) is { } intact
            && HoldsTitleAt(titleAddress, handle))
        {
            return intact;
        }
        return HeldTitles.PrimaryOf(handle);
    }

    /// <summary>
    /// Names only from the realm pointer's title, with no fallback to the held-title index as
    /// RealmNameFrom has.
    /// </summary>
    public string? RealmNameOf(int characterHandle)
    {
        if (PackedHandle.IsAbsent(characterHandle) ||
            ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, characterHandle) is not { } addr ||
            ExactPrimaryTitleOf(addr) is not { } title) return null;
        return FormatRealmName(addr, title, RealmCultureKey(addr));
    }

    /// <summary>
    /// The key of the primary title a character's realm is named after.
    /// </summary>
    public string? RealmTitleKeyOf(int characterHandle) =>
        !PackedHandle.IsPresent(characterHandle)
        || ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, characterHandle) is not { } addr
            ? null
            : ExactPrimaryTitleOf(addr) is { } entry ? entry.Key : null;

    /// <summary>
    /// The name depends on title, government, sex and culture; it is null while _titles has no
    /// loaded value.
    /// </summary>
    private string? FormatRealmName(long character, Ck3HeldTitles.Held title, string? cultureKey)
    {
        if (_titles.Value is not { } titles) return null;

        // Female only when the single byte reads as exactly 1; an unreadable byte or any other
        // value counts as not female.
        bool female = _process.Read(character + _layout.CharacterFemale, 1) is [1];
        var government = GovernmentOf(character);
        return titles.RealmName(title, government, female, cultureKey);
    }

    /// <summary>
    /// Null when the culture handle is unreadable or absent or does not resolve; FormatRealmName
    /// accepts a null culture.
    /// </summary>
    private string? RealmCultureKey(long character)
    {
        if (_process.ReadInt32(character + _layout.CharacterCulture) is not { } cultureHandle ||
            PackedHandle.IsAbsent(cultureHandle) ||
            ResolveNewest(_cultureDbs, "CCulture", _layout.CultureId, cultureHandle) is not { } culture)
            return null;
        return CultureKeyOf(culture);
    }

    /// <summary>
    /// The key of a culture, read through its template.
    /// </summary>
    private string? CultureKeyOf(long culture) =>
        Ck3Block.CultureTemplate(_process, _layout, culture) is { } template
            ? ReadString(template + _layout.CultureKey)
            : null;

    /// <summary>
    /// Reads one of the game's strings, or null when it is blank.
    /// </summary>
    private string? ReadString(long address)
    {
        var value = Ck3String.Read(_process, address);
        // Whitespace-only text counts as blank.
        return value is null || string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Resolves a handle through the newest database in the list only.
    /// </summary>
    private long? ResolveNewest(
        IReadOnlyList<long> databases, string className, int idOffset, int handle)
    {
        // An absent handle or an empty database list returns null without querying.
        if (PackedHandle.IsAbsent(handle) || databases.Count == 0) return null;
        // Only the last database in the list is searched; ReadSideIdentity and
        // ReadSideIdentityCulture pass the whole list instead.
        return _databases.Resolve([databases[^1]], className, idOffset, handle);
    }

    /// <summary>
    /// Accepts values above 0x10000 and below 0x00007FFFFFFFFFFF, rejecting zero, small integers
    /// and larger values.
    /// </summary>
    private static bool IsPointer(long value) =>
        value > 0x10000 && value < 0x00007FFFFFFFFFFF;

    /// <summary>
    /// Regiments the side lists but no army contains are built as champion regiments and appended
    /// to the first army.
    /// </summary>
    private IReadOnlyList<LiveArmy> WithSideChampions(
        byte[] combat, int sideOffset, IReadOnlyList<LiveArmy> armies, SlotTable regiments)
    {
        var side = BitConverter.ToInt64(combat, sideOffset + _layout.SideRegimentArray);
        var count = BitConverter.ToInt32(combat, sideOffset + _layout.SideRegimentCount);
        // Requires an array pointer above 0x10000, a count from 1 to 4095, and at least one army
        // to attach to.
        if (side <= 0x10000 || count is <= 0 or >= 4096 || armies.Count == 0)
            return armies;

        // The whole entry array is read in one call of count times stride bytes.
        var regs = _process.Read(side, count * _layout.SideRegimentEntryStride);
        if (regs is null)
            return armies;

        // Handles already in an army are collected so no regiment is added twice.
        var known = new HashSet<int>();
        foreach (var a in armies)
            foreach (var r in a.Regiments)
                known.Add(r.Handle);

        var extra = new List<LiveRegiment>();
        for (var i = 0; i < count; i++)
        {
            var handle = BitConverter.ToInt32(regs,
                i * _layout.SideRegimentEntryStride + _layout.SideRegimentEntryHandle);
            if (known.Contains(handle)) continue;

            // Several addresses may share a handle; the first whose class tag is accepted and
            // whose id field equals the handle is used.
            foreach (var address in regiments.At(handle))
            {
                var b = _process.Read(address, _layout.RegimentSize);
                if (b is null || !regiments.Accepts(BitConverter.ToInt64(b, 0)) ||
                    BitConverter.ToInt32(b, _layout.RegimentId) != handle)
                {
                    continue;
                }

                var knight = BitConverter.ToInt32(b, _layout.RegimentKnight);
                // A matching regiment with no present knight is skipped outright, without trying
                // further addresses.
                if (!PackedHandle.IsPresent(knight))
                    break;

                var ch = ReadCharacterFull(knight);

                extra.Add(new LiveRegiment(
                    handle, address, RegimentKind.Champion,
                    BitConverter.ToInt32(b, _layout.RegimentMen),
                    BitConverter.ToInt32(b, _layout.RegimentMaxMen),
                    null,
                    null,
                    knight,
                    ch.Name,
                    ch.Prowess,
                    ch.Female,
                    ch.Nickname,
                    ch.Of,
                    BitConverter.ToInt64(b, 0),
                    ch.Honorific,
                    ch.Landed,
                    null,
                    ch.House,
                    ch.Dynasty,
                    ch.NicknameKey,
                    ch.CultureKey,
                    ch.WoundRank,
                    ch.Maimings,
                    true,
                    null,
                    ch.Traits,
                    ch.Martial,
                    false,
                    null,
                    RiteOf(knight)));
                // Only the first matching address is used.
                break;
            }
        }

        // The original list is returned unchanged when nothing new was found.
        if (extra.Count == 0)
            return armies;

        var grown = armies.ToList();
        // Only the first army grows; the record is rebuilt with a new regiment list instead of
        // mutating the old one.
        grown[0] = grown[0] with { Regiments = grown[0].Regiments.Concat(extra).ToList() };
        return grown;
    }

    private LiveSideIdentity? ReadSideIdentity(int handle)
    {
        // Tests -1 directly rather than using PackedHandle.IsAbsent, and searches every character
        // database, not just the newest.
        if (handle == -1 ||
            _databases.Resolve(_characterDbs, "CCharacter", _layout.CharacterId, handle) is not { } address)
        {
            return null;
        }

        var raw = Ck3String.Read(_process, address + _layout.CharacterName);
        // The display form is used when _names has a value; otherwise the raw string is kept.
        var name = _names.Value?.Display(raw) ?? raw;
        var (cultureKey, cultureName) = ReadSideIdentityCulture(handle, address);
        var (house, dynasty, _) = Family(address);
        return new LiveSideIdentity(handle, name, cultureKey, cultureName, house, dynasty,
            Nickname(address), NicknameKey(address));
    }

    private (string? Key, string? Name) ReadSideIdentityCulture(int characterHandle, long characterAddress)
    {
        // Results are cached per character handle, including a (null, null) failure, so a failed
        // culture read is not retried.
        if (_cultureCache.TryGetValue(characterHandle, out var cached))
            return cached;

        (string?, string?) culture = (null, null);
        // Tests -1 directly and searches all culture databases, as ReadSideIdentity does for
        // characters.
        if (_process.ReadInt32(characterAddress + _layout.CharacterCulture) is { } cultureHandle &&
            cultureHandle != -1 &&
            _databases.Resolve(_cultureDbs, "CCulture", _layout.CultureId, cultureHandle) is { } cultureAddress)
        {
            culture = (CultureKeyOf(cultureAddress), ReadString(cultureAddress + _layout.CultureDisplayName));
        }

        _cultureCache[characterHandle] = culture;
        return culture;
    }

    /// <summary>
    /// Reads the regiment's chunk pointer, count and capacity, and resolves every entry; one
    /// failing entry empties the whole result.
    /// </summary>
    private IReadOnlyList<LiveMaster> ResolveMasters(byte[] regiment, SlotTable masters)
    {
        var chunk = BitConverter.ToInt64(regiment, _layout.RegimentChunk);
        var count = BitConverter.ToInt32(regiment, _layout.RegimentChunkCount);
        var capacity = BitConverter.ToInt32(regiment, _layout.RegimentChunkCapacity);
        // The count must be from 1 up to both the capacity and MostSteps, and the masters table
        // must be loaded.
        if (chunk == 0 || !masters.Loaded || count <= 0 || count > capacity || count > MostSteps)
            return Array.Empty<LiveMaster>();

        var resolved = new List<LiveMaster>();
        for (var i = 0; i < count; i++)
        {
            // The cast to long keeps the offset product in 64 bits before it is added to the
            // address.
            var entry = chunk + (long)i * _layout.ChunkStride;
            var masterHandle = _process.ReadInt32(entry + _layout.ChunkRegimentHandle);
            var chunkIndex = _process.ReadInt32(entry + _layout.ChunkIndex);
            // A missing master handle or a negative or unreadable chunk index abandons the whole
            // list.
            if (chunkIndex is not >= 0 || masterHandle is not { } handle)
                return Array.Empty<LiveMaster>();
            if (ResolveOne(handle, masters, chunkIndex.Value) is not { } master)
                return Array.Empty<LiveMaster>();
            resolved.Add(master);
        }
        return resolved;
    }

    /// <summary>
    /// Finds the first accepted record for the handle and reads the men from its chunk slot at
    /// index chunkIndex.
    /// </summary>
    private LiveMaster? ResolveOne(int handle, SlotTable masters, int chunkIndex)
    {
        foreach (var address in masters.At(handle))
        {
            var b = _process.Read(address, _layout.CRegimentSize);
            if (b is null || !masters.Accepts(BitConverter.ToInt64(b, 0)) ||
                BitConverter.ToInt32(b, _layout.CRegimentId) != handle)
            {
                continue;
            }

            // The slot offset is the chunk base plus index times stride. Example: base 0x100,
            // stride 0x20 and index 2 give 0x140, which needs 0x160 not to exceed CRegimentSize.
            var slot = _layout.CRegimentChunkBase + chunkIndex * _layout.CRegimentChunkStride;
            // The slot must lie wholly inside the record bytes read; otherwise no master is
            // returned from this address.
            if (slot >= 0 && slot + _layout.CRegimentChunkStride <= _layout.CRegimentSize)
            {
                return new LiveMaster(address, BitConverter.ToInt32(b, slot + _layout.ChunkSlotMen), handle,
                    BitConverter.ToInt64(b, 0), chunkIndex, address + slot, -1, false);
            }
        }
        return null;
    }
}
