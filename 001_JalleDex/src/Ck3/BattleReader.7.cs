/*
 * Works out, from the game's memory, how much of a war's land the occupying side holds, for use in
 * war scoring. OccupationWarOf runs first and gathers the war's fixed inputs into an
 * OccupationWar: the casus belli's scales, caps and flag bits, the global occupation defines, the
 * forced defenders of a matching Great Holy War, and whether the war is liege against vassal.
 * OccupationOf then takes that record and a side. CountedOf picks whose lands count, BaroniesOf
 * turns each of them into held barony titles, CountBarony scores each barony, and CapitalOccupant
 * settles the capital. Every step returns null on the first failed read and passes a
 * human-readable reason out through why, which is empty on success.
 */
using JalleDex.Core;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

public sealed partial class BattleReader
{
    /// <summary>
    /// Builds the OccupationWar that OccupationOf consumes, or returns null with why naming the
    /// group of reads that failed. why is set before each group, so each bare return null inside a
    /// group reports that group's message.
    /// </summary>
    private OccupationWar? OccupationWarOf(long war, out string why)
    {
        // The global occupation defines are read first, and their own failure reason is passed
        // through unchanged.
        if (!Ck3WarDefines.TryReadOccupation(_process, _layout.Build,
                out long perBarony, out int capitalScore, out string reason))
        {
            why = reason;
            return null;
        }
        why = "the casus belli's rules for occupation did not read";
        var casusBelli = _process.ReadInt64(war + _layout.WarCasusBelliType);
        // Every field of the casus belli hangs off this one pointer, so a slot that doesn't hold a
        // pointer stops the whole read.
        if (casusBelli == null || !IsPointer(casusBelli.Value)) return null;
        var flags = _process.ReadInt32(casusBelli.Value + _layout.CasusBelliTypeFlags);
        if (flags == null) return null;
        var attackerScale = _process.ReadInt64(casusBelli.Value + _layout.CasusBelliAttackerOccupationScale);
        if (attackerScale == null) return null;
        var defenderScale = _process.ReadInt64(casusBelli.Value + _layout.CasusBelliDefenderOccupationScale);
        if (defenderScale == null) return null;
        var attackerCap = _process.ReadInt32(casusBelli.Value + _layout.CasusBelliAttackerOccupationCap);
        if (attackerCap == null) return null;
        var defenderCap = _process.ReadInt32(casusBelli.Value + _layout.CasusBelliDefenderOccupationCap);
        if (defenderCap == null) return null;
        // Scales outside 0 to 100000000 and caps outside 0 to 10000 are taken as implausible. The
        // war is rejected, and all four values go into the message.
        if (attackerScale.Value < 0 || attackerScale.Value > 100000000
            || defenderScale.Value < 0 || defenderScale.Value > 100000000
            || attackerCap.Value < 0 || attackerCap.Value > 10000
            || defenderCap.Value < 0 || defenderCap.Value > 10000)
        {
            why = $"the casus belli's occupation scales ({attackerScale.Value}, {defenderScale.Value}) and caps "
                + $"({attackerCap.Value}, {defenderCap.Value}) are not ones CK3 would keep";
            return null;
        }
        why = "the war's own handle or its casus belli's attacker and defender did not read";
        var warId = _process.ReadInt32(war + _layout.WarId);
        // The war, attacker and defender handles must each read and be present. Otherwise the
        // forced-defender and liege checks below have nothing to work with.
        if (warId == null || !PackedHandle.IsPresent(warId.Value)) return null;
        var attacker = _process.ReadInt32(war + _layout.WarCasusBelliAttacker);
        if (attacker == null || !PackedHandle.IsPresent(attacker.Value)) return null;
        var defender = _process.ReadInt32(war + _layout.WarCasusBelliDefender);
        if (defender == null || !PackedHandle.IsPresent(defender.Value)) return null;
        var gameState = GameStateObject();
        if (gameState == null) { why = "the game state did not read"; return null; }
        // An empty dictionary, not null, comes back when no Great Holy War belongs to this war, so
        // only a real read failure stops here.
        var forced = ForcedDefendersOf(gameState.Value, warId.Value, out reason);
        if (forced == null) { why = reason; return null; }
        var liegeAgainstVassal = IsLiegeAgainstVassal(attacker.Value, defender.Value, out reason);
        if (liegeAgainstVassal == null) { why = reason; return null; }
        why = string.Empty;
        return new OccupationWar(gameState.Value, attacker.Value, defender.Value, flags.Value,
            attackerScale.Value, defenderScale.Value, attackerCap.Value, defenderCap.Value,
            perBarony, capitalScore, forced, liegeAgainstVassal.Value);
    }

