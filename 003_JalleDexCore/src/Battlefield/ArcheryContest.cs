/*
 * Validates archery contest requests and observed target scores, ranks entrants from those scores
 * alone, and builds and checks the resulting battle result. Problems and ScoreProblems return
 * lists of readable problems, empty when valid. The other entry points run them first: For throws
 * on them, while ShootOffEntrants and Podium return empty or null. Ranking rests on one
 * comparison, points descending and then one-arrow shoot-off hits round by round, shared by
 * Sorted, OrderedStandings, ShootOffEntrants and Podium. ResultProblems recomputes the podium from
 * a stored result's scores and checks the reported outcome against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Battlefield
{
    /// <summary>Justified CK3 archery outcome. No prowess or dice.</summary>
    public static class ArcheryContest
    {
        /// <summary>
        /// MainArrows caps a valid point total, and MaxShootOffRounds caps both the length of a
        /// shoot-off list and the recursion depth of CheckRounds.
        /// </summary>
        public const int MainArrows = 12;
        public const int TargetCount = 13;
        public const int TurnSeconds = 60;
        public const int SettleSeconds = 3;
        public const int MaxShootOffRounds = 20;

        /// <summary>
        /// Collects every problem with an archery request rather than stopping at the first,
        /// returning early only where later checks would read missing data. A request that is not
        /// archery is faulted only for carrying archery entrants.
        /// </summary>
        public static IReadOnlyList<string> Problems(BattleRequest request)
        {
            var problems = new List<string>();
            if (request == null)
            {
                problems.Add("the archery request is empty");
                return problems;
            }
            if (request.Engagement != EngagementKind.Archery)
            {
                if (request.Archery != null)
                    problems.Add("a non-archery request carries archery entrants");
                return problems;
            }
            if (request.Duel != null || request.Melee != null)
                problems.Add("archery carries other contest terms");

            // At least three non-null entrants are required. The next check also demands unique
            // ordinal ids and handles and exactly one entrant whose IsPlayer is true, so false and
            // null both count as non-player.
            var entrants = request.Archery?.Entrants;
            if (entrants == null || entrants.Count < 3 ||
                entrants.Any(h => h == null))
            { problems.Add("archery requires its complete CK3 field of at least three entrants"); return problems; }
            if (entrants.Any(h => string.IsNullOrWhiteSpace(h.Id) ||
                    !Ck3.PackedHandle.IsPresent(h.Ck3Handle) ||
                    !h.Prowess.HasValue || h.Role != HeroRole.Contestant
                    || h.Source == null) ||
                entrants.Select(h => h.Id).Distinct(StringComparer.Ordinal).Count() !=
                    entrants.Count ||
                entrants.Select(h => h.Ck3Handle).Distinct().Count() !=
                    entrants.Count ||
                entrants.Count(h => h.IsPlayer == true) != 1)
            {
                problems.Add("archery needs distinct named CK3 contestants, their prowess and exactly one player");
            }

            // Exactly two non-null sides with two different roles are required; otherwise return,
            // since the remaining checks look up sides by role.
            var sides = request.Sides;
            if (sides == null || sides.Count != 2 ||
                sides.Any(s => s == null) ||
                sides.Select(s => s.Role).Distinct().Count() != 2)
            { problems.Add("archery requires its two hero mapping containers"); return problems; }

            if (sides.Any(s =>
                    (s.Formations != null && s.Formations.Count > 0) ||
                    (s.Ck3?.Realms?.Any(r => r?.KingsGuard != null) == true)))
                problems.Add("archery contains army formations or guards");

            // Every mapped hero must equal exactly one entrant by SameEntrant, and every entrant
            // must appear exactly once among mapped heroes, so a duplicated or altered copy is
            // reported. Sides with null Heroes contribute nothing.
            var mapped = sides.SelectMany(s => s.Heroes ?? Array.Empty<RequestHero>()).ToList();
            if (mapped.Count != entrants.Count || mapped.Any(h => h == null) ||
                mapped.Any(h => entrants.Count(e => SameEntrant(e, h)) != 1) ||
                entrants.Any(e => mapped.Count(h => h != null && SameEntrant(e, h)) != 1))
                problems.Add("archery's mapping containers and complete entrant records disagree");
            // Stop on a null mapped hero because the player-side check below reads IsPlayer on
            // each hero.
            if (mapped.Any(h => h == null)) return problems;
            // One side must be flagged as the player's and hold only the played character; the
            // other must not be flagged and must hold no player.
            var attacker = sides.FirstOrDefault(s => s.Role == SideRole.Attacker);
            var defender = sides.FirstOrDefault(s => s.Role == SideRole.Defender);
            if (attacker == null || defender == null || !attacker.IsPlayerSide ||
                defender.IsPlayerSide ||
                attacker.Heroes?.Count != 1 ||
                attacker.Heroes[0].IsPlayer != true ||
                defender.Heroes?.Any(h => h.IsPlayer == true) == true)
                problems.Add("archery's player mapping container must hold only the actual played character");

            // ArcheryGround.Refusal returns null when it has no objection to the scene.
            var sceneProblem = ArcheryGround.Refusal(request.Scene);
            if (sceneProblem != null) problems.Add(sceneProblem);
            return problems;
        }

        // The enlisted mapping may hold an equivalent copy of the same CK3
        // hero; it must not become a second performer in the archery field.
        private static bool SameEntrant(RequestHero a, RequestHero b) =>
            a.Id == b.Id && a.Ck3Handle == b.Ck3Handle && a.Name == b.Name &&
            a.TroopId == b.TroopId && a.Prowess == b.Prowess &&
            a.Role == b.Role && a.IsPlayer == b.IsPlayer && a.Female == b.Female &&
            a.Source == b.Source && a.CultureKey == b.CultureKey &&
            a.CombatCulture == b.CombatCulture;

        /// <summary>Observed nonmutating target facts. Race order is not skill.</summary>
        public static IReadOnlyList<string> ScoreProblems(IReadOnlyList<ArcheryScore> scores)
        {
            // Missing or incomplete field data returns at once; the later checks accumulate.
            var errors = new List<string>();
            if (scores == null || scores.Count < 3 || scores.Any(s => s == null))
            {
                errors.Add("archery scores do not contain a complete field");
                return errors;
            }
            if (scores.Any(s => string.IsNullOrWhiteSpace(s.HeroId)) ||
                scores.Select(s => s.HeroId).Distinct(StringComparer.Ordinal).Count() !=
                    scores.Count)
                errors.Add("archery scores repeat or omit an entrant identity");
            // Each archer needs points from 0 to MainArrows and a non-null list of at most
            // MaxShootOffRounds shoot-off entries, each entry 0 or 1.
            if (scores.Any(s => !s.Points.HasValue || s.Points is < 0 or > MainArrows ||
                s.ShootOffScores == null || s.ShootOffScores.Count > MaxShootOffRounds ||
                s.ShootOffScores.Any(hit => hit is not (0 or 1))))
                errors.Add("archery scores must contain observed target hits and bounded one-arrow shoot-offs");
            if (scores.Any(s => s.ShootingSeconds is { } seconds &&
                    (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0)))
                errors.Add("archery shooting time must be a finite nonnegative observation when supplied");
            // Shoot-off consistency is checked only once the data is valid, since CheckRounds
            // indexes ShootOffScores without null checks. Each group of equal totals is checked on
            // its own.
            if (errors.Count == 0)
                foreach (var group in scores.GroupBy(s => s.Points).OrderByDescending(g => g.Key))
                    CheckRounds(group.ToList(), 0, errors);
            return errors;
        }

        /// <summary>
        /// Walks one tied group round by round: at each depth either no one or everyone shot, then
        /// the archers are split by that round's hit and each split is checked at the next depth.
        /// Example: A [1,0], B [1,1] and C [0] on 9 points all shot round 0; C stops alone with a
        /// 0, while A and B share a 1 and both shot round 1.
        /// </summary>
        private static void CheckRounds(List<ArcheryScore> group, int depth, List<string> errors)
        {
            // A lone archer is not checked further, so a score unique at its total may carry any
            // bounded shoot-off list.
            if (group.Count < 2 || depth >= MaxShootOffRounds) return;
            int played = group.Count(s => s.ShootOffScores.Count > depth);
            if (played == 0) return;
            if (played != group.Count)
            { errors.Add("tied archers did not all complete the same shoot-off round"); return; }
            foreach (var round in group.GroupBy(s => s.ShootOffScores[depth]))
                CheckRounds(round.ToList(), depth + 1, errors);
        }

        // Score descending; at equal total the observed one-arrow shoot-off
        // rounds separate the archers.
        private static int Compare(ArcheryScore a, ArcheryScore b)
        {
            // A missing total counts as 0 here; ScoreProblems rejects that case, but
            // OrderedStandings does not call it.
            int c = b.Points.GetValueOrDefault().CompareTo(a.Points.GetValueOrDefault());
            if (c != 0) return c;
            // Only rounds both archers shot are compared, so when one list is a prefix of the
            // other they compare equal. Example: 10 points with [1] and 10 points with [1,0] tie.
            for (int i = 0; i < Math.Min(a.ShootOffScores.Count, b.ShootOffScores.Count); i++)
            {
                c = b.ShootOffScores[i].CompareTo(a.ShootOffScores[i]);
                if (c != 0) return c;
            }
            return 0;
        }

        /// <summary>
        /// OrderBy is stable, so archers that compare equal keep their input order.
        /// </summary>
        private static List<ArcheryScore> Sorted(IReadOnlyList<ArcheryScore> scores) =>
            scores.OrderBy(s => s, Comparer<ArcheryScore>.Create(Compare)).ToList();

        /// <summary>
        /// Unlike Sorted, this does not validate: scores with points come ahead of those without,
        /// and each block is then ranked by Compare.
        /// </summary>
        public static IReadOnlyList<ArcheryScore> OrderedStandings(IReadOnlyList<ArcheryScore> scores) =>
            scores.OrderByDescending(s => s.Points.HasValue)
                 .ThenBy(s => s, Comparer<ArcheryScore>.Create(Compare)).ToList();

        /// <summary>
        /// Returns the ids of the first run of still-equal archers that begins within the top three
        /// places, or an empty list when the scores are invalid or there is no such tie.
        /// </summary>
        public static IReadOnlyList<string> ShootOffEntrants(IReadOnlyList<ArcheryScore> scores)
        {
            if (ScoreProblems(scores).Count != 0) return Array.Empty<string>();
            var sorted = Sorted(scores);
            // i jumps past each run of equal archers and stops at fourth place; ScoreProblems
            // guarantees at least three scores. Example: totals 10, 9, 8, 8 return the two 8s,
            // while totals 10, 9, 8, 7, 7 return nothing because that tie starts at fourth place.
            for (int i = 0; i < 3;)
            {
                int j = i + 1;
                while (j < sorted.Count && Compare(sorted[i], sorted[j]) == 0) j++;
                if (j - i > 1) return sorted.Skip(i).Take(j - i).Select(s => s.HeroId).ToList();
                i = j;
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Null means the podium cannot be settled yet, because the scores are invalid or a tie
        /// reaches into the top three.
        /// </summary>
        public static IReadOnlyList<string> Podium(IReadOnlyList<ArcheryScore> scores)
        {
            if (ScoreProblems(scores).Count != 0 || ShootOffEntrants(scores).Count != 0) return null;
            return Sorted(scores).Take(3).Select(s => s.HeroId).ToList();
        }

        /// <summary>
        /// An invalid request always throws ArgumentException; score problems throw only when the
        /// contest was not abandoned.
        /// </summary>
        public static BattleResult For(BattleRequest request,
            IReadOnlyList<ArcheryScore> scores, DateTimeOffset completedUtc,
            bool abandoned = false)
        {
            var problems = Problems(request);
            if (problems.Count != 0) throw new ArgumentException(string.Join("; ", problems));
            var scoreProblems = ScoreProblems(scores).ToList();
            // Scores must name exactly the requested entrants, compared as ordinally sorted id
            // lists. This is skipped when abandoned or when the scores are already invalid.
            if (!abandoned && scoreProblems.Count == 0 &&
                !request.Archery.Entrants.Select(e => e.Id).OrderBy(id => id, StringComparer.Ordinal).SequenceEqual(
                    scores.Select(s => s.HeroId).OrderBy(id => id, StringComparer.Ordinal)))
                scoreProblems.Add("the archery score field differs from the requested field");
            if (scoreProblems.Count != 0 && !abandoned)
                throw new ArgumentException(string.Join("; ", scoreProblems));
            // An unresolved top-three tie also gives a null podium, so the outcome becomes
            // Abandoned even though the scores are kept in the result.
            var podium = abandoned ? null : Podium(scores);
            var player = request.Archery.Entrants.Single(h => h.IsPlayer == true);
            // Victory only when the single player entrant is first; any other settled podium is a
            // Defeat.
            var outcome = podium == null ? BattleOutcome.Abandoned :
                podium[0] == player.Id ? BattleOutcome.Victory : BattleOutcome.Defeat;
            // Each request side is copied with no troops and its heroes unharmed with zero kills,
            // the shape ResultProblems requires.
            var sides = request.Sides.Select(s => new ResultSide(s.Role, Array.Empty<ResultTroop>(),
                s.Heroes.Select(h => new ResultHero(h.Id, h.Name, HeroState.Unharmed, 0)).ToList())).ToList();
            return new BattleResult("battle-result/v1", request.BattleId, completedUtc,
                outcome, sides, Archery: abandoned ? null : new ArcheryResult(scores));
        }

        /// <summary>
        /// A null request or result yields no problems. Mirroring For, an Abandoned outcome skips
        /// the score checks; otherwise the podium is recomputed from the reported scores.
        /// </summary>
        public static IReadOnlyList<string> ResultProblems(BattleRequest request,
            BattleResult result)
        {
            var errors = new List<string>();
            if (request == null || result == null) return errors;
            if (request.Engagement != EngagementKind.Archery)
            {
                if (result.Archery != null)
                    errors.Add("a non-archery result carries archery scores");
                return errors;
            }
            if (Problems(request).Count != 0)
            { errors.Add("an archery result cannot be matched to an invalid request"); return errors; }
            if (result.Melee != null || result.ChampionFatesDecided)
                errors.Add("archery contains combat or campaign fates");
            // An abandoned result may omit its sides entirely.
            if (result.Sides == null && result.Outcome == BattleOutcome.Abandoned)
                return errors;
            if (result.Sides == null || result.Sides.Count != 2 ||
                result.Sides.Any(s => s == null) ||
                result.Sides.Select(s => s.Role).Distinct().Count() != 2)
            { errors.Add("archery must report its two distinct mapping containers"); return errors; }
            // Each request side needs a result side with no troops, no casualties and exactly the
            // same hero ids, each unharmed and without kills, wounds, maims, capture or
            // decapitation.
            foreach (var side in request.Sides)
            {
                var actual = result.Sides?.SingleOrDefault(s => s.Role == side.Role);
                if (actual == null || actual.Troops == null || actual.Heroes == null ||
                    actual.Troops.Count != 0 || actual.Casualties != null ||
                    actual.Heroes.Count != side.Heroes.Count ||
                    actual.Heroes.Any(h => h == null) ||
                    side.Heroes.Any(e => actual.Heroes.Count(h => h.Id == e.Id) != 1) ||
                    actual.Heroes.Any(h => !side.Heroes.Any(e => e.Id == h.Id) ||
                        (h.State != HeroState.Unharmed || h.Kills != 0 || h.WoundRank is not null ||
                         h.Maim != null || h.Captured == true || h.Decapitated == true)))
                    errors.Add("archery contains casualties, injuries, missing or foreign entrants");
            }
            if (result.Outcome == BattleOutcome.Abandoned) return errors;
            var scores = result.Archery?.Scores;
            errors.AddRange(ScoreProblems(scores));
            if (errors.Count != 0 || scores == null) return errors;
            var entrants = request.Archery.Entrants;
            // The same sorted ordinal id comparison that For applies.
            if (!entrants.Select(h => h.Id).OrderBy(id => id, StringComparer.Ordinal).SequenceEqual(
                scores.Select(s => s.HeroId).OrderBy(id => id, StringComparer.Ordinal)))
                errors.Add("archery scores do not name exactly the complete requested CK3 field");
            // Valid scores with an open top-three tie fail here, because only an Abandoned outcome
            // may carry them.
            var podium = Podium(scores);
            if (podium == null)
                errors.Add("the archery podium still needs an actual shoot-off");
            else
            {
                var player = entrants.Single(h => h.IsPlayer == true);
                if (player != null && result.Outcome !=
                    (podium[0] == player.Id ? BattleOutcome.Victory : BattleOutcome.Defeat))
                    errors.Add("archery's outcome disagrees with the earned podium");
            }
            return errors;
        }
    }
}
