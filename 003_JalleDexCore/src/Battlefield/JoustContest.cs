/*
 * Checks and builds the terms and results of a two-rider CK3 joust without running the contest
 * itself. Fighters pulls the player and opponent riders out of a request. Problems gathers every
 * request fault and uses Fighters as one of its checks. ResultProblems first requires a clean
 * request and then tests a result's scores, decision, passes and sides against it. For turns an
 * observed JoustEnding into a BattleResult and runs it through ResultProblems before returning it,
 * so it never returns a result that check rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield
{
    /// <summary>The terms of a CK3 sporting joust, checked against its complete request and exact result contracts. CK3 owns every rider, pass and score; this type neither fights nor scores.</summary>
    public static class JoustContest
    {
        /// <summary>
        /// The event key a joust identity must carry exactly, by ordinal string equality.
        /// </summary>
        public const string PivotalEvent = "contest_events.0860";
        /// <summary>
        /// Hits that win on points; it is also the upper bound on any rider's score.
        /// </summary>
        public const int PointsToWin = 3;
        /// <summary>
        /// Upper bound on a result's pass count.
        /// </summary>
        public const int MaxPasses = 32;

        /// <summary>
        /// Returns the player and opponent duellists, or null with a reason. Each side must have an
        /// empty, non-null formation list and exactly one non-null hero. That hero must pass
        /// HeroRoles.Duels and have a non-blank id and name, a non-null prowess of at least zero
        /// and a present handle. There must be one attacker, one defender and one player side.
        /// </summary>
        public static (Duellist player, Duellist opponent)? Fighters(BattleRequest request, out string problem)
        {
            // Callers get an empty problem string on success, never null.
            problem = string.Empty;
            if (request?.Engagement != EngagementKind.Joust || request.Sides == null || request.Sides.Count != 2
                || request.Sides.Any(s => s == null) || request.Sides.Count(s => s.Role == SideRole.Attacker) != 1
                || request.Sides.Count(s => s.Role == SideRole.Defender) != 1 || request.Sides.Count(s => s.IsPlayerSide) != 1
                || request.Sides.Any(s => !((s.Formations != null && s.Formations.Count == 0) && s.Heroes != null && s.Heroes.Count == 1 && s.Heroes[0] != null && HeroRoles.Duels(s.Heroes[0].Role) && !string.IsNullOrWhiteSpace(s.Heroes[0].Id) && !string.IsNullOrWhiteSpace(s.Heroes[0].Name) && s.Heroes[0].Prowess is >= 0 && PackedHandle.IsPresent(s.Heroes[0].Ck3Handle))))
            { problem = "a joust needs two named, distinct CK3 riders, one per side, and no army formations"; return null; }
            // Single cannot throw here, because the check above allows exactly one player side.
            var player = request.Sides.Single(s => s.IsPlayerSide);
            var other = request.Sides.Single(s => !s.IsPlayerSide);
            // The player side's hero must be flagged as the player and the other hero must not be,
            // and the two must differ in both id and CK3 handle.
            if (player.Heroes![0].IsPlayer != true || other.Heroes![0].IsPlayer == true || player.Heroes[0].Id == other.Heroes[0].Id || player.Heroes[0].Ck3Handle == other.Heroes[0].Ck3Handle)
            { problem = "the joust's player, opponent or complete character identities disagree"; return null; }
            return (new Duellist(player.Heroes![0], player), new Duellist(other.Heroes![0], other));
        }

        /// <summary>Every problem with a joust request that can be found before the contest starts.</summary>
        public static IReadOnlyList<string> Problems(BattleRequest request)
        {
            var problems = new List<string>();
            // A null request returns an empty list here; ResultProblems catches null earlier
            // through its engagement test.
            if (request == null)
                return problems;
            // A non-joust request is only checked for stray joust terms.
            if (request.Engagement != EngagementKind.Joust)
            {
                if (request.Joust != null) problems.Add("a non-joust request carries joust terms");
                return problems;
            }
            if (request.Joust == null) problems.Add("the joust has no contest terms");
            // The lance module is optional, but when present it must match this one name exactly.
            if (request.Joust?.LanceModule is { } optional && optional != "VlandianKnightsLancesRedux") problems.Add("the joust names an unsupported optional lance module");
            if (request.Duel != null || request.Melee != null || request.Archery != null) problems.Add("the joust carries terms for another contest");
            // The pair is kept so the identity handles can be compared with it below.
            var fighters = Fighters(request, out var problem);
            if (fighters == null) problems.Add(problem);
            // Any refusal text JoustGround gives for the scene is reported as it is.
            if (JoustGround.Refusal(request.Scene) is { } ground) problems.Add(ground);
            // A host realm may be absent but not blank.
            if (request.Joust?.HostRealm is { } realm && string.IsNullOrWhiteSpace(realm)) problems.Add("the joust host has an empty realm name");
            // A request whose source carries a CK3 pid must also carry the full contest identity.
            if (request.Joust?.Identity == null && request.Source?.Ck3Pid.HasValue == true)
                problems.Add("a live joust requires its exact CK3 activity, round and event identity");
            // The activity handle must be present, the phase index at least zero, the phase
            // definition and venue positive, the round 0 to 2 and the event key PivotalEvent. The
            // rider pairing is only compared when Fighters succeeded, since its failure is already
            // reported.
            if (request.Joust?.Identity is { } identity && (!(PackedHandle.IsPresent(identity.Activity) && identity.PhaseIndex >= 0 && identity.PhaseDefinition > 0 && identity.Round is >= 0 and <= 2 && identity.Venue > 0 && identity.EventKey == PivotalEvent)
                || (fighters != null && !(identity.PlayerHandle == fighters.Value.player.Hero.Ck3Handle && identity.OpponentHandle == fighters.Value.opponent.Hero.Ck3Handle))))
                problems.Add("the joust's CK3 event, phase, round, venue or paired riders disagree");
            return problems;
        }

        /// <summary>Every invariant a joust result must satisfy against its request.</summary>
        public static IReadOnlyList<string> ResultProblems(BattleRequest request, BattleResult result)
        {
            var problems = new List<string>();
            // This also catches a null request, whose engagement reads as null.
            if (request?.Engagement != EngagementKind.Joust)
            {
                if (result?.Joust != null) problems.Add("a non-joust result carries joust scoring");
                return problems;
            }
            if (result == null) { problems.Add("the joust result is absent"); return problems; }
            // An empty problem list guarantees Fighters succeeds, which makes the null-forgiving
            // Value below sound.
            if (Problems(request).Count != 0) { problems.Add("the joust request is invalid"); return problems; }
            var pair = Fighters(request, out _)!.Value;
            var riders = new[] { pair.player, pair.opponent };
            var data = result.Joust;
            // Two scores, two distinct ids and both riders present together mean exactly the two
            // requested riders. Each score must lie between 0 and PointsToWin. Failing this
            // returns at once, because later steps look up scores by rider.
            if (data == null || data.Scores == null || data.Scores.Count != 2 || data.Scores.Any(s => s == null || s.Points is < 0 or > PointsToWin)
                || data.Scores.Select(s => s.HeroId).Distinct(StringComparer.Ordinal).Count() != 2
                || riders.Any(r => !data.Scores.Any(s => s.HeroId == r.Hero.Id)))
            { problems.Add("the joust scores must name exactly the two requested riders and bounded observed hits"); return problems; }
            // No rider can score more hits than there were passes, for example 3 points with 2
            // passes fails. This problem is recorded but checking continues.
            if (result.Melee != null || result.Archery != null || result.ChampionFatesDecided || result.BattleId != request.BattleId
                || data.Passes is < 0 or > MaxPasses || data.Scores.Any(s => s.Points > data.Passes))
                problems.Add("the joust has foreign contest terms, campaign fates, invalid pass counts or result identity");
            // If the winner id names neither rider, winner is null.
            var winner = riders.SingleOrDefault(r => r.Hero.Id == data.WinnerId);
            // Abandoned needs an Abandoned decision and no winner id. Any other outcome needs a
            // named rider, at least one pass and an outcome side that matches that rider's role.
            if (result.Outcome == BattleOutcome.Abandoned)
            {
                if (data.Decision != JoustDecision.Abandoned || data.WinnerId != null) problems.Add("an abandoned joust cannot name a winner");
            }
            else if (winner == null || data.Passes == 0 || (WinnerOf(result) != winner.Side.Role))
                problems.Add("the joust outcome does not name its actual paired winner");
            else
            {
                var victor = data.Scores.Single(s => s.HeroId == winner.Hero.Id);
                var defeated = data.Scores.Single(s => s.HeroId != winner.Hero.Id);
                // The victor is never knocked out or disqualified. Points needs the victor at
                // exactly 3 and the loser below 3, with neither unhorsed. Knockout and
                // Disqualified both need the two scores below 3 and only the matching flag on the
                // loser. For example, 3 to 1 with no flags is a valid Points win, while 3 to 1
                // decided by Knockout fails.
                var valid = victor is { KnockedOut: false, Disqualified: false } && data.Decision switch
                {
                    JoustDecision.Points => victor.Points == PointsToWin && defeated.Points < PointsToWin && !victor.Unhorsed && !defeated.Unhorsed && !defeated.KnockedOut && !defeated.Disqualified,
                    JoustDecision.Knockout => victor.Points < PointsToWin && defeated.Points < PointsToWin && defeated.KnockedOut && !defeated.Disqualified,
                    JoustDecision.Disqualified => victor.Points < PointsToWin && defeated.Points < PointsToWin && defeated.Disqualified && !defeated.KnockedOut,
                    _ => false,
                };
                if (!valid) problems.Add("the joust decision has no matching observed three hits, knockout or disqualification");
            }
            // The sides must be checked here, because the loop below reads their troops and
            // heroes.
            if (result.Sides == null || result.Sides.Count != 2 || result.Sides.Any(s => s == null) || result.Sides.Select(s => s.Role).Distinct().Count() != 2)
            { problems.Add("the joust result has no complete pair of sides"); return problems; }
            foreach (var rider in riders)
            {
                var side = result.Sides.SingleOrDefault(s => s.Role == rider.Side.Role);
                var score = data.Scores.Single(s => s.HeroId == rider.Hero.Id);
                // A null side fails the first pattern. Each side needs no troops and exactly the
                // one rider, wounded only if knocked out and otherwise fit, with no kills, no
                // capture and no fatal casualties or events.
                if (side?.Troops is not { Count: 0 } || side.Heroes is not { Count: 1 } || side.Heroes[0] == null || side.Heroes[0].Id != rider.Hero.Id
                    || side.Heroes[0].State != (score.KnockedOut ? HeroState.Wounded : HeroState.Fit) || side.Heroes[0].Kills != 0 || side.Heroes[0].Captured != null
                    || (side.Casualties is { Fatal.Count: > 0 } or { Events.Count: > 0 })) problems.Add("a joust reports missing riders, army casualties, captures or campaign injuries");
            }
            return problems;
        }

        /// <summary>The only request-derived result JalleDex can truthfully author: each rider's identity plus observed hits and the active CK3 decision. Empty troop lists are factual for a sporting joust.</summary>
        public static BattleResult For(BattleRequest request, JoustEnding ending, DateTimeOffset completedUtc)
        {
            // A null request is rejected by Fighters below, with its problem text as the message.
            if (ending == null) throw new ArgumentNullException(nameof(ending));
            var pair = Fighters(request, out var problem) ?? throw new ArgumentException(problem, nameof(request));
            var riders = new[] { pair.player, pair.opponent };
            // An abandoned ending with an empty score list gets zero, flag-free scores for both
            // riders. A null list with any decision still fails the check below.
            var scores = ending.Decision == JoustDecision.Abandoned && ending.Scores?.Count == 0 ? riders.Select(r => new JoustScore(r.Hero.Id, 0, false, false, false)).ToArray() : ending.Scores;
            if (scores is not { Count: 2 } || scores.Any(s => s == null) || scores.Select(s => s.HeroId).Distinct(StringComparer.Ordinal).Count() != 2
                || riders.Any(r => !scores.Any(s => s.HeroId == r.Hero.Id)))
                throw new ArgumentException("the observed scores do not identify the exact pair of jousters", nameof(ending));
            // The outcome follows from the winner id alone, so a bad id gives Abandoned, and
            // ResultProblems then rejects any non-abandoned decision.
            var winner = riders.SingleOrDefault(r => r.Hero.Id == ending.WinnerId);
            // Sides are sorted by role. Each hero's state comes from the knocked-out flag and its
            // kills are zero, matching what ResultProblems requires.
            var result = new BattleResult("battle-result/v1", request.BattleId, completedUtc,
                winner == null ? BattleOutcome.Abandoned : winner.Side.Role == SideRole.Attacker ? BattleOutcome.AttackerVictory : BattleOutcome.DefenderVictory,
                riders.Select(r => new ResultSide(r.Side.Role, Array.Empty<ResultTroop>(), new[] { new ResultHero(r.Hero.Id, r.Hero.Name, scores.Single(s => s.HeroId == r.Hero.Id).KnockedOut ? HeroState.Wounded : HeroState.Fit, 0) }, null)).OrderBy(s => s.Role).ToArray(),
                false, null, null,
                new JoustResult(ending.WinnerId, scores, ending.Decision, ending.Passes));
            // The built result must pass the full result check, and any failures are joined into a
            // single exception message.
            var problems = ResultProblems(request, result);
            if (problems.Count != 0) throw new ArgumentException(string.Join("; ", problems), nameof(ending));
            return result;
        }

        /// <summary>
        /// Round numbers 0 to 2, the same range Problems allows, map to stage names localized
        /// through BattleText. Any other round gives null.
        /// </summary>
        public static string? RoundName(int round, string language) => (round switch { 0 => "Quarter-Finals", 1 => "Semi-Finals", 2 => "Final", _ => null }) is { } name ? BattleText.For(language).Literal(name) : null;
        /// <summary>The side a decisive result names, or null when the result is absent or names no victor.</summary>
        public static SideRole? WinnerOf(BattleResult? result) => result?.Outcome switch { BattleOutcome.AttackerVictory => SideRole.Attacker, BattleOutcome.DefenderVictory => SideRole.Defender, _ => null! };
    }
}
