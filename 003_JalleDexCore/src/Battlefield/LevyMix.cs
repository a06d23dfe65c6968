using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// How a levy is made up and how that goes on the field. Infantry plus archers always comes to the
    /// whole group, so the number that goes in, the number that fights it out, the parts each is headed
    /// in with and the set of arms a side issues needs no estimate to keep apart.
    /// </summary>
    public static class LevyMix
    {
        public const int DefaultInfantryPercent = 67;
        public const int MinimumInfantryPercent = 50;
        public const int MaximumInfantryPercent = 100;

        // What each part is spread over and headed in with: fewer men in a group and what should be
        // scattered across several becomes one formation again, or no formation at all.
        public const int SmallestPart = 4;

        // The bow and arrows a levy's archers are given, and the skill they shoot with.
        public const string Bow = "hunting_bow";
        public const string Arrows = "default_arrows";
        public const int BowSkill = 20;

        public static int Clamp(int infantryPercent)
        {
            return infantryPercent < MinimumInfantryPercent ? MinimumInfantryPercent
                : infantryPercent > MaximumInfantryPercent ? MaximumInfantryPercent
                : infantryPercent;
        }

        /// <summary>
        /// How many of these are infantry.
        /// </summary>
        public static (int infantry, int archers) Of(int men, int infantryPercent)
        {
            men = Math.Max(0, men);
            // Archers are rounded half away from zero and infantry takes the rest, so the two
            // always sum to men. 50 men at 67% gives 16.5, so 17 archers and 33 infantry.
            var archers = (int)Math.Round(men * (MaximumInfantryPercent - Clamp(infantryPercent)) / 100d,
                MidpointRounding.AwayFromZero);
            return (men - archers, archers);
        }

        /// <summary>
        /// What is on the field with what was dealt where there is room for it. Every part that is
        /// spawned keeps its share of the mix only if it is spread over at least the smallest part and
        /// no more than the levy holds; otherwise there are no parts.
        /// </summary>
        public static LevyParts Parts(int levies, int onField, int? infantryPercent)
        {
            if (infantryPercent == null)
            {
                return null;
            }

            var (infantry, archers) = Of(levies, infantryPercent.Value);
            var (onFieldInfantry, onFieldArchers) = Of(onField, infantryPercent.Value);
            // Both parts on the field need at least 4 men and no more than the levy's own part.
            // 100 levies at 67% are 67 and 33. 12 on the field give 8 and 4 and pass, while 10
            // give 7 and 3 and fail. At 100% there are never archers, so this is always null.
            return onFieldInfantry >= SmallestPart && onFieldArchers >= SmallestPart
                && onFieldInfantry <= infantry && onFieldArchers <= archers
                ? new LevyParts(infantry, onFieldInfantry, archers, onFieldArchers) : null;
        }

        // The number of sets every group fights in, whichever group each set belongs with, and
        // null-or-empty in an order is one that has nothing to issue. Who is in one of them is told
        // apart by what they are headed in with, not whose wing shares it, so a levy can bring the
        // rough end of the larger wing with him without taking any over into it.
        public static IReadOnlyList<string> SideArms(IReadOnlyList<IReadOnlyList<(string Module, LevyArm Arm)>> kits)
        {
            if (kits == null)
            {
                throw new ArgumentNullException(nameof(kits));
            }

            // Pool of distinct one-handed modules across all kits, in first-seen order.
            var any = kits.SelectMany(kit => kit).Where(weapon => weapon.Arm == LevyArm.OneHanded)
                .Select(weapon => weapon.Module).Distinct(StringComparer.Ordinal).ToList();
            var dealt = 0;
            // One entry per kit. A kit uses its own first one-handed weapon, or else the next from
            // the pool in turn, with the counter moving only for kits lacking their own. With an
            // empty pool it uses the kit's first Other weapon, or null.
            return kits.Select(kit =>
            {
                var sword = First(kit, LevyArm.OneHanded);
                return sword ?? (any.Count > 0 ? any[dealt++ % any.Count] : First(kit, LevyArm.Other));
            }).ToList();
        }

        internal static string First(IReadOnlyList<(string Module, LevyArm Arm)> kit, LevyArm arm)
        {
            // First matching module in kit order, null when there is none.
            return kit.Where(weapon => weapon.Arm == arm).Select(weapon => weapon.Module).FirstOrDefault();
        }
    }
}
