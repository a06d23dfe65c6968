using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Host;

// Every setting the tray and the window read and write, kept as one plain JSON file in the data folder.
internal sealed partial class HostSettings
{
    internal const string FileName = "settings.json";

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    string? _path;

    // Where this copy is saved: the data folder's file unless it was loaded from another.
    [JsonIgnore]
    internal string FilePath => _path ??= Path.Combine(JalleDexPaths.DataRoot, FileName);

    // Where the games are.
    public string? Ck3InstallPath { get; set; }
    public string? BannerlordInstallPath { get; set; }
    public string? Shogun2Source { get; set; }
    public string? MedievalIISource { get; set; }
    public string? RoyalWeaponsSource { get; set; }

    // The app.
    public bool StartWithWindows { get; set; }
    public bool StartMinimised { get; set; }
    public bool DebugLog { get; set; }
    public bool IntroCameraDebug { get; set; }
    public bool OpeningMusic { get; set; } = true;
    public bool AlwaysShowButton { get; set; }
    public bool ConfirmBeforeStaging { get; set; }
    public bool ConfirmBeforeWriting { get; set; }
    public bool HoldBannerlordWhileInCk3 { get; set; }
    public bool OpenJalleDexBookOnStart { get; set; } = true;
    public bool SplitBattleSettingsOverTwoPages { get; set; }
    public bool PreWarmBannerlord { get; set; }
    public bool StagingBoost { get; set; }
    public bool BattleThreadgrinderEnabled { get; set; }
    public string Language { get; set; } = "auto";
    public double UiTextScale { get; set; } = 1.0;
    // Read under this name where the window sets UiTextScale: one value.
    [JsonIgnore]
    public double TextScale => UiTextScale;
    public int PollMilliseconds { get; set; } = 1000;
    public int BattlePollMilliseconds { get; set; } = 500;
    public int ResultWaitSeconds { get; set; } = 3600;
    public int ButtonSize { get; set; } = 64;
    public int ButtonReferenceHeight { get; set; } = OverlayPlacement.Ck3GuiReferenceHeight;
    public int DuelButtonOffsetBelowMiddle { get; set; } = OverlayPlacement.DuelButtonGuiBelowMiddle;
    public int DuelButtonOffsetFromCentre { get; set; }
    public int BoutButtonOffsetBelowMiddle { get; set; } = OverlayPlacement.BoutButtonGuiBelowMiddle;
    public int BoutButtonOffsetFromCentre { get; set; }

