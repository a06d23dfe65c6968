/*
 * Reads a battle's armies and the played character from the game's memory, and answers questions
 * about the campaign's date, landed titles and displayed coats of arms. ReadArmy checks an army
 * record, follows its array of regiment handles into the regiment table and classifies each
 * regiment before reading the people behind it. The title and coat readers share lazily built
 * caches (held titles, the title-key index, the coat reader and the dynasty-named-realms setting),
 * and ForgetPeople clears all of them. Coat lookups route through Ck3DisplayedArms.Decide, which
 * works from facts gathered from the title, its holder and the holder's house.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;
using JalleDex.Core.Localization;
namespace JalleDex.Ck3;
public sealed partial class BattleReader
{
    /// <summary>
    /// Returns null only when the army record itself cannot be read or fails its checks. A record
    /// that passes but has an implausible or unreadable regiment array still yields an army with an
    /// empty regiment list and mostly default fields. When split is present and usable, its
    /// per-regiment levy verdict overrides the kind inferred from the regiment's type.
    /// </summary>
    private LiveArmy ReadArmy(int handle, long address, SlotTable armies, SlotTable regiments, SlotTable masters, SlotTable units, Ck3CombatEntry.SideRegimentSplit split = null)
    {
        byte[] island = _process.Read(address, _layout.ArmySize);
        var readRegiments = new List<LiveRegiment>();
        var levies = 0;
        var misplaced = 0;
        var unread = 0;
        // The record counts only if its first eight bytes are accepted by the army table and its
        // stored id equals the handle asked for. This guards against stale or reused slots.
        if (island is null || !armies.Accepts(BitConverter.ToInt64(island, 0)) || BitConverter.ToInt32(island, _layout.ArmyId) != handle)
            return null;
        var ownerId = BitConverter.ToInt32(island, _layout.ArmyOwner);
        var commander = BitConverter.ToInt32(island, _layout.ArmyCommander);
        var ownerHandle = OwnerOf(island, units);
        var unnamed = BitConverter.ToInt32(island, _layout.ArmyNameLength) == 0;
        var armyName = unnamed ? null : ReadString(address + _layout.ArmyName);
        var regimentArray = BitConverter.ToInt64(island, _layout.ArmyRegimentArray);
        var regimentCount = BitConverter.ToInt32(island, _layout.ArmyRegimentCount);
        // An array address at or below 65536, or a count outside 1..511, is treated as garbage
        // rather than read.
        if (regimentArray <= 65536 || regimentCount <= 0 || regimentCount >= 512)
        {
            return new LiveArmy(handle, address, readRegiments, ownerHandle, default, default, commander, default, default, default, default, default, default, default, "", "", "", "", default, default, default, default, default, default, default, default, default, default, 0, 0, default, unnamed, default, default, ownerId, armyName, 0, false, 0, default, default, default, default, default, default, default, default);
        }
        // The owner is the character credited with the army's levies, and the commander stands in
        // only when no owner handle is present.
        var fighter = JalleDex.Core.Ck3.PackedHandle.IsPresent(ownerHandle) ? ownerHandle : commander;
        var coRegiments = new Dictionary<long, (int FighterHandle, bool PlayerIsKnight)>();
        int playerKnightsSeen = 0;
        // The regiment array holds 32-bit handles, four bytes each, not pointers to regiment
        // records.
        var pointers = _process.Read(regimentArray, regimentCount * 4);
        if (pointers is null)
        {
            return new LiveArmy(handle, address, readRegiments, ownerHandle, default, default, commander, default, default, default, default, default, default, default, "", "", "", "", default, default, default, default, default, default, default, default, default, default, 0, 0, default, unnamed, default, default, ownerId, armyName, 0, false, 0, default, default, default, default, default, default, default, default);
        }
        for (var index = 0; index < regimentCount; index++)
        {
            var regimentHandle = BitConverter.ToInt32(pointers, index * 4);
            byte[] memberData = null;
            var memberAddress = 0L;
            // A handle can map to several candidate addresses. The first candidate whose header is
            // accepted and whose id matches wins, and a handle with no match is skipped silently.
            foreach (var candidate in regiments.At(regimentHandle))
            {
                var data = _process.Read(candidate, _layout.RegimentSize);
                if (data is not null && regiments.Accepts(BitConverter.ToInt64(data, 0)) && BitConverter.ToInt32(data, _layout.RegimentId) == regimentHandle)
                {
                    memberData = data;
                    memberAddress = candidate;
                    break;
                }
            }
            if (memberData is null)
                continue;
            var men = BitConverter.ToInt32(memberData, _layout.RegimentMen);
            var maxMen = BitConverter.ToInt32(memberData, _layout.RegimentMaxMen);
            var knightHandle = BitConverter.ToInt32(memberData, _layout.RegimentKnight);
            var typeDefinition = BitConverter.ToInt64(memberData, _layout.RegimentTypeDefinition);
            var sideSaysLevy = split is { IsUsable: true } ? split.IsLevy(regimentHandle) : null;
            var typeSaysMenAtArms = IsMenAtArmsType(typeDefinition);
            // Kind inferred from the regiment alone: a men-at-arms type wins, then a present
            // knight makes it a Champion, and otherwise it is a Levy.
            var level = typeSaysMenAtArms ? RegimentKind.MenAtArms : JalleDex.Core.Ck3.PackedHandle.IsPresent(knightHandle) ? RegimentKind.Champion : RegimentKind.Levy;
            RegimentKind kind;
            if (sideSaysLevy is not null)
            {
                // The side's verdict is authoritative. "Levy" always gives Levy, while "not levy"
                // gives Champion if a knight is present, else MenAtArms. For example, a regiment
                // whose type reads as men-at-arms but which the side calls a levy ends up as Levy
                // and is counted as misplaced.
                kind = sideSaysLevy.Value ? RegimentKind.Levy : JalleDex.Core.Ck3.PackedHandle.IsPresent(knightHandle) ? RegimentKind.Champion : RegimentKind.MenAtArms;
            }
            else
            {
                kind = level;
            }
            // levies counts regiments that had no side verdict. unread counts those among them
            // classified while the men-at-arms type was not known. misplaced counts regiments
            // where the verdict and the inferred kind disagree.
            if (sideSaysLevy is null)
            {
                levies++;
                if (!MenAtArmsTypeKnown)
                    unread++;
            }
            else if (kind != level)
            {
                misplaced++;
            }
            string abbreviation = null;
            string typeCulture = null;
            if (kind == RegimentKind.MenAtArms)
            {
                (abbreviation, typeCulture) = ReadTypeDefinition(typeDefinition);
            }
            // A blank character, so non-champion regiments carry a null name and zero stats into
            // LiveRegiment.
            var individual = new LiveCharacter(null, default, default, null, 0, 0, "", "", default, null, null, null, null, default, default, null, null, null, null);
            if (kind == RegimentKind.Champion)
                individual = ReadCharacterFull(knightHandle);
            var memberId = BitConverter.ToInt64(memberData, 0);
            var disciplines = ResolveMasters(memberData, masters);
            // Only levy regiments with at least one resolved master are passed through WithLords,
            // which may add to coRegiments and bump playerKnightsSeen for the army total.
            if (kind == RegimentKind.Levy && disciplines.Count > 0)
                disciplines = WithLords(disciplines, fighter, coRegiments, ref playerKnightsSeen);
            readRegiments.Add(new LiveRegiment(regimentHandle, memberAddress, kind, men, maxMen, abbreviation, typeCulture, knightHandle, individual.Name, individual.Prowess, individual.Female, individual.Nickname, individual.Of, memberId, individual.Honorific, individual.Landed, disciplines, individual.House, individual.Dynasty, individual.NicknameKey, individual.CultureKey, individual.WoundRank, individual.Maimings, default, default, individual.Traits, individual.Martial, default, default, kind == RegimentKind.Champion ? RiteOf(knightHandle) : null));
        }
        var (culture, religion) = ReadCultureOf(ownerHandle);
        var commanderPerson = ReadCharacterFull(commander);
        var ownerPerson = ReadCharacterFull(ownerHandle);
        return new LiveArmy(handle, address, readRegiments, ownerHandle, culture, religion,
            commanderPerson.Name is null ? -1 : commander,
            commanderPerson.Name,
            commanderPerson.Prowess,
            ownerPerson.Name,
            commanderPerson.Female,
            commanderPerson.Nickname,
            ownerPerson.Female,
            ownerPerson.Nickname,
            commanderPerson.Of,
            ownerPerson.Of,
            commanderPerson.Honorific,
            ownerPerson.Honorific,
            commanderPerson.Landed,
            ownerPerson.Landed,
            commanderPerson.House,
            ownerPerson.House,
            commanderPerson.Dynasty,
            ownerPerson.Dynasty,
            commanderPerson.NicknameKey,
            ownerPerson.NicknameKey,
            commanderPerson.CultureKey,
            ownerPerson.CultureKey,
            levies,
            misplaced,
            commanderPerson.Martial, unnamed,
            commanderPerson.WoundRank, commanderPerson.Maimings,
            ownerId, armyName, unread,
            false, playerKnightsSeen,
            ownerPerson.Government,
            commanderPerson.Age <= 0 ? default(int?) : commanderPerson.Age,
            commanderPerson.Traits,
            default, default,
            commanderPerson.Name is null ? null : ReadSheet(commander),
            RiteOf(ownerHandle),
            commanderPerson.Name is null ? null : RiteOf(commander))
        {
            CommanderDynastyNameKey = commanderPerson.Name is null ? null : commanderPerson.DynastyNameKey,
            OwnerDynastyNameKey = ownerPerson.DynastyNameKey
        };
    }

    /// <summary>
    /// With no unit databases known, both accessors return the empty table, and ResolveArmyOwner
    /// then reports no owner.
    /// </summary>
    private SlotTable UnitSlots() => _unitDbs.Count == 0 ? SlotTable.Empty : _databases.Snapshot(_unitDbs, "CUnit");
    private SlotTable LazyUnitSlots() => _unitDbs.Count == 0 ? SlotTable.Empty : _databases.Lazy(_unitDbs, "CUnit");

    /// <summary>
    /// Prefers the owner found through the army's owning unit, and falls back to the raw owner
    /// field stored on the army record.
    /// </summary>
    private int OwnerOf(byte[] army, SlotTable units)
    {
        var owner = ResolveArmyOwner(army, units);
        return JalleDex.Core.Ck3.PackedHandle.IsPresent(owner) ? owner : BitConverter.ToInt32(army, _layout.ArmyOwner);
    }

    /// <summary>
    /// Returns -1 when units are not loaded, the army names no unit, no candidate slot matches the
    /// unit id, or the matched unit's owner is absent. Only the first matching candidate is
    /// consulted.
    /// </summary>
    private int ResolveArmyOwner(byte[] army, SlotTable units)
    {
        if (!units.Loaded)
            return -1;
        var ownerUnit = BitConverter.ToInt32(army, _layout.ArmyOwnerUnit);
        if (!JalleDex.Core.Ck3.PackedHandle.IsPresent(ownerUnit))
            return -1;
        foreach (var candidate in units.At(ownerUnit))
        {
            var data = _process.Read(candidate, _layout.UnitSize);
            if (data is null || !units.Accepts(BitConverter.ToInt64(data, 0)) || BitConverter.ToInt32(data, _layout.UnitId) != ownerUnit)
                continue;
            var value = BitConverter.ToInt32(data, _layout.UnitOwner);
            return JalleDex.Core.Ck3.PackedHandle.IsPresent(value) ? value : -1;
        }
        return -1;
    }

    public LivePlayer ReadPlayer(out string problem) => ReadPlayer(out problem, out _);

    /// <summary>The played character, or null with the reason it could not be read.</summary>
    public LivePlayer ReadPlayer(out string problem, out TextArgument said)
    {
        // Exactly one player object is required, so zero means no campaign and more than one is
        // refused as ambiguous.
        if (_playerObjects.Count == 0)
        {
            problem = "CK3 has no player object — it is probably at the main menu rather than in a campaign.";
            said = HostWords.Part("CK3 has no player object — it is probably at the main menu rather than in a campaign.");
            return null;
        }
        if (_playerObjects.Count > 1)
        {
            problem = $"{_playerObjects.Count} player objects are live and nothing says which one is you.";
            said = HostWords.Sentence($"{_playerObjects.Count} player objects are live and nothing says which one is you.");
            return null;
        }
        // A generic reason is set before the handle and name reads, so every later failure returns
        // it. It is cleared only on success.
        said = HostWords.Part("the played character could not be read.");
        var characterHandle = _process.ReadInt32(_playerObjects[0] + _layout.PlayerCharacter);
        if (characterHandle is null || JalleDex.Core.Ck3.PackedHandle.IsAbsent(characterHandle.Value))
        {
            problem = "the player's character handle could not be read.";
            return null;
        }
        var (name, prowess) = ReadCharacter(characterHandle.Value);
        if (name is null)
        {
            // A second lookup separates the two failure causes. A handle that does not resolve
            // points to a stale read or moved offset, and one that resolves with no name points to
            // name decoding.
            var resolved = _databases.Resolve(_characterDbs, "CCharacter", _layout.CharacterId, characterHandle.Value);
            problem = resolved is null
                ? $"the player reads as character {characterHandle.Value}, which does not resolve to a live character. The read is stale or the offset has moved."
                : $"the player resolves to character {characterHandle.Value}, but its name could not be read. The character is there — this is a name-decoding fault, not a stale read.";
            return null;
        }
        problem = null;
        said = null;
        return new LivePlayer(characterHandle.Value, name, prowess);
    }

    /// <summary>The campaign year of this battle, estimated from the births and ages of the
    /// characters who own, command and fight in its armies.</summary>
    public Ck3CampaignDate.Reading? CampaignYear(LiveBattle battle)
    {
        if (battle is null)
            return null;
        // The set removes duplicates, so a character who both owns and commands, or appears in
        // several armies, is read and counted once.
        var handles = new HashSet<int>();
        foreach (var side in battle.Sides)
            foreach (var band in side.Armies)
            {
                handles.Add(band.OwnerHandle);
                handles.Add(band.CommanderHandle);
                foreach (var member in band.Regiments)
                    handles.Add(member.KnightHandle);
            }
        // Absent handles are dropped before reading, and characters with a zero birth value are
        // dropped after. The remaining birth/age pairs are handed to Ck3CampaignDate.Of.
        return Ck3CampaignDate.Of(handles.Where(JalleDex.Core.Ck3.PackedHandle.IsPresent)
            .Select(ReadCharacterFull).Where(c => c.BirthHours != 0)
            .Select(c => (Birth: c.BirthHours, c.Age)));
    }

    public Ck3CurrentDateReading CurrentDate()
    {
        // The current-date read is anchored on the coat-of-arms script database global. Without it
        // the date is reported unreadable, with the build and any globals problem appended.
        var databases = Ck3DatabaseGlobals.For(_layout.Tables, out var globalsProblem);
        if (!databases.TryGetValue("CCoatOfArmsScriptDatabase", out var coats))
            return new Ck3CurrentDateReading(Ck3CurrentDateStatus.Unreadable,
                "the game-state static is not known for CK3 " + _layout.Build +
                (string.IsNullOrEmpty(globalsProblem) ? string.Empty : ": " + globalsProblem))
            {
                Build = _layout.Build
            };
        return Ck3CurrentDate.Read(_process, _layout, coats);
    }

    /// <summary>
    /// Walks every title database on each access, uncached, and is 0 when none are known.
    /// </summary>
    public int TitleCount =>
        _titleDbs.Count == 0 ? 0 : _databases.Walk(_titleDbs, "CLandedTitle", _layout.TitleId).Count;

    /// <summary>The landed titles and their holders, read once from the newest title database and
    /// held until <see cref="ForgetPeople"/>.</summary>
    public Ck3HeldTitles HeldTitles => _heldTitles ??= BuildHeldTitles();

    private Ck3HeldTitles BuildHeldTitles()
    {
        // With no title databases, the result is built over an empty title map and no
        // character-address resolver.
        if (_titleDbs.Count == 0)
            return new Ck3HeldTitles(_process, _layout, new Dictionary<int, long>(), true, null);
        // Only the last title database in the list is walked, not all of them.
        var newest = new[] { _titleDbs[^1] };
        var live = _databases.Walk(newest, "CLandedTitle", _layout.TitleId, out var walk);
        return new Ck3HeldTitles(_process, _layout, live, walk, AddressOfCharacter);
    }

    /// <summary>Drop every cached reading of people, rites, cultures, titles and coats of arms, so
    /// the next reads go back to the game.</summary>
    public void ForgetPeople()
    {
        // Resetting _triedCoatOfArms makes the next coat request try to create the reader again.
        _characterCache.Clear();
        _riteCache.Clear();
        _cultureCache.Clear();
        _heldTitles = null;
        _titlesByKey = null;
        _coatOfArms = null;
        _triedCoatOfArms = false;
        _dynastyNamedRealms = null;
    }

    /// <summary>Every landed-title KEY this campaign carries, read once and held until
    /// <see cref="ForgetPeople"/>.</summary>
    public IReadOnlyCollection<string> LandedTitleKeys =>
        (_titlesByKey ??= BuildTitleKeyIndex()).Keys;

    /// <summary>True when the game's coats of arms can be read. The attempt is made once and its
    /// answer lasts until <see cref="ForgetPeople"/>.</summary>
    public bool CanReadCoatsOfArms
    {
        // Shares the one-shot creation with CoatOfArmsOf. A failed creation leaves _coatOfArms
        // null, and further calls do not retry it until ForgetPeople.
        get
        {
            if (!_triedCoatOfArms)
            {
                _triedCoatOfArms = true;
                _coatOfArms = Ck3CoatOfArmsReader.Create(_process, _layout, out _);
            }
            return _coatOfArms is not null;
        }
    }

    /// <summary>The coat a landed title displays, by landed-title key; a key that starts with
    /// <see cref="HouseArmsKeyPrefix"/> asks for a house's arms instead.</summary>
    public LiveCoatOfArmsRead CoatOfArmsOf(string titleKey)
    {
        // Blank keys and an unavailable reader both return NotAttempted. An unknown key returns
        // NotFound with the key quoted.
        if (string.IsNullOrWhiteSpace(titleKey))
            return LiveCoatOfArmsRead.NotAttempted;
        if (!_triedCoatOfArms)
        {
            _triedCoatOfArms = true;
            _coatOfArms = Ck3CoatOfArmsReader.Create(_process, _layout, out _);
        }
        if (_coatOfArms is null)
            return LiveCoatOfArmsRead.NotAttempted;
        // The house-arms prefix is checked before the title index is built, so house requests
        // never force that index.
        if (titleKey.StartsWith(HouseArmsKeyPrefix, StringComparison.Ordinal))
            return HouseArmsOf(titleKey);
        _titlesByKey ??= BuildTitleKeyIndex();
        if (!_titlesByKey.TryGetValue(titleKey, out var title))
            return LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.NotFound, "no landed title is keyed '" + titleKey + "' in this campaign");
        return DisplayedArmsOf(title);
    }

    /// <summary>The coat a landed title displays, and whose arms they are.</summary>
    private LiveCoatOfArmsRead DisplayedArmsOf(long title)
    {
        // Whatever the route, the read is stamped with the description of whose arms were chosen,
        // including when no coat id was found.
        var (id, whose) = DisplayedCoatOfArmsId(title, hops: 0);
        var read = id is { } found ? _coatOfArms!.ReadById(found)
            : LiveCoatOfArmsRead.Failed(LiveCoatOfArmsReadOutcome.NotFound, whose);
        return read with { Whose = whose };
    }

    /// <summary>The id of the coat a landed title displays, and whose it is, following the route
    /// the game's rules decide. A chain of de jure lieges is followed only a few hops.</summary>
    private (int? Coat, string Whose) DisplayedCoatOfArmsId(long title, int hops)
    {
        // Depth 0 through 8 are followed, so at most nine titles are visited before the chain is
        // declared endless.
        if (hops > 8)
            return (null, "the chain of lieges' arms did not end");
        // The title's own coat id is read up front because two routes return it. It is null when
        // unreadable.
        var own = _process.ReadInt32(title + _layout.TitleCoatOfArms);
        var decision = Ck3DisplayedArms.Decide(ReadTitleArmsFacts(title, out var house));
        switch (decision.Route)
        {
            case DisplayedArmsRoute.OwnArms:
                return (own, "the title's own arms");
            case DisplayedArmsRoute.HolderHouseArms:
                return HouseCoatOfArmsId(house) is { } armed
                    ? ((int?) armed, "its holder's house arms (" + decision.Why + ")")
                    : (null, "its holder's house arms (" + decision.Why + "), which could not be read");
            case DisplayedArmsRoute.RealmDressingArms:
                // RealmDressingArms recurses into the de jure liege, resolved in the newest title
                // database, and prefixes the liege's explanation to build the chain of reasons.
                var de = _process.ReadInt32(title + _layout.TitleDeJureLiege);
                if (de is not { } liegeHandle || ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, liegeHandle) is not { } deJure)
                    return (null, "its de jure liege's arms, and the liege could not be found");
                var (id, whose) = DisplayedCoatOfArmsId(deJure, hops + 1);
                return (id, "its de jure liege's arms: " + whose);
            default:
                // Any other route falls back to the title's own arms and keeps the decision's
                // reason.
                return (own, "the title's own arms, because " + decision.Why);
        }
    }

    /// <summary>The house-arms kind held in a landed title's name block, read in place or through
    /// the block's pointer, as the layout says.</summary>
    private int? HouseArmsKindOf(long title, byte[] raw)
    {
        // A layout value of 0 means the name block is embedded in the title bytes already read.
        // Otherwise the block is reached through a pointer with a separate read.
        if (_layout.TitleNameBlockIsPointer == 0)
            return BitConverter.ToInt32(raw, _layout.TitleNameBlock + _layout.TitleHouseArmsKind);
        if (Ck3Block.TitleNames(_process, _layout, title) is not { } record)
            return null;
        return _process.ReadInt32(record + _layout.TitleHouseArmsKind);
    }

    /// <summary>Every fact the coat decision reads, from the title, its holder and the holder's
    /// house. Unreadable facts stay null.</summary>
    private TitleArmsFacts ReadTitleArmsFacts(long title, out long? house)
    {
        // house is set only when the holder's house resolves, so callers get null for every
        // earlier exit.
        house = null;
        var raw = _process.Read(title, _layout.LandedTitleSize);
        // An unreadable title yields facts with every field at its default.
        if (raw is null)
            return new TitleArmsFacts();
        var definition = BitConverter.ToInt64(raw, _layout.TitleDefinition);
        // The tier is read only when the definition field looks like a pointer, otherwise it stays
        // null.
        var tier = IsPointer(definition) ? _process.ReadInt32(definition + _layout.TitleDefinitionTier) : null;
        var facts = new TitleArmsFacts
        {
            DynastyNamedRealmsSetting = (_dynastyNamedRealms ??= new Lazy<bool?>(() => Ck3GameSettings.DynastyNamedRealms())).Value,
            DynastyNamedGate = _process.ReadByte(title + _layout.TitleDynastyNamedGate) != 0,
            DynastyNamedBlock = _process.ReadByte(title + _layout.TitleDynastyNamedBlock) != 0,
            HouseArmsGate = _process.ReadByte(title + _layout.TitleHouseArmsGate) != 0,
            HouseArmsBlock = _process.ReadByte(title + _layout.TitleHouseArmsBlock) != 0,
            HouseArmsKind = HouseArmsKindOf(title, raw),
            UsesLiegeArms = _process.ReadByte(title + _layout.TitleUsesLiegeArms) != 0,
            Tier = tier,
        };
        var holderHandle = BitConverter.ToInt32(raw, _layout.TitleHolder);
        // An absent holder handle is a known "no holder". A present handle that fails to resolve
        // returns the facts without setting HolderFound.
        if (JalleDex.Core.Ck3.PackedHandle.IsAbsent(holderHandle))
            return facts with { HolderFound = false };
        if (ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, holderHandle) is not { } holder)
            return facts;
        facts = facts with
        {
            HolderFound = true,
            IsHoldersPrimaryTitle = IsPrimaryTitle(holder, BitConverter.ToInt32(raw, _layout.TitleId)),
            HolderIsIndependent = IsIndependentRuler(holder),
            GovernmentFlags = GovernmentRulesOf(holder),
        };
        // The same split applies to the house: an unreadable field leaves the house facts null,
        // while an absent house handle sets both house facts to false.
        if (_process.ReadInt32(holder + _layout.CharacterHouse) is not { } houseHandle)
            return facts;
        if (JalleDex.Core.Ck3.PackedHandle.IsAbsent(houseHandle))
            return facts with { HolderIsHouseHead = false, DynastyGoodForRealmName = false };
        if (ResolveNewest(_houseDbs, "CDynastyHouse", _layout.HouseId, houseHandle) is not { } homes)
            return facts;
        house = homes;
        var houseHead = _process.ReadInt32(homes + _layout.HouseHead);
        var holderId = _process.ReadInt32(holder + _layout.CharacterId);
        var dynasty = DynastyOf(homes);
        // HolderIsHouseHead compares the house head's id with the holder's own id, and is null if
        // either read fails. The dynasty flag is one byte, nonzero meaning true, and null when the
        // dynasty or byte cannot be read.
        facts = facts with
        {
            HolderIsHouseHead = houseHead.HasValue && holderId.HasValue ? houseHead == holderId : null,
            DynastyGoodForRealmName = dynasty is { } dyn && _process.Read(dyn + _layout.DynastyGoodForRealmName, 1) is { } truth ? truth[0] != 0 : null,
        };
        return facts;
    }

    /// <summary>Whether this title is the first of the holder's realm titles, its primary one.
    /// Null when the holder's realm cannot be read.</summary>
    private bool? IsPrimaryTitle(long holder, int titleHandle)
    {
        long realm;
        // The realm is read only when the layout allows it and the stored value looks like a
        // pointer. Otherwise the answer is unknown (null).
        if (_layout.CanReadRealmPrimaryTitle && _process.ReadInt64(holder + _layout.CharacterRealm) is { } pointed &&
            IsPointer(pointed))
            realm = pointed;
        else
            return null;
        if (_process.ReadInt32(realm + _layout.RealmTitleCount) is not { } titles)
            return null;
        // A realm with no titles has no primary title, so this gives a definite false rather than
        // null.
        if (titles <= 0)
            return false;
        if (_process.ReadInt64(realm + _layout.RealmTitleArray) is not { } array || !IsPointer(array))
            return null;
        // The primary title is taken as the first handle in the realm's title array. An unreadable
        // first entry gives false, not null.
        return _process.ReadInt32(array) is { } first && first == titleHandle;
    }
}
