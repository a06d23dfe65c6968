/*
 * Places an opening army on real ground. Where settles one destination: the line's stop point when
 * it is within a metre of the wanted spot, else the wanted spot or a nearby one passing the walk
 * test. Stand snaps each planned place through the ground function, then pushes moved groups back
 * behind what they overlap, keeping plan order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield {
    public readonly record struct OpeningStand(
        int Slot,
        float Across,
        float Back,
        bool Moved);

    public static class OpeningGround {
        public const float ReachedMetres = 1f;
        public const float MostWalkShare = 1.5f;
        public const float GapBehindMetres = 6f;

        public static Spot Where(
            Spot from,
            Spot wanted,
            Spot lineStops,
            Func<Spot, float?> walk)
        {
            if (walk is null) {
                throw new ArgumentNullException(nameof(walk));
            }
            if (Apart(lineStops, wanted) <= ReachedMetres) {
                return lineStops;
            }

            // The limit scales with straight distance: from (0,0) to (30,40) is 50, so walk values
            // up to 75 pass; a null walk value never passes.
            float most = Apart(from, wanted) * MostWalkShare;
            var reachable = wanted;
            bool reaches(Spot place) {
                float? minutes = walk(place);
                return minutes is not null && minutes.Value <= most;
            }
            // Nearby uses the same test, and lineStops is the last resort.
            if (!reaches(wanted)) {
                reachable =
                    ArmyOrderGround.Nearby(wanted, reaches)
                    ?? lineStops;
            }
            return reachable;
        }

        public static IReadOnlyList<OpeningStand> Stand(
            OpeningPlan plan,
            Func<float, float, (float Across, float Back)> ground)
        {
            if (plan is null) {
                throw new ArgumentNullException(nameof(plan));
            }
            if (ground is null) {
                throw new ArgumentNullException(nameof(ground));
            }

            var stand = new List<Standing>(plan.Places.Count);
            foreach (var place in plan.Places) {
                (float across, float back) = ground(place.Across, place.Back);
                stand.Add(new Standing(place, across, back));
            }

            foreach (var moved in stand.Where(s => s.Moved)) {
                // Rounds are capped at the group count so a chain of overlaps always ends.
                for (int round = 0; round < stand.Count; round++) {
                    var behind = stand
                        .Where(other => other != moved && Overlap(moved, other))
                        .OrderByDescending(other => other.Back + other.Place.Depth)
                        .FirstOrDefault();
                    // Otherwise the group goes behind the furthest-back overlapping group plus the
                    // 6 m gap: Back 10 and Depth 4 give 20 before ground adjusts it.
                    if (behind is null) {
                        break;
                    }
                    (moved.Across, moved.Back) = ground(
                        moved.Across,
                        behind.Back + behind.Place.Depth + GapBehindMetres);
                }
            }

            return stand
                .Select(s => new OpeningStand(
                    s.Place.Slot, s.Across, s.Back, s.Moved))
                .ToList();
        }

        /// <summary>
        /// Both axes must overlap: centres closer than half the summed widths (widths 10 and 6
        /// allow under 8) and intersecting ranges from Back to Back plus Depth.
        /// </summary>
        private static bool Overlap(Standing one, Standing other) =>
            Math.Abs(one.Across - other.Across)
            < (one.Place.Width + other.Place.Width) / 2f
            && one.Back < other.Back + other.Place.Depth
            && other.Back < one.Back + one.Place.Depth;

        private static float Apart(Spot one, Spot other)
        {
            float dx = one.X - other.X;
            float dy = one.Y - other.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private sealed class Standing {
            public Standing(
                OpeningPlace place,
                float across,
                float back)
            {
                Place = place;
                Across = across;
                Back = back;
            }

            public OpeningPlace Place { get; }
            public float Across { get; set; }
            public float Back { get; set; }
            /// <summary>
            /// Moved once the ground result or a push leaves it over a metre from its planned place
            /// on either axis.
            /// </summary>
            public bool Moved =>
                Math.Abs(Across - Place.Across) > ReachedMetres
                || Math.Abs(Back - Place.Back) > ReachedMetres;
        }
    }
}
