using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Ck3;
using BoutsAuthority = JalleDex.Ck3.Ck3TournamentBouts;

namespace JalleDex.Orchestration;

/// <summary>
/// The authority behind the staging buttons: read CK3's bout, map it into
/// this game's universe, and stage it, or say why it was not staged.
/// </summary>
public static partial class StageService
{
    /// <summary>
    /// Reads live CK3 and stages the tournament bout. Every call reads CK3
    /// right now: a staging never stages what it read a minute ago, because
    /// bouts end between the two.
    /// </summary>
    /// <param name="wanted">
    ///   The bout to stage, the one a click named. It must still be the one
    ///   CK3 shows.
    /// </param>
    /// <param name="loadedModules">
    ///   The mod folders loaded, from the connection report; the web surface
    ///   passes the list it read for its page, so a staging acts on the
    ///   picture the click was made from.
    /// </param>
    public static StageOutcome StageBout(
        Ck3Session session,
        Ck3DataTables tables,
        Ck3TournamentTables tournament,
        Ck3TournamentBout? wanted,
        bool write = true,
        string? requestPath = null,
        string? hostLeaseId = null,
        string? bannerlordInstallRoot = null,
        IReadOnlyList<string>? addOns = null,
        IReadOnlyCollection<string>? loadedModules = null,
        bool sparring = false,
        bool? battleIntro = null,
        bool? battleIntroGameMusic = null,
        string? commanderSpeeches = null,
        bool royalWeaponsEnabled = false,
        RoyalWeaponGate royalWeaponGate = RoyalWeaponGate.Automatic,
        RoyalWeaponThresholds? royalWeaponThresholds = null,
        bool japaneseRoyalWeaponsEnabled = false,
        ProwessScaling? prowessScaling = null,
        TimeAndWeather? timeAndWeather = null,
        string? language = null,
        string? bannerlordLanguage = null,
        int? joustAiTraining = null,
        BattleAiChoice? battleAi = null,
        bool shogunateEdition = false,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? sittingOut = null)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (tables is null) throw new ArgumentNullException(nameof(tables));
        if (tournament is null) throw new ArgumentNullException(nameof(tournament));
        if (wanted is null) throw new ArgumentNullException(nameof(wanted));

        // A joust is staged by its own path.
        if (wanted.Kind == Ck3TournamentBoutKind.Joust)
        {
            return StageJoust(session, tables, tournament, wanted, write,
                requestPath, hostLeaseId, bannerlordInstallRoot, addOns,
                loadedModules, battleIntro, battleIntroGameMusic,
                timeAndWeather, language, bannerlordLanguage,
                sparring, commanderSpeeches, royalWeaponsEnabled, royalWeaponGate, royalWeaponThresholds, japaneseRoyalWeaponsEnabled, prowessScaling,
                joustAiTraining, battleAi, shogunateEdition);
        }

        // Without a player no bout can be found, so CK3's reason is passed on as the refusal.
        var player = Ck3Duel.For(session.Layout.Tables, out var why);
        if (player is null)
            return StageOutcome.Refused(why + ". Nothing was staged.");

        // Called ahead of the re-read, so nothing remembered from an earlier read stands in for
        // what CK3 shows now.
        session.Reader.ForgetPeople();
        Ck3TournamentBout? read = BoutsAuthority.Find(
            session.Reader.ReadPendingEvents(), player, out var refusal);
        // The bout is read again and checked against the click. A bout that ended or changed
        // between page and click is refused, not staged.
        var wrongBout = WhyNotTheBoutToStage(wanted, read, refusal);
        if (wrongBout is not null) return StageOutcome.Refused(wrongBout);
        // WhyNotTheBoutToStage returns a refusal whenever the re-read came back null, so reaching
        // here means read is set.
        var window = read!;
        int? venue = BoutsAuthority.Venue(window, player);

        // The bout read as a battle between its two parties.
        LiveBattle? battle = session.Reader.BoutAsBattle(window, venue, out var refusedWhy);
        if (battle is null)
            return StageOutcome.Refused(refusedWhy + ". Nothing was staged.");

        // The mapping is loaded on every call. An unusable one refuses, naming the path.
        var mapping = MappingLoader.Load(MappingLoader.DefaultPath()).Mapping;
        if (mapping is null)
            return StageOutcome.Refused("the troop mapping at " + MappingLoader.DefaultPath() +
                                        " cannot be used. Nothing was staged.");

        // The host the contest is staged at, resolved before the scene is
        // chosen.
        var hostResolved = TournamentHostOf(session, tables, venue, out var hostWhy);
        // A blank or whitespace root falls back to BannerlordRoot().
        var bannerlordRoot = string.IsNullOrWhiteSpace(bannerlordInstallRoot)
            ? BannerlordRoot()
            : bannerlordInstallRoot;

