using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Writeback;

/// <summary>
/// Turns a battle's request and result into CK3's own numbers: who died, who was wounded,
/// and how many men each regiment and levy lost.
/// </summary>
/// <remarks>
/// The request hands over per-regiment counts; the result reports men per troop id.
/// CK3 has no fractional men, so every loss is rounded to whole men.
/// </remarks>
public static class WritebackPlanner
{
    /// <summary>
    /// The share of the loss rate taken by the part of a regiment that never reached the fight.
    /// </summary>
    private const double ReserveCasualtyShare = 0.5;

    public static WritebackPlan Build(
        BattleRequest request,
        BattleResult result,
        WritebackOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(result);

        // The autodecide policy was recorded by value when the request was built, so the
        // plan applies what that player asked for.
        var settings = FateSettings(request);
        options ??= WritebackOptions.Default;
        var issues = new List<Issue>();

        // The refusal checks run before anything else is read from the result, and each returns a
        // plan under the request's id.
        if (Engagements.WritebackRefusal(request.Engagement) is { } refusal)
            return WritebackPlan.Refused(request.BattleId, new Issue[]
            {
                new(IssueSeverity.Error, 0, refusal),
            });

        if (!ContractValidator.IsARealOutcome(result.Outcome))
            return WritebackPlan.Refused(request.BattleId, new Issue[]
            {
                new(IssueSeverity.Error, 0,
                    "the result does not say who won, so nothing is written back"),
            });

        if (result.Outcome == BattleOutcome.Abandoned)
            return WritebackPlan.Refused(request.BattleId, new Issue[]
            {
                new(IssueSeverity.Error, 0,
                    "the battle was abandoned, so nothing is written back"),
            });

        // The ids must match exactly, case included.
        if (!string.Equals(request.BattleId, result.BattleId, StringComparison.Ordinal))
            return WritebackPlan.Refused(request.BattleId, new Issue[]
            {
                new(IssueSeverity.Error, 0,
                    $"this result is for battle '{result.BattleId}' but the request is '{request.BattleId}'"),
            });

        if (result.Sides is null)
            return WritebackPlan.Refused(request.BattleId, new Issue[]
            {
                new(IssueSeverity.Error, 0,
                    "the result states no sides at all, so nothing is written back"),
            });

        // Any outcome other than AttackerVictory counts as a defender win.
        var victorSide = result.Outcome == BattleOutcome.AttackerVictory ? SideRole.Attacker : SideRole.Defender;

        // Heroes that carry a source roll their fate on the retry seed; all others keep
        // the battle's own id as their seed.
        var retryFateSeed = RetryFateSeed(request);

        // The Bannerlord side's own readable names, so a death's Killed effect can
        // name its killer.
        var names = DisplayNames(request, result);

        // The request's CK3-side ids, so a death can be handed the killer's REAL
        // handle instead of making CK3 guess one.
        var handles = HeroHandles(request);

        var sides = new List<SideWriteback>();
        // The request's sides drive the plan. A result side with no request counterpart is
        // ignored, and a duplicated role takes its first entry.
        foreach (var requestSide in request.Sides)
        {
            var resultSide = result.Sides.FirstOrDefault(s => s.Role == requestSide.Role);
            // One missing side refuses the whole plan, dropping the sides and issues built so far.
            if (resultSide is null)
                return WritebackPlan.Refused(request.BattleId, new Issue[]
                {
                    new(IssueSeverity.Error, 0,
                        $"the result has no {requestSide.Role.ToString().ToLowerInvariant()} side"),
                });

            sides.Add(BuildSide(
                request.BattleId, retryFateSeed, requestSide, resultSide, settings, options, result.ChampionFatesDecided, issues,
                sideWon: requestSide.Role == victorSide, names, handles));
        }

        return new WritebackPlan(request.BattleId, victorSide, sides, issues);
    }

    // ------------------------------------------------------------------
    // One side
    // ------------------------------------------------------------------