    // The window's place and what it showed last.
    public int WindowLeft { get; set; }
    public int WindowTop { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximised { get; set; }
    public string? LastWindowBackground { get; set; }
    public List<string>? WindowBackgroundsToCome { get; set; }
    public string? LastBookArtwork { get; set; }
    public List<string>? BookArtworksToCome { get; set; }
    public List<string> LastChapterBackgrounds { get; set; } = [];
    public List<string> LastShogunsChapterBackgrounds { get; set; } = [];
    public bool JalleDexSetupCompleted { get; set; }

    // Content packs.
    public bool ShogunsBladeEnabled { get; set; }
    public bool ShogunateEditionChosen { get; set; }
    public bool ShogunateEditionEnabled { get; set; }
    public bool CultureFlavourEnabled { get; set; }
    public bool LateCulturesEnabled { get; set; }
    public bool RoyalWeaponsEnabled { get; set; }
    public bool JapaneseRoyalWeaponsEnabled { get; set; }
    public bool DismembermentPlusEnabled { get; set; }
    public bool RtsCameraEnabled { get; set; }
    public bool RealisticBattleSounds { get; set; }

    // The battle engine and its large-battle performance.
    public BattleEngine Engine { get; set; }
    public BattleAiChoice BattleAi { get; set; }
    public bool EngineCapacityEnabled { get; set; }
    public int EngineAgentCapacity { get; set; } = 2040;
    public bool EngineInputBridgeEnabled { get; set; }
    public bool CpuRelief { get; set; }
    public bool PlantAndBloodReduction { get; set; }
    public bool BattleSceneryProfile { get; set; }
    public bool LargeBattlePerformanceGraphics { get; set; } = true;
    public int SoundChannelLimit { get; set; } = BattlePerformanceOptions.DefaultSoundChannels;
    public bool ClearLooseHorses { get; set; } = true;
    public bool ReducedDistantSoldierDetail { get; set; } = true;
    public int DistantAnimationInterval { get; set; } = 350;
    public bool QuickerDownedSettling { get; set; } = true;
    public CorpseRetentionMode CorpseRetention { get; set; } = CorpseRetentionMode.GameDefault;
    public bool RecordFrameRate { get; set; } = true;

    // The armies.
    public double BattleSizeRatio { get; set; } = 1.0;
    public int MaxTroopsPerSide { get; set; } = 1000;
    public int SoldiersOnField { get; set; } = 1000;
    public int SiegeSoldiersOnField { get; set; } = 1000;
    public int LeviesInOneGroup { get; set; } = LevyGroups.DefaultPerGroup;
    public int SiegeLeviesInOneGroup { get; set; } = LevyGroups.DefaultPerGroupSiege;
    public double MenAtArmsPriority { get; set; } = 1.0;
    public double ArcherPriority { get; set; } = 1.0;
    public double CavalryPriority { get; set; } = 1.0;
    public int CommanderTacticsMultiplier { get; set; } = 2;
    public TroopLevelSource TroopLevel { get; set; }
    public int LevyInfantryPercent { get; set; } = 50;
    public LevyStrength LevyStrength { get; set; }
    public bool FallBackOnReinforcements { get; set; } = true;
    public int CavalryReturnLossPercent { get; set; }
    public int RankDepth { get; set; } = Core.Battlefield.RankDepth.Default;
    public bool HoldRanksInTheFight { get; set; } = true;
    public bool RbmHoldRanks { get; set; }
    public int? ShokuhoFieldShare { get; set; }
    public int? ShokuhoSiegeShare { get; set; }

    // Sieges.
    public DefensiveEquipmentStrength DefensiveSiegeEquipment { get; set; }
    public int GarrisonAmount { get; set; } = 1;
    public ExtraGarrisonMen ExtraGarrisonMen { get; set; }
    public int SiegeLevyInfantryPercent { get; set; } = 50;
    public bool SallyOutIntoBattle { get; set; } = true;
    public bool DefensiveSiegeSallyOut { get; set; } = true;
    public int SiegeKeepCaptureChance { get; set; } = 50;

    // Champions, the guard and prowess.
    public int ProwessStartingSkill { get; set; } = ProwessScaling.Default.StartingSkill;
    public int ProwessSkillFromProwess { get; set; } = ProwessScaling.Default.SkillFromProwess;
    public int ProwessHealthFromProwess { get; set; } = ProwessScaling.Default.HealthFromProwess;
    public int ProwessSkillCap { get; set; } = ProwessScaling.Default.SkillCap;
    [JsonIgnore]
    public ProwessScaling ProwessScaling => new ProwessScaling(ProwessStartingSkill, ProwessSkillFromProwess, ProwessHealthFromProwess, ProwessSkillCap).Clamped();
    public int MountedChampions { get; set; } = 1;
    public bool HarmfulTournaments { get; set; }
    public int JoustAiTraining { get; set; } = 50;
    public bool BoutRealWeapons { get; set; }
    public bool KingsGuard { get; set; } = true;
    public bool KingsGuardFollowsKing { get; set; } = true;
    public int MountedKingsGuard { get; set; } = 1;
    public bool RoyalGuard { get; set; }
    public bool RoyalGuardBodyguard { get; set; }
    public bool ChampionsCanDie { get; set; } = true;
    public bool PlayerCanDie { get; set; } = true;
    public bool DeathInBattle { get; set; } = true;
    public bool WoundBeforeDeath { get; set; } = true;
    public bool ProwessLowersDeathChance { get; set; } = true;
    public bool DecapitationFatal { get; set; } = true;
    public bool DecapitationIsCertainDeath { get; set; } = true;
    public double ChampionDeathChance { get; set; } = 0.05;
    public double ChampionWoundChance { get; set; } = 0.2;
    public double ChampionMaimChance { get; set; } = 0.1;
    public double? EnemyChampionDeathChance { get; set; }
    public double? EnemyChampionWoundChance { get; set; }
    public double? EnemyChampionMaimChance { get; set; }

    // Banners.
    public bool Bannermen { get; set; } = true;
    public bool SecondaryBanners { get; set; } = true;
    public bool KingdomBanners { get; set; } = true;
    public bool VassalLevyBanners { get; set; } = true;
    public bool VassalRealmLevyBanners { get; set; }
    public int LevyMenPerBanner { get; set; } = 100;
    public int MenAtArmsMenPerBanner { get; set; } = 50;
    public BannerClothDetailChoice BannerClothDetail { get; set; }
    public int Sashimono { get; set; } = 50;

    // Intros, speeches and music.
    public bool BattleIntros { get; set; } = true;
    public bool BattleIntroGameMusic { get; set; } = true;
    public bool IntroMusic { get; set; } = true;
    public string CommanderSpeeches { get; set; } = "on";
    public bool M2kCommanderSpeeches { get; set; }
    public bool MedievalSpeeches { get; set; }
    public bool Shogun2CommanderSpeeches { get; set; }
    public bool Shogun2Advisor { get; set; }
    public int Shogun2AdvisorVolumePercent { get; set; } = 100;
    public int CommanderSpeechMoralePercent { get; set; } = 50;
    public int CommanderSpeechHealthPercent { get; set; } = 50;
    public int CommanderSpeechPositiveMartial { get; set; } = 8;
    public bool CommanderSpeechSergeants { get; set; } = true;
    public bool CommanderSpeechSergeantCommand { get; set; } = true;

    // Time and weather.
    public bool RandomTimeOfDay { get; set; }
    public bool IncludeNight { get; set; }
    public bool AllowNightBattles { get; set; }
    public int WeatherHarshness { get; set; } = 100;
    public int RainFrequency { get; set; } = 15;
    public bool SeasonalGround { get; set; }

    // What the battle pages show.
    public bool ShowCk3BattleDetails { get; set; } = true;
    public bool ShowDestructiveBattleDetails { get; set; }

    // The app's own options, by name: what the window's full reset restores with the battle settings.
    internal static readonly string[] AppOptionNames =
    [
        nameof(StartWithWindows), nameof(StartMinimised), nameof(DebugLog), nameof(IntroCameraDebug), nameof(OpeningMusic),
        nameof(AlwaysShowButton), nameof(ConfirmBeforeStaging), nameof(ConfirmBeforeWriting), nameof(HoldBannerlordWhileInCk3),
        nameof(OpenJalleDexBookOnStart), nameof(SplitBattleSettingsOverTwoPages), nameof(Language), nameof(UiTextScale),
    ];

    internal static HostSettings NewInstall() => new();

    // The saved settings, or a new install's when there are none or they cannot be read.
    internal static HostSettings Load(string? path = null)
    {
        path ??= Path.Combine(JalleDexPaths.DataRoot, FileName);
        HostSettings? settings = null;
        try
        {
            if (File.Exists(path))
            {
                settings = JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), Json);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            HostLog.Debug($"The settings at {path} could not be read ({ex.Message}); a new install's are used.");
        }
        settings ??= NewInstall();
        settings._path = path;
        return settings;
    }

