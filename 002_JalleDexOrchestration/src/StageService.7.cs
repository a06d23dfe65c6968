/*
 * Stages a CK3 tournament melee as a Bannerlord battle and builds the text used for war summaries.
 * BuildMelee reads the melee again from the live session and uses WhyNotTheMeleeToStage to check
 * it against the melee the button was built for. It then turns the melee into a live battle, loads
 * the troop mapping, chooses add-on encounters and an arena scene, checks the arena layout and
 * passes everything to StageLive. Each failure along the way becomes a StageOutcome.Refused reason
 * rather than an exception; only null arguments throw. MeleeTermsFor separately matches request
 * sides to the two CK3 teams, and DescribeRealm and DescribeLedger format realms and war ledgers
 * as single lines of text.
 */
using JalleDex.Ck3;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration.CultureFlavour;

namespace JalleDex.Orchestration;

public static partial class StageService
{
    /// <summary>
    /// Stages the CK3 tournament melee that is on screen now. The cached <c>wanted</c> melee is only
    /// compared against a fresh read; what is staged is always the live one.
    /// </summary>
    private static StageOutcome BuildMelee(
        Ck3Session session, Ck3DataTables? tables, Ck3TournamentTables tournament,
        Ck3TournamentMelee wanted, bool write,
        string requestPath, string? hostLeaseId, string? bannerlordInstallRoot,
        IReadOnlyList<string>? addOns, IReadOnlyCollection<string>? loadedModules, bool sparring,
        TimeAndWeather? timeAndWeather, string? language, string? bannerlordLanguage,
        bool royalWeaponsEnabled, RoyalWeaponThresholds? royalWeaponThresholds,
        bool japaneseRoyalWeaponsEnabled, bool? battleIntro, bool? battleIntroGameMusic,
        ProwessScaling? prowessScaling, bool shogunateEdition,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? sittingOut = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Although tables is declared nullable, this path needs it: a null value throws here
        // instead of producing a refusal.
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(tournament);
        ArgumentNullException.ThrowIfNull(wanted);

        session.Reader.ForgetPeople();
        Ck3TournamentMeleeReading live = session.Reader.ReadMelee();
        // A later click may replace the melee already shown; compare before staging it.
        if (WhyNotTheMeleeToStage(wanted, live) is { } why)
        {
            // Nothing is staged from the cached melee; a mismatch or a failed read ends the build
            // with the reason text.
            return StageOutcome.Refused(why);
        }

        // The null-forgiving operator holds because WhyNotTheMeleeToStage returns a reason
        // whenever the fresh reading has no melee.
        Ck3TournamentMelee melee = live.Melee!;
        LiveBattle? livef; string? f;
        livef = session.Reader.MeleeAsBattle(melee, out f);
        // MeleeAsBattle returns null together with a reason in its out argument, and that reason
        // is passed on unchanged.
        if (livef is null) return StageOutcome.Refused(f!);

        // The mapping is loaded from the default path on each build, so a missing or unreadable
        // file refuses this melee only.
        TroopMapping? mapping = MappingLoader.Load(MappingLoader.DefaultPath()).Mapping;
        if (mapping is null)
        {
            return StageOutcome.Refused("The troop mapping could not be loaded.");
        }

        // An empty or whitespace-only install root counts as absent and falls back to
        // BannerlordRoot().
        string root = string.IsNullOrWhiteSpace(bannerlordInstallRoot) ? BannerlordRoot() : bannerlordInstallRoot;

        // The key built from the melee's activity and event instance is also passed to
        // TournamentGround.Choose, so the encounter choice and the arena choice both use the same
        // key for this melee.
        var encounters = AddOnEncounters.ChooseMeleePreview(root, addOns, loadedModules,
            melee.Venue, session.Reader.CampaignYear(livef)?.Year,
            tables.Regions, tables.Titles, ProvinceFeaturesOf(tables, melee.Venue),
            $"melee:{melee.Activity}:{melee.Event.Instance}");

        // Japanese venues are flagged separately, and MeleePreviewRefusal decides from the
        // encounters, that flag and the add-ons whether staging may go ahead.
        string? battleChoice = AddOnEncounters.MeleePreviewRefusal(
            encounters, AddOnEncounters.IsJapaneseVenue(melee.Venue, tables.Regions, tables.Titles),
            addOns);
        if (battleChoice is not null) return StageOutcome.Refused(battleChoice);

        // Terrain is looked up only when the melee has a venue; otherwise null is passed. Styler
        // is assumed to be present.
        TournamentArena arena = TournamentGround.Choose(
                melee.Venue,
                session.Reader.CampaignYear(livef)?.Year,
                tables.Titles, tournament.History, tournament.CultureNames, tables.Styler!.Cultures,
                mapping,
                scene => BannerlordScenes.ModuleOfScene(root, scene),
                loadedModules,
                ExtraSceneCatalogue.Load(root, out _),
                tables.Regions,
                melee.Venue is { } venue ? tables.Terrain?.TerrainOf(venue) : null,
                $"melee:{melee.Activity}:{melee.Event.Instance}",
                ProvinceFeaturesOf(tables, melee.Venue), encounters,
                FlavourMaps.For(root, addOns));
        if (arena.SceneId is null) return StageOutcome.Refused(
            "A suitable melee arena is unavailable: " + arena.Why);

        // When the arena has no authored scene, a RequestScene holding only the chosen scene id is
        // checked in its place.
        var arenaLayoutRefusal = MeleeArenaLayout.Refusal(
            arena.Authored ?? new RequestScene(null, arena.SceneId, null));
        if (arenaLayoutRefusal is not null) return StageOutcome.Refused(arenaLayoutRefusal);

        var host = TournamentHostOf(session, tables, melee.Venue, out _);
        // A missing time-and-weather setting falls back to AsBefore before being adjusted for a
        // tournament round.
        TimeAndWeather round = (timeAndWeather ?? TimeAndWeather.AsBefore).ForTournamentRound(null, true);

        // Royal weapons, including the Japanese set, stay off whenever the melee is sparring,
        // whatever the settings say. The scene is passed with the name "Tournament arena" when the
        // arena has none.
        return StageLive(session, tables, livef, 0, false, write, requestPath, hostLeaseId, root,
            null, 1d, 2, default(CommanderTactics.StandInCommand), TroopLevelSource.Character,
            default(LevyStrength), null, null, null, addOns, false, false, false, false, false,
            EngagementKind.TournamentMelee, null, (arena.SceneId, arena.Name ?? "Tournament arena"), host,
            null, battleIntro, battleIntroGameMusic, null, null, loadedModules, null,
            royalWeaponsEnabled && !sparring, default(RoyalWeaponGate), royalWeaponThresholds,
            japaneseRoyalWeaponsEnabled && !sparring, null,
            null, arena.Authored, null, null, null, null, null, null, null, null, null,
            prowessScaling, null, null, round, language, bannerlordLanguage, melee, sparring,
            null, null, false, null, 1d, 1d, null, null,
            null, shogunateEdition, null, null, null, null, null, null, null, null, null,
            default(ExtraGarrisonMen), false, sittingOut);
    }