    /// <summary>
    /// Reaches the game state through the coat of arms script database. The global's offset is
    /// looked up by name, and the pointer stored there is followed to the database, then to its
    /// game-state pointer. It returns null with no reason when the name is missing or any pointer
    /// fails IsPointer, so callers supply their own message.
    /// </summary>
    private long? GameStateObject()
    {
        if (!Ck3DatabaseGlobals.For(_layout.Tables, out _)
                .TryGetValue("CCoatOfArmsScriptDatabase", out long global))
            return null;
        // The table entry is an offset from the module base, so it is added to ModuleBase to get
        // the address of the slot holding the database pointer.
        var database = _process.ReadInt64(_process.ModuleBase.ToInt64() + global);
        if (database == null || !IsPointer(database.Value)) return null;
        var gameState = _process.ReadInt64(database.Value + _layout.CoatOfArmsGameState);
        if (gameState == null || !IsPointer(gameState.Value)) return null;
        return gameState.Value;
    }

    /// <summary>
    /// Maps each defender of the Great Holy War fought through warId to that defender's force byte
    /// being nonzero. It scans the campaign's holy wars in order and stops at the first whose war
    /// matches. A failed read on any holy war scanned before the match fails the whole call, even
    /// one that belongs to another war.
    /// </summary>
    private Dictionary<int, bool>? ForcedDefendersOf(long gameState, int warId, out string why)
    {
        var forced = new Dictionary<int, bool>();
        var holyWars = ReadHandles(gameState + _layout.GameStateGreatHolyWars,
            gameState + _layout.GameStateGreatHolyWarCount);
        if (holyWars == null) { why = "the campaign's Great Holy Wars did not read"; return null; }
        foreach (int handle in holyWars)
        {
            var address = ResolveNewest(_greatHolyWarDbs, "CGreatHolyWar", _layout.GreatHolyWarId, handle);
            if (address == null) { why = $"Great Holy War {handle} did not resolve"; return null; }
            var holyWarWar = _process.ReadInt32(address.Value + _layout.GreatHolyWarWar);
            if (holyWarWar == null) { why = $"Great Holy War {handle}'s war did not read"; return null; }
            if (holyWarWar.Value != warId) continue;
            why = $"Great Holy War {handle}'s defenders did not read";
            var defenders = _process.ReadInt64(address.Value + _layout.GreatHolyWarDefenders);
            if (defenders == null) return null;
            var defenderCount = _process.ReadInt32(address.Value + _layout.GreatHolyWarDefenderCount);
            if (defenderCount == null) return null;
            int count = defenderCount.Value;
            // A negative count, one above MostInAList, or a nonzero count with a non-pointer array
            // is taken as a misread. A count of zero never touches the pointer.
            if (count < 0 || count > MostInAList || (count > 0 && !IsPointer(defenders.Value))) return null;
            // The whole participant array is fetched in one read. With a participant size of 16
            // and 3 defenders, that is 48 bytes, and entry i starts at byte i * 16.
            var entries = count == 0
                ? Array.Empty<byte>()
                : _process.Read(defenders.Value, count * _layout.GreatHolyWarParticipantSize);
            if (entries == null) return null;
            for (int i = 0; i < count; i++)
            {
                int at = i * _layout.GreatHolyWarParticipantSize;
                int character = BitConverter.ToInt32(entries, at + _layout.GreatHolyWarParticipantCharacter);
                // When a character appears twice, the first entry's force value is kept.
                if (!forced.ContainsKey(character))
                    forced[character] = entries[at + _layout.GreatHolyWarParticipantForce] != 0;
            }
            // Only the first matching Great Holy War is used.
            break;
        }
        why = string.Empty;
        return forced;
    }

