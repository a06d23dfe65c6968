using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// What one banner stands for, and how many banners a party is owed.
    /// </summary>
    public static class BannerPlan
    {
        /// <summary>Men one banner is for, by default.</summary>
        public const int MenPerBanner = 200;

        /// <summary>
        /// The tightest a formation is set.
        /// </summary>
        public const int MinimumMenPerBanner = 100;
        /// <summary>
        /// The upper bound shared by IsValidMenPerBanner and ClampMenPerBanner.
        /// </summary>
        public const int MaximumMenPerBanner = 500;
        public const int MenPerBannerStep = 50;

        /// <summary>
        /// Two men make a line; fewer fly no banner.
        /// </summary>
        public const int SmallestRegiment = 2;

        /// <summary>A card's calibre, a number only for the reading: 1 levy, 2 men-at-arms, 3 the main
        /// standard. <see cref="MainStandardTier"/> is the top, so nothing outranks it.</summary>
        public const int LevyTier = 1;
        public const int MenAtArmsTier = 2;
        /// <summary>
        /// ItemId's accepted range ends at this value, and so do IsMainStandardItem and the asset
        /// grid.
        /// </summary>
        public const int MainStandardTier = 3;

        /// <summary>
        /// The family for any culture that is not one of the six, so no asset id is built for a family
        /// that does not exist.
        /// </summary>
        public const string FallbackFamily = "vlandia";

        /// <summary>The cultures that have a banner family of their own.</summary>
        public static readonly IReadOnlyList<string> Families =
            new[] { "empire", "sturgia", "aserai", "vlandia", "khuzait", "battania" };

        /// <summary>Between a company and a regiment. Outside it is a picture, not a front line.</summary>
        public static bool IsValidMenPerBanner(int menPerBanner) =>
            menPerBanner >= MinimumMenPerBanner && menPerBanner <= MaximumMenPerBanner;

        /// <summary>The value into the legal range, for a config edited to a number the settings reject.</summary>
        public static int ClampMenPerBanner(int menPerBanner) =>
            Math.Min(MaximumMenPerBanner, Math.Max(MinimumMenPerBanner, menPerBanner));

        /// <summary>
        /// The banners to fly from the banner bearers, counted from the men: one per
        /// <paramref name="menPerBanner"/> men or part of it, none below <see cref="SmallestRegiment"/>.
        /// </summary>
        public static int BannermenFor(int men, int menPerBanner = MenPerBanner)
        {
            // Zero would divide by zero below.
            if (menPerBanner < 1) throw new ArgumentOutOfRangeException(nameof(menPerBanner), menPerBanner, "a banner is for one man or more");
            // Rounds up: 450 men at 200 per banner give (450 + 199) / 200 = 3. Exactly 200 give 1,
            // and 0 or 1 man gives none.
            return men < SmallestRegiment ? 0 : (men + menPerBanner - 1) / menPerBanner;
        }

        /// <summary>
        /// Whether this asset is a realm's main standard (`kb_banner_&lt;family&gt;_t3`).
        /// </summary>
        public static bool IsMainStandardItem(string itemId) =>
            itemId != null && Families.Any(family => string.Equals(itemId, ItemId(family, MainStandardTier), StringComparison.Ordinal));

        /// <summary>
        /// The loss under the lord's own banner, scaled down when the realm's standard is stronger than his
        /// own banner: <c>loss / (1 + own) * (1 + standard)</c>.
        ///
        /// A weaker or equal standard changes nothing, and neither does an own factor of -1 or below.
        /// </summary>
        public static float UnderTheRealmsStandard(float lossUnderOwnBanner, float ownFactor, float standardFactor) =>
            standardFactor >= ownFactor || 1f + ownFactor <= 0f
                ? lossUnderOwnBanner
                : lossUnderOwnBanner / (1f + ownFactor) * (1f + standardFactor);

        /// <summary>
        /// The bannermen of a party other than the one bearing its standard. A party with no banner frees no man.
        /// </summary>
        public static int BannermenBesideTheStandard(int men, int menPerBanner = MenPerBanner) =>
            Math.Max(0, BannermenFor(men, menPerBanner) - 1);

        /// <summary>
        /// The banner stays up while it is flying and at least one bannerman is still standing.
        /// </summary>
        public static bool KeepsItsBanner(bool flying, int bannermenStanding) => flying && bannermenStanding > 0;

        /// <summary>
        /// The banner tier for a troop source: men-at-arms get <see cref="MenAtArmsTier"/>, everything else
        /// <see cref="LevyTier"/>.
        /// </summary>
        public static int TierFor(TroopSourceKind? kind) =>
            kind == TroopSourceKind.MenAtArms ? MenAtArmsTier : LevyTier;

        /// <summary>
        /// The banner family for a culture, or <see cref="FallbackFamily"/> for anything that is not one of
        /// the six. An id that is not a family MUST NOT become
        /// `kb_banner_&lt;id&gt;_t&lt;tier&gt;`, an asset that does not exist, so the test is the family list.
        /// </summary>
        public static string FamilyFor(string cultureId) =>
            cultureId != null && Families.Contains(cultureId, StringComparer.Ordinal) ? cultureId : FallbackFamily;

        /// <summary>The item id of a lord's banner asset - <c>kb_banner_&lt;family&gt;_t&lt;tier&gt;</c>.</summary>
        public static string ItemId(string cultureId, int tier)
        {
            // ItemId accepts only LevyTier through MainStandardTier, so 0 or 4 throws.
            if (tier < LevyTier || tier > MainStandardTier)
                throw new ArgumentOutOfRangeException(nameof(tier), tier,
                    $"a banner tier is {LevyTier} to {MainStandardTier}");
            // An unknown or null culture becomes the fallback family, so the id always names an
            // existing asset.
            return $"kb_banner_{FamilyFor(cultureId)}_t{tier}";
        }

        /// <summary>Every banner asset id - the family-by-tier grid.</summary>
        public static IEnumerable<string> AllItemIds() =>
            from family in Families
            from tier in Enumerable.Range(LevyTier, MainStandardTier)
            select ItemId(family, tier);

        /// <summary>
        /// One regiment per request formation, its banners counted at the <see cref="BannerPlan.Spacing"/>
        /// set for its kind.
        /// </summary>
        public static IReadOnlyList<Regiment> For(
            IEnumerable<RequestFormation> formations, Spacing perBanner = null)
        {
            if (formations is null) throw new ArgumentNullException(nameof(formations));
            // A null spacing means the default 200 for both kinds.
            var spacing = perBanner ?? Spacing.Default;
            // Formations that are null or have no id are dropped. A missing Ck3 block counts as
            // levy for both spacing and tier.
            return formations
                .Where(f => f is not null && !string.IsNullOrEmpty(f.Id))
                .Select(f => new Regiment(f.Id, f.Count,
                    BannermenFor(f.Count, spacing.For(f.Ck3?.Kind)), TierFor(f.Ck3?.Kind)))
                .ToList();
        }

        /// <summary>
        /// Whether a realm holds court at all: only a kingdom or an empire does.
        /// </summary>
        public static bool HoldsCourt(RealmTier? tier) => tier is (RealmTier.Kingdom or RealmTier.Empire);

        /// <summary>
        /// Which formation is the party's banner, and whether it rides with the knights.
        /// Formations not held back come first, then men-at-arms ahead of levies, then those that mount
        /// as the knights do, then the biggest, then by id.
        /// Null when the realm holds no court or nothing on the roster qualifies.
        /// </summary>
        public static Standard MainStandardFor(
            RealmTier? tier,
            IEnumerable<Candidate> regiments,
            bool fieldsKnights,
            bool knightsRide,
            string guardId = null)
        {
            if (regiments is null) throw new ArgumentNullException(nameof(regiments));
            // A null roster throws even when the realm holds no court, because that check comes
            // first.
            if (!HoldsCourt(tier)) return null;
            // The lord's own guard, when named, is the standard. It outranks the matching heuristic.
            if (!string.IsNullOrEmpty(guardId)) return new Standard(guardId, WithTheKnights: false, WithTheGuard: true);
            // False sorts before true, so formations not held back lead. ThenByDescending on a
            // bool puts true first. Mounting only counts when the side fields knights. Regiments
            // smaller than SmallestRegiment never qualify.
            var chosen = regiments
                .Where(c => c?.Formation is not null && !string.IsNullOrEmpty(c.Formation.Id) && c.Formation.Count >= SmallestRegiment)
                .OrderBy(c => c.HeldBack)
                .ThenByDescending(c => c.Formation.Ck3?.Kind == TroopSourceKind.MenAtArms)
                .ThenByDescending(c => fieldsKnights && c.Mounted == knightsRide)
                .ThenByDescending(c => c.Formation.Count)
                .ThenBy(c => c.Formation.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            // WithTheKnights follows fieldsKnights, not whether the chosen formation mounts.
            return chosen is null ? null : new Standard(chosen.Formation.Id, fieldsKnights);
        }

        /// <summary>Whether the standard goes with riding knights while its bearer is not yet mounted.</summary>
        public static bool StandardBearerRides(Standard standard, bool knightsRide, bool bearerRides) =>
            standard is { WithTheKnights: true } && knightsRide && !bearerRides;

        /// <summary>
        /// Whether the knights ride: never in a siege, otherwise as their formation class does.
        /// </summary>
        public static bool KnightsRide(FormationSlot? knightsClass, bool siege) =>
            !siege && knightsClass is { } cls && FormationSlots.Rides(cls);

        /// <summary>
        /// The cell of each regiment's banner bearer. Bearer <c>i</c> of <c>count</c> starts at file
        /// <c>floor((i+0.5)*fileCount/count)</c>; even bearers try the middle rank first and odd ones the
        /// back rank, then the other of the two, then every rank from the back forward. In each rank the
        /// search goes outward from the hint file, and no two bearers share a cell. A bearer that finds no
        /// occupied free cell gets none.
        /// </summary>
        /// <param name="fileCount">The side's files.</param>
        /// <param name="occupied">Which cells the side's own stations claim.</param>
        public static IReadOnlyList<(int File, int Rank)> BearerPositions(
            int fileCount, int rankCount, int count, Func<int, int, bool> occupied)
        {
            if (occupied is null) throw new ArgumentNullException(nameof(occupied));
            var result = new List<(int File, int Rank)>();
            // Nothing to place gives an empty list, not an exception.
            if (count <= 0 || fileCount <= 0 || rankCount <= 0) return result;

            // One or two ranks make middle and back the same rank, so both tries hit it.
            var middle = rankCount / 2;
            var back = rankCount - 1;
            var taken = new HashSet<(int File, int Rank)>();
            // Outward order: file + step, then file - step up to fileCount.
            (int File, int Rank)? Settle(int file, int rank)
            {
                // Steps up to fileCount reach every file from any hint.
                for (var step = 0; step < fileCount; step++)
                {
                    // The higher file is tried before the lower one, so ties lean that way.
                    foreach (var f in step == 0 ? new[] { file } : new[] { file + step, file - step })
                    {
                        if (f < 0 || f >= fileCount || taken.Contains((f, rank)) || !occupied(f, rank)) continue;
                        return (f, rank);
                    }
                }
                return null;
            }

            for (var i = 0; i < count; i++)
            {
                // The hint spreads bearers evenly across the files. For 10 files and 3 bearers it
                // gives files 1, 5 and 8.
                var file = Math.Min(fileCount - 1, Math.Max(0, (int)Math.Floor((i + 0.5) * fileCount / count)));
                // Alternating depth keeps neighbouring bearers off the same rank.
                var r = i % 2 == 0 ? middle : back;
                var other = r == middle ? back : middle;
                // Then every rank from the back forward.
                var cell = Settle(file, r) ?? Settle(file, other);
                // This also retries the two ranks already tried. That is harmless because nothing
                // was taken in between.
                for (var j = back; cell is null && j >= 0; j--) cell = Settle(file, j);
                // A bearer with no free occupied cell is dropped, so the result can be shorter
                // than count.
                if (cell is not { } c) continue;
                taken.Add(c);
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// The back-rank scan: one bearer per file, each at the deepest occupied rank of the nearest free
        /// file, searching outward from the hint file. Sorted by file.
        /// </summary>
        public static IReadOnlyList<(int File, int Rank)> BackRankPositions(
            int fileCount, int rankCount, int count, Func<int, int, bool> occupied)
        {
            if (occupied is null) throw new ArgumentNullException(nameof(occupied));
            var result = new List<(int File, int Rank)>();
            if (count <= 0 || fileCount <= 0 || rankCount <= 0) return result;

            // The deepest occupied rank of a file.
            int? BackOf(int file)
            {
                for (var r = rankCount - 1; r >= 0; r--) if (occupied(file, r)) return r;
                return null;
            }

            // Taken is kept per file, not per cell, so there is at most one bearer per file and at
            // most fileCount in all.
            var taken = new HashSet<int>();
            for (var i = 0; i < count; i++)
            {
                var file = Math.Min(fileCount - 1, Math.Max(0, (int)Math.Floor((i + 0.5) * fileCount / count)));
                // Hint file, then ±1, ±2 and so on, the outer file before the inner one.
                for (var step = 0; step < fileCount; step++)
                {
                    var found = false;
                    foreach (var f in step == 0 ? new[] { file } : new[] { file + step, file - step })
                    {
                        if (f < 0 || f >= fileCount || taken.Contains(f)) continue;
                        // A file with no occupied rank is passed over and left free.
                        if (BackOf(f) is not { } back) continue;
                        taken.Add(f);
                        result.Add((f, back));
                        found = true;
                        break;
                    }
                    if (found) break;
                }
            }
            // Files are unique here, so the order is fully set by file.
            result.Sort((a, b) => a.File.CompareTo(b.File));
            return result;
        }

        /// <summary>
        /// Middle-rank scan: ranks nearest the middle first, the back rank last; in each rank the search
        /// goes outward from the hint file. When a general's cell is given it is kept free, and bearers
        /// first take the nearest free cells beside him on his rank. Sorted by file, then rank.
        /// </summary>
        public static IReadOnlyList<(int File, int Rank)> MiddlePositions(
            int fileCount,
            int rankCount,
            int count,
            Func<int, int, bool> occupied,
            (int File, int Rank)? general = default)
        {
            if (occupied is null) throw new ArgumentNullException(nameof(occupied));
            var result = new List<(int File, int Rank)>();
            if (count <= 0 || fileCount <= 0 || rankCount <= 0) return result;

            var taken = new HashSet<(int File, int Rank)>();
            // A general's cell outside the grid is dropped altogether, so no bearer is drawn to
            // his rank.
            if (general is { } g && g.File >= 0 && g.File < fileCount && g.Rank >= 0 && g.Rank < rankCount)
                taken.Add(g);
            else
                general = null;

            // Rounds down toward the front: four ranks give rank 1 here but rank 2 in
            // BearerPositions.
            var middle = (rankCount - 1) / 2;
            var back = rankCount - 1;
            bool Free(int file, int rank) =>
                file >= 0 && file < fileCount && !taken.Contains((file, rank)) && occupied(file, rank);
            (int File, int Rank)? Settle(int file, int rank)
            {
                for (var step = 0; step < fileCount; step++)
                {
                    foreach (var f in step == 0 ? new[] { file } : new[] { file + step, file - step })
                    {
                        if (Free(f, rank)) return (f, rank);
                    }
                }
                return null;
            }
            // Middle rank first, then outward, the lower rank first on a tie, and the back rank
            // last. Five ranks give 2, 1, 3, 0, 4. A single rank is both middle and back and is
            // not pushed last.
            var ranksByDepth = Enumerable.Range(0, rankCount)
                .OrderBy(rank => rank == back && rankCount > 1 ? 1 : 0)
                .ThenBy(rank => Math.Abs(rank - middle))
                .ThenBy(rank => rank)
                .ToList();
            for (var i = 0; i < count; i++)
            {
                (int File, int Rank)? cell = null;
                if (general is { } shield)
                {
                    // Starting at step 1 skips his own cell, which is already taken. Only his rank
                    // is searched. When it is full, the bearer falls back to the rank order.
                    for (var step = 1; cell is null && step < fileCount; step++)
                    {
                        foreach (var f in new[] { shield.File + step, shield.File - step })
                        {
                            if (Free(f, shield.Rank)) { cell = (f, shield.Rank); break; }
                        }
                    }
                }
                var file = Math.Min(fileCount - 1, Math.Max(0, (int)Math.Floor((i + 0.5) * fileCount / count)));
                foreach (var rank in ranksByDepth)
                {
                    // A cell found beside the general skips the rank search.
                    if (cell is not null) break;
                    cell = Settle(file, rank);
                }
                if (cell is not { } c) continue;
                taken.Add(c);
                result.Add(c);
            }
            // Sorted by file, then rank, so the order no longer follows the bearer index.
            result.Sort((a, b) => a.File != b.File ? a.File.CompareTo(b.File) : a.Rank.CompareTo(b.Rank));
            return result;
        }

        /// <summary>
        /// Which lord of a stack each banner goes to, one entry per banner.
        /// <para>
        /// Each lord with men gets one banner first, biggest first; the rest are shared in proportion to
        /// his share of the stack's men, leftover banners to the lords with the biggest remainder.
        /// <b>Largest remainder, not round-robin.</b>
        /// </para>
        /// </summary>
        public static IReadOnlyList<int> ArmsFor(int bannermen, IReadOnlyList<int> men)
        {
            if (men is null) throw new ArgumentNullException(nameof(men));
            // Entries in the result are indices into men. Lords with zero or negative men get
            // nothing.
            var lords = Enumerable.Range(0, men.Count).Where(i => men[i] > 0).ToList();
            if (bannermen <= 0 || lords.Count == 0) return Array.Empty<int>();

            // One whole flag to each lord first, biggest first, so no lord is left without one while
            // another carries two.
            var flags = new int[men.Count];
            // When banners are fewer than lords, only the biggest lords get one. Ties go to the
            // lower index.
            foreach (var lord in lords.OrderByDescending(i => men[i]).ThenBy(i => i).Take(bannermen))
                flags[lord] = 1;
            // Banners left after the one-each round. Example: 5 banners, men [300, 100, 100]. Each
            // lord gets 1 and 2 are spare. The quotas are 600/500 = 1 rem 100, 200/500 = 0 rem
            // 200, and 0 rem 200. One banner is handed out, and the last goes to lord 1, who ties
            // lord 2 on remainder and men but has the lower index. Flags end as [2, 2, 1] and
            // interleave to [0, 1, 2, 0, 1].
            var spare = bannermen - Math.Min(bannermen, lords.Count);
            if (spare > 0)
            {
                long total = lords.Sum(i => (long)men[i]);
                var remainders = new long[men.Count];
                var handed = 0;
                foreach (var i in lords)
                {
                    // Counted in long so spare times men cannot overflow int. The total is above
                    // zero because every listed lord has men.
                    long scaled = (long)spare * men[i];
                    flags[i] += (int)(scaled / total);
                    handed += (int)(scaled / total);
                    remainders[i] = scaled % total;
                }
                // Each lord loses less than one banner to flooring, so fewer banners remain than
                // there are lords. None gets more than one here, and the flags always add up to
                // bannermen.
                foreach (var i in lords.OrderByDescending(i => remainders[i]).ThenByDescending(i => men[i]).ThenBy(i => i).Take(spare - handed))
                    flags[i]++;
            }

            // Interleave the lords' flags, each lord's spread evenly over the sequence, the biggest
            // lord first within each round.
            return lords
                .SelectMany(lord => Enumerable.Range(0, flags[lord])
                    .Select(k => (Lord: lord, Cell: (2.0 * k + 1.0) / (2.0 * flags[lord]))))
                .OrderBy(flag => flag.Cell)
                .ThenByDescending(flag => men[flag.Lord])
                .ThenBy(flag => flag.Lord)
                .Select(flag => flag.Lord)
                .ToList();
        }

        /// <summary>One regiment's banners.</summary>
        public sealed record Regiment(string RegimentId, int Men, int Bannermen, int Tier);

        /// <summary>
        /// Men per banner by kind of troop.
        /// </summary>
        public sealed record Spacing(int Levy, int MenAtArms)
        {
            /// <summary>The spacing used where a request does not set its own.</summary>
            public static Spacing Default { get; } = new Spacing(MenPerBanner, MenPerBanner);

            /// <summary>
            /// A null source or unset value means 200. Set values are clamped, so 50 becomes 100
            /// and 1000 becomes 500.
            /// </summary>
            public static Spacing From(RequestSource source) => new Spacing(
                ClampMenPerBanner(source?.LevyMenPerBanner ?? MenPerBanner),
                ClampMenPerBanner(source?.MenAtArmsMenPerBanner ?? MenPerBanner));

            /// <summary>
            /// A null kind counts as levy.
            /// </summary>
            public int For(TroopSourceKind? kind) => kind == TroopSourceKind.MenAtArms ? MenAtArms : Levy;
        }

        /// <summary>A formation that may bear the main standard.</summary>
        public sealed record Candidate(RequestFormation Formation, bool Mounted, bool HeldBack = false);

        /// <summary>The formation bearing the main standard, and whom it goes with.</summary>
        public sealed record Standard(string RegimentId, bool WithTheKnights, bool WithTheGuard = false);

        /// <summary>Everything a command needs that starts with how it was sent.</summary>
        public sealed record Switches(bool RegimentBanners, bool MainStandard, bool VassalLevyBanners)
        {
            /// <summary>
            /// <see cref="Spacing.Default"/> unless the request's source sets levy and men-at-arms spacing.
            /// </summary>
            public Spacing PerBanner { get; init; } = Spacing.Default;

            /// <summary>Whether secondary banners fly; only ever set together with regiment banners.</summary>
            public bool SecondaryBanners { get; init; }

            /// <summary>
            /// Vassal levy banners and secondary banners do not count toward Any.
            /// </summary>
            public bool Any => RegimentBanners || MainStandard;

            /// <summary>Reads the switches off the request's source: regiment banners from `bannermen`, the
            /// main standard from `mainStandard` (defaulting to the regiment banners), vassal levy banners on
            /// unless turned off, and secondary banners only with regiment banners.</summary>
            public static Switches From(RequestSource source)
            {
                // A `standard' send files its banners to the standards rather than the regiments.
                // Explicit fields win.
                var standard = source?.Standard == true;
                // A standard send turns regiment banners off even when bannermen is set.
                var regiments = source?.Bannermen == true && !standard;
                // MainStandard left unset follows the regiment banners, while an explicit true or
                // false wins. Vassal levy banners are off only when explicitly false.
                return new Switches(regiments, source?.MainStandard ?? regiments,
                    source?.VassalLevyBanners != false) { PerBanner = Spacing.From(source),
                    SecondaryBanners = regiments && source?.SecondaryBanners == true };
            }
        }
    }
}
