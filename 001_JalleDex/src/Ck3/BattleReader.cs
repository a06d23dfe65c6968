/*
 * Turns a CK3 siege, duel or tournament bout read from live game memory into a two-sided
 * LiveBattle, and works out which vassal lord each raised regiment answers to. Every value comes
 * from raw reads through _process at offsets in _layout, and records found through slot tables are
 * accepted only when their vtable and id both check out, which skips stale or reused slots. For a
 * siege, SiegeAsBattle builds the attackers from the besieging armies, then the garrison, adding
 * the defender's stationed men-at-arms and knights only after ProvinceOfSiege confirms the
 * holding. Each failure along the way is collected into a readable reason string rather than
 * thrown. The province vtable set behind IsProvince is filled once, on first use, and then shared.
 */
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalleDex.Ck3;

public sealed partial class BattleReader
{
    /// <summary>
    /// Returns the character holding the county above a barony, or null with a reason in why. The
    /// title must resolve and its definition must report tier 1; any other tier is rejected rather
    /// than walked. The county is reached through the barony's de facto liege title, not its de
    /// jure one.
    /// </summary>
    private int? CountHolderOf(int province, int baronyTitle, out string why) {
        long? a = ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, baronyTitle);
        if (!a.HasValue) {
            why = $"province {province}'s title {baronyTitle} did not resolve";
            return null;
        }

        long address = a.GetValueOrDefault();
        long? definition = _process.ReadInt64(address + _layout.TitleDefinition);
        // The definition field must hold a real pointer before the tier behind it is read; a
        // missing or non-pointer definition ends with the "no readable rank" reason.
        int? nullable = definition.HasValue && IsPointer(definition.GetValueOrDefault())
            ? _process.ReadInt32(definition.GetValueOrDefault() + _layout.TitleDefinitionTier)
            : null;
        if (!nullable.HasValue) {
            why = $"province {province}'s title {baronyTitle} has no readable rank";
            return null;
        }

        int valueOrDefault = nullable.GetValueOrDefault();
        if (valueOrDefault != 1) {
            why = $"province {province}'s title {baronyTitle} is rank {valueOrDefault}, not a barony";
            return null;
        }

