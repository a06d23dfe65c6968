/*
 * Holds a fixed set of named integer values, grouped by headings into relationship, liege link,
 * subject contract, war, casus belli, great holy war, siege, province and character sections.
 * Every property is required and init-only, so an instance can only be built by an object
 * initializer that assigns each one, and no value can change afterwards. Because the type is a
 * sealed record, two instances are equal only when every integer matches, and a `with` expression
 * is how a variant with a few changed values is derived from an existing one.
 */
namespace JalleDex.Ck3;

public sealed partial record Ck3Layout
{
    // RELATIONSHIP
    // ------------
    public required int RelationEntrySize { get; init; }
    /// <summary>
    /// No property in this record has a default, a range check or any other validation, so zero,
    /// negative or duplicate values are stored exactly as the initializer gives them.
    /// </summary>
    public required int RelationEntryValue { get; init; }
    public required int RelationWar { get; init; }

    // LIEGE LINKS
    // -----------
    public required int RealmLiegeLink { get; init; }
    public required int LiegeLinkCharacter { get; init; }

    // SUBJECT CONTRACTS
    // -----------------
    public required int SubjectContractId { get; init; }
    public required int SubjectContractTag { get; init; }

    // WAR
    // ---
    public required int WarSize { get; init; }
    public required int WarId { get; init; }
    public required int WarInactive { get; init; }
    public required int WarSideA { get; init; }
    public required int WarSideB { get; init; }
    public required int WarName { get; init; }

    // WAR PARTICIPANTS
    // ----------------
    public required int ParticipantArray { get; init; }
    public required int ParticipantCount { get; init; }
    public required int ParticipantCharacter { get; init; }

    // WAR SIDES
    // ---------
    public required int WarSideSize { get; init; }
    public required int WarSideTickingScore { get; init; }
    public required int WarSideAttrition { get; init; }

    // WAR STATS
    public required int WarSideKnightsLost { get; init; }
    public required int WarSideCommandersLost { get; init; }
    public required int WarSideSiegeDeaths { get; init; }
    public required int WarSideControlsAll { get; init; }

    // PARTICIPANTS
    public required int ParticipantSize { get; init; }
    public required int ParticipantContributionSieges { get; init; }
    public required int ParticipantContributionBattles { get; init; }
    public required int ParticipantContributionOccupation { get; init; }
    public required int ParticipantCasualties { get; init; }

    // CASUS BELLI
    // -----------
    public required int WarCasusBelliType { get; init; }
    public required int CasusBelliAttackerBattlesCap { get; init; }
    public required int CasusBelliDefenderBattlesCap { get; init; }
    public required int CasusBelliBattleParticipationMult { get; init; }
    public required int WarBattleResultArray { get; init; }
    public required int WarBattleResultCount { get; init; }
    public required int BattleResultSize { get; init; }
    public required int BattleResultAttackerCommander { get; init; }
    public required int BattleResultAttackerMen { get; init; }
    public required int BattleResultAttackerCasualties { get; init; }
    public required int BattleResultDefenderCommander { get; init; }
    public required int BattleResultDefenderMen { get; init; }
    public required int BattleResultDefenderCasualties { get; init; }
    public required int BattleResultLocation { get; init; }
    public required int BattleResultWarScore { get; init; }
    public required int BattleResultAttackerWon { get; init; }
    public required int BattleResultAttackerInitiated { get; init; }

    // CHARACTER FIELD ADDITIONS
    // -------------------------
    public required int AliveImprisoner { get; init; }
    public required int AliveGold { get; init; }
    public required int AlivePiety { get; init; }
    public required int AlivePrestige { get; init; }
    public required int RealmHeirArray { get; init; }
    public required int RealmHeirCount { get; init; }
    public required int RealmDread { get; init; }
    public required int WarCasusBelliAttacker { get; init; }
    public required int WarCasusBelliDefender { get; init; }
    public required int CasusBelliTypeFlags { get; init; }
    public required int CasusBelliAttackerOccupationCap { get; init; }
    public required int CasusBelliDefenderOccupationCap { get; init; }
    public required int CasusBelliAttackerOccupationScale { get; init; }
    public required int CasusBelliDefenderOccupationScale { get; init; }