    internal void Save()
    {
        if (!TrySave(out string? why))
        {
            HostLog.Debug("The settings could not be saved: " + why);
        }
    }

    internal bool TrySave() => TrySave(out _);

    bool TrySave(out string? why)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string fresh = FilePath + ".new";
            File.WriteAllText(fresh, JsonSerializer.Serialize(this, Json));
            if (File.Exists(FilePath)) File.Replace(fresh, FilePath, null);
            else File.Move(fresh, FilePath);
            why = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            why = ex.Message;
            return false;
        }
    }

    // The named settings back to a new install's, the file as it was kept beside it; on a failure nothing changes.
    internal bool TryRestoreToNewInstall(IReadOnlyCollection<string> names, out string? kept, out string? whyNot)
    {
        kept = null;
        var fresh = NewInstall();
        var properties = names.Select(name => typeof(HostSettings).GetProperty(name, BindingFlags.Public | BindingFlags.Instance))
            .Where(property => property is { CanWrite: true }).ToArray();
        var before = properties.Select(property => property!.GetValue(this)).ToArray();
        try
        {
            if (File.Exists(FilePath))
            {
                kept = FilePath + ".before-reset";
                File.Copy(FilePath, kept, overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            whyNot = ex.Message;
            return false;
        }
        foreach (var property in properties) property!.SetValue(this, property.GetValue(fresh));
        if (TrySave(out whyNot)) return true;
        for (int i = 0; i < properties.Length; i++) properties[i]!.SetValue(this, before[i]);
        return false;
    }

    // The language the game's text is in: the chosen one, or the one CK3 shows when the choice is "auto".
    internal string LanguageFor(string? exposed) =>
        Language != "auto" ? Language : string.IsNullOrEmpty(exposed) ? "english" : exposed!;


    internal TimeAndWeather TimeAndWeatherAt(BattleHourTurn hour) =>
        new(hour.Hour, hour.Why, WeatherHarshness, RainFrequency, SeasonalGround, RandomTimeOfDay);

    internal ChampionFateSettings FateForBattle() => new()
    {
        DeathChance = ChampionDeathChance,
        WoundChance = ChampionWoundChance,
        MaimChance = ChampionMaimChance,
        EnemyDeathChance = EnemyChampionDeathChance,
        EnemyWoundChance = EnemyChampionWoundChance,
        EnemyMaimChance = EnemyChampionMaimChance,
        ProwessProtects = ProwessLowersDeathChance,
        ChampionsCanDie = ChampionsCanDie,
    };

    // The large-battle measures as one value, stored as the single settings the window shows.
    [JsonIgnore]
    public BattlePerformanceOptions BattlePerformance
    {
        get => new()
        {
            GraphicsProfile = LargeBattlePerformanceGraphics,
            SoundChannels = SoundChannelLimit,
            LooseHorseCleanup = ClearLooseHorses,
            DistantUnitRelief = ReducedDistantSoldierDetail,
            DistantAnimationIntervalMilliseconds = DistantAnimationInterval,
            SettleRagdolls = QuickerDownedSettling,
            CorpsePolicy = CorpseRetention,
            MeasurePerformance = RecordFrameRate,
        };
        set
        {
            LargeBattlePerformanceGraphics = value.GraphicsProfile;
            SoundChannelLimit = value.SoundChannels;
            ClearLooseHorses = value.LooseHorseCleanup;
            ReducedDistantSoldierDetail = value.DistantUnitRelief;
            DistantAnimationInterval = value.DistantAnimationIntervalMilliseconds;
            QuickerDownedSettling = value.SettleRagdolls;
            CorpseRetention = value.CorpsePolicy;
            RecordFrameRate = value.MeasurePerformance;
        }
    }

    internal BattlePerformanceOptions PerformanceForBattle() => BattlePerformance;

    internal BattlePerformanceOptions PerformanceToSend() => BattlePerformanceOptions.ForBattle(PerformanceForBattle(), EngineCapacityEnabled);

    internal void TickLargeBattlePerformance() => BattlePerformance = BattlePerformance with
    {
        GraphicsProfile = true, LooseHorseCleanup = true, DistantUnitRelief = true, SettleRagdolls = true,
    };

    // CPU relief is the experimental part of the engine's capacity: while it is on the ticks stay.
    internal void UntickLargeBattlePerformanceUnlessExperimental()
    {
        if (CpuRelief) return;
        BattlePerformance = BattlePerformance with
        {
            GraphicsProfile = false, LooseHorseCleanup = false, DistantUnitRelief = false, SettleRagdolls = false,
        };
    }

    // The soldiers on the field at once stay within what the engine's box holds.
    internal void NumbersFollowTheBox()
    {
        int box = EngineCapacityEnabled ? EngineAgentCapacity : 2040;
        SoldiersOnField = Math.Min(SoldiersOnField, box);
        SiegeSoldiersOnField = Math.Min(SiegeSoldiersOnField, box);
    }

    // The add-on modules these settings switch on; the Shogunate Edition also needs Shogunate in CK3 and its build.
    internal IReadOnlyList<string> AddOnsSwitchedOnWith(Func<bool> shogunateInCk3, Func<bool> shogunateEditionBuilt)
    {
        var on = new List<string>();
        if (ShogunsBladeEnabled)
        {
            on.Add(BannerlordModuleFolder.ShogunsBlade);
            if (ShogunateEditionChosen && ShogunateEditionEnabled && shogunateInCk3() && shogunateEditionBuilt())
                on.Add(BannerlordModuleFolder.ShogunateEdition);
        }
        if (RoyalWeaponsEnabled) on.Add(BannerlordModuleFolder.KingsArms);
        if (LateCulturesEnabled) on.Add(BannerlordModuleFolder.LateCultures);
        return on;
    }
}

// The battle engine the window moves to CK3's when RBM is chosen.
internal enum BattleEngine { JalleDex, Ck3 }
