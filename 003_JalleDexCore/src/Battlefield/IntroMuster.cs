/*
 * Turns a battle request into the text for a battle intro screen. Of calls SidesOf to decide which
 * side is yours and which is theirs, then calls SideOf for each side to get its name, men total,
 * champion names, unit lines, realm breakdown, knight word and knight count. SideCardOf builds a
 * richer card by using RealmsOf to choose a leading realm and split the other realms into panels,
 * a short rest list and an overflow label, along with the realms at war that are not on the field.
 * A kings' guard is counted only when its character id appears in the guardsOnTheField collection.
 * Columns and Capped lay out finished lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    public static class IntroMuster
    {
        public const int ColumnLines = 12;
        public const int PanelsShown = 8;
        /// <summary>
        /// Caps both the rest-of-realms list and the also-at-war list in SideCardOf; anything past
        /// it appears only in an "and N more" label.
        /// </summary>
        public const int RestShown = 6;

        /// <summary>
        /// Returns null when SidesOf cannot find two sides, so callers must handle a missing card;
        /// both sides share one guard collection and one presentation language.
        /// </summary>
        public static IntroMusterCard Of(BattleRequest request, IReadOnlyCollection<string>? guardsOnTheField = null)
        {
            (RequestSide Yours, RequestSide Theirs)? sides = SidesOf(request);
            if (sides is not { } s)
            {
                return null;
            }
            return new IntroMusterCard(SideOf(s.Yours, guardsOnTheField, request.PresentationLanguage()),
                SideOf(s.Theirs, guardsOnTheField, request.PresentationLanguage()));
        }

        /// <summary>
        /// Null sides are dropped first. Yours is the first player side, else the first attacker,
        /// else the first side. Theirs is the first other side with a different role, else any
        /// other side. For example, with [Defender A, Defender B marked as player], yours is B; no
        /// side has a different role, so theirs is A.
        /// </summary>
        public static (RequestSide Yours, RequestSide Theirs)? SidesOf(BattleRequest request)
        {
            List<RequestSide> named = request?.Sides?.Where(s => s != null).ToList();
            if (named == null || named.Count < 2)
            {
                return null;
            }
            RequestSide yours = named.FirstOrDefault(s => s.IsPlayerSide)
                ?? named.FirstOrDefault(s => s.Role == SideRole.Attacker)
                ?? named[0];
            RequestSide theirs = named.FirstOrDefault(s => !ReferenceEquals(s, yours) && s.Role != yours.Role)
                ?? named.First(s => !ReferenceEquals(s, yours));
            return (yours, theirs);
        }

        public static IntroMusterSide SideOf(RequestSide side, IReadOnlyCollection<string>? guardsOnTheField = null, string language = null)
        {
            if (side == null)
            {
                throw new ArgumentNullException(nameof(side));
            }
            IReadOnlyList<RequestKingsGuard> guards = GuardsOnTheField(side, guardsOnTheField);
            IReadOnlyList<string> lines = UnitLines(side.Formations, guards, language);
            // When the CK3 soldier total is positive it is the base, and only formations flagged
            // GarrisonExtra are added to it; otherwise every formation is summed. For example,
            // Soldiers 1000 plus a garrison formation of 50 and another formation of 300 gives
            // 1050. Guard men are added in both cases.
            int men = (side.Ck3?.Soldiers > 0 ? side.Ck3.Soldiers + MenIn(side.Formations?.Where(f => f?.GarrisonExtra == true)) : MenIn(side.Formations))
                + guards.Sum(g => g.Men);
            return new IntroMusterSide(RequestSideName.Of(side), men, ChampionNames(side.Heroes), lines, RealmsOf(side, guardsOnTheField, language), KnightWordOf(side), KnightsAmong(side.Heroes));
        }

        /// <summary>
        /// Counts named heroes whose role neither duels nor is Commander; unnamed heroes and null
        /// entries are ignored.
        /// </summary>
        public static int KnightsAmong(IEnumerable<RequestHero> heroes) => (heroes ?? Array.Empty<RequestHero>())
            .Count(h => h != null && !string.IsNullOrWhiteSpace(h.Name) && !HeroRoles.Duels(h.Role) && h.Role != HeroRole.Commander);

        /// <summary>
        /// Duelling roles are excluded. The rest are ordered with the side commander first, then
        /// roles that command, then higher prowess (a missing prowess counts as -1), then name in
        /// ordinal order.
        /// </summary>
        public static IReadOnlyList<string> ChampionNames(IEnumerable<RequestHero> heroes) => (heroes ?? Array.Empty<RequestHero>())
            .Where(h => h != null && !string.IsNullOrWhiteSpace(h.Name) && !HeroRoles.Duels(h.Role))
            .OrderByDescending(h => h.CommandsTheSide == true)
            .ThenByDescending(h => HeroRoles.Commands(h.Role))
            .ThenByDescending(h => h.Prowess ?? -1)
            .ThenBy(h => h.Name, StringComparer.Ordinal)
            .Select(h => h.Name)
            .ToList();

        /// <summary>
        /// Guard lines always come before formation lines, whatever their size. Within each group,
        /// entries that share a localized name are merged and their men summed, then Lines drops
        /// empty entries and sorts them.
        /// </summary>
        public static IReadOnlyList<string> UnitLines(IEnumerable<RequestFormation> formations, IEnumerable<RequestKingsGuard> guards = null, string language = null) => Lines(
            (guards ?? Array.Empty<RequestKingsGuard>()).Where(g => g != null).GroupBy(g => JalleDex.Core.Localization.TroopNames.GuardName(g.DisplayName, language)).Select(g => (g.Key, g.Sum(guard => guard.Men))))
                .Concat(Lines((formations ?? Array.Empty<RequestFormation>()).Where(f => f != null)
                    .GroupBy(f => JalleDex.Core.Localization.TroopNames.FormationName(f.TroopId, f.TroopId, f.DisplayName, language))
                    .Select(g => (g.Key, g.Sum(MenOf)))))
            .ToList();

        /// <summary>
        /// Yields at most one guard per realm index, in realm order. A null or empty collection
        /// yields no guards at all.
        /// </summary>
        public static IReadOnlyList<RequestKingsGuard> GuardsOnTheField(RequestSide side, IReadOnlyCollection<string> guardsOnTheField)
        {
            IReadOnlyList<RequestCk3Realm> realms = side?.Ck3?.Realms;
            if (side == null || realms == null || guardsOnTheField == null || guardsOnTheField.Count == 0)
            {
                return Array.Empty<RequestKingsGuard>();
            }
            return Enumerable.Range(0, realms.Count).Select(index => GuardOnTheField(side, index, guardsOnTheField)).Where(guard => guard != null).Select(guard => guard).ToList();
        }

        /// <summary>
        /// Uses the player's realm when this is the player side and PlayerRealmIndex is in range.
        /// Otherwise it uses the realm whose title key matches the side's title key, else the first
        /// realm. A null realm or null Knights falls back to Default.
        /// </summary>
        public static RequestKnightWord KnightWordOf(RequestSide side)
        {
            IReadOnlyList<RequestCk3Realm> realms = side?.Ck3?.Realms;
            if (side == null || realms == null || realms.Count == 0)
            {
                return RequestKnightWord.Default;
            }
            RequestCk3Realm realm = null;
            if (side.IsPlayerSide)
            {
                int playerRealm = side.PlayerRealmIndex ?? -1;
                if (playerRealm >= 0 && playerRealm < realms.Count)
                {
                    realm = realms[playerRealm];
                }
            }
            return (realm ?? realms.FirstOrDefault(r => r?.RealmName?.TitleKey is string key && key == side.RealmName?.TitleKey) ?? realms[0])?.Knights ?? RequestKnightWord.Default;
        }

        public static IReadOnlyList<IReadOnlyList<string>> Columns(IReadOnlyList<string> lines, int perColumn = ColumnLines)
        {
            if (perColumn < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(perColumn));
            }
            if (lines == null || lines.Count == 0)
            {
                return Array.Empty<IReadOnlyList<string>>();
            }
            // The column count is the ceiling of lines over perColumn, and height then spreads the
            // lines evenly. For example, 13 lines with perColumn 12 give 2 columns and a height of
            // 7, so the columns hold 7 and 6 lines rather than 12 and 1.
            int columnCount = (lines.Count + perColumn - 1) / perColumn;
            int height = (lines.Count + columnCount - 1) / columnCount;
            List<IReadOnlyList<string>> columns = new List<IReadOnlyList<string>>();
            for (int started = 0; started < lines.Count; started += height)
            {
                columns.Add(lines.Skip(started).Take(height).ToList());
            }
            return columns;
        }

        public static IReadOnlyList<string> Capped(IReadOnlyList<string> lines, int most, string language = null)
        {
            if (most < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(most));
            }
            if (lines == null || lines.Count <= most)
            {
                return lines ?? Array.Empty<string>();
            }
            // Keeps most-1 lines and ends with an "and N more" line, so the result has exactly
            // most entries. For example, 10 lines with most 8 give 7 lines plus "and 3 more".
            List<string> shown = lines.Take(most - 1).ToList();
            shown.Add(JalleDex.Core.Localization.BattleText.For(language).Interpolated($"and {lines.Count - shown.Count} more"));
            return shown;
        }

        public static IReadOnlyList<IntroMusterRealm> RealmsOf(RequestSide side, IReadOnlyCollection<string>? guardsOnTheField = null, string language = null)
        {
            // Fewer than two slices yields no realms, so a single-realm side is shown as a plain
            // side.
            IReadOnlyList<RealmSlice> slices = RealmSlices.Plan(side);
            if (slices.Count < 2)
            {
                return Array.Empty<IntroMusterRealm>();
            }
            IReadOnlyList<RequestCk3Realm> realms = side.Ck3?.Realms;
            return slices.Select(s =>
            {
                // A realm's guard is found only through its RealmIndex; its men are added to the
                // realm total and shown among its unit lines. Knights is set only when the index
                // is in range.
                RequestKingsGuard guard = s.RealmIndex is { } realm ? GuardOnTheField(side, realm, guardsOnTheField) : null;
                RequestKingsGuard[] guards = guard == null ? Array.Empty<RequestKingsGuard>() : new[] { guard };
                return new IntroMusterRealm(
                    s.Name,
                    MenIn(s.Formations) + (guard?.Men ?? 0),
                    s.TitleKey,
                    s.Banner,
                    s.LeadsTheSide,
                    s.IsPlayers,
                    ChampionNames(s.Heroes),
                    UnitLines(s.Formations, guards, language),
                    s.RealmIndex is { } index && realms != null && index >= 0 && index < realms.Count ? realms[index]?.Knights : null)
                { HeadsTheSide = s.HeadsTheSide };
            }).ToList();
        }

        public static IntroSideCard SideCardOf(RequestSide side, bool players, RequestWar war = null, IReadOnlyCollection<string>? guardsOnTheField = null, string language = null)
        {
            if (side == null)
            {
                throw new ArgumentNullException(nameof(side));
            }
            IReadOnlyList<IntroMusterRealm> realms = RealmsOf(side, guardsOnTheField, language);
            IntroMusterRealm leader;
            List<IntroMusterRealm> under;
            if (realms.Count == 0)
            {
                // With no realm breakdown, the whole side becomes the leader and is flagged as
                // both leading and heading the side, with no realms under it.
                IntroMusterSide plain = SideOf(side, guardsOnTheField, language);
                leader = new IntroMusterRealm(plain.Name, plain.Men, side.RealmName?.TitleKey, side.RealmBanner, true, players, plain.Champions, plain.Units, plain.Knights)
                    { HeadsTheSide = true };
            under = new List<IntroMusterRealm>();
            }
            else
            {
                // The leader is the realm that heads the side, else the realm that leads it, else
                // the first realm; the remaining realms are ordered by men, largest first.
                leader = realms.FirstOrDefault(r => r.HeadsTheSide) ?? realms.FirstOrDefault(r => r.LeadsTheSide) ?? realms[0];
                under = realms.Where(r => !ReferenceEquals(r, leader)).OrderByDescending(r => r.Men).ToList();
            }
            // The panel count comes from SideCardLayout.PanelsFor. Up to RestShown further realms
            // are listed, and the remainder appear only as a count; the label is an empty string
            // when nothing is left over.
            List<IntroMusterRealm> panels = under.Take(SideCardLayout.PanelsFor(under.Count)).ToList();
            List<IntroMusterRealm> rest = under.Skip(panels.Count).Take(RestShown).ToList();
            int left = under.Count - panels.Count - rest.Count;
            // Every realm name on the card, leader included, is passed in so those realms are
            // excluded from the war list, which gets its own cap and its own overflow label.
            IReadOnlyList<RequestWarRealm> at = AlsoAtWar(war, new[] { leader }.Concat(under).Select(r => r.Name).ToList());
            List<RequestWarRealm> shownAt = at.Take(RestShown).ToList();
            int atLeft = at.Count - shownAt.Count;
            return new IntroSideCard(
                leader,
                panels,
                rest,
                left > 0 ? JalleDex.Core.Localization.BattleText.For(language).Interpolated($"and {left} more") : string.Empty,
                shownAt,
                atLeft > 0 ? JalleDex.Core.Localization.BattleText.For(language).Interpolated($"and {atLeft} more") : string.Empty);
        }

        /// <summary>
        /// Picks the war camp that contains any name on the field, checking attackers before
        /// defenders, and returns that camp's realms that are not on the field. If neither camp
        /// matches, the result is empty. Names are compared ordinally and blank names are ignored.
        /// </summary>
        public static IReadOnlyList<RequestWarRealm> AlsoAtWar(RequestWar war, IReadOnlyList<string> onTheField)
        {
            if (war == null || onTheField == null || onTheField.Count == 0)
            {
                return Array.Empty<RequestWarRealm>();
            }
            HashSet<string> names = new HashSet<string>(onTheField.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.Ordinal);
            bool Present(IReadOnlyList<RequestWarRealm> realms) => realms != null && realms.Any(r => r != null && names.Contains(r.Name));
            IReadOnlyList<RequestWarRealm> theirs = Present(war.Attackers) ? war.Attackers : Present(war.Defenders) ? war.Defenders : null;
            return theirs?.Where(r => r != null && !names.Contains(r.Name)).ToArray()
                ?? Array.Empty<RequestWarRealm>();
        }

        private static RequestKingsGuard GuardOnTheField(RequestSide side, int realmIndex, IReadOnlyCollection<string>? guardsOnTheField)
        {
            IReadOnlyList<RequestCk3Realm> realms = side.Ck3?.Realms;
            if (guardsOnTheField == null || realms == null || realmIndex < 0 || realmIndex >= realms.Count)
            {
                return null;
            }
            RequestKingsGuard guard = realms[realmIndex]?.KingsGuard;
            // A guard counts only when it has positive men and the character id that
            // KingsGuardPlan derives from the side role and realm index is in the collection.
            if (guard == null || guard.Men <= 0 || !guardsOnTheField.Contains(KingsGuardPlan.CharacterId(side.Role, realmIndex)))
            {
                return null;
            }
            return guard;
        }

        /// <summary>
        /// Drops entries with zero or negative men, sorts by men descending and then by name in
        /// ordinal order, and formats counts with invariant thousands separators, so 1200 Spearmen
        /// becomes "1,200 Spearmen".
        /// </summary>
        private static IEnumerable<string> Lines(IEnumerable<(string Name, int Men)> units)
            => units
                .Where(u => u.Men > 0)
                .OrderByDescending(u => u.Men)
                .ThenBy(u => u.Name, StringComparer.Ordinal)
                .Select(u => u.Men.ToString("N0", CultureInfo.InvariantCulture) + " " + u.Name);

        private static int MenIn(IEnumerable<RequestFormation> formations) => (formations ?? Array.Empty<RequestFormation>()).Where(f => f != null).Sum(MenOf);

        /// <summary>
        /// Prefers the CK3 count when it is positive; otherwise uses the formation's own count,
        /// clamped so it is never negative.
        /// </summary>
        private static int MenOf(RequestFormation formation) => formation.Ck3?.Count > 0 ? formation.Ck3.Count : Math.Max(formation.Count, 0);
    }
}
