/*
 * Stages a CK3 tournament archery round as a battle request and checks that the mapped archers fit
 * that round. StageArchery refuses unless the platform and the archery's return are ready for a
 * write. It then re-reads the contest, checks it through WhyNotTheArcheryToStage, and turns it
 * into a battle. Next it chooses an arena ground and passes everything to StageLive with fixed
 * options. ArcheryTermsFor checks the two mapped sides against the contest's qualified entrants
 * and gives either the archery terms or a problem text.
 */
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using static JalleDex.Core.Battlefield.CommanderTactics;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;
using JalleDex.Core.Mapping;
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

public static partial class StageService
{
    /// <summary>
    /// Resolved once, when the type is first used, so later changes to what RequestFile returns are
    /// not seen here.
    /// </summary>
    public static string DefaultRequestPath { get; } = JalleDexPaths.RequestFile();

    /// <summary>An archery round from the game, or a reason there is none.</summary>
    public static StageOutcome StageArchery(
        Ck3Session session,
        Ck3DataTables tables,
        Ck3TournamentTables tournament,
        Ck3TournamentArchery wanted,
        bool write = true,
        string? requestPath = null,
        string? hostLeaseId = null,
        string? bannerlordInstallRoot = null,
        IReadOnlyList<string>? addOns = null,
        IReadOnlyCollection<string>? loadedModules = null,
        TimeAndWeather? timeAndWeather = null,
        string? language = null,
        bool? battleIntro = null,
        bool? battleIntroGameMusic = null,
        ProwessScaling? prowessScaling = null,
        string? bannerlordLanguage = null,
        bool shogunateEdition = false,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? sittingOut = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(tournament);
        ArgumentNullException.ThrowIfNull(wanted);
        // These two checks run only when writing; with write false the round is still read, mapped
        // and staged without them.
        if (write && !OperatingSystem.IsWindows())
        {
            return StageOutcome.Refused("The native archery return requires Windows.");
        }

        if (write && !ArcheryReturn.IsPrepared(session, wanted, out var returnError))
        {
            return StageOutcome.Refused("The archery's return to CK3 is not prepared: "
                + returnError);
        }

        // The contest is read again here instead of trusting the caller's copy, so the staleness
        // check below compares the wanted round with the game's current state.
        session.Reader.ForgetPeople();
        var reading = session.Reader.ReadArchery(null, null);
        var staleness = WhyNotTheArcheryToStage(wanted, reading);
        if (staleness != null)
        {
            return StageOutcome.Refused(staleness);
        }

        // The null-forgiving operator holds because WhyNotTheArcheryToStage returns a message
        // whenever the fresh reading has no archery.
        var archery = reading.Archery!;
        var battle = session.Reader.ArcheryAsBattle(archery, out var voiceError);
        if (battle == null)
        {
            // ArcheryAsBattle is expected to set voiceError whenever it returns null; that message
            // is passed on as the refusal.
            return StageOutcome.Refused(voiceError!);
        }

        // The mapping is always loaded from the default path; the caller cannot supply another
        // one.
        var mapping = MappingLoader.Load(MappingLoader.DefaultPath()).Mapping;
        if (mapping == null)
        {
            return StageOutcome.Refused("The troop mapping could not be loaded.");
        }

        var host = TournamentHostOf(session, tables, archery.Venue, out var hostLine);
        // A null, empty or whitespace-only install root falls back to BannerlordRoot(), and this
        // same root is used for scene lookups and StageLive.
        var root = string.IsNullOrWhiteSpace(bannerlordInstallRoot)
            ? BannerlordRoot()
            : bannerlordInstallRoot!;
        // Year stays null when the campaign year cannot be read, and the add-on and ground choices
        // below receive that null.
        var year = session.Reader.CampaignYear(battle)?.Year;
        var provinceFeatures = ProvinceFeaturesOf(tables, archery.Venue);
        // Example: activity "A" and event instance 7 give "archery:A:7". Both the add-on encounter
        // and the ground choice receive this same key.
        var season = $"archery:{archery.Activity}:{archery.Event.Instance}";
        var archeryEncounter = AddOnEncounters.ChooseArchery(
            root, addOns, loadedModules, archery.Venue, year, tables.Regions, tables.Titles,
            provinceFeatures, season);
        // The refusal check is told whether the venue counts as Japanese, so the same encounter
        // can be allowed at one venue and refused at another.
        var archeryRefusal = AddOnEncounters.ArcheryRefusal(
            archeryEncounter,
            AddOnEncounters.IsJapaneseVenue(archery.Venue, tables.Regions, tables.Titles));
        if (archeryRefusal != null)
        {
            return StageOutcome.Refused(archeryRefusal);
        }

        // Terrain is looked up only when the venue is an int id; otherwise null is passed and the
        // ground is chosen without it.
        var ground = TournamentGround.Choose(
            archery.Venue, year, tables.Titles, tournament.History,
            tournament.CultureNames, tables.Styler.Cultures, mapping,
            scene => BannerlordScenes.ModuleOfScene(root, scene),
            loadedModules, ExtraSceneCatalogue.Load(root, out _),
            tables.Regions,
            archery.Venue is int venueId
                ? tables.Terrain?.TerrainOf(venueId)
                : null,
            season, provinceFeatures,
            archeryEncounter,
            null);
        var arenaScene = ground.SceneId;
        // When the ground has no authored scene, a bare RequestScene holding only the arena scene
        // id is built, so ArcheryGround.Refusal below always has a scene to judge.
        var authoredScene = ground.Authored
            ?? new RequestScene(null, arenaScene, null, null, false,
                null, null, null, null, null, null, null,
                null, null, null, null, null, null);
        // Refuses when there is no scene, when no module owns it, or when a loaded-module list is
        // given and lacks that module (case-insensitive). A null loadedModules skips the last
        // test.
        if (arenaScene is null
            || BannerlordScenes.ModuleOfScene(root, arenaScene) is not { } arenaModule
            || (loadedModules != null
                && !loadedModules.Contains(arenaModule, StringComparer.OrdinalIgnoreCase)))
        {
            return StageOutcome.Refused(
                $"The tournament venue's arena has no supported, loaded archery range. {ground.Why}");
        }

        // This check runs on the authored or bare scene, after the module test, so a loaded arena
        // can still be refused for its archery setup.
        var archeryRefusalText = ArcheryGround.Refusal(authoredScene);
        if (archeryRefusalText != null)
        {
            return StageOutcome.Refused(
                $"The tournament venue's arena has no supported archery range: {archeryRefusalText} {ground.Why}");
        }

        // All ordinary battle options are off or neutral here. The round is shaped by engagement,
        // the arena and archery.
        var outcome = StageLive(
            session,
            tables,
            battle,
            playerSideIndex: 0,
            force: false,
            write: write,
            requestPath: requestPath,
            hostLeaseId: hostLeaseId,
            bannerlordInstallRoot: root,
            curve: null,
            menAtArmsPriority: 1.0,
            commanderTacticsMultiplier: 2,
            standInCommander: StandInCommand.Prudent,
            troopLevel: TroopLevelSource.HighestClass,
            levyStrength: LevyStrength.Ordinary,
            championFate: null,
            siege: null,
            onFieldTroops: null,
            addOns: addOns,
            bannermen: false,
            mainStandard: false,
            vassalLevyBanners: false,
            dumpCombat: false,
            kingsGuard: false,
            engagement: EngagementKind.ArcheryRound,
            duelTerms: null,
            arena: (arenaScene, ground.Name ?? "Tournament arena"),
            host: host,
            battleIntro: battleIntro,
            battleIntroGameMusic: battleIntroGameMusic,
            loadedModules: loadedModules,
            encounterScene: ground.Authored,
            prowessScaling: prowessScaling,
            mountedChampions: null,
            timeAndWeather: (timeAndWeather ?? TimeAndWeather.AsBefore)
                .ForTournamentRound(null, singleRound: true),
            language: language,
            bannerlordLanguage: bannerlordLanguage,
            archery: archery,
            shogunateEdition: shogunateEdition,
            sittingOut: sittingOut);
        // A failed staging is returned as it is, without the arena and host notes added below.
        if (!outcome.Staged)
        {
            return outcome;
        }

        // Inserting at 0 and then 1 puts the ARENA note first and the HOST note second, ahead of
        // every issue StageLive reported.
        var issues = outcome.Issues.ToList();
        issues.Insert(0, new Issue(IssueSeverity.Info, 0,
            $"ARENA: {ground.Why}."));
        // The banner wording is chosen from the staged request, not from host, so it reflects
        // whether StageLive actually set a host banner.
        issues.Insert(1, new Issue(IssueSeverity.Info, 0,
            outcome.Request?.Archery?.HostBanner is null
                ? $"HOST: {hostLine}; the arena's flags stay as it has them."
                : $"HOST: {hostLine}; the arena's flags fly {host.Value.Item3}'s arms."));
        // The with expression returns a copy of the outcome with the new issue list, and the other
        // fields of StageLive's outcome are kept.
        return outcome with { Issues = issues };
    }