        nullable = _process.ReadInt32(address + _layout.TitleDeFactoLiege);
        long? county = nullable.HasValue
            ? ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, nullable.GetValueOrDefault())
            : null;
        int? holder = county.HasValue ? _process.ReadInt32(county.GetValueOrDefault() + _layout.TitleHolder) : null;
        // A county that resolves but whose holder handle is absent counts as unreadable, just like
        // a failed read.
        if (!holder.HasValue || JalleDex.Core.Ck3.PackedHandle.IsAbsent(holder.GetValueOrDefault())) {
            why = $"the county over province {province}'s barony has no readable holder";
            return null;
        }

        // why is set on every path, so callers can always print it; on success it is empty.
        why = string.Empty;
        return holder.GetValueOrDefault();
    }

    /// <summary>
    /// Returns a copy of sources with Lord and LordTraced filled in, and adds to untraced once for
    /// each master whose lord could not be traced. known is a cache shared across calls, keyed by
    /// province address, so regiments raised in the same province cost only one trace.
    /// </summary>
    private IReadOnlyList<LiveMaster> WithLords(IReadOnlyList<LiveMaster> sources, int ruler, Dictionary<long, (int Lord, bool Traced)> known, ref int untraced) {
        List<LiveMaster> lorded = new List<LiveMaster>(sources.Count);
        foreach (LiveMaster source in sources) {
            (int Lord, bool Traced) lord = (-1, false);
            long? raisedIn = _process.ReadInt64(source.Address + _layout.CRegimentRaisedIn);
            if (raisedIn.HasValue) {
                long province = raisedIn.GetValueOrDefault();
                // Both traced and untraced results are cached, so a province that failed once is
                // not retried while the same dictionary is in use.
                if (!known.TryGetValue(province, out lord)) {
                    lord = LordOfProvince(province, ruler);
                    known[province] = lord;
                }
            }

            // A master whose raised-in pointer did not read keeps the default (-1, false) and is
            // counted as untraced.
            if (!lord.Traced) {
                untraced++;
            }

            // The record is copied with a with expression; the masters in sources keep their old
            // values.
            lorded.Add(source with { Lord = lord.Lord, LordTraced = lord.Traced });
        }

        return lorded;
    }

    /// <summary>
    /// Finds the ruler's direct vassal whose chain reaches the county holder of this province. Lord
    /// -1 with Traced true means the county holder is the ruler himself. Lord -1 with Traced false
    /// means some step failed to read or the chain never reached the ruler.
    /// </summary>
    private (int Lord, bool Traced) LordOfProvince(long province, int ruler) {
        if (JalleDex.Core.Ck3.PackedHandle.IsAbsent(ruler) || !IsProvince(province)) {
            return (Lord: -1, Traced: false);
        }

        int? nullable = _process.ReadInt32(province + _layout.LocationProvince);
        if (!nullable.HasValue) {
            return (Lord: -1, Traced: false);
        }

        int num = nullable.GetValueOrDefault();
        nullable = _process.ReadInt32(province + _layout.ProvinceBaronyTitle);
        if (!nullable.HasValue) {
            return (Lord: -1, Traced: false);
        }

        int num3 = nullable.GetValueOrDefault();
        string why;
        nullable = CountHolderOf(num, num3, out why);
        if (!nullable.HasValue) {
            return (Lord: -1, Traced: false);
        }

        int num2 = nullable.GetValueOrDefault();
        if (num2 == ruler) {
            return (Lord: -1, Traced: true);
        }

        int num4 = num2;
        // Climbs at most eight liege steps. Example: holder 10, liege 20, liege ruler 30. Step 0
        // reads 20, which is not 30, so num4 becomes 20; step 1 reads 30, the ruler, so 20 is
        // returned as the lord.
        for (int i = 0; i < 8; i++) {
            nullable = LiegeOf(num4);
            // A character who is his own liege is at the top of his realm, so the ruler is not
            // above him and the trace stops untraced.
            if (!nullable.HasValue || nullable.GetValueOrDefault() == num4) {
                return (Lord: -1, Traced: false);
            }

            int value = nullable.GetValueOrDefault();
            if (value == ruler) {
                return (Lord: num4, Traced: true);
            }

            num4 = value;
        }

        return (Lord: -1, Traced: false);
    }

    /// <summary>
    /// Checks that the pointer leads to an object whose vtable is one of the CProvince vtables
    /// known to the database reader.
    /// </summary>
    private bool IsProvince(long pointer) {
        if (!IsPointer(pointer)) {
            return false;
        }

        if (_provinceVtables == null) {
            try {
                _provinceVtables = new HashSet<long>(_databases.VtablesOf("CProvince"));
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is BadImageFormatException || e is InvalidDataException) {
                _provinceVtables = new HashSet<long>();
            }
        }

        if (_provinceVtables.Count == 0) {
            return false;
        }

        long? vtable = _process.ReadInt64(pointer);
        return vtable.HasValue && _provinceVtables.Contains(vtable.GetValueOrDefault());
    }

    /// <summary>
    /// Returns null when there is no siege, no besieger or no known garrison size. Side 0 is built
    /// from the besieging armies. Side 1 is a single army made of the muster-derived garrison plus,
    /// when the siege's province reads, the defender's stationed men-at-arms and knights at home.
    /// </summary>
    public LiveBattle SiegeAsBattle(LiveSiege siege, LivePlayer defending = null) {
        if (siege is null || siege.Besieger is null || siege.Garrison is not int garrison) {
            return null;
        }

        List<LiveArmy> besiegers = siege.Besiegers.ToList();
        // Total men count levies, men-at-arms and champions; the levy figure is kept separately
        // for the side's levy fields.
        int besiegingMen = besiegers.Sum(a => a.Levies + a.MenAtArms + a.Champions);
        int besiegingLevies = besiegers.Sum(a => a.Levies);
        LiveSide attackers = new LiveSide(0, siege.Handle, siege.Address, besiegingMen, besiegingLevies, besiegingMen, besiegingLevies,
            besiegers, besiegers.Count, ReadSideIdentity(siege.Besieger.OwnerHandle), ReadRealmName(siege.Besieger.OwnerHandle, besiegers),
            LeaderRealms(besiegers), RealmTitlesOfChampions(besiegers), LevyLords(besiegers), null, null, null);

        int defender = SiegeDefender(siege).Handle;
        LiveCharacter character = ReadCharacterFull(defender);
        (string, string) origin = ReadCultureOf(defender);
        LiveWhereabouts whereabouts = WhereaboutsOf(defender, siege.Province);
        bool atHome = whereabouts.AtHome;
        string why = whereabouts.Why;
        // Each garrison part becomes a synthetic regiment with id -1 and address 0, since these
        // men are not read from a regiment record in memory.
        List<LiveRegiment> regiments = GarrisonMuster.For(siege.FortLevel, garrison, siege.GarrisonMaxMen)
            .Select(part => new LiveRegiment(-1, 0L, part.IsLevy ? RegimentKind.Levy : RegimentKind.MenAtArms, part.Men, part.MaxMen, part.TypeKey,
                null, -1, null, null, null, null, "", 0L, "", null, null, null, null, null, null, null, null, false, null, null, null, false, null, null))
            .ToList();

        (long Address, byte[] Bytes)? seat = JalleDex.Core.Ck3.PackedHandle.IsPresent(defender) ? ProvinceOfSiege(siege) : null;
        // seat is null when the defender handle is absent or the siege's province pointer or id
        // fails to check, and then the defender keeps only the muster garrison.
        if (seat.HasValue) {
            (long provinceAddress, byte[] provinceBytes) = seat.GetValueOrDefault();
            if (atHome) {
                long? location = LocationOf(defender);
                // Being in his home province per WhereaboutsOf is overruled when his live location
                // pointer reads and names a different province; an unreadable location leaves
                // atHome unchanged.
                if (location.HasValue && location.GetValueOrDefault() != provinceAddress) {
                    atHome = false;
                    why += "; but CK3 has him away from it, on the road or at an activity";
                }
            }

            // Stationed men-at-arms are added only when the defending player passed in is this
            // same defender.
            if (defending is not null && defending.Handle == defender) {
                (LiveRegiment stationed, string stationedWhy) = StationedAt(provinceAddress, provinceBytes, defender);
                why = why + "; stationed: " + stationedWhy;
                if (stationed is not null) {
                    regiments.Add(stationed);
                }
            }

            (IReadOnlyList<LiveRegiment> knights, string knightsWhy) = KnightsAtHome(defender, siege.Province, provinceAddress);
            // Knights are gathered for every defender whose province read, not only for the
            // player.
            why = why + "; champions: " + knightsWhy;
            regiments.AddRange(knights);
        }

        // garrisonLevies counts only Levy-kind regiments, so stationed men-at-arms and knights add
        // to the men total but not to the levy total.
        int garrisonLevies = regiments.Where(r => r.Kind == RegimentKind.Levy).Sum(r => r.Men);

        // Commander fields such as name, prowess, traits and sheet are filled only when the
        // defender is at home; the matching owner fields always carry his identity, so an absent
        // lord still owns the garrison.
        LiveArmy army = new LiveArmy(-1, 0L, regiments, defender, origin.Item1, origin.Item2,
            atHome ? defender : -1, atHome ? character.Name : null, atHome ? character.Prowess : null, character.Name,
            atHome ? character.Female : null, atHome ? character.Nickname : null, character.Female, character.Nickname,
            atHome ? character.Of : "", character.Of, atHome ? character.Honorific : "", character.Honorific,
            atHome ? character.Landed : null, character.Landed, atHome ? character.House : null, character.House,
            atHome ? character.Dynasty : null, character.Dynasty, atHome ? character.NicknameKey : null, character.NicknameKey,
            atHome ? character.CultureKey : null, character.CultureKey, 0, 0, atHome ? character.Martial : null, true,
            atHome ? character.WoundRank : null, atHome ? character.Maimings : null, -1, null, 0, false, 0, character.Government,
            atHome && character.Age > 0 ? character.Age : (int?)null, atHome ? character.Traits : null, null, null,
            atHome ? ReadSheet(defender) : null, RiteOf(defender), atHome ? RiteOf(defender) : null) {
            CommanderDynastyNameKey = atHome ? character.DynastyNameKey : null,
            OwnerDynastyNameKey = character.DynastyNameKey
        };

        List<LiveArmy> defenders = new List<LiveArmy> { army };
        int defendingMen = army.Levies + army.MenAtArms + army.Champions;
        // The defending side holds exactly one army, so its army count is fixed at 1.
        LiveSide besieged = new LiveSide(1, siege.Handle, siege.Address, defendingMen, garrisonLevies, defendingMen, garrisonLevies,
            defenders, 1, ReadSideIdentity(defender), ReadRealmName(defender, defenders),
            LeaderRealms(defenders), RealmTitlesOfChampions(defenders), LevyLords(defenders), null, null, null);

        return new LiveBattle(siege.Handle, siege.Address, 1, -1, new[] { attackers, besieged }, siege.Province, null, why);
    }

    /// <summary>
    /// Reads the province the siege points at and returns its address with a ProvinceSize byte
    /// snapshot. It returns null unless the province id in those bytes equals siege.Province, so a
    /// stale pointer cannot feed the stationed-regiment and knight lookups.
    /// </summary>
    private (long Address, byte[] Bytes)? ProvinceOfSiege(LiveSiege siege) {
        long? pointer = _process.ReadInt64(siege.Address + _layout.SiegeProvince);
        if (!pointer.HasValue || !IsPointer(pointer.GetValueOrDefault())) {
            return null;
        }

        long address = pointer.GetValueOrDefault();
        byte[] province = _process.Read(address, _layout.ProvinceSize);
        if (province == null || BitConverter.ToInt32(province, _layout.LocationProvince) != siege.Province) {
            return null;
        }

        return (address, province);
    }

    /// <summary>
    /// Follows character, then alive data, then the location pointer, and returns it only if it
    /// points at a province object. A character whose alive data is not a pointer gets null.
    /// </summary>
    public long? LocationOf(int character) {
        long? address = AddressOfCharacter(character);
        if (!address.HasValue) {
            return null;
        }

        long? alive = _process.ReadInt64(address.GetValueOrDefault() + _layout.CharacterAliveData);
        if (!alive.HasValue || !IsPointer(alive.GetValueOrDefault())) {
            return null;
        }

        long? location = _process.ReadInt64(alive.GetValueOrDefault() + _layout.AliveLocation);
        if (!location.HasValue) {
            return null;
        }

        long value = location.GetValueOrDefault();
        if (!IsPointer(value) || !Ck3ClassVtables.IsProvince(_process, _layout, value)) {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Reads the men-at-arms regiment named in the province snapshot and returns the part of it
    /// still at home, or null with a reason. It is accepted only if it was raised in this province,
    /// is a men-at-arms type and belongs to owner.
    /// </summary>
    private (LiveRegiment Regiment, string Why) StationedAt(long provinceAddress, byte[] province, int owner) {
        int regiment = BitConverter.ToInt32(province, _layout.ProvinceStationedRegiment);
        if (!JalleDex.Core.Ck3.PackedHandle.IsPresent(regiment)) {
            return (null, "no regiment is stationed there");
        }

        if (_cRegimentDbs.Count == 0) {
            return (null, $"regiment {regiment} is stationed there, but CK3's regiments were not located");
        }

        SlotTable table = _databases.Lazy(_cRegimentDbs, "CRegiment");
        // Several candidates can share a slot; the first one whose vtable and id both match is
        // used, and any mismatch moves on to the next.
        foreach (long candidate in table.At(regiment)) {
            byte[] bytes = _process.Read(candidate, _layout.CRegimentSize);
            if (bytes == null || !table.Accepts(BitConverter.ToInt64(bytes, 0)) || BitConverter.ToInt32(bytes, _layout.CRegimentId) != regiment) {
                continue;
            }

            if (BitConverter.ToInt64(bytes, _layout.CRegimentRaisedIn) != provinceAddress) {
                return (null, $"regiment {regiment} the holding names is stationed somewhere else");
            }

            long type = BitConverter.ToInt64(bytes, _layout.CRegimentTypeDefinition);
            if (!IsMenAtArmsType(type)) {
                return (null, $"regiment {regiment} the holding names is not men-at-arms");
            }

            int owningTitle = BitConverter.ToInt32(bytes, _layout.CRegimentOwningTitle);
            int ownerHandle = BitConverter.ToInt32(bytes, _layout.CRegimentOwner);
            // Owner rule: with no owning title the owner handle is used; with a title but no owner
            // handle, the title's holder is used. When both are set, holder is null and the check
            // below rejects the regiment with "its owner did not read".
            int? holder = owningTitle == -1
                ? ownerHandle
                : ownerHandle == -1 ? HolderOfTitle(owningTitle) : null;

            (string key, string name) = ReadTypeDefinition(type);
            string called = key ?? $"regiment {regiment}";
            if (holder != owner) {
                return (null, "the " + called + " stationed there is not the holder's"
                    + (holder.HasValue ? $" but character {holder.GetValueOrDefault()}'s" : " (its owner did not read)"));
            }

            long vtable = BitConverter.ToInt64(bytes, 0);
            List<LiveMaster> masters = new List<LiveMaster>();
            int maxMen = 0;
            int raised = 0;
            // Walks the fixed chunk slots. A chunk with a max of zero is an empty slot. A chunk
            // with a raised-into value other than -1 is away in an army and is only counted.
            for (int slot = 0; slot < _layout.CRegimentChunkSlots; slot++) {
                int chunk = _layout.CRegimentChunkBase + slot * _layout.CRegimentChunkStride;
                int chunkMaxMen = BitConverter.ToInt32(bytes, chunk + _layout.ChunkSlotMaxMen);
                if (chunkMaxMen == 0) {
                    continue;
                }

                int men = BitConverter.ToInt32(bytes, chunk + _layout.ChunkSlotMen);
                if (BitConverter.ToInt32(bytes, chunk + _layout.ChunkSlotRaisedInto) != -1) {
                    raised++;
                } else if (bytes[chunk + _layout.ChunkSlotUnraisedGate] == 0 && men > 0) {
                    // An unraised chunk counts as home only if its gate byte is zero and it has
                    // men; max men adds up from these chunks alone.
                    masters.Add(new LiveMaster(candidate, men, regiment, vtable, slot, candidate + chunk, -1, false));
                    maxMen += chunkMaxMen;
                }
            }

            int atHome = masters.Sum(m => m.Men);
            // Zero men at home gives no regiment; the reason tells apart a regiment that is fully
            // raised from one that is simply empty.
            if (atHome == 0) {
                return (null, raised > 0
                    ? "the " + called + " stationed there is raised, in an army"
                    : "the " + called + " stationed there has nobody at home");
            }

            LiveRegiment stationed = new LiveRegiment(-1, 0L, RegimentKind.MenAtArms, atHome, maxMen, key, name, -1, null, null, null, null,
                "", 0L, "", null, masters, null, null, null, null, null, null, false, null, null, null, true, null, null);
            return (stationed, $"the {called}, {atHome:N0} at home in {masters.Count} chunk(s) of regiment {regiment}"
                + (raised > 0 ? $"; {raised} more chunk(s) raised and away" : string.Empty));
        }

        // Reached when no candidate in the slot passed the vtable and id checks.
        return (null, $"regiment {regiment} stationed there did not resolve");
    }

    /// <summary>
    /// Returns the holder handle of the newest record for a landed title id, or null when the id is
    /// absent or does not resolve.
    /// </summary>
    private int? HolderOfTitle(int title) {
        if (!JalleDex.Core.Ck3.PackedHandle.IsPresent(title)) {
            return null;
        }

        long? address = ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, title);
        if (!address.HasValue) {
            return null;
        }

        return _process.ReadInt32(address.GetValueOrDefault() + _layout.TitleHolder);
    }

    /// <summary>
    /// Returns the ruler's knights physically in this province as one-man champion regiments. They
    /// count only when the province's barony is his capital barony, the seat of his court, compared
    /// by key with ordinal matching.
    /// </summary>
    private (IReadOnlyList<LiveRegiment> Knights, string Why) KnightsAtHome(int ruler, int provinceId, long provinceAddress) {
        LiveRegiment[] none = Array.Empty<LiveRegiment>();
        string barony = _titles.Value?.BaronyKeyOfProvince(provinceId);
        Ck3HeldTitles.Held capital = CapitalBaronyOf(ruler);
        if (capital is null || barony == null || !string.Equals(barony, capital.Key, StringComparison.Ordinal)) {
            return (none, capital is null
                ? "none read: his capital barony did not read"
                : "none: it is not his capital, where his court is");
        }

        long knightArray = 0L;
        int count = -1;
        long? character = AddressOfCharacter(ruler);
        long? playable = character.HasValue ? _process.ReadInt64(character.GetValueOrDefault() + _layout.CharacterPlayableData) : null;
        if (playable.HasValue && IsPointer(playable.GetValueOrDefault())) {
            long data = playable.GetValueOrDefault();
            long? array = _process.ReadInt64(data + _layout.PlayableKnights);
            int? read = array.HasValue ? _process.ReadInt32(data + _layout.PlayableKnightCount) : null;
            if (read.HasValue) {
                knightArray = array.GetValueOrDefault();
                count = read.GetValueOrDefault();
            }
        }

        // The count must lie between 0 and MaxKnightsRead, and a non-zero count needs a real array
        // pointer; otherwise the whole list is treated as unread.
        if (count < 0 || count > MaxKnightsRead || (count > 0 && !IsPointer(knightArray))) {
            return (none, "none read: his list of knights did not read");
        }

        // Knight handles are packed as 32-bit values, so count 3 reads 12 bytes; a count of zero
        // reads nothing and yields an empty summary.
        byte[] handles = count == 0 ? Array.Empty<byte>() : _process.Read(knightArray, count * 4);
        if (handles == null) {
            return (none, "none read: his list of knights did not read");
        }

        // A knight riding with an army is away even if his location still reads as this province,
        // so the army check comes before the location check.
        HashSet<int> riding = KnightsRidingInArmies();
        List<LiveRegiment> atHome = new List<LiveRegiment>();
        int away = 0;
        int unread = 0;
        for (int i = 0; i < count; i++) {
            int knight = BitConverter.ToInt32(handles, i * 4);
            if (!JalleDex.Core.Ck3.PackedHandle.IsPresent(knight)) {
                continue;
            }

            if (riding.Contains(knight)) {
                away++;
                continue;
            }

            long? location = LocationOf(knight);
            if (!location.HasValue) {
                unread++;
                continue;
            }

            if (location.GetValueOrDefault() != provinceAddress) {
                away++;
                continue;
            }

            LiveCharacter read = ReadCharacterFull(knight);
            // A knight whose character data yields no name is counted as unread rather than added.
            if (read.Name == null) {
                unread++;
                continue;
            }

            atHome.Add(new LiveRegiment(-1, 0L, RegimentKind.Champion, 1, 1, null, null, knight, read.Name, read.Prowess, read.Female,
                read.Nickname, read.Of, 0L, read.Honorific, read.Landed, null, read.House, read.Dynasty, read.NicknameKey, read.CultureKey,
                read.WoundRank, read.Maimings, false, null, read.Traits, read.Martial, false, null, RiteOf(knight)));
        }

        // The summary reports knights at home out of the full list count, which includes absent
        // handles that were skipped.
        return (atHome, $"{atHome.Count} of his {count} knight(s) at home"
            + (away > 0 ? $", {away} away or with an army" : string.Empty)
            + (unread > 0 ? $", {unread} whose whereabouts did not read" : string.Empty));
    }

    /// <summary>
    /// Gathers the handles of all knights assigned to regiments of live armies. Each army must pass
    /// its vtable and id check, and each regiment id listed in it is resolved against the
    /// CArmyRegiment table.
    /// </summary>
    private HashSet<int> KnightsRidingInArmies() {
        HashSet<int> riding = new HashSet<int>();
        SlotTable armies = _databases.Snapshot(_armyDbs, "CArmy");
        SlotTable regiments = _databases.Snapshot(_regimentDbs, "CArmyRegiment");
        foreach ((int id, long address) in AllArmies()) {
            byte[] army = _process.Read(address, _layout.ArmySize);
            if (army == null || !armies.Accepts(BitConverter.ToInt64(army, 0)) || BitConverter.ToInt32(army, _layout.ArmyId) != id) {
                continue;
            }

            long array = BitConverter.ToInt64(army, _layout.ArmyRegimentArray);
            int count = BitConverter.ToInt32(army, _layout.ArmyRegimentCount);
            // The regiment array is read only when its address is above 0x10000 and it holds from
            // 1 to 511 ids; otherwise the army adds nothing.
            byte[] ids = array > 0x10000L && count > 0 && count < 512 ? _process.Read(array, count * 4) : null;
            for (int i = 0; ids != null && i < count; i++) {
                int regiment = BitConverter.ToInt32(ids, i * 4);
                foreach (long candidate in regiments.At(regiment)) {
                    byte[] bytes = _process.Read(candidate, _layout.RegimentSize);
                    if (bytes == null || !regiments.Accepts(BitConverter.ToInt64(bytes, 0)) || BitConverter.ToInt32(bytes, _layout.RegimentId) != regiment) {
                        continue;
                    }

                    int knight = BitConverter.ToInt32(bytes, _layout.RegimentKnight);
                    if (JalleDex.Core.Ck3.PackedHandle.IsPresent(knight)) {
                        riding.Add(knight);
                    }

                    // Only the first valid candidate per regiment id is used, whether or not it
                    // carries a knight.
                    break;
                }
            }
        }

        return riding;
    }

    /// <summary>
    /// Throws when duel is null; otherwise it fights the duel's attacker against its defender
    /// through TwoFightersAsBattle and passes back its problem text.
    /// </summary>
    public LiveBattle DuelAsBattle(DuelSnapshot duel, int? province, out string problem) {
        if (duel is null) {
            throw new ArgumentNullException(nameof(duel));
        }

        return TwoFightersAsBattle(duel.InstanceId, duel.Attacker.Handle, duel.Defender.Handle, province,
            "the duel's attacker", "the duel's defender", out problem);
    }

    /// <summary>
    /// Throws when bout is null; otherwise it uses the bout event's instance as the battle id and
    /// fights the player's handle against the opponent's.
    /// </summary>
    public LiveBattle BoutAsBattle(Ck3TournamentBout bout, int? province, out string problem) {
        if (bout is null) {
            throw new ArgumentNullException(nameof(bout));
        }

        return TwoFightersAsBattle(bout.Event.Instance, bout.You.Handle, bout.Opponent.Handle, province,
            "you (the bout's first fighter)", "your opponent in the bout", out problem);
    }
}