        var extraScenes = ExtraSceneCatalogue.Load(bannerlordRoot, out var catalogueWhy);

        // Encounter and ground both get the same key, built from the event instance, so the two
        // choices are made for the same tournament.
        var encounter = AddOnEncounters.Choose(
            "arena", bannerlordRoot, addOns, loadedModules, venue, session.Reader.CampaignYear(battle)?.Year,
            tables.Regions, tables.Titles, ProvinceFeaturesOf(tables, venue), $"tournament:{window.Event.Instance}");

        var ground = TournamentGround.Choose(
            venue, session.Reader.CampaignYear(battle)?.Year, tables.Titles, tournament.History,
            tournament.CultureNames, tables.Styler.Cultures, mapping,
            s => BannerlordScenes.ModuleOfScene(bannerlordRoot, s), loadedModules,
            extraScenes,
            tables.Regions, venue is { } province ? tables.Terrain?.TerrainOf(province) : null,
            $"tournament:{window.Event.Instance}",
            ProvinceFeaturesOf(tables, venue),
            encounter,
            CultureFlavour.FlavourMaps.For(bannerlordRoot, addOns));

        var timeOfDay = (timeAndWeather ?? TimeAndWeather.AsBefore).ForTournamentRound(window.Identity?.Round, false);

        // Royal weapons are forced off when sparring, whatever the caller asked for.
        var staged = StageLive(
            session, tables, battle, 0, false, write, requestPath, hostLeaseId, bannerlordInstallRoot, null,
            1d, 2, CommanderTactics.StandInCommand.None, TroopLevelSource.Fixed, LevyStrength.Full,
            null, null, null, addOns, null, null, null, false, null,
            EngagementKind.Tournament, BoutTermsFor(sparring),
            ground.SceneId is { } sceneId ? (sceneId, ground.Name) : ((string, string)?)null,
            hostResolved, null, battleIntro, battleIntroGameMusic, commanderSpeeches, null, null, null,
            royalWeaponsEnabled && !sparring, royalWeaponGate, royalWeaponThresholds,
            japaneseRoyalWeaponsEnabled && !sparring, null, null, ground.Authored,
            null, null, null, null, null, null, null, null, null,
            prowessScaling, null, null, timeOfDay, language, bannerlordLanguage,
            null, false, null, null, false, null, 1d, 1d, null, null, null,
            shogunateEdition, null, null, null, null, null, null, null, null, null,
            ExtraGarrisonMen.None, false, sittingOut);
        // A refusal goes back untouched, with no ARENA or HOST lines added.
        if (!staged.Staged) return staged;

