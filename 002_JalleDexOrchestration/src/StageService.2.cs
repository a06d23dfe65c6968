/*
 * Turns what is live in the running game into a staged battle, for a field battle, a siege or a
 * duel. Each entry point first re-reads the game through session.Reader and returns
 * StageOutcome.Refused with a reason when the target cannot be found or read. Otherwise it hands
 * everything to StageLive with an EngagementKind that matches the case. For a siege,
 * ReadSiegeToStage supplies the walls battle and the player's side, and SalliesOut decides whether
 * the siege is fought as a field battle instead. A duel also takes in a terrain ledger and hands
 * back an updated one, so the ground chosen for one duel carries into the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Scaling;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

public static partial class StageService
{
    /// <summary>
    /// Stages the field battle that belongs to the player. The battle comes either from the reading
    /// shown on screen, when onScreen is given, or from the battles read as the player's. Every
    /// option is passed on to StageLive unchanged, with the engagement fixed to Field.
    /// </summary>
    public static StageOutcome Stage(Ck3Session session,Ck3DataTables tables,int playerSideIndex,
        bool force = false,bool write = true,string? requestPath = null,string? hostLeaseId = null,
        string? bannerlordInstallRoot = null,CompressionCurve? curve = null,
        double menAtArmsPriority = 1.0,int commanderTacticsMultiplier = 2,
        CommanderTactics.StandInCommand standInCommander = CommanderTactics.StandInCommand.Default,TroopLevelSource troopLevel = TroopLevelSource.Default,
        LevyStrength levyStrength = LevyStrength.Default,ChampionFateSettings? championFate = null,int? onFieldTroops = null,
        IReadOnlyList<string>? addOns = null,bool? bannermen = null,bool? mainStandard = null,bool? vassalLevyBanners = null,bool dumpCombat = true,
        bool? kingsGuard = null,bool? kingsGuardFollowsKing = null,bool? battleIntro = null,DisplayedBattleReading? onScreen = null,
        int? wanted = null,bool? battleIntroGameMusic = null,string? commanderSpeeches = null,int? leviesInOneGroup = null,
        BattleAiChoice? battleAi = null,
        bool? fallBackOnReinforcements = null,int? cavalryReturnLossPercent = null,int? rankDepth = null,bool? holdRanksInTheFight = null,bool royalWeaponsEnabled = false,
        RoyalWeaponGate royalWeaponGate = RoyalWeaponGate.Off,RoyalWeaponThresholds? royalWeaponThresholds = null,bool japaneseRoyalWeaponsEnabled = false,
        BattlePerformanceOptions? performance = null,
        int? commanderSpeechMoralePercent = null,int? commanderSpeechHealthPercent = null,
        int? commanderSpeechPositiveMartial = null,bool? commanderSpeechSergeants = null,bool? medievalSpeeches = null,ProwessScaling? prowessScaling = null,int? mountedChampions = null,int? mountedKingsGuard = null,
        TimeAndWeather? timeAndWeather = null,double archerPriority = 1.0,double cavalryPriority = 1.0,string? language = null,string? bannerlordLanguage = null,
        BannerClothDetailChoice? bannerClothDetail = null,Ck3CombatNameReading? battleName = null,bool shogunateEdition = false,int? regionalShare = null,int? sashimono = null,
        int? levyMenPerBanner = null,int? menAtArmsMenPerBanner = null,bool? secondaryBanners = null,int? levyInfantryPercent = null,
        bool? shogun2CommanderSpeeches = null,bool? shogun2Advisor = null,IReadOnlyDictionary<string,IReadOnlyCollection<string>>? sittingOut = null)
    {
        if(session==null) throw new ArgumentNullException(nameof(session));
        if(tables==null) throw new ArgumentNullException(nameof(tables));
        // Stage, ReadSiegeToStage and StageDuel each call this before their first read of the
        // game.
        session.Reader.ForgetPeople();

        // The player may be null here, and playerWhy then carries the reason. Both branches below
        // still run with a null player, and the refusal below uses playerWhy.
        LivePlayer? me=session.Reader.ReadPlayer(out string? playerWhy);
        PlayerBattle attributed;
        // This stays null on the on-screen branch, so the "live but none is mine" refusal can only
        // come from the branch that reads the player's battles.
        PlayerBattles? mine=null;
        // The wanted value only matters on the on-screen branch; the other branch lets
        // Ck3PlayerSide.Find pick from the battles read as the player's.
        if (onScreen is not null) attributed=OnThePanel(session,onScreen,me,wanted);
        else { mine=session.ReadMyBattles(me); attributed=Ck3PlayerSide.Find(mine.Mine,me); }
        if(!attributed.Found)
        {
            // With no player read, the player reason is preferred and attributed.Why is only the
            // fallback.
            if (me is null) return StageOutcome.Refused(playerWhy??attributed.Why);
            // This names the case where battles exist but none is the player's. For example,
            // Live=3 with Mine empty gives "3 battle(s) are live and none of them is Name's.". Any
            // other miss falls back to attributed.Why.
            return StageOutcome.Refused(mine!=null && mine.Mine.Count==0 && mine.Live>0
                ? $"{mine.Live} battle(s) are live and none of them is {me.Name}'s."
                : attributed.Why);
        }
        // Battle is dereferenced with "!" because Found was checked above.
        return StageLive(session,tables,attributed.Battle!,playerSideIndex,force,write,requestPath,hostLeaseId,
            bannerlordInstallRoot,curve,menAtArmsPriority,commanderTacticsMultiplier,standInCommander,troopLevel,levyStrength,
            championFate,onFieldTroops:onFieldTroops,addOns:addOns,bannermen:bannermen,mainStandard:mainStandard,
            vassalLevyBanners:vassalLevyBanners,dumpCombat:dumpCombat,kingsGuard:kingsGuard,engagement:EngagementKind.Field,battleIntro:battleIntro,
            battleIntroGameMusic:battleIntroGameMusic,commanderSpeeches:commanderSpeeches,leviesInOneGroup:leviesInOneGroup,
            battleAi:battleAi,
            kingsGuardFollowsKing:kingsGuardFollowsKing,
            fallBackOnReinforcements:fallBackOnReinforcements,cavalryReturnLossPercent:cavalryReturnLossPercent,
            rankDepth:rankDepth,holdRanksInTheFight:holdRanksInTheFight,royalWeaponsEnabled:royalWeaponsEnabled,
            royalWeaponGate:royalWeaponGate,royalWeaponThresholds:royalWeaponThresholds,japaneseRoyalWeaponsEnabled:japaneseRoyalWeaponsEnabled,
            performance:performance,commanderSpeechMoralePercent:commanderSpeechMoralePercent,
            commanderSpeechHealthPercent:commanderSpeechHealthPercent,commanderSpeechPositiveMartial:commanderSpeechPositiveMartial,
            commanderSpeechSergeants:commanderSpeechSergeants,medievalSpeeches:medievalSpeeches,prowessScaling:prowessScaling,
            mountedChampions:mountedChampions,mountedKingsGuard:mountedKingsGuard,
            timeAndWeather:timeAndWeather,archerPriority:archerPriority,cavalryPriority:cavalryPriority,language:language,
            bannerlordLanguage:bannerlordLanguage,bannerClothDetail:bannerClothDetail,battleName:battleName,shogunateEdition:shogunateEdition,
            regionalShare:regionalShare,sashimono:sashimono,levyMenPerBanner:levyMenPerBanner,
            menAtArmsMenPerBanner:menAtArmsMenPerBanner,secondaryBanners:secondaryBanners,levyInfantryPercent:levyInfantryPercent,
            shogun2CommanderSpeeches:shogun2CommanderSpeeches,shogun2Advisor:shogun2Advisor,sittingOut:sittingOut);
    }

    /// <summary>
    /// Stages a siege the caller picked, re-reading it from the game first. When the player sallies
    /// out, the fight becomes a field battle. In that case the on-field troops, levy grouping,
    /// regional share and levy infantry percent come from the sally settings instead of the
    /// separate arguments.
    /// </summary>
    public static StageOutcome StageSiege(Ck3Session session,Ck3DataTables tables,LiveSiege siege,int? onScreen,
        bool force = false,bool write = true,string? requestPath = null,string? hostLeaseId = null,
        string? bannerlordInstallRoot = null,CompressionCurve? curve = null,
        double menAtArmsPriority = 1.0,int commanderTacticsMultiplier = 2,
        CommanderTactics.StandInCommand standInCommander = CommanderTactics.StandInCommand.Default,TroopLevelSource troopLevel = TroopLevelSource.Default,
        LevyStrength levyStrength = LevyStrength.Default,ChampionFateSettings? championFate = null,int? onFieldTroops = null,
        IReadOnlyList<string>? addOns = null,bool? bannermen = null,bool? mainStandard = null,bool? vassalLevyBanners = null,bool dumpCombat = true,
        bool? kingsGuard = null,bool? kingsGuardFollowsKing = null,bool? battleIntro = null,bool? battleIntroGameMusic = null,
        string? commanderSpeeches = null,int? leviesInOneGroup = null,IReadOnlyCollection<string>? loadedModules = null,BattleAiChoice? battleAi = null,
        bool royalWeaponsEnabled = false,
        RoyalWeaponGate royalWeaponGate = RoyalWeaponGate.Off,RoyalWeaponThresholds? royalWeaponThresholds = null,bool japaneseRoyalWeaponsEnabled = false,int? keepCaptureChance = null,
        BattlePerformanceOptions? performance = null,
        int? commanderSpeechMoralePercent = null,int? commanderSpeechHealthPercent = null,
        int? commanderSpeechPositiveMartial = null,bool? commanderSpeechSergeants = null,bool? medievalSpeeches = null,ProwessScaling? prowessScaling = null,int? mountedChampions = null,int? mountedKingsGuard = null,
        TimeAndWeather? timeAndWeather = null,double archerPriority = 1.0,double cavalryPriority = 1.0,string? language = null,string? bannerlordLanguage = null,
        BannerClothDetailChoice? bannerClothDetail = null,DefensiveEquipmentStrength? defensiveSiegeEquipment = null,bool shogunateEdition = false,int? regionalShare = null,
        int? sashimono = null,
        int? levyMenPerBanner = null,int? menAtArmsMenPerBanner = null,bool? secondaryBanners = null,
        bool? shogun2CommanderSpeeches = null,bool? shogun2Advisor = null,int? levyInfantryPercent = null,
        int? garrisonAmount = null,ExtraGarrisonMen extraGarrisonMen = ExtraGarrisonMen.Off,
        SallyOutSettings? sallyOut = null,
        IReadOnlyDictionary<string,IReadOnlyCollection<string>>? sittingOut = null)
    {
        if(session==null) throw new ArgumentNullException(nameof(session));
        if(siege==null) throw new ArgumentNullException(nameof(siege));
        // The siege is re-read here, so a siege that has ended or changed since the caller's
        // snapshot is refused and not staged from stale data.
        SiegeToStage? to=ReadSiegeToStage(session,siege,onScreen,out string? why);
        // The refusal reason is non-null whenever the result is null, which is what the "!" relies
        // on.
        if(to==null) return StageOutcome.Refused(why!);
        // A sally is fought as a field battle under the sally's own settings.
        SallyOutSettings? sallyOut2=SalliesOut(sallyOut,to.PlayerSideIndex)?sallyOut:null;
        // The side comes from the fresh read, not the caller. Without a sally, the four rank and
        // reinforcement settings go through as null and sallyOut is false.
        return StageLive(session,tables,to.Walls,to.PlayerSideIndex,force,write,requestPath,hostLeaseId,
            bannerlordInstallRoot,curve,menAtArmsPriority,commanderTacticsMultiplier,standInCommander,troopLevel,levyStrength,
            championFate,to.Siege,sallyOut2==null?onFieldTroops:sallyOut2.OnFieldTroops,addOns:addOns,bannermen:bannermen,mainStandard:mainStandard,
            vassalLevyBanners:vassalLevyBanners,dumpCombat:dumpCombat,kingsGuard:kingsGuard,battleIntro:battleIntro,
            battleIntroGameMusic:battleIntroGameMusic,commanderSpeeches:commanderSpeeches,leviesInOneGroup:sallyOut2==null?leviesInOneGroup:sallyOut2.LeviesInOneGroup,
            loadedModules:loadedModules,battleAi:battleAi,kingsGuardFollowsKing:kingsGuardFollowsKing,
            engagement:sallyOut2==null?EngagementKind.Siege:EngagementKind.Field,
            royalWeaponsEnabled:royalWeaponsEnabled,royalWeaponGate:royalWeaponGate,
            royalWeaponThresholds:royalWeaponThresholds,japaneseRoyalWeaponsEnabled:japaneseRoyalWeaponsEnabled,
            keepCaptureChance:keepCaptureChance,defensiveSiegeEquipment:defensiveSiegeEquipment,
            performance:performance,
            fallBackOnReinforcements:sallyOut2?.FallBackOnReinforcements,cavalryReturnLossPercent:sallyOut2?.CavalryReturnLossPercent,
            rankDepth:sallyOut2?.RankDepth,holdRanksInTheFight:sallyOut2?.HoldRanksInTheFight,
            commanderSpeechMoralePercent:commanderSpeechMoralePercent,commanderSpeechHealthPercent:commanderSpeechHealthPercent,
            commanderSpeechPositiveMartial:commanderSpeechPositiveMartial,commanderSpeechSergeants:commanderSpeechSergeants,
            medievalSpeeches:medievalSpeeches,prowessScaling:prowessScaling,mountedChampions:mountedChampions,mountedKingsGuard:mountedKingsGuard,
            timeAndWeather:timeAndWeather,archerPriority:archerPriority,cavalryPriority:cavalryPriority,language:language,
            bannerlordLanguage:bannerlordLanguage,bannerClothDetail:bannerClothDetail,shogunateEdition:shogunateEdition,regionalShare:sallyOut2==null?regionalShare:sallyOut2.RegionalShare,
            sashimono:sashimono,levyMenPerBanner:levyMenPerBanner,menAtArmsMenPerBanner:menAtArmsMenPerBanner,
            secondaryBanners:secondaryBanners,levyInfantryPercent:sallyOut2==null?levyInfantryPercent:sallyOut2.LevyInfantryPercent,
            shogun2CommanderSpeeches:shogun2CommanderSpeeches,shogun2Advisor:shogun2Advisor,garrisonAmount:garrisonAmount,
            extraGarrisonMen:extraGarrisonMen,sallyOut:sallyOut2!=null,sittingOut:sittingOut);
    }

    /// <summary>
    /// Reads the siege again from the running game, checks that it can be staged and picks the player's side.
    /// Returns null with a refusal when the siege or its battle cannot be read.
    /// </summary>
    public static SiegeToStage? ReadSiegeToStage(Ck3Session session,LiveSiege siege,int? onScreen,out string? refusal)
    {
        // Reads the siege again, checks it and picks the side, as the summary says. On refusal the
        // out value carries the reason and the method returns null.
        if(session==null) throw new ArgumentNullException(nameof(session));
        if(siege==null) throw new ArgumentNullException(nameof(siege));
        session.Reader.ForgetPeople();
        LivePlayer? me=session.Reader.ReadPlayer(out string? playerWhy);
        // The siege is matched by Handle only. If it is no longer live, current is null and the
        // check below reports that.
        LiveSiege? current=session.Reader.ReadSieges().FirstOrDefault(s=>s.Handle==siege.Handle);
        // The defender is only read when the siege was found, so the check below sees null for
        // both when the siege is gone.
        LiveSiegeDefender? defender=current==null?null:session.Reader.SiegeDefender(current);
        // All refusal logic for the siege lives in WhyNotTheSiegeToStage. A null result means
        // staging can go on, and the lines below rely on current being non-null.
        string? wby=WhyNotTheSiegeToStage(siege.Handle,current,defender,me,onScreen);
        // When the player could not be read and a reason exists, that reason is appended in
        // brackets so the refusal shows both causes.
        if(wby!=null) { refusal=me==null && playerWhy!=null ? wby+" ("+playerWhy+")" : wby; return null; }
        // SideIndex is unwrapped without a check. That depends on the siege having passed the
        // check above.
        int side=Ck3PlayerSide.PickSiege(current,defender,me).SideIndex!.Value;
        // The player is passed to SiegeAsBattle only when the picked side index is 1. Side 0 gets
        // null.
        LiveBattle? walls=session.Reader.SiegeAsBattle(current!,side==1?me:null);
        // The message depends on whether a besieger was read. With no besieger it names the
        // besieging army, otherwise it names the garrison.
        if(walls==null) { refusal=current!.Besieger==null
            ? $"the army besieging province {current.Province} could not be read."
            : $"the garrison of province {current.Province} could not be read."; return null; }
        refusal=null;
        return new SiegeToStage(current!,walls,side);
    }

    /// <summary>
    /// Whether a sally happens depends only on two things, whether sally settings were given at all
    /// and whether the player holds side index 1. SiegeSally makes the decision.
    /// </summary>
    public static bool SalliesOut(SallyOutSettings? sallyOut,int playerSideIndex)
        => SiegeSally.SalliesOut(sallyOut!=null,playerSideIndex==1);

    /// <summary>
    /// Stages the duel that is live in the running game: reads it again, picks the ground and stages it as a battle.
    /// </summary>
    public static StageOutcome StageDuel(Ck3Session session,Ck3DataTables tables,DuelSnapshot wanted,
        DuelTerrainLedger ledger,out DuelTerrainLedger nextLedger,
        bool write = true,string? requestPath = null,string? hostLeaseId = null,
        string? bannerlordInstallRoot = null,IReadOnlyList<string>? addOns = null,bool? battleIntro = null,
        bool? battleIntroGameMusic = null,string? commanderSpeeches = null,bool royalWeaponsEnabled = false,
        RoyalWeaponGate royalWeaponGate = RoyalWeaponGate.Off,RoyalWeaponThresholds? royalWeaponThresholds = null,
        bool japaneseRoyalWeaponsEnabled = false,
        IReadOnlyCollection<string>? loadedModules = null,ProwessScaling? prowessScaling = null,
        TimeAndWeather? timeAndWeather = null,string? language = null,string? bannerlordLanguage = null,
        bool shogunateEdition = false,int? regionalShare = null,
        IReadOnlyDictionary<string,IReadOnlyCollection<string>>? sittingOut = null)
    {
        // Stages the live duel, as the summary says. The ledger goes in and comes back out, and it
        // only advances when staging succeeds.
        if(session==null) throw new ArgumentNullException(nameof(session));
        if(tables==null) throw new ArgumentNullException(nameof(tables));
        if(wanted==null) throw new ArgumentNullException(nameof(wanted));
        if(ledger==null) throw new ArgumentNullException(nameof(ledger));
        // nextLedger starts as the incoming ledger, so every refusal below returns the ledger
        // unchanged.
        nextLedger=ledger;
        session.Reader.ForgetPeople();
        Ck3DuelReading reading=session.Reader.ReadDuel();
        // The duel read from the game is compared with the wanted snapshot. Any mismatch or
        // missing duel refuses before capitals or ground are read.
        string? mby=WhyNotTheDuelToStage(wanted,reading);
        if(mby!=null) return StageOutcome.Refused(mby);
        DuelSnapshot live=reading.Duel!;
        // Either capital may be null. The reasons aby and dby are kept and shown later in the
        // GROUND issue line.
        int? attackerCapital=session.Reader.CapitalProvinceOf(live.Attacker.Handle,out string? aby);
        int? defenderCapital=session.Reader.CapitalProvinceOf(live.Defender.Handle,out string? dby);
        // The key combines both duellists' handles and the duel instance, so the ledger can tell
        // one duel from another. The pick carries both the province to fight in and the ledger
        // that results from that choice.
        DuelGroundPick pick=DuelTerrain.Choose(DuelTerrain.KeyOf(live.Attacker.Handle,live.Defender.Handle,live.InstanceId),
            attackerCapital,defenderCapital,ledger,live.Province);
        // The duel is turned into a battle on the picked province, not necessarily the duel's own
        // province.
        LiveBattle? staging=session.Reader.DuelAsBattle(live,pick.Province,out string? cby);
        if(staging==null) return StageOutcome.Refused(cby+". Nothing was staged.");
        // The same key is built again and passed to the encounter choice.
        string duelKey=DuelTerrain.KeyOf(live.Attacker.Handle,live.Defender.Handle,live.InstanceId);
        // When bannerlordInstallRoot is blank, BannerlordRoot() supplies the install root. The
        // campaign year is read from the staged battle and may be null.
        EncounterChoice encounter=AddOnEncounters.Choose("duel",string.IsNullOrWhiteSpace(bannerlordInstallRoot)?BannerlordRoot():bannerlordInstallRoot,
            addOns,loadedModules,pick.Province,session.Reader.CampaignYear(staging)?.Year,tables.Regions,tables.Titles,ProvinceFeaturesOf(tables,pick.Province),duelKey);
        // The recipient's side is 0 when the recipient is the attacker and 1 otherwise. Force and
        // combat dumping are both off for duels, and the encounter scene request comes from the
        // choice above.
        StageOutcome outcome=StageLive(session,tables,staging,live.Recipient==live.Attacker.Handle ? 0 : 1,
            force:false,write,requestPath,hostLeaseId,bannerlordInstallRoot,addOns:addOns,dumpCombat:false,
            battleIntro:battleIntro,battleIntroGameMusic:battleIntroGameMusic,
            commanderSpeeches:commanderSpeeches,royalWeaponsEnabled:royalWeaponsEnabled,
            royalWeaponGate:royalWeaponGate,
            royalWeaponThresholds:royalWeaponThresholds,
            japaneseRoyalWeaponsEnabled:japaneseRoyalWeaponsEnabled,encounterScene:AddOnEncounters.Request(encounter),
            prowessScaling:prowessScaling,bannerlordLanguage:bannerlordLanguage,shogunateEdition:shogunateEdition,
            regionalShare:regionalShare,timeAndWeather:timeAndWeather,language:language,
            engagement:EngagementKind.Duel,duelTerms:DuelTermsOf(live),sittingOut:sittingOut);
        // A refused or unstaged outcome returns as is, and nextLedger keeps its initial value.
        if(!outcome.Staged) return outcome;
        // The ledger advances only once the duel is actually staged.
        nextLedger=pick.Ledger;
        var issues=outcome.Issues.ToList();
        // The ground line is inserted at index 0 and the allegiance line at index 1, so these two
        // lead the issue list ahead of StageLive's own issues.
        issues.Insert(0,new Issue(IssueSeverity.Info,0,$"GROUND: {pick.Why}. ({aby}; {dby}.) {encounter.Why}"));
        issues.Insert(1,new Issue(IssueSeverity.Info,0,AllegianceLine(staging)));
        // The outcome is copied with the new issue list and every other field left as it was.
        return outcome with { Issues=issues };
    }

    /// <summary>The line that says, side by side, whom each side of the battle fights for.</summary>
    public static string AllegianceLine(LiveBattle? live)
        => "ALLEGIANCE: "+string.Join("; ",(live?.Sides ?? Array.Empty<LiveSide>())
            .Select(side=> side.Allegiance??$"side {side.Index+1}: not said"))+".";
}