    /// <summary>
    /// Why the round can no longer be staged, or null when it still stands.
    /// </summary>
    public static string? WhyNotTheArcheryToStage(
        Ck3TournamentArchery wanted,
        Ck3TournamentArcheryReading fresh)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        ArgumentNullException.ThrowIfNull(fresh);
        var archery = fresh.Archery;
        if (archery == null)
        {
            return $"The archery could not be read again: {fresh.Why}";
        }
        // Both the on-screen flag and the exact event key must match, so an open screen for a
        // different event also counts as stale.
        if (!fresh.OnScreen || archery.Event.Key != "contest_events.0710")
        {
            return "Archery: Striking True is no longer on the matching tournament grounds screen.";
        }
        // Run last, so a missing reading or a changed screen is reported before any difference in
        // the contest or its field.
        if (!Ck3TournamentArcheries.SameArchery(wanted, archery))
        {
            return "CK3's archery contest or qualified field changed since the button was shown.";
        }
        return null;
    }

    /// <summary>
    /// The archery terms for the mapped sides: every qualified entrant once,
    /// and the actual player alone on the player side; else null and the problem.
    /// </summary>
    public static RequestArchery? ArcheryTermsFor(
        Ck3TournamentArchery contest,
        IReadOnlyList<RequestSide> sides,
        out string? problem)
    {
        ArgumentNullException.ThrowIfNull(contest);
        ArgumentNullException.ThrowIfNull(sides);
        // The shape is checked first, so the member checks in the long condition below never read
        // a null side, hero list or formation list.
        if (sides.Count != 2
            || sides.Any(s => s == null || s.Heroes == null || s.Formations == null)
            || sides.Select(s => s.Role).Distinct().Count() != 2)
        {
            problem = "Archery requires two distinct, complete hero mapping containers.";
            return null;
        }

        // The set removes duplicate handles; comparing its size with Entrants.Count below rejects
        // a contest whose entrant list repeats a handle.
        var entrantsSet = contest.Entrants.Select(e => e.Handle).ToHashSet();
        var heroes = sides.SelectMany(s => s.Heroes).ToArray();
        var plural = sides.FirstOrDefault(s => s.Role == SideRole.Attacker);
        var singular = sides.FirstOrDefault(s => s.Role == SideRole.Defender);
        // Example: entrants 5, 8 and 9, where you are 5. An attacker with [5] and a defender with
        // [8, 9] passes. A defender with [8, 8] fails the final distinct count (2 against 3), even
        // though the hero count matches.
        if (entrantsSet.Count >= 3
            && entrantsSet.Count == contest.Entrants.Count
            && entrantsSet.Contains(contest.You.Handle)
            && sides.Count == 2
            && plural != null && singular != null
            && plural.IsPlayerSide && !singular.IsPlayerSide
            && plural.Heroes.Count == 1
            && plural.Heroes[0].Ck3Handle is int playerH
            && playerH == contest.You.Handle
            && plural.Heroes[0].IsPlayer == true
            && !singular.Heroes.Any(h => h.IsPlayer == true)
            && !sides.Any(s => s.Formations.Count > 0)
            && heroes.Length == entrantsSet.Count
            && !heroes.Any(h => h == null || h.Ck3Handle is not int hh
                || !entrantsSet.Contains(hh))
            && heroes.Select(h => h.Ck3Handle).Distinct().Count() == heroes.Length)
        {
            // On success problem is set to an empty string, not null, so callers that test it for
            // null will see a value.
            problem = "";
            return new RequestArchery(heroes, null, null);
        }
        // Every failure of the long condition gets this one message, so it does not say which
        // requirement was missed.
        problem = "Mapped archers must contain every qualified CK3 entrant once and the actual player alone in the player container.";
        return null;
    }
}