    /// <summary>
    /// True when the attacker's liege is the defender, or the defender's liege is the attacker. For
    /// example, if attacker 5 is a vassal of defender 9, then LiegeOrSelf gives 9 for the attacker,
    /// which equals the defender. Rulers with no liege map to themselves, so two independent rulers
    /// give false.
    /// </summary>
    private bool? IsLiegeAgainstVassal(int attacker, int defender, out string why)
    {
        var attackerAddress = AddressOfCharacter(attacker);
        // The defender is only resolved once the attacker has, so a failed attacker skips the
        // second lookup.
        var defenderAddress = attackerAddress == null ? null : AddressOfCharacter(defender);
        if (attackerAddress == null || defenderAddress == null)
        {
            why = $"the war's attacker {attacker} or defender {defender} did not resolve";
            return null;
        }
        var attackerLiege = LiegeOrSelf(attackerAddress.Value, attacker);
        var defenderLiege = attackerLiege == null ? null : LiegeOrSelf(defenderAddress.Value, defender);
        if (attackerLiege == null || defenderLiege == null)
        {
            why = "the war's attacker's or defender's liege did not read";
            return null;
        }
        why = string.Empty;
        return attackerLiege.Value == defender || defenderLiege.Value == attacker;
    }

    /// <summary>
    /// Gives the character's liege handle. A ruler with no liege gets its own handle. A character
    /// with no realm gets its court employer, or -1 when it has no court or the employer doesn't
    /// resolve. It returns null only when a read fails.
    /// </summary>
    private int? LiegeOrSelf(long character, int handle)
    {
        var realm = _process.ReadInt64(character + _layout.CharacterRealm);
        if (realm == null) return null;
        // A zero realm means the character holds no realm, so the court employer stands in for a
        // liege.
        if (realm.Value == 0)
        {
            var court = _process.ReadInt64(character + _layout.CharacterCourtData);
            if (court == null) return null;
            if (court.Value == 0) return -1;
            if (!IsPointer(court.Value)) return null;
            var employer = _process.ReadInt32(court.Value + _layout.CourtDataEmployer);
            if (employer == null) return null;
            return PackedHandle.IsPresent(employer.Value) && AddressOfCharacter(employer.Value) != null
                ? employer.Value
                : -1;
        }
        if (!IsPointer(realm.Value)) return null;
        var link = _process.ReadInt64(realm.Value + _layout.RealmLiegeLink);
        if (link == null || !IsPointer(link.Value)) return null;
        var liege = _process.ReadInt64(link.Value + _layout.LiegeLinkCharacter);
        if (liege == null) return null;
        // A liege slot that isn't a pointer means there is no liege above this realm, so the
        // character counts as its own liege.
        if (!IsPointer(liege.Value)) return handle;
        var id = _process.ReadInt32(liege.Value + _layout.CharacterId);
        // The liege's id is accepted only if looking it up again gives back the same address. Any
        // mismatch falls back to the character's own handle, not to null.
        return id != null && PackedHandle.IsPresent(id.Value)
            && AddressOfCharacter(id.Value) == liege.Value
            ? id.Value
            : handle;
    }

