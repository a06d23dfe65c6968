/*
 * Geometry helpers that pick where two duellists stand on the XZ plane and check for overhead
 * cover. Stand and StandOn give each side a spot plus a unit facing vector aimed at the other.
 * IsBuiltOver judges one sampled point, and ClearOfCover probes ever larger distances through a
 * caller-supplied test until one is open. FurthestPair picks the two most distant usable points.
 * Non-finite coordinates never take part in any result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public static class DuelGround
    {
        /// <summary>
        /// Distance between the two spots Stand returns; half of it is also the first distance
        /// ClearOfCover tries.
        /// </summary>
        public const float Gap = 16f;
        /// <summary>
        /// Minimum separation for a usable facing direction; also the length of the default +X
        /// facing in Stand.
        /// </summary>
        public const float SamePlace = 1f;
        public const float BuiltOverHeight = 1.5f;
        public const float StepBack = 2f;
        public const float FurthestBack = 60f;

        public static (DuelSpot You, DuelSpot Them) Stand(
            (float PosX, float PosZ)? attackersPlace, (float PosX, float PosZ)? defendersPlace, (float PosX, float PosZ) centre, out bool onTheLine)
        {
            (float, float) mid = centre;
            (float, float) toThem = (SamePlace, 0);
            // Example: attacker (0,0), defender (10,0) gives far 10, mid (5,0), facing (1,0), so
            // you stand at (-3,0) and they at (13,0). If either place is missing, non-finite or
            // under SamePlace away, the spots sit around centre facing +X and onTheLine stays
            // false.
            onTheLine = false;
            if (attackersPlace is { } a && defendersPlace is { } d && Finite(a) && Finite(d))
            {
                float dx = d.PosX - a.PosX, dz = d.PosZ - a.PosZ;
                float far = (float)Math.Sqrt(dx * dx + dz * dz);
                if (far >= SamePlace)
                {
                    mid = ((a.PosX + d.PosX) / 2, (a.PosZ + d.PosZ) / 2);
                    toThem = (dx / far, dz / far);
                    onTheLine = true;
                }
            }
            float half = Gap / 2;
            // You stand half a Gap behind the midpoint and face along toThem; the opponent mirrors
            // this and faces back.
            DuelSpot you = new(mid.Item1 - toThem.Item1 * half, mid.Item2 - toThem.Item2 * half, toThem.Item1, toThem.Item2);
            DuelSpot them = new(mid.Item1 + toThem.Item1 * half, mid.Item2 + toThem.Item2 * half, -toThem.Item1, -toThem.Item2);
            return (you, them);
        }

        public static bool? IsBuiltOver(float terrain, float firstFromAbove)
        {
            if (!Finite(terrain) || !Finite(firstFromAbove)) return null;
            // Null means the heights could not be judged; true means the first hit from above is
            // more than BuiltOverHeight over the terrain.
            return firstFromAbove - terrain > BuiltOverHeight;
        }

        public static float? ClearOfCover(Func<float, bool?> builtOver)
        {
            if (builtOver is null) throw new ArgumentNullException(nameof(builtOver));
            for (int step = 0; ; step++)
            {
                // Tries 8, 10, 12 and so on; step 26 reaches exactly 60 and step 27 (62) ends the
                // search with null.
                float back = Gap / 2 + step * StepBack;
                if (back > FurthestBack) return null;
                bool? buried = builtOver(back);
                if (buried == false) return back;
                // An unknown answer stops the search instead of skipping that distance.
                if (buried == null) return null;
            }
        }

        public static (DuelSpot You, DuelSpot Them)? StandOn((float PosX, float PosZ) attackersPlace, (float PosX, float PosZ) defendersPlace)
        {
            if (!Finite(attackersPlace) || !Finite(defendersPlace)) return null;
            float dx = defendersPlace.PosX - attackersPlace.PosX, dz = defendersPlace.PosZ - attackersPlace.PosZ;
            float far = (float)Math.Sqrt(dx * dx + dz * dz);
            // Coincident places give no direction to face, so there is no result rather than an
            // arbitrary facing.
            if (far < SamePlace) return null;
            (float, float) toThem = (dx / far, dz / far);
            return (new DuelSpot(attackersPlace.PosX, attackersPlace.PosZ, toThem.Item1, toThem.Item2),
                    new DuelSpot(defendersPlace.PosX, defendersPlace.PosZ, -toThem.Item1, -toThem.Item2));
        }

        /// <summary>
        /// An explicit kind decides on its own, so any kind other than "arena" is false; only a
        /// null kind falls back to the "arena_" scene prefix.
        /// </summary>
        public static bool IsArena(string sceneId, string kind = null) =>
            kind == "arena" || (kind == null && sceneId != null && sceneId.StartsWith("arena_", StringComparison.Ordinal));

        public static ((float PosX, float PosZ), (float PosX, float PosZ))? FurthestPair(
            IReadOnlyList<(float PosX, float PosZ)> places)
        {
            if (places is null) throw new ArgumentNullException(nameof(places));
            List<(float PosX, float PosZ)> finite = places.Where(Finite).ToList();
            ((float PosX, float PosZ), (float PosX, float PosZ))? best = null;
            double bestDistance = 0;
            for (int i = 0; i < finite.Count; i++)
            {
                for (int j = i + 1; j < finite.Count; j++)
                {
                    // Differences are taken in double so large float coordinates keep their
                    // precision while squaring.
                    double dx = (double)finite[j].PosX - finite[i].PosX, dz = (double)finite[j].PosZ - finite[i].PosZ;
                    double apart = Math.Sqrt(dx * dx + dz * dz);
                    // The strict comparison keeps the first pair found when distances tie.
                    if (apart <= bestDistance) continue;
                    bestDistance = apart;
                    best = (finite[i], finite[j]);
                }
            }
            // Fewer than two finite places, or all of them within SamePlace, yields null.
            return bestDistance >= SamePlace ? best : null;
        }

        private static bool Finite((float PosX, float PosZ) point) => Finite(point.PosX) && Finite(point.PosZ);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
