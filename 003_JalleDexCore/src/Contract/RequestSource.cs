using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Contract;

/// <summary>
///  The battle request file the launcher writes and the Host consumes.
/// </summary>
/// <remarks>
///  Every optional flag and cap is nullable: a key missing from the request
///  is <c>null</c> and means "built-in default, do not touch".
///  Optional object groups are <c>null</c> when every key in the group is absent.
/// </remarks>
public sealed record RequestSource(
    string DumpSchema,
    string Ck3LogPath,
    double Scale,
    int MaxTotalTroops,
    int? Ck3Pid = null,
    long? Ck3StartedUtcTicks = null,
    int? HostPid = null,
    long? HostStartedUtcTicks = null,
    string HostLeaseId = null,
    int? CommanderTacticsMultiplier = null,
    int? StandInCommanderTactics = null,
    int? TroopLevelBonus = null,
    bool ArmouredLevies = false,
    ChampionFateSettings ChampionFate = null,
    int? MaxOnFieldTroops = null,
    bool? Bannermen = null,
    bool? MainStandard = null,
    bool? VassalLevyBanners = null,
    bool? KingsGuard = null,
    bool? BattleIntro = null,
    bool? BattleIntroGameMusic = null,
    int? LeviesInOneGroup = null,
    string BattleAi = null,
    bool? FallBackOnReinforcements = null,
    int? CavalryReturnLossPercent = null,
    int? KeepCaptureChance = null,
    BattlePerformanceOptions Performance = null,
    string CommanderSpeeches = null,
    int? CommanderSpeechMoralePercent = null,
    int? CommanderSpeechHealthPercent = null,
    int? CommanderSpeechPositiveMartial = null,
    bool? CommanderSpeechSergeants = null,
    bool? MedievalSpeeches = null,
    ProwessScaling ProwessScaling = null,
    int? JoustAiTraining = null,
    int? LevyMenPerBanner = null,
    int? MenAtArmsMenPerBanner = null,
    bool? SecondaryBanners = null,
    int? MountedChampions = null,
    string BannerClothDetail = null,
    RequestSashimono Sashimono = null,
    int? RankDepth = null,
    bool? HoldRanksInTheFight = null,
    bool? Shogun2CommanderSpeeches = null,
    bool? Shogun2Advisor = null,
    bool? SallyOut = null,
    bool? Standard = null);