    /// <summary>
    /// Counts the baronies in the counted lands and how many the occupiers hold, then decides
    /// whether the target's capital is held. The flag bits passed in as capitalBit and fullBit pick
    /// which casus belli rules apply to this side. scale and cap are not read from memory; they are
    /// passed straight into the result.
    /// </summary>
    private Ck3WarOccupation? OccupationOf(OccupationWar read, long occupyingSide,
        IReadOnlyList<int> occupiers, IReadOnlyList<int> lands,
        int target, int capitalBit, int fullBit, long scale, int cap,
        bool passOverOwnHoldings, out string why)
    {
        var occupierSet = new HashSet<int>(occupiers);
        var counted = CountedOf(read, lands, target, occupiers, out why);
        if (counted == null) return null;
        // The counted participants are passed to CountBarony so that its walk up a holder's lieges
        // stops on reaching one of them.
        var countedSet = new HashSet<int>(counted);
        int occupied = 0;
        int total = 0;
        foreach (int land in counted)
        {
            var baronies = BaroniesOf(read.GameState, land, out why);
            if (baronies == null) return null;
            foreach (long barony in baronies)
            {
                var counts = CountBarony(read.GameState, barony, occupierSet, countedSet,
                    passOverOwnHoldings, out why);
                if (counts == null) return null;
                // A barony passed over as the occupiers' own holding comes back with Barony false,
                // so it adds to neither total.
                total += counts.Value.Barony ? 1 : 0;
                occupied += counts.Value.Occupied ? 1 : 0;
                // The running total is capped at MostBaronies, so a misread list can't grow the
                // count without bound.
                if (total > MostBaronies)
                {
                    why = $"more than {MostBaronies} baronies were counted, which no war's lands hold";
                    return null;
                }
            }
        }
        // The shift binds tighter than the mask, so this tests bit fullBit of the flags. With
        // fullBit 3 and flags 0b1000 it gives true.
        bool allOccupied = (read.Flags >> fullBit & 1) != 0;
        bool ownerOccupied = false;
        // The capital is only checked when the capital bit is set, and it is skipped when every
        // counted barony is already occupied and the full-occupation bit is set. For example, with
        // 4 of 4 occupied and that bit set, no capital read is made.
        if ((read.Flags >> capitalBit & 1) != 0
            && !(total > 0 && total == occupied && allOccupied))
        {
            var ruler = CapitalOccupant(target, out why);
            if (ruler == null) return null;
            // An absent occupant means the capital isn't occupied, so ownerOccupied stays false.
            if (PackedHandle.IsPresent(ruler.Value))
            {
                var held = SideHas(occupyingSide, ruler.Value, out why);
                if (held == null) return null;
                ownerOccupied = held.Value;
            }
        }
        why = string.Empty;
        return new Ck3WarOccupation(occupied, total, ownerOccupied,
            scale, cap, allOccupied,
            read.PerBarony, read.CapitalScore);
    }

    /// <summary>
    /// Chooses, in the order of lands, which participants' lands count. The target always counts,
    /// and so does any forced defender whose force flag is true. Anyone else counts only if it has
    /// a realm with a valid subject contract whose war-with-liege byte is nonzero, and whose liege
    /// is the first occupier. Participants with no realm, an invalid contract or a zero byte are
    /// skipped without error.
    /// </summary>
    private List<int>? CountedOf(OccupationWar read, IReadOnlyList<int> lands,
        int target, IReadOnlyList<int> occupiers, out string why)
    {
        var counted = new List<int>();
        foreach (int participant in lands)
        {
            // A participant missing from the forced defenders, or present with false, falls
            // through to the contract checks below.
            if (participant == target
                || (read.ForcedDefenders.TryGetValue(participant, out bool defender) && defender))
            {
                counted.Add(participant);
                continue;
            }
            var address = AddressOfCharacter(participant);
            if (address == null) { why = $"participant {participant} did not resolve"; return null; }
            var realm = _process.ReadInt64(address.Value + _layout.CharacterRealm);
            if (realm == null) { why = $"participant {participant} did not resolve"; return null; }
            if (realm.Value == 0) continue;
            if (!IsPointer(realm.Value)) { why = $"participant {participant}'s contract did not read"; return null; }
            var contract = _process.ReadInt64(realm.Value + _layout.RealmLiegeLink);
            if (contract == null || !IsPointer(contract.Value))
            { why = $"participant {participant}'s contract did not read"; return null; }
            var contractValid = Ck3SubjectContract.IsValid(_process, _layout, contract.Value);
            if (contractValid == null) { why = $"participant {participant}'s contract did not read"; return null; }
            if (!contractValid.Value) continue;
            var belligerent = _process.Read(contract.Value + _layout.SubjectContractWarWithLiege, 1);
            if (belligerent == null || belligerent.Length != 1)
            { why = $"participant {participant}'s contract did not read"; return null; }
            if (belligerent[0] == 0) continue;
            var liege = LiegeOrSelf(address.Value, participant);
            if (liege == null) { why = $"participant {participant}'s liege did not read"; return null; }
            // Only the first occupier is compared, and an empty occupier list adds no one through
            // this path.
            if (occupiers.Count > 0 && liege.Value == occupiers[0]) counted.Add(participant);
        }
        why = string.Empty;
        return counted;
    }

