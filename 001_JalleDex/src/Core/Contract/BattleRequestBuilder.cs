/*
 * Turns a battle that has already been read into a BattleRequest plus a list of issues, and never
 * reads or writes a file. Build settles the player's side first. It then runs Stage, which sizes
 * the shared troop budget through BattleScaler, builds both sides through BuildSide and refuses
 * any handle read on both sides. When KingsGuard men are planned, GuardMen counts them and Stage
 * runs a second time so the budget reserves them. The kept sides then pass through
 * PlanKingsGuards, PlanRoyalWeapons and the overflow and war reports, every step adding to one
 * issue list, and any Error-severity issue ends the build with a null request.
 */
using System.Globalization;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Mapping;
using JalleDex.Core.Scaling;

namespace JalleDex.Core.Contract;

/// <summary>
/// Turns a CK3 battle into a <see cref="BattleRequest"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Nothing here reads a file and nothing here writes one.</b> It turns a battle that was already
/// read into a request, and returns the request with the issues to print; the caller decides where
/// the JSON goes.
/// </para>
/// <para>
/// <b>What it does</b>, in order: choose the player's side; size the shared troop budget; scale every
/// regiment and levy into it; then stage each side's force — its men-at-arms, its levies and levy
/// bowmen, its commanders and knights, and each realm's banner, King's Guard and royal weapons.
/// </para>
/// <para>
/// Characters are matched by CK3's handle: one handle read twice on one side is one person, staged
/// once; one handle read on both sides refuses the battle.
/// </para>
/// </remarks>
public static class BattleRequestBuilder
{
    /// <inheritdoc cref="BuildResult"/>
    public static BuildResult Build(
        Ck3Battle battle,
        TroopMapping mapping,
        RequestOptions options,
        RealmBannerCatalog? realmBanners = null
    ) => Build(battle, new TroopResolver(mapping), options, realmBanners);

    /// <inheritdoc cref="BuildResult"/>
    public static BuildResult Build(
        Ck3Battle battle,
        TroopResolver resolver,
        RequestOptions options,
        RealmBannerCatalog? realmBanners = null
    )
    {
        // A null battle or resolver throws ArgumentNullException before any issue is gathered.
        ArgumentNullException.ThrowIfNull(battle);
        ArgumentNullException.ThrowIfNull(resolver);

        // Every issue the caller receives ends up here, in this order: player-side issues, then
        // the kept staging pass, then guards, weapons, overflow and war, and last the unmapped
        // cultures.
        var issues = new List<Issue>();
        // Ordinal comparison, so culture names that differ only in case are reported as separate
        // entries.
        var unmapped = new HashSet<string>(StringComparer.Ordinal);

        // Who we are, decided once, before anything is staged.
        if (!TryResolvePlayerSide(battle, options, issues, out var playerSide))
            return new BuildResult(null, issues);

        // The staging pass writes to its own lists so that a pass thrown away below leaves no
        // issues or cultures behind.
        var stageIssues = new List<Issue>();
        var stageUnmapped = new HashSet<string>(StringComparer.Ordinal);
        // The first pass reserves no KingsGuard men, because the guards cannot be decided until
        // the sides exist.
        var staged = Stage(battle, resolver, options, realmBanners, playerSide, (0, 0), stageIssues, stageUnmapped);

        // The KingsGuard's men come out of the same budget, and the scale depends on them, so stage
        // once, learn how many men the guards are, and stage again with them.
        (int Attacker, int Defender) guards = staged.Refused ? (0, 0) : GuardMen(battle, staged.Sides, resolver, options);
        // The second pass runs only when some guard is planned. Example: GuardMen returns (20, 0),
        // so Stage runs again with 20 more men reserved on the attacker before its troops are
        // scaled, and the scale can shrink.
        if (guards.Attacker + guards.Defender > 0)
        {
            // Fresh lists, so the first pass's BUDGET line and unmapped cultures are dropped and
            // each is reported once, from the pass that is kept.
            stageIssues = [];
            stageUnmapped = new HashSet<string>(StringComparer.Ordinal);
            staged = Stage(battle, resolver, options, realmBanners, playerSide, guards, stageIssues, stageUnmapped);
        }
        // Only the kept pass's issues and cultures are merged, after the player-side issues
        // already in the list.
        issues.AddRange(stageIssues);
        unmapped.UnionWith(stageUnmapped);
        // Refused covers any Error raised while staging, including a handle read on both sides and
        // the conflicting readings Consolidate refuses within one side.
        if (staged.Refused)
            return new BuildResult(null, issues);
        // The scale reported in the request comes from the kept pass and is rounded to six
        // decimals when written.
        var sceneScale = staged.Scale;
        // Guards are attached before royal weapons, and both happen before ReportOverflow, so
        // guard men on the realms count toward the cap check.
        var sides = PlanKingsGuards(battle, staged.Sides, resolver, options, issues);
        sides = PlanRoyalWeapons(battle, sides, resolver, options, issues);
        // Going over the cap adds only an Info line; it never refuses the battle.
        ReportOverflow(sides, options.MaxTotalTroops, issues);
        ReportTheWar(battle, sides, playerSide, issues);

        // Sorted ordinally so the report order does not depend on the hash set. Each line names
        // the mapping's default culture that was used in its place.
        foreach (var culture in unmapped.OrderBy(static c => c, StringComparer.Ordinal))
            issues.Add(new Issue(
                IssueSeverity.Info,
                0,
                $"culture '{culture}' is in no troop pack and not in the troop mapping; " +
                $"used '{resolver.Mapping.DefaultCulture}'"));

        // Many source fields are nulled where the engagement does not use them. Speech and
        // performance settings are null for Duel, Melee, Spar and Joust. CavalryReturnLossPercent,
        // HoldRanksInTheFight, RankDepth and FallBackOnReinforcements apply only to Field,
        // KeepCaptureChance only to Sally, and JoustAiTraining only to Joust. The per-banner
        // counts apply only when Bannermen is true. Values that have a Clamp helper are clamped
        // here, and the Duel, Heading, Melee and similar blocks are left null by this builder.
        return new BuildResult(new BattleRequest(
            Schema: "battle-request/v1",
            BattleId: options.BattleId,
            CreatedUtc: options.CreatedUtc,
            Source: new RequestSource(
                DumpSchema: battle.SchemaVersion,
                Ck3LogPath: options.Ck3LogPath,
                Scale: Math.Round(sceneScale, 6),
                MaxTotalTroops: options.MaxTotalTroops,
                Ck3Pid: options.Ck3Pid,
                Ck3StartedUtcTicks: options.Ck3StartedUtcTicks,
                HostPid: options.HostPid,
                HostStartedUtcTicks: options.HostStartedUtcTicks,
                HostLeaseId: options.HostLeaseId,
                CommanderTacticsMultiplier: options.CommanderTacticsMultiplier,
                StandInCommanderTactics: options.StandInCommanderTactics,
                TroopLevelBonus: options.TroopLevelBonus,
                ArmouredLevies: options.ArmouredLevies != ArmouredLevyBand.None,
                ChampionFate: options.ChampionFate,
                MaxOnFieldTroops: options.MaxOnFieldTroops,
                Bannermen: options.Bannermen,
                // Written only when it was asked; null means it was not asked.
                MainStandard: options.MainStandard,
                VassalLevyBanners: options.VassalLevyBanners,
                KingsGuard: options.KingsGuard,
                BattleIntro: options.BattleIntro,
                BattleIntroGameMusic: options.BattleIntroGameMusic,
                LeviesInOneGroup: options.LeviesInOneGroup,
                BattleAi: options.BattleAi is { } battleAi ? BattleAi.IdOf(battleAi) : null,
                FallBackOnReinforcements: options.Engagement != EngagementKind.Field
                    ? null : options.FallBackOnReinforcements,
                CavalryReturnLossPercent: options.Engagement == EngagementKind.Field
                    && options.CavalryReturnLossPercent is { } lossPercent
                    ? CavalryReturn.Clamp(lossPercent)
                    : null,
                KeepCaptureChance: options.Engagement == EngagementKind.Sally
                    && options.KeepCaptureChance is { } keepChance
                    ? KeepCapture.Clamp(keepChance)
                    : null,
                Performance: options.Engagement is EngagementKind.Duel or EngagementKind.Melee
                    or EngagementKind.Spar or EngagementKind.Joust ? null : options.Performance,
                CommanderSpeeches: options.Engagement is EngagementKind.Duel or EngagementKind.Melee
                    or EngagementKind.Spar or EngagementKind.Joust ? null : options.CommanderSpeeches,
                CommanderSpeechMoralePercent: options.Engagement is EngagementKind.Duel or EngagementKind.Melee
                    or EngagementKind.Spar or EngagementKind.Joust ? null : options.CommanderSpeechMoralePercent,
                CommanderSpeechHealthPercent: options.Engagement is EngagementKind.Duel or EngagementKind.Melee
                    or EngagementKind.Spar or EngagementKind.Joust ? null : options.CommanderSpeechHealthPercent,
                CommanderSpeechPositiveMartial: options.Engagement is EngagementKind.Duel or EngagementKind.Melee
                    or EngagementKind.Spar or EngagementKind.Joust ? null
                    : options.CommanderSpeechPositiveMartial,
                CommanderSpeechSergeants: options.Engagement is EngagementKind.Duel or EngagementKind.Melee
                    or EngagementKind.Spar or EngagementKind.Joust ? null : options.CommanderSpeechSergeants,
                MedievalSpeeches: options.Engagement is EngagementKind.Duel or EngagementKind.Melee
                    or EngagementKind.Spar or EngagementKind.Joust ? null : options.MedievalSpeeches,
                ProwessScaling: options.ProwessScaling?.Clamped(),
                JoustAiTraining: options.Engagement == EngagementKind.Joust
                    && options.JoustAiTraining is { } training
                    ? JoustAiTraining.Resolve(training) : null,
                LevyMenPerBanner: options.Bannermen == true && options.LevyMenPerBanner is { } levyMen
                    ? BannerPlan.ClampMenPerBanner(levyMen)
                    : null,
                MenAtArmsMenPerBanner: options.Bannermen == true && options.MenAtArmsMenPerBanner is { } menAtArmsMen
                    ? BannerPlan.ClampMenPerBanner(menAtArmsMen)
                    : null,
                SecondaryBanners: options.Bannermen == true && options.SecondaryBanners == true ? true : null,
                MountedChampions: !KingsGuardPlan.TakesTheField(options.Engagement) ? null : options.MountedChampions,
                BannerClothDetail: KingsGuardPlan.TakesTheField(options.Engagement)
                    && options.BannerClothDetail is { } cloth
                    ? BannerClothDetail.IdOf(cloth) : null,
                Sashimono: KingsGuardPlan.TakesTheField(options.Engagement) ? options.Sashimono : null,
                HoldRanksInTheFight: options.Engagement == EngagementKind.Field ? options.HoldRanksInTheFight : null,
                RankDepth: options.Engagement == EngagementKind.Field && options.RankDepth is { } depth
                    ? RankDepth.Clamp(depth) : null,
                Shogun2CommanderSpeeches: options.Engagement is EngagementKind.Field or EngagementKind.Sally
                    ? options.Shogun2CommanderSpeeches : null,
                Shogun2Advisor: options.Engagement is EngagementKind.Field or EngagementKind.Sally
                    ? options.Shogun2Advisor : null,
                SallyOut: options.Engagement == EngagementKind.Field && options.SallyOut ? true : null),
            Sides: sides,
            Scene: options.Scene,
            Engagement: options.Engagement,
            Duel: null,
            Heading: null,
            ShowTitles: null,
            Melee: null,
            Archery: null,
            Joust: null,
            QualificationNoun: null), issues);
    }