    private static SideWriteback BuildSide(
        string legacyFateSeed,
        string retryFateSeed,
        RequestSide request,
        ResultSide result,
        ChampionFateSettings settings,
        WritebackOptions options,
        bool decided,
        List<Issue> issues,
        bool sideWon,
        IReadOnlyDictionary<string, string> names,
        IReadOnlyDictionary<string, int> handles)
    {
        string label = request.Role.ToString().ToLowerInvariant();

        // One line per troop id. CK3 carries no wounded men, so a wounded man counts as routed.
        var lines = result.Troops
            .GroupBy(t => t.TroopId, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => (
                    Deployed: g.Sum(t => t.Deployed),
                    Killed: g.Sum(t => t.Killed),
                    Routed: g.Sum(t => t.Routed) + g.Sum(t => t.Wounded)),
                StringComparer.Ordinal);

        // A formation reads its own id's line first and falls back to its troop id's line.
        var regiments = new List<RegimentCasualty>();
        var levies = new List<LevyCasualty>();
        var aside = new List<(string Handle, string Kind, int Men)>();
        int garrisonStaged = 0, garrisonLost = 0, garrisonKilled = 0;
        int garrisonInCk3 = 0;
        foreach (var f in request.Formations)
        {
            // GarrisonExtra is nullable, and only an explicit true marks a garrison formation.
            bool garrison = f.GarrisonExtra == true;

            // A formation matched by neither id is skipped entirely: no regiment, levy or garrison
            // write is made for it.
            if (!lines.TryGetValue(f.Id, out var line))
            {
                // The garrison's extra men are only ever read under their own id.
                if (garrison || !lines.TryGetValue(f.TroopId, out line))
                {
                    issues.Add(new Issue(IssueSeverity.Warning, 0, $"{label}: formation '{f.Id}' fielded {f.Count} {f.TroopId} and the result never mentions them"));
                    continue;
                }
            }

            // Garrison extras feed only the garrison totals. Their routs are not counted, and they
            // never reach the regiment or levy lists.
            if (garrison)
            {
                garrisonStaged += line.Deployed;
                garrisonLost += line.Killed;
                garrisonKilled += ScaleLossesUp(f.Ck3.Count, f.Count, line.Deployed, line.Killed, f.Id, label, issues);
                garrisonInCk3 += f.Ck3.Count;
                continue;
            }

            // A formation that put nobody on the field is reported below.
            if (line.Deployed <= 0 && f.Count > 0)
                aside.Add((f.Id, f.Ck3.BaseType ?? "troops", f.Ck3.Count));

            int killed = ScaleLossesUp(f.Ck3.Count, f.Count, line.Deployed, line.Killed, f.Id, label, issues);
            // Routed is capped at what killing left, so killed plus routed never exceeds the CK3
            // count.
            int routed = Math.Min(f.Ck3.Count - killed,
                ScaleLossesUp(f.Ck3.Count, f.Count, line.Deployed, line.Routed, f.Id, label, issues));

            // The part of a regiment that never reached the fight routs with a side that lost
            // its battle, and stands where it was under one that won.
            int idle = f.Ck3.Count - Engaged(f.Ck3.Count, f.Count, line.Deployed);
            // On a losing side the idle men are added to the routed, still within the same cap. On
            // a winning side they keep only what the scaled rout gave them.
            if (idle > 0 && !sideWon)
                routed = Math.Min(f.Ck3.Count - killed, routed + idle);

            if (f.Ck3.Kind == TroopSourceKind.Levies)
            {
                levies.Add(new LevyCasualty(
                    request.Role, f.Ck3.RealmIndex, f.Ck3.Count, killed, routed, f.Id));
            }
            else
            {
                // Such a formation's losses are also left out of the side's loss total below.
                if (f.Ck3.ArmyIndex is not { } armyIndex || f.Ck3.RegimentIndex is not { } regimentIndex)
                {
                    issues.Add(new Issue(IssueSeverity.Warning, 0, $"{label}: men-at-arms formation '{f.Id}' has no army or regiment position, so it cannot be written back"));
                    continue;
                }

                // A regiment with no stated maximum takes its current count as its maximum.
                regiments.Add(new RegimentCasualty(
                    request.Role, f.Ck3.RealmIndex, armyIndex, regimentIndex,
                    f.Ck3.BaseType ?? "unknown", f.Ck3.Count,
                    f.Ck3.Max ?? f.Ck3.Count, killed, routed, f.Id));
            }
        }

        // Garrison losses are not in this total, which only feeds the reserve messages.
        int lost = regiments.Sum(r => r.Losses) + levies.Sum(l => l.Losses);
        // A losing side always reports its unfielded men. A winning side does so only when the
        // rest of it lost someone.
        if (aside.Count > 0 && !sideWon)
        {
            issues.Add(new Issue(IssueSeverity.Info, 0, $"{label}: Bannerlord never put {string.Join(", ", aside.Select(n => $"{n.Men:N0} {n.Kind} ({n.Handle})"))} on the field, and the side LOST — so they rout with it rather than standing untouched in a province their army has just fled. They are SOFT casualties, not dead: CK3 hands most of them back."));
        }
        else if (aside.Count > 0 && lost > 0)
        {
            issues.Add(new Issue(IssueSeverity.Info, 0, $"{label}: Bannerlord never put {string.Join(", ", aside.Select(n => $"{n.Men:N0} {n.Kind} ({n.Handle})"))} on the field, so they take NO casualties while the rest of the side lost {lost:N0}. The side WON, so that is the original's answer too: reserves behind a line that held are genuinely fine."));
        }

        // This is shown whenever a garrison formation was requested, even if none of them matched
        // a result line.
        if (request.Formations.Any(f => f.GarrisonExtra == true))
        {
            issues.Add(new Issue(IssueSeverity.Info, 0, $"{label}: the garrison's extra men (Defensive garrison amount) fielded {garrisonStaged:N0} and lost {garrisonLost:N0}, {garrisonKilled:N0} of {garrisonInCk3:N0} in CK3's numbers; they are the garrison with " +
                "CK3's own, so the garrison's write takes its share of all of their dead, in CK3's numbers."));
        }

        var playerBody = Battlefield.PlayerBody.On(request);
        // Heroes with no source roll on the battle id alone. Captured and GotAway are stamped
        // after the fate is built, and a report that leaves Captured null sets neither.
        var fates = request.Heroes.Select(hero => Fate(
            hero.Source is null ? legacyFateSeed : retryFateSeed, request.Role, hero,
            Battlefield.PlayerBody.Is(hero, playerBody), result, settings.ForSide(request.IsPlayerSide), options,
            decided, issues, names, handles) with
            // Whether the result reports the hero as captured or as having got away.
            {
                Captured = result.Heroes.Any(h => h.Captured == true
                    && string.Equals(h.Id, hero.Id, StringComparison.Ordinal)),
                GotAway = result.Heroes.Any(h => h.Captured == false
                    && string.Equals(h.Id, hero.Id, StringComparison.Ordinal)),
            })
            .ToList();

        return new SideWriteback(request.Role, request.IsPlayerSide, regiments, levies, fates, garrisonInCk3, garrisonKilled);
    }

