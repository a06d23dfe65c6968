/*
 * Sorts each infantry unit into a rank role from its equipment and plans pairwise swaps between
 * adjacent ranks of the same file. Plan checks the grid first, then makes repeated passes that
 * swap neighbours whose roles are out of order, up to a swap limit. Swaps are planned in order and
 * later ones assume the earlier ones have been applied.
 */
using System;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// One soldier's grid position; Movable false pins it so that no swap involves it.
    /// </summary>
    public sealed record InfantryRankSlot(
        int Unit,
        int File,
        int Rank,
        InfantryRankRole Role,
        bool Movable = true);

    public sealed record InfantryRankSwap(int FrontUnit, int RearUnit);

    public static class InfantryRankOrder
    {
        /// <summary>
        /// Comparisons in Plan use the order of these roles as declared in the enum.
        /// </summary>
        public static InfantryRankRole RoleOf(bool shield, bool thrustPolearm) =>
            shield
                ? thrustPolearm
                    ? InfantryRankRole.ShieldAndSpear
                    : InfantryRankRole.Shield
                : thrustPolearm
                    ? InfantryRankRole.SupportingSpear
                    : InfantryRankRole.Other;

        // A zero cap is explicitly a no-op.
        public static System.Collections.Generic.IReadOnlyList<InfantryRankSwap> Plan(
            System.Collections.Generic.IReadOnlyList<InfantryRankSlot> slots,
            bool inMelee,
            int maximumSwaps)
        {
            if (slots == null) throw new ArgumentNullException(nameof(slots));
            if (maximumSwaps < 0) throw new ArgumentOutOfRangeException(nameof(maximumSwaps));

            var result = new System.Collections.Generic.List<InfantryRankSwap>();
            // No swaps are planned while in melee or with fewer than two slots.
            if (inMelee || maximumSwaps == 0 || slots.Count < 2)
                return result;

            // Sorting by file, then rank, places rank-adjacent slots of a file next to each other.
            var current = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(slots, s => s.File),
                    s => s.Rank));

            // Reject duplicates and negative grid positions instead of silently
            // choosing a side or draining coordinates.
            if (System.Linq.Enumerable.Any(current, s => s.File < 0 || s.Rank < 0) ||
                System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Select(current, s => s.Unit))) != current.Length)
                throw new ArgumentException(
                    "Slots require unique units and nonnegative file/rank indices.",
                    nameof(slots));

            // Duplicate positions can only be neighbours once sorted, so one pass finds them all.
            for (int i = 1; i < current.Length; i++)
                if (current[i].File == current[i - 1].File &&
                    current[i].Rank == current[i - 1].Rank)
                    throw new ArgumentException("Two units cannot occupy the same slot.",
                        nameof(slots));

            // current keeps the grid positions fixed while working records which unit now stands
            // in each slot.
            var working = (InfantryRankSlot[])current.Clone();
            bool changed;
            do
            {
                changed = false;
                for (int i = 1; i < current.Length; i++)
                {
                    int rear = i - 1;
                    // Only slots one rank apart in the same file are considered.
                    if (current[rear].File != current[i].File ||
                        current[rear].Rank + 1 != current[i].Rank ||
                        !working[rear].Movable || !working[i].Movable)
                        continue;

                    // A swap happens only when the lower-rank slot holds a role that compares
                    // greater than the next rank's role, so passes end once no neighbouring pair
                    // is out of order.
                    if (working[rear].Role <= working[i].Role) continue;

                    result.Add(new InfantryRankSwap(
                        working[rear].Unit, working[i].Unit));
                    var unit = working[rear];
                    working[rear] = working[i];
                    working[i] = unit;
                    changed = true;
                    // The list is returned as soon as the limit is reached, even in the middle of
                    // a pass.
                    if (result.Count >= maximumSwaps) return result;
                }
            } while (changed);

            return result;
        }
    }
}