    /// <summary>
    /// One pass over the sides under one scale.
    /// </summary>
    /// <remarks>
    /// <c>Refused</c> is set when a blocking issue was found while staging — a person read on both
    /// sides is only visible once both sides are built.
    /// </remarks>
    private sealed record Staging(
        BattleScaler.SideScales Scales,
        double Scale,
        List<RequestSide> Sides,
        bool Refused);

    /// <summary>
    /// One pass: it adds the garrison's extra men to the defender, reserves the characters and
    /// guard men from MaxTotalTroops, scales each side into what is left, builds both sides, then
    /// refuses cross-side handles or reports the budget. The issues it adds go only to the list it
    /// was given.
    /// </summary>
    private static Staging Stage(
        Ck3Battle battle,
        TroopResolver resolver,
        RequestOptions options,
        RealmBannerCatalog? realmBanners,
        SideRole playerSide,
        (int Attacker, int Defender) guards,
        List<Issue> issues,
        HashSet<string> unmappedCultures)
    {
        // The garrison's extra men stand with the defender, so they are counted into its soldiers.
        var extra = GarrisonExtraOf(options);
        // The defender's count fed to the scaler includes the garrison extra. Example: 800
        // soldiers plus 200 extra gives 1,000, and the walked army size gets the same 200 only
        // when it is positive.
        var farmers = battle.Defender.Soldiers + (extra?.Men ?? 0);

        // The characters and each side's KingsGuard men are reserved out of the budget before the
        // troops are scaled into what is left.
        var scales = BattleScaler.For(
            battle.Attacker.Soldiers,
            farmers,
            Characters(battle.Attacker) + guards.Attacker,
            Characters(battle.Defender) + guards.Defender,
            options.MaxTotalTroops,
            battle.Attacker.WalkedArmySize,
            battle.Defender.WalkedArmySize > 0 ? battle.Defender.WalkedArmySize + (extra?.Men ?? 0) : 0);
        // Overall is the single figure written to the request source. It is computed from the same
        // attacker count and the garrison-inclusive defender count as the per-side scales.
        var scale = scales.Overall(battle.Attacker.Soldiers, farmers);

        // Each side is built under its own side scale. Flags come from the engagement: duel for
        // Duel and Joust, melee for Melee and Spar, elephants only in Field, and the levy infantry
        // percent only in Field or Sally. A blank LevyName becomes "Levies". The garrison extra
        // goes to the defender only. realmCommanders is true only in Field or Sally when
        // GeneralChoice.StandInName returns null and BorrowsALord agrees.
        var sides = battle.Sides
            .Select(side => BuildSide(
                side, resolver, playerSide,
                battle.PlayerCharacterName, battle.PlayerCharacterHandle,
                side.Role == SideRole.Attacker ? scales.Attacker : scales.Defender,
                issues, unmappedCultures,
                string.IsNullOrWhiteSpace(options.LevyName) ? "Levies" : options.LevyName,
                realmBanners,
                options.MenAtArmsPriority, options.ArcherPriority, options.CavalryPriority,
                options.ArmouredLevies,
                duel: options.Engagement is EngagementKind.Duel or EngagementKind.Joust,
                melee: options.Engagement is EngagementKind.Melee or EngagementKind.Spar,
                flavours: options.Flavours ?? CultureFlavours.None,
                // one kit year for the battle, read once where the request is made
                equipmentYear: options.EquipmentYear,
                elephants: options.WarElephants && options.Engagement == EngagementKind.Field,
                levyInfantryPercent: options.Engagement is EngagementKind.Field or EngagementKind.Sally
                    ? options.LevyInfantryPercent : null,
                bowmenName: options.BowmenName,
                // A side commanded by a stand-in is led by its city guard commander, sized by the fort.
                cityGuardProwess: GeneralChoice.StandInName(options.Engagement, side.Role,
                    side.Role == playerSide, options.Engagement == EngagementKind.Field && options.SallyOut) != null
                        && options.FortLevel is { } fortLevel
                        ? GeneralChoice.CityGuardCommanderProwess(fortLevel)
                        : null,
                // Where nobody stands in, a field or sally side may lead each realm under its own lord.
                realmCommanders: (options.Engagement is EngagementKind.Field or EngagementKind.Sally)
                    && GeneralChoice.StandInName(options.Engagement, side.Role,
                        side.Role == playerSide, options.Engagement == EngagementKind.Field && options.SallyOut) == null
                    && GeneralChoice.BorrowsALord(options.Engagement, side.Role, side.Role == playerSide),
                garrisonExtra: side.Role == SideRole.Defender ? extra : null,
                peasantryName: options.PeasantryName))
            .ToList();

        // One person cannot fight on both sides; a handle read on both is refused here rather than
        // staged twice.
        foreach (var duplicate in sides
            .SelectMany(s => s.Heroes.Select(h => (Role: s.Role, Hero: h)))
            .Where(x => PackedHandle.IsPresent(x.Hero.Ck3Handle))
            .GroupBy(x => x.Hero.Ck3Handle!.Value)
            .Where(g => g.Select(x => x.Role).Distinct().Count() > 1))
        {
            // Handles repeated within one side were already merged by Consolidate, so a group
            // whose roles differ here means the same handle appears on both sides. There is one
            // Error per such handle, listing every reading.
            issues.Add(new Issue(
                IssueSeverity.Error, 0,
                $"CK3 handle {duplicate.Key} was read on BOTH sides — " +
                $"{string.Join(" and ", duplicate.Select(x => $"{x.Role.ToString().ToLowerInvariant()} '{x.Hero.Name}'"))}. " +
                "One person cannot fight themselves, so one of those reads is wrong. " +
                "Refusing rather than staging them twice."));
        }
        // Any Error in this pass's list refuses the pass, whether it came from the check above or
        // from Consolidate inside BuildSide. The sides are still returned, but Build discards
        // them.
        if (issues.Any(static i => i.Severity == IssueSeverity.Error))
        {
            return new Staging(scales, scale, sides, Refused: true);
        }

        // Characters is the same deduplicated count handed to the scaler, so the message agrees
        // with the reservation.
        var onBothSides = Characters(battle.Attacker) + Characters(battle.Defender);
        var guardMen = guards.Attacker + guards.Defender;
        // The BUDGET line is added only to a pass that was not refused, and it shows both side
        // scales to four decimals.
        issues.Add(new Issue(
            IssueSeverity.Info, 0,
            $"BUDGET: {scales.Available:N0} of {options.MaxTotalTroops:N0} for troops — " +
            $"{scales.Reserved:N0} reserved for {onBothSides} character(s)" +
            (guardMen > 0 ? $", {guardMen} man/men of the KingsGuard" : string.Empty) + " and 10 spare. " +
            $"Attackers ×{scales.Attacker:0.####}, defenders ×{scales.Defender:0.####}."));
        // Refused is false here because no Error was found in this pass's list.
        return new Staging(scales, scale, sides, Refused: false);
    }

    /// <summary>
    /// How many men the KingsGuard brings to each side, counted over exactly the guards
    /// <see cref="PlanKingsGuards"/> will then stage.
    /// </summary>
    private static (int Attacker, int Defender) GuardMen(
        Ck3Battle battle, IReadOnlyList<RequestSide> sides, TroopResolver resolver, RequestOptions options)
    {
        // The same gate PlanKingsGuards uses: KingsGuard must be exactly true and the engagement
        // must let a guard take the field. Otherwise no men are reserved.
        if (options.KingsGuard != true || !KingsGuardPlan.TakesTheField(options.Engagement))
            return (0, 0);
        var attacker = 0;
        var defender = 0;
        foreach (var side in sides)
        {
            // DecideGuards is the same call PlanKingsGuards makes later, so the men counted here
            // are the men of the guards that will be staged. Decisions without a guard add
            // nothing.
            var planned = DecideGuards(battle, side, resolver, options).Decisions
                .Sum(static d => d.Guard?.Men ?? 0);
            // Totals are kept by role, so two built sides of the same role would be added
            // together.
            if (side.Role == SideRole.Attacker) attacker += planned; else defender += planned;
        }
        return (attacker, defender);
    }

