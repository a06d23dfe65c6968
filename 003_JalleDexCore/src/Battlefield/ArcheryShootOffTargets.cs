/*
 * Validates a finished range plan and returns the indices of its far targets, which Choose then
 * indexes by a draw. FarPool throws rather than returning a partial pool, so Choose never works
 * from a shortened list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The far target band used for a one-point shoot-off.
    /// </summary>
    public static class ArcheryShootOffTargets
    {
        public static IReadOnlyList<int> FarPool(ArcheryRangePlan plan)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            var pots = plan.Targets;
            // The plan needs thirteen targets at distinct finite positions, a finite non-negative
            // ExtraBack and complete bands.
            bool invalidInput = pots == null || pots.Count != 13
                || pots.Any(p => !Finite(p.X) || !Finite(p.Y))
                || !Finite(plan.Shooter.X) || !Finite(plan.Shooter.Y)
                || !Finite(plan.ExtraBack) || plan.ExtraBack < 0f
                || pots.Select(p => (p.X, p.Y)).Distinct().Count() != pots.Count
                || plan.Bands == null || !plan.Bands.IsComplete(pots.Count);
            if (invalidInput)
                throw new ArgumentException(
                    "The shoot-off needs the complete finite final target field.", nameof(plan));

            // Distances are measured from the shooter pulled back by ExtraBack. The Finite check
            // catches a subtraction that overflows.
            float mainY = plan.Shooter.Y - plan.ExtraBack;
            bool farBand = Finite(mainY) && !plan.Bands.Far.Any(i =>
            {
                double dx = pots[i].X - plan.Shooter.X;
                double dy = pots[i].Y - mainY;
                // A far target must lie below mainY and at least 22 away, with .001 of slack. With
                // the origin at (0, 25), a target at (0, 3) passes and one at (0, 3.5) fails.
                return pots[i].Y >= mainY || Math.Sqrt(dx * dx + dy * dy) + .001 < 22.0;
            });
            if (!farBand)
                throw new ArgumentException(
                    "The shoot-off pool contains a pot outside the settled far band.", nameof(plan));
            return plan.Bands.Far.ToArray();
        }

        public static int Choose(ArcheryRangePlan plan, int draw)
        {
            var pool = FarPool(plan);
            // draw is a zero-based index into the far pool.
            if (draw < 0 || draw >= pool.Count) throw new ArgumentOutOfRangeException(nameof(draw));
            return pool[draw];
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
