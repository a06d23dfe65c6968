/*
 * Holds one build's set of CK3 structure offsets and sizes as an immutable record. Build and
 * ExeBytes must be given in every object initializer. Version and Tables fall back to Build when
 * their own values are absent, and every other offset is an int that stays 0 unless set. Values
 * are fixed after construction, so an adjusted layout is made with a with expression. Record
 * equality compares every stored field, so two layouts with identical values compare equal.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace JalleDex.Ck3;

/// <summary>
/// Platform-specific layout for CK3.
/// </summary>
public sealed partial record Ck3Layout
{
    /// <summary>Build these offsets belong to.</summary>
    public required string Build { get; init; }

    /// <summary>
    /// Game version these offsets were read against. Defaults to
    /// <see cref="Build"/>.
    /// </summary>
    public string Version
    {
        // Falls back to Build whenever no version was stored, including when null is passed to
        // init; for example, with Build "X" and Version unset, this reads back "X".
        get => _version ?? Build;
        // Stores the given value as is, so once Version is set, a later Build change made through
        // a with expression no longer shows through here.
        init => _version = value;
    }

    /// <summary>
    /// Patch whose CE struct table <see cref="Locations"/> copies, when this
    /// layout deviated from it in a way that was verified at runtime.
    /// Defaults to <see cref="Build"/>, meaning the layout is the plain
    /// signature scan against that build and uses no links. Leave at default
    /// until such an override is found, or <see cref="Locations"/> silently
    /// reads the wrong robj.
    /// </summary>
    public string Tables => TablesOf ?? Build;
    /// <summary>
    /// Only code in this assembly can set this, in an initializer or a with expression. Left null,
    /// Tables equals Build; set to "B" on a layout whose Build is "A", Tables reads "B".
    /// </summary>
    public string? TablesOf { get; internal init; }

    /// <summary>
    /// Process image size (SizeOfImage), which changes with every relink and
    /// so fingerprints this exact executable.
    /// </summary>
    public required long ExeBytes { get; init; }

    /// <summary>
    /// Each offset below is an independent init-only int that defaults to 0. One omitted from an
    /// initializer silently reads as 0, which this type cannot tell apart from a real zero offset.
    /// </summary>
    public int CombatSize { get; init; }
    /// <summary>
    /// Handle of a live combat.
    /// </summary>
    public int CombatHandle { get; init; }
    public int CombatId { get; init; }
    public int CombatSide1 { get; init; }
    public int CombatSide2 { get; init; }
    public int CombatState { get; init; }
    public int CombatTickCounter { get; init; }
    public int CombatWinner { get; init; }
    public int CombatWindowCombat { get; init; }
    public int CombatWindowResult { get; init; }
    public int SiegeWindowSiege { get; init; }
    public int CombatResultProvince { get; init; }
    public int CombatResultWinner { get; init; }
    public int CombatResultPlayerSide { get; init; }
    public int CombatLocation { get; init; }
    public int ArmyLocation { get; init; }
    public int LocationProvince { get; init; }

    /// <summary>
    /// Nothing here ties the stride values to their array, capacity and count fields. A reader
    /// combining them relies on all of them being set consistently for the same build.
    /// </summary>
    public int SideSize { get; init; }
    public int SideId { get; init; }
    public int SideIdentity { get; init; }
    public int SideCommander { get; init; }
    public int SideArmyArray { get; init; }
    public int SideArmyCapacity { get; init; }
    public int SideArmyCount { get; init; }
    public int SideLevyEntryArray { get; init; }
    public int SideLevyEntryCapacity { get; init; }
    public int SideLevyEntryCount { get; init; }
    public int SideRegimentArray { get; init; }
    public int SideRegimentCapacity { get; init; }
    public int SideRegimentCount { get; init; }
    public int SideRegimentEntryStride { get; init; }
    public int SideRegimentEntryHandle { get; init; }
    public int SideRegimentEntryCurrent { get; init; }
    public int SideRegimentEntrySoft { get; init; }
    public int SideParticipationArray { get; init; }
    public int SideParticipationCapacity { get; init; }
    public int SideParticipationCount { get; init; }
    public int ParticipationStride { get; init; }
    public int ParticipationOwner { get; init; }
    public int ParticipationWeight { get; init; }
    public int ParticipationLosses { get; init; }
    public int SideCurrentTotal { get; init; }
    public int SideCurrentLevy { get; init; }
    public int SideStartingTotal { get; init; }
    public int SideStartingLevy { get; init; }
    public int SidePhaseEventQueue { get; init; }
    public int SidePhaseEventCapacity { get; init; }
    public int SidePhaseEventCount { get; init; }
    public int SidePhaseEventAllocator { get; init; }
    public int SidePhaseEventEntryStride { get; init; }
    public int SidePhaseEventEntryType { get; init; }
    public int SidePhaseEventEntryRegiment { get; init; }

    public int KillQueueArray { get; init; }
    public int KillQueueCapacity { get; init; }
    public int KillQueueCount { get; init; }
    public int KillDataStride { get; init; }
    public int KillDataVtable { get; init; }
    public int KillDataVictim { get; init; }
    public int KillDataReason { get; init; }
    public int KillDataTime { get; init; }
    public int KillDataKiller { get; init; }
    public int KillDataArtifact { get; init; }

    public int SideDisallowedRetreat { get; init; }
    public int SideAllowEarlyRetreat { get; init; }
    public int SideSkipPursuit { get; init; }
    public int SideResultHolder { get; init; }

    public int ResultArray { get; init; }
    public int ResultCount { get; init; }
    public int ResultRowStride { get; init; }
    public int ResultRowKey { get; init; }
    public int ResultRowKill { get; init; }
    public int ResultRowDead { get; init; }
    public int ResultRowStrength { get; init; }

    /// <summary>
    /// Structure sizes sit beside the field offsets as plain ints, and nothing here checks that a
    /// field offset falls below its structure size.
    /// </summary>
    public int ArmySize { get; init; }
    public int ArmyId { get; init; }
    public int ArmyRegimentArray { get; init; }
    public int ArmyRegimentCapacity { get; init; }
    public int ArmyRegimentCount { get; init; }

    public int RegimentSize { get; init; }
    public int RegimentId { get; init; }
    public int RegimentMen { get; init; }
    public int RegimentMaxMen { get; init; }
    public int RegimentStrength { get; init; }
    public int RegimentKind { get; init; }
    public int RegimentTypeDefinition { get; init; }
    public int RegimentChunk { get; init; }
    public int RegimentChunkCount { get; init; }
    public int RegimentChunkCapacity { get; init; }
    public int ChunkStride { get; init; }
    public int ChunkRegimentHandle { get; init; }
    public int ChunkIndex { get; init; }

    /// <summary>
    /// No value in this group is derived from the Regiment group above or the reverse, so each
    /// group must be filled in separately for a build.
    /// </summary>
    public int CRegimentSize { get; init; }
    public int CRegimentId { get; init; }
    public int CRegimentChunkBase { get; init; }
    public int CRegimentChunkStride { get; init; }
    public int ChunkSlotMaxMen { get; init; }
    public int ChunkSlotMen { get; init; }
    public int ChunkSlotState { get; init; }
    public int CRegimentMaxMen { get; init; }
    public int CRegimentMen { get; init; }
    public int CRegimentRaisedIn { get; init; }
    public int CRegimentChunkSlots { get; init; }
    public int CRegimentTypeDefinition { get; init; }
    public int CRegimentMaxCount { get; init; }
    public int CRegimentOwner { get; init; }
    public int CRegimentOwningTitle { get; init; }

    public int ChunkSlotRaisedInto { get; init; }
    public int ChunkSlotUnraisedGate { get; init; }

    public int ProvinceStationedRegiment { get; init; }
    public int ProvinceTag { get; init; }

    public int RegimentOwningArmy { get; init; }
    public int RegimentKnight { get; init; }

    public int TypeDefinitionName { get; init; }
    public int TypeDefinitionBaseType { get; init; }

    public int ArmyOwner { get; init; }
    public int ArmyCommander { get; init; }
    public int ArmyMen { get; init; }
    public int ArmyName { get; init; }
    /// <summary>
    /// Computed on every read from ArmyName, so it follows any value given to ArmyName, including
    /// one set through a with expression. ArmyName 0x200 gives 0x210, and an unset ArmyName gives
    /// 0x10. It has no stored field, so it takes no part in record equality.
    /// </summary>
    public int ArmyNameLength => ArmyName + 0x10;

    public int ArmyOwnerUnit { get; init; }
    public int UnitSize { get; init; }
    public int UnitId { get; init; }
    public int UnitOwner { get; init; }
    public int UnitLocation { get; init; }
    public int UnitArmy { get; init; }
    public int UnitSiegeGateA { get; init; }
    public int UnitSiegeGateB { get; init; }
    public int UnitSiegeGateC { get; init; }
    public int ArmyHostilityGateA { get; init; }
    public int ArmyHostilityGateB { get; init; }
    /// <summary>
    /// Like the rest, these values only hold for the executable whose Build and ExeBytes this
    /// layout names.
    /// </summary>
    public int CharacterRelations { get; init; }
    public int RelationTableArray { get; init; }
    public int RelationTableCount { get; init; }
}