    /// <summary>
    /// Give each hero a royal weapon where the options, the served realm's court and the reviewed
    /// weapon catalog all allow it, and say why not where they do not.
    /// </summary>
    private static List<RequestSide> PlanRoyalWeapons(
        Ck3Battle battle, List<RequestSide> sides, TroopResolver resolver,
        RequestOptions options, List<Issue> issues)
    {
        // With both weapon options off, the sides are returned unchanged and no ROYAL WEAPONS line
        // is written.
        if (!options.RoyalWeapons && !options.JapaneseRoyalWeapons) return sides;
        return sides.Select(side =>
        {
            // A hero's RealmIndex points into the battle's realm list for the side with the same
            // role, not into the built side.
            var model = side.Role == SideRole.Attacker ? battle.Attacker : battle.Defender;
            var heroes = side.Heroes.Select(hero =>
            {
                // A missing or out-of-range realm index leaves the hero unchanged, with one Info
                // line.
                if (hero.RealmIndex is not { } realmIndex ||
                    realmIndex < 0 || realmIndex >= model.Realms.Count)
                {
                    issues.Add(new Issue(IssueSeverity.Info, 0,
                        "ROYAL WEAPONS: " + hero.Name + ": ordinary weapons; the served realm is unknown."));
                    return hero;
                }
                var realm = model.Realms[realmIndex];
                // The realm holds court only when its tier allows one and it has a present owner
                // handle.
                var court = BannerPlan.HoldsCourt(realm.RealmName?.Tier)
                    && PackedHandle.IsPresent(realm.OwnerHandle);
                // The hero counts as the ruler only with a present handle equal to the realm
                // owner's; a hero without a handle is never the ruler.
                var ruler = PackedHandle.IsPresent(hero.Ck3Handle) &&
                    hero.Ck3Handle == realm.OwnerHandle;
                // ResolveCulture always yields a culture, falling back if needed.
                // TryResolveCulture reports only whether the mapping itself knows this culture,
                // and that result is used below to refuse unmapped non-Japanese cultures.
                var culture = resolver.ResolveCulture(
                    realm.CultureKey, realm.CultureName, realm.HeritageKey);
                var localCulture = resolver.Mapping.TryResolveCulture(
                    realm.CultureName, realm.HeritageKey, out _, realm.CultureKey);
                // The Japanese test uses FightsAs when it is set, else the realm's own key. It
                // decides both the catalog key and which of the two options enables the weapon.
                var japanese = RoyalWeapons.IsJapaneseCulture(
                    culture.FightsAs ?? realm.CultureKey, realm.HeritageKey, culture.PackId);
                var localKey = japanese ? "japanese" : culture.Bannerlord;
                var enabled = japanese ? options.JapaneseRoyalWeapons : options.RoyalWeapons;
                // Decide judges eligibility from the option, court, rulership, prowess and the
                // realm's court grandeur under the configured gate and thresholds; its Band then
                // selects the catalog pool.
                var decision = RoyalWeapons.Decide(
                    true, enabled, court, ruler, hero.Prowess,
                    realm.CourtGrandeur, options.RoyalWeaponGate,
                    options.RoyalWeaponThresholds);
                // The catalog is looked up by culture key, equipment year and band; an empty
                // result means no weapon of that band exists for that year.
                var entries = RoyalWeaponCatalog.For(localKey, options.EquipmentYear, decision.Band);
                string why;
                // The first reason that applies wins: Japanese weapons disabled, Decide refusing,
                // an unmapped non-Japanese culture, then an empty catalog. Only when none applies
                // is a weapon given.
                if (japanese && !enabled)
                    why = "the served realm is Japanese/Japonic; " +
                          "ShōgunsBlade royal weapons are not enabled and confirmed loaded";
                else if (!decision.Eligible)
                    why = decision.Why;
                else if (!japanese && !localCulture)
                    why = "served realm culture '" + (realm.CultureKey ?? realm.CultureName) +
                          "' has no reviewed mapping";
                else if (entries.Count == 0)
                {
                    // MinimumYear tells "the equipment year is too early" apart from "this culture
                    // has no pool for this band".
                    var minimum = RoyalWeaponCatalog.MinimumYear(localKey, decision.Band);
                    why = minimum is { } year
                        ? "served realm culture " + localKey + ", equipment year " + options.EquipmentYear +
                          "; reviewed royal weapons begin in " + year
                        : "served realm culture " + localKey + " has no reviewed " +
                          decision.Band.ToString().ToLowerInvariant() + " royal weapon pool";
                }
                else
                {
                    // A granted weapon is reported too, with Decide's reason, the culture key and
                    // the year.
                    issues.Add(new Issue(IssueSeverity.Info, 0,
                        $"ROYAL WEAPONS: {hero.Name}: {decision.Why}; " +
                        $"served realm culture {localKey}, equipment year {options.EquipmentYear}; " +
                        "compatible existing weapon only."));
                    // The weapon records only the band, culture key and year, and the hero is
                    // copied with the weapon set.
                    return hero with { RoyalWeapon = new RequestRoyalWeapon(
                        decision.Band, localKey, options.EquipmentYear) };
                }
                // Every path that gives no weapon writes one line with its reason, so each hero
                // gets exactly one ROYAL WEAPONS line.
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"ROYAL WEAPONS: {hero.Name}: ordinary weapons; {why}."));
                return hero;
            }).ToList();
            // The side is copied with the new hero list; the formations are left untouched.
            return side with { Heroes = heroes };
        }).ToList();
    }

    /// <summary>Each side's guards and the culture those guards are looked up under, by the realm they
    /// are of.</summary>
    /// <remarks>Shared by <see cref="PlanKingsGuards"/> and by <see cref="GuardMen"/> so the men a guard
    /// brings are counted with exactly the guards they will be given.</remarks>
    private static (IReadOnlyList<KingsGuardDecision> Decisions, IReadOnlyList<SideCulture> Cultures) DecideGuards(
        Ck3Battle battle, RequestSide side, TroopResolver resolver, RequestOptions options)
    {
        // Guard decisions are made over the battle's realms for this role, in their listed order.
        var model = side.Role == SideRole.Attacker ? battle.Attacker : battle.Defender;
        // One candidate per realm, in realm order, so a decision's RealmIndex indexes the
        // candidates, the cultures list and model.Realms alike.
        var candidates = model.Realms
            .Select(realm => new KingsGuardRealm(realm.OwnerHandle, realm.RealmName?.Tier, realm.CourtGrandeur))
            .ToList();
        // Cultures are kept in a list parallel to the candidates so each guard can be looked up
        // under its own realm's culture.
        var cultures = model.Realms
            .Select(realm => resolver.ResolveCulture(realm.CultureKey, realm.CultureName, realm.HeritageKey))
            .ToList();
        // The lookup tries the ruler dynasty's clan guard first, then the culture's guard.
        // BattleAi falls back to its default when unset, and MountedKingsGuard is passed only in a
        // Field battle.
        var decisions = KingsGuardPlan.For(
            side, candidates,
            // The ruler's clan guard where one exists, else the culture's.
            (realmIndex, level) => resolver.ClanKingsGuard(model.Realms[realmIndex].RulerDynasty, level)
                                ?? resolver.ResolveKingsGuard(cultures[realmIndex], level),
            options.BattleAi.GetValueOrDefault(),
            options.Engagement == EngagementKind.Field ? options.MountedKingsGuard : null);
        // The cultures are returned so PlanKingsGuards can report which pack a guard was looked up
        // under without resolving them again.
        return (decisions, cultures);
    }

    /// <summary>
    /// Who we are. Read before anything is staged.
    /// </summary>
    /// <remarks>
    /// An explicit <see cref="RequestOptions.PlayerSide"/> wins, with a warning when CK3 says otherwise;
    /// else CK3's own reading; else the battle is not staged.
    /// </remarks>
    private static bool TryResolvePlayerSide(
        Ck3Battle battle, RequestOptions options, List<Issue> issues, out SideRole playerSide)
    {
        // An explicit choice always wins, even against the dump's own reading.
        if (options.PlayerSide is { } asked)
        {
            playerSide = asked;
            // A disagreement is only a Warning; the asked side is still used.
            if (battle.PlayerSide is { } recorded && recorded != asked)
                issues.Add(new Issue(IssueSeverity.Warning, 0,
                    $"you asked to fight as the {asked.ToString().ToLowerInvariant()}, but CK3 says you are the " +
                    $"{recorded.ToString().ToLowerInvariant()}"));
            return true;
        }

        // With no explicit choice, the side recorded in the dump is used as it is.
        if (battle.PlayerSide is { } known)
        {
            playerSide = known;
            return true;
        }

        // Neither source gives a side: an Error is added and false returned, and Build returns a
        // null request before staging.
        playerSide = default;
        // The message depends on SchemaVersion: a "v1" dump cannot say, while a newer one could
        // not work it out.
        issues.Add(new Issue(IssueSeverity.Error, 0,
            battle.SchemaVersion == "v1"
                ? "this dump does not say which side you are on — it predates v2. " +
                  "Re-deploy the CK3 mod, or say which with --player."
                : "CK3 could not work out which side you are on, so no battle was staged. " +
                  "Say which with --player."));
        return false;
    }

    /// <summary>
    /// Who leads the war on the player's side, said once.
    /// </summary>
    private static void ReportTheWar(Ck3Battle battle, IReadOnlyList<RequestSide> sides, SideRole playerSide, List<Issue> issues)
    {
        // The war leader handle, commanders and knights are read from the battle's side model for
        // the player's role.
        var side = playerSide == SideRole.Attacker ? battle.Attacker : battle.Defender;
        // A side with no war leader handle gets no WAR line.
        if (side.WarLeaderHandle is not { } leaderHandle) return;
        // IsPlayersWar returns a nullable answer for the player's built side, and true, false and
        // null each lead to a different line below.
        var onMine = AllyCommand.IsPlayersWar(sides.FirstOrDefault(built => built.Role == playerSide));
        if (onMine == true)
        { issues.Add(new Issue(IssueSeverity.Info, 0, "WAR: your own - you lead your side of it, so an allied army that joined it backs you up")); return; }
        // An unknown answer together with the player's own handle as war leader gives "your own"
        // without a known force on the field. A false answer always falls through to the last
        // line.
        if (onMine != false && battle.PlayerCharacterHandle == leaderHandle)
        { issues.Add(new Issue(IssueSeverity.Info, 0, "WAR: your own, but nothing on the field is known to be yours, so an allied army in it goes first")); return; }
        // The leader is named from the first commander or knight with that handle, otherwise as
        // "character" with the handle number.
        var leader = side.Commanders.Concat(side.Knights).FirstOrDefault(c => c.Handle == leaderHandle)?.Name;
        issues.Add(new Issue(IssueSeverity.Info, 0,
            "WAR: led on your side by " + (leader ?? $"character {leaderHandle}") + ", not you, so an allied army in it goes first"));
    }

    /// <summary>
    /// The cap, reported once, and only when the staged count really is above it.
    /// </summary>
    private static void ReportOverflow(IReadOnlyList<RequestSide> sides, int cap, List<Issue> issues)
    {
        // Troops are the scaled formation counts, not the dump's numbers.
        var men = sides.Sum(s => s.Formations.Sum(f => f.Count));
        var characters = sides.Sum(s => s.Heroes.Count);
        // Guard men come from the KingsGuard that PlanKingsGuards attached to each realm; a side
        // without Ck3 data adds zero.
        var guards = sides.Sum(static s => s.Ck3?.Realms.Sum(static r => r?.KingsGuard?.Men ?? 0) ?? 0);
        var covered = men + characters + guards;
        // Equal to the cap is not over it. Example: cap 1,000 with 990 troops and 8 characters
        // gives 998 and no line; with 17 characters the total is 1,007 and the line says "by 7".
        if (covered <= cap) return;
        // Formations are counted only for the message.
        var stagings = sides.Sum(s => s.Formations.Count);
        issues.Add(new Issue(
            IssueSeverity.Info, 0,
            $"OVER THE CAP by {covered - cap:N0}: {covered:N0} staged against {cap:N0} — " +
            $"{men:N0} troops in {stagings:N0} formation(s)" +
            $" and {characters:N0} character(s)" +
            (guards > 0 ? $" and {guards:N0} man/men of the KingsGuard" : string.Empty) + ". " +
            "Bannerlord fields what it can and the rest arrive as reinforcements, so this battle comes " +
            "in waves. The per-formation floor and the character reservation both outrank the cap by " +
            "design; this is the record that it happened."));
    }

    /// <summary>The KingsGuard for each ruler on a side, the culture whose pack fights them, and what
    /// was decided and why.</summary>
    private static List<RequestSide> PlanKingsGuards(
        Ck3Battle battle, List<RequestSide> sides, TroopResolver resolver, RequestOptions options, List<Issue> issues)
    {
        // A null setting returns silently, and only an explicit false is reported; either way no
        // guard is attached.
        if (options.KingsGuard != true)
        {
            // Off in the Host is an answer, and said so.
            if (options.KingsGuard == false)
                issues.Add(new Issue(IssueSeverity.Info, 0, "KINGSGUARD: none - switched off in the Host"));
            return sides;
        }
        // The same field check GuardMen uses, so no men were reserved for a guard that is refused
        // here.
        if (!KingsGuardPlan.TakesTheField(options.Engagement))
        {
            issues.Add(new Issue(
                IssueSeverity.Info, 0,
                "KINGSGUARD: none - a guard takes the field in a field battle or a siege only"));
            return sides;
        }
        // Sides are rebuilt in their original order, each copied with `with`.
        var result = new List<RequestSide>(sides.Count);
        foreach (var side in sides)
        {
            // The same decisions GuardMen counted, so the staged guards match the reserved men.
            var (decisions, cultures) = DecideGuards(battle, side, resolver, options);
            var who = side.Role.ToString().ToLowerInvariant();
            foreach (var decision in decisions)
            {
                // Every decision is reported with its reason, whether or not it produced a guard.
                issues.Add(new Issue(IssueSeverity.Info, 0, $"KINGSGUARD ({who}): {decision.Why}"));
                var culture = cultures[decision.RealmIndex];
                var guard = decision.Guard;
                // No pack guard for the culture means the guard is still staged, fighting as the
                // troop id the decision carries, and that fallback is reported.
                if (guard is not null && resolver.PackKingsGuard(culture, guard.Level) is null)
                {
                    var pack = culture.PackId;
                    // The pack and its base culture are both named only when they differ, ignoring
                    // case.
                    var otherwise = pack is not null && !string.Equals(pack, culture.Bannerlord, StringComparison.OrdinalIgnoreCase)
                        ? $"'{pack}' or its base culture '{culture.Bannerlord}'"
                        : $"'{culture.Bannerlord}'";
                    issues.Add(new Issue(IssueSeverity.Info, 0,
                        $"KINGSGUARD ({who}): no troop pack has a guard for {otherwise}, so it fights as {guard.TroopId}, " +
                        "the built-in mapping's heavy infantry"));
                }
            }
            // The hero MarkThePlayer flagged on this side, if any; null on the other side or when
            // nobody was marked.
            var player = side.Heroes.FirstOrDefault(hero => hero?.IsPlayer == true)?.Id;
            // Guards are keyed by realm index, and only decisions with a guard are kept. A guard
            // becomes a bodyguard only when KingsGuardFollowsKing is true and its Follows matches
            // the player's hero id exactly.
            var guards = decisions
                .Where(static d => d.Guard is not null)
                .ToDictionary(static d => d.RealmIndex,
                    d => options.KingsGuardFollowsKing == true
                        && player is not null
                        && string.Equals(d.Guard!.Follows, player, StringComparison.Ordinal)
                            ? d.Guard with { Bodyguard = true }
                            : d.Guard!);
            // One line per side, however many guards became bodyguards.
            if (guards.Values.Any(guard => guard.Bodyguard == true))
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"KINGSGUARD ({who}): yours follows you as your bodyguard - switched on in the Host"));
            // Ck3 is left as it was when it is null or no guard was decided; otherwise each realm
            // whose index has a guard is copied with it.
            result.Add(side with
            {
                Ck3 = side.Ck3 is null || guards.Count == 0
                    ? side.Ck3
                    : side.Ck3 with
                    {
                        Realms = side.Ck3.Realms
                            .Select((realm, index) => guards.TryGetValue(index, out var guard)
                                ? realm with { KingsGuard = guard }
                                : realm)
                            .ToList()
                    }
            });
        }
        // A list of the same length and order as the input.
        return result;
    }

    /// <summary>
    /// The defender's extra garrison men, for a sally or a field battle fought as a sally-out, when
    /// there are any; otherwise null, and nothing of it is staged.
    /// </summary>
    private static RequestGarrisonExtra? GarrisonExtraOf(RequestOptions options) =>
        (options.Engagement == EngagementKind.Sally
            || (options.Engagement == EngagementKind.Field && options.SallyOut))
        && options.GarrisonExtra is { Men: > 0 } extra
            ? extra : null;

    /// <summary>How many characters stand on one side, each handle counted once and the handleless
    /// ones each counted.</summary>
    private static int Characters(Ck3Side side)
    {
        // Handles are deduplicated across commanders and knights, and each person without a
        // present handle counts separately. Example: commanders A(5) and B(none), knights A(5) and
        // C(7) gives 3.
        var handles = new HashSet<int>();
        var count = 0;
        foreach (var person in side.Commanders.Concat(side.Knights))
            if (person.Handle is { } handle && PackedHandle.IsPresent(handle))
            {
                // Add returns false for a handle already seen, so a commander who is also a knight
                // is counted once.
                if (handles.Add(handle)) count++;
            }
            else
                count++;
        // This count is what Stage reserves from the budget for the side.
        return count;
    }

    /// <summary>
    /// Builds one side. It scales the regiments and levies by kind within the side scale, stages
    /// the men-at-arms of every realm before any levies, consolidates and builds the heroes, marks
    /// the player, resolves the realm banner and adds a city guard or realm commanders when asked.
    /// Its local functions share this side's cultures, banner catalog and issue list.
    /// </summary>
    private static RequestSide BuildSide(
        Ck3Side side,
        TroopResolver resolver,
        SideRole playerSide,
        string? playerCharacterName,
        int? playerCharacterHandle,
        double scale,
        List<Issue> issues,
        HashSet<string> unmappedCultures,
        string levyName,
        RealmBannerCatalog? realmBanners,
        double menAtArmsPriority,
        double archerPriority,
        double cavalryPriority,
        ArmouredLevyBand armouredLevies,
        bool duel,
        bool melee,
        CultureFlavours flavours,
        int equipmentYear,
        bool elephants,
        int? levyInfantryPercent,
        string bowmenName,
        int? cityGuardProwess = null,
        bool realmCommanders = false,
        RequestGarrisonExtra? garrisonExtra = null,
        string? peasantryName = null)
    {
        // The prefix begins every formation and hero id, keeping ids from the two sides distinct.
        var prefix = side.Role == SideRole.Attacker ? "atk" : "def";
        // The side culture is the one its largest realms share; cultures with no mapping are added
        // to the report set along the way.
        var culture = ResolveSideCulture(side, resolver, unmappedCultures);
        // A list parallel to side.Realms, indexed by realmIndex below and by CultureOf for
        // characters.
        var realmCultures = side.Realms
            .Select(realm => resolver.ResolveCulture(realm.CultureKey, realm.CultureName, realm.HeritageKey))
            .ToList();

        // Each kind of regiment, and the levies with the garrison's extra men, gets its own scale.
        var regiments = side.Realms.SelectMany(r => r.Armies).SelectMany(a => a.Regiments).ToList();
        // Men-at-arms are summed in four groups: weighted, archer, cavalry, and the regiments in
        // none of those three. Levies include the garrison extra. ByKind then divides the side
        // scale between them by the three priorities.
        var kinds = BattleScaler.ByKind(
            regiments.Where(r => BattleScaler.IsWeighted(r.BaseType)).Sum(static r => r.Current),
            regiments.Where(r => BattleScaler.IsArcher(r.BaseType)).Sum(static r => r.Current),
            regiments.Where(r => BattleScaler.IsCavalry(r.BaseType)).Sum(static r => r.Current),
            regiments.Where(r => !BattleScaler.IsWeighted(r.BaseType) && !BattleScaler.IsArcher(r.BaseType)
                && !BattleScaler.IsCavalry(r.BaseType)).Sum(static r => r.Current),
            side.Realms.Sum(static r => r.Armies.Sum(static a => a.Levies))
                + (garrisonExtra?.Men ?? 0),
            scale, menAtArmsPriority, archerPriority, cavalryPriority);

        // Men-at-arms and levies are gathered apart, so the men-at-arms stage first whatever order
        // CK3 listed them in.
        var formations = new List<RequestFormation>();
        // Levies are gathered apart and appended after every realm's men-at-arms.
        var levyFormations = new List<RequestFormation>();
        // One counter for the whole side, so ids run atk-maa-0, atk-maa-1 and on across realms
        // without repeating.
        var nextMaa = 0;

        // Realm order sets formation order and the realm index written in every source.
        for (var realmIndex = 0; realmIndex < side.Realms.Count; realmIndex++)
        {
            var realm = side.Realms[realmIndex];
            var realmCulture = realmCultures[realmIndex];
            // Flavour kits follow the remapped culture, else FightsAs, else the realm's own key;
            // heritage is passed only when neither override is set.
            var who = new FlavourPeople(
                realmCulture.RemapTo ?? realmCulture.FightsAs ?? realm.CultureKey,
                realmCulture.RemapTo is null && realmCulture.FightsAs is null ? realm.HeritageKey : null,
                realmCulture.Bannerlord);

            for (var armyIndex = 0; armyIndex < realm.Armies.Count; armyIndex++)
            {
                var army = realm.Armies[armyIndex];
                for (var regimentIndex = 0; regimentIndex < army.Regiments.Count; regimentIndex++)
                {
                    var regiment = army.Regiments[regimentIndex];
                    // Each regiment is scaled by its own kind's factor; a regiment that scales to
                    // zero gets no formation and uses no id.
                    var count = BattleScaler.ScaleCount(regiment.Current, kinds.For(regiment.BaseType), 4);
                    if (count == 0) continue;
                    // The resolver gives the troop and whether the regiment fields as a war
                    // elephant, which is possible only when elephants is true.
                    var (troopId, elephant) = resolver.ResolveRegiment(
                        realmCulture, regiment, elephants, realm.RulerDynasty);
                    // The source keeps the unscaled Current, the raw base type and the three
                    // indices, so results can be traced back to the exact regiment.
                    formations.Add(new RequestFormation(
                        Id: $"{prefix}-maa-{nextMaa++}",
                        TroopId: troopId,
                        Count: count,
                        Ck3: new RequestTroopSource(
                            TroopSourceKind.MenAtArms,
                            Count: regiment.Current,
                            BaseType: regiment.RawBaseType,
                            RealmIndex: realmIndex,
                            ArmyIndex: armyIndex,
                            RegimentIndex: regimentIndex,
                            Max: regiment.Max,
                            UnitBaseType: Ck3UnitBaseTypes.PackKeysFor(regiment.BaseType).FirstOrDefault()),
                        DisplayName: regiment.DisplayName,
                        ExtraKits: flavours.For(who, troopId, equipmentYear),
                        // A war elephant regiment carries its elephant as the mount
                        Mount: elephant ? WarElephants.Mount(regiment.TypeKey, realm.HeritageKey) : null));
                }
            }

            // Each realm's levies are one formation of their own, with who raised them.
            var realmLevies = realm.Armies.Sum(a => a.Levies);
            // A realm with no levies gets no levy formation and no bowmen.
            if (realmLevies > 0)
            {
                // Levies scale by the levy factor, which was sized with the garrison extra
                // included.
                var count = BattleScaler.ScaleCount(realmLevies, kinds.Levies, 4);
                // The realm culture's levy troop under the armoured levy band chosen in the
                // options.
                var culturesLevies = resolver.ResolveLevies(realmCulture, armouredLevies);
                // Null when the realm lists no sources. Each source that names a realm resolves
                // that realm's banner, which can add its own banner issue.
                var raisers = (IReadOnlyList<RequestLevySource>?)realm.LevySources
                    ?.Select(source => new RequestLevySource(source.Realm, source.Men,
                        source.Realm is null ? null : ResolveBannerOrFallback(source.Realm,
                            $"{side.Role.ToString().ToLowerInvariant()} levies raised by {source.Realm.Name}")))
                    .ToList();
                // The part of the levy that carries bows, split off from the full CK3 count.
                var parts = LevyMix.Parts(realmLevies, count, levyInfantryPercent);
                // Without a split, one formation holds the whole levy; with one, it holds only the
                // infantry share, and the source records the infantry's dump count.
                levyFormations.Add(new RequestFormation(
                    Id: $"{prefix}-levy-r{realmIndex}",
                    TroopId: culturesLevies,
                    Count: parts?.Infantry ?? count,
                    Ck3: new RequestTroopSource(
                        TroopSourceKind.Levies, parts?.InfantryCk3 ?? realmLevies,
                        RealmIndex: realmIndex),
                    DisplayName: levyName,
                    RaisedBy: raisers,
                    ExtraKits: flavours.For(who, culturesLevies, equipmentYear)));
                // The bow share becomes its own formation with the same raisers, and the split is
                // reported.
                if (parts is not null)
                {
                    levyFormations.Add(BowmenOf(
                        $"{prefix}-levy-bow-r{realmIndex}",
                        realm, realmCulture, who, realmIndex,
                        parts.Bowmen, parts.BowmenCk3, raisers, null, null));
                    // The percent shown is the clamped value from LevyMix, not the raw option.
                    issues.Add(new Issue(
                        IssueSeverity.Info, 0,
                        $"LEVY BOWMEN ({side.Role.ToString().ToLowerInvariant()}): " +
                        $"{parts.BowmenCk3:N0} of realm {realmIndex}'s {realmLevies:N0} levies take bows, " +
                        $"{parts.Bowmen:N0} of them on the field beside {parts.Infantry:N0} " +
                        $"({LevyMix.Clamp(levyInfantryPercent!.Value)}% infantry)"));
                }
            }

            // The garrison's extra men stand with the first realm. Plain levies may come from their own
            // troop mapping and equipment year; guards keep the side's.
            if (realmIndex == 0 && garrisonExtra is { Men: > 0 } extra)
            {
                // Only the first realm receives the extra men, scaled by the same levy factor; a
                // result of zero stages nothing and reports nothing.
                var count = BattleScaler.ScaleCount(extra.Men, kinds.Levies, 4);
                if (count > 0)
                {
                    // Men-at-arms kind uses the side's armoured levy troop. Otherwise a separate
                    // PlainLevies mapping resolves the realm's culture unarmoured, and without one
                    // the resolver's unarmoured levy is used.
                    var guards = extra.Kind == ExtraGarrisonMen.MenAtArms;
                    var body = guards
                        ? resolver.ResolveLevies(realmCulture, armouredLevies)
                        : extra.PlainLevies is { } shire
                            ? shire.ResolveLevies(shire.ResolveCulture(
                                realm.CultureKey, realm.CultureName, realm.HeritageKey), ArmouredLevyBand.None)
                            : resolver.ResolveLevies(realmCulture, ArmouredLevyBand.None);
                    // Plain levies may use their own equipment year; guard-kind extras always use
                    // the battle's.
                    var kitYear = guards ? equipmentYear : (extra.PlainLevyYear ?? equipmentYear);
                    var parts = LevyMix.Parts(extra.Men, count, levyInfantryPercent);
                    // Marked GarrisonExtra and labelled by LevyLabel.PeasantryOf, with no raisers
                    // listed.
                    levyFormations.Add(new RequestFormation(
                        Id: $"{prefix}-levy-extra-r{realmIndex}",
                        TroopId: body,
                        Count: parts?.Infantry ?? count,
                        Ck3: new RequestTroopSource(
                            TroopSourceKind.Levies, parts?.InfantryCk3 ?? extra.Men,
                            RealmIndex: realmIndex),
                        DisplayName: LevyLabel.PeasantryOf(levyName, peasantryName),
                        ExtraKits: flavours.For(who, body, kitYear),
                        GarrisonExtra: true));
                    // The extra's bowmen carry the plain-levy body and its year; the guard kind
                    // passes null so BowmenOf resolves an unarmoured levy itself.
                    if (parts is not null)
                        levyFormations.Add(BowmenOf(
                            $"{prefix}-levy-extra-bow-r{realmIndex}",
                            realm, realmCulture, who, realmIndex,
                            parts.Bowmen, parts.BowmenCk3, null, true, guards ? null : body, kitYear));
                    // One GARRISON line per staged extra, naming the troop used and, when split,
                    // how many carry bows.
                    issues.Add(new Issue(
                        IssueSeverity.Info, 0,
                        $"GARRISON ({side.Role.ToString().ToLowerInvariant()}): {extra.Men:N0} men stand beside the garrison CK3 " +
                        $"counts (Defensive garrison amount), {count:N0} of them on the field: " +
                        $"{GarrisonSize.Describe(extra.Kind, extra.PlainLevyYear)}, as {body}"
                        + (parts is null ? string.Empty : $", {parts.Bowmen:N0} of them with bows " +
                            $"({LevyMix.Clamp(levyInfantryPercent!.Value)}% infantry)")
                        + ". The garrison with CK3's own: CK3's garrison loses its share of all of their dead, in CK3's numbers."));
                }
            }
        }

        // All levy formations of every realm follow all men-at-arms.
        formations.AddRange(levyFormations);

        // Commanders are read before knights, each id taken from the handle when present,
        // otherwise from its position. Consolidate then merges repeated handles and can add Errors
        // that refuse the pass.
        var observed = Consolidate(
            side.Commanders.Select((c, i) => new Observed(
                HeroId(prefix, c.Handle, $"{prefix}-cmd-{i}"), c, HeroRole.Commander,
                new RequestHeroSource(i, null))).Concat(
            side.Knights.Select((k, i) => new Observed(
                HeroId(prefix, k.Handle, $"{prefix}-kt-{i}"), k, HeroRole.Knight,
                new RequestHeroSource(null, i)))).ToList(),
            side.Role, issues);
        // Kept parallel to heroes, so index i names the same person in both; MarkThePlayer relies
        // on that for its name lookup.
        var characters = observed.Select(o => o.Person).ToList();
        // ToHero picks the role, source and clan by whether this is a duel or a melee.
        var heroes = observed.Select(ToHero).ToList();

        // A side with nothing left once scaled is said once; with nobody named either, it is a warning.
        if (formations.Count == 0 && !duel && !melee)
        {
            // Duel and melee sides are exempt; for others it is Info when named characters remain
            // and a Warning when nobody does.
            var sideName = side.Role.ToString().ToLowerInvariant();
            issues.Add(heroes.Count > 0
                ? new Issue(IssueSeverity.Info, 0,
                    $"{sideName}: no regiment left to field once scaled; " +
                    $"its {heroes.Count} named character(s) take the field alone")
                : new Issue(IssueSeverity.Warning, 0,
                    $"{sideName}: nothing left to field once scaled, and nobody named"));
        }

        // Only the player's side is searched; the other side keeps PlayerCharacter null and no
        // hero flagged.
        int? droveHimself = null;
        if (side.Role == playerSide)
        {
            droveHimself = MarkThePlayer(
                side, heroes, characters, playerCharacterName, playerCharacterHandle, issues);
        }

        // The lower-case role begins every banner and city guard message for this side.
        var role = side.Role.ToString().ToLowerInvariant();
        // Null when no catalog was given or no translation exists; each attempt with a catalog
        // adds one issue.
        var banner = ResolveBannerOrFallback(side.RealmName, role + " realm banner");
        // No realm names the side, but its man's house has arms: those fly.
        if (banner is null && side.RealmName is null && !string.IsNullOrWhiteSpace(side.ArmsKey)
            && realmBanners?.ForTitle(side.ArmsKey) is { } houseArms)
        {
            // House arms are used only when no realm names the side and the arms key is present in
            // the catalog.
            banner = houseArms;
            issues.Add(new Issue(IssueSeverity.Info, 0,
                role + " realm banner: no realm names this side, so it flies '" + side.ArmsKey +
                "', its man's house's arms, translated from CK3's coat of arms"));
        }
        // No realm, no house and no arms: CK3's lowborn banner.
        if (banner is null && side.RealmName is null && string.IsNullOrWhiteSpace(side.ArmsKey) && side.Lowborn == true)
            if (realmBanners?.ForTitle("lowborn") is { } lowBorn)
            {
                // The lowborn banner applies only with no realm, no arms key, Lowborn true and a
                // catalog entry for "lowborn".
                banner = lowBorn;
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"{role} realm banner: its man is lowborn, with no house and no arms, so it flies " +
                    $"CK3's lowborn banner, plain undyed cloth; his troops stay '{culture.Bannerlord}'"));
            }
        // A side led by a stand-in holds its walls with its City Guard Commander, announced once.
        string? cityGuardTroopId = null;
        // Set by Stage only when GeneralChoice gives a name and a fort level is known; the hero
        // troop is resolved at that prowess.
        if (cityGuardProwess is { } post)
        {
            cityGuardTroopId = resolver.ResolveHero(culture, post);
            issues.Add(new Issue(
                IssueSeverity.Info, 0,
                $"{role}: with nobody of the player's at home, the City Guard Commander " +
                $"holds the walls as '{cityGuardTroopId}', the realm's champion at prowess {post} for its fort"));
        }
        // Formations are copied into a new list; Ck3 carries every realm of the side, each with
        // its own banner resolved through ToRealm.
        var built = new RequestSide(
            Role: side.Role,
            Culture: culture.Bannerlord,
            IsPlayerSide: side.Role == playerSide,
            Ck3: new RequestCk3Side(
                side.Soldiers, side.MenAtArms, side.Levies,
                // Every realm on the side, not only the leader's.
                side.Realms.Select((r, i) => ToRealm(r, i)).ToList(),
                side.WarLeaderHandle),
            Formations: [.. formations],
            Heroes: heroes,
            RealmName: side.RealmName,
            RealmBanner: banner,
            PlayerCharacter: droveHimself,
            CityGuardCommander: cityGuardTroopId);
        // Without realmCommanders the side is returned as built; otherwise WithRealmCommanders may
        // add commander troop ids.
        if (!realmCommanders) return built;
        return WithRealmCommanders(built, culture, realmCultures, resolver, role, issues);

        // A character's culture: their own in a melee, else their realm's, else the side's.
        SideCulture CultureOf(Ck3Character person)
        {
            // Only in a melee does a character's own culture key win.
            if (melee && !string.IsNullOrWhiteSpace(person.CultureKey))
                return resolver.ResolveCulture(person.CultureKey, null, null);
            // An out-of-range or missing realm index falls back to the side culture.
            return person.RealmIndex is { } index && index >= 0 && index < realmCultures.Count
                ? realmCultures[index]
                : culture;
        }

        // Null for a missing or out-of-range index, which leaves the clan and government unset.
        Ck3Realm? RealmOf(Ck3Character person) =>
            person.RealmIndex is { } index && index >= 0 && index < side.Realms.Count
                ? side.Realms[index]
                : null;

        // In a duel or melee the role becomes Duellist or Contestant, and the source and clan are
        // dropped; the government is kept.
        RequestHero ToHero(Observed o) =>
            !(duel || melee)
                ? BuildHero(o.Id, o.Person, o.Role, o.Source, resolver, CultureOf(o.Person),
                    RealmOf(o.Person)?.RulerDynasty, RealmOf(o.Person)?.Government, issues)
                : BuildHero(o.Id, o.Person, melee ? HeroRole.Contestant : HeroRole.Duellist, null, resolver,
                    CultureOf(o.Person), null, RealmOf(o.Person)?.Government, issues);

        // Resolves a realm name to a banner and records how. With no catalog it returns null and
        // reports nothing.
        RequestRealmBanner? ResolveBannerOrFallback(SideRealmName? realmName, string whose)
        {
            // The lookup goes through the null-conditional, so a missing catalog yields null
            // before the check below returns.
            var resolved = realmBanners?.Resolve(realmName);
            if (realmBanners is null) return null;
            if (resolved is not null)
            {
                // The message separates an automatic coat-of-arms translation from a reviewed
                // reconstruction.
                var how = resolved.Source == RealmBannerSource.Ck3
                    ? "was translated automatically from CK3's coat of arms"
                    : "has a reviewed Bannerlord reconstruction";
                issues.Add(new Issue(IssueSeverity.Info, 0, $"{whose}: '{realmName?.TitleKey}' {how}"));
            }
            else if (!string.IsNullOrWhiteSpace(realmName?.TitleKey))
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"{whose}: no supported translation or reviewed override for " +
                    $"'{realmName.TitleKey}'; Bannerlord will use the '{culture.Bannerlord}' culture banner"));
            else
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"{whose}: CK3 supplied no title key; " +
                    $"Bannerlord will use the '{culture.Bannerlord}' culture banner"));
            // Null whenever neither a translation nor an override exists; the field then uses the
            // culture banner.
            return resolved;
        }

        // Order for a realm's own banner: its realm name, else its house arms key, else the
        // lowborn banner, else the culture fallback.
        RequestRealmBanner? RealmBannerOf(Ck3Realm ownRealm, string whose)
        {
            if (ownRealm.RealmName is not null)
                return ResolveBannerOrFallback(ownRealm.RealmName, whose);
            if (!string.IsNullOrWhiteSpace(ownRealm.ArmsKey))
            {
                var armsBanner = realmBanners?.ForTitle(ownRealm.ArmsKey);
                if (realmBanners is not null)
                    issues.Add(new Issue(IssueSeverity.Info, 0, armsBanner is not null
                        ? whose + ": '" + ownRealm.ArmsKey + "', its man's house's arms, translated from CK3's coat of arms"
                        : whose + ": no supported house arms for '" + ownRealm.ArmsKey + "'; Bannerlord will use the culture banner"));
                // With no catalog this returns null and adds no issue.
                return armsBanner;
            }
            // A lowborn realm takes the lowborn banner silently; any other reaches the fallback,
            // which reports that no title key was supplied.
            return ownRealm.Lowborn == true
                ? realmBanners?.ForTitle("lowborn")
                : ResolveBannerOrFallback(null, whose);
        }

        // Owner handle, clan identity and heir are written only with a present owner handle, and
        // the heir only when it differs from the owner. Arms key and house are written only when
        // the realm has no name, the house also requiring an arms key or Lowborn false.
        RequestCk3Realm ToRealm(Ck3Realm r, int index) => new(
            r.RulerStyled,
            r.CultureName,
            r.CultureId,
            r.FaithName,
            r.FaithKey,
            r.HeritageKey,
            r.RealmName,
            RealmBannerOf(r, $"{role} realm {index} banner"),
            null,
            r.Government,
            r.Knights,
            PackedHandle.IsPresent(r.OwnerHandle) ? r.OwnerHandle : null,
            r.RealmName is null ? r.ArmsKey : null,
            r.RealmName is null && (r.ArmsKey is not null || r.Lowborn == false) ? r.RulerHouse : null,
            r.RulerDynasty,
            PackedHandle.IsPresent(r.OwnerHandle)
                ? Shogun2ClanIdentity.FromDynastyNameKey(r.RulerDynastyNameKey) : null,
            PackedHandle.IsPresent(r.OwnerHandle) && PackedHandle.IsPresent(r.PrimaryHeirHandle)
                && r.PrimaryHeirHandle != r.OwnerHandle ? r.PrimaryHeirHandle : null,
            null);

        // The levy's bowmen: a hunting bow, and for a Japanese culture the pack's own bowman.
        RequestFormation BowmenOf(
            string id, Ck3Realm bowRealm, SideCulture bowCulture, FlavourPeople bowWearers, int bowRealmIndex,
            int onField, int ck3Men, IReadOnlyList<RequestLevySource>? bowRaisedBy, bool? extraGarrison,
            string? bowBody = null, int? bowKitYear = null)
        {
            // A given body is used as it is; otherwise the culture's unarmoured levy carries the
            // bow.
            var bowTroop = bowBody ?? resolver.ResolveLevies(bowCulture, ArmouredLevyBand.None);
            // Japanese bowmen also name the pack's own bowman troop in the bow record.
            var japanese = RoyalWeapons.IsJapaneseCulture(
                bowCulture.FightsAs ?? bowRealm.CultureKey, bowRealm.HeritageKey, bowCulture.PackId);
            // Every levy bow formation gets the same bow and arrows; the label comes from
            // LevyLabel.BowmenOf with the side's levy name.
            return new RequestFormation(
                id,
                bowTroop,
                onField,
                new RequestTroopSource(TroopSourceKind.Levies, ck3Men, null, bowRealmIndex, null, null, null, null),
                LevyLabel.BowmenOf(levyName, bowmenName),
                bowRaisedBy,
                flavours.For(bowWearers, bowTroop, bowKitYear ?? equipmentYear),
                null,
                new RequestBow("hunting_bow", "default_arrows", 20,
                    japanese ? resolver.ResolveTroop(bowCulture, "bowmen", Ck3UnitBaseType.Archers) : null),
                extraGarrison);
        }
    }

    /// <summary>
    /// Where CK3 named nobody to lead a realm, its own commander stands in for it: for a single-realm
    /// side on the side itself, else on each realm slice that has no hero.
    /// </summary>
    private static RequestSide WithRealmCommanders(
        RequestSide built, SideCulture culture, IReadOnlyList<SideCulture> realmCultures,
        TroopResolver resolver, string role, List<Issue> issues)
    {
        // A side without Ck3 data is treated as having no realms.
        var realms = built.Ck3?.Realms ?? [];
        // With fewer than two realms, only a hero-less side whose realm has a non-blank name gets
        // a commander troop on the side itself.
        if (realms.Count < 2)
        {
            return built.Heroes.Count == 0 && built.RealmName is { } named && !string.IsNullOrWhiteSpace(named.Name)
                ? built with { StandInTroopId = CommanderStandIn(named, realms.FirstOrDefault()?.RulerDynasty, culture, resolver, role, issues) }
                : built;
        }
        // The array is a copy, so only realms that receive a commander are replaced.
        var updated = realms.ToArray();
        var stood = false;
        // Slices that already have a hero, lack a realm index or belong to an unnamed realm are
        // skipped.
        foreach (var slice in RealmSlices.Plan(built))
        {
            if (slice.Heroes.Count > 0) continue;
            if (slice.RealmIndex is not { } i) continue;
            var realmName = realms[i].RealmName;
            if (realmName is null || string.IsNullOrWhiteSpace(realmName.Name)) continue;
            // A realm culture past the end of the list falls back to the side culture.
            updated[i] = realms[i] with
            {
                StandInTroopId = CommanderStandIn(realmName, realms[i].RulerDynasty,
                    i < realmCultures.Count ? realmCultures[i] : culture, resolver, role, issues),
            };
            stood = true;
        }
        // The side is copied only when at least one realm received a commander.
        return stood ? built with { Ck3 = built.Ck3! with { Realms = updated } } : built;
    }

    /// <summary>A realm's own commander, sized by its tier: the ruler's clan champion where there is
    /// one, else the culture's.</summary>
    private static string CommanderStandIn(
        SideRealmName realm, string? dynasty, SideCulture culture, TroopResolver resolver, string role, List<Issue> issues)
    {
        // Prowess follows the realm's tier.
        var prowess = GeneralChoice.RealmCommanderProwess(realm.Tier);
        // The ruler dynasty's clan champion is tried first; the culture's champion is used only
        // when none exists.
        var clanHero = resolver.ClanHero(dynasty, prowess);
        var troopId = clanHero ?? resolver.ResolveHero(culture, prowess);
        // The line names the clan or the realm as the source, and an unread tier is reported as
        // such.
        issues.Add(new Issue(IssueSeverity.Info, 0,
            $"{role}: CK3 gave the {realm.Name} nobody on this field, so its own commander leads it as '{troopId}', " +
            (clanHero is not null ? "the " + dynasty + " clan's champion" : "the realm's champion") +
            $" at prowess {prowess} for a " +
            (realm.Tier is { } tier ? tier.ToString().ToLowerInvariant() : "realm of unread rank")));
        return troopId;
    }

    /// <summary>
    /// Which of the side's commanders is the player's, from CK3's own word: their handle where CK3 gave
    /// one, else their exact name, else (a dump before v2) a commander who rules a realm on the side.
    /// Returns the index of the player's own realm when they are not on the field themselves.
    /// </summary>
    private static int? MarkThePlayer(
        Ck3Side side, List<RequestHero> heroes, List<Ck3Character> people,
        string? playerCharacterName, int? playerCharacterHandle, List<Issue> issues)
    {
        // people and heroes are parallel, so the consolidated character name is preferred and the
        // hero name used only when the index is outside people.
        var name = (int index) => index >= 0 && index < people.Count ? people[index].Name : heroes[index].Name;

        // A present handle decides everything: the name path and the ruler guess are never tried,
        // even when no hero matches.
        if (playerCharacterHandle is { } mine && PackedHandle.IsPresent(mine))
        {
            // The first hero whose handle equals the player's is flagged, and null is returned.
            var byHandle = IndexOf(heroes, (h, _) => h.Ck3Handle == mine);
            if (byHandle >= 0)
            { heroes[byHandle] = heroes[byHandle] with { IsPlayer = true };
              issues.Add(new Issue(IssueSeverity.Info, 0, $"you fight as {heroes[byHandle].Name}, by CK3 handle")); return null; }
            // Not on the field but owning a realm here: the realm index becomes the side's
            // PlayerCharacter.
            var ownedIndex = OwnedRealm(side, mine);
            if (ownedIndex is int owned)
            {
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"CK3 says you are {playerCharacterName ?? $"character {mine}"}, who is not commanding on " +
                    $"this side — so you take the field with your own men, {side.Realms[owned].RealmName?.Name ?? side.Realms[owned].RulerStyled}, under whoever leads them"));
                return owned;
            }
            // Neither on the field nor owning a realm: nobody is flagged and null is returned.
            issues.Add(new Issue(IssueSeverity.Info, 0,
                $"CK3 says you are {playerCharacterName ?? $"character {mine}"}, who is not commanding on " +
                $"this side and owns none of its armies — the battle will be led by the best of them"));
            return null;
        }

        // Without a handle, an exact ordinal name match flags the first such hero.
        if (playerCharacterName is not null)
        {
            var byName = IndexOf(heroes, (_, i) => string.Equals(name(i), playerCharacterName, StringComparison.Ordinal));
            if (byName >= 0)
            { heroes[byName] = heroes[byName] with { IsPlayer = true };
              issues.Add(new Issue(IssueSeverity.Info, 0, $"you fight as {heroes[byName].Name}, as CK3 named you")); return null; }
            issues.Add(new Issue(IssueSeverity.Info, 0,
                $"CK3 says you are {playerCharacterName}, who is not commanding on this side — the battle will be led by the best of them"));
            return null;
        }

        // A dump from before v2 says nothing: a commander who rules a realm on this side is the guess.
        var rulers = new HashSet<string>(side.Realms.Select(static r => r.RulerName), StringComparer.Ordinal);
        // For an older dump, the guess is the first commanding hero whose name matches a realm
        // ruler's name exactly.
        var ownKeep = IndexOf(heroes, (h, i) => HeroRoles.Commands(h.Role) && rulers.Contains(name(i)));
        // No match flags nobody, and the line says the best commander leads.
        if (ownKeep < 0)
        {
            issues.Add(new Issue(IssueSeverity.Info, 0,
                "none of your commanders rules a realm on this side, so the battle will be led by the best of them"));
            return null;
        }
        // The guess is flagged like a real match but reported as a guess.
        heroes[ownKeep] = heroes[ownKeep] with { IsPlayer = true };
        issues.Add(new Issue(IssueSeverity.Info, 0,
            $"you fight as {heroes[ownKeep].Name} (a guess — this dump predates v2)"));
        return null;
    }

    /// <summary>The side's realm the player owns, when there is one.</summary>
    private static int? OwnedRealm(Ck3Side side, int playerHandle)
    {
        // The first realm in order whose owner handle equals the player's wins.
        for (var index = 0; index < side.Realms.Count; index++)
            if (side.Realms[index].OwnerHandle is { } owner && owner == playerHandle)
                return index;
        return null;
    }

    /// <summary>The id a person is known by: from their CK3 handle when it is a real packed handle,
    /// otherwise the id they were listed under.</summary>
    private static string HeroId(string prefix, int? handle, string legacy) =>
        PackedHandle.IsPresent(handle) ? $"{prefix}-char-{(uint)handle!.Value:x8}" : legacy;

    /// <summary>
    /// One person read more than once on a side is recorded once, as each role they held. Every field
    /// both readings state must agree, and where only one states it, the stated one wins; any
    /// disagreement, or one handle in two knight entries, is refused rather than settled.
    /// </summary>
    private static List<Observed> Consolidate(List<Observed> observed, SideRole side, List<Issue> issues)
    {
        // Maps each handle to the index of its kept entry in result, so later readings merge into
        // it.
        var firstAt = new Dictionary<int, int>();
        var result = new List<Observed>(observed.Count);
        foreach (var entry in observed)
        {
            // Entries without a present handle are never merged, even when their names match.
            if (entry.Person.Handle is not { } handle || !PackedHandle.IsPresent(handle))
            {
                result.Add(entry);
                continue;
            }
            // The first reading of a handle is kept as it is and remembered.
            if (!firstAt.TryGetValue(handle, out var at))
            {
                firstAt[handle] = result.Count;
                result.Add(entry);
                continue;
            }
            // A later reading is always compared against the merged entry kept so far.
            var first = result[at];
            // A conflict drops the later reading and adds an Error, which refuses the whole
            // staging pass.
            var conflict = Conflict(first.Person, entry.Person);
            if (conflict is not null)
            {
                issues.Add(new Issue(IssueSeverity.Error, 0,
                    $"{side.ToString().ToLowerInvariant()}: CK3 handle {handle} was read twice " +
                    $"with different {conflict} — '{first.Person.Name}' as {first.Role} and " +
                    $"'{entry.Person.Name}' as {entry.Role}. Refusing rather than guessing which " +
                    "person this is."));
                continue;
            }
            // Two knight entries with one handle are refused, even when every field agrees.
            if (first.Source.KnightIndex is { } firstKnight && entry.Source.KnightIndex is { } secondKnight)
            {
                issues.Add(new Issue(IssueSeverity.Error, 0,
                    $"{side.ToString().ToLowerInvariant()}: CK3 handle {handle} appears in two " +
                    $"champion entries (knights {firstKnight} and {secondKnight}). Refusing " +
                    "rather than selecting one."));
                continue;
            }
            // Roles combine; a commander read again as a knight becomes CommanderAndKnight.
            var role = HeroRoles.Combine(first.Role, entry.Role);
            // The first reading's id is kept, the person merged, and each source index taken from
            // the first reading when it has one.
            result[at] = first with
            {
                Role = role,
                Person = Merge(first.Person, entry.Person),
                Source = new RequestHeroSource(
                    first.Source.CommanderIndex ?? entry.Source.CommanderIndex,
                    first.Source.KnightIndex ?? entry.Source.KnightIndex),
            };
            // Reported only on the read that first makes the person CommanderAndKnight, not on
            // later repeats.
            if (role == HeroRole.CommanderAndKnight && first.Role != HeroRole.CommanderAndKnight)
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"{side.ToString().ToLowerInvariant()}: {first.Person.Name} both commands and " +
                    $"stands as a champion — staged once, as {role}."));
        }
        // Order follows each person's first reading, with later duplicates folded in.
        return result;
    }

    /// <summary>The first field two readings of one person disagree on, or null.</summary>
    private static string? Conflict(Ck3Character first, Ck3Character second)
    {
        // Names must match exactly, including case, even when one is empty.
        if (!string.Equals(first.Name, second.Name, StringComparison.Ordinal)) return "names";
        if (DifferentWhenBothStated(first.Female, second.Female)) return "sexes";
        if (DifferentWhenBothStated(first.Prowess, second.Prowess)) return "prowess";
        if (DifferentWhenBothStated(first.Nickname, second.Nickname)) return "nicknames";
        if (DifferentWhenBothStated(first.Of, second.Of)) return "places";
        if (DifferentWhenBothStated(first.Honorific, second.Honorific)) return "honorifics";
        if (DifferentWhenBothStated(first.Landed, second.Landed)) return "landedness";
        if (DifferentWhenBothStated(first.House, second.House)) return "houses";
        if (DifferentWhenBothStated(first.CultureKey, second.CultureKey)) return "personal cultures";
        return null;
    }

    /// <summary>
    /// Null or empty counts as unstated, so "" against a nickname is no conflict; two different
    /// non-empty values are.
    /// </summary>
    private static bool DifferentWhenBothStated(string? first, string? second) =>
        !string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(second)
        && !string.Equals(first, second, StringComparison.Ordinal);

    /// <summary>
    /// Both must have a value to differ; a null against any number agrees.
    /// </summary>
    private static bool DifferentWhenBothStated(int? first, int? second) =>
        first is { } a && second is { } b && a != b;

    /// <summary>
    /// Same rule for flags: a null against true or false is no conflict.
    /// </summary>
    private static bool DifferentWhenBothStated(bool? first, bool? second) =>
        first is { } a && second is { } b && a != b;

    /// <summary>Two agreeing readings of one person, the stated field winning where only one states it.</summary>
    private static Ck3Character Merge(Ck3Character first, Ck3Character second) => first with
    {
        Nickname = string.IsNullOrEmpty(first.Nickname) ? second.Nickname : first.Nickname,
        Of = string.IsNullOrEmpty(first.Of) ? second.Of : first.Of,
        Honorific = string.IsNullOrEmpty(first.Honorific) ? second.Honorific : first.Honorific,
        Landed = first.Landed ?? second.Landed,
        Female = first.Female ?? second.Female,
        Prowess = first.Prowess ?? second.Prowess,
        House = string.IsNullOrEmpty(first.House) ? second.House : first.House,
        RealmIndex = first.RealmIndex ?? second.RealmIndex,
        CommandsTheSide = first.CommandsTheSide || second.CommandsTheSide,
        Martial = first.Martial ?? second.Martial,
        Age = first.Age ?? second.Age,
        Traits = first.Traits ?? second.Traits,
        CultureKey = string.IsNullOrEmpty(first.CultureKey) ? second.CultureKey : first.CultureKey,
        Religion = first.Religion ?? second.Religion,
        // Two different dynasties cannot both be right, so neither is kept.
        DynastyNameKey = first.DynastyNameKey is not null && second.DynastyNameKey is not null
            && !string.Equals(first.DynastyNameKey, second.DynastyNameKey, StringComparison.Ordinal)
                ? null
                : first.DynastyNameKey ?? second.DynastyNameKey,
    };

    /// <summary>
    /// Returns -1 when nothing matches; the predicate gets the index so callers can look into the
    /// parallel people list.
    /// </summary>
    private static int IndexOf(List<RequestHero> heroes, Func<RequestHero, int, bool> matches)
    {
        for (var index = 0; index < heroes.Count; index++)
            if (matches(heroes[index], index))
                return index;
        return -1;
    }

    /// <summary>The side's culture: the one its largest realms share, else the mapping's default.
    /// Cultures with no mapping are collected for the report.</summary>
    private static SideCulture ResolveSideCulture(Ck3Side side, TroopResolver resolver, HashSet<string> unmappedCultures)
    {
        // Sizes are summed per culture, and order keeps the order in which cultures were first
        // seen.
        var bySize = new Dictionary<SideCulture, int>();
        var order = new List<SideCulture>();
        foreach (var realm in side.Realms)
        {
            // Region is cleared so cultures that differ only by region are counted together.
            var resolved = resolver.ResolveCulture(realm.CultureKey, realm.CultureName, realm.HeritageKey) with { Region = null };
            // Unmatched cultures are recorded by CultureName for the report, while their resolved
            // fallback still counts toward size.
            if (!resolved.Matched)
                unmappedCultures.Add(realm.CultureName);
            if (!bySize.ContainsKey(resolved))
            {
                bySize[resolved] = 0;
                order.Add(resolved);
            }
            bySize[resolved] += realm.Size;
        }
        // A side with no realms gets the mapping's default culture, marked unmatched.
        if (order.Count == 0)
            return new SideCulture(null, resolver.Mapping.DefaultCulture, false, null, null, null);
        // OrderByDescending is stable, so ties go to the first seen. Example: sizes A 300, B 500,
        // A 300 gives A 600 and A wins.
        return order.OrderByDescending(c => bySize[c]).First();
    }

    /// <summary>
    /// Builds one hero: resolves its personal culture, dresses it by traits on a Japanese culture,
    /// picks its troop by clan or culture at its prowess, then fills the hero record.
    /// </summary>
    private static RequestHero BuildHero(
        string id,
        Ck3Character character,
        HeroRole role,
        RequestHeroSource? source,
        TroopResolver resolver,
        SideCulture culture,
        string? clan = null,
        string? government = null,
        List<Issue>? issues = null)
    {
        // The personal culture is resolved only from the character's own key, without name or
        // heritage.
        var own = string.IsNullOrWhiteSpace(character.CultureKey)
            ? null
            : resolver.ResolveCulture(character.CultureKey, null, null);
        // Kept only when matched; a Japanese pack is written as "japanese", any other as its
        // mapped culture.
        var personalCulture = own is { Matched: true }
            ? string.Equals(own.PackId, "japanese", StringComparison.OrdinalIgnoreCase) ? "japanese" : own.Bannerlord
            : null;

        // A Japanese side dresses its characters by who they are.
        IReadOnlyList<RequestPiece>? dress = null;
        // Dress applies only when trait sets are loaded and the culture passed in, the realm's or
        // personal, belongs to the Japanese pack.
        if (resolver.TraitSets is { } traitSets
            && string.Equals(culture.PackId, "japanese", StringComparison.OrdinalIgnoreCase))
        {
            // The seed is the handle when present, else the hero id, so one person gets the same
            // dress from one run to the next.
            var seed = character.Handle is { } handle && PackedHandle.IsPresent(handle)
                ? handle.ToString(CultureInfo.InvariantCulture)
                : id;
            var (names, pieces) = traitSets.Dress(new TraitPerson(
                character.Prowess.GetValueOrDefault(), character.Female, character.Traits,
                character.Religion, character.CommandsTheSide, government, seed));
            // An empty result leaves dress null and writes no line.
            if (pieces.Count > 0)
            {
                dress = pieces;
                issues?.Add(new Issue(IssueSeverity.Info, 0,
                    $"{character.Styled} wears, by who they are: {string.Join(", ", names)} " +
                    $"({string.Join(", ", pieces.Select(p => p.ItemId))})"));
            }
        }

        // A missing prowess counts as 0 for both lookups; the clan champion wins when one exists.
        var troopId = resolver.ClanHero(clan, character.Prowess.GetValueOrDefault())
            ?? resolver.ResolveHero(culture, character.Prowess.GetValueOrDefault());
        // The commanding flag is true or null, never false, and the clan identity is set only for
        // a commanding role with a present handle.
        return new RequestHero(
            id,
            character.Styled,
            role,
            character.Prowess,
            troopId,
            null,
            character.Female,
            character.Nickname,
            character.Landed,
            character.Handle,
            source,
            character.Martial,
            character.WoundRank,
            character.Maimings,
            character.RealmIndex,
            character.CommandsTheSide ? true : (bool?)null,
            character.Age,
            character.Traits?.Select(key => new RequestTrait(key, Readable(key))).ToList(),
            character.Sheet,
            null,
            character.CultureKey,
            personalCulture,
            dress,
            HeroRoles.Commands(role) && PackedHandle.IsPresent(character.Handle)
                ? Shogun2ClanIdentity.FromDynastyNameKey(character.DynastyNameKey)
                : null);
    }

    /// <summary>A trait key as words: underscores to spaces, first letter upper-case.</summary>
    private static string Readable(string key)
    {
        // Example: "brave_warrior" becomes "Brave warrior"; a key that is empty after trimming is
        // returned as it is.
        var text = key.Replace('_', ' ').Trim();
        return text.Length == 0 ? key : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>One reading of a character on a side, with the id, role and source they were read under.</summary>
    private sealed record Observed(string Id, Ck3Character Person, HeroRole Role, RequestHeroSource Source);
}