    /// <summary>
    /// This is the same scaling without a formation to name, and any warnings it raises are
    /// dropped.
    /// </summary>
    public static int LossesInCk3(int ck3Count, int staged, int deployed, int killed)
        => ScaleLossesUp(ck3Count, staged, deployed, killed, string.Empty, string.Empty, new List<Issue>());

    /// <summary>
    /// How many of a regiment's CK3 men a reported loss out of the deployed men stands for.
    /// </summary>
    private static int ScaleLossesUp(
        int ck3Count, int staged, int deployed, int killed,
        string formationId, string role, List<Issue> issues)
    {
        // An empty CK3 regiment loses nothing and raises no warning.
        if (ck3Count <= 0)
            return 0;

        // Nobody deployed means no losses in CK3, even when kills are reported; those kills are
        // only warned about.
        if (deployed <= 0)
        {
            if (killed > 0)
                issues.Add(new Issue(IssueSeverity.Warning, 0,
                    $"{role}: formation '{formationId}' reports {killed} killed out of nobody deployed"));
            return 0;
        }

        // More killed than deployed counts as the whole regiment lost, with a warning.
        if (killed > deployed)
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0,
                $"{role}: formation '{formationId}' reports {killed} killed out of {deployed} deployed"));
            return ck3Count;
        }

        if (killed == 0)
            return 0;

        int engaged = Engaged(ck3Count, staged, deployed);
        int idle = ck3Count - engaged;
        // A fully engaged regiment wiped out on the field is lost whole, without going through the
        // rounding below.
        if (killed == deployed && idle == 0)
            return ck3Count;

        // The engaged part loses at the full rate, the rest at the reserve's share of it.
        double kills = (double)killed / deployed;
        // Engaged men lose at the reported rate and idle men at half of it. Take 1000 in CK3, 200
        // staged, 100 deployed and 50 killed: 500 are engaged and 500 idle, both at rate 0.25.
        // That gives 125 + 62.5 = 187.5, rounded away from zero to 188, and never more than 1000.
        return Math.Min(
            Math.Max((int)Math.Round(engaged * kills + idle * kills * ReserveCasualtyShare,
                    MidpointRounding.AwayFromZero), 0),
            ck3Count);
    }

    /// <summary>
    /// The part of a regiment that reached the fight: its CK3 count scaled by the share of
    /// the staged men that deployed.
    /// </summary>
    private static int Engaged(int ck3Count, int staged, int deployed)
    {
        // With no staged count, or at least as many deployed as staged, the whole CK3 count is
        // engaged and none of it is idle.
        if (staged <= 0 || deployed >= staged)
            return ck3Count;

        // This is deployed/staged of the CK3 count, rounded. 1000 in CK3 with 100 of 300 deployed
        // gives 333. Zero deployed gives zero, so the whole regiment counts as idle.
        int men = (int)Math.Round(ck3Count * ((double)deployed / staged),
            MidpointRounding.AwayFromZero);
        return men;
    }

    private static CharacterFate Fate(
        string fateSeed,
        SideRole side,
        RequestHero hero,
        bool isPlayerBody,
        ResultSide result,
        ChampionFateSettings settings,
        WritebackOptions options,
        bool decided,
        List<Issue> issues,
        IReadOnlyDictionary<string, string> names,
        IReadOnlyDictionary<string, int> handles)
    {
        // A missing prowess is 0, which on the legacy path means the no-prowess death chance.
        int strength = hero.Prowess ?? 0;
        bool isPlayer = hero.IsPlayer ?? false;
        var landed = hero.Landed;

        var reported = result.Heroes.FirstOrDefault(
            h => string.Equals(h.Id, hero.Id, StringComparison.Ordinal));
        // A hero missing from the result is written back unharmed, with no kills, and warned
        // about.
        if (reported is null)
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0, $"{side.ToString().ToLowerInvariant()}: {hero.Name} was sent to the battle and the result never mentions them"));
            return new CharacterFate(
                side, hero.Id, hero.Name, strength, isPlayer,
                HeroState.Unharmed, CharacterOutcome.Unharmed, null,
                0d, landed, hero.Ck3Handle, hero.Role, null, hero.Source,
                null, null, null, null, false, false, false, false);
        }

        // Only an explicit false counts; a null Deployed is treated as having been on the field.
        if (reported.Deployed == false)
        {
            // The battle was over before it reached them: they are unharmed, and no kills
            // are written for them.
            issues.Add(new Issue(IssueSeverity.Info, 0, $"{side.ToString().ToLowerInvariant()}: {hero.Name} never reached the field - the battle was over before they came on - so they are unharmed, and CK3's own count of their kills is left alone"));
            return new CharacterFate(
                side, hero.Id, hero.Name, strength, isPlayer,
                HeroState.Unharmed, CharacterOutcome.Unharmed, null,
                0d, landed, hero.Ck3Handle, hero.Role, null, hero.Source,
                null, null, null, null, false, false, false, false);
        }

        string downedBy = DownedBy(hero.Id, result, names);
        int? downedByHandle = DownedByHandle(hero.Id, result, handles);
        // Their reported kills are still carried on the fate.
        if (reported.State == HeroState.Unharmed)
        {
            // A hero who came back unharmed rolls no fate at all.
            return new CharacterFate(
                side, hero.Id, hero.Name, strength, isPlayer, reported.State,
                CharacterOutcome.Unharmed, null, 0d,
                landed, hero.Ck3Handle, hero.Role, reported.Kills, hero.Source, downedBy, downedByHandle,
                null, null, false, false, false, false);
        }

        // Results that did not decide champion fates are rolled here from the seed instead.
        if (!decided)
            return LegacyFate(
                fateSeed, side, hero, reported, options,
                strength, isPlayer, landed, downedBy, downedByHandle);

        bool canBeHurt = settings.CanBeHurt(isPlayerBody);

        // The chance is worked out for every outcome below and carried on the fate, even when no
        // death is written.
        double chance = ChampionFateModel.DeathChance(
            Kind(hero, isPlayerBody), strength, hero.Ck3WoundRank ?? 0, hero.Ck3Maimings, canBeHurt, settings);

        // A death the settings forbid is warned about and then falls through to the wound and
        // survive checks below. The hero may still come back wounded.
        if (reported.State == HeroState.Slain && !canBeHurt)
            issues.Add(new Issue(IssueSeverity.Warning, 0, $"{side.ToString().ToLowerInvariant()}: {hero.Name} came back slain, but your settings do not allow that death, so they live"));
        else if (reported.State == HeroState.Slain)
            return new CharacterFate(
                side, hero.Id, hero.Name, strength, isPlayer,
                reported.State, CharacterOutcome.Died, null, chance,
                landed, hero.Ck3Handle, hero.Role, reported.Kills, hero.Source, downedBy, downedByHandle,
                null, null, true, reported.Decapitated, false, false);

        // A wound is only written when it is worse than the one the character already wore.
        int priorRank = hero.Ck3WoundRank ?? 0;
        // Only a strictly worse rank is written. Going in at wounded_2 and reporting wounded_2
        // writes nothing and warns.
        int? wound = reported.WoundRank is { } reportedWound && reportedWound > priorRank
            ? reportedWound
            : null;
        string? maim = string.IsNullOrWhiteSpace(reported.Maim) ? null : reported.Maim;
        if (reported.WoundRank is { } rank && wound is null)
            issues.Add(new Issue(IssueSeverity.Warning, 0,
                $"{side.ToString().ToLowerInvariant()}: {hero.Name} came back at wounded_{rank}, " +
                $"which is no worse than the wounded_{priorRank} they went in with, so no wound is applied"));
        // A maim with no worse wound still counts as Wounded, with the wound rank left null.
        if (wound is not null || maim is not null)
        {
            return new CharacterFate(
                side, hero.Id, hero.Name, strength, isPlayer,
                reported.State, CharacterOutcome.Wounded, wound, chance,
                landed, hero.Ck3Handle, hero.Role, reported.Kills, hero.Source, downedBy, downedByHandle,
                maim, null, true, false, false, false);
        }

        return new CharacterFate(
            side, hero.Id, hero.Name, strength, isPlayer,
            reported.State, CharacterOutcome.Survived, null, chance,
            landed, hero.Ck3Handle, hero.Role, reported.Kills, hero.Source, downedBy, downedByHandle,
            null, null, true, false, false, false);
    }

    private static CharacterFate LegacyFate(
        string fateSeed,
        SideRole side,
        RequestHero hero,
        ResultHero reported,
        WritebackOptions options,
        int prowess,
        bool isPlayer,
        bool? landed,
        string? downedBy,
        int? downedByHandle)
    {
        // Only a hero reported dead can die here, and the chance falls with prowess between the
        // two option values.
        double death = reported.State == HeroState.Slain ? DeathChance(prowess, options) : 0d;
        // With the matching option off, no death is written even for a hero reported dead.
        if (isPlayer ? !options.PlayerCanDie : !options.ChampionsCanDie)
            death = 0d;

        if (death > 0d && Roll(fateSeed, hero.Id, "death") < death)
            return new CharacterFate(
                side, hero.Id, hero.Name, prowess, isPlayer,
                reported.State, CharacterOutcome.Died, null, death,
                landed, hero.Ck3Handle, hero.Role, reported.Kills, hero.Source, downedBy, downedByHandle,
                null, null, false, false, false, false);

        // Every hero who reaches this point rolls for a wound, including a dead hero who survived
        // the death roll.
        if (Roll(fateSeed, hero.Id, "wound") < options.WoundChance)
        {
            // Its own purpose string makes the kind independent of the wound roll itself.
            string kind = WoundKind(Roll(fateSeed, hero.Id, "woundkind"));
            return new CharacterFate(
                side, hero.Id, hero.Name, prowess, isPlayer,
                reported.State, CharacterOutcome.Wounded, null, death,
                landed, hero.Ck3Handle, hero.Role, reported.Kills, hero.Source, downedBy, downedByHandle,
                null, kind, false, false, false, false);
        }

        return new CharacterFate(
            side, hero.Id, hero.Name, prowess, isPlayer,
            reported.State, CharacterOutcome.Survived, null, death,
            landed, hero.Ck3Handle, hero.Role, reported.Kills, hero.Source, downedBy, downedByHandle,
            null, null, false, false, false, false);
    }

    /// <summary>Which kind of character this is, for <see cref="ChampionFateModel.DeathChance"/>.</summary>
    /// <remarks>
    /// The player, or whoever stands in for the player's body, rolls as the player; a hero
    /// in a commanding role as a <see cref="ChampionKind.Champion"/>; everyone else as a messenger.
    /// </remarks>
    private static ChampionKind Kind(RequestHero hero, bool isPlayerBody)
    {
        if (isPlayerBody || hero.IsPlayer == true)
            return ChampionKind.Player;

        return Contract.HeroRoles.Commands(hero.Role) ? ChampionKind.Commander : ChampionKind.Knight;
    }

    private static ChampionFateSettings FateSettings(BattleRequest request)
    {
        // A request with no source or no fate settings gets default settings, which are validated
        // like any others.
        var settings = request.Source?.ChampionFate?.Copy() ?? new ChampionFateSettings();

        settings.Validate();
        return settings;
    }

    public static double DeathChance(int prowess, WritebackOptions options)
    {
        if (prowess <= 0)
            return options.DeathChanceAtNoProwess;
        // This is checked before dividing, so the division below only runs with 0 < prowess <
        // HighProwess.
        if (prowess >= options.HighProwess)
            return options.DeathChanceAtHighProwess;

        double strength = (double)prowess / options.HighProwess;
        // The chance is linear between the two option values. With 0.3 at no prowess, 0.05 at
        // HighProwess 20 and prowess 10, it is 0.3 + 0.5 × (0.05 − 0.3) = 0.175.
        return options.DeathChanceAtNoProwess
             + strength * (options.DeathChanceAtHighProwess - options.DeathChanceAtNoProwess);
    }

    /// <summary>
    /// The readable name of whoever the result says downed the hero, the killer's id where
    /// no name is known, or <c>null</c> when the result names no killer.
    /// </summary>
    private static string? DownedBy(
        string heroId,
        ResultSide result,
        IReadOnlyDictionary<string, string> names)
    {
        // Only the first casualty event naming this hero is read. DownedByHandle reads the same
        // one, so the name and the handle agree.
        string? killerId = result.Casualties?.Events?
            .FirstOrDefault(e => e is not null
                && string.Equals(e.VictimId, heroId, StringComparison.Ordinal))?.KillerId;

        if (string.IsNullOrWhiteSpace(killerId))
            return null;

        // A reader with no bridge in scope still gets a sentence: fall back to the id itself.
        return names.TryGetValue(killerId, out string? name) ? name : killerId;
    }

    /// <summary>
    /// CK3's own handle for the hero's killer, or <c>null</c> when the result does not name a
    /// killer or the killer is not in the request's roster.
    /// </summary>
    private static int? DownedByHandle(
        string heroId,
        ResultSide result,
        IReadOnlyDictionary<string, int> handles)
    {
        string? killerId = result.Casualties?.Events?
            .FirstOrDefault(e => e is not null
                && string.Equals(e.VictimId, heroId, StringComparison.Ordinal))?.KillerId;

        if (string.IsNullOrWhiteSpace(killerId))
            return null;

        return handles.TryGetValue(killerId, out int handle) ? handle : null;
    }

    private static IReadOnlyDictionary<string, int> HeroHandles(BattleRequest request)
    {
        var handles = new Dictionary<string, int>(StringComparer.Ordinal);
        // A hero id seen on two sides keeps the later side's handle. Blank ids and heroes without
        // a handle are left out.
        foreach (var side in request.Sides ?? [])
        foreach (var hero in side.Heroes ?? [])
            if (!string.IsNullOrWhiteSpace(hero.Id) && hero.Ck3Handle is { } handle)
                handles[hero.Id] = handle;
        return handles;
    }

    /// <summary>
    /// The readable names the Bannerlord side gave its troops and heroes, so a death's Killed
    /// effect can name its killer rather than quoting an engine id.
    /// </summary>
    private static IReadOnlyDictionary<string, string> DisplayNames(BattleRequest request, BattleResult result)
    {
        // A blank id or name carries nothing and is skipped.
        void Add(Dictionary<string, string> names, string? id, string? name)
        {
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                names[id] = name;
        }

        // The request's names come first; the result's hero names only fill ids the
        // request did not name.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var side in request.Sides ?? [])
        {
            foreach (var formation in side.Formations ?? [])
                Add(names, formation.Id, formation.DisplayName ?? formation.TroopId);
            foreach (var hero in side.Heroes ?? [])
                Add(names, hero.Id, hero.Name);

            var realms = side.Ck3?.Realms ?? [];
            for (int i = 0; i < realms.Count; i++)
                if (realms[i]?.KingsGuard is { } guard)
                    Add(names, Battlefield.KingsGuardPlan.CharacterId(side.Role, i), guard.DisplayName);
        }
        foreach (var side in result.Sides ?? [])
        foreach (var hero in side.Heroes)
            if (hero is not null && !names.ContainsKey(hero.Id ?? string.Empty))
                Add(names, hero.Id, hero.Name);
        return names;
    }

    private static string WoundKind(double roll)
    {
        // Most wounds are plain wounds; maims are the rarer outcome.
        return roll < 0.88 ? "wounded" : "maimed";
    }

    /// <summary>
    /// A value in [0, 1) from the fate seed, the hero, and what is being rolled
    /// for. The same battle and hero always roll the same value, and no other
    /// hero's story changes it.
    /// </summary>
    private static double Roll(string fateSeed, string heroId, string purpose)
    {
        unchecked
        {
            // This is 32-bit FNV-1a. unchecked lets the multiply wrap instead of throwing when
            // overflow checking is on.
            uint hash = 2166136261u;
            // The NUL separators keep ("ab", "c") and ("a", "bc") from hashing the same. Each
            // UTF-16 char is folded in whole, not per byte.
            foreach (string part in new[] { fateSeed, "\0", heroId, "\0", purpose })
            foreach (char c in part)
                hash = (hash ^ c) * 16777619u;

            // The top 24 bits over 2^24 give a value in [0, 1) with 24 bits of resolution. A top
            // of 0x800000 reads as 0.5.
            return (hash >> 8) / (double)(1 << 24);
        }
    }

    /// <summary>
    /// The seed fate rolls hang on for a retried battle: the CK3 process, its start time and
    /// the attempt, when the request carries all three; otherwise the battle's own id.
    /// </summary>
    private static string RetryFateSeed(BattleRequest request)
    {
        var source = request.Source;
        // The pid and start ticks must be positive and the attempt must parse from the battle id.
        // If any of them fails, the seed falls back to the battle id, the same seed unsourced
        // heroes use.
        if (source?.Ck3Pid is > 0 and var pid
            && source.Ck3StartedUtcTicks is > 0 and var ticks
            && BattleRequestAttempt.TryCombatId(request.BattleId, out int attempt))
        {
            // Invariant culture keeps the seed identical across locales. The attempt is written as
            // eight hex digits of its unsigned bits, so a negative attempt still gives a
            // fixed-width string.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "ck3-combat/v1:{0}:{1}:{2:x8}", pid, ticks, unchecked((uint)attempt));
        }

        return request.BattleId;
    }
}
