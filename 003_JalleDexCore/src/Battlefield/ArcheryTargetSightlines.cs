/*
 * Checks that, from one shooter, no visible target's shot is blocked by another visible target.
 * The blocking test itself is left to the supplied ArcheryTargetShotClear callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public static class ArcheryTargetSightlines
    {
        public static bool AreClear(
            ArcheryRangePoint shooter,
            IReadOnlyList<ArcheryRangePoint> targets,
            IReadOnlyList<int> visibleIndices,
            ArcheryTargetShotClear clear)
        {
            if (targets == null) throw new ArgumentNullException(nameof(targets));
            if (visibleIndices == null) throw new ArgumentNullException(nameof(visibleIndices));
            if (clear == null) throw new ArgumentNullException(nameof(clear));
            // Bad data returns false rather than throwing: a non-finite shooter, repeated or
            // out-of-range indices, or a non-finite visible target. Only the null arguments above
            // throw.
            if (!Finite(shooter) || visibleIndices.Distinct().Count() != visibleIndices.Count
                || visibleIndices.Any(index => index < 0 || index >= targets.Count || !Finite(targets[index])))
                return false;

            // Every ordered pair is tested, so each pair is checked both ways. With fewer than two
            // visible indices, the method returns true.
            foreach (int other in visibleIndices)
                foreach (int colliding in visibleIndices)
                    if (colliding != other && !clear(
                        shooter, other, targets[other], colliding, targets[colliding]))
                        return false;
            return true;
        }

        private static bool Finite(ArcheryRangePoint point)
        {
            return !float.IsNaN(point.X) && !float.IsInfinity(point.X)
                && !float.IsNaN(point.Y) && !float.IsInfinity(point.Y);
        }
    }
}
