/*
 * Stages a Crusader Kings III (CK3) tournament bout as a Bannerlord battle, or returns a refusal
 * explaining why it cannot. For a joust, the bout is read again and checked against the request,
 * then turned into a battle. Next an add-on encounter and a venue arena are chosen with a seed
 * taken from the bout, the arena is confirmed loaded, and the work is handed to StageLive, whose
 * issues get arena, host and allegiance lines put in front. Two sides of a request can also be
 * turned into joust terms. Melee preview and staging both build through BuildMelee, but only
 * staging checks the platform and the return to CK3, and only when writing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using static JalleDex.Core.Battlefield.CommanderTactics;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration;

public static partial class StageService
{
    /// <summary>
    /// The kind of province a place is when the climate is built for it — a coast, a landmass, the rivers
    /// that are there — and none where its data cannot be read.
    /// </summary>
    private static IReadOnlyList<string> ProvinceFeaturesOf(Ck3DataTables tables, int? province)
        => province is { } only && tables.Geography is { } geography
            ? ProvinceFeatures.Of(geography.IsCoastal(only), geography.LandmassOf(only), geography.RiverPixelsIn(only))
            : System.Array.Empty<string>();

    /// <summary>The Bannerlord install. The environment variable overrides the fallback.</summary>
    private static string BannerlordRoot()
        => Environment.GetEnvironmentVariable("CB_BANNERLORD_INSTALL") ?? "F:\\SteamLibrary\\steamapps\\common\\Mount & Blade II Bannerlord";

    /// <summary>
    /// Stages the joust round on screen as a Bannerlord battle on a confirmed, loaded arena of its venue.
    /// </summary>
    public static StageOutcome StageJoust(Ck3Session session, Ck3DataTables tables, Ck3TournamentTables tournament,
        Ck3TournamentBout wanted, bool write = true, string? requestPath = null, string? hostLeaseId = null,
        string? bannerlordInstallRoot = null, IReadOnlyList<string>? addOns = null, IReadOnlyCollection<string>? loadedModules = null,
        bool? battleIntro = null, bool? battleIntroGameMusic = null, TimeAndWeather? timeAndWeather = null,
        string? language = null, string? bannerlordLanguage = null, bool sparring = false, string? commanderSpeeches = null,
        bool royalWeaponsEnabled = false, RoyalWeaponGate royalWeaponGate = default, RoyalWeaponThresholds? royalWeaponThresholds = null,
        bool japaneseRoyalWeaponsEnabled = false, ProwessScaling? prowessScaling = null, int? joustAiTraining = null,
        BattleAiChoice? battleAi = null, bool shogunateEdition = false)
    {
        // Only these four are null-checked here; the optional arguments may be null and get
        // defaults further down.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(tournament);
        ArgumentNullException.ThrowIfNull(wanted);
        // The platform and CK3-return checks apply only when writing, so a non-writing call can
        // still get through on other operating systems.
        if (write)
        {
            if (!OperatingSystem.IsWindows())
                return StageOutcome.Refused("The native joust return requires Windows.");
            if (!BoutReturn.CanReturn(session, wanted, out var returnWhy))
                return StageOutcome.Refused($"The joust cannot be returned to CK3: {returnWhy}");
        }
        // Rereading after the write checks means a platform or return refusal comes back before
        // the game state is touched.
        session.Reader.ForgetPeople();
        var freshRead = session.Reader.ReadJoust();
        // Any reason from the staleness check ends staging, so everything below works on a bout
        // that passed it.
        if (WhyNotTheJoustToStage(wanted, freshRead) is { } why)
            return StageOutcome.Refused(why);
        // The null-forgiving access on Bout is backed by WhyNotTheJoustToStage, which returns a
        // reason whenever fresh.Bout is null.
        var fresh = freshRead.Bout!;
        var venue = fresh.Identity!.Venue!.Value;
        // A bout that cannot become a battle is refused with the reason the reader gave.
        var live = session.Reader.BoutAsBattle(fresh, venue, out var battleWhy);
        if (live is null)
            return StageOutcome.Refused(battleWhy!);
        // The troop mapping always comes from the default path, and a failed load refuses the
        // joust.
        var mapping = MappingLoader.Load(MappingLoader.DefaultPath()).Mapping;
        if (mapping is null)
            return StageOutcome.Refused("The troop mapping could not be loaded.");
        // A blank or whitespace-only override counts as absent. The install root then comes from
        // BannerlordRoot, which prefers the CB_BANNERLORD_INSTALL environment variable.
        var root = string.IsNullOrWhiteSpace(bannerlordInstallRoot) ? BannerlordRoot() : bannerlordInstallRoot;
        // The year stays null when the campaign date cannot be read, and both choosers below
        // receive that null.
        var year = session.Reader.CampaignYear(live) is { } campaignDate ? campaignDate.Year : (int?)null;
        var provinceFeatures = ProvinceFeaturesOf(tables, venue);
        // The seed depends only on the bout's identity, so staging the same bout again gives the
        // same seed. Activity 7, phase 1, round 2 and instance 15 give "joust:7:1:2:15".
        var seed = $"joust:{fresh.Identity.Activity}:{fresh.Identity.PhaseIndex}:{fresh.Identity.Round}:{fresh.Event.Instance}";
        var choice = AddOnEncounters.ChooseJoust(root, addOns, loadedModules, venue, year, tables.Regions, tables.Titles, provinceFeatures, seed);
        // The refusal check is told whether the venue counts as Japanese, and any returned reason
        // stops staging before an arena is chosen.
        if (AddOnEncounters.JoustRefusal(choice, AddOnEncounters.IsJapaneseVenue(venue, tables.Regions, tables.Titles)) is { } undecided)
            return StageOutcome.Refused(undecided);

        // The same seed, province features and add-on choice feed the arena choice, which keeps it
        // in step with the encounter choice above.
        var arena = TournamentGround.Choose(
            venue, year, tables.Titles, tournament.History, tournament.CultureNames,
            tables.Styler.Cultures, mapping, sceneId => BannerlordScenes.ModuleOfScene(root, sceneId),
            loadedModules, ExtraSceneCatalogue.Load(root, out _), tables.Regions, tables.Terrain?.TerrainOf(venue), seed, provinceFeatures, choice);

        // The arena's scene must belong to a loaded module, and its ground must be usable for a joust.
        var authored = arena.Authored ?? new RequestScene(null, arena.SceneId);
        // An arena is accepted only if its scene id resolves to a module that is loaded. A null
        // loadedModules puts no limit on modules, and names are compared case-insensitively. When
        // the arena has no authored scene, the ground check runs on a scene made from the id
        // alone.
        if (arena.SceneId is not null
            && BannerlordScenes.ModuleOfScene(root, arena.SceneId) is { } module
            && (loadedModules is null || loadedModules.Contains(module, StringComparer.OrdinalIgnoreCase)))
        {
            if (JoustGround.Refusal(authored) is { } unusableGround)
                return StageOutcome.Refused(unusableGround);
        }
        else
        {
            // Without a resolvable scene id, or with its module missing from the loaded list, the
            // refusal includes the arena chooser's own explanation.
            return StageOutcome.Refused($"The joust's actual venue arena is not confirmed loaded. {arena.Why}");
        }
        // The host's explanation is kept for the HOST issue line added after staging.
        var seats = TournamentHostOf(session, tables, venue, out var hostWhy);
        // Sparring turns off both royal weapon flags, whatever the caller asked for. Time and
        // weather default to AsBefore and are then adjusted for the round. encounterScene gets
        // arena.Authored as it is, which may be null, not the fallback scene built above.
        var staged = StageLive(session, tables, live, 0, false, write, requestPath, hostLeaseId, root,
            addOns: addOns, arena: (arena.SceneId, arena.Name ?? "Tournament arena"),
            host: seats, battleIntro: battleIntro, battleIntroGameMusic: battleIntroGameMusic, commanderSpeeches: commanderSpeeches,
            royalWeaponsEnabled: royalWeaponsEnabled && !sparring, royalWeaponGate: royalWeaponGate,
            royalWeaponThresholds: royalWeaponThresholds, japaneseRoyalWeaponsEnabled: japaneseRoyalWeaponsEnabled && !sparring,
            loadedModules: loadedModules,
            encounterScene: arena.Authored, timeAndWeather: (timeAndWeather ?? TimeAndWeather.AsBefore).ForTournamentRound(fresh.Identity?.Round),
            language: language, bannerlordLanguage: bannerlordLanguage, engagement: EngagementKind.Joust, joust: fresh, joustSparring: sparring,
            prowessScaling: prowessScaling, joustAiTraining: joustAiTraining, battleAi: battleAi, shogunateEdition: shogunateEdition);
        // A failed staging comes back as it is, without the arena, host and allegiance lines.
        if (!staged.Staged)
            return staged;
        // Inserting at 0, 1 and 2 puts the arena, host and allegiance lines first, in that order,
        // ahead of StageLive's own issues. The list is copied, so the inserts do not change
        // staged.Issues.
        var issues = staged.Issues.ToList();
        issues.Insert(0, new Issue(IssueSeverity.Info, 0, $"ARENA: {arena.Why}. The mounted track must pass its own physical validation before riders spawn."));
        issues.Insert(1, new Issue(IssueSeverity.Info, 0, $"HOST: {hostWhy}."));
        issues.Insert(2, new Issue(IssueSeverity.Info, 0, AllegianceLine(live)));
        return staged with { Issues = issues };
    }

    /// <summary>
    /// Whether a freshly read bout is still exactly the one that was asked for, on its matching tournament
    /// grounds screen.
    /// </summary>
    public static string? WhyNotTheJoustToStage(Ck3TournamentBout wanted, Ck3TournamentJoustReading fresh)
    {
        // The checks run in order and the first failure wins. A null result means the fresh bout
        // may be staged.
        if (!Ck3TournamentJousts.HasIdentity(wanted))
            return "The requested bout is not a fully identified joust round.";
        if (fresh.Bout is null)
            return $"The joust could not be read again: {fresh.Why}";
        // Both conditions must hold: the reading must say it is on screen, and its event key must
        // match the one the joust terms also require.
        if (!fresh.OnScreen || fresh.Bout.Event.Key != "contest_events.0860")
            return "Joust: Full Tilt is no longer on its matching tournament grounds screen.";
        if (!Ck3TournamentBouts.SameBout(wanted, fresh.Bout))
            return "The joust's activity, phase, round, event, venue or riders changed before staging.";
        return null;
    }

    /// <summary>
    /// A joust's terms: the two exact riders, each the lone hero of their own side.
    /// </summary>
    public static RequestJoust? JoustTermsFor(Ck3TournamentBout bout, IReadOnlyList<RequestSide> sides, out string why)
    {
        // why starts as the failure text and is cleared only when every condition holds.
        why = "The joust must map its two exact riders to separate hero-only sides.";
        // It needs exactly two non-null sides, each with one hero and no formations, one Attacker
        // and one Defender. The attacker's hero must be the player's own rider, marked as the
        // player. The defender's hero must be the opponent, with IsPlayer false or null. The venue
        // must be positive and the event key must match. Two sides both playing some other role
        // fail at SingleOrDefault.
        if (Ck3TournamentJousts.HasIdentity(bout) && bout.Identity is { } identity && identity.Venue is > 0
            && bout.Event.Key == "contest_events.0860" && sides.Count == 2
            && !sides.Any(s => s is null || s.Heroes is null || s.Formations is null || s.Heroes.Count != 1 || s.Formations.Count != 0)
            && sides.Select(s => s.Role).Distinct().Count() == 2
            && sides.SingleOrDefault(s => s.Role == SideRole.Attacker) is { } attacking
            && sides.SingleOrDefault(s => s.Role == SideRole.Defender) is { } defending
            && attacking.Heroes[0].Ck3Handle == bout.You.Handle && attacking.Heroes[0].IsPlayer == true
            && defending.Heroes[0].Ck3Handle == bout.Opponent.Handle && defending.Heroes[0].IsPlayer != true)
        {
            why = string.Empty;
            // Only the identity part is filled in, from the bout's identity, event, and the two
            // riders' handles.
            return new RequestJoust(null, null, new RequestJoustIdentity(
                identity.Activity, identity.PhaseIndex, identity.PhaseDefinition, identity.Round, identity.Venue.Value, bout.Event.Instance,
                bout.Event.Key, bout.You.Handle, bout.Opponent.Handle), null, false);
        }
        return null;
    }

    /// <summary>
    /// Preview goes straight to BuildMelee with write false and no request path, host lease, royal
    /// weapons or sitting-out list, so it skips the Windows and return-preparation checks.
    /// </summary>
    public static StageOutcome PreviewMelee(Ck3Session session, Ck3DataTables tables, Ck3TournamentTables tournament, Ck3TournamentMelee wanted,
        string? bannerlordInstallRoot = null, IReadOnlyList<string>? addOns = null, IReadOnlyCollection<string>? loadedModules = null, bool sparring = false,
        TimeAndWeather? timeAndWeather = null, string? language = null, bool? battleIntro = null, bool? battleIntroGameMusic = null, ProwessScaling? prowessScaling = null, bool shogunateEdition = false)
        => BuildMelee(session, tables, tournament, wanted, false, null, null, bannerlordInstallRoot, addOns, loadedModules, sparring, timeAndWeather, language, null, false, null, false, battleIntro, battleIntroGameMusic, prowessScaling, shogunateEdition, null);

    public static StageOutcome StageMelee(Ck3Session session, Ck3DataTables tables, Ck3TournamentTables tournament, Ck3TournamentMelee wanted,
        bool write = true, string? requestPath = null, string? hostLeaseId = null, string? bannerlordInstallRoot = null, IReadOnlyList<string>? addOns = null,
        IReadOnlyCollection<string>? loadedModules = null, bool sparring = false, TimeAndWeather? timeAndWeather = null, string? language = null,
        bool royalWeaponsEnabled = false, RoyalWeaponThresholds? royalWeaponThresholds = null, bool japaneseRoyalWeaponsEnabled = false,
        bool? battleIntro = null, bool? battleIntroGameMusic = null, ProwessScaling? prowessScaling = null, string? bannerlordLanguage = null, bool shogunateEdition = false,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? sittingOut = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(wanted);
        // The Windows check comes before the return-preparation check, and neither runs when write
        // is false.
        if (write && !OperatingSystem.IsWindows())
            return StageOutcome.Refused("The native melee return requires Windows.");
        if (write && !MeleeReturn.IsPrepared(session, wanted, out var returnWhy))
            return StageOutcome.Refused($"The melee's return to CK3 is not prepared: {returnWhy}");
        // The arguments are positional and must stay in BuildMelee's parameter order, which is the
        // same order PreviewMelee uses.
        return BuildMelee(session, tables, tournament, wanted, write, requestPath, hostLeaseId, bannerlordInstallRoot, addOns, loadedModules, sparring,
            timeAndWeather, language, bannerlordLanguage, royalWeaponsEnabled, royalWeaponThresholds, japaneseRoyalWeaponsEnabled, battleIntro, battleIntroGameMusic,
            prowessScaling, shogunateEdition, sittingOut);
    }
}
