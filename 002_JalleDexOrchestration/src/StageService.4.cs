/*
 * Stages one live combat read from the running CK3 session as a battle request for Bannerlord: it
 * adapts the combat, refuses it early on a gap, an unusable mapping or an unidentifiable process,
 * then picks ground, weather, banners, garrison and war context and hands everything to
 * BattleRequestBuilder. The built request is then reshaped for tournament contests and host
 * banners, its trait names are localised, and ContractValidator checks it. Every step adds info
 * issues, and the staging report lines are prepended at the end so they lead the log. Nothing is
 * written unless write is true; the request file is written first and the field-rotation record
 * after it.
 */
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;
using JalleDex.Core.Scaling;
using JalleDex.Ck3;
using JalleDex.Core.Ck3;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration;

public static partial class StageService
{
    // --- CK3 LIVE PATH ---------------------------------------------------
    // One live combat, end to end: adapted, built into a request, described line by line,
    // and written out unless the caller only wants to see it.
    private static StageOutcome StageLive(Ck3Session session, Ck3DataTables tables, LiveBattle live, int playerSideIndex, bool force,
        bool write, string? requestPath, string? hostLeaseId, string? bannerlordInstallRoot, CompressionCurve? curve = null, double menAtArmsPriority = 1.0, int commanderTacticsMultiplier = 2, CommanderTactics.StandInCommand standInCommander = default, TroopLevelSource troopLevel = default, LevyStrength levyStrength = default, ChampionFateSettings? championFate = null, LiveSiege? siege = null, int? onFieldTroops = null, IReadOnlyList<string>? addOns = null, bool? bannermen = null, bool? mainStandard = null, bool? vassalLevyBanners = null, bool dumpCombat = false,
        bool? kingsGuard = null, EngagementKind engagement = EngagementKind.Field, RequestDuel? duelTerms = null, (string SceneId, string Title)? arena = null, (int Troop, string Title, string Culture, string Heritage)? host = null,
        bool? kingsGuardFollowsKing = null, bool? battleIntro = null, bool? battleIntroGameMusic = null, string? commanderSpeeches = null,
        int? leviesInOneGroup = null, IReadOnlyCollection<string>? loadedModules = null, BattleAiChoice? battleAi = null, bool royalWeaponsEnabled = false, RoyalWeaponGate royalWeaponGate = RoyalWeaponGate.Durable, RoyalWeaponThresholds? royalWeaponThresholds = null, bool japaneseRoyalWeaponsEnabled = false, int? keepCaptureChance = null, BattlePerformanceOptions? performance = null, RequestScene? encounterScene = null, bool? fallBackOnReinforcements = null, int? cavalryReturnLossPercent = null, int? rankDepth = null, bool? holdRanksInTheFight = null, int? commanderSpeechMoralePercent = null, int? commanderSpeechHealthPercent = null, int? commanderSpeechPositiveMartial = null, bool? commanderSpeechSergeants = null, bool? medievalSpeeches = null, ProwessScaling? prowessScaling = null, int? mountedChampions = null, int? mountedKingsGuard = null, TimeAndWeather? timeAndWeather = null, string? language = null, string? bannerlordLanguage = null,
        Ck3TournamentMelee? melee = null, bool meleeSparring = false, Ck3TournamentArchery? archery = null, Ck3TournamentBout? joust = null, bool joustSparring = false, int? joustAiTraining = null, double archerPriority = 1.0, double cavalryPriority = 1.0, BannerClothDetailChoice? bannerClothDetail = null, DefensiveEquipmentStrength? defensiveSiegeEquipment = null, Ck3CombatNameReading? battleName = null, bool shogunateEdition = false, int? regionalShare = null, int? sashimono = null, int? levyMenPerBanner = null, int? menAtArmsMenPerBanner = null, bool? secondaryBanners = null, int? levyInfantryPercent = null, bool? shogun2CommanderSpeeches = null, bool? shogun2Advisor = null, int? garrisonAmount = null, ExtraGarrisonMen extraGarrisonMen = ExtraGarrisonMen.PlainLevies, bool sallyOut = false, IReadOnlyDictionary<string, IReadOnlyCollection<string>>? sittingOut = null)
    {
        // A sally is only ever a field battle fought out of a besieged holding.
        sallyOut = sallyOut && siege is not null && engagement == EngagementKind.War;

        // The player is read before anything can refuse, so a refusal still costs one read; the
        // out value is discarded and a null player is carried through to the story's ruler line.
        var player = session.Reader.ReadPlayer(out _);
        // A non-null reason ends staging at once, before adaptation, the mapping or any file is
        // touched.
        var refusal = WhyNotStageable(live);
        if (refusal is not null)
        {
            return StageOutcome.Refused(refusal);
        }

        var types = tables.Types;
        var styler = tables.Styler;
        // Adaptation returns both the model battle and the gaps met while reading rosters; the
        // knight-word helper is built from the governments, cultures, titles and faiths tables so
        // named champions get titles in their own realm's terms.
        var adapted = LiveBattleAdapter.Adapt(live, types, cultureOverride: null,
            tables.UnitNames, styler.Cultures, player, styler.Nicknames,
            new Ck3KnightWords(tables.Governments, styler.Cultures, tables.Titles, tables.Faiths));
        // Duplicate gap texts are dropped so each is reported once and the count tested below
        // means distinct gaps.
        var gaps = adapted.Gaps.Distinct().ToList();
        if (adapted.Battle is null)
        {
            return StageOutcome.Refused("the battle could not be adapted.", gaps);
        }

        // A gap is a roster we stopped reading partway, and a side staged from one holds real men as
        // zero: it then wins and writes its deaths back. Refusing is safe; guessing is not.
        if (gaps.Count > 0 && !force)
        {
            return StageOutcome.Refused(
                "staging with a gap produces a battle that is wrong in a way you would see.", gaps);
        }

        // The troop mapping is read fresh from its default path on every staging; its issues are
        // kept and joined to the log even when the mapping loads.
        var mappingPath = MappingLoader.DefaultPath();
        var loaded = MappingLoader.Load(mappingPath);
        var mapping = loaded.Item1;
        var mappingIssues = loaded.Item2;
        // Only a null mapping refuses; a mapping that loads with issues is used and its issues are
        // reported.
        if (mapping is null)
        {
            return StageOutcome.Refused(
                $"the troop mapping at {mappingPath} cannot be used.", gaps);
        }

        // The edition packs are loaded whether or not the edition is on; sittingOut and the
        // add-ons decide which packs stand, and the read issues join the log later.
        var standing = ShogunateEditionStaging.LoadPacks(shogunateEdition, tables.Files,
            bannerlordInstallRoot, addOns, sittingOut);
        var packs = standing.Packs;
        var readIssues = standing.Issues;

        // Item1 is the flavour map passed into the request options; Item2 is its read issues,
        // reported alongside the mapping's.
        var flavours = MappingLoader.Flavours(bannerlordInstallRoot, addOns);
        var flavourMap = flavours.Item1;
        var flavourReadIssues = flavours.Item2;

        // The date may be partly unread; its Year, Month and Problem are each tested where used,
        // so a missing month shows as "not read" in the weather line rather than failing.
        var date = session.Reader.CurrentDate();
        var campaignYear = session.Reader.CampaignYear(live);
        // The baseline year prefers the read date and falls back to the campaign year estimated
        // from the session; both the equipment era and the packs fielded are keyed to this one
        // year.
        var baseline = EquipmentEras.CampaignYear(date.Year, campaignYear?.Year);
        var era = EquipmentEras.ForYear(baseline);
        // Only packs in force in the baseline year are fielded; the full pack list is still kept
        // for the garrison's plain-levy year and for the WHEN line.
        var era_packs = packs.ForYear(baseline);
        // The resolver's packs come from the same baseline year, so troops resolve against the era
        // the battle is fought in.
        var resolverPacks = standing.ResolveFrom(baseline, era_packs);
        // Naming an enemy under his proper title, when one of us declared war on him.
        // Two realms at peace have no name and print none.
        var (warCast, declaredWar) = (null as Ck3WarSides, null as string);
        // Both handles stay null unless a two-sided war or a sally is staged; they are later used
        // to attach war leaders to the battle.
        int? playerWarSide = null, foreignWarSide = null;
        // Only a siege assault or a sally shows the siege's own war; a field war is read from its
        // two sides below.
        var showsOwnSiege = engagement == EngagementKind.Siege || sallyOut;
        // A field war needs exactly two sides; side 0 is taken as the player's war side and side 1
        // as the foreign one.
        if (siege is null && engagement == EngagementKind.War && live.Sides.Count == 2)
        {
            playerWarSide = live.Sides[0].Identity?.Handle;
            foreignWarSide = live.Sides[1].Identity?.Handle;
            // A missing handle is passed as -1, and declaredWar receives the reader's text about
            // the war, which is printed later as a WAR line.
            warCast = session.Reader.ReadBattleWar(playerWarSide ?? -1, foreignWarSide ?? -1, out declaredWar);
        }
        else if (siege is not null && showsOwnSiege)
        {
            // The defender may be unknown; its Why text is then used to explain why no war could
            // be named.
            var defender = session.Reader.SiegeDefender(siege);
            // With no besieger or an unknown defender no war is read at all, and warCast stays
            // null.
            warCast = siege.Besieger is null || !defender.Known ? null
                : session.Reader.ReadSiegeWar(siege.Besieger.OwnerHandle, defender.Handle, out declaredWar);
            // When the read gave no declaration text, the fallback explains which party did not
            // read: the besieger when the defender is known, otherwise the defender with its
            // reason.
            declaredWar ??= defender.Known
                ? "the besieging army did not read"
                : $"whom the siege is held against did not read ({defender.Why})";
            // A sally also fights as a two-sided field battle, so its war sides are taken the same
            // way as in an open war.
            if (sallyOut && live.Sides.Count == 2)
            {
                (playerWarSide, foreignWarSide) = (live.Sides[0].Identity?.Handle, live.Sides[1].Identity?.Handle);
            }
        }
        // Every realm on either side of the war whose arms can be shown, once per title.
        var realmSides = warCast is not null
            ? warCast.First.Concat(warCast.Second)
                .Select(handle => session.Reader.RealmOf(handle))
                .Where(realm => realm?.Display is { } display && IntroShields.ArmsBelongTo(display))
                .Select(realm => (Title: realm!.Display.TitleKey, Culture: realm.CultureKey))
                .GroupBy(pair => pair.Title, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList()
            : null;
        // A blank install root falls back to BannerlordRoot(); the resolved root is reused for
        // banners, scene choice, chronicle books and the lance install check.
        var installRoot = string.IsNullOrWhiteSpace(bannerlordInstallRoot) ? BannerlordRoot() : bannerlordInstallRoot!;
        // Banners are loaded once for the whole staging: a venue host contributes his title and
        // heritage, and realmSides adds every war realm whose arms can be shown; the catalog is
        // later used both by the builder and for host banners.
        var realmBanners = RealmBannerGenerator.LoadForBattle(
            adapted.Battle, campaignYear?.Year, null, null,
            session.ExePath, installRoot,
            session.Reader.CoatOfArmsOf, null,
            host is { } hostOwner ? new[] { (hostOwner.Title, hostOwner.Heritage) } : null,
            realmSides, tables.HeraldryFiles);
        // The heritage lookup is only supplied when the culture table exists; otherwise the
        // resolver gets null for it.
        var resolver = new TroopResolver(mapping, resolverPacks, types?.IconByType,
            styler.Cultures is { } cultureTable ? new Func<string, string>(cultureTable.HeritageOf) : null,
            standing.RegionOf, standing.Clans, standing.TraitSets);

        // Only a holding under siege, or sallying out of one, has a garrison to add.
        int? carried = engagement == EngagementKind.Siege || sallyOut ? siege?.Garrison : null;
        // The extra men are computed from the carried garrison and the amount setting, defaulting
        // to 1 when unset; with no siege or a field war the extra is 0.
        var garrisonMen = carried is { } held ? GarrisonSize.ExtraMen(held, garrisonAmount ?? 1) : 0;
        RequestGarrisonExtra? garrisonExtra = null;
        // Only a positive extra builds garrison terms; with 0 men the request carries no garrison
        // extra and the defender count is unchanged.
        if (garrisonMen > 0)
        {
            // The plain-levy year depends on the chosen extra-men kind, the baseline and the start
            // years of all packs; when it is null no separate resolver is built and the extra is
            // resolved without one.
            var at = GarrisonSize.PlainLevyYear(extraGarrisonMen, baseline, packs.Packs.Select(pack => pack.From));
            // This second resolver sees only the packs in force in the plain-levy year, so the
            // extra garrison men can wear an earlier or later era than the field army.
            var atResolver = at is { } year
                ? new TroopResolver(mapping, standing.ResolveFrom(year, packs.ForYear(year)),
                    types?.IconByType,
                    styler.Cultures is { } style ? new Func<string, string>(style.HeritageOf) : null,
                    standing.RegionOf, standing.Clans, standing.TraitSets)
                : null;
            garrisonExtra = new RequestGarrisonExtra(
                garrisonMen, extraGarrisonMen, atResolver, at);
        }

        // The side the player stands on: side 0 attacks, any other defends.
        var holder = playerSideIndex == 0 ? SideRole.Attacker : SideRole.Defender;
        // One timestamp feeds both the battle id and the request's issued time, so the two always
        // agree.
        var issuedAtUtc = DateTimeOffset.UtcNow;
        // The battle id combines the combat id, the issue time and the lease id, so restaging the
        // same combat yields a different id each time.
        var battleId = BattleRequestAttempt.CreateBattleId(live.Id, issuedAtUtc, hostLeaseId);
        // The process identity records the pid and its start ticks so a request can be matched to
        // this exact run of the game; without it nothing is published.
        var ck3Instance = ProcessInstanceIdentity.Of(session.Pid, "ck3");
        if (ck3Instance == null)
        {
            return StageOutcome.Refused(
                "the exact CK3 process instance could not be identified, so a replay-safe request was not published");
        }

        // The Host's own process instance; a lease that is no longer live is refused.
        ProcessInstanceIdentity? hostInstance = null;
        // Without a lease id the host identity stays null and both host fields in the request
        // options are null.
        if (!string.IsNullOrWhiteSpace(hostLeaseId))
        {
            // The lease is looked up in the folder of the request file, whether given or the
            // default, after it is made a full path.
            var hostFolder = Path.GetDirectoryName(Path.GetFullPath(requestPath ?? DefaultRequestPath));
            hostInstance = ProcessInstanceIdentity.OfCurrent();
            // Any one of the three failing refuses the staging: no folder, no identity for this
            // process, or a lease that is not active.
            if (string.IsNullOrEmpty(hostFolder)
                || hostInstance == null
                || !BattleRequestLease.IsActive(hostFolder, hostLeaseId!))
            {
                return StageOutcome.Refused(
                    "the active Host fight operation could not be identified, so a replay-safe request was not published");
            }
        }

        // The terrain word depends only on whether this is a duel; the ground line and the proof
        // are reused in the staging report and the story.
        var terrain = TerrainFor(tables.Terrain, live,
            engagement == EngagementKind.Duel ? "duel" : "battle",
            out var groundLine, out var groundProof);
        // How many rounds the fields of this place have already been played, so the rotation below
        // steps on from them. Only a staged war on the open map acts on it.
        var fieldRounds = engagement == EngagementKind.War
            ? FieldRoundFile.Load(out _)
            : FieldRounds.None;
        // Stays null unless the rotation below picks a field; only then is a new record saved
        // after the write.
        FieldRounds? fieldRoundsAfter = null;
        string? fieldGroundCue = null;
        string? fieldGround;
        string? fieldProof;
        RequestScene scene;
        // An authored encounter scene takes precedence over an arena, and both take precedence
        // over choosing ground by terrain.
        if (encounterScene is not null)
        {
            scene = encounterScene;
            fieldGround = $"{scene.SceneId}, authored {scene.Kind} layout {scene.Layout}.";
            fieldProof = scene.Kind == "arena" ? "the Japanese arena" : "the Japanese duel ground";
        }
        else if (arena is { } venue)
        {
            // Only the scene id is set for an arena; every other scene setting is left null and
            // false.
            scene = new RequestScene(null, venue.SceneId, null, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null);
            fieldGround = $"{venue.Title} ({venue.SceneId}), the arena the tournament's venue chooses.";
            fieldProof = venue.Title;
        }
        else
        {
            // The regional share defaults to 70 before it is clamped, and it is passed to both the
            // field and the siege scene choice.
            var share = RegionalMaps.Clamp(regionalShare ?? 70);
            // A sally takes a field scene, not a siege scene, since it is fought without walls;
            // the rotation callback is only supplied for a war.
            scene = siege is null || sallyOut ? ChooseScene(terrain, battleId, installRoot, addOns, live.Province, tables, share, out fieldGround, out fieldProof, out fieldGroundCue,
                // the field takes the first field this place has not drawn since the fields began to repeat;
                // once every candidate has been played it opens the ring afresh, so it is never a dead end
                engagement == EngagementKind.War
                    ? fields =>
                    {
                        // The rotation draws with the shared random source from the rounds already
                        // played here.
                        var (chosen, next) = FieldRotation.Next(fields, fieldRounds, Random.Shared);
                        if (chosen is not null)
                        {
                            // The new record is held, not saved, so a staging that refuses or only
                            // previews never advances the rotation.
                            fieldRoundsAfter = next;
                        }

                        return chosen;
                    }
                    : null)
                : ChooseSiegeScene(siege, battleId, installRoot, adapted.Battle.Defender, resolver, addOns, tables, loadedModules, share,
                    out fieldGround, out fieldProof);

            // The engines the holding works its walls with, when the defenders hold the walls.
            if (siege is not null && !sallyOut && defensiveSiegeEquipment is { } equipment)
            {
                // The engines are chosen from the fort level, the baseline year and the setting,
                // then turned into ids for the scene.
                scene = scene with
                {
                    DefenderMachines = JalleDex.Core.Battlefield.DefensiveSiegeEquipment
                        .For(siege.FortLevel, baseline, equipment)
                        .Select(JalleDex.Core.Battlefield.DefensiveSiegeEquipment.IdOf)
                        .ToArray()
                };
                var line = JalleDex.Core.Battlefield.DefensiveSiegeEquipment
                    .Why(siege.FortLevel, baseline, equipment);
                // The reason for the engines is appended to the ground text, after two spaces, so
                // it appears in the staging report.
                fieldGround = $"{fieldGround}  {line}";
            }
        }
        // With no conditions given, the AsBefore default supplies the harshness, rain, hour and
        // seasonal settings used below.
        var conditions = timeAndWeather ?? TimeAndWeather.AsBefore;
        // Winter, snow and regions are all read for the siege's province when there is a siege,
        // otherwise for the combat's province.
        var winter = session.Reader.ReadProvinceWinter(siege?.Province ?? live.Province);
        // The province's winter severity and its mild, normal and harsh readings are weighed with
        // the harshness percent; winterRead adds text for the weather line.
        var provinceWinter = BattleWeather.WinterAt(winter.Severity, conditions.HarshnessPercent,
            winter.Mild, winter.Normal, winter.Harsh, out var winterRead);
        var snowing = session.Reader.ReadMapSnow(siege?.Province ?? live.Province, date.Month, date.Day,
            tables.MapSnow, tables.Geography, conditions.HarshnessPercent, tables.MapSnowProblem);
        // The regions the province belongs to decide its weather and its seasons.
        var regionsOf = RegionsOf(siege?.Province ?? live.Province, tables, out var regionLine);
        // The weather is seeded by the battle id, so restaging the same battle id decides the same
        // weather; a desert map and the snow reading both feed the choice.
        var weather = BattleWeather.Decide(provinceWinter, date.Month, regionsOf,
            BattleWeather.IsDesertMap(scene.Terrain, scene.SceneId, terrain),
            battleId, conditions.RainPercent, snowing.White);
        // Seasonal ground is only chosen when the setting is on; otherwise null is passed and the
        // scene keeps its own ground.
        var seasonalGround = conditions.SeasonalGround
            ? BattleSeason.Ground(date.Month, date.Day, regionsOf) : null;
        // Dressing applies the weather, the seasonal ground and the hour to the scene; everything
        // after this uses the dressed scene.
        scene = BattleWeather.Dress(scene, weather, seasonalGround, conditions.Hour, conditions.RandomTimeOfDay);
        // The season line joins the weather reason, the winter, the snow, the month or why it did
        // not read, and the region line, then ends with the chosen season, summer when the scene
        // has none.
        var season = $"{weather.Why} ({winter.Why}{winterRead}; {snowing.Why}; month {(date.Month?.ToString() ?? $"not read: {date.Problem}")}{regionLine})" +
            $" -> season {scene.Season ?? "summer"}";
        // The suffix notes seasonal ground only when it is on but the weather set no season, and
        // notes when it is off.
        var ground = conditions.SeasonalGround
            ? (weather.Season is null ? " (seasonal ground)" : string.Empty)
            : " (seasonal ground off)";
        // Rain, snow and light are only described when the weather changes anything; otherwise the
        // line says there is none.
        var atmosphere = weather.Changes
            ? $", rain {Amount(scene.Rain)}, snow {Amount(scene.Snow)}, light {scene.Atmosphere ?? "the hour's own"}"
            : ", no rain or snow";
        var weatherLine = $"{season}{ground}{atmosphere}";
        var light = $"{conditions.Hour}:00, {conditions.HourWhy}";
        // The levy and peasantry names are taken from the titles table and passed into the request
        // options.
        var levyName = LevyName(tables.Titles);
        var compression = curve ?? CompressionCurve.Default;
        // The garrison extra is counted with the defenders, so the compression below sizes the
        // fight with the extra men included.
        var defenderSoldiers = adapted.Battle.Defender.Soldiers + garrisonMen;
        // The total is the number of men the compression curve fields for both sides together;
        // with no curve given the default curve is used.
        var total = compression.TotalFor(adapted.Battle.Attacker.Soldiers, defenderSoldiers);
        // Royal weapon content is chosen from both enable flags and the add-ons, with a sparring
        // duel passed as its own case.
        var (royalWeapons, japaneseRoyalWeapons) = RoyalWeaponContentFor(royalWeaponsEnabled, japaneseRoyalWeaponsEnabled, addOns, duelTerms?.Sparring == true);
        // Court grandeur is read for each owner only when the royal weapon rules call for a court;
        // otherwise the adapted battle is used as it is.
        var battle = RoyalWeapons.NeedsCourt(kingsGuard.GetValueOrDefault(), engagement, royalWeapons, japaneseRoyalWeapons)
            ? adapted.Battle.WithCourts(owner => session.Reader.ReadCourtGrandeur(owner).ToModel())
            : adapted.Battle;

        // The game's commander speeches in the Japanese regions name the primary heirs.
        if (engagement is EngagementKind.War or EngagementKind.Siege
            && shogun2CommanderSpeeches != false
            && CommanderSpeechPresentation.IsEnabled(commanderSpeeches!)
            && regionsOf("world_asia_japan"))
        {
            battle = battle.WithPrimaryHeirs(session.Reader.ReadPrimaryHeir);
        }

        // War leaders are only attached to a field war or a sally with exactly two sides, the same
        // condition under which the war side handles were set.
        if ((siege is null || sallyOut) && engagement == EngagementKind.War && live.Sides.Count == 2)
        {
            battle = battle.WithWarLeaders(warCast, playerWarSide, foreignWarSide);
        }

        // A name comes from the game: the realm's own name where it has one, else the person's.
        var warNames = new Dictionary<int, string>();
        // The names found are cached per handle in warNames, which is also handed to the story
        // war, so each realm is read once and named the same in both.
        var warWords = warCast?.InWords(
            handle =>
            {
                // A realm's own name is tried first; only when it is null is the character read
                // and his name used.
                if (!warNames.TryGetValue(handle, out var known))
                {
                    known = session.Reader.RealmNameOf(handle) ?? session.Reader.ReadCharacterFull(handle).Name;
                    warNames[handle] = known;
                }

                return known;
            },
            handle => session.Reader.RealmOf(handle)?.Display is { } display && IntroShields.ArmsBelongTo(display)
                ? realmBanners.Catalog.Resolve(display)
                : null,
            handle => session.Reader.RealmOf(handle)?.Display);

        // An unset intro flag counts as off.
        var battleIntroOn = battleIntro.GetValueOrDefault();
        var bowmen = tables.UnitNames is { } unitNames && unitNames.Knows("bowmen") ? unitNames.Display("bowmen") : null;
        var peasantryName = PeasantryName(tables.Titles);
        // The fate settings are copied so that the builder never shares the caller's settings
        // object.
        var fate = (championFate ?? new ChampionFateSettings()).Copy();
        // Only a duel drops the speech, group, AI and performance settings; jousts, melees and
        // archery keep them.
        var notDuel = engagement != EngagementKind.Duel;
        // The on-field budget is clamped differently for a siege.
        int? onField = onFieldTroops is { } troops ? OnFieldBudget.ClampRequest(troops, engagement == EngagementKind.Siege) : null;
        // Off is sent as null rather than false, and music is only true when the intro itself is
        // on.
        bool? intro = battleIntroOn ? true : null;
        bool? introMusic = battleIntroOn && battleIntroGameMusic.GetValueOrDefault() ? true : null;
        string? speeches = notDuel ? commanderSpeeches : null;
        // Morale and health percents are held to 0 to 200 and the positive martial to 0 to 100; an
        // unset value stays null.
        int? speechMorale = notDuel && commanderSpeechMoralePercent is { } morale ? Math.Clamp(morale, 0, 200) : null;
        int? speechHealth = notDuel && commanderSpeechHealthPercent is { } health ? Math.Clamp(health, 0, 200) : null;
        int? speechMartial = notDuel && commanderSpeechPositiveMartial is { } martial ? Math.Clamp(martial, 0, 100) : null;
        bool? speechSergeants = notDuel ? commanderSpeechSergeants : null;
        bool? medieval = notDuel ? medievalSpeeches : null;
        int? joustTraining = engagement == EngagementKind.Joust ? joustAiTraining : null;
        // The levies-per-group setting is clamped the same way whatever its source.
        int? leviesPerGroup = notDuel && leviesInOneGroup is { } perGroup ? LevyGroups.ClampPerGroup(perGroup) : null;
        BattleAiChoice? ai = notDuel ? battleAi : null;
        BattlePerformanceOptions? performanceOptions = notDuel ? performance : null;
        // War elephants are on only when their add-on is listed, matched without regard to case.
        var warElephants = addOns is not null && addOns.Contains("JalleDexWarElephants", StringComparer.OrdinalIgnoreCase);
        // Every setting settled above is passed positionally here, so the order of arguments must
        // match RequestOptions; the banner catalog travels alongside so the builder can attach
        // arms.
        var built = BattleRequestBuilder.Build(battle, resolver, new RequestOptions(
            battleId, issuedAtUtc, holder, total, $"ck3.exe pid {session.Pid}", scene, levyName,
            ck3Instance.Pid, ck3Instance.StartedUtcTicks, hostInstance?.Pid, hostInstance?.StartedUtcTicks, hostLeaseId,
            menAtArmsPriority, commanderTacticsMultiplier, CommanderTactics.ForStandIn(standInCommander),
            TroopLevel.BonusForYear(troopLevel, baseline), ArmouredLevies.BandForYear(levyStrength, baseline), fate, engagement,
            onField, bannermen, mainStandard, vassalLevyBanners, kingsGuard, kingsGuardFollowsKing, intro, introMusic,
            leviesPerGroup, ai, fallBackOnReinforcements, cavalryReturnLossPercent,
            royalWeapons, royalWeaponGate, royalWeaponThresholds, baseline, japaneseRoyalWeapons, keepCaptureChance,
            performanceOptions, siege?.FortLevel, speeches, speechMorale, speechHealth, speechMartial, speechSergeants, medieval,
            prowessScaling, joustTraining, levyMenPerBanner, menAtArmsMenPerBanner, secondaryBanners,
            archerPriority, cavalryPriority, levyInfantryPercent, bowmen, mountedChampions, mountedKingsGuard,
            bannerClothDetail, standing.SashimonoFor(baseline, sashimono), flavourMap, warElephants,
            rankDepth, holdRanksInTheFight, shogun2CommanderSpeeches, shogun2Advisor, garrisonExtra, peasantryName, sallyOut),
            realmBanners.Catalog);

        // The issues are gathered in a fixed order: mapping, pack and flavour reads, banners, the
        // builder, the adapter's distinct remarks, the compression description, and the war text
        // when there is one.
        var issues = mappingIssues
            .Concat(readIssues)
            .Concat(flavourReadIssues)
            .Concat(realmBanners.Issues)
            .Concat(built.Issues)
            .Concat(adapted.Remarks.Distinct().Select(remark => new Issue(IssueSeverity.Info, 0, remark)))
            .Concat(new[] { new Issue(IssueSeverity.Info, 0, compression.Describe(adapted.Battle.Attacker.Soldiers, defenderSoldiers)) })
            .Concat(declaredWar is null ? Array.Empty<Issue>() : new[] { new Issue(IssueSeverity.Info, 0, "WAR: " + declaredWar) })
            .ToList();

        // The summary heads the log; tournament contests and duels describe their entrants, a
        // siege describes walls, garrison and besiegers, and any other combat its game state.
        string summary;
        switch (engagement)
        {
            case EngagementKind.Joust:
                summary = $"JOUST {live.Id}: two actual paired CK3 riders, round {joust?.Identity?.Round}; "
                    + "mounted passes decide the winner, while CK3 retains its bracket and consequences.";
                break;
            case EngagementKind.Duel:
            {
                var bout = duelTerms?.Tournament == true;
                // Each side contributes its first hero, or "nobody", with its role in lower case;
                // with no request no opponents are listed.
                var opponents = built.Request?.Sides.Select(side =>
                        $"{side.Heroes?.FirstOrDefault()?.Name ?? "nobody"} ({side.Role.ToString().ToLowerInvariant()})")
                    ?? Array.Empty<string>();
                // A tournament bout names its weapons and fights to a knockout; a plain duel is
                // described without weapons.
                summary = $"{(bout ? "BOUT" : "DUEL")} {live.Id}: "
                    + string.Join(" against ", opponents)
                    + (bout
                        ? $". Two people and no men, {BoutWeapons(duelTerms!)}, to a knockout; the result goes back through CK3's own roll for the bout."
                        : ". Two people and no men; the result goes back through CK3's own duel.");
                break;
            }
            case EngagementKind.Archery:
                summary = $"ARCHERY {live.Id}: {archery?.Entrants.Count ?? 0} actual qualified CK3 contestants, "
                    + "individual target scores and shoot-offs; the earned podium is returned at CK3's own phase end.";
                break;
            case EngagementKind.Melee:
                summary = $"MELEE {live.Id}: actual CK3 teams, {live.Sides.Sum(side => side.Armies.Sum(army => army.Regiments.Count))} "
                    + "named entrants, no army scaling; the winning team is returned at CK3's own phase end.";
                break;
            default:
                // The garrison is described from side 1's first army, which is taken here as the
                // holding's side.
                if (siege is not null)
                {
                    // The holder line needs both the owner's name and culture; if either is
                    // missing the line says the culture is unread.
                    var garrisonArmy = live.Sides[1].Armies.FirstOrDefault();
                    string holderLine;
                    if (garrisonArmy?.OwnerName is { } ownerName && garrisonArmy.CultureName is { } cultureName)
                    {
                        // With a commander the garrison is led by him; without one, a player
                        // holding the walls gets the best champion or the City Guard Commander, an
                        // enemy garrison with knights gets its best champion, and otherwise it has
                        // nobody.
                        var command = garrisonArmy.HasCommander
                            ? $"commanded by him in person ({live.GarrisonNote}), "
                            : playerSideIndex == 1
                                ? $"with no commander of CK3's ({live.GarrisonNote}): the best champion at home leads, or with none the City Guard Commander, "
                                : garrisonArmy.Regiments.Any(regiment => regiment.Kind == RegimentKind.Knights)
                                    ? $"with no commander of CK3's ({live.GarrisonNote}): the best champion at home leads, "
                                    : $"commanded by NOBODY ({live.GarrisonNote}), ";
                        holderLine = $"of {ownerName}'s ({cultureName}), {command}";
                    }
                    else
                    {
                        holderLine = "OF AN UNREAD CULTURE - the holding's holder did not resolve, ";
                    }

                    // The siege handle is shown as eight hex digits of its unsigned value, and a
                    // phase length read as 0 or less is flagged.
                    summary = $"SIEGE 0x{(uint)siege.Handle:X8} of province {siege.Province}: fort level {siege.FortLevel} "
                        + $"-> castle level {SiegeGround.UpgradeLevelFor(siege.FortLevel)}, garrison {siege.Garrison} of {siege.GarrisonMaxMen} fielded as {DescribeGarrison(live.Sides[1])} "
                        + holderLine
                        + $"besieged by {siege.Besiegers.Count} army(ies) "
                        + "(" + string.Join(", ", siege.Besiegers.Select(army => army.OwnerName ?? $"character {army.OwnerHandle}"))
                        + ": " + siege.BesiegersNote + "), "
                        + $"breach level {siege.BreachLevel}, progress {siege.Progress:F2} on day "
                        + $"{siege.PhaseDay} of {siege.PhaseDays:F0}"
                        + (siege.PhaseDays <= 0d ? " (phase length read as 0)" : string.Empty)
                        + (playerSideIndex == 1
                            ? ". YOU HOLD THE WALLS: after the fight the besiegers' losses and fates, your own and your champions' fates and the stationed regiment's losses are written back, and the garrison's dead if it beats the assault back."
                            : ". After the fight the BESIEGER's losses and fates are written back, and the fates of the lord on the walls and his champions, and the garrison's dead if it beats the assault back.");
                }
                else
                {
                    // Whether CK3 has begun resolving decides whether the two sides are described
                    // as already bloodied or at full strength.
                    summary = $"combat {live.Id} is {live.StateName} (state {live.State}), address 0x{live.Address:X}"
                        + (live.IsReadyToFight
                            ? " — CK3 has begun resolving it, so both sides have already taken losses."
                            : " — CK3 has not ticked it yet, so both sides are still at full strength.");
                }

                break;
        }

        // The summary goes first for now; the report lines prepended later push it down behind
        // them.
        issues.Insert(0, new Issue(IssueSeverity.Info, 0, summary));
        if (sallyOut)
        {
            // The sally note is placed directly after the summary.
            issues.Insert(1, new Issue(IssueSeverity.Info, 0,
                $"SALLY: Defensive Siege sallies out into field battle is on, so the walls of province {siege!.Province} "
                + "come out to fight the besiegers in the field, on the holding's own ground: the garrison, the men-at-arms stationed there and the champions at home, led as the walls would be. A field battle in Bannerlord, with no walls, engines or keep; its result goes back to CK3 as the siege's assault would."));
        }

        // The raw combat dump is appended last, after every other line gathered so far.
        if (dumpCombat)
        {
            issues.Add(new Issue(IssueSeverity.Info, 0, Dump(session, live, battleId, styler, tables.Terrain)));
        }

        // A null request is returned with the issues and gaps but no path, so the caller still
        // sees why the builder failed.
        if (built.Request is null)
        {
            return new StageOutcome(null, null, issues, gaps, "the request builder would not produce a battle.", null, null);
        }

        // Duel terms are attached first; each contest below clears the contests before it, so if
        // several are given the last one applied, the joust, is the one kept.
        var request = duelTerms is not null ? built.Request with { Duel = duelTerms } : built.Request;
        // A melee needs terms built from the request's sides; if they cannot be built the whole
        // staging is refused with that reason.
        if (melee is not null)
        {
            var meleeTerms = MeleeTermsFor(melee, request.Sides, meleeSparring, out var meleeRefusal);
            if (meleeTerms is null)
            {
                return StageOutcome.Refused(meleeRefusal);
            }

            request = request with { Duel = null, Melee = meleeTerms };
        }

        // Archery replaces any duel or melee terms.
        if (archery is not null)
        {
            var archeryTerms = ArcheryTermsFor(archery, request.Sides, out var archeryRefusal);
            if (archeryTerms is null)
            {
                return StageOutcome.Refused(archeryRefusal);
            }

            request = request with { Duel = null, Melee = null, Archery = archeryTerms };
        }

        // A joust replaces every other contest's terms.
        if (joust is not null)
        {
            var joustTerms = JoustTermsFor(joust, request.Sides, out var joustRefusal);
            if (joustTerms is null)
            {
                return StageOutcome.Refused(joustRefusal);
            }

            // Sparring is set after the terms are built so it always follows the caller's setting.
            joustTerms = joustTerms with { Sparring = joustSparring };
            var riders = request.Sides.SelectMany(side => side.Heroes).ToArray();
            // A lance module is only chosen when there are riders and the joust pack is among the
            // loaded modules; the install check tells whether the lances are ready.
            if (riders.Length != 0 && JoustEquipment.PackLoaded(loadedModules))
            {
                var lancesReady = VlandianLancesInstall.Status(installRoot, true, null).Ready;
                joustTerms = joustTerms with { LanceModule = JoustEquipment.ModuleFor(riders, lancesReady, loadedModules) };
            }

            request = request with { Duel = null, Melee = null, Archery = null, Joust = joustTerms };
        }

        // The venue's host flies his own banner over a duel or a tournament contest.
        if (host is { } venueHost)
        {
            // Each of the four contest kinds gets the host's banner only when it is present and
            // his title has a banner in the catalog; the host's culture is set as the host realm.
            if (request.Duel is { } duel && realmBanners.Catalog.ForTitle(venueHost.Title) is { } duelBanner)
            {
                request = request with { Duel = duel with { HostBanner = duelBanner, HostRealm = venueHost.Culture } };
            }

            if (request.Melee is { } hostedMelee && realmBanners.Catalog.ForTitle(venueHost.Title) is { } meleeBanner)
            {
                request = request with { Melee = hostedMelee with { HostBanner = meleeBanner, HostRealm = venueHost.Culture } };
            }

            if (request.Archery is { } hostedArchery && realmBanners.Catalog.ForTitle(venueHost.Title) is { } archeryBanner)
            {
                request = request with { Archery = hostedArchery with { HostBanner = archeryBanner, HostRealm = venueHost.Culture } };
            }

            if (request.Joust is { } hostedJoust && realmBanners.Catalog.ForTitle(venueHost.Title) is { } joustBanner)
            {
                request = request with { Joust = hostedJoust with { HostBanner = joustBanner, HostRealm = venueHost.Culture } };
            }
        }

        // Place and county each get their own tongue, which both the names and the region below
        // depend on.
        var placeTongue = PlaceTongue(session, tables.Titles, live, out var placeLine);
        issues.Add(new Issue(IssueSeverity.Info, 0, "PLACE: " + placeLine));
        var place = Place(tables.Titles, live, placeTongue);
        var countyTongue = CountyTongue(session, tables.Titles, live, out var countyLine);
        issues.Add(new Issue(IssueSeverity.Info, 0, "COUNTY: " + countyLine));
        // The name rule is kept for the NAME line whether or not CK3's own name is read.
        var named = Named(tables.Titles, live, placeTongue, countyTongue, out var nameRule);
        // CK3's own battle-name function, called in CK3, for the name and nothing else.
        string? sourcedName = engagement == EngagementKind.War ? battleName?.For(session.Memory, live) : null;
        // The NAME line shows CK3's own name when it was read, says why it was not for a war, and
        // otherwise gives only the rule.
        issues.Add(new Issue(IssueSeverity.Info, 0, sourcedName is not null
            ? $"NAME: \"{sourcedName}\", in CK3's own words (its battle-name function, called in CK3); by its rule from the files it would read: {nameRule}"
            : engagement == EngagementKind.War
                ? $"NAME: CK3's own words were not had ({(battleName is null ? "the call did not run or was refused, said above" : "they were read for another battle")}), so by CK3's rule from its files: {nameRule}"
                : "NAME: " + nameRule));
        // The de jure lookup is only supplied when the titles table exists.
        var deJure = tables.Titles is { } titles ? new Func<int, IReadOnlyList<string>>(titles.DeJureOfProvince) : null;
        // The chronicle book is chosen from the lands found under the install root for this
        // province.
        var book = ChronicleBooks.Of(ChronicleBooks.Lands(installRoot), live.Province, tables.Regions, deJure, out var bookLine);
        issues.Add(new Issue(IssueSeverity.Info, 0, "BOOK: " + bookLine));

        // The story year prefers the read date and falls back to the campaign year; a siege adds
        // the holder from side 1's first army when there are at least two sides.
        var story = BattleStory.Staged(request, place, date.Year ?? campaignYear?.Year, groundProof, fieldProof,
            siege is null
                ? null
                : new StorySiege(live.Sides.Count > 1 ? live.Sides[1].Armies.FirstOrDefault()?.OwnerName : null, siege.FortLevel),
            date.InWords) with { Ck3BattleName = sourcedName };
        // The field ground cue is only kept when no proof names the ground.
        story.FieldGround = fieldProof is null ? fieldGroundCue : null;
        story.Region = Region(tables.Titles, live, placeTongue, countyTongue);
        story.County = County(tables.Titles, live, countyTongue);
        story.Named = named;
        story.Country = Country(tables.Titles, live);
        // The player's war handle is only taken when the player's side index lies within the
        // combat's sides; otherwise null is passed.
        story.War = StoryWar.Staged(warWords, warCast,
            playerSideIndex >= 0 && playerSideIndex < live.Sides.Count ? live.Sides[playerSideIndex].Identity?.Handle : null,
            warNames);
        story.Province = live.Province;
        story.Book = book;
        // The player, if read, is found in the adapted battle for the chronicle's ruler line.
        story.Player = StoryPlayer.Of(player?.Handle, player?.Name, adapted.Battle);
        issues.Add(new Issue(IssueSeverity.Info, 0, story.Player is { } ruler
            ? $"RULER: kept under {ruler.Name} (character {ruler.Handle}), dynasty {ruler.Dynasty ?? "not read"}, house {ruler.House ?? "not read"}."
            : "RULER: who you are playing did not read, so the chronicle keeps it with the earlier battles."));

        (request, story) = StagedLanguage.Apply(request, story, date, language, warWords, bannerlordLanguage);
        // The clan-era flag is set only for this book when a year was read and the edition has the
        // named tab starting no later than that year; a tab with no start counts, and for example
        // a tab from 1467 flags a heading in 1500 but not one in 1400.
        if (request.Heading is { } heading && heading.Book == "ShogunsBlade" && date.Year is { } headingYear
            && standing.Edition is { } edition
            && edition.Tabs.Any(tab => tab.Id == "early_sengoku" && !(tab.From > headingYear)))
        {
            request = request with { Heading = heading with { Shogun2ClanEra = true } };
        }

        issues.Add(new Issue(IssueSeverity.Info, 0,
            $"LANGUAGE: the fight is shown in {request.Language} (Bannerlord's language {bannerlordLanguage ?? "did not read"}); "
            + $"the log and the chronicle in {story.Language}."));

        // Traits carry CK3's own names where its localisation has a plain one.
        if (tables.Titles is { } traitNames)
        {
            request = request with
            {
                Sides = request.Sides.Select(side => side with
                {
                    Heroes = side.Heroes.Select(hero => hero.Traits is null
                        ? hero
                        : hero with
                        {
                            Traits = hero.Traits.Select(trait =>
                            {
                                // Each trait key is looked up with a "trait_" prefix in the
                                // localisation.
                                var text = traitNames.Text("trait_" + trait.Key);
                                // Text containing '[' or '$' is kept out, so only a plain
                                // localised name replaces the trait's own name.
                                return text is null || text.IndexOf('[') >= 0 || text.IndexOf('$') >= 0
                                    ? trait
                                    : trait with { Name = text };
                            }).ToList()
                        }).ToList()
                }).ToList()
            };
        }

        // Each melee team's entrants are refreshed from the side with its role, so the renamed
        // traits reach the teams too; Single means each role must match exactly one side.
        if (request.Melee is { } meleeRequest)
        {
            request = request with
            {
                Melee = meleeRequest with
                {
                    Teams = meleeRequest.Teams
                        .Select(team => team with { Entrants = request.Sides.Single(side => side.Role == team.Role).Heroes })
                        .ToList()
                }
            };
        }

        // Archery entrants are likewise rebuilt from every side's heroes after the trait names
        // changed.
        if (request.Archery is { } archeryRequest)
        {
            request = request with
            {
                Archery = archeryRequest with { Entrants = request.Sides.SelectMany(side => side.Heroes).ToList() }
            };
        }

        // Validation runs on the final request, after every change; any problem returns no request
        // and lists all problems in the reason.
        var problems = ContractValidator.Problems(request);
        if (problems.Count > 0)
        {
            return new StageOutcome(null, null, issues, gaps,
                $"Bannerlord would not take it ({string.Join("; ", problems)}).", null, null);
        }

        // The report lines are prepended, so the summary and every earlier line follow them.
        issues.InsertRange(0, BattleReport.Staging(request, live, place, groundLine, fieldGround)
            .Select(reportLine => new Issue(IssueSeverity.Info, 0, reportLine)));
        // Indexes 2 to 8 count from the start of the just-prepended report, so these lines sit
        // after its first two lines, in this order.
        issues.Insert(2, new Issue(IssueSeverity.Info, 0,
            $"WHEN:  {baseline} AD — {EquipmentEras.DisplayName(era)}; "
            + (date.Year.HasValue
                ? "date read from CK3"
                : campaignYear.HasValue ? "year estimated from character ages" : "date unavailable; conservative baseline")
            + "; fielding " + Describe(era_packs, packs)));
        // The DATE line shows the story's date when read, otherwise the read problem and the date
        // the heading carries.
        issues.Insert(3, new Issue(IssueSeverity.Info, 0, story.Date is { } storyDate
            ? $"DATE:  {storyDate}, read from CK3"
            : $"DATE:  not read ({date.Problem}), so the heading says {request.Heading?.Date ?? "no date"}"));
        var headingWar = request.Heading?.War;
        // With no heading war the line explains why: a war was read but its name or sides did not,
        // or the declared-war text, or that this is not a battle or siege.
        issues.Insert(4, new Issue(IssueSeverity.Info, 0, headingWar is null
            ? $"HEADING WAR:  none ({(warCast is not null ? "its name or its sides did not read" : declaredWar ?? "not a battle or a siege")})"
            : $"HEADING WAR:  {headingWar.Name}; attacking: {string.Join(", ", headingWar.Attackers.Select(WithArms))}; "
              + $"defending: {string.Join(", ", headingWar.Defenders.Select(WithArms))}"
              + (headingWar.Ledger is { } ledger ? "; " + LedgerInWords(ledger) : "; no ledger")));
        issues.Insert(5, new Issue(IssueSeverity.Info, 0, "WEATHER:  " + weatherLine));
        issues.Insert(6, new Issue(IssueSeverity.Info, 0, "TIME OF DAY:  " + light));
        // The edition line is given each realm's culture key with its culture as the resolver sees
        // it.
        var editionLine = ShogunateEditionStaging.Line(standing, baseline,
            adapted.Battle.Sides
                .SelectMany(side => side.Realms)
                .Select(realm => (realm.CultureKey, resolver.ResolveCulture(realm.CultureKey, realm.CultureName, realm.HeritageKey))));
        // The sashimono line is only considered when there is an edition line, so it always sits
        // right after it.
        if (editionLine is not null)
        {
            issues.Insert(7, new Issue(IssueSeverity.Info, 0, editionLine));
            var sashimonoLine = ShogunateEditionStaging.SashimonoLine(standing, baseline, sashimono, engagement);
            if (sashimonoLine is not null)
            {
                issues.Insert(8, new Issue(IssueSeverity.Info, 0, sashimonoLine));
            }
        }

        // A preview returns the full request, issues and story but no path, and neither the
        // request nor the field record is written.
        if (!write)
        {
            return new StageOutcome(request, null, issues, gaps, null, story, warCast);
        }

        var path = requestPath ?? DefaultRequestPath;
        // The request is written atomically before the field record is saved, so a failing save
        // leaves a written request and only an info line.
        AtomicFile.WriteAllText(path, ContractJson.Request(request));
        // A failed save does not stop the staging; it is reported, and the same field may be drawn
        // again next time.
        if (fieldRoundsAfter is not null && !FieldRoundFile.Save(fieldRoundsAfter, out var fieldProblem))
        {
            issues.Add(new Issue(IssueSeverity.Info, 0,
                $"FIELD: {fieldProblem}; the next battle on this ground may draw this field again."));
        }

        return new StageOutcome(request, path, issues, gaps, null, story, warCast);

        // Builds a realm's entry for the HEADING WAR line: the name alone, or the name followed by
        // arms, liege, contribution and losses in that order, listing only those present.
        static string WithArms(RequestWarRealm realm)
        {
            var notes = new List<string>();
            if (!string.IsNullOrWhiteSpace(realm.Banner?.Code))
            {
                notes.Add("arms");
            }

            if (realm.VassalOf is { } liege)
            {
                notes.Add($"vassal of {liege}");
            }

            if (realm.Contribution is { } contribution)
            {
                notes.Add($"contribution {contribution}");
            }

            if (realm.BattleLosses is { } lost)
            {
                notes.Add($"lost {lost}");
            }

            // With no notes only the name is returned, without parentheses.
            return notes.Count != 0 ? $"{realm.Name} ({string.Join(", ", notes)})" : realm.Name;
        }

        // Spells out both sides' losses, knights, commanders, siege deaths and battles won, then
        // the war score parts from the attackers' view, each unread part shown as "unread" and an
        // unknown total as "unknown".
        static string LedgerInWords(RequestWarLedger ledger) =>
            $"attackers lost {ledger.Attackers.BattleLosses} in battle, {ledger.Attackers.Attrition} to attrition, "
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
}