    // GAME STATE GREAT HOLY WARS
    // --------------------------
    public required int GameStateGreatHolyWars { get; init; }
    public required int GameStateGreatHolyWarCount { get; init; }
    public required int GreatHolyWarId { get; init; }
    public required int GreatHolyWarWar { get; init; }
    public required int GreatHolyWarDefenders { get; init; }
    public required int GreatHolyWarDefenderCount { get; init; }
    public required int GreatHolyWarParticipantSize { get; init; }
    public required int GreatHolyWarParticipantCharacter { get; init; }
    public required int GreatHolyWarParticipantForce { get; init; }
    /// <summary>
    /// These two subject contract values are kept apart from SubjectContractId and
    /// SubjectContractTag further up; both places belong to the same record, and ordering has no
    /// effect on equality or construction.
    /// </summary>
    public required int SubjectContractVassal { get; init; }
    public required int SubjectContractWarWithLiege { get; init; }
    public required int RealmVassalContracts { get; init; }
    public required int RealmVassalContractCount { get; init; }
    public required int RealmUnits { get; init; }
    public required int RealmUnitCount { get; init; }
    public required int TitleDeJureVassals { get; init; }
    public required int TitleDeJureVassalCount { get; init; }
    public required int TitleProvince { get; init; }
    public required int TitleDefinitionProvince { get; init; }
    public required int ProvinceCountyData { get; init; }
    public required int CountyDataProvinces { get; init; }
    public required int CountyDataProvinceCount { get; init; }
    public required int GameStateProvinces { get; init; }
    public required int GameStateProvinceCount { get; init; }
    public required int GameStateRealmAreas { get; init; }
    public required int RealmAreaCount { get; init; }
    /// <summary>
    /// RealmAreaMapEntries, RealmAreaMapMask and the RealmAreaEntry values form one related set by
    /// name, but like every other property here they are plain integers with no relation enforced
    /// between them.
    /// </summary>
    public required int RealmAreaMapEntries { get; init; }
    public required int RealmAreaMapMask { get; init; }
    public required int RealmAreaEntrySize { get; init; }
    public required int RealmAreaEntryProbe { get; init; }
    public required int RealmAreaEntryKey { get; init; }
    public required int RealmAreaEntryAreas { get; init; }
    public required int RealmAreaEntryAreaCount { get; init; }
    public required int RealmAreaCounties { get; init; }
    public required int RealmAreaCountyCount { get; init; }
    /// <summary>
    /// The siege values follow the same pattern as the war groups: a Size property beside named
    /// member values, with no check that the members fall below it.
    /// </summary>
    public required int SiegeSize { get; init; }
    public required int SiegeId { get; init; }
    public required int SiegePhaseLength { get; init; }
    public required int SiegeProvince { get; init; }
    public required int SiegeArmy { get; init; }
    public required int SiegeProgress { get; init; }
    public required int SiegeProgressNext { get; init; }
    public required int SiegeActionLevels { get; init; }
    public required int SiegePhaseDay { get; init; }
    public required int SiegeAssault { get; init; }
    public required int ProvinceSize { get; init; }
    public required int ProvinceGarrisonRegiment { get; init; }
    public required int ProvinceGarrisonBase { get; init; }
    public required int ProvinceBaronyTitle { get; init; }
    public required int ProvinceOccupant { get; init; }
    public required int ProvinceUnitArray { get; init; }
    public required int ProvinceUnitCount { get; init; }
    public required int ProvinceSiege { get; init; }
    public required int ProvinceFortLevel { get; init; }
    public required int ProvinceWinterSeverity { get; init; }
    public required int ArmyCombatLink { get; init; }
    /// <summary>
    /// The character group mixes id values (CharacterId, CultureId, HouseId, DynastyId) with name,
    /// length and link values for houses, dynasties and nicknames, all as unrelated integers.
    /// </summary>
    public required int CharacterSize { get; init; }
    public required int CharacterId { get; init; }
    public required int CultureId { get; init; }
    public required int HouseId { get; init; }
    public required int DynastyId { get; init; }
    public required int CharacterBirth { get; init; }
    public required int CharacterAge { get; init; }
    public required int CharacterName { get; init; }
    public required int CharacterNickname { get; init; }
    public required int CharacterHouse { get; init; }
    public required int HouseName { get; init; }
    public required int HouseDynasty { get; init; }
    public required int DynastyName { get; init; }
    public required int DynastyNameKey { get; init; }
    public required int CharacterNicknameDefinition { get; init; }
    public required int DefinitionKey { get; init; }
    public required int CharacterNameLength { get; init; }
    public required int CharacterNicknameLength { get; init; }
    public required int CharacterFemale { get; init; }
    /// <summary>
    /// Adding another required property anywhere in this record makes every object initializer that
    /// builds a Ck3Layout fail to compile until it assigns the new value, and the new value also
    /// becomes part of record equality.
    /// </summary>
    public required int CharacterTraits { get; init; }
}
