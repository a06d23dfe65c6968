/*
 * Holds every setting for one battle request as a single immutable value. Only BattleId and
 * CreatedUtc must be supplied. Every other parameter has a default, so callers name just the
 * settings they change, and with-expressions make adjusted copies. As a sealed record it compares
 * by value across all parameters. Two requests that differ in one optional flag are unequal, and
 * reference-type members such as Scene or Performance compare through their own Equals.
 */
using System;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Mapping;

namespace JalleDex.Core.Contract;

/// <summary>
/// No constructor logic runs, so values are stored exactly as given with no range checks. A
/// negative MaxTotalTroops, or a HostPid set without HostStartedUtcTicks, is kept unchanged.
/// Nullable parameters default to null, and others take fixed values: 1000 troops, priorities of
/// 1.0, a tactics multiplier of 2, equipment year 867 and default(RoyalWeaponGate). Positional
/// callers depend on parameter order, so inserting a parameter mid-list shifts their arguments.
/// </summary>
public sealed record RequestOptions(
    string BattleId,
    DateTimeOffset CreatedUtc,
    SideRole? PlayerSide = null,
    int MaxTotalTroops = 1000,
    string? Ck3LogPath = null,
    RequestScene? Scene = null,
    string LevyName = "Levies",
    int? Ck3Pid = null,
    long? Ck3StartedUtcTicks = null,
    int? HostPid = null,
    long? HostStartedUtcTicks = null,
    string? HostLeaseId = null,
    double MenAtArmsPriority = 1.0,
    int CommanderTacticsMultiplier = 2,
    int StandInCommanderTactics = 0,
    int? TroopLevelBonus = null,
    ArmouredLevyBand ArmouredLevies = ArmouredLevyBand.None,
    JalleDex.Core.Ck3.ChampionFateSettings? ChampionFate = null,
    EngagementKind Engagement = EngagementKind.Field,
    int? MaxOnFieldTroops = null,
    bool? Bannermen = null,
    bool? MainStandard = null,
    bool? VassalLevyBanners = null,
    bool? KingsGuard = null,
    bool? KingsGuardFollowsKing = null,
    bool? BattleIntro = null,
    bool? BattleIntroGameMusic = null,
    int? LeviesInOneGroup = null,
    BattleAiChoice? BattleAi = null,
    bool? FallBackOnReinforcements = null,
    int? CavalryReturnLossPercent = null,
    bool RoyalWeapons = false,
    RoyalWeaponGate RoyalWeaponGate = default,
    RoyalWeaponThresholds? RoyalWeaponThresholds = null,
    int EquipmentYear = 867,
    bool JapaneseRoyalWeapons = false,
    int? KeepCaptureChance = null,
    BattlePerformanceOptions? Performance = null,
    int? FortLevel = null,
    string? CommanderSpeeches = null,
    int? CommanderSpeechMoralePercent = null,
    int? CommanderSpeechHealthPercent = null,
    int? CommanderSpeechPositiveMartial = null,
    bool? CommanderSpeechSergeants = null,
    bool? MedievalSpeeches = null,
    ProwessScaling? ProwessScaling = null,
    int? JoustAiTraining = null,
    int? LevyMenPerBanner = null,
    int? MenAtArmsMenPerBanner = null,
    bool? SecondaryBanners = null,
    double ArcherPriority = 1.0,
    double CavalryPriority = 1.0,
    int? LevyInfantryPercent = null,
    string? BowmenName = null,
    int? MountedChampions = null,
    int? MountedKingsGuard = null,
    BannerClothDetailChoice? BannerClothDetail = null,
    RequestSashimono? Sashimono = null,
    JalleDex.Core.Mapping.CultureFlavours? Flavours = null,
    bool WarElephants = false,
    int? RankDepth = null,
    bool? HoldRanksInTheFight = null,
    bool? Shogun2CommanderSpeeches = null,
    bool? Shogun2Advisor = null,
    RequestGarrisonExtra? GarrisonExtra = null,
    string? PeasantryName = null,
    bool SallyOut = false
);
