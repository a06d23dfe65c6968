using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The royal guard a king fields beside his own men, for every court of
    /// grandeur level one or more.
    ///
    /// Who fields it: the king of a KINGDOM or an EMPIRE, when he is on the field
    /// commanding his realm's men. A kingdom's is called the Royal Guard, an
    /// empire's the Imperial Guard, and both take their men from the same
    /// grandeur table regardless of the name.
    ///
    /// How many: the table's men for the court's level (a level above the table
    /// is fielded as its highest), held to one in ten of the realm's men on the
    /// field and never fewer than four.
    ///
    /// A team fights behind ONE guard: a player's side is split into the
    /// player's own realms and the others, each a team, and any other side is
    /// one team.
    /// </summary>
    public static class KingsGuardPlan
    {
        /// <summary>Fewest men a guard is fielded with: a court of level one or more.</summary>
        public const int FewestMen = 4;

        /// <summary>One guardsman for every this many men a field rank leaves.</summary>
        public const int OneIn = 10;

        /// <summary>Men by court grandeur level, index 0 for level one through index 9 for level ten.</summary>
        public static IReadOnlyList<int> MenByLevel { get; } =
            new[] { 5, 8, 10, 12, 15, 20, 25, 30, 40, 50 };

        /// <summary>The highest court grandeur level the guard has a row for.</summary>
        public static int TopLevel => MenByLevel.Count;

        /// <summary>
        /// The guard's men for a court grandeur level: that level's posted men (a
        /// level below one counts as one, a level above the table as its highest),
        /// held to a tenth of the rank and file and never fewer than
        /// <see cref="FewestMen"/>.
        /// </summary>
        public static int Men(int level, int rankAndFile)
        {
            // The level is clamped into 1..TopLevel before indexing, so 0 or a negative level
            // reads the level one row (5) and level 12 reads the level ten row (50).
            var byLevel = MenByLevel[Math.Min(Math.Max(level, 1), TopLevel) - 1];
            // Integer division truncates. Level 4 (12 men) with 95 on the field gives 9. With 30
            // on the field it gives 3, which is raised to 4. A negative count counts as zero and
            // so also gets 4. The table's smallest row is 5, so the floor never lifts a guard
            // above its level's men.
            return Math.Max(FewestMen, Math.Min(byLevel, Math.Max(0, rankAndFile) / OneIn));
        }

        /// <summary>
        /// Whether a punch takes the field and so may field guards at all. A raid
        /// has no field, so none is fielded in one.
        /// </summary>
        public static bool TakesTheField(EngagementKind engagement) =>
            engagement == EngagementKind.Field || engagement == EngagementKind.Siege;

        /// <summary>
        /// The name a tier's guard goes by: an empire's guard is the Imperial
        /// Guard, a kingdom's the Royal Guard. It is read from the realm's rank,
        /// NOT from the level of its court grandeur (V2.4.9): both take their
        /// men from the same grandeur table, differing only in this name.
        /// </summary>
        public static string NameFor(RealmTier? tier) =>
            tier is RealmTier.Empire ? "Imperial Guard" : "Royal Guard";

        /// <summary>
        /// The id a team's guard is stamped with. Both teams may field one, which
        /// is why the side belongs to the id: a roster names its units by id, and
        /// two command units sharing one is exactly two brothers into one troop.
        /// </summary>
        public static string CharacterId(SideRole role, int realmIndex) =>
            (role == SideRole.Attacker ? "atk" : "def") + "-kg-r" + realmIndex.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Whether an id names a guard this planner could have made: one of the
        /// two side prefixes followed by a realm index in digits.
        /// </summary>
        public static bool IsGuardId(string id)
        {
            // The prefix is eight characters, so an id shorter than nine has no room for a digit.
            if (string.IsNullOrEmpty(id) || id.Length < 9)
            {
                return false;
            }
            if (!id.StartsWith("atk-kg-r", StringComparison.Ordinal) &&
                !id.StartsWith("def-kg-r", StringComparison.Ordinal))
            {
                return false;
            }

            // Only '0' through '9' may follow the prefix, so a sign, a space or a digit from
            // another script fails. CharacterId writes a non-negative index in exactly this form,
            // since it formats with the invariant culture.
            for (var i = 8; i < id.Length; i++)
            {
                if (id[i] < '0' || id[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The teams a side fights under, each with whether it is the player's own.
        /// A player's side splits into the player's realms and the others; any
        /// other side is one team. Empty teams are left out.
        /// </summary>
        public static IReadOnlyList<(IReadOnlyList<RealmSlice> Team, bool IsPlayersTeam)> Teams(RequestSide side)
        {
            if (side == null)
            {
                throw new ArgumentNullException(nameof(side));
            }

            var realms = RealmSlices.Plan(side);
            // The player's own team comes first. Empty teams are dropped, so a player's side
            // holding only the player's realms yields a single team.
            return (side.IsPlayerSide
                    ? new[]
                      {
                          ((IReadOnlyList<RealmSlice>)realms.Where(slice => slice.IsPlayers).ToList(), true),
                          ((IReadOnlyList<RealmSlice>)realms.Where(slice => !slice.IsPlayers).ToList(), false),
                      }
                    : new[] { ((IReadOnlyList<RealmSlice>)realms, false) })
                .Where(team => team.Item1.Count > 0)
                .ToList();
        }

        /// <summary>
        /// The hero who leads one team: the player when the team is the player's
        /// own, else the team's flagged commander, else the choice among the heroes
        /// of the slice that leads the side (or the first slice). Null for an
        /// empty team.
        /// </summary>
        public static RequestHero TeamGeneral(IReadOnlyList<RealmSlice> team, bool isPlayersTeam)
        {
            if (team == null || team.Count == 0)
            {
                return null;
            }

            var heroes = team.SelectMany(slice => slice.Heroes).Where(hero => hero != null).ToList();
            if (isPlayersTeam)
            {
                // IsPlayer is compared with true, so null counts as not the player. A player's
                // team with no player hero falls through to the same choice as any other team.
                var player = heroes.FirstOrDefault(hero => hero.IsPlayer == true);
                if (player != null)
                {
                    return player;
                }
            }

            // A hero flagged as commanding the side is taken only if his role also commands.
            // Otherwise the choice is made among the heroes of the slice that leads the side, or
            // of the first slice when none leads.
            return heroes.FirstOrDefault(hero => hero.CommandsTheSide == true && HeroRoles.Commands(hero.Role))
                ?? GeneralChoice.Lead((team.FirstOrDefault(slice => slice.LeadsTheSide) ?? team[0]).Heroes);
        }

        /// <summary>
        /// For each realm on the side, the guard it fields and the king it follows.
        /// A decision comes back for every realm the side's contract lists, whether
        /// or not a guard was made, saying which and why. The troop callback is
        /// given the guard's level only.
        /// </summary>
        public static IReadOnlyList<KingsGuardDecision> For(
            RequestSide side,
            IReadOnlyList<KingsGuardRealm> realms,
            Func<int, string> troopFor,
            BattleAiChoice ai,
            int? mountedFrom = null)
        {
            // This is checked here because the lambda passed on below is never null. The overload
            // it calls cannot see a null callback, which would only throw once a guard was being
            // made.
            if (troopFor == null)
            {
                throw new ArgumentNullException(nameof(troopFor));
            }

            return For(side, realms, (int _, int level) => troopFor(level), ai, mountedFrom);
        }

        /// <summary>
        /// As above with the realm's index as well as the level given to the troop
        /// callback. Under <c>JalleDexV3</c> guards follow who commands the team
        /// they fight under, and a team has one guard (V2.2.32); every other choice
        /// takes <see cref="ForV2"/>.
        /// </summary>
        public static IReadOnlyList<KingsGuardDecision> For(
            RequestSide side,
            IReadOnlyList<KingsGuardRealm> realms,
            Func<int, int, string> troopFor,
            BattleAiChoice ai,
            int? mountedFrom = null)
        {
            // Any choice other than JalleDexV3 goes to ForV2 before the checks below are
            // reached, and ForV2 runs its own null checks.
            if (ai != BattleAiChoice.JalleDexV3)
            {
                return ForV2(side, realms, troopFor, mountedFrom);
            }

            if (side == null)
            {
                throw new ArgumentNullException(nameof(side));
            }

            if (realms == null)
            {
                throw new ArgumentNullException(nameof(realms));
            }

            if (troopFor == null)
            {
                throw new ArgumentNullException(nameof(troopFor));
            }

            // Without a Ck3 block, every index fails the bounds check below, so no decisions come
            // back.
            var requests = side.Ck3?.Realms ?? Array.Empty<RequestCk3Realm>();
            var decisions = new List<KingsGuardDecision>();
            foreach (var team in Teams(side))
            {
                var slices = team.Team;
                var isPlayersTeam = team.IsPlayersTeam;
                var general = TeamGeneral(slices, isPlayersTeam);
                var pending = new List<(KingsGuardDecision Decision, string King)>();
                foreach (var slice in slices)
                {
                    if (!slice.RealmIndex.HasValue)
                    {
                        continue;
                    }

                    var index = slice.RealmIndex.Value;
                    // The index must fit both the caller's realms and the contract's realms. A
                    // slice with no index, or one outside either list, gets no decision at all,
                    // not even a skip.
                    if (index < 0 || index >= realms.Count || index >= requests.Count)
                    {
                        continue;
                    }

                    pending.Add(Decide(index, slice, realms[index], requests[index], general, troopFor, mountedFrom));
                }

                // A team has ONE guard: the one that follows the team's general,
                // else the first one made. Every other realm's guard is dropped,
                // with a reason naming the general its king fights under.
                var wearsGeneralsGuard = pending.FindIndex(each =>
                    each.Decision.Guard != null && general != null &&
                    string.Equals(each.Decision.Guard.Follows, general.Id, StringComparison.Ordinal));
                // When no guard follows the general, the first guard made in slice order is kept.
                // FindIndex gives -1 when no realm made one, and -1 matches no i below.
                wearsGeneralsGuard = wearsGeneralsGuard >= 0
                    ? wearsGeneralsGuard
                    : pending.FindIndex(each => each.Decision.Guard != null);

                for (var i = 0; i < pending.Count; i++)
                {
                    var (decision, king) = pending[i];
                    // A decision without a guard passes through unchanged with its own reason.
                    // Only a guard that was made but not kept is replaced, and the replacement
                    // keeps the realm index.
                    decisions.Add(decision.Guard == null || i == wearsGeneralsGuard
                        ? decision
                        : new KingsGuardDecision(
                            decision.RealmIndex,
                            null,
                            "none for " + NameOf(requests[decision.RealmIndex]) + ": " + king +
                            " fights under " + (general?.Name ?? "nobody named") +
                            ", who leads their team, and a team has one guard"));
                }
            }

            // Sorting interleaves both teams' decisions by realm index. OrderBy is stable, so
            // equal indexes keep their team order.
            return decisions.OrderBy(d => d.RealmIndex).ToList();
        }

        /// <summary>
        /// The realm's name is used when present, else the ruler.
        /// </summary>
        private static string NameOf(RequestCk3Realm request) => request.RealmName?.Name ?? request.Ruler;

        private static (KingsGuardDecision, string) Decide(
            int index,
            RealmSlice slice,
            KingsGuardRealm realm,
            RequestCk3Realm request,
            RequestHero general,
            Func<int, int, string> troopFor,
            int? mountedFrom)
        {
            var name = NameOf(request);
            // Skip reads kingName when it runs, not when it is declared. A skip returned before
            // the king is found carries an empty name, and every later result carries the king's
            // name, including the one that comes back with a guard. The team step uses that name
            // in the reason it gives when it drops the guard.
            var kingName = string.Empty;
            (KingsGuardDecision, string) Skip(string why) =>
                (new KingsGuardDecision(index, null, "none for " + name + ": " + why), kingName);

            if (!BannerPlan.HoldsCourt(realm.Tier))
            {
                // A null tier and the default tier value both read as an unknown rank. Any other
                // rank that holds no court is named in the reason.
                return Skip(
                    (realm.Tier is { } rank && rank != default(RealmTier))
                        ? "a " + rank.ToString().ToLowerInvariant() +
                          " holds no royal court; only a kingdom or an empire fields a guard"
                    : "its rank is not known, and only a kingdom or an empire fields a guard");
            }

            if (!(realm.OwnerHandle is int owner))
            {
                return Skip("nobody owns these armies, so no king leads them");
            }

            // The realm's king: a commanding hero of this slice who owns its armies.
            bool IsKingOnTheField(RequestHero hero) =>
                hero != null && HeroRoles.Commands(hero.Role) && hero.Ck3Handle == owner;

            // The first commanding hero whose handle matches the owner is taken as the king.
            var king = slice.Heroes.FirstOrDefault(IsKingOnTheField);
            if (king == null)
            {
                return Skip("its ruler is not on the field commanding it");
            }

            kingName = king.Name;

            // Under these rules the king need not be the team's general, but a team with no
            // general gets no guard at all.
            if (general == null)
            {
                return Skip(king.Name + " fights under nobody named, so there is nobody for a guard to form up around");
            }

            // This stays empty when the king is himself the general.
            var under = string.Equals(general.Id, king.Id, StringComparison.Ordinal)
                ? string.Empty
                : "; " + king.Name + " fights under " + general.Name + ", who leads their team, and it forms up around him";

            var grandeur = realm.Grandeur;
            // The null case also covers a missing Grandeur. Past this switch, grandeur is non-null
            // and its kind is neither Unknown nor None.
            switch (grandeur?.Kind)
            {
                case null:
                    return Skip("its court was not read");
                case CourtGrandeurKind.Unknown:
                    return Skip("its court's grandeur could not be read - " + realm.Grandeur.Why);
                case CourtGrandeurKind.None:
                    return Skip(realm.Grandeur.Why);
                default:
                    break;
            }

            // A level below one ends here, so the table index at 335 is never below zero.
            if (grandeur.Level < 1)
            {
                return Skip(
                    "a court of grandeur " + Shown(grandeur.Value) + " is level 0, which keeps no guard");
            }
            // The level is clamped here as well as inside Men because the table lookup, the troop
            // callback and the stored level all use it. The message still shows the unclamped
            // level and notes the clamp.
            var level = Math.Min(grandeur.Level, TopLevel);
            var men = Men(level, slice.Men);
            var byLevel = MenByLevel[level - 1];
            var reserve = Math.Max(0, slice.Men) / OneIn;
            var unit = NameFor(realm.Tier);
            // The troop callback runs for every realm that gets this far. Under V3 that includes
            // guards the team step later drops, and the callback is called a second time below
            // when the guard rides.
            var troop = troopFor(index, level);
            // Whether the guard rides; null (unknown) when no mounted level was given.
            var guardRides = mountedFrom.HasValue
                ? WhoRides.GuardRides(level, mountedFrom.Value)
                : (bool?)null;
            var guard = new RequestKingsGuard(
                level,
                men,
                troop,
                unit,
                king.Id,
                new RequestCourtGrandeur(grandeur.Value, grandeur.RawLevel, grandeur.Expected, grandeur.InGrace),
                null,
                guardRides,
                // A mounted troop only when the guard rides.
                guardRides == true ? troopFor(index, 6) : null);
            // The reason is empty when the level's men fit within a tenth of the field. Example:
            // level 5 is 15 men. With 80 on the field the reserve is 8, giving 8 men and "held to
            // a tenth of its 80". With 30 on the field the reserve is 3, giving 4 men with "raised
            // to the floor of 4".
            var reason = byLevel <= reserve
                ? string.Empty
                : string.Format(
                      "; level {0} is {1} men, held to a tenth of its {2:N0} on the field", level, byLevel, slice.Men) +
                  (reserve < FewestMen
                      ? string.Format(" and raised to the floor of {0}", FewestMen)
                      : string.Empty);

            return (
                new KingsGuardDecision(index, guard,
                    name + " fields a " + unit + " of " + men + " for " + king.Name +
                    ": court grandeur level " + grandeur.Level + " at " + Shown(grandeur.Value) +
                    (grandeur.InGrace ? ", held through a grace period over a value of level " + grandeur.RawLevel : string.Empty) +
                    (grandeur.Level > TopLevel ? ", fielded as level " + TopLevel + ", the table's highest" : string.Empty) +
                    reason + "; troop " + troop +
                    (guardRides is { } rides ? (rides ? "; it rides" : "; it fights on foot") : string.Empty) +
                    under),
                kingName);
        }

        /// <summary>
        /// This uses the invariant culture with at most two decimals and no trailing zeros, so 7.5
        /// shows as "7.5" and 3.0 shows as "3".
        /// </summary>
        private static string Shown(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The earlier rules (V1.2.132): a realm fields a guard only when its own
        /// king is the general of the team it fights under.
        /// </summary>
        public static IReadOnlyList<KingsGuardDecision> ForV2(
            RequestSide side,
            IReadOnlyList<KingsGuardRealm> realms,
            Func<int, int, string> troopFor,
            int? mountedFrom = null)
        {
            if (side == null)
            {
                throw new ArgumentNullException(nameof(side));
            }

            if (realms == null)
            {
                throw new ArgumentNullException(nameof(realms));
            }

            if (troopFor == null)
            {
                throw new ArgumentNullException(nameof(troopFor));
            }

            var requests = side.Ck3?.Realms ?? Array.Empty<RequestCk3Realm>();
            var decisions = new List<KingsGuardDecision>();
            foreach (var team in Teams(side))
            {
                var slices = team.Team;
                var isPlayersTeam = team.IsPlayersTeam;
                var general = TeamGeneral(slices, isPlayersTeam);
                foreach (var slice in slices)
                {
                    if (!slice.RealmIndex.HasValue)
                    {
                        continue;
                    }

                    var index = slice.RealmIndex.Value;
                    if (index < 0 || index >= realms.Count || index >= requests.Count)
                    {
                        continue;
                    }

                    decisions.Add(DecideV2(index, slice, realms[index], requests[index], general, troopFor, mountedFrom));
                }
            }

            return decisions.OrderBy(d => d.RealmIndex).ToList();
        }

        private static KingsGuardDecision DecideV2(
            int index,
            RealmSlice slice,
            KingsGuardRealm realm,
            RequestCk3Realm request,
            RequestHero general,
            Func<int, int, string> troopFor,
            int? mountedFrom)
        {
            var name = request.RealmName?.Name ?? request.Ruler;
            KingsGuardDecision Skip(string why) => new KingsGuardDecision(index, null, "none for " + name + ": " + why);

            if (!BannerPlan.HoldsCourt(realm.Tier))
            {
                return Skip(
                    (realm.Tier is { } rank && rank != default(RealmTier))
                        ? "a " + rank.ToString().ToLowerInvariant() +
                          " holds no royal court; only a kingdom or an empire fields a guard"
                    : "its rank is not known, and only a kingdom or an empire fields a guard");
            }

            if (!(realm.OwnerHandle is int owner))
            {
                return Skip("nobody owns these armies, so no king leads them");
            }

            // The realm's king: a commanding hero of this slice who owns its armies.
            bool IsKingOnTheField(RequestHero hero) =>
                hero != null && HeroRoles.Commands(hero.Role) && hero.Ck3Handle == owner;

            var king = slice.Heroes.FirstOrDefault(IsKingOnTheField);
            if (king == null)
            {
                return Skip("its ruler is not on the field commanding it");
            }

            // Only a realm whose king is the team's general fields a guard here. This check comes
            // before the court checks, so a realm whose king does not lead gets this reason even
            // when its court could not be read.
            if (general == null || !string.Equals(general.Id, king.Id, StringComparison.Ordinal))
            {
                return Skip(
                    king.Name + " fights under " + (general?.Name ?? "nobody named") +
                    ", who leads their team, and a team has one guard");
            }

            // The null case also covers a missing Grandeur, so grandeur below is non-null and its
            // kind is neither Unknown nor None.
            switch (realm.Grandeur?.Kind)
            {
                case null:
                    return Skip("its court was not read");
                case CourtGrandeurKind.Unknown:
                    return Skip("its court's grandeur could not be read - " + realm.Grandeur.Why);
                case CourtGrandeurKind.None:
                    return Skip(realm.Grandeur.Why);
                default:
                    break;
            }

            var grandeur = realm.Grandeur;
            if (grandeur.Level < 1)
            {
                return Skip(
                    "a court of grandeur " + Shown(grandeur.Value) + " is level 0, which keeps no guard");
            }
            var level = Math.Min(grandeur.Level, TopLevel);
            var men = Men(level, slice.Men);
            var byLevel = MenByLevel[level - 1];
            var reserve = Math.Max(0, slice.Men) / OneIn;
            var unit = NameFor(realm.Tier);
            var troop = troopFor(index, level);
            // Whether the guard rides; null (unknown) when no mounted level was given.
            var guardRides = mountedFrom.HasValue
                ? WhoRides.GuardRides(level, mountedFrom.Value)
                : (bool?)null;
            var guard = new RequestKingsGuard(
                level,
                men,
                troop,
                unit,
                king.Id,
                new RequestCourtGrandeur(grandeur.Value, grandeur.RawLevel, grandeur.Expected, grandeur.InGrace),
                null,
                guardRides,
                // A mounted troop only when the guard rides.
                guardRides == true ? troopFor(index, 6) : null);
            var reason = byLevel <= reserve
                ? string.Empty
                : string.Format(
                      "; level {0} is {1} men, held to a tenth of its {2:N0} on the field", level, byLevel, slice.Men) +
                  (reserve < FewestMen
                      ? string.Format(" and raised to the floor of {0}", FewestMen)
                      : string.Empty);

            return new KingsGuardDecision(index, guard,
                name + " fields a " + unit + " of " + men + " for " + king.Name +
                ": court grandeur level " + grandeur.Level + " at " + Shown(grandeur.Value) +
                (grandeur.InGrace ? ", held through a grace period over a value of level " + grandeur.RawLevel : string.Empty) +
                (grandeur.Level > TopLevel ? ", fielded as level " + TopLevel + ", the table's highest" : string.Empty) +
                reason + "; troop " + troop +
                (guardRides is { } rides ? (rides ? "; it rides" : "; it fights on foot") : string.Empty));
        }
    }
}
