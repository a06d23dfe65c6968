/*
 * Checks a CK3 melee request, finds the surviving team from the ids of downed entrants, builds a
 * finished melee report and checks a reported result against its request. Problems is the gate for
 * the other two steps: For throws when it returns any message, and ResultProblems refuses to match
 * a result to a roster it rejects. For and ResultProblems both get the winning team through
 * Winner, so a built report and a later check derive it the same way. A winning attacker team maps
 * to Victory, a winning defender team to Defeat, and no winner to Abandoned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// CK3 hands us the melee as data: two teams, each with its entrants, captain and
/// side. When one team has no standing entrants the other team has won.
/// </summary>
public static class MeleeContest
{
    /// <summary>The shared surcoat tint for each CK3 team.</summary>
    public static uint ClothingColour(string teamId) => teamId == "team_alpha"
        ? 0xFFB8252Fu   // red
        : 0xFF1E4DA1u;  // blue

    /// <summary>
    /// Returns readable messages, and an empty list means the request is valid. It gathers every
    /// fault it can, returning early only when later checks would have nothing to inspect.
    /// </summary>
    public static IReadOnlyList<string> Problems(BattleRequest request)
    {
        var problems = new List<string>();
        if (request is null) { problems.Add("the melee request is empty"); return problems; }
        // A request that is not a melee fails only when it carries melee teams; no other melee
        // rule applies to it.
        if (request.Engagement != EngagementKind.Melee)
        {
            if (request.Melee is not null) problems.Add(
                "a fight that is not a melee carries melee teams");
            return problems;
        }

        if (request.Duel is not null) problems.Add("a melee carries duel terms");
        // The null test comes first, so the role projection never runs on a null side.
        if (request.Sides is null || request.Sides.Count != 2 || request.Sides.Any(s => s is null) ||
            request.Sides.Select(s => s.Role).Distinct().Count() != 2)
            problems.Add("a melee must carry two distinct physical sides");
        var teams = request.Melee?.Teams;
        // The return is needed because every later step walks the two teams.
        if (teams is null || teams.Count != 2 || teams.Any(t => t is null))
        { problems.Add("a melee must carry its two CK3 teams"); return problems; }
        // The sorted ids must be exactly these two, so a duplicate or renamed team fails.
        if (!teams.Select(t => t.Id).OrderBy(x => x, StringComparer.Ordinal)
            .SequenceEqual(["team_alpha", "team_beta"]))
            problems.Add("a melee must preserve CK3's team_alpha and team_beta identities");
        // Two distinct roles, each Attacker or Defender, means one team per physical side.
        if (teams.Select(t => t.Role).Distinct().Count() != 2 ||
            teams.Any(t => t.Role is not SideRole.Attacker and not SideRole.Defender))
            problems.Add("a melee needs one team on each physical side");

        var scene = MeleeArenaLayout.Refusal(request.Scene);
        if (scene is not null) problems.Add(scene);

        // A missing entrant list counts as empty. Comparing the distinct count with the total
        // count catches an id repeated across both teams.
        var entrants = teams.SelectMany(t => t.Entrants ?? []).ToList();
        if (entrants.Any(h => h is null) || entrants.Select(h => h?.Id).Distinct(StringComparer.Ordinal).Count()
            != entrants.Count) problems.Add("every melee entrant must have one unique identity");
        // Null entrants are dropped so the field checks below cannot throw; the check above has
        // already reported them.
        var players = entrants.Where(h => h is not null).ToList();
        if (players.Any(h => !(!string.IsNullOrWhiteSpace(h.Id) && PackedHandle.IsPresent(h.Ck3Handle) &&
            h.Prowess.HasValue && h.Role == HeroRole.Contestant && h.Source is not null)))
            problems.Add("every melee entrant needs a CK3 handle, prowess and contestant role without an army position");
        if (players.Select(h => h.Ck3Handle).Distinct().Count() != players.Count)
            problems.Add("one CK3 character appears in more than one melee place");
        // Both false and null count as not played, so exactly one entrant must be marked true.
        if (players.Count(h => h.IsPlayer == true) != 1)
            problems.Add("a melee needs exactly one played CK3 entrant");
        foreach (var team in teams)
        {
            var mine = team.Entrants ?? [];
            // The captain must be one of this team's own entrants, so naming an entrant from the
            // other team fails.
            if (string.IsNullOrWhiteSpace(team.Name) || mine.Count == 0 ||
                mine.Count(h => h is not null && h.Id == team.CaptainId) != 1)
                problems.Add($"melee team '{team.Id}' needs a name, entrants and its own captain");
            // The side is found by matching physical role, and the first match is used.
            var withThem = request.Sides?.FirstOrDefault(s => s is not null && s.Role == team.Role);
            // The continue skips the entrant comparison, because a missing or armed side has no
            // hero list worth comparing.
            if (withThem is null || withThem.Formations is { Count: > 0 } ||
                withThem.Ck3?.Realms?.Any(r => r?.KingsGuard is not null) == true)
            {
                problems.Add($"melee team '{team.Id}' must match a side with no army or guard");
                continue;
            }
            var heroes = withThem.Heroes ?? [];
            // The side's player flag must agree with the team. Its hero list must also be the same
            // size, with every entrant matched field for field by SamePerson.
            if (withThem.IsPlayerSide != mine.Any(h => h?.IsPlayer == true) ||
                heroes.Count != mine.Count || mine.Any(h => h is null ||
                    !heroes.Any(s => s is not null && SamePerson(s, h))))
                problems.Add($"melee team '{team.Id}' and its side disagree about their entrants");
        }
        return problems;
    }

    /// <summary>
    /// Any single differing field means the side's hero is not this entrant.
    /// </summary>
    private static bool SamePerson(RequestHero a, RequestHero b) =>
        a.Id == b.Id && a.Ck3Handle == b.Ck3Handle && a.TroopId == b.TroopId &&
        a.Prowess == b.Prowess && a.Name == b.Name && a.IsPlayer == b.IsPlayer &&
        a.Role == b.Role && a.Female == b.Female && a.Source == b.Source &&
        a.CombatCulture == b.CombatCulture;

    /// <summary>The surviving team, or null unless exactly one team still stands.</summary>
    public static string? Winner(BattleRequest request, IEnumerable<string> knockedOut)
    {
        // A malformed roster yields null rather than an exception.
        var teams = request.Melee?.Teams;
        if (teams is null || teams.Count != 2 || teams.Any(t => t is null ||
            t.Entrants is null || t.Entrants.Count == 0 || t.Entrants.Any(h => h is null)))
            return null;
        // Repeated or unknown ids in knockedOut do no harm: the set removes repeats, and unknown
        // ids match no entrant.
        var down = new HashSet<string>(knockedOut, StringComparer.Ordinal);
        // A team stands while any entrant is not down. With alpha {a1,a2}, beta {b1} and b1 down,
        // only alpha stands and "team_alpha" is returned; when neither or both teams are fully
        // down, null is returned.
        var standing = teams.Where(t => t.Entrants?.Any(h => !down.Contains(h.Id)) == true).ToList();
        return standing.Count == 1 ? standing[0].Id : null;
    }

    /// <summary>A finished melee's report.</summary>
    public static BattleResult For(BattleRequest request,
        IReadOnlyList<MeleeKnockout> knockouts, DateTimeOffset completedUtc,
        bool abandoned = false)
    {
        // The roster must pass Problems, and its messages are joined into the exception text.
        var broken = Problems(request);
        if (broken.Count != 0) throw new ArgumentException(string.Join("; ", broken), nameof(request));
        // The null-forgiving operators hold because Problems has already confirmed both teams and
        // their entrants.
        var teams = request.Melee!.Teams!;
        var ids = new HashSet<string>(teams.SelectMany(t => t.Entrants!).Select(h => h.Id), StringComparer.Ordinal);
        // Every knockout must name a known entrant, and none may name the same one twice.
        if (knockouts.Any(k => !ids.Contains(k.HeroId)) ||
            knockouts.Select(k => k.HeroId).Distinct().Count() != knockouts.Count)
            throw new ArgumentException("the knockout list contains an unknown or repeated entrant", nameof(knockouts));
        // Without the abandoned flag, Winner still returns null while both teams stand, which also
        // gives Abandoned.
        var winner = abandoned ? null : Winner(request, knockouts.Select(k => k.HeroId));
        var winningTeam = teams.FirstOrDefault(t => t.Id == winner);
        var outcome = winningTeam is null ? BattleOutcome.Abandoned
            : winningTeam.Role == SideRole.Attacker ? BattleOutcome.Victory : BattleOutcome.Defeat;
        // ToDictionary cannot throw here because repeated HeroIds were rejected above.
        var down = knockouts.ToDictionary(k => k.HeroId, StringComparer.Ordinal);
        // Sides are ordered by role value and carry no troops. An entrant is Wounded if knocked
        // out, and its count excludes self-knockouts. Event numbers are 1-based positions in the
        // whole knockout list and are shared across sides: [b1, a2] gives beta event 1 and alpha
        // event 2. The credited hero is kept only when it is a known entrant other than the
        // victim.
        var sides = teams.OrderBy(t => t.Role).Select(t => new ResultSide(t.Role, [],
            [..t.Entrants!.Select(h => new ResultHero(h.Id, h.Name,
                down.ContainsKey(h.Id) ? HeroState.Wounded : HeroState.Unharmed,
                knockouts.Count(k => k.ByHeroId == h.Id && k.HeroId != h.Id)))],
            new ResultCasualties([],
                [.. knockouts.Select((k, index) => (k, index))
                    .Where(x => t.Entrants!.Any(h => h.Id == x.k.HeroId))
                    .Select(x => new HeroCasualtyEvent(
                        x.index + 1, x.k.HeroId,
                        x.k.ByHeroId is not null && ids.Contains(x.k.ByHeroId) && x.k.ByHeroId != x.k.HeroId
                            ? x.k.ByHeroId : null,
                        // A downed melee entrant is wounded, never killed.
                        HeroState.Wounded, x.k.MissionTime))]))).ToList();
        // Fates are always reported as undecided, which ResultProblems requires.
        return new BattleResult("battle-result/v1", request.BattleId, completedUtc,
            outcome, sides, false, new MeleeResult(winner));
    }

    /// <summary>
    /// Checks a result against its request and returns readable messages; an empty list means they
    /// agree.
    /// </summary>
    public static IReadOnlyList<string> ResultProblems(
        BattleRequest request, BattleResult result)
    {
        var problems = new List<string>();
        if (request is null || result is null)
        { problems.Add("the melee request or result is empty"); return problems; }
        if (request.Engagement != EngagementKind.Melee)
        {
            if (result.Melee is not null) problems.Add(
                "a result for another engagement carries melee teams");
            return problems;
        }
        // A roster that fails Problems gives one message, so no result can be matched to it.
        if (Problems(request).Count != 0)
        {
            problems.Add("a melee result cannot be matched to an invalid melee roster");
            return problems;
        }
        if (result.Melee is null)
        { problems.Add("the melee result omits its typed team decision"); return problems; }
        if (result.ChampionFatesDecided)
            problems.Add("a melee cannot decide campaign character fates");
        if (result.Outcome == BattleOutcome.Abandoned && result.Melee.WinnerTeamId is not null)
            problems.Add("an abandoned melee names a winner");
        // Missing sides are accepted only for an abandoned melee.
        if (result.Sides is null)
        {
            if (result.Outcome != BattleOutcome.Abandoned)
                problems.Add("the melee result omits its entrants");
            return problems;
        }
        if (result.Sides.Count != 2 || result.Sides.Any(s => s is null) ||
            result.Sides.Select(s => s.Role).Distinct().Count() != 2)
        { problems.Add("the melee result must carry two distinct physical sides"); return problems; }
        foreach (var team in request.Melee.Teams!)
        {
            var side = result.Sides.FirstOrDefault(s => s.Role == team.Role);
            // Each side must have no troops and no fatal casualties. It must list each entrant
            // exactly once, and only entrants, each Unharmed or Wounded with no capture, wound
            // rank, maim or decapitation.
            if (side is null || side.Troops is null || side.Heroes is null ||
                side.Troops.Count != 0 || side.Heroes.Count != team.Entrants!.Count ||
                side.Heroes.Any(h => !(h is not null && team.Entrants!.Any(e => e.Id == h.Id) &&
                    (h.State is HeroState.Unharmed or HeroState.Wounded) &&
                    h.Captured != true &&
                    h.WoundRank is null && h.Maim is null && h.Decapitated != true)) ||
                team.Entrants!.Any(e => side.Heroes.Count(h => h is not null && h.Id == e.Id) != 1) ||
                    side.Casualties?.Fatal?.Count > 0)
                problems.Add(
                    $"melee result team '{team.Id}' must report only its exact entrants and knockouts");
        }
        // The winner check below assumes both hero lists are present, so it runs only after all
        // side checks pass.
        if (problems.Count != 0) return problems;
        // Wounded heroes are treated as the downed ones, matching how For marks knockouts.
        var downed = result.Sides.SelectMany(s => s.Heroes!)
            .Where(h => h.State == HeroState.Wounded).Select(h => h.Id);
        var expectedWinner = Winner(request, downed);
        var claimed = request.Melee.Teams!.FirstOrDefault(
            t => t.Id == result.Melee.WinnerTeamId);
        // A stalemated fight names no winner; a claim survives only when the
        // reported eliminations identify the same CK3 team.
        if (result.Outcome == BattleOutcome.Abandoned)
        {
            if (result.Melee.WinnerTeamId is not null)
                problems.Add("an abandoned melee names a winner");
        }
        else if (claimed is null || expectedWinner != claimed.Id ||
            result.Outcome != (claimed.Role == SideRole.Attacker
                ? BattleOutcome.Victory : BattleOutcome.Defeat))
            problems.Add(
                "the melee winner disagrees with its team elimination and physical-side result");
        return problems;
    }
}
