/*
 * Builds the data an engagement's intro needs from a BattleRequest. Flight reuses the duel shot
 * plan and folds its per-side and duel captions into a single muster caption. Of builds the melee
 * muster card from the request's teams once MeleeContest reports no problems, while
 * ShieldBearerOf, HostBannerOf and HostRealmOf look up a hero, side, banner or realm by engagement
 * kind. IntroVariety picks among four intro variants without repeating one until all have been
 * used, keeping its progress in a short text state that the caller stores and passes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    // The intro for contests: the muster card and the lookups of each side's hero, banner and realm.
    public static class IntroTournament
    {
        // The duel intro plan with its "yours", "theirs" and "duel" captions merged into one
        // "muster" caption that spans them all.
        public static IntroFlight Flight(IntroDuelField field, Func<double, double, double> ground)
        {
            // A null plan from DuelIntroShots.Plan is passed on as null.
            var shots = DuelIntroShots.Plan(field, ground);
            if (shots == null)
            {
                return null;
            }

            // The merged caption starts at the earliest In and Full and ends at the latest Fade
            // and Out of the three kinds, and it goes after all other captions; if none of these
            // kinds exists, the captions are only filtered. The with expression returns a copy
            // with only Captions replaced.
            var duel = shots.Captions.Where(c => c.Kind == "yours" || c.Kind == "theirs" || c.Kind == "duel").ToList();
            return shots with
            {
                Captions = shots.Captions
                    .Where(c => c.Kind != "yours" && c.Kind != "theirs" && c.Kind != "duel")
                    .Concat(duel.Count == 0 ? Array.Empty<IntroCaption>() : new[]
                    {
                        new IntroCaption(
                            "muster",
                            duel.Min(c => c.In),
                            duel.Min(c => c.Full),
                            duel.Max(c => c.Fade),
                            duel.Max(c => c.Out)),
                    })
                    .ToArray(),
            };
        }

        // True for melee and archery engagements.
        public static bool IsContest(BattleRequest request)
        {
            // A null request matches neither kind and gives false.
            return request?.Engagement is EngagementKind.Melee or EngagementKind.Archery;
        }

        // A melee's muster card: the player's team first. Null unless the request is a melee
        // without problems.
        public static IntroMusterCard Of(BattleRequest request)
        {
            if (request == null)
            {
                return null;
            }

            if (request.Engagement == EngagementKind.Melee)
            {
                // Only a request with no reported problems is read further; the Single calls below
                // need exactly one team holding a player entrant and exactly one other team, and
                // they throw otherwise.
                if (MeleeContest.Problems(request).Count != 0)
                {
                    return null;
                }

                var teams = request.Melee.Teams;
                var yours = teams.Single(t => t.Entrants.Any(e => e.IsPlayer == true));
                var theirs = teams.Single(t => t.Id != yours.Id);
                return new IntroMusterCard(Side(yours), Side(theirs));
            }

            return null;

            IntroMusterSide Side(RequestMeleeTeam team)
            {
                string name = team.Name;
                int count = team.Entrants.Count;
                // The captain is sorted first and tagged; OrderByDescending is stable, so the
                // other entrants keep their order from the request.
                var names = team.Entrants
                    .OrderByDescending(e => e.Id == team.CaptainId)
                    .Select(e => e.Name + (e.Id == team.CaptainId ? " (captain)" : string.Empty))
                    .ToArray();
                // Three entrants give "3 contestants".
                string unit = Count(team.Entrants.Count, "contestant");
                return new IntroMusterSide(
                    name,
                    count,
                    Array.Empty<string>(),
                    names,
                    null,
                    null,
                    null,
                    unit);
            }
        }

        private static string Count(int count, string word)
        {
            // Only a count of exactly 1 keeps the singular; 0 and 2 both add "s".
            return string.Format("{0} {1}", count, count == 1 ? word : word + "s");
        }

        // The player's archer, or the captain of the player's or the opposing melee team, with the
        // side that holds that hero. Null when either is missing.
        public static (RequestHero Hero, RequestSide Side)? ShieldBearerOf(
            BattleRequest request,
            bool yours)
        {
            RequestHero hero = null;
            // Archery names only the player's entrant, so asking for the other side of an archery
            // contest gives null, as does any engagement other than archery or melee.
            if (request.Engagement == EngagementKind.Archery && yours)
            {
                hero = request.Archery?.Entrants?.SingleOrDefault(e => e.IsPlayer == true);
            }
            else if (request.Engagement == EngagementKind.Melee)
            {
                // With yours false, this is the team with no player entrant; SingleOrDefault gives
                // null when no team matches and throws when several do.
                var team = request.Melee?.Teams?.SingleOrDefault(t =>
                    t.Entrants.Any(e => e.IsPlayer == true) == yours);
                // A captain id that matches no entrant gives a null hero and so a null result.
                hero = team?.Entrants.SingleOrDefault(e => e.Id == team.CaptainId);
            }

            string id = hero?.Id;
            // The side is the first one whose heroes include the hero's id.
            RequestSide side = id == null
                ? null
                : request.Sides.FirstOrDefault(s => s.Heroes.Any(e => e.Id == id));
            return hero != null && side != null ? (hero, side) : null;
        }

        // The host banner of the request's engagement; null for other engagements.
        public static RequestRealmBanner HostBannerOf(BattleRequest request)
        {
            // Each case reads only its own engagement's settings, and a missing settings object
            // also gives null.
            return request.Engagement switch
            {
                EngagementKind.Archery => request.Archery?.HostBanner,
                EngagementKind.Melee => request.Melee?.HostBanner,
                EngagementKind.Duel => request.Duel?.HostBanner,
                EngagementKind.Joust => request.Joust?.HostBanner,
                _ => null,
            };
        }

        // The host realm of the request's engagement; null for other engagements.
        public static string HostRealmOf(BattleRequest request)
        {
            return request.Engagement switch
            {
                EngagementKind.Archery => request.Archery?.HostRealm,
                EngagementKind.Melee => request.Melee?.HostRealm,
                EngagementKind.Duel => request.Duel?.HostRealm,
                EngagementKind.Joust => request.Joust?.HostRealm,
                _ => null,
            };
        }
    }

    // Four draws without repeats. State is two fields: remaining=2,0,3;last=1. Blank state starts
    // a fresh deterministic cycle.
    public static class IntroVariety
    {
        /// <summary>
        /// Variant numbers run from 0 to Variants - 1, and Parse drops any number outside that
        /// range.
        /// </summary>
        public const int Variants = 4;

        /// <summary>
        /// Takes the next variant from the stored remaining list and shuffles a new cycle from seed
        /// only when that list is empty, so seed matters only at the start of a cycle. If state
        /// "remaining=;last=2" gets a shuffle of 2,0,3,1, the first two are swapped to avoid
        /// repeating 2, so Draw returns 0 and stores "remaining=2,3,1;last=0".
        /// </summary>
        public static (int Variant, string State) Draw(string state, int seed)
        {
            var (remaining, last) = Parse(state);
            if (remaining.Count == 0)
            {
                remaining = Shuffled(seed);
                // The swap stops the same variant from showing twice in a row across the boundary
                // between two cycles.
                if (last is int previous && remaining[0] == previous && remaining.Count > 1)
                {
                    (remaining[0], remaining[1]) = (remaining[1], remaining[0]);
                }
            }

            int variant = remaining[0];
            remaining.RemoveAt(0);
            return (variant, Format(remaining, variant));
        }

        /// <summary>
        /// Reads semicolon-separated key=value parts. Malformed parts and unknown keys are skipped,
        /// remaining keeps only in-range values in first-seen order without duplicates, and a last
        /// value that cannot be read stays null. A blank state gives an empty list and no last, so
        /// Draw starts a fresh cycle.
        /// </summary>
        public static (List<int> Remaining, int? Last) Parse(string state)
        {
            var remaining = new List<int>();
            int? last = null;
            if (string.IsNullOrWhiteSpace(state))
            {
                return (remaining, last);
            }

            foreach (string part in state.Split(';'))
            {
                // Splitting only at the first '=' keeps any later '=' inside the value.
                var pieces = part.Split(new[] { '=' }, 2);
                if (pieces.Length != 2)
                {
                    continue;
                }

                string key = pieces[0].Trim();
                string value = pieces[1].Trim();
                if (key == "remaining")
                {
                    foreach (string number in value.Split(
                        new[] { ',' },
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(number.Trim(), out int variant) &&
                            variant >= 0 && variant < Variants && !remaining.Contains(variant))
                        {
                            remaining.Add(variant);
                        }
                    }
                }
                else if (key == "last" && int.TryParse(value, out int recorded) && recorded >= 0 && recorded < Variants)
                {
                    last = recorded;
                }
            }

            return (remaining, last);
        }

        public static string Format(IReadOnlyList<int> remaining, int last)
        {
            // Writes the form Parse reads back; an empty list is written as "remaining=;last=N".
            return string.Format("remaining={0};last={1}", string.Join(",", remaining), last);
        }

        /// <summary>
        /// Fisher–Yates shuffle of 0 to 3 driven by Random with the given seed, so the same seed
        /// gives the same order.
        /// </summary>
        private static List<int> Shuffled(int seed)
        {
            var remaining = Enumerable.Range(0, Variants).ToList();
            var random = new Random(seed);
            for (int i = remaining.Count - 1; i > 0; i--)
            {
                int swap = random.Next(i + 1);
                (remaining[i], remaining[swap]) = (remaining[swap], remaining[i]);
            }

            return remaining;
        }
    }
}