    /// <summary>
    /// Collects the addresses of the held barony titles in a participant's lands. A ruler whose
    /// contract is not valid reads its counties from the realm areas when the game state has any.
    /// Every other case walks the domain and its vassals. Each county's provinces then give their
    /// barony titles, and only baronies with a holder are kept.
    /// </summary>
    private List<long>? BaroniesOf(long gameState, int participant, out string why)
    {
        var address = AddressOfCharacter(participant);
        if (address == null) { why = $"participant {participant} did not resolve"; return null; }
        var realm = _process.ReadInt64(address.Value + _layout.CharacterRealm);
        if (realm == null) { why = $"participant {participant} did not resolve"; return null; }
        // Null here means the domain walk should run. A realm-area lookup that finds no entry
        // gives an empty list instead, which counts no counties and skips the walk.
        List<long>? counties = null;
        if (realm.Value != 0)
        {
            if (!IsPointer(realm.Value)) { why = $"participant {participant}'s realm did not read"; return null; }
            var contract = _process.ReadInt64(realm.Value + _layout.RealmLiegeLink);
            if (contract == null || !IsPointer(contract.Value))
            { why = $"participant {participant}'s realm did not read"; return null; }
            var contractValid = Ck3SubjectContract.IsValid(_process, _layout, contract.Value);
            if (contractValid == null) { why = $"participant {participant}'s realm did not read"; return null; }
            var areaCount = _process.ReadInt32(gameState + _layout.GameStateRealmAreas
                + _layout.RealmAreaCount);
            if (areaCount == null) { why = $"participant {participant}'s realm did not read"; return null; }
            if (!contractValid.Value && areaCount.Value != 0)
            {
                var areaCounties = RealmAreaCounties(gameState + _layout.GameStateRealmAreas,
                    participant, out why);
                if (areaCounties == null) return null;
                counties = areaCounties;
            }
        }
        if (counties == null)
        {
            counties = new List<long>();
            if (!WalkDomain(address.Value, counties, 0, out why)) return null;
        }
        var baronies = new List<long>();
        foreach (long county in counties)
        {
            var provinces = ReadPointers(county + _layout.CountyDataProvinces,
                county + _layout.CountyDataProvinceCount);
            if (provinces == null)
            { why = $"a county of participant {participant}'s did not read"; return null; }
            foreach (long province in provinces)
            {
                var barony = _process.ReadInt32(province + _layout.ProvinceBaronyTitle);
                if (barony == null)
                { why = $"a province of participant {participant}'s did not read"; return null; }
                // Provinces with no barony title are skipped, not treated as errors.
                if (PackedHandle.IsAbsent(barony.Value)) continue;
                var baronyAddress = ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId,
                    barony.Value);
                if (baronyAddress == null) { why = $"barony {barony.Value} did not resolve"; return null; }
                var holder = _process.ReadInt32(baronyAddress.Value + _layout.TitleHolder);
                if (holder == null)
                { why = $"barony {barony.Value} did not resolve"; return null; }
                if (PackedHandle.IsPresent(holder.Value)) baronies.Add(baronyAddress.Value);
            }
        }
        why = string.Empty;
        return baronies;
    }

    /// <summary>
    /// Looks up the ruler's entry in the realm-area hash map and returns the counties of all its
    /// areas, or an empty list when there is no entry. It hashes the handle, masks the hash to a
    /// home slot, and probes forward slot by slot. The search stops when the number of steps
    /// exceeds the next slot's probe byte, or after 257 slots.
    /// </summary>
    private List<long>? RealmAreaCounties(long manager, int ruler, out string why)
    {
        why = $"ruler {ruler}'s realm areas did not read";
        var map = _process.ReadInt64(manager + _layout.RealmAreaMapEntries);
        if (map == null || !IsPointer(map.Value)) return null;
        var mask = _process.ReadInt32(manager + _layout.RealmAreaMapMask);
        if (mask == null) return null;
        uint hash = 2166136261;
        // Each of the handle's four bytes, in BitConverter's byte order, is xored in and then
        // multiplied. unchecked lets the product wrap at 32 bits.
        foreach (byte b in BitConverter.GetBytes(ruler)) hash = unchecked((hash ^ b) * 16777619);
        // The mask keeps only the low bits of the hash. A mask of 0xFF, for example, gives slots 0
        // to 255.
        int index = (int)((uint)mask.Value & hash);
        int depth = 1;
        long? found = null;
        // The index is widened to long before multiplying, so a large slot offset can't overflow
        // int.
        long entry = map.Value + (long)index * _layout.RealmAreaEntrySize;
        var probe = _process.Read(entry + _layout.RealmAreaEntryProbe, 1);
        if (probe == null || probe.Length != 1) return null;
        // A zero probe byte at the home slot means the slot is empty, so the ruler has no entry
        // and the loop never runs.
        if (probe[0] != 0)
        {
            for (int step = 0; step <= 256; step++)
            {
                var key = _process.ReadInt32(entry + _layout.RealmAreaEntryKey);
                if (key == null) return null;
                if (key.Value == ruler) { found = entry; break; }
                depth++;
                entry += _layout.RealmAreaEntrySize;
                probe = _process.Read(entry + _layout.RealmAreaEntryProbe, 1);
                if (probe == null || probe.Length != 1) return null;
                if (depth > probe[0]) break;
            }
        }
        var counties = new List<long>();
        if (found != null)
        {
            long value = found.Value;
            var areas = ReadPointers(value + _layout.RealmAreaEntryAreas,
                value + _layout.RealmAreaEntryAreaCount);
            if (areas == null) return null;
            foreach (long area in areas)
            {
                var areaCounties = ReadPointers(area + _layout.RealmAreaCounties,
                    area + _layout.RealmAreaCountyCount);
                if (areaCounties == null) return null;
                counties.AddRange(areaCounties);
            }
        }
        why = string.Empty;
        return counties;
    }

    /// <summary>
    /// Appends the county data of every real county in this ruler's domain, then recurses into each
    /// vassal contract's vassal one level deeper. A character with no realm adds nothing and
    /// succeeds. Past MostSteps levels the walk fails, and any failure below passes its why up
    /// unchanged.
    /// </summary>
    private bool WalkDomain(long character, List<long> counties, int depth, out string why)
    {
        if (depth > MostSteps)
        {
            why = "a vassal tree deeper than any CK3 keeps";
            return false;
        }
        var realm = _process.ReadInt64(character + _layout.CharacterRealm);
        if (realm == null) { why = "a ruler's realm did not read"; return false; }
        if (realm.Value == 0) { why = string.Empty; return true; }
        if (!IsPointer(realm.Value)) { why = "a ruler's domain or vassals did not read"; return false; }
        var titles = ReadHandles(realm.Value + _layout.RealmTitleArray,
            realm.Value + _layout.RealmTitleCount);
        // Vassal contracts are only read once the title array has read.
        var contracts = titles == null ? null : ReadHandles(realm.Value + _layout.RealmVassalContracts,
            realm.Value + _layout.RealmVassalContractCount);
        if (titles == null || contracts == null)
        { why = "a ruler's domain or vassals did not read"; return false; }
        foreach (int title in titles)
        {
            var tier = TierOf(title, out long titleAddress);
            if (tier == null) { why = $"title {title} did not resolve"; return false; }
            // The first title below tier 2 ends the loop, so no later titles in the array are
            // examined.
            if (tier.Value < 2) break;
            if (tier.Value == 2)
            {
                var provinceValue = ProvinceOfTitle(titleAddress);
                if (provinceValue == null) { why = $"county {title}'s province did not read"; return false; }
                // Only a title whose province passes RealProvince adds county data. Other
                // county-tier titles are skipped without error.
                var provinceCheck = Ck3ClassVtables.RealProvince(_process, _layout, provinceValue.Value);
                if (provinceCheck == null) { why = $"county {title}'s province did not read"; return false; }
                if (provinceCheck.Value)
                {
                    var data = _process.ReadInt64(provinceValue.Value + _layout.ProvinceCountyData);
                    if (data == null || !IsPointer(data.Value))
                    { why = $"county {title}'s data did not read"; return false; }
                    counties.Add(data.Value);
                }
            }
        }
        foreach (int handle in contracts)
        {
            var address = ResolveNewest(_subjectContractDbs, "CSubjectContract",
                _layout.SubjectContractId, handle);
            if (address == null) { why = $"vassal contract {handle} did not resolve"; return false; }
            var vassal = _process.ReadInt64(address.Value + _layout.SubjectContractVassal);
            if (vassal == null || !IsPointer(vassal.Value))
            { why = $"vassal contract {handle} did not resolve"; return false; }
            if (!WalkDomain(vassal.Value, counties, depth + 1, out why)) return false;
        }
        why = string.Empty;
        return true;
    }

    /// <summary>
    /// Resolves a title handle and reads its tier from the title's definition. The title's address
    /// is only set on success and stays 0 otherwise.
    /// </summary>
    private int? TierOf(int handle, out long title)
    {
        title = 0;
        var address = ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, handle);
        if (address == null) return null;
        var definition = _process.ReadInt64(address.Value + _layout.TitleDefinition);
        if (definition == null || !IsPointer(definition.Value)) return null;
        var tier = _process.ReadInt32(definition.Value + _layout.TitleDefinitionTier);
        if (tier == null) return null;
        title = address.Value;
        return tier.Value;
    }

    /// <summary>
    /// Finds the province behind a title. A title of any tier other than 2 reads its own province
    /// slot. A tier-2 title steps to its first de jure vassal and tries again, for at most
    /// MostSteps steps. A tier-2 title with no de jure vassals gives null.
    /// </summary>
    private long? ProvinceOfTitle(long title)
    {
        for (int step = 0; step < MostSteps; step++)
        {
            var definition = _process.ReadInt64(title + _layout.TitleDefinition);
            if (definition == null || !IsPointer(definition.Value)) return null;
            var tier = _process.ReadInt32(definition.Value + _layout.TitleDefinitionTier);
            if (tier == null) return null;
            if (tier.Value != 2)
            {
                var province = _process.ReadInt64(title + _layout.TitleProvince);
                if (province == null || !IsPointer(province.Value)) return null;
                return province.Value;
            }
            var vassals = ReadHandles(title + _layout.TitleDeJureVassals,
                title + _layout.TitleDeJureVassalCount);
            if (vassals == null || vassals.Count == 0) return null;
            var next = ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId,
                vassals[0]);
            if (next == null) return null;
            title = next.Value;
        }
        return null;
    }

    /// <summary>
    /// Returns whether a barony counts and whether the occupiers hold it. With passOverOwnHoldings
    /// set, the holder's chain of lieges is climbed first. Any occupier in that chain gives (false,
    /// false), so the barony counts for neither total. For example, holder 12 under liege 7, where
    /// 7 is an occupier, is passed over. The climb stops at a counted participant, at a ruler who
    /// is its own liege, or after MostSteps steps.
    /// </summary>
    private (bool Barony, bool Occupied)? CountBarony(long gameState, long barony,
        HashSet<int> occupiers, HashSet<int> counted, bool passOverOwnHoldings, out string why)
    {
        if (passOverOwnHoldings)
        {
            var holder = _process.ReadInt32(barony + _layout.TitleHolder);
            if (holder == null) { why = "a barony's holder did not read"; return null; }
            for (int step = 0; step < MostSteps && PackedHandle.IsPresent(holder.Value); step++)
            {
                if (occupiers.Contains(holder.Value)) { why = string.Empty; return (false, false); }
                if (counted.Contains(holder.Value)) break;
                var address = AddressOfCharacter(holder.Value);
                if (address == null)
                { why = $"holder {holder.Value}'s liege did not read"; return null; }
                var liege = LiegeOrSelf(address.Value, holder.Value);
                if (liege == null)
                { why = $"holder {holder.Value}'s liege did not read"; return null; }
                if (liege.Value == holder.Value) break;
                holder = liege.Value;
            }
        }
        var definition = _process.ReadInt64(barony + _layout.TitleDefinition);
        if (definition == null || !IsPointer(definition.Value))
        { why = "a barony's province did not read"; return null; }
        var province = _process.ReadInt32(definition.Value + _layout.TitleDefinitionProvince);
        if (province == null) { why = "a barony's province did not read"; return null; }
        var count = _process.ReadInt32(gameState + _layout.GameStateProvinceCount);
        if (count == null) { why = "a barony's province did not read"; return null; }
        // Province index 0 and indexes at or past the province count still count as a barony, but
        // are never occupied.
        if (province.Value <= 0 || province.Value >= count.Value)
        { why = string.Empty; return (true, false); }
        var table = _process.ReadInt64(gameState + _layout.GameStateProvinces);
        if (table == null || !IsPointer(table.Value))
        { why = $"province {province.Value} did not read"; return null; }
        // The province table holds 8-byte pointer slots, indexed by province number.
        var entry = _process.ReadInt64(table.Value + (long)province.Value * 8);
        if (entry == null || !IsPointer(entry.Value))
        { why = $"province {province.Value} did not read"; return null; }
        var real = Ck3ClassVtables.RealProvince(_process, _layout, entry.Value);
        if (real == null)
        { why = $"province {province.Value} did not read"; return null; }
        var occupant = _process.ReadInt32(entry.Value + _layout.ProvinceOccupant);
        if (occupant == null)
        { why = $"province {province.Value} did not read"; return null; }
        why = string.Empty;
        // A province that fails RealProvince still counts toward the total but is never scored as
        // occupied.
        return (true, real.Value
            && PackedHandle.IsPresent(occupant.Value)
            && occupiers.Contains(occupant.Value));
    }

    /// <summary>
    /// Reads who occupies the ruler's capital. It follows the realm's capital barony to its title
    /// and then, through ProvinceOfTitle, to the province. The occupant handle is returned even
    /// when absent, so the caller decides whether anyone holds it.
    /// </summary>
    private int? CapitalOccupant(int ruler, out string why)
    {
        var address = AddressOfCharacter(ruler);
        if (address == null) { why = $"ruler {ruler} did not resolve"; return null; }
        var realm = _process.ReadInt64(address.Value + _layout.CharacterRealm);
        if (realm == null) { why = $"ruler {ruler} did not resolve"; return null; }
        int? capital = null;
        // A ruler with a zero or non-pointer realm leaves capital null, and that fails with the
        // no-capital message below.
        if (realm.Value != 0 && IsPointer(realm.Value))
            capital = _process.ReadInt32(realm.Value + _layout.RealmCapitalBarony);
        if (capital == null
            || PackedHandle.IsAbsent(capital.Value))
        {
            why = $"ruler {ruler} has no capital barony, and CK3 would find his capital through his domicile or his company, which is not read";
            return null;
        }
        var title = ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId,
            capital.Value);
        if (title == null) { why = $"ruler {ruler}'s capital {capital.Value} did not read"; return null; }
        var province = ProvinceOfTitle(title.Value);
        if (province == null) { why = $"ruler {ruler}'s capital {capital.Value} did not read"; return null; }
        var occupant = _process.ReadInt32(province.Value + _layout.ProvinceOccupant);
        if (occupant == null)
        { why = $"ruler {ruler}'s capital {capital.Value} did not read"; return null; }
        why = string.Empty;
        return occupant.Value;
    }
}
