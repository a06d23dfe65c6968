using JalleDex.Core.Battlefield;

namespace JalleDex.Host;

// The battle settings that stand on the battlefield's own types: the stand-in commander and the royal weapons'
// thresholds, and the names of every setting on BATTLE SETTINGS.
internal sealed partial class HostSettings
{
    public CommanderTactics.StandInCommand StandInCommanderTactics { get; set; }
    public int RoyalWeaponEliteProwess { get; set; } = Core.Battlefield.RoyalWeaponThresholds.Default.EliteProwess;
    public int RoyalWeaponEliteCourt { get; set; } = Core.Battlefield.RoyalWeaponThresholds.Default.EliteCourt;

    internal RoyalWeaponThresholds RoyalWeaponThresholds() => new RoyalWeaponThresholds(RoyalWeaponEliteProwess, RoyalWeaponEliteCourt).Clamped();

    // The settings on BATTLE SETTINGS, by name: what the window's resets restore.
    internal static readonly string[] BattleSettingNames =
    [
        nameof(Engine), nameof(BattleAi), nameof(EngineCapacityEnabled), nameof(EngineAgentCapacity), nameof(EngineInputBridgeEnabled),
        nameof(CpuRelief), nameof(PlantAndBloodReduction), nameof(BattleSceneryProfile), nameof(LargeBattlePerformanceGraphics),
        nameof(SoundChannelLimit), nameof(ClearLooseHorses), nameof(ReducedDistantSoldierDetail), nameof(DistantAnimationInterval),
        nameof(QuickerDownedSettling), nameof(CorpseRetention), nameof(RecordFrameRate), nameof(BattleSizeRatio), nameof(MaxTroopsPerSide),
        nameof(SoldiersOnField), nameof(SiegeSoldiersOnField), nameof(LeviesInOneGroup), nameof(SiegeLeviesInOneGroup),
        nameof(MenAtArmsPriority), nameof(ArcherPriority), nameof(CavalryPriority), nameof(CommanderTacticsMultiplier),
        nameof(StandInCommanderTactics), nameof(TroopLevel), nameof(LevyInfantryPercent), nameof(LevyStrength),
        nameof(FallBackOnReinforcements), nameof(CavalryReturnLossPercent), nameof(RankDepth), nameof(HoldRanksInTheFight),
        nameof(RbmHoldRanks), nameof(ShokuhoFieldShare), nameof(ShokuhoSiegeShare), nameof(DefensiveSiegeEquipment), nameof(GarrisonAmount),
        nameof(ExtraGarrisonMen), nameof(SiegeLevyInfantryPercent), nameof(SallyOutIntoBattle), nameof(DefensiveSiegeSallyOut),
        nameof(SiegeKeepCaptureChance), nameof(ProwessStartingSkill), nameof(ProwessSkillFromProwess), nameof(ProwessHealthFromProwess),
        nameof(ProwessSkillCap), nameof(MountedChampions), nameof(HarmfulTournaments), nameof(JoustAiTraining), nameof(BoutRealWeapons),
        nameof(KingsGuard), nameof(KingsGuardFollowsKing), nameof(MountedKingsGuard), nameof(RoyalGuard), nameof(RoyalGuardBodyguard),
        nameof(ChampionsCanDie), nameof(PlayerCanDie), nameof(DeathInBattle), nameof(WoundBeforeDeath), nameof(ProwessLowersDeathChance),
        nameof(DecapitationFatal), nameof(DecapitationIsCertainDeath), nameof(ChampionDeathChance), nameof(ChampionWoundChance),
        nameof(ChampionMaimChance), nameof(EnemyChampionDeathChance), nameof(EnemyChampionWoundChance), nameof(EnemyChampionMaimChance),
        nameof(Bannermen), nameof(SecondaryBanners), nameof(KingdomBanners), nameof(VassalLevyBanners), nameof(VassalRealmLevyBanners),
        nameof(LevyMenPerBanner), nameof(MenAtArmsMenPerBanner), nameof(BannerClothDetail), nameof(Sashimono), nameof(BattleIntros),
        nameof(BattleIntroGameMusic), nameof(IntroMusic), nameof(CommanderSpeeches), nameof(M2kCommanderSpeeches), nameof(MedievalSpeeches),
        nameof(Shogun2CommanderSpeeches), nameof(Shogun2Advisor), nameof(Shogun2AdvisorVolumePercent), nameof(CommanderSpeechMoralePercent),
        nameof(CommanderSpeechHealthPercent), nameof(CommanderSpeechPositiveMartial), nameof(CommanderSpeechSergeants),
        nameof(CommanderSpeechSergeantCommand), nameof(RandomTimeOfDay), nameof(IncludeNight), nameof(AllowNightBattles),
        nameof(WeatherHarshness), nameof(RainFrequency), nameof(SeasonalGround), nameof(ShowCk3BattleDetails),
        nameof(ShowDestructiveBattleDetails), nameof(RoyalWeaponsEnabled), nameof(JapaneseRoyalWeaponsEnabled),
        nameof(RoyalWeaponEliteProwess), nameof(RoyalWeaponEliteCourt),
    ];
}
