/*
 * Reads wars out of another process's memory for battles, sieges and assaults, using addresses
 * from `_process` and offsets from `_layout`. `WarBetween` is the core lookup: it binary-searches
 * one character's relation table for the other and resolves the relation's war. Siege paths call
 * `SiegeWar`, which starts at the holder and climbs his liege chain. `OtherBesiegers` uses the
 * side found there to filter the province's units down to other besieging armies. `SidesOf` and
 * `ReadLedger` assemble sides, name, Great Holy War status and the ledger, and a failure comes
 * back as null or false with a reason that earlier reasons are folded into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

public sealed partial class BattleReader
{
    // The other armies of the besiegers' side that stand in the besieged province, beside
    // the leading one. The sides are read off the siege's war.
    private (IReadOnlyList<LiveArmy> Others, string How)
        OtherBesiegers(byte[] province, int provinceId, int fortLevel, LiveArmy leader,
            LiveSiegeDefender defender, SlotTable armies, SlotTable regiments, SlotTable masters, SlotTable units)
    {
        // The checks run in this order, so the returned reason names the first input that is
        // missing.
        var none = Array.Empty<LiveArmy>();
        if (_warDbs.Count == 0)
            return (none, "no CWar database, so only the siege's leading army is read");
        if (!units.Loaded)
            return (none, "no CUnit database, so the province's units cannot be walked");
        if (fortLevel < 1)
            return (none, "the holding has no fort level");
        if (!defender.Known)
            return (none, $"whom the siege is held against did not read ({defender.Why})");
        if (PackedHandle.IsAbsent(leader.OwnerHandle))
            return (none, "the leading army's owner did not read");
        // The reason from the war search becomes the prefix of every later reason in this method.
        var side = SiegeWarSide(leader.OwnerHandle, defender.Handle, out var why);
        if (side is null)
            return (none, why);
        // The province's units are a pointer to an array of 4-byte unit handles plus a separate
        // count.
        var baseArray = BitConverter.ToInt64(province, _layout.ProvinceUnitArray);
        var count = BitConverter.ToInt32(province, _layout.ProvinceUnitCount);
        if (count == 0) return (none, why + "; nobody else stands in the province");
        // The count must lie in 1..4095, so at most 16380 bytes are read; a negative count fails
        // here and is reported as unreadable.
        var list = IsPointer(baseArray) && count > 0 && count < 4096 ? _process.Read(baseArray, count * 4) : null;
        if (list is null) return (none, $"{why}; the province's {count} unit(s) did not read");
        var others = new List<LiveArmy>();
        for (var i = 0; i < count; i++)
        {
            // The leading army is filtered out inside `BesiegingArmyOf`, so it never reaches this
            // list.
            var army = BesiegingArmyOf(BitConverter.ToInt32(list, i * 4), provinceId, leader.Handle,
                armies, regiments, masters, units);
            // Several units of one army give the same army repeatedly, so an army is kept only
            // once; owners outside the besiegers' participant set are dropped.
            if (army is not null && side.Contains(army.OwnerHandle) && others.All(a => a.Handle != army.Handle))
                others.Add(army);
        }
        return (others, others.Count == 0
            ? $"{why}; no other army of that side stands in the province"
            : $"{why}; {others.Count} more army(ies) of that side besiege it");
    }

    // An army besieges one province when one of its own units stands in it with the siege
    // gates clear, the army is in no combat of its own and its hostility gates are clear.
    private LiveArmy BesiegingArmyOf(int unitHandle, int provinceId, int leaderHandle,
        SlotTable armies, SlotTable regiments, SlotTable masters, SlotTable units)
    {
        // Absent handles in the province list are skipped without any reads.
        if (!PackedHandle.IsPresent(unitHandle)) return null;
        // The table may give several candidate addresses; a candidate only counts if its first
        // eight bytes are accepted and its stored id equals the handle.
        foreach (var unitAddress in units.At(unitHandle))
        {
            var unit = _process.Read(unitAddress, _layout.UnitSize);
            if (unit is null || !units.Accepts(BitConverter.ToInt64(unit, 0)) ||
                BitConverter.ToInt32(unit, _layout.UnitId) != unitHandle) continue;
            var location = BitConverter.ToInt64(unit, _layout.UnitLocation);
            // Once a candidate matches, any failed gate returns null rather than trying the next
            // address. The unit must sit in this province, gates A and B must be zero and gate C
            // below 1.
            if (!IsPointer(location) ||
                _process.ReadInt32(location + _layout.LocationProvince) != provinceId ||
                BitConverter.ToInt32(unit, _layout.UnitSiegeGateA) != 0 ||
                BitConverter.ToInt32(unit, _layout.UnitSiegeGateB) != 0 ||
                BitConverter.ToInt32(unit, _layout.UnitSiegeGateC) >= 1) return null;
            var armyHandle = BitConverter.ToInt32(unit, _layout.UnitArmy);
            // Excluding the leader here keeps the leading army out of the "others" list.
            if (!PackedHandle.IsPresent(armyHandle) || armyHandle == leaderHandle) return null;
            foreach (var armyAddress in armies.At(armyHandle))
            {
                var army = _process.Read(armyAddress, _layout.ArmySize);
                if (army is null || !armies.Accepts(BitConverter.ToInt64(army, 0)) ||
                    BitConverter.ToInt32(army, _layout.ArmyId) != armyHandle) continue;
                // An army is treated as fighting only when its combat link both is present and
                // resolves to a live CCombat; a stale link does not exclude it.
                if (PackedHandle.IsPresent(BitConverter.ToInt32(army, _layout.ArmyCombatLink)) &&
                    ResolveNewest(_combatDbs, "CCombat", _layout.CombatId,
                        BitConverter.ToInt32(army, _layout.ArmyCombatLink)) is not null) return null;
                // The hostility gates are single bytes, and either one being set excludes the
                // army.
                if (army[_layout.ArmyHostilityGateA] != 0 || army[_layout.ArmyHostilityGateB] != 0) return null;
                return ReadArmy(armyHandle, armyAddress, armies, regiments, masters, units, null);
            }
            // A matched unit whose army handle resolves to no accepted address ends the search
            // with null.
            return null;
        }
        return null;
    }

    // The participant set of the side the sieger stands on in the war a siege sits in.
    private HashSet<int> SiegeWarSide(int sieger, int controller, out string why) =>
        SiegeWar(sieger, controller, out _, out var side, out why) is { } ? side : null;

    // The war a siege sits in, searched from the holder up his liege chain (at most 16
    // steps) for a war the sieger stands on a side of, with that side and whom it is against.
    private long? SiegeWar(int sieger, int controller, out int against, out HashSet<int> side, out string why)
    {
        // These are the values the out parameters keep on every failure path.
        side = null;
        against = -1;
        // Each step tries the current holder and, failing that, moves to his liege, for at most 16
        // holders. Example: controller C with liege K tries a war between sieger and C, then
        // between sieger and K.
        for (int step = 0, holder = controller; step < 16 && PackedHandle.IsPresent(holder); step++)
        {
            var war = WarBetween(sieger, holder);
            if (war is { })
            {
                // Side A is checked before side B, and the side holding the sieger becomes `side`.
                foreach (var offset in new[] { _layout.WarSideA, _layout.WarSideB })
                {
                    var participants = Participants(war.Value + offset);
                    if (participants.Contains(sieger))
                    {
                        why = $"the siege's war is with character {holder}" +
                              (holder == controller ? "" : $", the liege of character {controller}") +
                              $", and {participants.Count} character(s) are on the besiegers' side";
                        side = participants; against = holder;
                        return war;
                    }
                }
                // The first war found ends the search even when the sieger is on neither side of
                // it; higher lieges are not tried.
                why = $"character {sieger} is on neither side of the war with character {holder}";
                return null;
            }
            var liege = LiegeOf(holder);
            // A null liege or a self-liege marks the top of the chain, and the search falls
            // through to the "no war" reason.
            if (liege is null || liege == holder) break;
            holder = liege.Value;
        }
        why = $"no war was found between character {sieger} and character {controller} or his lieges";
        return null;
    }

    // Two characters' war: a binary search of the first character's relation table for the
    // second's handle, then the relation's war. Null when the war is marked inactive.
    private long? WarBetween(int a, int b)
    {
        // Every link in the chain must read and be a pointer, and the entry count must lie in
        // 1..1000000.
        if (AddressOfCharacter(a) is not { } character ||
            _process.ReadInt64(character + _layout.CharacterRelations) is not { } relations ||
            !IsPointer(relations) ||
            _process.ReadInt64(relations + _layout.RelationTableArray) is not { } entries ||
            !IsPointer(entries) ||
            _process.ReadInt32(relations + _layout.RelationTableCount) is not { } count ||
            count <= 0 || count > 1000000)
            return null;
        // This is a lower-bound search over entries spaced `RelationEntrySize` apart, with the
        // handle at offset 0. Example: for handles [3,7,9] and b=7, mid=1 sets hi=1, then mid=0
        // sets lo=1, and entry 1 equals 7.
        var lo = 0;
        var hi = count;
        while (lo < hi)
        {
            var mid = lo + ((hi - lo) >> 1);
            // A failed read partway through abandons the lookup instead of guessing.
            if (_process.ReadInt32(entries + (long)mid * _layout.RelationEntrySize) is not { } midHandle) return null;
            // Handles are compared as unsigned, so the search relies on the table being sorted in
            // that order; a handle with its high bit set sorts after all others.
            if (unchecked((uint)midHandle) < unchecked((uint)b)) lo = mid + 1;
            else hi = mid;
        }
        // When b is larger than every handle, lo ends at count and there is no entry.
        if (lo >= count) return null;
        if (_process.ReadInt32(entries + (long)lo * _layout.RelationEntrySize) != b) return null;
        // The entry's value points to a relation holding a war handle. That handle must resolve to
        // the newest CWar, and the war's inactive byte must be zero.
        if (_process.ReadInt64(entries + (long)lo * _layout.RelationEntrySize + _layout.RelationEntryValue) is not { } pointer ||
            !IsPointer(pointer) ||
            _process.ReadInt32(pointer + _layout.RelationWar) is not { } warHandle ||
            !PackedHandle.IsPresent(warHandle) ||
            ResolveNewest(_warDbs, "CWar", _layout.WarId, warHandle) is not { } war ||
            _process.Read(war + _layout.WarInactive, 1) is not { } inactive ||
            inactive[0] != 0) return null;
        return war;
    }

    // The two sides of a plain war between A and B.
    public Ck3WarSides ReadWar(int sideA, int sideB, out string why)
    {
        if (_warDbs.Count == 0) { why = "no CWar database was located"; return null; }
        if (PackedHandle.IsAbsent(sideA) || PackedHandle.IsAbsent(sideB))
        { why = "a side has no primary participant to look its war up from"; return null; }
        if (WarBetween(sideA, sideB) is not { } war)
        { why = $"no war between character {sideA} and character {sideB}"; return null; }
        // The description passed here becomes the opening of the reason that `SidesOf` builds.
        return SidesOf(war, $"the war between character {sideA} and character {sideB}", out why);
    }

    // The war behind a battle. Where the two fighters are not at war themselves, the first
    // war found between their liege chains, recording whom each fighter stands for.
    public Ck3WarSides ReadBattleWar(int sideA, int sideB, out string why)
    {
        // The liege search runs only when the database exists, both handles are present and there
        // is no direct war. Every other case goes to `ReadWar`, which either returns the direct
        // war or states why it failed.
        if (_warDbs.Count != 0 && !PackedHandle.IsAbsent(sideA) && !PackedHandle.IsAbsent(sideB) &&
            WarBetween(sideA, sideB) is null)
        {
            // Each chain starts with the fighter himself, so the pairs can include the fighters.
            var a = LiegeChain(sideA);
            var b = LiegeChain(sideB);
            // The order of pairs comes from `LiegePairs`, and the first pair at war wins.
            foreach (var (instA, instB) in Ck3WarSides.LiegePairs(a, b))
                if (WarBetween(instA, instB) is { } found)
                {
                    // A fighter is mapped to the liege whose war it is only when that liege is not
                    // the fighter himself.
                    var stands = new Dictionary<int, int>();
                    if (instA != sideA) stands[sideA] = instA;
                    if (instB != sideB) stands[sideB] = instB;
                    var sides = SidesOf(found, $"the war between character {instA} and character {instB}, " +
                        $"for the battle between character {sideA} and character {sideB} under their lieges " +
                        "(CK3 will not count the battle on it)", out why);
                    // The `with` expression yields a copy of the sides with `StandsFor` replaced.
                    return sides is null ? null : sides with { StandsFor = stands };
                }
            // Each count excludes the fighter himself. Example: a chain [A, K1, K2] is reported as
            // 2.
            why = $"no war between character {sideA} and character {sideB}, nor between either and the other's lieges " +
                  $"({a.Count - 1} and {b.Count - 1} of them)";
            return null;
        }
        return ReadWar(sideA, sideB, out why);
    }

    /// <summary>
    /// Builds the character's liege chain: the character first, then up to 16 lieges. It stops at a
    /// null liege or at any repeat, which also catches a self-liege, so it holds at most 17
    /// entries.
    /// </summary>
    private List<int> LiegeChain(int character)
    {
        var chain = new List<int> { character };
        for (var i = 0; i < 16; i++)
        {
            var liege = LiegeOf(chain[^1]);
            if (liege is null || chain.Contains(liege.Value)) break;
            chain.Add(liege.Value);
        }
        return chain;
    }

    // Whether the war is one of the game state's great holy wars; null when that did not read.
    private bool? IsGreatHolyWar(long war)
    {
        // Returns null when the holy-war database, the war's handle, the game state or its
        // holy-war handle list cannot be had.
        if (_greatHolyWarDbs.Count == 0 ||
            _process.ReadInt32(war + _layout.WarId) is not { } warHandle ||
            !PackedHandle.IsPresent(warHandle) ||
            GameStateObject() is not { } state ||
            ReadHandles(state + _layout.GameStateGreatHolyWars, state + _layout.GameStateGreatHolyWarCount) is not { } found)
            return null;
        // Holy wars are matched by their back-link to this war's handle. Any entry that fails to
        // resolve or read makes the answer null rather than false.
        foreach (var hgwHandle in found)
        {
            if (ResolveNewest(_greatHolyWarDbs, "CGreatHolyWar",
                    _layout.GreatHolyWarId, hgwHandle) is not { } hgw) return null;
            if (_process.ReadInt32(hgw + _layout.GreatHolyWarWar) is not { } backlink) return null;
            if (backlink == warHandle) return true;
        }
        return false;
    }

    // The siege's own war and its two sides.
    public Ck3WarSides ReadSiegeWar(int sieger, int controller, out string why)
    {
        if (_warDbs.Count == 0) { why = "no CWar database was located"; return null; }
        if (SiegeWar(sieger, controller, out var siegeAgainst, out var siegeSide, out var siegeWhy) is not { } war)
            return Na(siegeWhy, out why);
        // The reason from the siege's war search opens the reason that `SidesOf` builds.
        return SidesOf(war, siegeWhy, out why);
    }

    // The war an assault falls in: its name, who fights on which side with what
    // contributions, and its casus belli's battle participation multiplier. Null when the
    // besieger and the holder do not stand on the two sides of one war.
    public AssaultWar ReadAssaultWar(int sieger, int controller, out string why)
    {
        if (_warDbs.Count == 0) { why = "no CWar database was located"; return null; }
        if (SiegeWar(sieger, controller, out var siegeAgainst, out var siegeSide, out var siegeWhy) is not { } war)
        { why = siegeWhy; return null; }
        // The war's own handle is needed so `AssaultWar` can carry it along with its address.
        if (_process.ReadInt32(war + _layout.WarId) is not { } warHandle || !PackedHandle.IsPresent(warHandle))
        { why = $"{siegeWhy}, but the war's own handle did not read"; return null; }
        // The holder resolved here is the one `SiegeWar` found at war, which may be a liege of the
        // controller rather than the controller himself.
        if (AddressOfCharacter(sieger) is not { } leaderAddress ||
            AddressOfCharacter(siegeAgainst) is not { } holderAddress)
        { why = $"{siegeWhy}, but character {sieger} or character {siegeAgainst} did not resolve"; return null; }
        var participants = new List<AssaultParticipant>();
        // Side A is read as attacking and side B as defending, and a failure on either side voids
        // the whole result.
        foreach (var (offset, isAttacking) in new[] { (_layout.WarSideA, true), (_layout.WarSideB, false) })
        {
            if (!AssaultParticipantsOf(war + offset, isAttacking, participants, out var sideWhy))
            { why = $"{siegeWhy}, but {sideWhy}"; return null; }
        }
        // The multiplier is a 64-bit fixed-point value kept only in 0..100,000,000; the reason
        // divides it by 100000, so 150000 prints as 1.5.
        long? casusBelliBattleCap = null;
        if (_process.ReadInt64(war + _layout.WarCasusBelliType) is { } casusBelliType &&
            IsPointer(casusBelliType) &&
            _process.ReadInt64(casusBelliType + _layout.CasusBelliBattleParticipationMult) is { } battleCap &&
            battleCap >= 0 && battleCap <= 100_000_000)
            casusBelliBattleCap = battleCap;
        // Markup is stripped from the name, and a blank result becomes null.
        var name = Ck3TextMarkup.Plain(ReadString(war + _layout.WarName));
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // The besieger counts as attacking only if he appears on side A; otherwise he is reported
        // as defending.
        var attacking = participants.Any(p => p.Attacking && p.Character == sieger);
        why = $"{siegeWhy}; {participants.Count(p => p.Attacking)} attacking and " +
              $"{participants.Count(p => !p.Attacking)} " +
              $"defending, the besieger {(attacking ? "attacking" : "defending")}; " +
              (casusBelliBattleCap is { } cap
                  ? $"battle_participation_mult {cap / 100000.0:0.###}"
                  : "its battle_participation_mult did not read");
        return new AssaultWar(war, warHandle, name, sieger, leaderAddress, siegeAgainst,
            holderAddress, attacking, participants, casusBelliBattleCap);
    }

    // One side's participants, in list order. Returns false with a reason when the
    // participant array cannot be walked or a participant is not one to keep.
    private bool AssaultParticipantsOf(long list, bool attacking,
        List<AssaultParticipant> into, out string why)
    {
        var side = attacking ? "attacking" : "defending";
        // The side's list is an array of 8-byte pointers with a count that must lie in 1..4096.
        if (_process.ReadInt64(list + _layout.ParticipantArray) is not { } array ||
            _process.ReadInt32(list + _layout.ParticipantCount) is not { } count ||
            !IsPointer(array) || count <= 0 || count > 4096 ||
            _process.Read(array, count * 8) is not { } pointers)
        { why = $"the war's {side} participants did not read"; return false; }
        for (var i = 0; i < count; i++)
        {
            var participant = BitConverter.ToInt64(pointers, i * 8);
            // A single unreadable participant fails the whole side, so no partial list is
            // returned.
            if (!IsPointer(participant) ||
                _process.Read(participant, _layout.ParticipantSize) is not { } fields)
            { why = $"the war's {side} participant {i} did not read"; return false; }
            var character = BitConverter.ToInt32(fields, _layout.ParticipantCharacter);
            var battles = BitConverter.ToInt32(fields, _layout.ParticipantContributionBattles);
            var casualties = BitConverter.ToInt32(fields, _layout.ParticipantCasualties);
            // A participant with an absent character, or a battle or loss figure that `Counts`
            // rejects, stops the side with its values in the reason.
            if (!PackedHandle.IsPresent(character) || !Counts(battles) || !Counts(casualties))
            { why = $"the war's {side} participant {i} is not one CK3 would keep " +
                    $"(character {character}, battle contribution {battles}, losses {casualties})"; return false; }
            // Participants are appended in array order into the caller's list, after anything
            // already in it.
            into.Add(new AssaultParticipant(participant, character, attacking, battles, casualties));
        }
        // On success the reason is empty, and callers use it only on failure.
        why = string.Empty;
        return true;
    }

    /// <summary>
    /// Builds the war's sides from the two ordered participant lists: side A is reported as
    /// attacking, and element 0 of each list is named as its leader. An empty side gives null, but
    /// an unread ledger or holy-war status does not, and an unknown holy-war status is stored as
    /// false.
    /// </summary>
    private Ck3WarSides SidesOf(long war, string which, out string why)
    {
        var first = OrderedParticipants(war + _layout.WarSideA);
        var second = OrderedParticipants(war + _layout.WarSideB);
        if (first.Count == 0 || second.Count == 0) { why = "the war's two sides did not read"; return null; }
        var name = Ck3TextMarkup.Plain(ReadString(war + _layout.WarName));
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // Records, for each participant, the nearest liege who is on the same side.
        var liegesOnTheirSide = LiegesOnTheirSide(first, second);
        var ledger = ReadLedger(war, first, second, out var ledgerWhy);
        var holyWar = IsGreatHolyWar(war);
        why = $"{which}: {first.Count} attacking led by character {first[0]}, {second.Count} defending led " +
              $"by character {second[0]}, " + (name is null ? "its name did not read" : $"named \"{name}\"") +
              (holyWar is null ? "; whether it is a Great Holy War's did not read"
                               : holyWar.Value ? "; a Great Holy War's" : "") +
              $"; {liegesOnTheirSide.Count} part of another's realm on their side; " +
              (ledger is null ? $"its ledger did not read ({ledgerWhy})" : $"ledger: {ledgerWhy}");
        return new Ck3WarSides(first, second, name, ledger, liegesOnTheirSide,
            null, holyWar == true);
    }

    // For each participant, his nearest liege who is himself a participant on his own side.
    private Dictionary<int, int> LiegesOnTheirSide(IReadOnlyList<int> first, IReadOnlyList<int> second)
    {
        // Each side is walked separately; a character on both sides keeps his entry from the
        // second side.
        var lieges = new Dictionary<int, int>();
        foreach (var side in new[] { first, second })
        {
            var inSide = new HashSet<int>(side);
            foreach (var participant in side)
            {
                var walk = participant;
                // The walk climbs at most 16 lieges and skips lieges who are not participants.
                // Example: P → K (not on the side) → E (on the side) records P → E.
                for (var i = 0; i < 16; i++)
                {
                    var liege = LiegeOf(walk);
                    if (liege is null || liege == walk) break;
                    // The check against `participant` keeps a chain that loops back to the
                    // starting character from recording him as his own liege.
                    if (liege != participant && inSide.Contains(liege.Value))
                    {
                        lieges[participant] = liege.Value;
                        break;
                    }
                    walk = liege.Value;
                }
            }
        }
        return lieges;
    }

    // The war's own ledger: the two sides' accounts, its battles, the casus belli's battle
    // caps, the prisoners held and the occupation. Returns null and the reason rather than
    // a half-read one.
    private Ck3WarLedger ReadLedger(long war, IReadOnlyList<int> first, IReadOnlyList<int> second, out string why)
    {
        // Holding the enemy war leader takes precedence over heirs; `FirstHeirHeld` is zero-based
        // and printed one-based, and a negative value means no heir is held.
        static string Held(Ck3WarCaptives held) =>
            held.HoldsTheirLeader ? "the other side's war leader"
            : held.FirstHeirHeld < 0 ? "nobody who counts"
            : $"the other leader's heir {held.FirstHeirHeld + 1}";

        // The two sides' accounts and the battles are required, and the first that fails returns
        // its own reason.
        var attackers = SideLedgerOf(war + _layout.WarSideA, "attacking", out var partWhy);
        if (attackers is null) { why = partWhy; return null; }
        var defenders = SideLedgerOf(war + _layout.WarSideB, "defending", out partWhy);
        if (defenders is null) { why = partWhy; return null; }
        var battles = BattlesOf(war, out partWhy);
        if (battles is null) { why = partWhy; return null; }

        int? attackerCap = null;
        int? defenderCap = null;
        var caps = "the casus belli's caps did not read";
        // Both battle caps must read and lie in 0..10000, or neither is kept.
        if (_process.ReadInt64(war + _layout.WarCasusBelliType) is { } casusBelli &&
            IsPointer(casusBelli) &&
            _process.ReadInt32(casusBelli + _layout.CasusBelliAttackerBattlesCap) is { } attackerBattles &&
            attackerBattles >= 0 && attackerBattles <= 10000 &&
            _process.ReadInt32(casusBelli + _layout.CasusBelliDefenderBattlesCap) is { } defenderBattles &&
            defenderBattles >= 0 && defenderBattles <= 10000)
        {
            attackerCap = attackerBattles;
            defenderCap = defenderBattles;
            caps = $"battles capped at {attackerBattles} for the attackers and {defenderBattles} for the defenders";
        }

        Ck3WarCaptives attackersHold = null;
        Ck3WarCaptives defendersHold = null;
        IReadOnlyList<int> heirScores = null;
        string prisoners;
        // Prisoners are scored only when the defines read and both vassal and spouse scores are
        // zero, since vassals and spouses held are not read.
        if (!Ck3WarDefines.TryRead(_process, _layout.Build, out var scores, out var vassalScore,
                out var spouseScore, out var definesWhy))
            prisoners = "prisoners not counted: " + definesWhy;
        else if (vassalScore != 0 || spouseScore != 0)
            prisoners = $"prisoners not counted: CAPTURED_VASSAL_WAR_SCORE is {vassalScore} and " +
                        $"CAPTURED_SPOUSE_WAR_SCORE {spouseScore}, and vassals and spouses held are not read";
        else
        {
            heirScores = scores;
            // Each side's holdings are checked against the other side's leader, with the holding
            // side's participants and the number of heir scores.
            attackersHold = CaptivesOf(second[0], first, scores.Count);
            defendersHold = CaptivesOf(first[0], second, scores.Count);
            prisoners = "heirs scored " + string.Join("/", scores) + "; the attackers hold " +
                        Held(attackersHold) + ", the defenders " + Held(defendersHold);
        }

        Ck3WarOccupation attackersOccupy = null;
        Ck3WarOccupation defendersOccupy = null;
        bool? occupationFlag = null;
        string occupation;
        // Occupation is optional: when it fails, the ledger is still built without it and the
        // reason says so.
        if (ReadOccupation(war, attackers, defenders, out var occupationWhy) is { } occupied)
        {
            attackersOccupy = occupied.Item1;
            defendersOccupy = occupied.Item2;
            occupationFlag = occupied.Item3;
            occupation = "occupation: " + occupationWhy;
        }
        else
            occupation = "occupation not counted: " + occupationWhy;

        var ledger = new Ck3WarLedger(attackers, defenders, battles, attackerCap, defenderCap,
            attackersHold, defendersHold, heirScores, attackersOccupy, defendersOccupy, occupationFlag);
        // The war score comes from `ledger.Total()`, and a null total is reported as "unknown".
        why = $"{attackers.Participants.Count} and {defenders.Participants.Count} participant(s), " +
              $"battle losses {attackers.BattleLosses} and {defenders.BattleLosses}, " +
              $"attrition {attackers.Attrition} and {defenders.Attrition}, {battles.Count} battle(s); {caps}; {prisoners}; " +
              occupation + "; war score " + (ledger.Total() is { } total ? $"{total}" : "unknown");
        return ledger;
    }
}
