/*
 * Compares snapshots of groups, keyed by Id, between opening and closing the array screen, and
 * checks for later drift in battle. The V3 flag picks the rules. V3 ignores groups under 10 men,
 * tolerates headcount shifts under 10 and names the first change it finds. The V2 methods compare
 * headcount and form exactly. Both use the same move, width and turn tolerances.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public static class PlayersArray
    {
        public const float MovedMetres = 1f;

        public const float MovedInBattleMetres = 5f;

        public const float ResizedMetres = 0.5f;

        /// <summary>
        /// A turn is reported when the cosine between the old and new facings falls below this.
        /// </summary>
        public const float TurnedCosine = 0.9986f;

        public const int FewestThatCount = 10;

        public static bool ChangedOnTheScreen(IReadOnlyList<ArrayGroup> opened, IReadOnlyList<ArrayGroup> closed)
            => BattleAi.ThisBattleIsV3
                ? WhatChangedOnTheScreen(opened, closed) != null
                : ChangedOnTheScreenV2(opened, closed);

        /// <summary>
        /// Returns null for no change, else a message for the first difference, with groups
        /// numbered from 1. If both lists are null that is no change, but only one being null is
        /// reported.
        /// </summary>
        public static string WhatChangedOnTheScreen(IReadOnlyList<ArrayGroup> opened, IReadOnlyList<ArrayGroup> closed)
        {
            if (opened == null || closed == null)
            {
                return opened?.Count == closed?.Count ? null
                    : "his groups could not be read both times";
            }

            foreach (ArrayGroup was in opened)
            {
                ArrayGroup? now = Find(closed, was.Id);
                if (now is not ArrayGroup after)
                {
                    if (was.Men >= FewestThatCount)
                        return $"group {was.Id + 1} ({was.Men}) is gone";
                    continue;
                }

                // With 12 men before and 3 after, the 9-man shift passes, so the form, place,
                // width and facing checks still run.
                if (Math.Max(was.Men, after.Men) < FewestThatCount) continue;

                if (Math.Abs(after.Men - was.Men) >= FewestThatCount)
                    return $"group {was.Id + 1} went from {was.Men} to {after.Men} men";

                if (after.Form != was.Form)
                    return $"group {was.Id + 1} was formed differently";

                if (Distance(was.Place, after.Place) > MovedMetres)
                    return $"group {was.Id + 1} was moved {Distance(was.Place, after.Place):0.0} m";

                if (Math.Abs(after.Width - was.Width) > ResizedMetres)
                    return $"group {was.Id + 1} went from {was.Width:0.0} to {after.Width:0.0} m wide";

                if (Cosine(was.Facing, after.Facing) < TurnedCosine)
                    return $"group {was.Id + 1} was turned";
            }

            // A new group counts only if it has at least 10 men.
            foreach (ArrayGroup now in closed)
            {
                if (now.Men < FewestThatCount) continue;
                if (Find(opened, now.Id) == null) return $"group {now.Id + 1} ({now.Men}) was made";
            }

            return null;
        }

        /// <summary>
        /// Drift in battle uses a looser 5 m move limit. Null lists, missing groups and groups
        /// under 10 men count as not moved.
        /// </summary>
        public static bool MovedSince(IReadOnlyList<ArrayGroup> closed, IReadOnlyList<ArrayGroup> now)
        {
            if (!BattleAi.ThisBattleIsV3) return MovedSinceV2(closed, now);
            if (closed == null || now == null) return false;
            foreach (ArrayGroup was in closed)
            {
                if (was.Men < FewestThatCount) continue;
                ArrayGroup? found = Find(now, was.Id);
                if (found is not ArrayGroup after) continue;
                if (Distance(was.Place, after.Place) > MovedInBattleMetres) return true;
                if (Math.Abs(after.Width - was.Width) > ResizedMetres) return true;
            }

            return false;
        }

        /// <summary>
        /// A null list or a count mismatch returns whether the counts differ, so two null lists
        /// count as unchanged. Otherwise any missing Id or any differing field counts as changed.
        /// </summary>
        public static bool ChangedOnTheScreenV2(IReadOnlyList<ArrayGroup> opened, IReadOnlyList<ArrayGroup> closed)
        {
            if (opened == null || closed == null || opened.Count != closed.Count)
                return opened?.Count != closed?.Count;

            foreach (ArrayGroup was in opened)
            {
                ArrayGroup? found = Find(closed, was.Id);
                if (found is ArrayGroup after &&
                    after.Men == was.Men && after.Form == was.Form &&
                    !(Distance(was.Place, after.Place) > MovedMetres) &&
                    !(Math.Abs(after.Width - was.Width) > ResizedMetres) &&
                    !(Cosine(was.Facing, after.Facing) < TurnedCosine))
                    continue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as MovedSince but with no 10-man floor.
        /// </summary>
        public static bool MovedSinceV2(IReadOnlyList<ArrayGroup> closed, IReadOnlyList<ArrayGroup> now)
        {
            if (closed == null || now == null) return false;
            foreach (ArrayGroup was in closed)
            {
                ArrayGroup? found = Find(now, was.Id);
                if (found is not ArrayGroup after) continue;
                if (Distance(was.Place, after.Place) > MovedInBattleMetres) return true;
                if (Math.Abs(after.Width - was.Width) > ResizedMetres) return true;
            }

            return false;
        }

        /// <summary>
        /// Linear search; the first group with that Id wins.
        /// </summary>
        private static ArrayGroup? Find(IReadOnlyList<ArrayGroup> groups, int id)
        {
            foreach (ArrayGroup group in groups) if (group.Id == id) return group;
            return null;
        }

        private static float Distance(Spot one, Spot other)
        {
            float dX = one.X - other.X, dY = one.Y - other.Y;
            return (float)Math.Sqrt(dX * dX + dY * dY);
        }

        /// <summary>
        /// Computed in double. If either vector is near zero length, it returns 1, which counts as
        /// not turned.
        /// </summary>
        private static float Cosine(Spot one, Spot other)
        {
            double length = Math.Sqrt((one.X * one.X + one.Y * one.Y) * (other.X * other.X + other.Y * other.Y));
            return length < 1e-6 ? 1f : (float)((one.X * other.X + one.Y * other.Y) / length);
        }
    }
}