    /// <summary>
    /// Why the freshly read melee may not be staged in place of the one the button was built for,
    /// or <c>null</c> when it is still the same melee on the tournament grounds screen.
    /// </summary>
    public static string? WhyNotTheMeleeToStage(Ck3TournamentMelee wanted, Ck3TournamentMeleeReading fresh)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        ArgumentNullException.ThrowIfNull(fresh);
        Ck3TournamentMelee? melee = fresh.Melee;
        // This check comes first because the later checks read the melee's event and teams.
        if (melee is null)
        {
            return "The melee could not be read again: " + fresh.Why;
        }
        // The melee must still be on screen and must come from exactly this event key; any other
        // event on screen is refused.
        if (!fresh.OnScreen || melee.Event.Key != "contest_events.0610")
        {
            return "Melee: Into the Fray is no longer on the matching tournament grounds screen.";
        }
        if (!Ck3TournamentMelees.SameMelee(wanted, melee))
        {
            return "CK3's melee, teams or captains changed since the button was shown.";
        }
        return null;
    }

    /// <summary>
    /// Pairs each CK3 melee team with the one request side whose heroes are exactly its entrants,
    /// and requires exactly two sides with the competing player as the single player hero.
    /// </summary>
    public static RequestMelee? MeleeTermsFor(Ck3TournamentMelee melee, IReadOnlyList<RequestSide> sides,
        bool sparring, out string problem)
    {
        ArgumentNullException.ThrowIfNull(melee);
        ArgumentNullException.ThrowIfNull(sides);
        var teams = new List<RequestMeleeTeam>();
        var all = new HashSet<int>();
        var roles = new HashSet<SideRole>();
        // Teams are handled Alpha first, then Beta, and the resulting team list keeps that order.
        foreach (Ck3MeleeTeam source in new[] { melee.Alpha, melee.Beta })
        {
            HashSet<int> handles = source.Members.Select(m => m.Handle).ToHashSet();
            // A refusal here covers a duplicate member handle (the set shrinks), an empty team, a
            // captain outside the team, or a handle already taken by the other team through the
            // shared all set.
            if (handles.Count != source.Members.Count || handles.Count == 0
                || !handles.Contains(source.Captain.Handle) || handles.Any(h => !all.Add(h)))
            {
                problem = "CK3's melee teams overlap, repeat an entrant, or lack their captain.";
                return null;
            }

            // A side matches only if it has no formations and its heroes map one to one onto the
            // entrants. For entrants {5, 7}, heroes with handles 7 and 5 match, while heroes with
            // handles 5 and 5 fail the Distinct count of 1 against 2.
            List<RequestSide> matching = sides.Where(s => s.Formations.Count == 0
                && s.Heroes.Count == handles.Count
                && s.Heroes.All(h => h.Ck3Handle is int handle && handles.Contains(handle))
                && s.Heroes.Select(h => h.Ck3Handle).Distinct().Count() == handles.Count).ToList();
            // The roles set stops both teams from being paired with sides of the same role.
            if (matching.Count != 1 || !roles.Add(matching[0].Role))
            {
                problem = "Mapped heroes do not match every entrant of CK3's " + source.Key + ".";
                return null;
            }

            RequestSide side = matching[0];
            // Single cannot fail here: the captain is in the set, and the matched side's heroes
            // hold each handle once.
            RequestHero captain = side.Heroes.Single(h => h.Ck3Handle == source.Captain.Handle);
            teams.Add(new RequestMeleeTeam(source.Key,
                (source.Captain.Name ?? $"Character {source.Captain.Handle}") + "'s team",
                side.Role, captain.Id, side.Heroes));
        }

        // IsPlayer is compared to true so that null counts as not a player.
        IEnumerable<RequestHero> players = sides.SelectMany(s => s.Heroes).Where(h => h.IsPlayer == true);
        // The side count is checked only after both teams match, so a request with extra sides
        // still fails here. Because all is a set, its count for You's handle is 1 only when the
        // player is an entrant of one team.
        if (sides.Count != 2 || all.Count(h => h == melee.You.Handle) != 1 || players.Count() != 1
            || players.Single().Ck3Handle != melee.You.Handle)
        {
            problem = "The melee must contain exactly the two CK3 teams and the actual competing player.";
            return null;
        }

        // On success problem is empty rather than null.
        problem = string.Empty;
        return new RequestMelee(teams, sparring, null, null);
    }

    internal static string DescribeRealm(RequestWarRealm realm)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(realm.Banner?.Code)) parts.Add("arms");
        if (realm.VassalOf is { } liege) parts.Add("vassal of " + liege);
        if (realm.Contribution is { } contribution) parts.Add($"contribution {contribution}");
        if (realm.BattleLosses is { } lost) parts.Add($"lost {lost}");
        // For a realm named Aragon with a banner code and contribution 30, the result is "Aragon
        // (arms, contribution 30)"; with none of these fields set it is just the name.
        return parts.Count != 0 ? realm.Name + " (" + string.Join(", ", parts) + ")" : realm.Name;
    }

    /// <summary>
    /// Score parts that may be missing print as "unread", and a missing total prints as "unknown".
    /// Objectives are printed as they are, with no fallback.
    /// </summary>
    internal static string DescribeLedger(RequestWarLedger ledger)
        => $"attackers lost {ledger.Attackers.BattleLosses} in battle, {ledger.Attackers.Attrition} to attrition, "
         + $"{ledger.Attackers.KnightsLost} knight(s), {ledger.Attackers.CommandersLost} commander(s), "
         + $"{ledger.Attackers.DiedInSieges} in sieges, won {ledger.Attackers.BattlesWon}; "
         + $"defenders lost {ledger.Defenders.BattleLosses} in battle, {ledger.Defenders.Attrition} to attrition, "
         + $"{ledger.Defenders.KnightsLost} knight(s), {ledger.Defenders.CommandersLost} commander(s), "
         + $"{ledger.Defenders.DiedInSieges} in sieges, won {ledger.Defenders.BattlesWon}; "
         + $"war score parts, attackers' view: battles {ledger.Score.Battles?.ToString() ?? "unread"}, "
         + $"occupation {ledger.Score.Occupation?.ToString() ?? "unread"}, "
         + $"objectives {ledger.Score.Objectives}, prisoners {ledger.Score.Prisoners?.ToString() ?? "unread"}; "
         + $"war score {ledger.Score.Total?.ToString() ?? "unknown"}";
}