        var issues = staged.Issues.ToList();
        // A catalogue that would not load does not stop the staging. Its reason is appended as an
        // Info issue.
        if (catalogueWhy.Length > 0)
            issues.Add(new Issue(IssueSeverity.Info, 0, catalogueWhy));
        // Inserted at 0, 1 and 2, so ARENA, HOST and the allegiance line lead in that order, ahead
        // of StageLive's own issues. The encounter's reason appears only when the ground was not
        // authored.
        issues.Insert(0, new Issue(IssueSeverity.Info, 0,
            "ARENA: " + (ground.Authored is null ? encounter.Why + " " : string.Empty) + ground.Why + "."));
        issues.Insert(1, new Issue(IssueSeverity.Info, 0,
            staged.Request?.Duel?.HostBanner is not null
                ? $"HOST: {hostWhy}; the arena's flags fly {hostResolved!.Value.Item3}'s arms."
                : "HOST: " + hostWhy + "; the arena's flags stay as it has them."));
        issues.Insert(2, new Issue(IssueSeverity.Info, 0, AllegianceLine(battle)));
        return staged with { Issues = issues };
    }

    /// <summary>
    /// Who holds the venue's barony, or failing that its county, and the
    /// realm they rule: the host whose arms the arena flies. Null, with the
    /// reason in <paramref name="why"/>, when any of it would not read.
    /// </summary>
    private static (int Holder, string TitleKey, string RealmName, string? CultureKey)? TournamentHostOf(
        Ck3Session session, Ck3DataTables tables, int? venue, out string why)
    {
        // Without a venue there is no barony or county to look up.
        if (venue is not { } province)
        {
            why = "the bout names no venue, so its host is not known";
            return null;
        }

        var held = session.Reader.HeldTitles;
        var misses = new List<string>();
        int? holder = null;
        string? seat = null;
        // Barony first, county only when the barony gives no holder. The first rank that yields a
        // holder wins. Earlier misses are kept and reported alongside it.
        foreach (var (key, rank) in new[]
                 {
                     (tables.Titles?.BaronyKeyOfProvince(province), "barony"),
                     (tables.Titles?.CountyOf(province), "county")
                 })
        {
            if (key is null)
            {
                misses.Add($"province {province} is in no {rank} CK3's titles place");
                continue;
            }

            var title = held.ByKey(key);
            if (title is null)
            {
                misses.Add(key + " is on no title CK3 has live");
                continue;
            }

            var reading = held.HolderOf(title.Id);
            if (!reading.Held)
            {
                misses.Add($"{key}'s holder would not read ({reading})");
                continue;
            }

            holder = reading.Holder;
            seat = "the venue's " + rank + ", " + key;
            break;
        }

        if (holder is not { } host)
        {
            // Reached only when both ranks missed, so both reasons are joined.
            why = string.Join("; ", misses) + ", so its host is not known";
            return null;
        }

        var character = session.Reader.ReadCharacterFull(host);
        var who = $"{character.Name ?? "character"} ({host})";
        var along = misses.Count > 0 ? " (" + string.Join("; ", misses) + ")" : string.Empty;
        var realm = session.Reader.RealmOf(host);
        // A holder with no readable realm still fails the whole lookup, because the arena flies
        // the realm's arms, not the holder's.
        if (realm?.Display?.TitleKey is not { } titleKey)
        {
            why = $"{seat} is held by {who}{along}, whose realm would not read";
            return null;
        }

        why = $"{seat} is held by {who}{along}, whose realm is {realm.Display.Name} ({titleKey}, {realm.Display.Source})";
        // The realm's culture wins. The holder's own culture is used only when the realm names
        // none.
        return (host, titleKey, realm.Display.Name, realm.CultureKey ?? character.CultureKey);
    }

    /// <summary>
    /// Built once. Sparring terms are a copy made with `with`, so this instance keeps Sparring as
    /// it was built.
    /// </summary>
    public static RequestDuel BoutTerms { get; } = SparringWeapons.HuntsmanBoutTerms(KnightBoutTerms);
    /// <summary>
    /// A round's terms. In sparring mode the staged contest declares blunt
    /// sword-and-shield equipment; otherwise the round terms stand as they are.
    /// </summary>
    public static RequestDuel BoutTermsFor(bool sparring)
        => sparring ? BoutTerms with { Sparring = true } : BoutTerms;

    /// <summary>
    /// Who may be made royal for a round. The two flags are independent:
    /// each needs its own add-on in the set. Sparring keeps both off.
    /// </summary>
    public static (bool King, bool Roster) RoyalWeaponContentFor(
        bool contestEnabled,
        bool japaneseEnabled,
        IReadOnlyList<string>? addOns,
        bool sparring = false)
        => (contestEnabled && !sparring && addOns?.Contains("KingsArms",
                StringComparer.OrdinalIgnoreCase) == true,
            japaneseEnabled && !sparring && addOns?.Contains("ShogunsBlade",
                StringComparer.OrdinalIgnoreCase) == true);

    /// <summary>What the panel says about the weapons the contest is fought
    /// with.</summary>
    public static string BoutWeapons(RequestDuel? terms)
        => terms is null || terms.Sparring != true ? "with real weapons" : "with sparring swords and shields";

    /// <summary>
    /// The refusal that keeps a staging from acting on a bout CK3 has stopped
    /// showing, or never showed, or null to proceed. One place, so every
    /// surface refuses with the same words.
    /// </summary>
    public static string? WhyNotTheBoutToStage(
        Ck3TournamentBout? wanted, Ck3TournamentBout? fresh, string? freshWhy)
    {
        // Checks run in order: readable, same bout, the Riposte event, both aptitudes. The first
        // failure gives the message.
        if (wanted is null) throw new ArgumentNullException(nameof(wanted));
        if (fresh is null)
            return $"the bout could not be read again with CK3 held ({freshWhy}). Nothing was staged.";

        if (!BoutsAuthority.SameBout(wanted, fresh))
            return "CK3 is showing a different bout from the one the button was for. Nothing was staged.";

        // Any other event key is refused, even when it is the same bout.
        if (fresh.Event.Key != "contest_events.0862")
            return $"the bout is on {fresh.Event.Key}, not its \"Duel: Riposte\", and only Riposte is fought " +
                   "in Bannerlord. Nothing was staged.";

        // The bout's result goes back through each side's contest aptitude,
        // so a side no command can change leaves it nowhere to go.
        foreach (var head in new[] { fresh.You, fresh.Opponent })
            if (head.Readable != true)
                return $"CK3 would not let a command change {BoutsAuthority.Who(head)}'s " +
                       "contest aptitude, so the bout's result could not go back to it. " +
                       "Nothing was staged.";

        return null;
    }

    /// <summary>
    /// The refusal that keeps a staging from acting on a duel window CK3 has
    /// stopped showing, on one it was never about, or on a duel already under
    /// way, or null to proceed. One place, so every surface refuses with the
    /// same words.
    /// </summary>
    public static string? WhyNotTheDuelToStage(DuelSnapshot wanted, Ck3DuelReading fresh)
    {
        if (wanted is null) throw new ArgumentNullException(nameof(wanted));
        if (fresh is null) throw new ArgumentNullException(nameof(fresh));
        // Both conditions are needed. An Open status with no duel is refused too.
        if (fresh.Status != Ck3DuelStatus.Open || fresh.Duel is not { } window)
            return $"the duel's window could not be read again with CK3 held ({fresh.Status}: {fresh.Why}). " +
                   "Nothing was staged.";

        // Instance and both handles must match. Attacker and defender swapped counts as a
        // different window.
        if (window.InstanceId != wanted.InstanceId
            || window.Attacker.Handle != wanted.Attacker.Handle
            || window.Defender.Handle != wanted.Defender.Handle)
            return "CK3 is showing a different duel window from the one the button was for. Nothing was staged.";

        if (!DuelEligibility.Offered(window))
            return window.Round is null or 1
                ? "the duel's window is no longer the one in front, or CK3 has decided the duel. " +
                  "Nothing was staged."
                : $"the duel is in round {window.Round}: only a duel not yet fought in CK3 is fought in " +
                  "Bannerlord. Nothing was staged.";

        if (DuelEligibility.Refusal(window) is { } why)
            return why + ", so the duel stays in CK3. Nothing was staged.";

        return null;
    }

    /// <summary>
    /// The duel's terms as CK3 put them: its fatality, and each side stripped
    /// exactly when CK3 says so. No winner-controls-loser term, no host
    /// banner and no armour term are set.
    /// </summary>
    public static RequestDuel DuelTermsOf(DuelSnapshot duel)
    {
        if (duel is null) throw new ArgumentNullException(nameof(duel));
        return new RequestDuel(
            Fatality: duel.Fatality,
            AttackerStripped: duel.Attacker.Stripped is true ? true : null,
            DefenderStripped: duel.Defender.Stripped is true ? true : null,
            WinnerControlsLoser: null,
            HostBanner: null,
            HostRealm: null,
            Armoured: null);
    }

    /// <summary>
    /// What is on CK3's battle panel at a staging: the battle the panel is
    /// showing, read at its address and seen from the player's side, or a
    /// sentence saying why it could not be.
    /// </summary>
    private static PlayerBattle OnThePanel(
        Ck3Session session, DisplayedBattleReading onScreen, LivePlayer? player, int? wanted)
    {
        // Only the battle on screen is fought, so a panel that cannot name it ends here.
        if (!onScreen.Found)
            return new PlayerBattle(null, null,
                "CK3's battle panel could not say which battle it is showing — " + onScreen.Problem +
                " Only the battle on screen is fought.");

        // A readable battle is then placed on the player's side. An unreadable one gives a
        // sentence naming its combat id.
        var battle = session.Reader.ReadBattleAt(onScreen.CombatAddress, player);
        return battle is not null
            ? Ck3PlayerSide.Shown(battle, player, wanted)
            : new PlayerBattle(null, null,
                $"CK3's battle panel is showing combat {onScreen.CombatId}, which would not read, " +
                "and only the battle on screen is fought.");
    }

    /// <summary>
    /// What is on CK3's siege panel, read fresh at the staging: the same
    /// siege, the same character on this side, this siege not the one the
    /// card named, or a sentence. The panel is the last word, so a stage
    /// refuses on it rather than trusting the card's click.
    /// </summary>
    public static string? WhyNotTheSiegeToStage(
        int wanted, LiveSiege? fresh, LiveSiegeDefender? defender, LivePlayer? player, int? onScreen)
    {
        // Checked first, since without the player no side can be picked.
        if (player is null)
            return "the played character could not be read, so which side of the siege is theirs cannot " +
                   "be told. Nothing was staged.";

        if (fresh is null || defender is null)
            return $"siege 0x{wanted:X8} is no longer in CK3. Nothing was staged.";

        var pick = Ck3PlayerSide.PickSiege(fresh, defender, player);
        // Any SideIndex other than 0 or 1, including null, means the player is on neither side.
        if (pick.SideIndex is not (0 or 1))
            return $"siege 0x{wanted:X8} is not {player.Name}'s to fight: {pick.Why} Nothing was staged.";

        // A null onScreen never equals wanted, so a window that cannot say which siege it shows is
        // refused with its own words.
        if (onScreen != wanted)
            return onScreen is not { } other
                ? "CK3's siege window cannot say which siege it is showing, and only the siege on " +
                  "screen is fought. Nothing was staged."
                : $"CK3's siege window is showing siege 0x{other:X8}, not 0x{wanted:X8}, and only the " +
                  "siege on screen is fought. Nothing was staged.";

        return null;
    }
}
