/*
 * Validates a Ck3Layout's offsets, strides and record sizes, collecting every objection as a
 * readable sentence in one list instead of stopping at the first. Validate works record by record.
 * It rejects impossible sizes, then hands each field, with the number of bytes read at it and the
 * size of its enclosing record, to the BoundNonNegative, NonNegative, BoundsCheck and
 * ExactIndicator helpers. Alongside those calls it runs its own tests for ordering, spacing and
 * byte overlap between fields of one record. A few fields accept exactly -1 as a declared absence,
 * and the rules for those are written inline next to the field concerned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Ck3;

/// <summary>
/// The member offsets of every CK3 structure the grid reads or writes.
/// </summary>
public sealed partial record Ck3Layout
{
    /// <summary>
    /// The reasons this layout could not be safe to read from a running game.
    /// Empty when every field has a usable value.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Every check appends to this one list and no branch returns early, so a single call
        // reports all problems together; the same list is handed to each helper call, by value or
        // by ref.
        var problems = new List<string>();

        // RealmTitleArray and RealmTitleCount are a pair that may be switched off only together,
        // by setting both to -1; keeping them as name/value tuples lets the negative test and the
        // pairing test share one array.
        var negativeHandlesCHECK = new[] {
            (nameof(RealmTitleArray), RealmTitleArray), (nameof(RealmTitleCount), RealmTitleCount)
        };
        // Counts the members of the pair that hold a real offset. A count of 1 means exactly one
        // side is set: RealmTitleArray 0x40 with RealmTitleCount -1 gives 1 and is reported below,
        // while both -1 (count 0) or both set (count 2) pass this test.
        var configuredHandleCount = negativeHandlesCHECK.Count(field => field.Item2 >= 0);
        // Only values below -1 are reported here, because -1 is the single negative the pair
        // accepts; -1 itself passes silently.
        foreach (var field in negativeHandlesCHECK.Where(field => field.Item2 < -1))
        {
            problems.Add($"{field.Item1} is negative (0x{field.Item2:X}); use exactly -1 for the disabled " +
                "realm-title live-validation gate");
        }
        if (configuredHandleCount == 1)
        {
            problems.Add("RealmTitleArray and RealmTitleCount must be configured together; a partial realm-title chain cannot name a realm");
        }

        // Each field in this table goes to the four-argument BoundNonNegative overload with just a
        // name, offset and record label, before any width or record size is involved; each of them
        // is checked again further down with a width and its record's size.
        var gates = new (string Name, int Offset, string Record)[]
        {
            (nameof(UnitId), UnitId, "CUnit"),                 (nameof(UnitOwner), UnitOwner, "CUnit"),
            (nameof(ArmyId), ArmyId, "CArmy"),                 (nameof(ArmyOwner), ArmyOwner, "CArmy"),
            (nameof(ArmyOwnerUnit), ArmyOwnerUnit, "CArmy"),
                (nameof(ArmyCommander), ArmyCommander, "CArmy"),
            (nameof(ArmyName), ArmyName, "CArmy"),             (nameof(CombatId), CombatId, "CCombat"),
            (nameof(CombatHandle), CombatHandle, "CCombat"),   (nameof(ParticipationOwner), ParticipationOwner, "a participation row"),
            (nameof(RegimentId), RegimentId, "CArmyRegiment"), (nameof(CRegimentId), CRegimentId, "CRegiment"),
            (nameof(TitleId), TitleId, "CLandedTitle"),               (nameof(TitleHolder), TitleHolder, "CLandedTitle"),
            (nameof(TitleDeFactoLiege), TitleDeFactoLiege, "CLandedTitle"),
            (nameof(TitleDefinition), TitleDefinition, "CLandedTitle"),
            (nameof(CharacterName), CharacterName, "CCharacter"), (nameof(CharacterId), CharacterId, "CCharacter"),
            (nameof(SiegeId), SiegeId, "CSiege"),                 (nameof(SiegeArmy), SiegeArmy, "CSiege"),
            (nameof(ProvinceGarrisonRegiment), ProvinceGarrisonRegiment, "CProvince"),
            (nameof(ProvinceSiege), ProvinceSiege, "CProvince"),
 (nameof(ProvinceBaronyTitle), ProvinceBaronyTitle, "CProvince"),
 (nameof(ProvinceOccupant), ProvinceOccupant, "CProvince")
        };
        foreach (var gate in gates)
        {
            BoundNonNegative(gate.Name, gate.Offset, gate.Record, problems);
        }

        // Zero is the one value that cannot be right for a record size — no
        // CK3 object has no fields.
        var recordSizes = new (string Name, int Size)[]
        {
            (nameof(CombatSize), CombatSize), (nameof(SideSize), SideSize),
            (nameof(ArmySize), ArmySize),     (nameof(RegimentSize), RegimentSize),
            (nameof(CharacterSize), CharacterSize), (nameof(SideRegimentEntryStride), SideRegimentEntryStride),
            (nameof(SidePhaseEventEntryStride), SidePhaseEventEntryStride),
            (nameof(KillDataStride), KillDataStride),
            (nameof(ParticipationStride), ParticipationStride), (nameof(LandedTitleSize), LandedTitleSize),
            (nameof(LandedTitleDefinitionSize), LandedTitleDefinitionSize),
            (nameof(CoatOfArmsSize), CoatOfArmsSize),
            (nameof(CoatOfArmsRenderStride), CoatOfArmsRenderStride),
            (nameof(ColoredEmblemStride), ColoredEmblemStride),
            (nameof(EmblemInstanceStride), EmblemInstanceStride),
            (nameof(RenderColorStride), RenderColorStride),
            (nameof(EmblemColorStride), EmblemColorStride),
            (nameof(CoatOfArmsBucketStride), CoatOfArmsBucketStride), (nameof(UnitSize), UnitSize),
            (nameof(SiegeSize), SiegeSize), (nameof(ProvinceSize), ProvinceSize),
            (nameof(TitleNameBlockSize), TitleNameBlockSize),
            (nameof(CultureTemplateSize), CultureTemplateSize),
            (nameof(RoyalCourtSize), RoyalCourtSize)
        };
        // Each size gets at most one of two messages: zero or negative, or above 0x10000. The
        // edges pass, so sizes of 1 and of exactly 0x10000 are accepted, while an ArmySize of
        // 0x20000 draws the too-large message.
        foreach (var record in recordSizes)
        {
            if (record.Size <= 0)
            {
                problems.Add($"{record.Name} is {record.Size}, which cannot be an object size");
            }
            else if (record.Size > 0x10000)
            {
                // A size that big makes every bound checked against it vacuous.
                problems.Add($"{record.Name} is 0x{record.Size:X}, which is far too large to be one of these objects — " +
                             "a size that big makes every bound checked against it meaningless");
            }
        }

        // From here fields go to the six-argument BoundNonNegative overload: name, offset, the
        // number of bytes read at that offset, record label, enclosing record size, and the list.
        // CombatSide1 and CombatSide2 pass SideSize as their width, so the whole span of each side
        // is bounded within CombatSize, not just its first member.
        BoundNonNegative(nameof(CombatId), CombatId, 4, "CCombat", CombatSize, problems);
        BoundNonNegative(nameof(CombatHandle), CombatHandle, 4, "CCombat", CombatSize, problems);
        BoundNonNegative(nameof(CombatLocation), CombatLocation, 8, "CCombat", CombatSize, problems);
        BoundNonNegative(nameof(CombatSide1), CombatSide1, SideSize, "CCombat", CombatSize, problems);
        BoundNonNegative(nameof(CombatSide2), CombatSide2, SideSize, "CCombat", CombatSize, problems);
        BoundNonNegative(nameof(SideId), SideId, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideIdentity), SideIdentity, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideCommander), SideCommander, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideArmyArray), SideArmyArray, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideArmyCapacity), SideArmyCapacity, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideArmyCount), SideArmyCount, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideLevyEntryArray), SideLevyEntryArray, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideLevyEntryCapacity), SideLevyEntryCapacity, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideLevyEntryCount), SideLevyEntryCount, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideRegimentArray), SideRegimentArray, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideRegimentCapacity), SideRegimentCapacity, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideRegimentCount), SideRegimentCount, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideStartingTotal), SideStartingTotal, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideStartingLevy), SideStartingLevy, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideResultHolder), SideResultHolder, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SidePhaseEventQueue), SidePhaseEventQueue, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SidePhaseEventCapacity), SidePhaseEventCapacity, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SidePhaseEventCount), SidePhaseEventCount, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SidePhaseEventAllocator), SidePhaseEventAllocator, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideParticipationArray), SideParticipationArray, 8, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideParticipationCapacity), SideParticipationCapacity, 4, "CCombatSide", SideSize, problems);
        BoundNonNegative(nameof(SideParticipationCount), SideParticipationCount, 4, "CCombatSide", SideSize, problems);
        // Row and entry fields are bounded by the stride of their array rather than a record size,
        // so each is measured against one row: with ParticipationStride 0x10, ParticipationLosses
        // at 0x8 with width 8 ends exactly at 0x10, the end of the row.
        BoundNonNegative(nameof(ParticipationOwner), ParticipationOwner, 4, "a participation row", ParticipationStride, problems);
        BoundNonNegative(nameof(ParticipationWeight), ParticipationWeight, 4, "a participation row", ParticipationStride, problems);
        BoundNonNegative(nameof(ParticipationLosses), ParticipationLosses, 8, "a participation row", ParticipationStride, problems);
        BoundNonNegative(nameof(SideRegimentEntryHandle), SideRegimentEntryHandle, 4, "a combat entry", SideRegimentEntryStride, problems);
        BoundNonNegative(nameof(SidePhaseEventEntryType), SidePhaseEventEntryType, 8, "a phase event entry", SidePhaseEventEntryStride, problems);
        BoundNonNegative(nameof(SidePhaseEventEntryRegiment), SidePhaseEventEntryRegiment, 4, "a phase event entry", SidePhaseEventEntryStride, problems);
        BoundNonNegative(nameof(KillDataVtable), KillDataVtable, 8, "a kill queue entry", KillDataStride, problems);
        BoundNonNegative(nameof(KillDataVictim), KillDataVictim, 8, "a kill queue entry", KillDataStride, problems);
        BoundNonNegative(nameof(KillDataReason), KillDataReason, 8, "a kill queue entry", KillDataStride, problems);
        BoundNonNegative(nameof(KillDataTime), KillDataTime, 8, "a kill queue entry", KillDataStride, problems);
        BoundNonNegative(nameof(KillDataKiller), KillDataKiller, 8, "a kill queue entry", KillDataStride, problems);
        BoundNonNegative(nameof(KillDataArtifact), KillDataArtifact, 8, "a kill queue entry", KillDataStride, problems);
        // The kill queue vector's three members must all be positive and must climb strictly,
        // array below capacity below count. Array 0x8, capacity 0x10, count 0x14 passes; capacity
        // 0x10 with count 0x10 is reported as out of order because equality fails the strict test.
        // The else keeps a non-positive member from also producing the ordering message.
        if (KillQueueArray <= 0 || KillQueueCapacity <= 0 || KillQueueCount <= 0)
        {
            problems.Add("the kill queue offsets must all be positive");
        }
        else if (KillQueueCapacity <= KillQueueArray || KillQueueCount <= KillQueueCapacity)
        {
            problems.Add($"the kill queue fields are out of order: array 0x{KillQueueArray:X}, " +
                $"capacity 0x{KillQueueCapacity:X}, count 0x{KillQueueCount:X}. CK3's own vector " +
                "puts the pointer first, then the capacity, then the count.");
        }

        // Army, unit, siege and province fields follow the same name, offset, width, label, size
        // pattern; SiegeActionLevels is bounded as a 20-byte span and the two army hostility gates
        // as single bytes.
        BoundNonNegative(nameof(ArmyId), ArmyId, 4, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(ArmyRegimentArray), ArmyRegimentArray, 8, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(ArmyLocation), ArmyLocation, 8, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(ArmyOwner), ArmyOwner, 4, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(ArmyCommander), ArmyCommander, 4, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(ArmyName), ArmyName, 32, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(ArmyOwnerUnit), ArmyOwnerUnit, 4, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(UnitId), UnitId, 4, "CUnit", UnitSize, problems);
        BoundNonNegative(nameof(UnitOwner), UnitOwner, 4, "CUnit", UnitSize, problems);
        BoundNonNegative(nameof(SiegeId), SiegeId, 4, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegePhaseLength), SiegePhaseLength, 8, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegeProvince), SiegeProvince, 8, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegeArmy), SiegeArmy, 4, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegeProgress), SiegeProgress, 8, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegeProgressNext), SiegeProgressNext, 8, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegeActionLevels), SiegeActionLevels, 20, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegePhaseDay), SiegePhaseDay, 4, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(SiegeAssault), SiegeAssault, 4, "CSiege", SiegeSize, problems);
        BoundNonNegative(nameof(LocationProvince), LocationProvince, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceGarrisonRegiment), ProvinceGarrisonRegiment, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceGarrisonBase), ProvinceGarrisonBase, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceSiege), ProvinceSiege, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceFortLevel), ProvinceFortLevel, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceWinterSeverity), ProvinceWinterSeverity, 8, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceBaronyTitle), ProvinceBaronyTitle, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceOccupant), ProvinceOccupant, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceUnitArray), ProvinceUnitArray, 8, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(ProvinceUnitCount), ProvinceUnitCount, 4, "CProvince", ProvinceSize, problems);
        BoundNonNegative(nameof(UnitLocation), UnitLocation, 8, "CUnit", UnitSize, problems);
        BoundNonNegative(nameof(UnitArmy), UnitArmy, 4, "CUnit", UnitSize, problems);
        BoundNonNegative(nameof(UnitSiegeGateA), UnitSiegeGateA, 4, "CUnit", UnitSize, problems);
        BoundNonNegative(nameof(UnitSiegeGateB), UnitSiegeGateB, 4, "CUnit", UnitSize, problems);
        BoundNonNegative(nameof(UnitSiegeGateC), UnitSiegeGateC, 4, "CUnit", UnitSize, problems);
        BoundNonNegative(nameof(ArmyHostilityGateA), ArmyHostilityGateA, 1, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(ArmyHostilityGateB), ArmyHostilityGateB, 1, "CArmy", ArmySize, problems);
        BoundNonNegative(nameof(CharacterRelations), CharacterRelations, 8, "CCharacter", CharacterSize, problems);
        // CWar and its sub-records come next: each field is bounded on its own against WarSize,
        // WarSideSize, ParticipantSize or BattleResultSize, and fields of one record are also
        // grouped into BoundsCheck lists.
        BoundNonNegative(nameof(WarId), WarId, 4, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarInactive), WarInactive, 1, "CWar", WarSize, problems);
        // A war side is given the width ParticipantCount + 4, the span from the side's start
        // through its 4-byte ParticipantCount member; for example ParticipantCount at 0x18 gives a
        // width of 0x1C measured from WarSideA.
        BoundNonNegative(nameof(WarSideA), WarSideA, ParticipantCount + 4, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarSideB), WarSideB, ParticipantCount + 4, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarName), WarName, 32, "CWar", WarSize, problems);
        // BoundsCheck takes a record label, a list of (name, offset, width, within) entries for
        // that record and the list of problems by ref. CWar is given several such lists in this
        // method, each grouping a different set of its fields.
        BoundsCheck("CWar", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(WarId), WarId, 4, null), (nameof(WarSideA), WarSideA, ParticipantCount + 4, null), (nameof(WarSideB), WarSideB, ParticipantCount + 4, null),
            (nameof(WarName), WarName, 32, null), (nameof(WarInactive), WarInactive, 1, null) }, ref problems);
        // Both side offsets are bounded again with the full WarSideSize width, so the whole of the
        // second side, not just its leading members, is measured against WarSize.
        BoundNonNegative(nameof(WarSideSize), WarSideA, WarSideSize, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarSideSize), WarSideB, WarSideSize, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarCasusBelliType), WarCasusBelliType, 8, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarBattleResultArray), WarBattleResultArray, 8, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarBattleResultCount), WarBattleResultCount, 4, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarSideTickingScore), WarSideTickingScore, 8, "CWarSide", WarSideSize, problems);
        BoundNonNegative(nameof(WarSideAttrition), WarSideAttrition, 4, "CWarSide", WarSideSize, problems);
        BoundNonNegative(nameof(WarSideKnightsLost), WarSideKnightsLost, 4, "CWarSide", WarSideSize, problems);
        BoundNonNegative(nameof(WarSideCommandersLost), WarSideCommandersLost, 4, "CWarSide", WarSideSize, problems);
        BoundNonNegative(nameof(WarSideSiegeDeaths), WarSideSiegeDeaths, 4, "CWarSide", WarSideSize, problems);
        BoundNonNegative(nameof(WarSideControlsAll), WarSideControlsAll, 1, "CWarSide", WarSideSize, problems);
        BoundNonNegative(nameof(ParticipantCharacter), ParticipantCharacter, 4, "CWarParticipant", ParticipantSize, problems);
        BoundNonNegative(nameof(ParticipantContributionSieges), ParticipantContributionSieges, 4, "CWarParticipant", ParticipantSize, problems);
        BoundNonNegative(nameof(ParticipantContributionBattles), ParticipantContributionBattles, 4, "CWarParticipant", ParticipantSize, problems);
        BoundNonNegative(nameof(ParticipantContributionOccupation), ParticipantContributionOccupation, 4, "CWarParticipant", ParticipantSize, problems);
        BoundNonNegative(nameof(ParticipantCasualties), ParticipantCasualties, 4, "CWarParticipant", ParticipantSize, problems);
        BoundNonNegative(nameof(BattleResultAttackerMen), BattleResultAttackerMen, 4, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultAttackerCasualties), BattleResultAttackerCasualties, 4, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultDefenderMen), BattleResultDefenderMen, 4, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultDefenderCasualties), BattleResultDefenderCasualties, 4, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultWarScore), BattleResultWarScore, 8, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultAttackerWon), BattleResultAttackerWon, 1, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultAttackerCommander), BattleResultAttackerCommander, 4, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultDefenderCommander), BattleResultDefenderCommander, 4, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultLocation), BattleResultLocation, 8, "CBattleResult", BattleResultSize, problems);
        BoundNonNegative(nameof(BattleResultAttackerInitiated), BattleResultAttackerInitiated, 1, "CBattleResult", BattleResultSize, problems);
        // The two sides must sit back to back: WarSideB must equal WarSideA + WarSideSize exactly.
        // WarSideA 0x40 with WarSideSize 0x30 requires WarSideB at 0x70; 0x78 leaves an eight-byte
        // gap and 0x68 overlaps, and both are reported because the test is an exact equality.
        if (WarSideB - WarSideA != WarSideSize)
        {
            problems.Add($"{nameof(WarSideA)} at 0x{WarSideA:X} and {nameof(WarSideB)} at 0x{WarSideB:X} are not one {nameof(WarSideSize)} (0x{WarSideSize:X}) apart: the war keeps its two sides side by side");
        }
        BoundsCheck("CWar", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(WarSideA), WarSideA, WarSideSize, null), (nameof(WarSideB), WarSideB, WarSideSize, null),
            (nameof(WarCasusBelliType), WarCasusBelliType, 8, null),
            (nameof(WarBattleResultArray), WarBattleResultArray, 8, null), (nameof(WarBattleResultCount), WarBattleResultCount, 4, null),
            (nameof(WarName), WarName, 32, null), (nameof(WarInactive), WarInactive, 1, null) }, ref problems);
        // These CWarSide offsets are relative to the start of one side, since they are bounded by
        // WarSideSize rather than WarSize; that is why ParticipantCount also forms the width of
        // WarSideA and WarSideB against CWar above.
        BoundsCheck("CWarSide", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(ParticipantArray), ParticipantArray, 8, null), (nameof(ParticipantCount), ParticipantCount, 4, null),
            (nameof(WarSideTickingScore), WarSideTickingScore, 8, null), (nameof(WarSideAttrition), WarSideAttrition, 4, null),
            (nameof(WarSideKnightsLost), WarSideKnightsLost, 4, null), (nameof(WarSideCommandersLost), WarSideCommandersLost, 4, null),
            (nameof(WarSideSiegeDeaths), WarSideSiegeDeaths, 4, null), (nameof(WarSideControlsAll), WarSideControlsAll, 1, null) }, ref problems);
        BoundsCheck("CWarParticipant", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(ParticipantCharacter), ParticipantCharacter, 4, null), (nameof(ParticipantContributionSieges), ParticipantContributionSieges, 4, null),
            (nameof(ParticipantContributionBattles), ParticipantContributionBattles, 4, null),
            (nameof(ParticipantContributionOccupation), ParticipantContributionOccupation, 4, null),
            (nameof(ParticipantCasualties), ParticipantCasualties, 4, null) }, ref problems);
        BoundsCheck("CBattleResult", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(BattleResultAttackerMen), BattleResultAttackerMen, 4, null), (nameof(BattleResultAttackerCasualties), BattleResultAttackerCasualties, 4, null),
            (nameof(BattleResultDefenderMen), BattleResultDefenderMen, 4, null), (nameof(BattleResultDefenderCasualties), BattleResultDefenderCasualties, 4, null),
            (nameof(BattleResultWarScore), BattleResultWarScore, 8, null), (nameof(BattleResultAttackerWon), BattleResultAttackerWon, 1, null),
            (nameof(BattleResultAttackerCommander), BattleResultAttackerCommander, 4, null), (nameof(BattleResultDefenderCommander), BattleResultDefenderCommander, 4, null),
            (nameof(BattleResultLocation), BattleResultLocation, 8, null), (nameof(BattleResultAttackerInitiated), BattleResultAttackerInitiated, 1, null) }, ref problems);
        BoundsCheck("CCasusBelliType", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(CasusBelliAttackerBattlesCap), CasusBelliAttackerBattlesCap, 4, null), (nameof(CasusBelliDefenderBattlesCap), CasusBelliDefenderBattlesCap, 4, null),
            (nameof(CasusBelliBattleParticipationMult), CasusBelliBattleParticipationMult, 8, null), (nameof(CasusBelliTypeFlags), CasusBelliTypeFlags, 4, null),
            (nameof(CasusBelliAttackerOccupationCap), CasusBelliAttackerOccupationCap, 4, null), (nameof(CasusBelliDefenderOccupationCap), CasusBelliDefenderOccupationCap, 4, null),
            (nameof(CasusBelliAttackerOccupationScale), CasusBelliAttackerOccupationScale, 8, null), (nameof(CasusBelliDefenderOccupationScale), CasusBelliDefenderOccupationScale, 8, null) }, ref problems);
        BoundNonNegative(nameof(WarCasusBelliAttacker), WarCasusBelliAttacker, 4, "CWar", WarSize, problems);
        BoundNonNegative(nameof(WarCasusBelliDefender), WarCasusBelliDefender, 4, "CWar", WarSize, problems);
        BoundNonNegative(nameof(TitleDeJureVassals), TitleDeJureVassals, 8, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleDeJureVassalCount), TitleDeJureVassalCount, 4, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleProvince), TitleProvince, 8, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleDefinitionProvince), TitleDefinitionProvince, 4, "the landed title definition", LandedTitleDefinitionSize, problems);
        BoundNonNegative(nameof(ProvinceCountyData), ProvinceCountyData, 8, "CProvince", ProvinceSize, problems);
        // Realm area map entries are rows measured against RealmAreaEntrySize, with
        // RealmAreaEntryProbe read as a single byte and the area list as an 8-byte member with a
        // 4-byte count.
        BoundNonNegative(nameof(RealmAreaEntryProbe), RealmAreaEntryProbe, 1, "a realm area map entry", RealmAreaEntrySize, problems);
        BoundNonNegative(nameof(RealmAreaEntryKey), RealmAreaEntryKey, 4, "a realm area map entry", RealmAreaEntrySize, problems);
        BoundNonNegative(nameof(RealmAreaEntryAreas), RealmAreaEntryAreas, 8, "a realm area map entry", RealmAreaEntrySize, problems);
        BoundNonNegative(nameof(RealmAreaEntryAreaCount), RealmAreaEntryAreaCount, 4, "a realm area map entry", RealmAreaEntrySize, problems);
        BoundNonNegative(nameof(GreatHolyWarParticipantCharacter), GreatHolyWarParticipantCharacter, 4, "SGreatHolyWarParticipant", GreatHolyWarParticipantSize, problems);
        BoundNonNegative(nameof(GreatHolyWarParticipantForce), GreatHolyWarParticipantForce, 1, "SGreatHolyWarParticipant", GreatHolyWarParticipantSize, problems);
        BoundsCheck("CWar", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(WarCasusBelliAttacker), WarCasusBelliAttacker, 4, null), (nameof(WarCasusBelliDefender), WarCasusBelliDefender, 4, null),
            (nameof(WarCasusBelliType), WarCasusBelliType, 8, null), (nameof(WarBattleResultArray), WarBattleResultArray, 8, null),
            (nameof(WarBattleResultCount), WarBattleResultCount, 4, null), (nameof(WarName), WarName, 32, null), (nameof(WarId), WarId, 4, null) }, ref problems);
        BoundsCheck("CLandedTitle", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(TitleId), TitleId, 4, null), (nameof(TitleDefinition), TitleDefinition, 8, null), (nameof(TitleDeJureVassals), TitleDeJureVassals, 8, null),
            (nameof(TitleDeJureVassalCount), TitleDeJureVassalCount, 4, null), (nameof(TitleHolder), TitleHolder, 4, null), (nameof(TitleProvince), TitleProvince, 8, null) }, ref problems);
        BoundsCheck("CSubjectContract", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(SubjectContractId), SubjectContractId, 4, null), (nameof(SubjectContractTag), SubjectContractTag, 4, null),
            (nameof(SubjectContractVassal), SubjectContractVassal, 8, null), (nameof(LiegeLinkCharacter), LiegeLinkCharacter, 8, null),
            (nameof(SubjectContractWarWithLiege), SubjectContractWarWithLiege, 1, null) }, ref problems);
        BoundsCheck("the realm, for its lands", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(RealmLiegeLink), RealmLiegeLink, 8, null), (nameof(RealmTitleArray), RealmTitleArray, 8, null),
            (nameof(RealmTitleCount), RealmTitleCount, 4, null), (nameof(RealmCapitalBarony), RealmCapitalBarony, 4, null),
            (nameof(RealmVassalContracts), RealmVassalContracts, 8, null), (nameof(RealmVassalContractCount), RealmVassalContractCount, 4, null),
            (nameof(RealmUnits), RealmUnits, 8, null), (nameof(RealmUnitCount), RealmUnitCount, 4, null) }, ref problems);
        BoundsCheck("CGreatHolyWar", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(GreatHolyWarId), GreatHolyWarId, 4, null), (nameof(GreatHolyWarWar), GreatHolyWarWar, 4, null),
            (nameof(GreatHolyWarDefenders), GreatHolyWarDefenders, 8, null), (nameof(GreatHolyWarDefenderCount), GreatHolyWarDefenderCount, 4, null) }, ref problems);
        // GameStateRealmAreas is given the width RealmAreaCount + 4, the same offset-plus-four
        // pattern as the war sides: RealmAreaCount is an offset inside CRealmAreaManager, so the
        // span runs from that member's start through the end of the 4-byte count.
        BoundsCheck("the game state", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(GameStateDate), GameStateDate, 8, null), (nameof(GameStateProvinces), GameStateProvinces, 8, null),
            (nameof(GameStateProvinceCount), GameStateProvinceCount, 4, null), (nameof(GameStateRealmAreas), GameStateRealmAreas, RealmAreaCount + 4, null),
            (nameof(GameStateGreatHolyWars), GameStateGreatHolyWars, 8, null), (nameof(GameStateGreatHolyWarCount), GameStateGreatHolyWarCount, 4, null) }, ref problems);
        BoundsCheck("CRealmAreaManager", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(RealmAreaMapEntries), RealmAreaMapEntries, 8, null), (nameof(RealmAreaMapMask), RealmAreaMapMask, 4, null),
            (nameof(RealmAreaCount), RealmAreaCount, 4, null) }, ref problems);
        BoundsCheck("CCountyData", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(CountyDataProvinces), CountyDataProvinces, 8, null), (nameof(CountyDataProvinceCount), CountyDataProvinceCount, 4, null) }, ref problems);
        BoundsCheck("CRealmArea", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(RealmAreaCounties), RealmAreaCounties, 8, null), (nameof(RealmAreaCountyCount), RealmAreaCountyCount, 4, null) }, ref problems);
        // CCharacterAliveData's own members are grouped here by themselves; the CCharacter member
        // that refers to it, CharacterAliveData, is bounded separately as an 8-byte field within
        // CharacterSize.
        BoundsCheck("CCharacterAliveData", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(RelationTableArray), RelationTableArray, 8, null), (nameof(RelationTableCount), RelationTableCount, 4, null),
            (nameof(AliveLocation), AliveLocation, 8, null), (nameof(AliveImprisoner), AliveImprisoner, 8, null),
            (nameof(AliveGold), AliveGold, 8, null), (nameof(AlivePiety), AlivePiety, 8, null), (nameof(AlivePrestige), AlivePrestige, 8, null) }, ref problems);
        BoundsCheck("the realm", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(RealmLiegeLink), RealmLiegeLink, 8, null), (nameof(RealmHeirArray), RealmHeirArray, 8, null),
            (nameof(RealmHeirCount), RealmHeirCount, 4, null), (nameof(RealmDread), RealmDread, 8, null) }, ref problems);
        BoundsCheck("CRite", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(RiteId), RiteId, 4, null), (nameof(RiteTemplate), RiteTemplate, 8, null) }, ref problems);
        BoundsCheck("SFaithTemplateData", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(TemplateName), TemplateName, 32, null), (nameof(TemplateNameSet), TemplateNameSet, 1, null) }, ref problems);
        // This overload takes the record label first, then (name, offset) pairs, with the list by
        // ref; CArmy's id, owner, owner-unit and commander go through it together before the
        // ArmyName overlap test that follows.
        BoundNonNegative("CArmy", new (string, int)[] {
            (nameof(ArmyId), ArmyId), (nameof(ArmyOwner), ArmyOwner),
            (nameof(ArmyOwnerUnit), ArmyOwnerUnit), (nameof(ArmyCommander), ArmyCommander)
        }, ref problems);
        BoundNonNegative("CProvince", new (string, int)[] {
            (nameof(ProvinceGarrisonRegiment), ProvinceGarrisonRegiment), (nameof(ProvinceBaronyTitle), ProvinceBaronyTitle),
            (nameof(ProvinceOccupant), ProvinceOccupant), (nameof(ProvinceSiege), ProvinceSiege)
        }, ref problems);
        // Each of the four 4-byte army handles is tested against the 32-byte span that ArmyName
        // reads, using half-open ranges that overlap when each starts before the other ends. With
        // ArmyName at 0x20 (span 0x20 to 0x40), ArmyOwner at 0x38 is flagged, while ArmyOwner at
        // 0x40 only touches the end and passes. A negative offset on either side skips the test.
        foreach (var field in new (string Name, int Offset)[] {
            (nameof(ArmyId), ArmyId), (nameof(ArmyOwner), ArmyOwner), (nameof(ArmyOwnerUnit), ArmyOwnerUnit),
            (nameof(ArmyCommander), ArmyCommander) })
        {
            if (field.Offset >= 0 && ArmyName >= 0 &&
                field.Offset < ArmyName + 32 && ArmyName < field.Offset + 4)
            {
                problems.Add($"{field.Name} at 0x{field.Offset:X} falls inside the 32 bytes ArmyName reads " +
                    $"from 0x{ArmyName:X} on CArmy. A std::string's buffer, size and capacity are not a handle, and " +
                    "reading either as the other produces a plausible number rather than a failure");
            }
        }
        BoundNonNegative("CUnit", new (string, int)[] {
            (nameof(UnitId), UnitId), (nameof(UnitOwner), UnitOwner)
        }, ref problems);
        // CArmyRegiment and CRegiment are distinct records with distinct sizes, RegimentSize and
        // CRegimentSize, and each set of regiment fields is bounded against its own record.
        BoundNonNegative(nameof(RegimentId), RegimentId, 4, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(RegimentMaxMen), RegimentMaxMen, 4, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(RegimentKind), RegimentKind, 4, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(RegimentKnight), RegimentKnight, 4, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(RegimentOwningArmy), RegimentOwningArmy, 4, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(RegimentChunk), RegimentChunk, 8, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(RegimentChunkCapacity), RegimentChunkCapacity, 4, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(RegimentChunkCount), RegimentChunkCount, 4, "CArmyRegiment", RegimentSize, problems);
        BoundNonNegative(nameof(CRegimentId), CRegimentId, 4, "CRegiment", CRegimentSize, problems);
        BoundNonNegative(nameof(CRegimentMaxMen), CRegimentMaxMen, 4, "CRegiment", CRegimentSize, problems);
        BoundNonNegative(nameof(CRegimentMen), CRegimentMen, 4, "CRegiment", CRegimentSize, problems);
        BoundNonNegative(nameof(CRegimentRaisedIn), CRegimentRaisedIn, 8, "CRegiment", CRegimentSize, problems);
        BoundNonNegative(nameof(CRegimentTypeDefinition), CRegimentTypeDefinition, 8, "CRegiment", CRegimentSize, problems);
        BoundNonNegative(nameof(CRegimentMaxCount), CRegimentMaxCount, 4, "CRegiment", CRegimentSize, problems);
        BoundNonNegative(nameof(CRegimentOwner), CRegimentOwner, 4, "CRegiment", CRegimentSize, problems);
        BoundNonNegative(nameof(CRegimentOwningTitle), CRegimentOwningTitle, 4, "CRegiment", CRegimentSize, problems);
        // The chunk slots are CRegimentChunkSlots entries of CRegimentChunkStride bytes starting
        // at CRegimentChunkBase, and that run must end at or before CRegimentTypeDefinition. Base
        // 0x40, 4 slots and stride 0x18 end at 0xA0, which is reported when
        // CRegimentTypeDefinition is 0x98 and passes when it is 0xA0. A slot count below 1 draws
        // the same message.
        if (CRegimentChunkSlots < 1 ||
            CRegimentChunkBase + CRegimentChunkSlots * CRegimentChunkStride > CRegimentTypeDefinition)
        {
            problems.Add($"{nameof(CRegimentChunkSlots)} {CRegimentChunkSlots} chunk slots of " +
                $"0x{CRegimentChunkStride:X} from 0x{CRegimentChunkBase:X} run past {nameof(CRegimentTypeDefinition)} " +
                $"0x{CRegimentTypeDefinition:X}");
        }

        // Chunk references and chunk slots are rows of their own: reference fields are measured
        // against ChunkStride and slot fields against CRegimentChunkStride, the same stride that
        // spaces the slots inside CRegiment.
        BoundNonNegative(nameof(ChunkRegimentHandle), ChunkRegimentHandle, 4, "a chunk reference", ChunkStride, problems);
        BoundNonNegative(nameof(ChunkIndex), ChunkIndex, 4, "a chunk reference", ChunkStride, problems);
        BoundNonNegative(nameof(ChunkSlotMaxMen), ChunkSlotMaxMen, 4, "a chunk slot", CRegimentChunkStride, problems);
        BoundNonNegative(nameof(ChunkSlotState), ChunkSlotState, 4, "a chunk slot", CRegimentChunkStride, problems);
        BoundNonNegative(nameof(ChunkSlotRaisedInto), ChunkSlotRaisedInto, 4, "a chunk slot", CRegimentChunkStride, problems);
        BoundNonNegative(nameof(ChunkSlotUnraisedGate), ChunkSlotUnraisedGate, 1, "a chunk slot", CRegimentChunkStride, problems);
        // Each row pairs a field with its read width, record label and that record's size, plus
        // MustExist, which decides whether NonNegative is also called; ChunkSlotMen is the only
        // row with MustExist false. Rows with the same label are compared byte by byte in the
        // overlap pass below, and that grouping is ordinal, so labels must be spelled identically
        // to land in one group.
        var boundedFields = new (string Name, int Offset, int Width, string Record, int? DeclSize, bool MustExist)[] {
            (nameof(RegimentMen), RegimentMen, 4, "CArmyRegiment", RegimentSize, true),
            (nameof(RegimentStrength), RegimentStrength, 8, "CArmyRegiment", RegimentSize, true),
            (nameof(CombatState), CombatState, 4, "CCombat", CombatSize, true),
            (nameof(CombatWinner), CombatWinner, 4, "CCombat", CombatSize, true),
            (nameof(SideCurrentTotal), SideCurrentTotal, 8, "CCombatSide", SideSize, true),
            (nameof(SideCurrentLevy), SideCurrentLevy, 8, "CCombatSide", SideSize, true),
            (nameof(SideDisallowedRetreat), SideDisallowedRetreat, 1, "CCombatSide", SideSize, true),
            (nameof(SideAllowEarlyRetreat), SideAllowEarlyRetreat, 1, "CCombatSide", SideSize, true),
            (nameof(SideSkipPursuit), SideSkipPursuit, 1, "CCombatSide", SideSize, true),
            (nameof(SideRegimentEntryCurrent), SideRegimentEntryCurrent, 8, "a combat entry", SideRegimentEntryStride, true),
            (nameof(SideRegimentEntrySoft), SideRegimentEntrySoft, 8, "a combat entry", SideRegimentEntryStride, true),
            (nameof(ResultRowKill), ResultRowKill, 8, "a result row", ResultRowStride, true),
            (nameof(ResultRowDead), ResultRowDead, 8, "a result row", ResultRowStride, true),
            (nameof(ParticipationWeight), ParticipationWeight, 4, "a participation row", ParticipationStride, true),
            (nameof(ParticipationLosses), ParticipationLosses, 8, "a participation row", ParticipationStride, true),
            (nameof(ChunkSlotMen), ChunkSlotMen, 4, "a chunk slot", CRegimentChunkStride, false)
        };
        foreach (var fieldExtent in boundedFields)
        {
            // DeclSize is nullable; only a present size leads to the bounded check, and the
            // MustExist test below runs whether or not a size was given.
            if (fieldExtent.DeclSize is { } declSize)
            {
                BoundNonNegative(fieldExtent.Name, fieldExtent.Offset, fieldExtent.Width, fieldExtent.Record,
                    declSize, problems);
            }
            if (fieldExtent.MustExist)
            {
                NonNegative(fieldExtent.Name, fieldExtent.Offset, fieldExtent.Record, problems);
            }
        }
        // Fields of the same record must not share any byte.
        foreach (var record in boundedFields.Where(field => field.Offset >= 0 && field.Width > 0)
                     .GroupBy(field => field.Record, StringComparer.Ordinal))
        {
            var fields = record.ToList();
            for (var index = 0; index < fields.Count; index++)
            {
                for (var other = index + 1; other < fields.Count; other++)
                {
                    var a = fields[index];
                    var b = fields[other];
                    if (a.Offset < (long)b.Offset + b.Width && b.Offset < (long)a.Offset + a.Width)
                    {
                        problems.Add($"{a.Name} at 0x{a.Offset:X} (+{a.Width}) and {b.Name} at " +
                            $"0x{b.Offset:X} (+{b.Width}) OVERLAP inside {record.Key}. " +
                            "Writing either would silently destroy the other, and both would read back exactly as written");
                    }
                }
            }
        }
        BoundNonNegative(nameof(CharacterId), CharacterId, 4, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterName), CharacterName, 16, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterProwess), CharacterProwess, 4, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterCulture), CharacterCulture, 4, "CCharacter", CharacterSize, problems);
        // CharacterRite is bounded against CharacterSize only when HasRites is set; when it is
        // not, the loop below requires it and the other rite fields to be -1.
        if (HasRites)
        {
            BoundNonNegative(nameof(CharacterRite), CharacterRite, 4, "CCharacter", CharacterSize, problems);
        }
        // Six rite-related offsets are checked against HasRites in both directions: without rites
        // every one must be exactly -1, and with rites none may be negative. HasRites false with
        // RiteId 0x10 reports RiteId; HasRites true with TemplateTag -1 reports TemplateTag. The
        // continue skips the second test, which cannot apply once HasRites is false.
        foreach (var rite in new (string Name, int Offset)[] {
            (nameof(CharacterRite), CharacterRite), (nameof(RiteId), RiteId),
            (nameof(RiteTemplate), RiteTemplate), (nameof(TemplateName), TemplateName),
            (nameof(TemplateNameSet), TemplateNameSet), (nameof(TemplateTag), TemplateTag) })
        {
            if (!HasRites && rite.Offset != -1)
            {
                problems.Add($"{rite.Name} is 0x{rite.Offset:X} but {nameof(CharacterRite)} is -1: a build without " +
                    "rites has none of the rite's fields, so all six are -1 together");
                continue;
            }
            if (HasRites && rite.Offset < 0)
            {
                problems.Add($"{rite.Name} is negative (0x{rite.Offset:X}); -1 is only for a build with no rites, " +
                    $"which says so with {nameof(CharacterRite)} = -1 as well");
            }
        }
        BoundNonNegative(nameof(CharacterFemale), CharacterFemale, 1, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterAge), CharacterAge, 1, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterBirth), CharacterBirth, 4, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterNickname), CharacterNickname, 16, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterRealm), CharacterRealm, 8, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterHouse), CharacterHouse, 4, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterCourtData), CharacterCourtData, 8, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CourtDataEmployer), CourtDataEmployer, 4, "CCourtData", CourtDataSize, problems);
        BoundNonNegative(nameof(CharacterAliveData), CharacterAliveData, 8, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterPlayableData), CharacterPlayableData, 8, "CCharacter", CharacterSize, problems);
        BoundNonNegative(nameof(CharacterNicknameDefinition), CharacterNicknameDefinition, 8, "CCharacter", CharacterSize, problems);
        // Each lineage offset lives on its own record; a negative offset is reported directly and
        // the rest go to NonNegative. Two cases are exempt: RiteId when the build has no rites,
        // since the rite loop above already requires it to be -1, and DynastyNameKey when it is
        // exactly -1; any other negative DynastyNameKey is still reported.
        foreach (var lineage in new (string Name, int Offset, string Record)[] {
            (nameof(HouseName), HouseName, "CDynastyHouse"), (nameof(HouseDynasty), HouseDynasty, "CDynastyHouse"),
            (nameof(DynastyName), DynastyName, "CDynasty"), (nameof(DynastyNameKey), DynastyNameKey, "CDynasty"),
            (nameof(DefinitionKey), DefinitionKey, "a scripted definition"), (nameof(CultureId), CultureId, "CCulture"),
            (nameof(RiteId), RiteId, "CRite"), (nameof(HouseId), HouseId, "CDynastyHouse"),
            (nameof(DynastyId), DynastyId, "CDynasty"), (nameof(CultureTemplate), CultureTemplate, "CCulture")
        })
        {
            if (lineage.Name == nameof(RiteId) && !HasRites)
            {
                continue;
            }
            if (lineage.Name == nameof(DynastyNameKey) && lineage.Offset == -1)
            {
                continue;
            }
            if (lineage.Offset < 0)
            {
                problems.Add($"{lineage.Name} is negative (0x{lineage.Offset:X})");
            }
            else
            {
                NonNegative(lineage.Name, lineage.Offset, lineage.Record, problems);
            }
        }
        // The fourth element of an entry names another entry in the same list: CharacterNameLength
        // is tied to CharacterName, CharacterNicknameLength to CharacterNickname, CharacterProwess
        // to the 24-byte CharacterSkills block and CharacterAliveData to CharacterRelations; every
        // other entry passes null.
        BoundsCheck("CCharacter", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(CharacterId), CharacterId, 4, null), (nameof(CharacterName), CharacterName, 32, null),
            (nameof(CharacterNameLength), CharacterNameLength, 8, nameof(CharacterName)), (nameof(CharacterBirth), CharacterBirth, 4, null),
            (nameof(CharacterAge), CharacterAge, 1, null), (nameof(CharacterNicknameDefinition), CharacterNicknameDefinition, 8, null),
            (nameof(CharacterNickname), CharacterNickname, 32, null), (nameof(CharacterNicknameLength), CharacterNicknameLength, 8, nameof(CharacterNickname)),
            (nameof(CharacterCulture), CharacterCulture, 4, null), (nameof(CharacterRite), CharacterRite, 4, null),
            (nameof(CharacterSkills), CharacterSkills, 24, null), (nameof(CharacterProwess), CharacterProwess, 4, nameof(CharacterSkills)),
            (nameof(CharacterHouse), CharacterHouse, 4, null), (nameof(CharacterFemale), CharacterFemale, 1, null),
            (nameof(CharacterRealm), CharacterRealm, 8, null), (nameof(CharacterCourtData), CharacterCourtData, 8, null),
            (nameof(CharacterDeathRecord), CharacterDeathRecord, 8, null), (nameof(CharacterRelations), CharacterRelations, 8, null),
            (nameof(CharacterAliveData), CharacterAliveData, 8, nameof(CharacterRelations)), (nameof(CharacterPlayableData), CharacterPlayableData, 8, null),
            (nameof(CharacterTraits), CharacterTraits, 8, null), (nameof(CharacterTraitCapacity), CharacterTraitCapacity, 4, null),
            (nameof(CharacterTraitCount), CharacterTraitCount, 4, null), (nameof(CharacterTraitLocked), CharacterTraitLocked, 1, null) }, ref problems);
        BoundsCheck("CDynastyHouse", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(HouseId), HouseId, 4, null), (nameof(HouseName), HouseName, 32, null), (nameof(HouseDynasty), HouseDynasty, 4, null) }, ref problems);
        BoundsCheck("CDynasty", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(DynastyId), DynastyId, 4, null), (nameof(DynastyNameKey), DynastyNameKey, 32, null), (nameof(DynastyName), DynastyName, 32, null) }, ref problems);
        // These CRealm members carry their widths so one array serves both the per-field checks in
        // the loop and the pairwise overlap pass after it.
        var handles = new (string Name, int Offset, int Width)[] {
            (nameof(RealmTitleArray), RealmTitleArray, 8), (nameof(RealmTitleCount), RealmTitleCount, 4),
            (nameof(RealmGovernment), RealmGovernment, 8), (nameof(RealmCapitalBarony), RealmCapitalBarony, 4),
            (nameof(RealmLiegeLink), RealmLiegeLink, 8), (nameof(RealmRoyalCourt), RealmRoyalCourt, 8),
            (nameof(RealmDormantRoyalCourt), RealmDormantRoyalCourt, 8), (nameof(RealmHeirArray), RealmHeirArray, 8),
            (nameof(RealmHeirCount), RealmHeirCount, 4)
        };
        // A handle goes unchecked only when it is exactly -1 and is one of the two title-chain
        // fields. RealmGovernment at -1 is reported as negative, RealmTitleArray at -1 is skipped,
        // and RealmTitleArray at -2 is reported here as well as by the pairing check at the top of
        // the method.
        foreach (var handle in handles)
        {
            // -1 is a valid answer only for RealmTitleArray / RealmTitleCount,
            // which switch the realm-title chain off.
            if (handle.Offset != -1 || (handle.Name != nameof(RealmTitleArray) && handle.Name != nameof(RealmTitleCount)))
            {
                if (handle.Offset < 0)
                {
                    problems.Add($"{handle.Name} is negative (0x{handle.Offset:X})");
                }
                else
                {
                    NonNegative(handle.Name, handle.Offset, "CRealm", problems);
                }
            }
        }
        // Only non-negative handles take part, so a switched-off title pair drops out; each
        // remaining pair is compared once with the same half-open test. RealmTitleArray 0x30 (+8)
        // and RealmTitleCount 0x34 (+4) overlap, since 0x30 < 0x38 and 0x34 < 0x38.
        var realmHandles = handles.Where(handle => handle.Offset >= 0).ToList();
        for (var index = 0; index < realmHandles.Count; index++)
        {
            for (var other = index + 1; other < realmHandles.Count; other++)
            {
                var a = realmHandles[index];
                var b = realmHandles[other];
                if (a.Offset < (long)b.Offset + b.Width && b.Offset < (long)a.Offset + a.Width)
                {
                    problems.Add($"{a.Name} and {b.Name} overlap inside CRealm — a title vector pointer, its count, " +
                        "the government pointer, the capital barony, the contract pointer and the two court pointers are separate members");
                }
            }
        }
        // RoyalCourtGrandeur is the start of the grandeur record inside CRoyalCourt; the grandeur
        // fields below are offsets from that start, so each is shifted by RoyalCourtGrandeur
        // before being compared with RoyalCourtSize.
        BoundNonNegative(nameof(RoyalCourtGrandeur), RoyalCourtGrandeur, 8, "CRoyalCourt", RoyalCourtSize, problems);
        // A grandeur field fits when RoyalCourtGrandeur + Offset + Width is at most
        // RoyalCourtSize, written as a comparison with RoyalCourtSize - Width in long arithmetic.
        // Grandeur at 0x100, GrandeurValue at 0x10 with width 8 and RoyalCourtSize 0x118 compares
        // 0x110 with 0x110 and passes; a size of 0x117 is reported. A negative offset is reported
        // instead and skips the bound.
        foreach (var grandeurField in new (string Name, int Offset, int Width)[] {
            (nameof(GrandeurBase), GrandeurBase, 8), (nameof(GrandeurValue), GrandeurValue, 8),
            (nameof(GrandeurExpected), GrandeurExpected, 8), (nameof(GrandeurGraceLevel), GrandeurGraceLevel, 4),
            (nameof(GrandeurGraceEnd), GrandeurGraceEnd, 4), (nameof(GrandeurLevel), GrandeurLevel, 4),
            (nameof(GrandeurExpectedLevel), GrandeurExpectedLevel, 4)
        })
        {
            if (grandeurField.Offset < 0)
            {
                problems.Add($"{grandeurField.Name} is negative (0x{grandeurField.Offset:X})");
            }
            else if ((long)RoyalCourtGrandeur + grandeurField.Offset > (long)RoyalCourtSize - grandeurField.Width)
            {
                problems.Add($"{grandeurField.Name} at 0x{grandeurField.Offset:X} (+{grandeurField.Width}) inside the " +
                    $"grandeur record at 0x{RoyalCourtGrandeur:X} runs past the end of CRoyalCourt, which is " +
                    $"0x{RoyalCourtSize:X} bytes — it would read the next object");
            }
        }

        BoundsCheck("the grandeur record", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(GrandeurBase), GrandeurBase, 8, null), (nameof(GrandeurValue), GrandeurValue, 8, null),
            (nameof(GrandeurExpected), GrandeurExpected, 8, null), (nameof(GrandeurGraceLevel), GrandeurGraceLevel, 4, null),
            (nameof(GrandeurGraceEnd), GrandeurGraceEnd, 4, null), (nameof(GrandeurLevel), GrandeurLevel, 4, null),
            (nameof(GrandeurExpectedLevel), GrandeurExpectedLevel, 4, null) }, ref problems);
        // LiegeLinkCharacter, SubjectContractId and SubjectContractTag must be non-negative, with
        // one exemption: SubjectContractTag may be exactly -1, while the other two have no such
        // allowance.
        foreach (var scan in new (string Name, int Offset)[] {
            (nameof(LiegeLinkCharacter), LiegeLinkCharacter), (nameof(SubjectContractId), SubjectContractId),
            (nameof(SubjectContractTag), SubjectContractTag)
        })
        {
            if (scan.Offset == -1 && scan.Name == nameof(SubjectContractTag))
            {
                // -1 means "this build does not record a title on a contract",
                // which is a declared absence rather than an invalid offset.
                continue;
            }
            if (scan.Offset < 0)
            {
                problems.Add($"{scan.Name} is negative (0x{scan.Offset:X})");
            }
            else
            {
                NonNegative(scan.Name, scan.Offset, "CSubjectContract", problems);
            }
        }
        BoundsCheck("CSubjectContract", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(LiegeLinkCharacter), LiegeLinkCharacter, 8, null), (nameof(SubjectContractId), SubjectContractId, 4, null),
            (nameof(SubjectContractTag), SubjectContractTag, 4, null) }, ref problems);

        if (GameStateDate < 0)
        {
            problems.Add($"{nameof(GameStateDate)} is negative (0x{GameStateDate:X})");
        }
        BoundsCheck("the game state", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(GameStateDate), GameStateDate, 8, null), (nameof(CoatOfArmsGameState), CoatOfArmsGameState, 8, null) }, ref problems);
        // Exactly one value, 40, is singled out for DatabaseBound; every other value passes this
        // test, and the message names the offset to write instead.
        if (DatabaseBound == 40)
        {
            problems.Add("DatabaseBound is 0x28, which is the value this field held before it was corrected and is not a bound. " +
                "CK3 checks a handle against +0x2C — 16,248 sites in ck3.exe read it and none reads +0x28 on a ref database. " +
                "Remove the entry to take the default, or write 0x2C.");
        }

        BoundNonNegative(nameof(TitleId), TitleId, 4, "CLandedTitle", LandedTitleSize, problems);
        // ExactIndicator is called for TitleNameBlockIsPointer, and that indicator then chooses
        // the width bounded at TitleNameBlock: 1 means an 8-byte pointer, anything else the whole
        // TitleNameBlockSize inline. With TitleNameBlock 0x100 and TitleNameBlockSize 0x60, the
        // span checked against LandedTitleSize is 0x100 to 0x160 inline or 0x100 to 0x108 as a
        // pointer.
        ExactIndicator(nameof(TitleNameBlockIsPointer), TitleNameBlockIsPointer, problems);
        BoundNonNegative(nameof(TitleNameBlock), TitleNameBlock,
            TitleNameBlockIsPointer == 1 ? 8 : TitleNameBlockSize, "CLandedTitle", LandedTitleSize, problems);
        // Name, article, custom name and house-arms kind are offsets inside the name block and are
        // bounded by TitleNameBlockSize whether the block is inline or reached through a pointer.
        BoundNonNegative(nameof(TitleName), TitleName, 32, "the title's name block", TitleNameBlockSize, problems);
        BoundNonNegative(nameof(TitleArticle), TitleArticle, 32, "the title's name block", TitleNameBlockSize, problems);
        BoundNonNegative(nameof(TitleCustomName), TitleCustomName, 32, "the title's name block", TitleNameBlockSize, problems);
        BoundNonNegative(nameof(TitleHouseArmsKind), TitleHouseArmsKind, 4, "the title's name block", TitleNameBlockSize, problems);
        BoundsCheck("the title's name block", new (string Name, int Offset, int Width, string? Within)[] {
            (nameof(TitleName), TitleName, 32, null), (nameof(TitleCustomName), TitleCustomName, 32, null),
            (nameof(TitleArticle), TitleArticle, 32, null), (nameof(TitleHouseArmsKind), TitleHouseArmsKind, 4, null) }, ref problems);
        // CultureTemplateIsPointer gets the same indicator check but changes no width here;
        // CultureKey is bounded by CultureTemplateSize directly.
        ExactIndicator(nameof(CultureTemplateIsPointer), CultureTemplateIsPointer, problems);
        BoundNonNegative(nameof(CultureKey), CultureKey, 32, "the culture template", CultureTemplateSize, problems);
        BoundNonNegative(nameof(TitleDefiniteForm), TitleDefiniteForm, 1, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleDefinition), TitleDefinition, 8, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleHolder), TitleHolder, 4, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleDeFactoLiege), TitleDeFactoLiege, 4, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleCoatOfArms), TitleCoatOfArms, 4, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleDeJureLiege), TitleDeJureLiege, 4, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleUsesLiegeArms), TitleUsesLiegeArms, 1, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleDynastyNamedGate), TitleDynastyNamedGate, 1, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleDynastyNamedBlock), TitleDynastyNamedBlock, 1, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleHouseArmsGate), TitleHouseArmsGate, 1, "CLandedTitle", LandedTitleSize, problems);
        BoundNonNegative(nameof(TitleHouseArmsBlock), TitleHouseArmsBlock, 1, "CLandedTitle", LandedTitleSize, problems);
        // Bucket fields are measured against CoatOfArmsBucketStride, the size of one bucket, so
        // the occupied byte, key and value must all fit inside a single bucket.
        BoundNonNegative(nameof(CoatOfArmsBucketOccupied), CoatOfArmsBucketOccupied, 1, "a coat-of-arms table bucket", CoatOfArmsBucketStride, problems);
        BoundNonNegative(nameof(CoatOfArmsBucketKey), CoatOfArmsBucketKey, 4, "a coat-of-arms table bucket", CoatOfArmsBucketStride, problems);
        BoundNonNegative(nameof(CoatOfArmsBucketValue), CoatOfArmsBucketValue, 8, "a coat-of-arms table bucket", CoatOfArmsBucketStride, problems);
        BoundNonNegative(nameof(CoatOfArmsRenderArray), CoatOfArmsRenderArray, 8, "CCoatOfArms", CoatOfArmsSize, problems);
        BoundNonNegative(nameof(CoatOfArmsRenderCount), CoatOfArmsRenderCount, 4, "CCoatOfArms", CoatOfArmsSize, problems);
        BoundNonNegative(nameof(RenderPattern), RenderPattern, 32, "a coat-of-arms render description", CoatOfArmsRenderStride, problems);
        BoundNonNegative(nameof(RenderColoredEmblemArray), RenderColoredEmblemArray, 8, "a coat-of-arms render description", CoatOfArmsRenderStride, problems);
        BoundNonNegative(nameof(RenderColoredEmblemCount), RenderColoredEmblemCount, 4, "a coat-of-arms render description", CoatOfArmsRenderStride, problems);
        // Adding 2 * RenderColorStride to RenderColor1 moves to the slot two strides on, so the
        // third slot, of width one stride, must fit within one render description. RenderColor1 at
        // 0x40 with stride 0x10 bounds 0x60 to 0x70 against CoatOfArmsRenderStride. The emblem
        // line below does the same with EmblemColorStride inside ColoredEmblemStride.
        BoundNonNegative(nameof(RenderColor1), RenderColor1 + 2 * RenderColorStride, RenderColorStride, "a coat-of-arms render description", CoatOfArmsRenderStride, problems);
        BoundNonNegative(nameof(ColoredEmblemColor1), ColoredEmblemColor1 + 2 * EmblemColorStride, EmblemColorStride, "a colored emblem", ColoredEmblemStride, problems);
        BoundNonNegative(nameof(ColoredEmblemTexture), ColoredEmblemTexture, 32, "a colored emblem", ColoredEmblemStride, problems);
        BoundNonNegative(nameof(ColoredEmblemInstanceArray), ColoredEmblemInstanceArray, 8, "a colored emblem", ColoredEmblemStride, problems);
        BoundNonNegative(nameof(ColoredEmblemInstanceCount), ColoredEmblemInstanceCount, 4, "a colored emblem", ColoredEmblemStride, problems);
        // Colour slot fields are bounded by RenderColorStride, the coat-level slot stride, which
        // the check below requires to be smaller than the emblem's slot stride.
        BoundNonNegative(nameof(ColorSlotValue), ColorSlotValue, 4, "a coat-of-arms colour slot", RenderColorStride, problems);
        BoundNonNegative(nameof(ColorSlotPresent), ColorSlotPresent, 1, "a coat-of-arms colour slot", RenderColorStride, problems);
        BoundNonNegative(nameof(InstanceScaleX), InstanceScaleX, 4, "an emblem instance", EmblemInstanceStride, problems);
        BoundNonNegative(nameof(InstanceScaleY), InstanceScaleY, 4, "an emblem instance", EmblemInstanceStride, problems);
        BoundNonNegative(nameof(InstancePositionX), InstancePositionX, 4, "an emblem instance", EmblemInstanceStride, problems);
        BoundNonNegative(nameof(InstancePositionY), InstancePositionY, 4, "an emblem instance", EmblemInstanceStride, problems);
        BoundNonNegative(nameof(InstanceRotation), InstanceRotation, 4, "an emblem instance", EmblemInstanceStride, problems);
        if (EmblemColorStride <= RenderColorStride)
        {
            // An emblem's colour slot carries a reference token that a
            // coat-level slot does not, so it is the wider of the two.
            problems.Add($"{nameof(EmblemColorStride)} (0x{EmblemColorStride:X}) must be LARGER than " +
                $"{nameof(RenderColorStride)} (0x{RenderColorStride:X}) — an emblem's colour " +
                "slot carries a reference token that a coat-level slot does not");
        }
        // Each of the three coat-of-arms vectors must place its count strictly after its data
        // pointer, so equal offsets fail too; one combined message covers all three pairs and does
        // not say which pair tripped it.
        if (CoatOfArmsRenderCount <= CoatOfArmsRenderArray ||
            ColoredEmblemInstanceCount <= ColoredEmblemInstanceArray ||
            RenderColoredEmblemCount <= RenderColoredEmblemArray)
        {
            problems.Add("every coat-of-arms vector must declare its count AFTER its data pointer; one of " +
                "RenderArray/RenderCount, ColoredEmblemArray/Count or InstanceArray/Count is the wrong way round");
        }
        // The key and tier are each bounded inside LandedTitleDefinitionSize, and the explicit
        // test that follows compares them with each other.
        BoundNonNegative(nameof(TitleDefinitionKey), TitleDefinitionKey, 32, "the title definition", LandedTitleDefinitionSize, problems);
        BoundNonNegative(nameof(TitleDefinitionTier), TitleDefinitionTier, 4, "the title definition", LandedTitleDefinitionSize, problems);
        // The 32-byte key and 4-byte tier must not share a byte; the test is half-open and widened
        // to long. A key at 0x10 spans 0x10 to 0x30, so a tier at 0x28 is reported and a tier at
        // 0x30 passes.
        if (TitleDefinitionKey < TitleDefinitionTier + 4L && TitleDefinitionTier < TitleDefinitionKey + 32L)
        {
            problems.Add($"{nameof(TitleDefinitionKey)} at 0x{TitleDefinitionKey:X} (+0x20) and {nameof(TitleDefinitionTier)} at 0x{TitleDefinitionTier:X} (+4) overlap on " +
                "the title definition — the key is a std::string and the tier would read its length or capacity, " +
                "which is a plausible wrong RANK rather than a failure");
        }

        // Each vector's capacity and count must sit at different offsets; these tests compare the
        // offsets for equality only, not their order.
        if (SideRegimentCapacity == SideRegimentCount)
        {
            problems.Add($"{nameof(SideRegimentCapacity)} and {nameof(SideRegimentCount)} are the same offset " +
                "— one of them is wrong, and walking a capacity invents regiments");
        }
        if (ArmyRegimentCapacity == ArmyRegimentCount)
        {
            problems.Add($"{nameof(ArmyRegimentCapacity)} and {nameof(ArmyRegimentCount)} are the same offset — " +
                "one of them is wrong, and walking a capacity invents regiments");
        }

        if (SideLevyEntryCapacity == SideLevyEntryCount)
        {
            problems.Add($"{nameof(SideLevyEntryCapacity)} and {nameof(SideLevyEntryCount)} are the same offset " +
                "— one of them is wrong, and walking a capacity invents regiments");
        }

        // The levy-entry and regiment-entry vectors are compared member for member: sharing either
        // the array offset or the count offset is enough to report them.
        if (SideLevyEntryArray == SideRegimentArray || SideLevyEntryCount == SideRegimentCount)
        {
            problems.Add("SideLevyEntryArray/Count and SideRegimentArray/Count overlap — they are two separate " +
                "entry vectors, and reading one of them twice leaves a levies-only side untouched");
        }

        // The chunk index selects one slot inside CRegiment; a stride of zero
        // resolves every chunk to the same slot.
        if (CRegimentChunkStride <= 0)
        {
            // The four tests form one else-if chain, so only the first failure is reported: the
            // stride, then a base inside the first 8 bytes, then a base before the end of the
            // 4-byte CRegimentId, then a base too close to the end for one stride. With stride
            // 0x18, CRegimentId 0x08 and CRegimentSize 0x100, any base from 0x0C to 0xE8 is
            // accepted.
            problems.Add($"CRegimentChunkStride is {CRegimentChunkStride}, so every chunk index " +
                "resolves to the same slot and casualties would all land on chunk zero");
        }
        else if (CRegimentChunkBase < 8)
        {
            problems.Add($"CRegimentChunkBase 0x{CRegimentChunkBase:X} overlaps CRegiment's " +
                "VTABLE POINTER, so a headcount write would corrupt the object instead of applying casualties");
        }
        else if (CRegimentChunkBase < CRegimentId + 4)
        {
            problems.Add($"CRegimentChunkBase 0x{CRegimentChunkBase:X} overlaps CRegimentId " +
                $"at 0x{CRegimentId:X}, so the chunk array sits on the object's header");
        }
        else if (CRegimentChunkBase > CRegimentSize - CRegimentChunkStride)
        {
            problems.Add($"CRegimentChunkBase 0x{CRegimentChunkBase:X} plus one stride of " +
                $"0x{CRegimentChunkStride:X} runs past the end of CRegiment " +
                $"(0x{CRegimentSize:X}) — not even chunk zero would fit");
        }

        if (ChunkStride <= 0)
        {
            // A stride of zero collapses every reference onto the same record.
            problems.Add($"{nameof(ChunkStride)} is {ChunkStride}, so a chunk-reference walk cannot advance");
        }
        // Three fields give three pairwise equality comparisons, and any single match reports the
        // shared message; offsets that differ but partly overlap are not caught by this test.
        if (ChunkSlotMen == ChunkSlotMaxMen ||
            ChunkSlotMen == ChunkSlotState || ChunkSlotMaxMen == ChunkSlotState)
        {
            problems.Add("two of ChunkSlotMen/ChunkSlotMaxMen/ChunkSlotState are at the same offset — " +
                "they are separate fields of one chunk");
        }
        if (ChunkRegimentHandle == ChunkIndex)
        {
            problems.Add($"{nameof(ChunkRegimentHandle)} and {nameof(ChunkIndex)} are the same offset — " +
                "a reference names WHICH regiment and WHICH chunk of it, and they are not one field");
        }
        // The three retreat flags are also single-byte CCombatSide rows in the overlap pass above,
        // which compares them when they are non-negative; this equality test reports a shared
        // offset with its own message.
        if (SideDisallowedRetreat == SideAllowEarlyRetreat ||
            SideAllowEarlyRetreat == SideSkipPursuit ||
            SideDisallowedRetreat == SideSkipPursuit)
        {
            problems.Add("two of the three retreat flags are at the same offset — they are separate bytes, " +
                "and confusing them turns a retreat into a massacre");
        }

        // The list is returned as built; an empty list means no check objected, and what to do
        // with the messages is left to the caller.
        return problems;
    }
}
